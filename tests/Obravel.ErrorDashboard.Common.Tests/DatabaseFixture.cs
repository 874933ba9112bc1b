/*
 * Gives the test run a fresh database. The name comes from the ErrorLogs connection string, and a
 * second string aimed at the server's postgres database is used to drop that database before Init
 * recreates it. Both values stay exposed so tests can call Init again.
 */
using System.Configuration;
using log4net;
using log4net.Config;
using Npgsql;
using Xunit;

namespace Obravel.ErrorDashboard.Common.Tests
{
    /// <summary>
    /// Drops the "ErrorLogs" database, sets it up anew with Init and loads log4net from the config file.
    /// </summary>
    public class DatabaseFixture
    {
        public string DbName { get; }
        public string ServerConnectionString { get; }

        public DatabaseFixture()
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ErrorLogs"].ConnectionString);
            DbName = builder.Database;
            builder.Database = "postgres";
            ServerConnectionString = builder.ConnectionString;
            using (NpgsqlConnection connection = new NpgsqlConnection(ServerConnectionString))
            {
                connection.Open();
                // WITH (FORCE) ends other sessions on the database so the drop does not fail on
                // them; the quotes keep the name's case.
                using (NpgsqlCommand drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{DbName}\" WITH (FORCE);", connection))
                {
                    drop.ExecuteNonQuery();
                }
            }

            ErrorDashboardDatabaseInstantiator.Init(new NpgsqlConnection(ServerConnectionString), DbName);
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(DatabaseFixture).Assembly));
        }
    }

    /// <summary>
    /// xUnit builds one DatabaseFixture for every class marked [Collection("Database")] and runs
    /// those tests one at a time, so they never share the table at once.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
