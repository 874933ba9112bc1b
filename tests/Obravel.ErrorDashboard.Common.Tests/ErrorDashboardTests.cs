/*
 * Exercises the error dashboard against a live PostgreSQL database: setup through Init, rows
 * written by the log4net appender, and the service's create, find, paging, status and delete
 * calls. xUnit makes a new instance for each test, and the constructor clears the table, so every
 * test starts empty on its own open connection. Rows are made either by logging or through
 * CreateRow, then read back through AllRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Npgsql;
using Obravel.ErrorDashboard.Common.Enums;
using Obravel.ErrorDashboard.Common.Model;
using Obravel.ErrorDashboard.Common.Services;
using Xunit;

namespace Obravel.ErrorDashboard.Common.Tests
{
    [Collection("Database")]
    public class ErrorDashboardTests : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ErrorDashboardTests));
        private readonly DatabaseFixture fixture;
        private readonly NpgsqlConnection connection;

        public ErrorDashboardTests(DatabaseFixture fixture)
        {
            this.fixture = fixture;
            connection = ErrorDashboardConnection.Create();
            connection.Open();
            ErrorsDashboardService.ClearAll(connection);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>
        /// Whole seconds on the same 2001 scale as the stored Time, so bounds taken before and
        /// after a log call bracket the row's value.
        /// </summary>
        private static int SecondsSince2001()
        {
            // 978307200 is 2001-01-01 00:00:00 UTC in Unix seconds.
            return (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 978307200);
        }

        private IList<ErrorsDashboard> AllRows()
        {
            // A page of 100 is far more than any test creates, so this returns every row, newest
            // first.
            return ErrorsDashboardService.GetAllData(connection, 0, 100);
        }

        /// <summary>
        /// Codes are zero and the app name empty. Messages must be unique within a test, since
        /// Single throws if two rows match.
        /// </summary>
        private ErrorsDashboard CreateRow(string message, int time)
        {
            ErrorsDashboardService.Create(connection, message, 0, 0, time, "");
            return AllRows().Single(row => row.Message == message);
        }

        [Fact]
        public void InitCreatesDatabaseTableAndIndexAndKeepsRowsWhenRunAgain()
        {
            CreateRow("kept", 1);
            using (NpgsqlCommand index = new NpgsqlCommand("SELECT count(*) FROM pg_indexes WHERE tablename = 'errorlogs' AND indexname = 'idx_operationcode';", connection))
            {
                // count(*) returns bigint, which comes back as a long, hence 1L.
                Assert.Equal(1L, index.ExecuteScalar());
            }

            ErrorDashboardDatabaseInstantiator.Init(new NpgsqlConnection(fixture.ServerConnectionString), fixture.DbName);

            Assert.Equal("kept", Assert.Single(AllRows()).Message);

            // The database is there but its table is not, as after a run stopped midway.
            using (NpgsqlCommand drop = new NpgsqlCommand("DROP TABLE errorlogs;", connection))
            {
                drop.ExecuteNonQuery();
            }

            ErrorDashboardDatabaseInstantiator.Init(new NpgsqlConnection(fixture.ServerConnectionString), fixture.DbName);

            // An empty result shows Init made a new table rather than finding an old one.
            Assert.Empty(AllRows());
        }

        [Fact]
        public void ErrorLoggedThroughLog4netBecomesARow()
        {
            int before = SecondsSince2001();
            Log.Error("Payment failed code=12 returnCode=404");
            int after = SecondsSince2001();

            ErrorsDashboard row = Assert.Single(AllRows());
            Assert.Equal("Payment failed code=12 returnCode=404", row.Message);
            Assert.Equal(12, row.OperationCode);
            Assert.Equal(404, row.ErrorCode);
            Assert.Equal((byte)ErrorStatus.Unresolved, row.Status);
            Assert.Equal("", row.AppName);
            // The appender sets Time itself, so it must fall between the two readings.
            Assert.InRange(row.Time, before, after);
        }

        [Fact]
        public void AppenderStoresErrorsOnlyAndParsesCodesSplitOnSpacesAndCommas()
        {
            Log.Warn("Slow code=1 returnCode=2");
            Log.Fatal("Crash code=1 returnCode=2");
            Log.Error("no codes here");
            Log.Error("Disk full, code=3,returnCode=7");

            IList<ErrorsDashboard> rows = AllRows();
            Assert.Equal(2, rows.Count);
            ErrorsDashboard noCodes = rows.Single(row => row.Message == "no codes here");
            Assert.Equal((0, 0), (noCodes.OperationCode, noCodes.ErrorCode));
            ErrorsDashboard commas = rows.Single(row => row.Message == "Disk full, code=3,returnCode=7");
            // Commas split tokens like spaces do, so "code=3,returnCode=7" yields 3 and 7.
            Assert.Equal((3, 7), (commas.OperationCode, commas.ErrorCode));
        }

        [Fact]
        public void CreateStoresARowThatFindReturns()
        {
            // The first number is stored as ErrorCode and the second as OperationCode, as the
            // assertion below shows.
            ErrorsDashboardService.Create(connection, "Timeout", 404, 12, 1000, "Shop");
            Guid id = Assert.Single(AllRows()).Id;

            ErrorsDashboard row = ErrorsDashboardService.Find(connection, id);
            Assert.Equal(("Timeout", 12, 404, 1000, "Shop"), (row.Message, row.OperationCode, row.ErrorCode, row.Time, row.AppName));
            // An id with no row gives null, not an exception.
            Assert.Null(ErrorsDashboardService.Find(connection, Guid.NewGuid()));
        }

        [Fact]
        public void GetAllDataPagesNewestFirstAndGetDailyDataIncludesTheBound()
        {
            CreateRow("first", 100);
            CreateRow("second", 200);
            CreateRow("third", 300);

            Assert.Equal(new[] { 300, 200, 100 }, AllRows().Select(row => row.Time));
            // Offset 1 and size 1 skip the newest row and take time 200.
            Assert.Equal(200, Assert.Single(ErrorsDashboardService.GetAllData(connection, 1, 1)).Time);
            // The bound 200 itself is included and 100 is left out. Return order is not checked,
            // so the times are sorted first.
            Assert.Equal(new[] { 200, 300 }, ErrorsDashboardService.GetDailyData(connection, 200).Select(row => row.Time).OrderBy(time => time));
        }

        [Fact]
        public void UpdateSetsStatusAndCountsFollowIt()
        {
            Guid inProgress = CreateRow("a", 1).Id;
            Guid resolved = CreateRow("b", 2).Id;
            CreateRow("c", 3);

            ErrorsDashboardService.Update(connection, inProgress, (byte)ErrorStatus.InProgress);
            ErrorsDashboardService.Update(connection, resolved, (byte)ErrorStatus.Resolved);

            Assert.Equal((byte)ErrorStatus.InProgress, ErrorsDashboardService.Find(connection, inProgress).Status);
            Assert.Equal((byte)ErrorStatus.Resolved, ErrorsDashboardService.Find(connection, resolved).Status);
            Assert.Equal(3L, ErrorsDashboardService.TotalCount(connection));
            // The in-progress row and the untouched row both count, so only the resolved one is
            // left out: 3 rows give 2.
            Assert.Equal(2L, ErrorsDashboardService.GetCountOfUnresolvedErrors(connection));
        }

        [Fact]
        public void RemoveByIdAndByMessageAndClearAllDeleteRows()
        {
            Guid timeout = CreateRow("Timeout", 1).Id;
            CreateRow("Disk FULL on A", 2);
            CreateRow("disk full on B", 3);
            CreateRow("Other", 4);

            ErrorsDashboardService.Remove(connection, timeout);
            Assert.Null(ErrorsDashboardService.Find(connection, timeout));
            Assert.Equal(3, AllRows().Count);

            // Matching ignores case: both "Disk FULL on A" and "disk full on B" go, and only
            // "Other" is left.
            ErrorsDashboardService.Remove(connection, "disk full");
            Assert.Equal("Other", Assert.Single(AllRows()).Message);

            ErrorsDashboardService.ClearAll(connection);
            Assert.Empty(AllRows());
        }
    }
}
