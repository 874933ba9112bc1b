using System;

namespace Obravel.Common
{
    /// <summary>
    /// Time in whole seconds since the reference date, 2001-01-01 00:00:00 UTC.
    /// </summary>
    public static class CustomDate
    {
        private static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Gets the whole seconds from the reference date to the given time, taken to UTC first.
        /// </summary>
        /// <param name="date">Local or UTC time.</param>
        /// <returns>Seconds since 2001-01-01 00:00:00 UTC.</returns>
        public static int SecondsSinceReferenceDate(DateTime date)
        {
            return (int)Math.Floor((date.ToUniversalTime() - ReferenceDate).TotalSeconds);
        }
    }
}
