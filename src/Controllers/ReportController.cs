/*
 * Serves read-only report data over HTTP POST from one static database handle: item code-to-name
 * pairs, shop codes indexed by branch, and, per item and branch, lists of dated cost and rate
 * entries. Each action runs a query, builds a collection from the reader and returns it serialized
 * with Jil in camel case. Any exception thrown inside an action becomes a 500 response carrying
 * that exception.
 */
using Jil;
using JilFormatter;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PosServer.Controllers {
    public class ReportController : ApiController {
        /// <summary>
        /// Created once when the class loads and then used by every action on every request.
        /// </summary>
        private static readonly TConnection DB = App.MCon();

        [HttpPost, Route("itemnames")]
        public async Task<IHttpActionResult> ItemNames() {
            try {
                await ServerAuth.Required();
                // Keys are item codes, so a repeated code in the result makes Add throw, which
                // ends in a 500 response.
                Dictionary<ushort, string> NAMES = new Dictionary<ushort, string>();
                using (MySqlDataReader reader = DB.ExecuteReader(Constants.SQL_ITEMNAMES)) {
                    while (reader.Read()) {
                        NAMES.Add(reader.GetUInt16(ItemForm.CODE), reader.GetString(ItemForm.NAM));
                    }
                }
                return Ok(JSON.Serialize(NAMES, Options.IncludeNullsCamelCase));
            } catch (Exception exc) {
                return InternalServerError(exc);
            }
        }

        public struct CodeBranch {
            public string Code;
            public byte Branch;
        }
        [HttpPost, Route("stations")]
        public async Task<IHttpActionResult> Stations() {
            try {
                await ServerAuth.Required();
                // Stays empty when the query returns no rows, so the response is an empty JSON
                // array.
                CodeBranch[] arCBs = new CodeBranch[0];
                using (MySqlDataReader reader = DB.ExecuteReader(Constants.SQL_SHOPS)) {
                    if (reader.Read()) {
                        byte BR = reader.GetByte(ShopForm.BR);
                        // The array length comes from the first row's branch, so that row must
                        // carry the highest branch number. Branches that have no row keep default
                        // entries with a null Code and Branch 0.
                        arCBs = new CodeBranch[BR + 1];
                        arCBs[BR] = new CodeBranch() { Code = reader.GetString(ShopForm.CODE), Branch = reader.GetByte(ShopForm.BR) };
                        while (reader.Read()) {
                            arCBs[reader.GetByte(ShopForm.BR)] = new CodeBranch() { Code = reader.GetString(ShopForm.CODE), Branch = reader.GetByte(ShopForm.BR) };
                        }
                    }
                }
                return Ok(JSON.Serialize(arCBs, Options.IncludeNullsCamelCase));
            } catch (Exception exc) {
                return InternalServerError(exc);
            }
        }

        public struct EffectiveRate {
            public int Effective;
            public decimal Cost;
            public decimal Rate;
        }

        /// <summary>
        /// Request body fields: Branch selects one branch or all branches, End caps the effective
        /// dates, and Start trims older entries.
        /// </summary>
        public class RequestItemRates {
            public byte Branch;
            public int Start;
            public int End;
        }

        /// <summary>
        /// Authentication comes from the filter attribute here, not from a ServerAuth.Required call
        /// as in the other actions.
        /// </summary>
        [HttpPost, Route("itemrates"), BasicAuthenticationFilter]
        public async Task<IHttpActionResult> ItemRates() {
            try {
                RequestItemRates RIR = await TWebUtil.RequestJson<RequestItemRates>(Request);
                MySqlParameter BR = new MySqlParameter(Constants.PAR_BRANCH, MySqlDbType.UByte) { Value = RIR.Branch };
                MySqlParameter END = new MySqlParameter(Constants.PAR_END, MySqlDbType.Int24) { Value = RIR.End };
                Dictionary<int, List<EffectiveRate>> ITEMRATES = new Dictionary<int, List<EffectiveRate>>();
                string SZ_WHERE = string.Empty;
                // The branch condition is added only when Branch is above FORALL_BRANCHES. The
                // date condition is always added, so rows dated after End never arrive.
                UString.Concat(ref SZ_WHERE, $"{ItemRateForm.BR}=@{Constants.PAR_BRANCH}", (RIR.Branch > Constants.FORALL_BRANCHES), false);
                UString.Concat(ref SZ_WHERE, $"{ItemRateForm.EFF}<=@{Constants.PAR_END}", true, true);
                using (MySqlDataReader reader = DB.ExecuteReader(string.Concat(Constants.SQL_ITEMRATES, SZ_WHERE, Constants.SQL_PROMORATES), BR, END)) {
                    byte BR0 = 0;
                    int EFF0 = 0;
                    ushort COD0 = 0;
                    decimal COST0 = 0m, RATE0 = 0m;
                    int KEY;
                    List<EffectiveRate> RATES;
                    while (reader.Read()) {
                        BR0 = reader.GetByte(ItemRateForm.BR);
                        EFF0 = reader.GetInt32(ItemRateForm.EFF);
                        COD0 = reader.GetUInt16(ItemRateForm.COD);
                        COST0 = reader.GetDecimal(ItemRateForm.COST);
                        RATE0 = reader.GetDecimal(ItemRateForm.RATE);
                        // Packs item code and branch into one key, which stays distinct while the
                        // branch is at most MAX_BRANCHES. For example, with MAX_BRANCHES of 9,
                        // item 12 at branch 3 gives key 123.
                        KEY = COD0 * (Constants.MAX_BRANCHES + 1) + BR0;
                        if (ITEMRATES.TryGetValue(KEY, out RATES)) {
                            // A row dated before Start is kept only while the last kept entry is
                            // dated after Start. With rows arriving newest first and Start 10,
                            // dates 20, 15, 8 and 3 keep 20, 15 and 8, the rate in force at Start,
                            // and drop 3.
                            if (EFF0 < RIR.Start) {
                                EffectiveRate LAST = RATES[RATES.Count - 1];
                                if (LAST.Effective <= RIR.Start)
                                    continue;
                            }
                            RATES.Add(new EffectiveRate(){Effective = EFF0, Cost = COST0, Rate = RATE0});
                        } else {
                            // The first row for a key is always kept, whatever its date.
                            ITEMRATES.Add(KEY, new List<EffectiveRate>(new EffectiveRate[]{new EffectiveRate(){Effective = EFF0, Cost = COST0, Rate = RATE0}}));
                        }
                    }
                }
                return Ok(JSON.Serialize(ITEMRATES, Options.IncludeNullsCamelCase));
            } catch (Exception exc) {
                return InternalServerError(exc);
            }
        }
    }
}
