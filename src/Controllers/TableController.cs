/*
 * Exposes a database-table service over HTTP. Each action reads the request body with ReadRequest,
 * either into one of the nested request classes or as a raw string, and forwards it to a helper of
 * the same controller that does the work and builds the IHttpActionResult. Routes that create,
 * change or delete records, issue transaction ids or numbers, run non-queries, upload files or
 * save signatories carry BasicAuthenticationFilter; most lookup and query routes carry none. Two
 * static members, a TConnection and an int-keyed map of strings, are built once when the type is
 * first used and are shared by every request.
 */
using System;
using System.Web;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Body of the login route. The deserializer fills these public fields by name, and any
        /// field not sent keeps its default: null for the strings, 0 for Select and false for
        /// Revalidate.
        /// </summary>
        public class RequestLoginData
        {
            public string Cc;
            public string Pp;
            public string TableName;
            public string PpField;
            public int Select;
            public string Cond;
            public string AppSettings;
            public bool Revalidate;
        }

        /// <summary>
        /// GET route that logs in without a request body. Its data comes from TableMicro.Company()
        /// and goes through the same Login overload as the POST route, so both share one login
        /// path.
        /// </summary>
        [Route("company"), HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> Company()
        {
            return await Login(await TableMicro.Company());
        }

        /// <summary>
        /// Deserializes the posted body into RequestLoginData and passes it to the same Login
        /// overload that Company uses.
        /// </summary>
        [Route("login"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> Login()
        {
            return await Login(await ReadRequest<RequestLoginData>(Request));
        }

        /// <summary>
        /// Identifies a record by Id, which is a uint and so cannot carry a negative value. Pars is
        /// an array of RequestParam sent along with Sql and Cond.
        /// </summary>
        public class RequestSearchId
        {
            public string TableName;
            public uint Id;
            public string Sql;
            public string OtherFields;
            public string Cond;
            public RequestParam[] Pars;
        }
        [HttpPost, Route("searchid")]
        public async System.Threading.Tasks.Task<IHttpActionResult> SearchId() => await Id(await ReadRequest<RequestSearchId>(Request));

        /// <summary>
        /// Same shape as RequestSearchId, except that the record is named by the string Code
        /// instead of a uint Id.
        /// </summary>
        public class RequestSearchCode
        {
            public string TableName;
            public string Code;
            public string Sql;
            public string OtherFields;
            public string Cond;
            public RequestParam[] Pars;
        }
        [HttpPost, Route("searchcode")]
        public async System.Threading.Tasks.Task<IHttpActionResult> SearchCode() => await Code(await ReadRequest<RequestSearchCode>(Request));

        /// <summary>
        /// Extends the code search with Operator, Selected and the counter I, all of which Next
        /// receives together with the other fields.
        /// </summary>
        public class RequestSearchNext
        {
            public string TableName;
            public string Code;
            public string Sql;
            public string OtherFields;
            public string Operator;
            public string Cond;
            public RequestParam[] Pars;
            public string Selected;
            public uint I;
        }
        [HttpPost, Route("searchnext")]
        public async System.Threading.Tasks.Task<IHttpActionResult> SearchNext() => await Next(await ReadRequest<RequestSearchNext>(Request));

        /// <summary>
        /// Field names the column and Value the value to match. IsWhere is a byte, so it carries 0
        /// to 255 rather than a bool.
        /// </summary>
        public class RequestSearchLike
        {
            public string TableName;
            public string Field;
            public string Value;
            public string Sql;
            public string OtherFields;
            public byte IsWhere;
            public string Cond;
            public RequestParam[] Pars;
        }
        [HttpPost, Route("searchlike")]
        public async System.Threading.Tasks.Task<IHttpActionResult> SearchLike() => await Like(await ReadRequest<RequestSearchLike>(Request));


        /// <summary>
        /// OldPp, NewPp and Retype are all passed to ChangePw together, so any comparison between
        /// them happens there.
        /// </summary>
        public class RequestChangePassword
        {
            public string TableName;
            public string PpField;
            public uint UserId;
            public string OldPp;
            public string NewPp;
            public string Retype;
        }
        /// <summary>
        /// Because of BasicAuthenticationFilter, this route and the other filtered ones go through
        /// that filter before the action runs.
        /// </summary>
        [BasicAuthenticationFilter, Route("changepassword"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> ChangePassword() => await ChangePw(await ReadRequest<RequestChangePassword>(Request));

        /// <summary>
        /// The write routes take the body as a plain string, so New, Update, UpdateF, UpdateFs and
        /// Delete receive it unparsed and read its fields themselves.
        /// </summary>
        [BasicAuthenticationFilter, Route("newrecord"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> NewRecord() => await New(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("updaterecord"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateRecord() => await Update(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("updatefield"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateField() => await UpdateF(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("updatefields"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateFields() => await UpdateFs(await ReadRequest<string>(Request));

        [BasicAuthenticationFilter, Route("deleterecord"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> DeleteRecord() => await Delete(await ReadRequest<string>(Request));

        /// <summary>
        /// NewTranId and NewTranNo read no body, and NewTran and NewNo take no arguments.
        /// </summary>
        [BasicAuthenticationFilter, Route("newtranid"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> NewTranId() => await NewTran();


        [BasicAuthenticationFilter, Route("newtranno"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> NewTranNo() => await NewNo();


        /// <summary>
        /// From here through checkexist, the routes have no authentication filter, and each passes
        /// the raw string body on.
        /// </summary>
        [Route("tranexist"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> TranExist() => await IsTran(await ReadRequest<string>(Request));


        [Route("query"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> Query() => await query(await ReadRequest<string>(Request));


        [Route("queryprogress"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> QueryProgress() => await queryprogress(await ReadRequest<string>(Request));


        [Route("queries"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> Queries() => await queryRecords(await ReadRequest<string>(Request));


        [Route("queryrow"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> QueryRow() => await queryRow(await ReadRequest<string>(Request));


        [Route("querycol"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> QueryCol() => await queryCol(await ReadRequest<string>(Request));


        [Route("queryscalar"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> QueryScalar() => await queryScalar(await ReadRequest<string>(Request));


        [Route("idfromfld"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> IdFromField() => await IdFromFld(await ReadRequest<string>(Request));


        [Route("fldfromid"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> FieldFromId() => await FldFromId(await ReadRequest<string>(Request));

        [Route("fldsfromid"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> FieldsFromId() => await FldsFromId(await ReadRequest<string>(Request));

        [Route("checkexist"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> CheckExist() => await IdExist(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("idname"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> IdName() => await GetIdName(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("nonquery"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> NonQuery() => await executeNonQuery(await ReadRequest<string>(Request));

        /// <summary>
        /// Works from HttpContext.Current rather than the Web API Request, because the posted files
        /// are read from the ASP.NET request's Files collection.
        /// </summary>
        [BasicAuthenticationFilter, Route("uploadfile"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> UploadFile()
        {
            // Only the file at index 0 is handed on; any further files in the same request are
            // ignored.
            HttpPostedFile file = HttpContext.Current.Request.Files[0];
            return await UploadFileProcess(file);
        }

        /// <summary>
        /// uploadresult, retrievefile and countsubaccts hand on the whole HttpRequestMessage rather
        /// than a deserialized body, so their helpers read the request themselves.
        /// </summary>
        [Route("uploadresult"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> uploadResult() => await UploadResult(Request);

        [Route("retrievefile"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> RetrieveFile() => await ReadFile(Request);

        /// <summary>
        /// SaveFile is called without await, and its result is returned as it stands, unlike the
        /// other routes.
        /// </summary>
        [Route("downloadfile"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> DownloadFile() => SaveFile(await ReadRequest<string>(Request));


        /// <summary>
        /// Version, Date and EnableImportData are synchronous GETs. Each turns any exception into
        /// the result of Error(ex) instead of letting it escape.
        /// </summary>
        [Route("version"), HttpGet]
        public IHttpActionResult Version()
        {
            try
            {
                return Ok(TApp.Version);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [Route("date"), HttpGet]
        public IHttpActionResult Date()
        {
            try
            {
                // Uses the server's local clock, passed through DateToInt, so the value depends on
                // the server's time zone.
                return Ok(DateToInt(DateTime.Now));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [Route("enableimportdata"), HttpGet]
        public IHttpActionResult EnableImportData()
        {
            try
            {
                // Reads the "db" app setting, with an empty string as the fallback.
                string v = GetAppSetting("db", "");
                // "TRUE" must match exactly, while "127" is compared after trimming. For example,
                // " 127 " gives TRUE, but "true" or " TRUE" gives FALSE. The reply is always one
                // of the two strings "TRUE" or "FALSE".
                return Ok((v == "TRUE" || v.Trim() == "127") ? "TRUE" : "FALSE");
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        [Route("progress"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> ReadProgress() => await GetProgress(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("markvalue"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> MarkValue() => await MarkValueMicro(await ReadRequest<string>(Request));


        [BasicAuthenticationFilter, Route("marktime"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> MarkDateMin() => await MarkDateTime(await ReadRequest<string>(Request));

        [Route("countsubaccts"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> CountSubAccts() => await CountSubAccounts(Request);


        /// <summary>
        /// Binds the body to RequestSaveSignatories, while getsignatories below reads a plain
        /// string.
        /// </summary>
        [BasicAuthenticationFilter, Route("savesignatories"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> SaveSignatories() => await SaveSignatory(await ReadRequest<RequestSaveSignatories>(Request));


        [Route("getsignatories"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetSignatories() => await GetSignatory(await ReadRequest<string>(Request));


        /// <summary>
        /// newcode has no authentication filter, unlike newtranid and newtranno.
        /// </summary>
        [Route("newcode"), HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> NewCode() => await NewCodeMicro(await ReadRequest<string>(Request));
        /// <summary>
        /// Built once from App.MCon() at type initialization and readonly, so every request and
        /// controller instance shares this one connection object.
        /// </summary>
        static readonly TConnection Connection = App.MCon();
        /// <summary>
        /// Filled once from App.DBConns(). Being a ConcurrentDictionary, it allows reads and writes
        /// from parallel requests.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<int, string> _dbconns = App.DBConns();
    }
}
