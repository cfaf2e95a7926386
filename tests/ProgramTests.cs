/*
 * Tests Program by changing the exe config file and checking what Program reads back or writes.
 * The constructor snapshots the config text and Dispose writes it back, even when a test fails, so
 * each test can change the provider setting and connection strings freely. One test copies the
 * built assembly and its config to a temp folder, runs it under mono and then inspects the copied
 * config.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSGeneric.Tests
{
    // The program opens the test assembly's config file (src/App.config, copied); each test puts it back.
    public class ProgramTests : IDisposable
    {
        readonly Program program = new Program();
        readonly string configPath = Config().FilePath;
        readonly string original;

        /// <summary>
        /// The snapshot is taken before any test body runs, so Dispose restores the file exactly as
        /// the test found it.
        /// </summary>
        public ProgramTests() { original = File.ReadAllText(configPath); }

        public void Dispose() { File.WriteAllText(configPath, original); }

        static Configuration Config() => ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        static string Stored(Configuration config, string name) => config.ConnectionStrings.ConnectionStrings[name].ConnectionString;

        [Fact]
        public void StartRewritesPubsDataSourceInExeConfig()
        {
            // A fresh GUID-named folder gives the copied exe its own config, so the run cannot
            // touch the test assembly's config.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "VSGeneric.exe");
            File.Copy(typeof(Program).Assembly.Location, exe);
            // The config must sit beside the copied exe with ".config" appended, because
            // OpenExeConfiguration(exe) looks for it there.
            File.Copy(typeof(Program).Assembly.Location + ".config", exe + ".config");
            Process p = Process.Start(new ProcessStartInfo("mono", "VSGeneric.exe") { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();

            Assert.Equal(0, p.ExitCode);
            Configuration config = ConfigurationManager.OpenExeConfiguration(exe);
            Assert.Equal("MyOtherServer", new SqlConnectionStringBuilder(Stored(config, "Pubs")).DataSource);
            // Only Pubs should change, so Publications is compared against the test assembly's
            // untouched config.
            Assert.Equal(Stored(Config(), "Publications"), Stored(config, "Publications"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ConnectionClassFollowsProviderInConfigFile()
        {
            // Each call saves the provider name before querying. Because of ?.GetType(), an
            // expected null means both methods must return null.
            void Expect(string name, Type type)
            {
                Configuration config = Config();
                config.AppSettings.Settings["provider"].Value = name;
                config.Save();
                Assert.Equal(type, program.GetConnectionInterface()?.GetType());
                Assert.Equal(type, program.GetConnectionBaseClass()?.GetType());
            }
            Expect("oracle", typeof(OracleConnection));
            Expect("odbc", null);
            Expect("sqlserver", typeof(SqlConnection));
        }

        [Fact]
        public void ConnectionFromFirstRegisteredFactory()
        {
            // Nothing is changed in config first, so the result depends only on the factories
            // already registered.
            Assert.IsType<OdbcConnection>(program.GetConnectionBaseClass2());
        }

        [Fact]
        public void InitializedConnectionHoldsPublicationsString()
        {
            SqlConnection c = Assert.IsType<SqlConnection>(program.GetInitializedConnectionBaseClass());
            Assert.Equal(Stored(Config(), "Publications"), c.ConnectionString);
        }

        [Fact]
        public void ProviderThatCannotEnumerateLeavesSourceToBeChangedManually()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { program.ChangeDataSourceOrProvider(); }
            finally { Console.SetOut(console); }

            Assert.Contains("Source must be changed manually", output.ToString());
            // The config text must be unchanged, which shows nothing was saved.
            Assert.Equal(original, File.ReadAllText(configPath));
        }

        [Fact]
        public void RewriteReplacesDataSourceWhateverItsCaseAndKeepsTheRest()
        {
            Configuration config = Config();
            // A lowercase "data source" key checks that the rewrite matches the keyword regardless
            // of case.
            config.ConnectionStrings.ConnectionStrings["Pubs"].ConnectionString = "data source=Old;Initial Catalog=pubs";
            config.Save();

            program.RewriteConnectionStringAndUpdateConfigFile(SqlClientFactory.Instance, "New", "Pubs");

            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(Stored(Config(), "Pubs"));
            Assert.Equal("New", b.DataSource);
            Assert.Equal("pubs", b.InitialCatalog);
            // A count of 2 shows that no extra keys were added.
            Assert.Equal(2, b.Count);
            // An unknown connection name is expected to throw NullReferenceException.
            Assert.Throws<NullReferenceException>(() => program.RewriteConnectionStringAndUpdateConfigFile(SqlClientFactory.Instance, "New", "NoSuchName"));
        }
    }
}
