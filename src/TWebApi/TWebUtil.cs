using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// A client's SQL parameter: Type indexes TWebUtil's tables (0 text, 1 int, 2 unsigned int,
    /// 3 decimal, 4 date and time, 5 long) and Value is the value's text.
    /// </summary>
    public class RequestParam
    {
        public string Name;
        public byte Type;
        public string Value;
    }

    public enum SqlTranType
    {
        NEW = 1, CHANGE = 2, Edit = 3, Update = 4
    }

    /// <summary>
    /// How far each long query has come, by the id that its client gave it.
    /// </summary>
    public static class Progress
    {
        internal static readonly ConcurrentDictionary<int, TWebUtil.ProgressRec> Records = new ConcurrentDictionary<int, TWebUtil.ProgressRec>();

        public static void Set(int id, uint index, uint max)
        {
            Records[id] = new TWebUtil.ProgressRec { Index = index, MaxIndex = max };
        }

        public static void Set(int id, uint index)
        {
            if (Records.TryGetValue(id, out TWebUtil.ProgressRec rec)) rec.Index = index;
        }

        public static void End(int id)
        {
            if (Records.TryGetValue(id, out TWebUtil.ProgressRec rec)) rec.Index = rec.MaxIndex;
        }
    }

    public static class TWebUtil
    {
        public class ProgressRec
        {
            public uint Index;
            public uint MaxIndex;
        }

        static bool Zero(string s) => string.IsNullOrEmpty(s) || decimal.Parse(s, CultureInfo.InvariantCulture) == decimal.Zero;

        public static readonly MySqlDbType[] SqlDataTypes =
        {
            MySqlDbType.VarChar, MySqlDbType.Int32, MySqlDbType.UInt32, MySqlDbType.Decimal, MySqlDbType.DateTime, MySqlDbType.Int64
        };

        public static readonly Func<string, object>[] ParamValue =
        {
            s => s ?? string.Empty,
            s => string.IsNullOrEmpty(s) ? 0 : int.Parse(s, CultureInfo.InvariantCulture),
            s => string.IsNullOrEmpty(s) ? 0u : uint.Parse(s, CultureInfo.InvariantCulture),
            s => string.IsNullOrEmpty(s) ? 0m : decimal.Parse(s, CultureInfo.InvariantCulture),
            s => string.IsNullOrEmpty(s) ? (object)DBNull.Value : DateTime.Parse(s, CultureInfo.InvariantCulture),
            s => string.IsNullOrEmpty(s) ? 0L : long.Parse(s, CultureInfo.InvariantCulture)
        };

        public static readonly Func<string, bool>[] ParamEmpty =
        {
            string.IsNullOrEmpty, Zero, Zero, Zero, string.IsNullOrEmpty, Zero
        };

        /// <summary>
        /// The request's body as T; a string is the body's text as it came.
        /// </summary>
        public static async Task<T> RequestJson<T>(this HttpRequestMessage request)
        {
            string body = await request.Content.ReadAsStringAsync();
            return typeof(T) == typeof(string) ? (T)(object)body : JSON.Deserialize<T>(body, JHelper.Op);
        }

        public static Task<T> RequestJson<T>(this ApiController controller) => controller.Request.RequestJson<T>();

        /// <summary>
        /// The client's parameters as SQL parameters under their own names.
        /// </summary>
        public static MySqlParameter[] ToArray(this RequestParam[] pars)
        {
            return pars == null ? new MySqlParameter[0] : Array.ConvertAll(pars, p => TParam.B(p.Name, p));
        }

        public static void ConvertParToSqlPar(RequestParam[] pars, int start, int end, out MySqlParameter[] ps, out StringBuilder sql) => DBConn.MergePar(pars, start, end, 1, out ps, out sql);

        public static ProgressRec GetProgress(int id) => Progress.Records.TryGetValue(id, out ProgressRec rec) ? rec : null;

        static IHttpActionResult Json(HttpStatusCode code, string json)
        {
            return new ResponseMessageResult(new HttpResponseMessage(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        public static IHttpActionResult OkJson<T>(T value) => Json(HttpStatusCode.OK, JSON.Serialize(value, JHelper.Op));

        /// <summary>
        /// A failed request: logged, and answered 500 with the message as a JSON string.
        /// </summary>
        public static IHttpActionResult Error(Exception e)
        {
            Trace.TraceError(e.ToString());
            return Json(HttpStatusCode.InternalServerError, JSON.Serialize(e.Message, JHelper.Op));
        }
    }
}
