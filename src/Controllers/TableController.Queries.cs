/*
 * Serves HTTP actions that read a JSON request, run SQL on the controller's shared MySQL
 * Connection and send the results back as JSON. Every action follows the same path:
 * TWebUtil.RequestJson reads the request, literal backslash-n sequences in the SQL become real
 * newlines, the parameters are bound, and database values are turned into strings with Str before
 * serializing. Any exception goes to Error. queryprogress also reports its row count through
 * Progress under a client-given id. IsTran and IdFromFld build table and column names into the SQL
 * through SqlName.
 */
using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TUTILDB;
using TWebApi;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Finds the first table in a list that has a row whose Cond column equals Id. It returns
        /// that table's label as a JSON string, or null when no table matches.
        /// </summary>
        public async Task<IHttpActionResult> IsTran(string body)
        {
            try
            {
                RequestTranExist reqex = await TWebUtil.RequestJson<RequestTranExist>(Request);

                MySqlParameter par = TDBUtil.varcharPar("@pId", reqex.Id);
                // Entries are split on commas and then on single spaces, as "table label" or
                // "table label column". For "sales S,orders O OrderNo", the method first selects
                // sales.Field and then orders.OrderNo.
                foreach(string tran in reqex.TranTables.Split(new char[] { ',' }))
                {
                    string[] temp = tran.Split(new char[] { ' ' });
                    // A two-part entry selects the shared Field. A third part names the column to
                    // select for that table only.
                    string alias = SqlName(temp.Length == 2 ? reqex.Field : temp[2]);
                    string query = "SELECT " + SqlName(temp[0]) + "." + alias + " " +
                                   "FROM " + SqlName(temp[0]) + " " +
                                   "WHERE " + SqlName(reqex.Cond) + "=@pId";
                    // The method returns at the first match, so the order of TranTables decides
                    // which label is sent.
                    if (Connection.ExecuteScalar(query, par) != null)
                        return Ok(JSON.Serialize<string>(temp[1], JHelper.Op));
                }

                return Ok<object>(null);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// Runs one statement and returns all of its rows, each row as an array of strings.
        /// </summary>
        public async Task<IHttpActionResult> query(string body)
        {
            try
            {
                RequestQuery req = await TWebUtil.RequestJson<RequestQuery>(Request);

                // The client sends newlines as the two characters backslash and n, and this turns
                // them back into line breaks before execution.
                string query = req.Sql.Replace("\\n", "\n");
                MySqlParameter[] pars = req.Pars.ToArray();

                List<string[]> result = new List<string[]>();
                using (MySqlDataReader reader = Connection.ExecuteReader(query, pars))
                    reader.Send(result);

                return TWebUtil.OkJson<List<string[]>>(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// Same as query, but it reads the rows itself so it can publish progress while it goes.
        /// </summary>
        public async Task<IHttpActionResult> queryprogress(string body)
        {
            RequestQueryProgress req = null;
            try
            {
                req = await TWebUtil.RequestJson<RequestQueryProgress>(Request);

                string query = req.Sql.Replace("\\n", "\n");
                MySqlParameter[] pars = req.Pars.ToArray();

                // Progress starts at 0 against the client's maximum so the reader of ProgressId
                // can show a fraction.
                Progress.Set(req.ProgressId, 0, (uint)req.ProgressMaxValue);
                List<string[]> result;
                using (MySqlDataReader reader = Connection.ExecuteReader(query, pars))
                {
                    int fcount = reader.FieldCount;
                    result = new List<string[]>();

                    uint progressValue = 0;
                    while (reader.Read())
                    {
                        // Progress is published only every SendInterval rows. With an interval of
                        // 100, updates happen at rows 100, 200 and so on, and between them the
                        // stored value stays behind.
                        if (((++progressValue) % req.SendInterval) == 0)
                            Progress.Set(req.ProgressId, progressValue);

                        string[] row = new string[fcount];
                        for (int i = 0; i < fcount; ++i)
                            row[i] = reader[i].Str();

                        result.Add(row);
                    }
                    // Progress ends only after every row has been read.
                    Progress.End(req.ProgressId);
                }

                return TWebUtil.OkJson<List<string[]>>(result);
            }
            catch (Exception e)
            {
                // req is null when reading the request failed, and then there is no progress id to
                // end. Otherwise the progress entry is ended here so it is not left open after an
                // error.
                if (req != null)
                    Progress.End(req.ProgressId);
                return Error(e);
            }
        }
        
        public async Task<IHttpActionResult> queryRecords(string body) // string sql ending with ';', MySqlParameter[] pars
        {
            try
            {
                RequestQuery req = await TWebUtil.RequestJson<RequestQuery>(Request);

                string query = req.Sql.Replace("\\n", "\n");
                // "SELECT a FROM t;SELECT b FROM u;" gives two statements. The empty piece after
                // the final ';' is dropped, and so is any text between two semicolons in a row.
                string[] queries = query.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                MySqlParameter[] pars = req.Pars.ToArray();

                List<List<string[]>> result = new List<List<string[]>>();
                foreach (string q in queries)
                {
                    // The same parameter array is bound to every statement, so each statement sees
                    // all the parameters.
                    using (MySqlDataReader reader = Connection.ExecuteReader(q, pars))
                    {
                        int fcount = reader.FieldCount;
                        List<string[]> curresult = new List<string[]>();
                        while (reader.Read())
                        {
                            string[] row = new string[fcount];
                            for (int i = 0; i < fcount; ++i)
                                row[i] = reader[i].Str();

                            curresult.Add(row);
                        }
                        // Each statement adds one list in order, even when it returns no rows, so
                        // result[i] matches the i-th statement.
                        result.Add(curresult);
                    }
                }

                return Ok(JSON.Serialize<List<List<string[]>>>(result, JHelper.Op));
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        public async Task<IHttpActionResult> queryRow(string body) // string sql, MySqlParameter[] pars
        {
            try
            {
                RequestQuery req = await TWebUtil.RequestJson<RequestQuery>(Request);

                string query = req.Sql.Replace("\\n", "\n");
                MySqlParameter[] pars = req.Pars.ToArray();

                string[] result;
                using (MySqlDataReader reader = Connection.ExecuteReader(query, pars))
                {
                    int fcount = reader.FieldCount;
                    // Only the first row is read, and any further rows are ignored.
                    if (reader.Read())
                    {
                        result = new string[fcount];
                        for (int i = 0; i < fcount; ++i)
                            result[i] = reader[i].Str();
                    }
                    else
                    {
                        // When there are no rows, the method sends Util.ESTR instead of null.
                        result = Util.ESTR;
                    }
                }

                return Ok(JSON.Serialize<string[]>(result, JHelper.Op));
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        public async Task<IHttpActionResult> queryCol(string body) // string sql, MySqlParameter[] pars
        {
            try
            {
                RequestQuery req = await TWebUtil.RequestJson<RequestQuery>(Request);

                string query = req.Sql.Replace("\\n", "\n");
                MySqlParameter[] pars = req.Pars.ToArray();

                List<string> result = new List<string>();
                using (MySqlDataReader reader = Connection.ExecuteReader(query, pars))
                {
                    // Only column 0 of each row is collected.
                    while (reader.Read())
                        result.AddNotNEmpty(reader[0].Str());
                }

                return Ok(JSON.Serialize<List<string>>(result, JHelper.Op));
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
        
        public async Task<IHttpActionResult> queryScalar(string body) // string sql, MySqlParameter[] pars
        {
            try
            {
                RequestQuery req = await TWebUtil.RequestJson<RequestQuery>(Request);

                string query = req.Sql.Replace("\\n", "\n");
                MySqlParameter[] pars = req.Pars.ToArray();

                object result = Connection.ExecuteScalar(query, pars);
                // A null scalar gives a null body. Any other value goes through Str and is sent as
                // a JSON string, so numbers arrive as text.
                return result == null ? Ok<object>(null) : Ok<string>(JSON.Serialize<string>(result.Str(), JHelper.Op));
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        public async Task<IHttpActionResult> IdFromFld(string body) // string table, string field, object value
        {
            try
            {
                RequestIdFromField req = await TWebUtil.RequestJson<RequestIdFromField>(Request);

                // The table and column names go through SqlName, while the compared value is bound
                // as @pValue.
                object id = Connection.ExecuteScalar(
                    "SELECT Id " +
                    "FROM " + SqlName(req.TableName) + " " +
                    "WHERE " + SqlName(req.Field) + "=@pValue", new MySqlParameter("@pValue", req.Value));

                // When no row matches, the method returns 0, so a caller cannot tell a missing row
                // from a row whose Id is 0.
                return TWebUtil.OkJson<uint>(id == null ? 0u : id.Uint());
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
