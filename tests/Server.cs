using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PosServer.Tests
{
    /// <summary>
    /// The running server (scripts/start) as a client sees it, and its database beside it. The
    /// address, credentials and connection string come from POS_PORT and the shipped Parm.db.
    /// </summary>
    public static class Server
    {
        public static readonly string Root = FindRoot();
        static readonly Dictionary<string, string> Settings = File.ReadAllLines(Path.Combine(Root, "Parm.db"))
            .Where(l => !l.StartsWith("#") && l.Contains('='))
            .ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
        static readonly HttpClient Client = new HttpClient
        {
            BaseAddress = new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("POS_PORT") ?? "8080") + "/")
        };

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Parm.db"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static AuthenticationHeaderValue Credentials =>
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings["ApiUser"] + ":" + Settings["ApiPassword"])));

        public static (HttpStatusCode Status, string Body) Send(HttpMethod method, string route, HttpContent content = null, bool auth = true)
        {
            var request = new HttpRequestMessage(method, route) { Content = content };
            if (auth) request.Headers.Authorization = Credentials;
            HttpResponseMessage response = Client.Send(request);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public static (HttpStatusCode Status, string Body) Post(string route, object body, bool auth = true) =>
            Send(HttpMethod.Post, route, new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), auth);

        public static string Get(string route)
        {
            var (status, body) = Send(HttpMethod.Get, route);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        /// <summary>
        /// Posts and reads the answer, which must be 200, as T.
        /// </summary>
        public static T Ask<T>(string route, object body)
        {
            var (status, text) = Post(route, body);
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            return JsonSerializer.Deserialize<T>(text);
        }

        /// <summary>
        /// A client's parameter: Type 0 text, 1 int, 2 unsigned, 3 decimal, 4 date, 5 long.
        /// </summary>
        public static object Par(string name, int type, object value) => new { Name = name, Type = type, Value = value.ToString() };

        public static MySqlConnection Db()
        {
            var con = new MySqlConnection(Settings["CalvanorDb"]);
            con.Open();
            return con;
        }

        public static long Exec(string sql, params object[] values)
        {
            using var con = Db();
            var cmd = Command(con, sql, values);
            cmd.ExecuteNonQuery();
            return cmd.LastInsertedId;
        }

        public static object Scalar(string sql, params object[] values)
        {
            using var con = Db();
            object v = Command(con, sql, values).ExecuteScalar();
            return v is DBNull ? null : v;
        }

        static MySqlCommand Command(MySqlConnection con, string sql, object[] values)
        {
            var cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < values.Length; ++i) cmd.Parameters.AddWithValue("@" + i, values[i]);
            return cmd;
        }

        /// <summary>
        /// A name no other test uses.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    }
}
