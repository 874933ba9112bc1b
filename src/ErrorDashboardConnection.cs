/*
 * Builds a new, unopened Npgsql connection from the configured ErrorLogs connection string on each
 * call.
 */
using Npgsql;
using System.Configuration;

namespace Obravel.ErrorDashboard.Common
{
    public static class ErrorDashboardConnection
    {
        public static NpgsqlConnection Create()
        {
            return new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ErrorLogs"].ConnectionString);
        }
    }
}
