/*
 * Exposes two authenticated POST endpoints that save settings. Each one reads a JSON body into its
 * request class and writes the fields by UserId through the shared connection. The admin endpoint
 * updates both the useracc and sekolah rows, while the institution endpoint updates only Period
 * and GrSys in sekolah. Any exception, including a body that fails to parse, is turned into the
 * response by TWebUtil.Error, and success returns 200 with a null body.
 */
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PosServer.Controllers {

    public class AdminController : ApiController {

        /// <summary>
        /// JSON body for saveoptionsadmin. Govt, CheckPrereq and ExpPayRec go to useracc, the rest
        /// go to sekolah, and UserId selects the row in both tables.
        /// </summary>
        public class RequestSaveOptionsAdmin {
            public ushort UserId;
            public byte Govt;
            public ushort Period;
            public byte CheckPrereq;
            public byte GrSys;
            public byte SchedStart;
            public byte SchedEnd;
            public bool SchedQtrLong;
            public ushort ExpPayRec;

        }

        /// <summary>
        /// JSON body for saveoptionsinst, a subset of the admin request that changes only Period
        /// and GrSys.
        /// </summary>
        public class RequestSaveOptionsInst {
            public ushort UserId;
            public ushort Period;
            public byte GrSys;
        }


        /// <summary>
        /// A single connection object, created when the class is first used and shared by every
        /// request to this controller.
        /// </summary>
        static readonly TConnection conn = App.MCon();

        [BasicAuthenticationFilter]
        [Route("saveoptionsadmin")]
        [HttpPost]
        public async Task<IHttpActionResult> SaveOptionsAdmin() {
            try {
                RequestSaveOptionsAdmin body = await TWebUtil.RequestJson<RequestSaveOptionsAdmin>(this);
                conn.Execute("UPDATE useracc " +
                    "SET govt = @govt, checkprereq = @checkprereq, expPayRec = @expPayRec " +
                    "WHERE useracc.UserId = @userId;"
                    , new MySqlParameter("@userId", MySqlDbType.UInt16) { Value = body.UserId }
                    , new MySqlParameter("@govt", MySqlDbType.Byte) { Value = body.Govt }
                    , new MySqlParameter("@checkprereq", MySqlDbType.UByte) { Value = body.CheckPrereq }
                    , new MySqlParameter("@expPayRec", MySqlDbType.UInt16) { Value = body.ExpPayRec }
                    );


                // SchedQtrLong is stored as a number, so true is sent as 1 and false as 0.
                conn.Execute("UPDATE sekolah " +
                    "SET Period = @Period, GrSys = @GrSys, SchedStart = @SchedStart " +
                    ", SchedEnd = @SchedEnd, SchedQtrLong = @SchedQtrLong " +
                    "WHERE sekolah.UserId = @UserId;"
                    , new MySqlParameter("@UserId", MySqlDbType.UInt16) { Value = body.UserId }
                    , new MySqlParameter("@Period", MySqlDbType.UInt16) { Value = body.Period }
                    , new MySqlParameter("@GrSys", MySqlDbType.UByte) { Value = body.GrSys }
                    , new MySqlParameter("@SchedStart", MySqlDbType.UByte) { Value = body.SchedStart }
                    , new MySqlParameter("@SchedEnd", MySqlDbType.UByte) { Value = body.SchedEnd }
                    , new MySqlParameter("@SchedQtrLong", MySqlDbType.UByte) { Value = body.SchedQtrLong ? 1 : 0 }
                    );
                return Ok<object>(null);
            }
            catch (System.Exception ex) {
                return TWebUtil.Error(ex);
            }
        }

        [BasicAuthenticationFilter]
        [Route("saveoptionsinst")]
        [HttpPost]
        public async Task<IHttpActionResult> SaveOptionsInst() {
            try {
                var body = await TWebUtil.RequestJson<RequestSaveOptionsInst>(this);

                // A UserId with no sekolah row matches nothing and still returns 200, because the
                // result of Execute is not checked.
                conn.Execute("UPDATE sekolah " +
                    "SET Period = @Period, GrSys = @GrSys " +
                    "WHERE sekolah.UserId = @UserId;"
                    , new MySqlParameter("@UserId", MySqlDbType.UInt16) { Value = body.UserId }
                    , new MySqlParameter("@Period", MySqlDbType.UInt16) { Value = body.Period }
                    , new MySqlParameter("@GrSys", MySqlDbType.UByte) { Value = body.GrSys }

                    );
                return Ok<object>(null);
            }
            catch (System.Exception ex) {
                return TWebUtil.Error(ex);
            }
        }
    }
}
