/*
 * Sets up log4net from the application config, makes sure the error database and table exist,
 * writes three log lines and prints what ended up in the table. Per the tests, only Error-level
 * lines become rows, with their code= and returnCode= values parsed out, so the Warn line is not
 * expected in the output.
 */
using System;
using System.Configuration;
using log4net;
using log4net.Config;
using Npgsql;
using Obravel.ErrorDashboard.Common;
using Obravel.ErrorDashboard.Common.Model;
using Obravel.ErrorDashboard.Common.Services;

namespace Obravel.ErrorDashboard.Example
{
    public static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        public static void Main()
        {
            XmlConfigurator.Configure();

            // Init creates the database over a server connection, then the table over "ErrorLogs".
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ErrorLogs"].ConnectionString);
            string dbName = builder.Database;
            // Init can connect to the server's postgres database before the target database
            // exists; dbName is read first because this line overwrites it.
            builder.Database = "postgres";
            ErrorDashboardDatabaseInstantiator.Init(new NpgsqlConnection(builder.ConnectionString), dbName);

            Log.Error("Payment failed code=12 returnCode=404");
            Log.Error("Refund rejected, code=7,returnCode=500");
            Log.Warn("Slow response code=3 returnCode=200");

            using (NpgsqlConnection connection = ErrorDashboardConnection.Create())
            {
                connection.Open();
                // Offset 0 and size 5 take the five newest rows.
                foreach (ErrorsDashboard error in ErrorsDashboardService.GetAllData(connection, 0, 5))
                {
                    Console.WriteLine($"{error.Id} code={error.OperationCode} returnCode={error.ErrorCode} time={error.Time} status={error.Status}: {error.Message}");
                }

                Console.WriteLine($"Total: {ErrorsDashboardService.TotalCount(connection)}, unresolved: {ErrorsDashboardService.GetCountOfUnresolvedErrors(connection)}");
            }
        }
    }
}
