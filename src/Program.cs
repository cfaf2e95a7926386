/*
 * Shows several ways to get an ADO.NET connection without fixing the provider in code: a provider
 * name from appSettings picked in a switch, the first registered provider factory, or a named
 * connection string that supplies both the provider and its settings. Both switch-based methods
 * call the appSettings reader, so each call reopens the exe configuration. The rewrite method
 * loads a named connection string from the exe configuration into the factory's string builder,
 * replaces its data source and saves the file. Main runs only that rewrite, pointing the "Pubs"
 * entry at a new server.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;

namespace VSGeneric
{
    /// <summary>
    /// The member names must match the appSettings "provider" value exactly, because Enum.Parse is
    /// called without ignoring case.
    /// </summary>
    enum provider { sqlserver, oracle, oledb, odbc };

    class Program
    {
        static void Main(string[] args)
        {
            Program test = new Program();
            DbProviderFactory f = DbProviderFactories.GetFactory("System.Data.SqlClient");
            // Needs a "Pubs" entry in the exe configuration's connection strings, or the rewrite
            // fails when it reads that entry.
            test.RewriteConnectionStringAndUpdateConfigFile(f, @"MyOtherServer", @"Pubs");
        }

        public provider GetProviderFromConfigFile()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Throws if the "provider" key is absent, since the indexer's null result is then
            // dereferenced, or if its value names no enum member.
            return (provider)Enum.Parse(typeof(provider), config.AppSettings.Settings["provider"].Value);
        }

        public IDbConnection GetConnectionInterface()
        {
            provider thisProvider = GetProviderFromConfigFile();
            IDbConnection thisConnection = null;

            // Only sqlserver and oracle have a case, so oledb or odbc leaves the connection null.
            switch (thisProvider)
            {
                case provider.sqlserver:
                    thisConnection = new System.Data.SqlClient.SqlConnection();
                    break;
                case provider.oracle:
                    thisConnection = new OracleConnection();
                    break;
            }
            return thisConnection;
        }

        public DbConnection GetConnectionBaseClass()
        {
            provider thisProvider = GetProviderFromConfigFile();
            DbConnection thisConnection = null;

            switch (thisProvider)
            {
                case provider.sqlserver:
                    thisConnection = new System.Data.SqlClient.SqlConnection();
                    break;
                case provider.oracle:
                    thisConnection = new OracleConnection();
                    break;
            }
            return thisConnection;
        }

        public DbConnection GetConnectionBaseClass2()
        {
            DbProviderFactory f = GetProviderFactoryFromUserInput();
            return f.CreateConnection();
        }

        public DbProviderFactory GetProviderFactoryFromUserInput()
        {
            // Lists every factory registered with DbProviderFactories, one per row, and row 0 is
            // used whatever is installed; an empty table throws.
            DataTable t = DbProviderFactories.GetFactoryClasses();
            DataRow r = t.Rows[0];
            return DbProviderFactories.GetFactory(r);
        }

        public DbConnection GetInitializedConnectionBaseClass()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["Publications"];
            DbProviderFactory f = DbProviderFactories.GetFactory(settings.ProviderName);
            DbConnection thisConnection = f.CreateConnection();
            // The connection is configured but not opened; the caller opens and disposes it.
            thisConnection.ConnectionString = settings.ConnectionString;
            return thisConnection;
        }

        public void ChangeDataSourceOrProvider()
        {
            DbProviderFactory f = GetProviderFactoryFromUserInput();

            if (f.CanCreateDataSourceEnumerator)
            {
                DbDataSourceEnumerator e = f.CreateDataSourceEnumerator();
                DataTable t = e.GetDataSources();

                // For this test, let's just grab the first row.
                // Throws if the enumerator found no servers, since row 0 does not exist.
                DataRow r = t.Rows[0];
                string datasource = (string)r["ServerName"];

                if (r["InstanceName"] != System.DBNull.Value)
                    datasource += "\\" + r["InstanceName"];

                RewriteConnectionStringAndUpdateConfigFile(f, datasource, "Pubs");
            }
            else
            {
                System.Console.WriteLine("Source must be changed manually");
            }
        }

        public void RewriteConnectionStringAndUpdateConfigFile(DbProviderFactory f, string dataSource, string name)
        {
            // Rewrite connection string and update configuration file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            DbConnectionStringBuilder b = f.CreateConnectionStringBuilder();
            // The builder parses the stored string into key/value pairs so one key can be replaced
            // and the rest kept.
            b.ConnectionString = config.ConnectionStrings.ConnectionStrings[name].ConnectionString;

            // And here's the basic value we want, which should work for most providers.
            // Adjust as you see fit.
            if (b.ContainsKey("Data Source"))
            {
                b.Remove("Data Source");
                b.Add("Data Source", dataSource);
                config.ConnectionStrings.ConnectionStrings[name].ConnectionString = b.ConnectionString;
                // Modified mode writes back only the sections changed through this configuration
                // object.
                config.Save(ConfigurationSaveMode.Modified);
            }
        }
    }
}
