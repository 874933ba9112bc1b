/*
 * Makes sure the error-log database, its errorlogs table and the operation-code index exist,
 * creating any that are missing. Init first checks pg_database over the caller's server connection
 * and disposes it. It then opens a second connection from the ErrorLogs connection string, checks
 * information_schema, creates the table if absent and runs the index statement, which is harmless
 * to repeat.
 */
using Npgsql;
using System;
using System.IO;

namespace Obravel.ErrorDashboard.Common
{
    public static class ErrorDashboardDatabaseInstantiator
    {
        /// <summary>
        /// Creates a database and tables within that database.
        /// </summary>
        /// <param name="connection">PG connection to server.</param>
        public static void Init(NpgsqlConnection connection, string dbName)
        {
            // The caller's connection is opened here and disposed by the using block, so it must
            // be passed closed and is unusable afterwards.
            connection.Open();
            using (connection)
            {
                // Embedded double quotes are doubled so the name stays one quoted identifier, e.g.
                // my"db becomes "my""db"; the quoting also keeps its letter case.
                string cmdText = $"CREATE DATABASE \"{dbName?.Replace("\"", "\"\"")}\" " +
                                $"WITH OWNER = \"postgres\" TEMPLATE = \"template0\" ENCODING = 'UTF8' " +
                                $"CONNECTION LIMIT = -1;";
                // if database doesnt exist, create it
                if (!CheckDatabaseExists(connection, dbName))
                {
                    using (NpgsqlCommand createCmd = new NpgsqlCommand(cmdText, connection))
                    {
                        createCmd.ExecuteNonQuery();
                        // close connection to database
                        connection.Close();
                    }
                }
                else
                {
                    // close connection to database
                    connection.Close();
                }
            }

            // This step uses a fresh connection from the ErrorLogs connection string, so the table
            // goes into whatever database that string names, not necessarily dbName.
            using (NpgsqlConnection pgConnection = ErrorDashboardConnection.Create())
            {
                pgConnection.Open();
                // if initial table doesnt exist, create it
                if (!CheckTableExists(pgConnection))
                {
                    CreateTable(pgConnection);
                    CreateIndex(pgConnection);
                    // close connection to database
                    pgConnection.Close();
                }
                else
                {
                    // The index statement has IF NOT EXISTS, so it can run against an existing
                    // table and index.
                    CreateIndex(pgConnection);
                    // close connection to database
                    pgConnection.Close();
                }
            }
        }

        /// <summary>
        /// Creates <b>ErrorLogs</b> table within your database.
        /// </summary>
        private static void CreateTable(NpgsqlConnection connection)
        {
            // Column order here is the order ErrorsDashboardService.ReadTo reads by ordinal. There
            // is no IF NOT EXISTS, so this relies on the CheckTableExists guard.
            string cmdString = "CREATE TABLE public.errorlogs (id uuid PRIMARY KEY,operationcode smallint,errorcode smallint,message text,\"time\" integer,status smallint,applicationname text);";
            using (NpgsqlCommand afterCheckCmd = new NpgsqlCommand(cmdString, connection))
            {
                afterCheckCmd.ExecuteNonQuery();
            }
        }

        private static void CreateIndex(NpgsqlConnection connection)
        {
            string cmdString = "CREATE INDEX IF NOT EXISTS idx_operationCode ON public.errorlogs(operationcode);";
            using (NpgsqlCommand afterCheckCmd = new NpgsqlCommand(cmdString, connection))
            {
                afterCheckCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks existence of given Database.
        /// </summary>
        /// <param name="connection">Npgsql Connection.</param>
        /// <param name="dbName">Name of given database.</param>
        /// <returns></returns>
        private static bool CheckDatabaseExists(NpgsqlConnection connection, string dbName)
        {
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT datdba FROM pg_database where datname = :dbName;", connection))
                {
                    cmd.Parameters.AddWithValue("dbName", dbName ?? string.Empty);
                    // With no matching row ExecuteScalar gives null, dbId stays 0 and the result
                    // is false; a row whose owner role OID is, say, 10 parses to 10 and returns
                    // true.
                    object objectExist = cmd.ExecuteScalar();
                    int dbId = 0;
                    if (objectExist != null)
                    {
                        int.TryParse(objectExist.ToString(), out dbId);
                    }

                    return dbId > 0;
                }
            }
            catch (Exception)
            {
                // Any failure of the lookup counts as not found, so Init then attempts CREATE
                // DATABASE.
                return false;
            }
        }

        /// <summary>
        /// Checks existence of 'ErrorLogs' table.
        /// </summary>
        private static bool CheckTableExists(NpgsqlConnection connection)
        {
            bool result = false;
            string cmdStr = "SELECT EXISTS ( SELECT 1 FROM   information_schema.tables WHERE  table_schema = 'public' AND    table_name = 'errorlogs');";

            using (NpgsqlCommand cmd = new NpgsqlCommand(cmdStr, connection))
            {
                object objectExist = cmd.ExecuteScalar();
                if (objectExist != null)
                {
                    // The EXISTS boolean stringifies as True or False, which bool.TryParse
                    // accepts; anything else leaves result false.
                    bool.TryParse(objectExist.ToString(), out result);
                }
            }

            return result;
        }
    }
}
