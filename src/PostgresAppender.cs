/*
 * Stores error-level log4net events through ErrorsDashboardService.Create, opening a fresh
 * connection for each event. The rendered message is scanned for code= and returnCode= tokens,
 * which become short codes saved with the message and its timestamp in seconds since the reference
 * date.
 */
using System;
using log4net.Appender;
using log4net.Core;
using Npgsql;
using Obravel.Common;
using Obravel.ErrorDashboard.Common.Services;

namespace Obravel.ErrorDashboard.Common
{
    public class PostgresAppender : AppenderSkeleton
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            // Only exactly Error passes, so Fatal and Warn events both return here.
            if (loggingEvent.Level != Level.Error)
            {
                return;
            }

            using (NpgsqlConnection connection = ErrorDashboardConnection.Create())
            {
                connection.Open();

                string erCode, opCode;
                string message = TryParseMessage(loggingEvent, out erCode, out opCode);
                // A missing or non-numeric value, such as "code=abc", leaves the short at 0
                // instead of throwing.
                short.TryParse(erCode, out short errorCode);
                short.TryParse(opCode, out short operationCode);

                ErrorsDashboardService.Create(connection, message, errorCode, operationCode, CustomDate.SecondsSinceReferenceDate(loggingEvent.TimeStamp), "");
                connection.Close();
            }
        }

        private static string TryParseMessage(LoggingEvent loggingEvent, out string erCode, out string opCode)
        {
            string message = loggingEvent.RenderedMessage;
            erCode = "";
            opCode = "";
            // Splitting on spaces and commas turns "failed code=12, returnCode=3" into the tokens
            // "code=12" and "returnCode=3".
            foreach (string data in message.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (data.Contains("code="))
                {
                    opCode = data.Split(new[] { '=' })[1];
                }
                else if (data.Contains("returnCode="))
                {
                    erCode = data.Split(new[] { '=' })[1];
                }
            }
            // The rendered text is returned unchanged, so the codes stay inside the stored
            // message.
            return message;
        }
    }
}
