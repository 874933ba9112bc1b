using System;

namespace Obravel.ErrorDashboard.Common.Model
{
    // Represents a table row
    public class ErrorsDashboard
    {
        /// <summary>
        /// Unique identifier of error.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Code of operation where error occured.
        /// </summary>
        public byte OperationCode { get; set; }
        /// <summary>
        /// Code of Errors when error occured.
        /// </summary>
        public short ErrorCode { get; set; }
        /// <summary>
        /// Errors message.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Exact time of exception.
        /// </summary>
        public int Time { get; set; }

        /// <summary>
        /// Holds an ErrorStatus value: 1 Unresolved, 2 InProgress, 3 Resolved.
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// Empty string when the stored application name is null.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Parameter order follows the column order that ReadTo uses.
        /// </summary>
        public ErrorsDashboard(Guid id, byte operationCode, short errorCode, string message, int time, byte status, string appName)
        {
            this.Id = id;
            this.OperationCode = operationCode;
            this.ErrorCode = errorCode;
            this.Message = message;
            this.Time = time;
            this.Status = status;
            this.AppName = appName;
        }
    }
}
