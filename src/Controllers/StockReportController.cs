/*
 * Builds a per-book stock report for one station, or for all stations, and returns it as JSON rows
 * of strings. The POST handler turns the request fields into query parameters and then runs fixed
 * steps. Book names are loaded, then stock-in counts and sales quantities are merged into one
 * balance per book id. Finally a header row, the data rows and a totals row are appended to a
 * shared row list, which is serialized. Each step relies on the instance fields filled by the
 * steps before it.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using TLibs;
using TLibs.Generic;
using TWebApi;
using TWebApi.Formatter;

namespace PosServer.Controllers
{
    public class StockReportController : ApiController
    {
        /// <summary>
        /// Static, so one connection object is shared by every request this controller handles.
        /// </summary>
        private static readonly TConnection cnn = App.MCon();

        private byte _Station;
        private MySqlParameter _pStation;
        private MySqlParameter _pStart;
        private MySqlParameter _pEnd;
        private MySqlParameter _pBegin;
        private MySqlParameter _pExportedOnly;

        private Dictionary<ushort, BookInfo> _Books = new Dictionary<ushort, BookInfo>();
        private Dictionary<ushort, StockBalance> _Balances = new Dictionary<ushort, StockBalance>();

        private List<string> _Csv = new List<string>();
        private List<string[]> _Rows = new List<string[]>();

        [BasicAuthenticationFilter]
        [Route("stockreport"), HttpPost]
        public async Task<IHttpActionResult> StockReport()
        {
            try
            {
                var r = await this.RequestJson<RequestStockReport>();
                _Station = r.Station;
                _pStation = cnn.Where(C.STATION_ID, MySqlDbType.UByte, r.Station);
                // The lower bound is Start minus 86400 × 31 = 2,678,400, which is 31 days earlier
                // when Start counts seconds.
                _pStart = cnn.Where(C.DATE_TIME_FROM, MySqlDbType.DateTime, r.Start - (86400 * 31));
                // _pEnd carries the request's Start and _pBegin carries its End; Sales passes both
                // to its query.
                _pEnd = cnn.Where(C.DATE_TIME, MySqlDbType.DateTime, r.Start);
                _pBegin = cnn.Where(C.DATE_TIME_TO, MySqlDbType.DateTime, r.End);
                _pExportedOnly = cnn.Where(C.LEDGER_EXPORT, MySqlDbType.Bit, r.Begin);

                // Stockin must run before Sales, so that sales rows can attach to the balances it
                // created. Header must run before Rows, because the sort in Rows finds the header
                // by comparing rows with _Csv.
                Books();
                Stockin();
                Sales(r.Begin, r.Start);
                Header();
                Rows();
                return Ok(Jil.JSON.Serialize(_Rows, Options.ISO8601PrettyPrintExcludeNullsIncludeInherited));
            }
            catch (Exception ex) { return TWebUtil.Error(ex); }
        }

        private void Books()
        {
            _Books.Clear();
            // Dictionary.Add throws if the query returns the same BOOK_ID twice.
            using (var r = cnn.ExecuteReader(BQ.BACKOFFICE.A213))
                while (r.Read())
                    _Books.Add(r.GetUInt16(C.BOOK_ID), new BookInfo
                    {
                        Category = r.GetString(C.CATEGORY_NAME),
                        Title = r.GetString(C.BOOK_NAME)
                    });
        }

        private void Stockin()
        {
            string filter = String.Empty;
            // The station filter is added only for a nonzero station, so station 0 reports across
            // all stations.
            filter = filter.Append(C.STATION_BIND, _Station > 0);
            filter = filter.Append(C.LEDGER_EXPORT, _pExportedOnly.Value.Equals(true), _pExportedOnly.Value.Equals(false));

            using (var r = cnn.ExecuteReader(BQ.BACKOFFICE.A215.Format(filter), _pStation, _pStart, _pExportedOnly))
                while (r.Read())
                {
                    ushort bookId = r.GetUInt16(C.BOOK_ID);
                    // Rows with book id 0 are skipped and get no balance.
                    if (bookId == 0) continue;

                    int qty = r.GetInt32(C.STOCK_ADDED);
                    // A repeated book id replaces the earlier StockIn instead of adding to it.
                    if (_Balances.TryGetValue(bookId, out var w))
                    { w.StockIn = qty; }
                    else
                        _Balances.Add(bookId, new StockBalance
                        {
                            BookId = bookId,
                            StockIn = qty,
                            Quantities = new int[5]
                        });
                }
        }

        private void Sales(int begin, int start)
        {
            // A217 is used as the subquery when begin is earlier than start; otherwise A216 is
            // used.
            var subq = begin < start ? BQ.BACKOFFICE.A217 : BQ.BACKOFFICE.A216;

            string filter = String.Empty;
            filter = filter.Append(C.STATION_BIND, _Station > 0);
            filter = filter.Append(BQ.BACKOFFICE.A218.Format(subq), _pExportedOnly.Value.Equals(true), _pExportedOnly.Value.Equals(false));

            using (var r = cnn.ExecuteReader(BQ.BACKOFFICE.A219.Format(filter), _pStation, _pEnd, _pBegin, _pExportedOnly))
                while (r.Read())
                {
                    ushort bookId = r.GetUInt16(C.BOOK_ID);
                    if (bookId == 0) continue;

                    // QTY_ENTRY values 1 to 5 select slots 0 to 4. Any other value throws
                    // IndexOutOfRangeException, and a repeated entry overwrites the earlier value.
                    int j = r.GetInt32(C.QTY_ENTRY) - 1;
                    int value = r.GetInt32(C.ZR9);

                    if (_Balances.TryGetValue(bookId, out var w))
                    { w.Quantities[j] = value; }
                    else
                    {
                        // A book that has sales but no stock-in row gets a balance with StockIn 0.
                        var a = new int[5];
                        a[j] = value;
                        _Balances.Add(bookId, new StockBalance
                        {
                            BookId = bookId,
                            StockIn = 0,
                            Quantities = a
                        });
                    }
                }
        }

        private void Header()
        {
            _Rows.Clear();

            // _Csv keeps the header values so that SortColumn can recognise the header row.
            _Csv.Add("CATEGORY");
            _Csv.Add("BOOKTITLE");
            _Csv.Add("STOCKIN");
            _Csv.Add("STOCKOUT");
            _Csv.Add("RETURNED");
            _Csv.Add("INSTORE");
            _Csv.Add("INDC2");
            _Csv.Add("TOTALSTOCKIN");
            _Rows.Add(_Csv.ToArray());
        }

        private void Rows()
        {
            // Column totals are kept by column index; slots 0 and 1 are never used.
            int[] t = new int[8];
            foreach (var r in _Balances.OrderBy(TitleOf))
            {
                var v = r.Value;
                // A book missing from _Books yields a default BookInfo, which leaves its category
                // and title null.
                _ = _Books.TryGetValue(r.Value.BookId, out var b);
                // Example: StockIn 10 and Quantities [3,1,2,4,1] give STOCKIN 10, STOCKOUT 2,
                // RETURNED -4, INSTORE 3, INDC2 -1 and TOTALSTOCKIN 10+2+4+1+3 = 20. Slot 1 is
                // left out of the total.
                var T = new string[8];
                // CATEGORY,BOOKTITLE,STOCKIN,STOCKOUT,RETURNED,INSTORE,INDC2,TOTALSTOCKIN
                int y = v.StockIn + v.Quantities[2] + v.Quantities[3] + v.Quantities[4] + v.Quantities[0];
                T[0] = b.Category;
                T[1] = b.Title;
                T[2] = "" + v.StockIn;
                T[3] = "" + v.Quantities[2];
                // RETURNED and INDC2 are shown negated, and the same sign is used in the totals.
                T[4] = "" + -v.Quantities[3];
                T[5] = "" + v.Quantities[0];
                T[6] = "" + -v.Quantities[1];
                T[7] = "" + y;
                t[2] += v.StockIn;
                t[3] += v.Quantities[2];
                t[4] += -v.Quantities[3];
                t[5] += v.Quantities[0];
                t[6] += -v.Quantities[1];
                t[7] += y;
                _Rows.Add(T);
            }
            // The data rows are re-sorted after the title ordering. The header row is inside _Rows,
            // and SortColumn keeps it first.
            _Rows.Sort(SortColumn);

            string[] a = new string[8];
            // The totals row is appended after sorting, so it always comes last.
            a[0] = "ZZZZTOTAL";
            a[1] = "@";
            for (int i = 2; i < 8; i++) a[i] = "" + t[i];
            _Rows.Add(a);
        }

        private string TitleOf(KeyValuePair<ushort, StockBalance> pair)
        {
            var m = _Books.Ch(pair.Key);
            return m.Title;
        }

        /// <summary>
        /// The header row first, then the books by category and title.
        /// </summary>
        private int SortColumn(string[] x, string[] y)
        {
            bool hx = x.SequenceEqual(_Csv), hy = y.SequenceEqual(_Csv);
            if (hx || hy) return hx == hy ? 0 : hx ? -1 : 1;
            // Ordinal comparison is case-sensitive and ignores culture.
            int c = string.CompareOrdinal(x[0], y[0]);
            return c != 0 ? c : string.CompareOrdinal(x[1], y[1]);
        }

        /// <summary>
        /// Quantities has five slots, indexed by QTY_ENTRY minus one.
        /// </summary>
        private class StockBalance
        {
            public ushort BookId;
            public int StockIn;
            public int[] Quantities;
        }

        public class RequestStockReport
        {
            public byte Station;
            public int Start;
            public int End;
            public int Begin;
        }

        private struct BookInfo
        {
            public string Category;
            public string Title;
        }
    }
}
