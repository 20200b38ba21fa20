using System.Net.Http;
using TLibs;
using MySql.Data.MySqlClient;
using System.Web.Http;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using Jil;
using TWebApi;

namespace PosServer.Controllers
{
    public partial class TableController
    {
        /// <summary>
        /// What each upload wrote, by the fileRootPath that its client gave it.
        /// </summary>
        static readonly ConcurrentDictionary<int, string> FileLog = new ConcurrentDictionary<int, string>();

        static Task<T> ReadRequest<T>(HttpRequestMessage request) => request.RequestJson<T>();

        IHttpActionResult Error(Exception ex) => TWebUtil.Error(ex);

        /// <summary>
        /// Nothing found or changed: 204 with no body.
        /// </summary>
        IHttpActionResult OkNothing() => StatusCode(HttpStatusCode.NoContent);

        IHttpActionResult BadJson(string message) => Content(HttpStatusCode.BadRequest, JSON.Serialize(message, JHelper.Op));

        static int DateToInt(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

        static string GetAppSetting(string name, string def) => TApp.Setting(name, def);

        static MySqlParameter NewParameter(string name, MySqlDbType type, object value) => TSQL.Parameter(name, type, value);

        static void AddLog(ConcurrentDictionary<int, string> log, int key, string line)
        {
            log.AddOrUpdate(key, line, (k, lines) => lines + "\n" + line);
        }

        static bool DeleteFile(ConcurrentDictionary<int, string> log, int key, ref string lines)
        {
            return log.TryRemove(key, out lines);
        }

        /// <summary>
        /// The prefix followed by the number after the highest one among the codes that start with
        /// it and meet the condition, zero-padded to digits.
        /// </summary>
        static string GetAutoNumber(TConnection conn, string table, string prefix, string cond, int digits = 4)
        {
            object max = conn.ExecuteScalar(TStr.N("SELECT MAX(CAST(SUBSTRING(Code, @From) AS UNSIGNED)) FROM ", SqlName(table), " WHERE Code LIKE @Prefix AND ", cond),
                NewParameter("@From", MySqlDbType.Int32, prefix.Length + 1),
                NewParameter("@Prefix", MySqlDbType.VarChar, prefix + "%"));
            return prefix + (Convert.ToUInt64(max) + 1).ToString().PadLeft(digits, '0');
        }

        public async Task<IHttpActionResult> NewCodeMicro(string body)
        {
            try
            {
                RequestNewCode req = JSON.Deserialize<RequestNewCode>(body);
                return TWebUtil.OkJson(GetAutoNumber(Connection, req.TableName, req.Prefix ?? string.Empty, req.Cond ?? string.Empty, req.Digits));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }

    public static class TableMicro
    {
        /// <summary>
        /// The accounts table that the company is read from.
        /// </summary>
        public static Task<string> Company() => Task.FromResult(Program.dbAccounts);
    }
}
