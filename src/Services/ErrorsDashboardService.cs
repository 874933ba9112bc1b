/*
 * Reads, pages, counts, inserts, updates and deletes rows of the errorlogs table. Every method
 * runs one command on a connection the caller has already opened and neither opens nor closes it.
 * Row-returning queries select every column and pass each row to ReadTo, which maps it by column
 * position into an ErrorsDashboard, so they depend on the column order CreateTable defines. New
 * rows start as Unresolved; Update is how their status changes later.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using Obravel.ErrorDashboard.Common.Enums;
using Obravel.ErrorDashboard.Common.Model;

namespace Obravel.ErrorDashboard.Common.Services
{
    public static class ErrorsDashboardService
    {
        public static ErrorsDashboard Find(NpgsqlConnection connection, Guid id)
        {
            // The Guid goes into the SQL as hyphenated text; with the primary-key match and LIMIT
            // 1 at most one row comes back, and no row gives null.
            using (NpgsqlCommand selectCommand = new NpgsqlCommand($"SELECT * FROM ErrorLogs WHERE Id = '{id}' LIMIT 1;", connection))
            {
                using (NpgsqlDataReader rd = selectCommand.ExecuteReader())
                {
                    return !rd.Read() ? null : ReadTo(rd);
                }
            }
        }

        public static IList<ErrorsDashboard> GetAllData(NpgsqlConnection connection, int skip, int countOfRow)
        {
            // Pages newest first by time: skip 20 with countOfRow 10 returns the 21st to 30th
            // newest rows. Both numbers are inserted as integer literals.
            using (NpgsqlCommand selectCommand = new NpgsqlCommand($"SELECT * FROM ErrorLogs ORDER BY time DESC OFFSET {skip} LIMIT {countOfRow} ;", connection))
            {
                using (NpgsqlDataReader rd = selectCommand.ExecuteReader())
                {
                    List<ErrorsDashboard> result = new List<ErrorsDashboard>();
                    while (rd.Read())
                    {
                        result.Add(ReadTo(rd));
                    }

                    return result;
                }
            }
        }

        public static IList<ErrorsDashboard> GetDailyData(NpgsqlConnection connection, int dailyTime)
        {
            // Returns every row whose time is at or after dailyTime, in no particular order; with
            // times in seconds, passing now minus 86400 gives the last day.
            using (NpgsqlCommand selectCommand = new NpgsqlCommand("SELECT * FROM ErrorLogs WHERE time >= :dailyTime;", connection))
            {
                selectCommand.Parameters.AddWithValue("dailyTime", dailyTime);
                using (NpgsqlDataReader rd = selectCommand.ExecuteReader())
                {
                    List<ErrorsDashboard> result = new List<ErrorsDashboard>();
                    while (rd.Read())
                    {
                        result.Add(ReadTo(rd));
                    }

                    return result;
                }
            }
        }

        public static void Remove(NpgsqlConnection connection, Guid id)
        {
            // Deletes at most the one row with this primary key; an unknown id deletes nothing and
            // raises no error.
            using (NpgsqlCommand deleteCommand = new NpgsqlCommand($"DELETE FROM ErrorLogs WHERE id = '{id}';", connection))
            {
                deleteCommand.ExecuteNonQuery();
            }
        }

        public static void ClearAll(NpgsqlConnection connection)
        {
            // Removes every row in the table; the table, its index and the database remain.
            using (NpgsqlCommand deleteCommand = new NpgsqlCommand($"DELETE FROM ErrorLogs;", connection))
            {
                deleteCommand.ExecuteNonQuery();
            }
        }

        public static void Remove(NpgsqlConnection connection, string message)
        {
            // ~~* is PostgreSQL's ILIKE, so this deletes rows whose message contains the text
            // anywhere, ignoring case; a % or _ inside message also acts as a wildcard.
            using (NpgsqlCommand deleteCommand = new NpgsqlCommand("DELETE FROM ErrorLogs WHERE message ~~* ('%' || :message || '%');", connection))
            {
                deleteCommand.Parameters.AddWithValue("message", message ?? string.Empty);
                deleteCommand.ExecuteNonQuery();
            }
        }

        public static void Update(NpgsqlConnection connection, Guid id, byte status)
        {
            // The byte status goes in as a literal between 0 and 255; ErrorStatus values 1 to 3
            // are the ones the counts below interpret.
            using (NpgsqlCommand updateCommand = new NpgsqlCommand($"UPDATE ErrorLogs SET Status = {status} WHERE id = '{id}';", connection))
            {
                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a row in the database table according to the given data.
        /// </summary>
        /// <param name="message">Errors message.</param>
        /// <param name="erCode">Errors code.</param>
        /// <param name="opCode">Operations code.</param>        
        /// <param name="timeInSeconds">Time of the error in seconds.</param>
        public static void Create(NpgsqlConnection connection, string message, short erCode, short opCode, int timeInSeconds, string appName)
        {
            // Each column is bound to a named parameter, so the order in which parameters are
            // added below does not matter.
            string cmdStr = $"insert into public.errorlogs(id,operationcode,errorcode,message,time,status,applicationname) values(:id,:operationCode,:errorCode,:message,:time,:status, :appname)";
            using (NpgsqlCommand command = new NpgsqlCommand(cmdStr, connection))
            {
                NpgsqlParameter idp = command.CreateParameter();
                idp.Direction = System.Data.ParameterDirection.Input;
                idp.DbType = System.Data.DbType.Guid;
                idp.ParameterName = ":id";
                // The id is generated here and not returned, so callers do not learn the new row's
                // key from this method.
                idp.Value = Guid.NewGuid();
                command.Parameters.Add(idp);

                NpgsqlParameter msg = command.CreateParameter();
                msg.Direction = System.Data.ParameterDirection.Input;
                msg.DbType = System.Data.DbType.String;
                msg.ParameterName = ":message";
                msg.Value = message;
                command.Parameters.Add(msg);


                NpgsqlParameter erc = command.CreateParameter();
                erc.Direction = System.Data.ParameterDirection.Input;
                erc.DbType = System.Data.DbType.Int16;
                erc.ParameterName = ":errorCode";
                erc.Value = erCode;
                command.Parameters.Add(erc);

                NpgsqlParameter opc = command.CreateParameter();
                opc.Direction = System.Data.ParameterDirection.Input;
                opc.DbType = System.Data.DbType.Int16;
                opc.ParameterName = ":operationCode";
                // opCode is a short stored in a smallint column, while ReadTo reads that column
                // back as a byte.
                opc.Value = opCode;
                command.Parameters.Add(opc);

                NpgsqlParameter tp = command.CreateParameter();
                tp.Direction = System.Data.ParameterDirection.Input;
                tp.DbType = System.Data.DbType.Int32;
                tp.ParameterName = ":time";
                tp.Value = timeInSeconds;
                command.Parameters.Add(tp);


                NpgsqlParameter status = command.CreateParameter();
                status.Direction = System.Data.ParameterDirection.Input;
                status.DbType = System.Data.DbType.Int16;
                status.ParameterName = ":status";
                // Every new row starts as Unresolved (1); only Update changes it afterwards.
                status.Value = (byte)ErrorStatus.Unresolved;
                command.Parameters.Add(status);


                NpgsqlParameter applicationname = command.CreateParameter();
                applicationname.Direction = System.Data.ParameterDirection.Input;
                applicationname.DbType = System.Data.DbType.String;
                applicationname.ParameterName = ":appname";
                applicationname.Value = appName;
                command.Parameters.Add(applicationname);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets total count of rows within database.
        /// </summary>
        /// <returns>Count of rows.</returns>
        public static long TotalCount(NpgsqlConnection connection)
        {
            using (NpgsqlCommand selectCommand = new NpgsqlCommand("SELECT count(*) FROM ErrorLogs;", connection))
            {
                // count(*) yields a PostgreSQL bigint, which arrives as a boxed long, so the
                // direct cast unboxes it.
                return (long)selectCommand.ExecuteScalar();
            }
        }

        public static long GetCountOfUnresolvedErrors(NpgsqlConnection connection)
        {
            // Counts every row not Resolved, so both Unresolved and InProgress rows, and any other
            // stored value, are included.
            using (NpgsqlCommand selectCommand = new NpgsqlCommand($"SELECT count(*) FROM ErrorLogs where status <> {(byte)ErrorStatus.Resolved};", connection))
            {
                return (long)selectCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Mapping <see cref="IDataReader"/> reading from database -> <see cref="ErrorsDashboard" />.
        /// </summary>
        /// <param name="reader"><see cref="IDataReader"/></param>
        /// <returns><see cref="ErrorsDashboard" /></returns>
        private static ErrorsDashboard ReadTo(IDataRecord reader)
        {
            // Ordinals follow the errorlogs column order: id, operationcode, errorcode, message,
            // time, status, applicationname.
            Guid id = reader.GetGuid(0);
            byte operationCode = reader.GetByte(1);
            short errorCode = reader.GetInt16(2);
            string message = reader.GetString(3);
            int time = reader.GetInt32(4);
            byte status = reader.GetByte(5);
            // Only applicationname is checked for NULL, mapping it to an empty string; the other
            // columns are read as non-null.
            string appName = reader.IsDBNull(6) ? "" : reader.GetString(6);

            return new ErrorsDashboard(id, operationCode, errorCode, message, time, status, appName);
        }
    }
}
