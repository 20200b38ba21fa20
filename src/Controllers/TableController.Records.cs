/*
 * Serves record navigation, prefix search, password change, insert and update requests for a table
 * controller whose tables, columns and extra SQL come from the request. Each action builds MySQL
 * text around the request's table and field names with SqlName and binds values as MySqlParameter
 * objects. DBConn then executes the SQL on the controller's shared Connection. New and Update run
 * the same per-field duplicate check, write the row, call an optional Program.ExecAfter hook and
 * log the action through TLib.UserAct. Any exception is turned into an Error response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Configuration;
using Jil;
using TLibs;
using TWebApi;
using MySql.Data.MySqlClient;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Returns the single row adjacent to T.Code, e.g. Code 100 with "&gt;" gives the smallest
        /// Code above 100; any other operator gives the largest Code below it, by sorting DESC.
        /// </summary>
        public async Task<IHttpActionResult> Next(RequestSearchNext T)
        {
            try
            {
                // The first character of T.Sql is dropped; what remains picks the query form:
                // empty selects OtherFields, one character selects all columns, longer text is
                // used as the query head.
                string Sql = T.Sql.Remove(0, 1);
                string SortOrder = T.Operator == ">" ? String.Empty : "DESC ";
                string Opr = T.Operator == ">" ? ">" : "<";
                switch(Sql.Length)
                {
                    case 0:
                        Sql = $"SELECT {TQSql.ListToFieldNames(T.OtherFields)} FROM {SqlName(T.TableName)} WHERE Code{Opr}?Code{T.Cond} ORDER BY Code {SortOrder}LIMIT 1";
                        break;
                    case 1:
                        Sql = $"SELECT * FROM {SqlName(T.TableName)} WHERE Code{Opr}?Code{T.Cond} ORDER BY Code {SortOrder}LIMIT 1";
                        break;
                    default:
                        string IfNext;
                        if(Sql[0] != '>')
                            IfNext = String.Empty;
                        else
                            IfNext = Sql[0] + "'";
                        Sql = $"{Sql} WHERE {IfNext}Code{Opr}?Code{T.Cond} ORDER BY {IfNext}Code {SortOrder}LIMIT 1";
                        break;
                }
                // Caller parameters come first and the Code parameter is always appended last, so
                // T.Pars must not need that slot.
                MySqlParameter[] Pars;
                if(T.Pars == null)
                    Pars = new MySqlParameter[1] {DBConn.Par("Code", T.Code)};
                else
                {
                    Pars = new MySqlParameter[T.Pars.Length+1];
                    Array.Copy(T.Pars.ToArray(), Pars, T.Pars.Length);
                    Pars[T.Pars.Length] = DBConn.Par("Code", T.Code);
                }
                using(MySqlDataReader DR = DBConn.Query(Connection, Sql, Pars))
                {
                    // Only the first row is read; every column is turned into a string, DBNull
                    // becoming an empty string, and an absent row yields OkNothing.
                    if(DR.Read())
                    {
                        int Cnt = DR.FieldCount;
                        string[] Res = new string[Cnt];
                        for(int I = 0; I < Cnt; ++I)
                            Res[I] = DR.GetValue(I).ToString();
                        return Ok(JSON.Serialize(Res, JHelper.Op));
                    }
                    else
                        return OkNothing();
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
         }

        /// <summary>
        /// Prefix search on T.Field returning at most 100 rows, sorted by that field.
        /// </summary>
        public async Task<IHttpActionResult> Like(RequestSearchLike T)
        {
            try
            {
                // Same head selection as Next, except that text longer than one character is kept
                // unchanged as the query head.
                string Sql = T.Sql.Remove(0, 1);
                switch(Sql.Length)
                {
                    case 0:
                        Sql = $"SELECT {TQSql.ListToFieldNames(T.OtherFields)} FROM {SqlName(T.TableName)}";
                        break;
                        
                    case 1:
                        Sql = $"SELECT * FROM {SqlName(T.TableName)}";
                        break;
                }
                // Comma-separated parts are each followed by a wildcard, e.g. "ab,cd" becomes
                // "ab%cd%" and "ab" becomes "ab%".
                string[] Vls = T.Value.Split(',');
                string Val;
                if(Vls.Length == 1)
                    Val = Vls[0]+'%';
                else
                {
                    Val = "";
                    for(int I = 0; I < Vls.Length; ++I)
                        Val = Val + Vls[I]+'%';
                }
                MySqlParameter[] Pars;
                if(T.Pars == null)
                {
                    Pars = new MySqlParameter[1] {DBConn.Par("?Val", Val)};
                }
                else
                {
                    Pars = new MySqlParameter[T.Pars.Length+1];
                    Array.Copy(T.Pars.ToArray(), Pars, T.Pars.Length);
                    Pars[T.Pars.Length] = DBConn.Par("?Val", Val);
                }
                List<string[]> Res = new List<string[]>();
                // With IsWhere 0 this code adds the WHERE clause, and Cond follows the LIKE.
                // Otherwise the query head must already contain WHERE, so Cond comes before " AND
                // field LIKE".
                using(MySqlDataReader DR = DBConn.Query(Connection, Sql+(T.IsWhere == 0 ? " WHERE "+SqlName(T.Field)+" LIKE ?Val"+T.Cond : T.Cond+" AND "+SqlName(T.Field)+" LIKE ?Val")+" ORDER BY "+SqlName(T.Field)+" LIMIT 100", Pars))
                    DBConn.OutList(DR, Res);
                return TWebUtil.OkJson(Res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Changes the stored value only when the row with UserId still holds the Sha256 form of
        /// OldPp; the column must therefore store values in that same form.
        /// </summary>
        public async Task<IHttpActionResult> ChangePw(RequestChangePassword T)
        {
            try
            {

                long LastId = 0;
                int RowCount = 0;
                DBConn.NonQuery(Connection, $"UPDATE {SqlName(T.TableName)} SET {SqlName(T.PpField)} = ?NewPp WHERE Id = ?Id AND {SqlName(T.PpField)} = ?OldPp", ref LastId, ref RowCount,
                    DBConn.Par("Id", MySqlDbType.Int64, T.UserId), 
                    DBConn.Par("?OldPp", MySqlDbType.String, T.OldPp.Sha256()), 
                    DBConn.Par("?NewPp", MySqlDbType.String, T.NewPp.Sha256()));
                // RowCount 0 means the id or old value did not match, and this is reported as
                // OkNothing rather than an error.
                if(RowCount > 0)
                    return Ok<object>(null);
                else
                    return OkNothing();
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        public async Task<IHttpActionResult> New(string body)
        {
            try
            {
                // The record is read from the request body as JSON, not from the body argument.
                RequestNewRecord T = await TWebUtil.RequestJson<RequestNewRecord>(Request);
                int I,J;
                // Each decimal digit of UniqIndex is a Pars index to check, read from the lowest
                // digit up, e.g. 31 checks Pars[1] then Pars[3]. Because of this, only indexes 0
                // to 9 can be named.
                if(T.UniqIndex != 0)
                {
                    int Loop = T.UniqIndex;
                    do
                    {
                        J = Loop % 10;
                        Loop /= 10;

                        int DataType = T.Pars[J].Type;
                        string Value = T.Pars[J].Value;
                        // Values that count as empty for their type skip the check, so several
                        // rows may hold an empty value.
                        if(!TWebUtil.ParamEmpty[DataType](Value))
                        {
                            // Any existing row with the same value stops the insert with a BadJson
                            // message; a numeric field name is shown prefixed with "F".
                            if(DBConn.GetCode(Connection, $"SELECT Code FROM {SqlName(T.TableName)} WHERE {SqlName(T.Pars[J].Name)} = ?Uniq{T.UniqCond}", 
                                DBConn.Par("?Uniq", TWebUtil.SqlDataTypes[DataType], TWebUtil.ParamValue[DataType](Value))) != null)
                                return BadJson($"빠른갱신> 값이 겹치므로 고유값 설정에 실패했습니다 : {(T.Pars[J].Name.IsNumeric() ? "F"+T.Pars[J].Name:T.Pars[J].Name)}{Value}");
                        }
                    } while(Loop != 0);
                }
                // ExecPar 99 means all parameters go into the statement; any other value is used
                // as the count passed to MergePar.
                I = T.ExecPar == 99 ? T.Pars.Length:T.ExecPar;

                // MergePar supplies the parameters, the column list and the matching placeholder
                // list used to assemble the INSERT below.
                DBConn.MergePar(T.Pars, 0, I, 1, out MySqlParameter[] _Pars, out System.Text.StringBuilder _Comma, out System.Text.StringBuilder _Place);

                System.Text.StringBuilder Txt = new System.Text.StringBuilder("INSERT INTO ", 50);
                Txt.Append(SqlName(T.TableName));
                Txt.Append("(");
                Txt.Append(_Comma);
                Txt.Append(") VALUES(");
                Txt.Append(_Place);
                Txt.Append(")");
                long LastId = 0;
                int RowCount = 0;
                DBConn.NonQuery(Connection, Txt.ToString(), ref LastId, ref RowCount, _Pars);

                // The hook receives all of T.Pars, not only the inserted ones, plus the new id
                // narrowed to uint.
                if(T.ExecAfter != 0)
                    Program.ExecAfter[T.ExecAfter](Connection, T.Pars, T.ExecPar, SqlTranType.NEW, (uint)LastId);

                TLib.UserAct(Connection, T.UserId, T.UserType, T.ActForm, (byte)UserActType.NEW, $"#{LastId}{T.ActInfo}");
                // The new row's auto-increment id is returned so the client can refer to the
                // record.
                return Ok(JSON.Serialize(LastId, JHelper.Op));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Updates one record by key using the same uniqueness and hook flow as New, and returns
        /// the affected row count.
        /// </summary>
        public async Task<IHttpActionResult> Update(string body)
        {
            try
            {
                RequestUpdateRecord T = await TWebUtil.RequestJson<RequestUpdateRecord>(Request);
                int I,J;
                if(T.UniqIndex != 0)
                {
                    int Loop = T.UniqIndex;
                    do
                    {
                        J = Loop % 10;
                        Loop /= 10;

                        int DataType = T.Pars[J].Type;
                        string Value = T.Pars[J].Value;
                        if(!TWebUtil.ParamEmpty[DataType](Value))
                        {
                            // The duplicate query leaves out the row whose Id equals T.Id, so a
                            // record may keep its own value.
                            if(DBConn.GetCode(Connection, $"SELECT Code FROM {SqlName(T.TableName)} WHERE {SqlName(T.Pars[J].Name)} = ?Uniq AND Id!=?Id{T.UniqCond}", 
                                DBConn.Par("?Uniq", TWebUtil.SqlDataTypes[DataType], TWebUtil.ParamValue[DataType](Value)),
                                DBConn.Par("Id", MySqlDbType.Int32, T.Id)) != null)
                                return BadJson($"빠른갱신> 값이 겹치므로 고유값 설정에 실패했습니다 : {(T.Pars[J].Name.IsNumeric() ? "F"+T.Pars[J].Name:T.Pars[J].Name)}{Value}");
                        }
                    } while(Loop != 0);
                }
                I = T.ExecPar == 99 ? T.Pars.Length:T.ExecPar;

                // This overload returns no placeholder list; the comma text here is used directly
                // as the SET list.
                DBConn.MergePar(T.Pars, 0, I, 1, out MySqlParameter[] _Pars, out System.Text.StringBuilder _Comma);

                System.Text.StringBuilder Txt = new System.Text.StringBuilder("UPDATE ", 50);
                Txt.Append(SqlName(T.TableName));
                Txt.Append(" SET ");
                Txt.Append(_Comma);
                Txt.Append(" WHERE ");
                // The key column defaults to Id when T.Field is null, and T.Id is written into the
                // text as a literal number.
                Txt.Append(T.Field == null ? "Id":SqlName(T.Field));
                Txt.Append('=');
                Txt.Append(T.Id);
                if(T.Cond != null)
                    Txt.Append(T.Cond);
                
                long LastId = 0;
                int RowCount = 0;
                DBConn.NonQuery(Connection, Txt.ToString(), ref LastId, ref RowCount, _Pars);

                if(T.ExecAfter != 0)
                    Program.ExecAfter[T.ExecAfter](Connection, T.Pars, T.ExecPar, SqlTranType.CHANGE, T.Id);

                TLib.UserAct(Connection, T.UserId, T.UserType, T.ActForm, (byte)UserActType.UPDATE, $"#{T.Id}{T.ActInfo}");
                // RowCount can be 0 when no row matched the key and Cond, and the hook and log
                // entry above still run.
                return Ok(JSON.Serialize(RowCount, JHelper.Op));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }
}
