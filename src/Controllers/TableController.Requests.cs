/*
 * Handles the table controller's lookup and login requests, turning JSON request shapes into MySQL
 * statements over the shared Connection. Each action builds SQL text from request fragments such
 * as table names, field lists and conditions, then binds client values as positional parameters
 * named pp0, pp1 and so on, plus one key parameter. The first row of the reader is flattened into
 * a string array and returned serialized with Jil. Exceptions are caught in each action and turned
 * into the shared Error result, and a missing row gives null or an empty array.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Jil;

using TLibs;
using TUTILDB;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        #region Request Params
        public class RequestNewRecord
        {
            public string TableName;
            public TWebApi.RequestParam[] Pars;
            /// <summary>
            /// Together with UniqCond, this describes a uniqueness check that goes with the insert.
            /// </summary>
            public short UniqIndex;
            public string UniqCond;
            /// <summary>
            /// ExecAfter and ExecPar choose and parameterise a step run after the write. UserId
            /// through ActInfo describe the acting user for that request.
            /// </summary>
            public byte ExecAfter;
            public short ExecPar;
            public UInt32 UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateRecord
        {
            /// <summary>
            /// Field and Cond sit beside Id, so a record can be found by id, by a field or by a
            /// condition.
            /// </summary>
            public string TableName, Field;
            public uint Id;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            public TWebApi.RequestParam Par;
        }

        public class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestDeleteRecord
        {
            public string TableName;
            /// <summary>
            /// TranTables and TranCond name the tables and the condition used to look for
            /// transactions that refer to the record.
            /// </summary>
            public string TranTables, TranCond;
            public uint Id;
            public string Cond;
            public byte BeforeDelete;
            public byte ExecAfter;
            public TWebApi.RequestParam[] ExecPars;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestNewTranId
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public UInt32 TranNo;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestNewTranNo
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestTranExist
        {
            public string Field;
            public string TranTables;
            public string Cond;
            public uint Id;
            /// <summary>
            /// TranNo, TableName, TranField and TranWhere appear to serve the same existence check
            /// when it is run by transaction number rather than by Id.
            /// </summary>
            public string TranNo, TableName, TranField, TranWhere;
        }

        public class RequestQuery
        {
            public string Sql;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestQueryProgress
        {
            public string Sql;
            public TWebApi.RequestParam[] Pars;
            /// <summary>
            /// ProgressId, ProgressMaxValue and SendInterval let a long query report its progress
            /// to the client under a given id and at a given pace.
            /// </summary>
            public int ProgressId;
            public int ProgressMaxValue;
            public int SendInterval;
        }

        public class RequestIdFromField
        {
            public string TableName, Field, Value;
        }

        public class RequestFieldFromId
        {
            public string TableName, Field;
            public uint Id;
        }

        public class RequestFieldsFromId
        {
            public string TableName, Fields;
            public uint Id;
        }

        public class RequestIdCheckExist
        {
            public string Table, Cond;
        }

        public class RequestIdName
        {
            public string TableName, Name;
            public bool AutoCode;
        }

        public class RequestNonQuery
        {
            public string Sql;
            /// <summary>
            /// Starts as an empty array, so a body that leaves out Pars still gives a non-null
            /// array.
            /// </summary>
            public TWebApi.RequestParam[] Pars = new TWebApi.RequestParam[0];
            public byte Multiple;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestRetrieveFile
        {
            public string SaveFolder, Database;
            public string ImageTable;
            public uint ImageId;
            public string FileName;
        }

        public class RequestMarkValue
        {
            public string TableName, Field;
            public byte Value;
            public string UserField;
            public UInt16 User;
            public uint[] IdArr;
        }

        public class RequestMarkTime
        {
            public string TableName, Field;
            public string UserField;
            public UInt16 User;
            public IdCheckedRec[] Items;
        }

        public class RequestCountSubAccts
        {
            public string TableName;
            public UInt16 Parent;
        }

        public class RequestSaveSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string[][] Data;
        }

        public class RequestGetSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
        }

        public class RequestNewCode
        {
            public string TableName;
            public string Prefix;
            /// <summary>
            /// Used by NewCodeMicro as the pad width. Zero, the default, leaves the number unpadded
            /// because PadLeft(0) returns the string unchanged.
            /// </summary>
            public byte Digits;
            public string Cond;
        }
        #endregion

        /// <summary>
        /// Returns the Name and Description (columns 1 and 2) of the first active row in the
        /// accounts table, with trailing NUL characters trimmed and passed through SpaceNot,
        /// followed by the database name. Returns null when there is no active row. The accounts
        /// argument is not read.
        /// </summary>
        public async Task<IHttpActionResult> Login(string accounts)
        {
            try
            {
                await Task.CompletedTask;

                using (MySqlDataReader r = Connection.Query("SELECT Id, Name, Description, AccNo, BrNo FROM " + TApp.Database + "." + Program.dbAccounts + " WHERE IsActive = 1", new MySqlParameter[] { }))
                    if (r.HasRows) return Ok(new string[] {
                        TStr.SpaceNot(r.RString(1).TrimEnd('\0')), TStr.SpaceNot(r.RString(2).TrimEnd('\0')), TApp.Database
                    });
                    else return Ok((object)null);
            }
            catch (Exception ex) { return Error(ex); }
        }

        async Task<IHttpActionResult> Login(RequestLoginData rb)
        {
            try
            {
                // Select indexes the Program.UserSql table of SQL builders, so a value outside its
                // range throws and reaches the catch.
                string s = Program.UserSql[rb.Select]();

                // Only template 0 gets the requested table name put into it.
                if (rb.Select == 0) s = TStrUtil.ReplaceEx(s, SqlName(rb.TableName));

                // Replace changes every occurrence of "database" and "fixed" in the template. The
                // appended password test is followed by " AND " and Cond, so Cond must be a
                // complete condition.
                s = TStr.N(s.Replace("database", TApp.Database).Replace("fixed", "1"),
                    " AND ", SqlName(rb.PpField), " = ?pp AND ", rb.Cond);

                // Binds ?code to Cc and ?pp to Pp after it has passed through Sha256, so the
                // stored column must hold that form.
                using (MySqlDataReader r = Connection.Query(s, new MySqlParameter[] { 
                    TDBUtil.varcharPar("code", rb.Cc), TDBUtil.varcharPar("pp", rb.Pp.Sha256()) }))
                    if (r.HasRows)
                    {
                        uint id = r.UInt16(0);
                        string[] ret;

                        // A revalidation only confirms the user and returns the id alone as a
                        // one-element array.
                        if (rb.Revalidate)
                        {
                            ret = new string[] { id.ToString() };
                            return Ok(Jil.JSON.Serialize(ret, JHelper.Op));
                        }
                        
                        int cnt = r.FieldCount;
                        // Layout: [0] salt.id, [1..cnt-1] the remaining columns, [cnt] salt,
                        // [cnt+1] database name, [cnt+2] the requested settings.
                        ret = new string[cnt + 3];

                        // Salt is the first decimal digit of the fraction of id × 2.7 × 7,
                        // truncated. For id 5, num is 13.5, the fraction .5 × 7 gives 3.5, the
                        // salt is 3, and ret[0] is "3.5".
                        decimal num = id * 2.7m;
                        decimal salt = decimal.Truncate((num - decimal.Truncate(num)) * 7);

                        ret[0] = salt + "." + id;

                        for (int i = 1; i < cnt; ++i)
                            ret[i] = r[i].ToString();

                        if (rb.Revalidate)
                            return Ok(Jil.JSON.Serialize(ret, JHelper.Op));

                        // The last two columns are passed through SpaceNot.
                        ret[cnt - 2] = TStr.SpaceNot(ret[cnt - 2]);
                        ret[cnt - 1] = TStr.SpaceNot(ret[cnt - 1]);
                        ret[cnt] = TStr.N(salt);
                        ret[cnt + 1] = TApp.Database;

                        // For AppSettings "A,B" the loop builds "|a|b", and Substring(1) drops the
                        // leading bar to give "a|b". An empty list still yields one empty name.
                        string[] items = rb.AppSettings.Split(new char[] { ',' });
                        string settings = string.Empty;

                        for (int i = 0; i < items.Length; ++i)
                            settings = settings + "|" + TApp.Setting(items[i], "");

                        ret[cnt + 2] = settings.Length == 0 ? string.Empty : settings.Substring(1);

                        return Ok(Jil.JSON.Serialize(ret, JHelper.Op));
                    }
                    else return Ok((object)null);
            }
            catch (Exception e) { return Error(e); }
        }

        #region REST API implementaion via conn.Read* and conn.Write* functions
        /// <summary>
        /// Returns the current row of a lookup by Id as a JSON string array, or null when nothing
        /// matches.
        /// </summary>
        public async Task<IHttpActionResult> Id(RequestSearchId rb)
        {
            try
            {
                string x = TUri.Unescape(rb.Sql);
                string s;

                // Unescaped Sql chooses the query. Empty selects OtherFields from the table, a
                // single character selects every column, and anything longer is used as the SELECT
                // head and gets the Id test appended.
                switch (x.Length)
                {
                    case 0: s = TStr.N("SELECT ", TQSql.ListToFieldNames(rb.OtherFields), " FROM ", SqlName(rb.TableName), " WHERE (1=1) AND ", rb.Cond);
                        break;
                    case 1: s = "SELECT * FROM " + SqlName(rb.TableName) + " WHERE (1=1) AND " + rb.Cond;
                        break;
                    default:
                        // When the second character is a space, the first character is used as a
                        // table alias, so text starting "t " yields "t.Id = ?id".
                        string alias = x[1] != ' ' ? string.Empty : x[0].ToString() + ".";
                        s = TStr.N(x, " WHERE ", alias, "Id = ?id AND ", rb.Cond);
                        break;
                }

                MySqlParameter[] ps;

                // Pars are bound as pp0 to ppN-1 with id last. Id is bound even in the two short
                // forms, which never reference ?id.
                if (rb.Pars == null) ps = new MySqlParameter[] { new MySqlParameter("id", rb.Id) };
                else
                {
                    ps = new MySqlParameter[rb.Pars.Length + 1];

                    for (int i = 0; i < rb.Pars.Length; ++i)
                        ps[i] = TParam.B("pp" + i, rb.Pars[i]);

                    ps[rb.Pars.Length] = new MySqlParameter("id", rb.Id);
                }

                using (MySqlDataReader r = Connection.Query(s, ps))
                {
                    if (r.HasRows)
                    {
                        int cnt = r.FieldCount;
                        string[] rrs = new string[cnt];

                        for (int i = 0; i < cnt; ++i)
                            rrs[i] = r[i].ToString();

                        return Ok(Jil.JSON.Serialize(rrs, JHelper.Op));
                    }
                    else return Ok((object)null);
                }
            }
            catch (Exception e) { return Error(e); }
        }

        /// <summary>
        /// Works like Id but matches on Code and returns an empty array, not null, when no row is
        /// found.
        /// </summary>
        public async Task<IHttpActionResult> Code(RequestSearchCode rb)
        {
            try
            {
                string x = TUri.Unescape(rb.Sql);
                string s;

                switch (x.Length)
                {
                    case 0: s = TStr.N("SELECT ", TQSql.ListToFieldNames(rb.OtherFields), " FROM ", SqlName(rb.TableName), " WHERE (1=1) AND ", rb.Cond);
                        break;
                    case 1: s = "SELECT * FROM " + SqlName(rb.TableName) + " WHERE (1=1) AND " + rb.Cond;
                        break;
                    default:
                        // Same alias rule as Id, for example "t " gives "t.Code = ?code".
                        string alias = x[1] != ' ' ? string.Empty : x[0].ToString() + ".";
                        s = TStr.N(x, " WHERE ", alias, "Code = ?code AND ", rb.Cond);
                        break;
                }

                MySqlParameter[] ps;
                
                // Binding order matches Id: pp0 to ppN-1 come first and code comes last.
                if (rb.Pars == null) ps = new MySqlParameter[] { new MySqlParameter("code", rb.Code) };
                else
                {
                    ps = new MySqlParameter[rb.Pars.Length + 1];

                    for (int i = 0; i < rb.Pars.Length; ++i)
                        ps[i] = TParam.B("pp" + i, rb.Pars[i]);

                    ps[rb.Pars.Length] = new MySqlParameter("code", rb.Code);
                }
                
                using (MySqlDataReader r = Connection.Query(s, ps))
                {
                    if (r.HasRows)
                    {
                        int cnt = r.FieldCount;
                        string[] rrs = new string[cnt];

                        for (int i = 0; i < cnt; ++i)
                            rrs[i] = r[i].ToString();

                        return Ok(Jil.JSON.Serialize(rrs, JHelper.Op));
                    }
                    else return Ok(new string[] { });
                }
            }
            catch (Exception e) { return Error(e); }
        }

        /// <summary>
        /// Reads its own request from the body. It returns the distinct OtherFields values that
        /// match Selected, followed by the top-level (Parent = 0) values that are not among them,
        /// ordered by those fields.
        /// </summary>
        public async Task<IHttpActionResult> PostSearchNext()
        {
            try
            {
                RequestSearchNext rb = await TWebApi.TWebUtil.RequestJson<RequestSearchNext>(Request);
                // Cond is appended right after "WHERE (1=1)" and right after the NOT IN subquery
                // with no connector, so it must be empty or begin with its own AND.
                // SQL_CALC_FOUND_ROWS lets a later FOUND_ROWS() give the total of the union.
                string s = TStr.N("SELECT SQL_CALC_FOUND_ROWS DISTINCT ", TQSql.ListToFieldNames(rb.OtherFields), " FROM ", SqlName(rb.TableName), 
                    " WHERE (1=1)", rb.Cond, " AND ", rb.Selected, 
                    " UNION ALL SELECT DISTINCT ", TQSql.ListToFieldNames(rb.OtherFields), " FROM ", SqlName(rb.TableName), " WHERE Parent = 0 AND (1=1) AND "
                    , TQSql.ListToFieldNames(rb.OtherFields), " NOT IN (SELECT DISTINCT ", TQSql.ListToFieldNames(rb.OtherFields), " FROM ", SqlName(rb.TableName), " WHERE ",
                    rb.Selected, ")", rb.Cond, " ORDER BY ", TQSql.ListToFieldNames(rb.OtherFields));

                MySqlParameter[] ps;
                
                if (rb.Pars == null) ps = new MySqlParameter[] { TParam.B("id", rb.I) };
                else
                {
                    ps = new MySqlParameter[rb.Pars.Length + 1];

                    for (int i = 0; i < rb.Pars.Length; ++i)
                        ps[i] = TParam.B("pp" + i, rb.Pars[i]);

                    ps[rb.Pars.Length] = TParam.B("id", rb.I);
                }

                using (MySqlDataReader r = Connection.Query(s, ps))
                {
                    if (r.HasRows)
                    {
                        int cnt = r.FieldCount;
                        string[] rrs = new string[cnt];

                        // Unlike Id and Code, values are read through RString.
                        for (int i = 0; i < cnt; ++i)
                            rrs[i] = r.RString(i);

                        return Ok(Jil.JSON.Serialize(rrs, JHelper.Op));
                    }
                    else return Ok((object)null);
                }
            }
            catch (Exception e) { return Error(e); }
        }
        #endregion
    }
}
