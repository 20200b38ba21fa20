/*
 * Serves POST endpoints that change, delete and number rows in tables whose names arrive in the
 * request body. Each action reads its JSON request with TWebUtil.RequestJson and builds MySQL text
 * with table and column names passed through SqlName, while data values go in as parameters. It
 * runs the statement on the shared Connection and turns any exception into Error(ex). Delete
 * refuses to remove a row that listed tables still reference. NewTran and NewNo run under a named
 * upgradeable lock: they check under the read lock and take the write lock only to insert.
 */
using System;
using Jil;
using System.Web.Http;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Web.Http.Results;
using TWebApi;
using TLibs;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        [Route("Table/UpdateField")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> UpdateF(string body = null)
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestUpdateField>(Request);

                var sType = request.Par.Type;
                // The MySQL type and the value converter are both looked up by the same request
                // Type key. A key missing from either table throws, and the catch below turns that
                // into an error response.
                MySqlParameter xPar = new MySqlParameter("_xPar", TWebUtil.SqlDataTypes[sType]) { Value = TWebUtil.ParamValue[sType](request.Par.Value) };

                // Only the new value travels as @_xPar. The row Id is written straight into the
                // text, so exactly one row with that Id is the target.
                string strSql = $"Update `{SqlName(request.TableName)}` Set `{SqlName(request.Par.Name)}` = @_xPar Where Id = {request.Id}";
                Connection.Execute(strSql, xPar);
                return Ok();
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [Route("Table/MultiUpdateField")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> UpdateFs(string body = null)
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestUpdateFields>(Request);
                // The whole Pars array (start 0, count Length) becomes parameters plus the Set
                // assignments in paramSql. AppendText then wraps the Update prefix and Where
                // suffix around them, so paramSql.ToString() is the complete statement run below.
                TWebUtil.ConvertParToSqlPar(request.Pars, 0, request.Pars.Length, out var xPars, out var paramSql);
                SQLExt.AppendText("Update `" + SqlName(request.TableName) + "` Set ", paramSql, " Where Id = " + request.Id);

                Connection.Execute(paramSql.ToString(), xPars);
                return Ok();
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        [Route("Table/DeleteTableRecord")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> Delete(string body = null)
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestDeleteRecord>(Request);

                // TranTables is a comma list whose entries are either "table" or "table;field". A
                // bare table is searched on a column named after the deleted table. Example:
                // TableName "Product" with "Orders,Items;ProductId" checks Orders.Product = Id,
                // then Items.ProductId = Id.
                if (request.TranTables.Length > 0)
                {
                    MySqlParameter id = new MySqlParameter("Id", MySqlDbType.Int32) { Value = request.Id };
                    foreach (var tableAndField in request.TranTables.Split(','))
                    {
                        string[] tv = tableAndField.Split(';');
                        string tableFieldString = SqlName(tv.Length == 1 ? request.TableName : tv[1]);
                        var obj = Connection.ExecuteScalar($"Select Id From `{SqlName(tv[0])}` Where `{tableFieldString}` =  @Id {request.TranCond} Limit 1", id);
                        // The first referencing row found returns a message with Ok. Nothing is
                        // deleted, and the remaining entries are not checked.
                        if (obj != null)
                        {
                            return Ok(JSON.Serialize($"{tv[0]} 테이블의 {tableFieldString} 필드값을 기준으로 다른 테이블에서 사용중입니다.", JHelper.Op));
                        }
                    }
                }

                // BeforeDelete and ExecAfter index callback tables in Program. A value of 0 or
                // less skips the call.
                if (request.BeforeDelete > 0)
                {
                    Program.BeforeDelete[request.BeforeDelete](Connection, request.Id);
                }

                // The Id is a parameter here, and request.Cond is appended as extra conditions.
                // xDeleted goes back to the caller and is 0 when no row matched.
                Connection.ExecQueryDeleteFirst($"Delete From `{SqlName(request.TableName)}` Where Id = @Id {request.Cond} Limit 1", out long lastId, out int xDeleted, new MySqlParameter("Id", request.Id));
                if (request.ExecAfter > 0)
                {
                    Program.ExecAfter[request.ExecAfter].Invoke(Connection, request.ExecPars, 0, SqlTranType.Edit, request.Id);
                }

                // The log text starts with the Id, followed by the caller's ActInfo.
                TLib.UserAct(Connection, request.UserId, request.UserType, request.ActForm, (byte)Table_Action.Del, $"Id = {request.Id} " + request.ActInfo);

                return Ok(JSON.Serialize(xDeleted, JHelper.Op));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [Route("Table/NewTranId")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> NewTran()
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestNewTranId>(Request);

                MySqlParameter xStationPar = new MySqlParameter("StationId", MySqlDbType.Int32) { Value = request.StationId };
                MySqlParameter xUserPar = new MySqlParameter("User", MySqlDbType.VarChar) { Value = request.User };
                MySqlParameter xTranNoPar = new MySqlParameter("TranNo", MySqlDbType.VarChar) { Value = request.TranNo };


                // The lock name puts TranType padded right to 12 with '\0' before StationId padded
                // left to 8 with '0'. For example, type 3 and station 45 give "3", eleven '\0',
                // then "00000045". Calls for the same type and station are serialized, and the
                // fixed widths keep different pairs from producing the same name.
                uint newTranId = Connection.StaticLock.UpgradeableReadLock($"Track_TranById{request.TranType.ToString().PadRight(12, '\0')}{request.StationId.ToString().PadLeft(8, '0')}", (xLock) =>
                {
                    // An empty StationField leaves the station out of both the lookup and the
                    // insert, so TranNo alone identifies the row.
                    string xStationWhere = request.StationField.Length == 0 ? string.Empty : " And " + SqlName(request.StationField) + " = @StationId";

                    var existingId = Connection.ExecuteScalar($"Select Id From `{SqlName(request.TranTable)}` Where `{SqlName(request.TranField)}` = @TranNo {xStationWhere}", xTranNoPar, xStationPar);
                    if (existingId != null)
                    {
                        // An existing row yields 1, not that row's Id.
                        return 1u;
                    }
                    else
                    {
                        // The write lock is taken only when an insert is needed. Lookups that find
                        // a row never block each other for long.
                        using (xLock.WriteLock())
                        {
                            string xPStation = request.StationField.Length == 0 ? string.Empty : ", " + SqlName(request.StationField);
                            string xPStationValue = request.StationField.Length == 0 ? string.Empty : ", @StationId";

                            // The new row's auto-increment Id is cast to uint. If it comes back 0,
                            // the caller gets the text message below.
                            Connection.ExecQueryDeleteFirst(string.Format("Insert Into `" + SqlName(request.TranTable) + "` (TranNo, User{0}) Values (@TranNo, @User{1})", xPStation, xPStationValue), out long lastId, out int affected, xTranNoPar, xStationPar, xUserPar);

                            return (uint)lastId;
                        }
                    }
                });
                if (newTranId == 0)
                {
                    // This failure is still sent with Ok, as a plain string instead of a JSON
                    // number.
                    return Ok("Tran_TranNo 에 마지막 번호를 읽지 못했습니다. (" + request.TranNo + ")");
                }
                else
                {
                    return Ok(JSON.Serialize(newTranId, JHelper.Op));
                }

            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Hands out transaction numbers per TranType and User, optionally also per station, using
        /// Track_TranNoInfo as the counter table.
        /// </summary>
        [Route("Table/NewTranNo")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> NewNo()
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestNewTranNo>(Request);

                MySqlParameter xTranTypePar = new MySqlParameter("TranType", MySqlDbType.Int32) { Value = request.TranType };
                MySqlParameter xStationPar = new MySqlParameter("StationId", MySqlDbType.Int32) { Value = request.StationId };
                MySqlParameter xUserPar = new MySqlParameter("User", MySqlDbType.VarChar) { Value = request.User };
                MySqlParameter maxTranNo = new MySqlParameter("TranNo", MySqlDbType.Int32) { Value = 0 };

                uint newTranId = Connection.StaticLock.UpgradeableReadLock($"Track_TranNo{request.TranType.ToString().PadRight(12, '\0')}{request.StationId.ToString().PadLeft(8, '0')}", (xLock) =>
                {
                    string xStationField = request.StationField.Length == 0 ? string.Empty : $" And {SqlName(request.StationField)} = @StationId";
                    string xSQLQuery = $"Select MaxTranNo From Track_TranNoInfo Where TranType = @TranType And User = @User {xStationField}";

                    //쿼리 최하단에 WriteLock 하는 코드 있음
                    object objTranNo = Connection.ExecuteScalar(xSQLQuery, xTranTypePar, xStationPar, xUserPar);

                    uint tranId;
                    // The user's stored MaxTranNo is returned again while no row in TranTable uses
                    // it yet. Once it is used, the code falls through to allocate a new number.
                    if (objTranNo != null)
                    {
                        tranId = Convert.ToUInt32(objTranNo);
                        maxTranNo.Value = tranId;

                        if (Connection.ExecuteScalar($"Select Id From `{SqlName(request.TranTable)}` Where TranNo = @TranNo {xStationField}", maxTranNo, xStationPar) == null)
                        {
                            return tranId;
                        }
                    }

                    using (xLock.WriteLock())
                    {
                        // The new number is one more than the largest MaxTranNo for this type
                        // across all users, limited to the station when one is given. Example:
                        // stored values 7 and 9 give 10.
                        tranId = Convert.ToUInt32(Connection.ExecuteScalar("Select Max(MaxTranNo) From Track_TranNoInfo Where TranType = @TranType" + xStationField, xTranTypePar, xStationPar)) + 1;

                        string insertStation = request.StationField.Length == 0 ? string.Empty : ", " + SqlName(request.StationField);
                        string insertStationValue = request.StationField.Length == 0 ? string.Empty : ", @StationId";
                        maxTranNo.Value = tranId;
                        // The insert records the new number for this user. When it hits a
                        // duplicate key, the existing row's MaxTranNo is overwritten with @TranNo
                        // instead.
                        Connection.Execute("Insert Into Track_TranNoInfo (TranType, User, MaxTranNo " + insertStation + ")" +
                            $" Values(@TranType, @User, @TranNo {insertStationValue})" +
                            " On Duplicate Key Update MaxTranNo = @TranNo", xTranTypePar, xStationPar, xUserPar, maxTranNo);

                        // The value just written is returned, so the caller receives the same
                        // number that was stored.
                        return Convert.ToUInt32(maxTranNo.Value);
                    }
                });

                return Ok(JSON.Serialize(newTranId, JHelper.Op));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Replies with JSON true when at least one row has this TranNo under TranWhere, otherwise
        /// false.
        /// </summary>
        [Route("Track/TranExist")]
        [HttpPost]
        [TWebFilter(FilterProcCond.CheckTran)]
        public async Task<IHttpActionResult> TrackTranExist()
        {
            try
            {
                var request = await TWebUtil.RequestJson<RequestTranExist>(Request);
                MySqlParameter tranNo = new MySqlParameter("TranNo", MySqlDbType.VarChar) { Value = request.TranNo };

                string strSql = $"Select Id From `{SqlName(request.TableName)}` Where {SqlName(request.TranField)} = @TranNo {request.TranWhere}  Limit 1";

                // Only whether a row exists matters, which is why the query stops at one row.
                var ret = Connection.ExecuteScalar(strSql, tranNo);

                return Ok(JSON.Serialize(ret != null, JHelper.Op));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


    }
}
