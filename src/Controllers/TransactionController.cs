/*
 * Handles three POST endpoints that each read a JSON body, run parameterized MySQL statements on
 * one shared static connection, and turn any exception into the response from TWebUtil.Error.
 * retrievestockout moves stock_in references on transaction_head rows. enrollperiod finds the
 * enrollment period open right now for a level and course. stmtacct builds a statement of account
 * with a running balance and a header row for each period.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace PosServer.Controllers
{
    public class TransactionController : ApiController
    {
        /// <summary>
        /// Created once and shared by every request and controller instance.
        /// </summary>
        private static readonly TConnection Conn = App.MCon();

        [HttpPost]
        [Route("retrievestockout")]
        public async Task<IHttpActionResult> RetrieveStockOut()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestRetrieveStockOut>(Request);

                var ps0 = TSQL.Parameter("@stock_in", MySqlDbType.UInt32, req.StockIn);
                var ps1 = TSQL.Parameter("@stock_out", MySqlDbType.UInt32, req.StockOut);

                // Reassigns one status-2 row by copying its own stock_out into stock_in and
                // setting status 3. Running this first means that row, unless its stock_out equals
                // @stock_in, no longer matches the next statement, so the next statement reaches a
                // different row.
                _ = Conn.Execute(""
                    + "update nub.transaction_head set "
                    + "stock_in = stock_out, status = 3 where status = 2 and stock_in = @stock_in limit 1", ps0);

                // Moves one remaining row of any status from @stock_in to @stock_out.
                _ = Conn.Execute(""
                    + "update nub.transaction_head set stock_in = @stock_out where stock_in = @stock_in limit 1", ps0, ps1);

                // The affected-row counts are discarded, so the reply is the same whether or not
                // any row changed.
                return Ok<object>
                (
                    null
                );
            }
            catch (Exception ex) { return TWebUtil.Error(ex); }
        }
        /// <summary>
        /// Filled from the JSON request body.
        /// </summary>
        public class RequestRetrieveStockOut
        {
            public uint StockIn;
            public uint StockOut;
        }

        [HttpPost]
        [Route("enrollperiod")]
        public async Task<IHttpActionResult> EnrollPeriod()
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestEnrollPeriod>(Request);

                // Stays empty when no period matches, so the client then gets an empty JSON array.
                string[] response = [];

                var ps0 = TSQL.Parameter("@level", MySqlDbType.UByte, request.Level);
                var ps1 = TSQL.Parameter("@course", MySqlDbType.UInt16, request.Course);
                // Uses server local time, and the strict comparisons exclude a period that starts
                // or ends exactly now.
                var ps2 = TSQL.Parameter("@now", MySqlDbType.DateTime, DateTime.Now);

                using var acReader = Conn.ExecuteReader(""
                    + "select "
                    + "id, "
                    + "student, "
                    + "pin "
                    + "from nub.enrollment_period "
                    + "where level = @level and course = @course and date_start < @now and date_end > @now", ps0, ps1, ps2);

                // Only the first row is read, and the query has no ordering, so with overlapping
                // periods the database decides which one is returned.
                if (acReader.Read())
                    response =
                    [
                        acReader.GetUInt16(0).ToString(),
                        Convert.ToString(acReader.GetValue(1)),
                        acReader.GetString(2),
                    ];

                return Ok<string>
                (
                    JSON.Serialize(response, JHelper.Op)
                );
            }
            catch (Exception ex) { return TWebUtil.Error(ex); }
        }
        public class RequestEnrollPeriod
        {
            public byte Level;
            public ushort Course;
        }

        [HttpPost]
        [Route("stmtacct")]
        public async Task<IHttpActionResult> StmtAcct()
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestStmtAcct>(Request);

                var response = new List<string[]>();

                // Only Sub filters the rows.
                var ps0 = TSQL.Parameter("@id", MySqlDbType.UInt32, request.Sub);

                using var dtReader = Conn.ExecuteReader(""
                    + "select "
                    + "period, "
                    + "(select ep.description from nub.enrollment_period ep where ep.id = transaction_head.period) as description, "
                    + "registration_date, "
                    + "level, "
                    + "course, "
                    + "(fee + discount + scholarship) as balance, "
                    + "fee, "
                    + "payment "
                    + "from nub.transaction_head where sub = @id and status > 0 order by period", ps0);

                // A header row is added whenever period differs from the previous row's, so a
                // first row with period 1001 gets no header.
                var period = (ushort)1001;
                var balance = 0.0M;
                while (dtReader.Read())
                {
                    var periodRead = dtReader.GetUInt16("period");
                    if (periodRead != period)
                    {
                        response.Add([dtReader.GetString("description")]);
                        period = periodRead;
                    }

                    var balanceRead = dtReader.GetDecimal("balance");
                    // Running total in period order. For rows of 500 and -200, slot 5 shows 500
                    // and then 300.
                    balance += balanceRead;

                    var slot = new string[7];
                    slot[0] = Convert.ToString(dtReader.GetInt32("registration_date"));
                    slot[1] = dtReader.GetByte("level").ToString();
                    slot[2] = dtReader.GetInt32("course").ToString();
                    // A positive amount goes in slot 3, a negative one is negated into slot 4, and
                    // zero leaves both empty.
                    slot[3] = balanceRead > decimal.Zero ? balanceRead.ToMoney(2, false, false) : string.Empty;
                    slot[4] = balanceRead < decimal.Zero ? (-balanceRead).ToMoney(2, false, false) : string.Empty;
                    slot[5] = balance.ToMoney(2, false, false);
                    response.Add(slot);
                }

                // The array mixes one-element header rows with seven-element detail rows.
                return Ok<string>
                (
                    JSON.Serialize(response.ToArray(), JHelper.Op)
                );
            }
            catch (Exception ex) { return TWebUtil.Error(ex); }
        }
        public class RequestStmtAcct
        {
            public uint Sub;
            public ushort Period;
        }
    }
}
