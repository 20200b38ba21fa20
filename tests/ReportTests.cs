using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// Admin options, enrollment and statements, the item and stock reports.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void SaveOptionsAdminUpdatesBothTables()
        {
            ushort user = (ushort)Random.Shared.Next(1, 65535);
            Exec("replace useracc (UserId) values (@0); replace sekolah (UserId) values (@0)", user);
            var options = new { UserId = user, Govt = 1, Period = 2026, CheckPrereq = 1, GrSys = 2, SchedStart = 7, SchedEnd = 17, SchedQtrLong = true, ExpPayRec = 30 };
            Assert.Equal(HttpStatusCode.Unauthorized, Post("saveoptionsadmin", options, auth: false).Status);
            Assert.Equal("0 0 0", Scalar("select concat(govt, ' ', checkprereq, ' ', expPayRec) from useracc where UserId = @0", user));
            Ask<object>("saveoptionsadmin", options);
            Assert.Equal("1 1 30", Scalar("select concat(govt, ' ', checkprereq, ' ', expPayRec) from useracc where UserId = @0", user));
            Assert.Equal("2026 2 7 17 1", Scalar("select concat_ws(' ', Period, GrSys, SchedStart, SchedEnd, SchedQtrLong) from sekolah where UserId = @0", user));
        }

        [Fact]
        public void SaveOptionsInstUpdatesPeriodAndGradingSystem()
        {
            ushort user = (ushort)Random.Shared.Next(1, 65535);
            Exec("replace sekolah (UserId, SchedStart) values (@0, 5)", user);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("saveoptionsinst", new { UserId = user, Period = 2027, GrSys = 3 }, auth: false).Status);
            Ask<object>("saveoptionsinst", new { UserId = user, Period = 2027, GrSys = 3 });
            Assert.Equal("2027 3 5", Scalar("select concat_ws(' ', Period, GrSys, SchedStart) from sekolah where UserId = @0", user));
        }

        [Fact]
        public void RetrieveStockOutMovesTheStockIn()
        {
            int stock = Random.Shared.Next(1, int.MaxValue);
            long id = Exec("insert into nub.transaction_head (status, stock_in, stock_out) values (2, @0, @1)", stock, stock + 1);
            Ask<object>("retrievestockout", new { StockIn = stock, StockOut = 9 });
            Assert.Equal("3 " + (stock + 1), Scalar("select concat(status, ' ', stock_in) from nub.transaction_head where id = @0", id));
        }

        [Fact]
        public void EnrollPeriodAnswersTheOpenPeriodOnly()
        {
            ushort course = (ushort)Random.Shared.Next(1, 65535);
            Exec("insert into nub.enrollment_period (level, course, student, pin, date_start, date_end) values (2, @0, 8, 'old', now() - interval 9 day, now() - interval 5 day)", course);
            long id = Exec("insert into nub.enrollment_period (level, course, student, pin, date_start, date_end) values (2, @0, 31, '1234', now() - interval 1 day, now() + interval 1 day)", course);
            Assert.Equal(new[] { id.ToString(), "31", "1234" }, Ask<string[]>("enrollperiod", new { Level = 2, Course = course }));
            Assert.Empty(Ask<string[]>("enrollperiod", new { Level = 3, Course = course }));
        }

        [Fact]
        public void StatementHeadsEachPeriodAndRunsTheBalance()
        {
            int sub = Random.Shared.Next(1, int.MaxValue);
            long spring = Exec("insert into nub.enrollment_period (level, course, description, date_start, date_end) values (1, 1, 'Spring', now(), now())");
            long fall = Exec("insert into nub.enrollment_period (level, course, description, date_start, date_end) values (1, 1, 'Fall', now(), now())");
            Exec("insert into nub.transaction_head (sub, period, registration_date, level, course, fee, discount, status) values "
                + "(@0, @1, 20260101, 2, 7, 100, -10, 1), (@0, @1, 20260102, 2, 7, -50, 0, 1), (@0, @2, 20260301, 2, 7, 30, 0, 1), (@0, @2, 20260302, 2, 7, 99, 0, 0)", sub, spring, fall);
            var rows = Ask<string[][]>("stmtacct", new { Sub = sub });
            Assert.Equal(new[] { "Spring" }, rows[0]);
            Assert.Equal(new[] { "20260101", "2", "7", "90.00", "", "90.00", null }, rows[1]);
            Assert.Equal(new[] { "", "50.00", "40.00" }, rows[2][3..6]);
            Assert.Equal(new[] { "Fall" }, rows[3]);
            Assert.Equal("70.00", rows[4][5]);
            Assert.Equal(5, rows.Length);
        }

        [Fact]
        public void ItemNamesMapsCodesToNamesForTheServerOnly()
        {
            Exec("replace items values (901, 'Tea'), (902, 'Cake')");
            var names = Ask<Dictionary<string, string>>("itemnames", new { });
            Assert.Equal("Tea", names["901"]);
            Assert.Equal("Cake", names["902"]);
            Assert.Equal(HttpStatusCode.InternalServerError, Post("itemnames", new { }, auth: false).Status);
        }

        [Fact]
        public void StationsStandAtTheirBranch()
        {
            Exec("delete from shops; insert into shops values ('S1', 1), ('S3', 3)");
            var shops = Ask<JsonElement[]>("stations", new { });
            Assert.Equal(4, shops.Length);
            Assert.Equal("S3", shops[3].GetProperty("code").GetString());
            Assert.Equal(1, shops[1].GetProperty("branch").GetInt32());
            Assert.Equal(JsonValueKind.Null, shops[2].GetProperty("code").ValueKind);
        }

        static int[] Effective(Dictionary<string, JsonElement[]> rates, int key) =>
            rates.TryGetValue(key.ToString(), out var list) ? list.Select(r => r.GetProperty("effective").GetInt32()).ToArray() : new int[0];

        [Fact]
        public void ItemRatesKeepTheRateInForceAtStartAndLaterOnes()
        {
            Exec("delete from rates where code in (801, 802); insert into rates values "
                + "(801, 1, 20260101, 1, 2), (801, 1, 20260201, 1, 3), (801, 1, 20260301, 1, 4), (801, 1, 20270101, 1, 5), (801, 2, 20250101, 1, 6), (802, 1, 20260301, 2, 7)");
            var all = Ask<Dictionary<string, JsonElement[]>>("itemrates", new { Branch = 0, Start = 20260215, End = 20261231 });
            Assert.Equal(new[] { 20260301, 20260201 }, Effective(all, 801 * 100 + 1));
            Assert.Equal(new[] { 20250101 }, Effective(all, 801 * 100 + 2));
            Assert.Equal(3m, all["80101"][1].GetProperty("rate").GetDecimal());
            var branch2 = Ask<Dictionary<string, JsonElement[]>>("itemrates", new { Branch = 2, Start = 20260215, End = 20261231 });
            Assert.Empty(Effective(branch2, 801 * 100 + 1));
            Assert.Empty(Effective(branch2, 802 * 100 + 1));
            Assert.Equal(new[] { 20250101 }, Effective(branch2, 801 * 100 + 2));
        }

        [Fact]
        public void StockReportTotalsTheBooksOfTheStationAndExport()
        {
            Exec("delete from books; delete from stock; insert into books values (1, 'Fiction', 'Zed'), (2, 'Fiction', 'Alpha'), (3, 'Art', 'Mona')");
            Exec("insert into stock (book_id, station_id, entry, qty, date_time, exported) values "
                + "(1, 1, 0, 10, '2026-11-20', 1), (2, 1, 0, 5, '2026-11-25', 1), (3, 2, 0, 7, '2026-11-25', 1), (1, 1, 3, -2, '2026-12-05', 1), "
                + "(1, 1, 1, 4, '2026-12-06', 1), (2, 1, 4, 1, '2026-12-06', 1), (1, 1, 0, 3, '2026-11-20', 0), (3, 1, 0, 9, '2026-10-01', 1)");
            long Unix(string day) => new DateTimeOffset(DateTime.Parse(day)).ToUnixTimeSeconds();
            object Body(int station, long begin) => new { Station = station, Start = Unix("2026-12-01"), End = Unix("2026-12-31"), Begin = begin };
            var rows = Ask<string[][]>("stockreport", Body(0, Unix("2026-01-01")));
            Assert.Equal(new[] { "CATEGORY", "BOOKTITLE", "STOCKIN", "STOCKOUT", "RETURNED", "INSTORE", "INDC2", "TOTALSTOCKIN" }, rows[0]);
            Assert.Equal(new[] { "Art", "Mona", "7", "0", "0", "0", "0", "7" }, rows[1]);
            Assert.Equal(new[] { "Fiction", "Alpha", "5", "0", "-1", "0", "0", "6" }, rows[2]);
            Assert.Equal(new[] { "Fiction", "Zed", "10", "-2", "0", "4", "0", "12" }, rows[3]);
            Assert.Equal(new[] { "ZZZZTOTAL", "@", "22", "-2", "-1", "4", "0", "25" }, rows[4]);
            var station = Ask<string[][]>("stockreport", Body(1, Unix("2026-01-01")));
            Assert.Equal(new[] { "Alpha", "Zed", "@" }, station.Skip(1).Select(r => r[1]));
            var unexported = Ask<string[][]>("stockreport", Body(1, 0));
            Assert.Equal(new[] { "Fiction", "Zed", "3", "0", "0", "0", "0", "3" }, unexported[1]);
            Assert.Equal(3, unexported.Length);
        }
    }
}
