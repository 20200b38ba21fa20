using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public static class TSQL
    {
        public static MySqlParameter Parameter(string name, MySqlDbType type, object value)
        {
            return new MySqlParameter(name, type) { Value = value };
        }
    }

    public static class TParam
    {
        public static MySqlParameter B(string name, object value)
        {
            return new MySqlParameter(name, value);
        }

        /// <summary>
        /// A client's parameter under another name, typed and valued by its Type.
        /// </summary>
        public static MySqlParameter B(string name, RequestParam par)
        {
            return TSQL.Parameter(name, TWebUtil.SqlDataTypes[par.Type], TWebUtil.ParamValue[par.Type](par.Value));
        }
    }

    public static class DBConn
    {
        public static MySqlParameter Par(string name, object value) => TParam.B(name, value);

        public static MySqlParameter Par(string name, MySqlDbType type, object value) => TSQL.Parameter(name, type, value);

        public static MySqlDataReader Query(TConnection conn, string sql, params MySqlParameter[] ps) => conn.ExecuteReader(sql, ps);

        public static bool NonQuery(TConnection conn, string sql, ref long lastId, ref int rows, params MySqlParameter[] ps) => conn.Execute(sql, ref lastId, ref rows, ps);

        public static object GetCode(TConnection conn, string sql, params MySqlParameter[] ps) => conn.ExecuteScalar(sql, ps);

        public static void OutList(MySqlDataReader reader, System.Collections.Generic.List<string[]> list) => reader.Send(list);

        static string[] Columns(RequestParam[] pars, int start, int end, int quote, out MySqlParameter[] ps)
        {
            if (end > pars.Length) end = pars.Length;
            ps = new MySqlParameter[end - start];
            string[] columns = new string[end - start];
            for (int i = start; i < end; ++i)
            {
                columns[i - start] = quote == 1 ? "`" + pars[i].Name.Replace("`", "``") + "`" : pars[i].Name;
                ps[i - start] = TParam.B("p" + i, pars[i]);
            }
            return columns;
        }

        /// <summary>
        /// Parameters start to end (at most all of them) as ?p0, ?p1, … for an insert, with their
        /// column names joined by commas, back-quoted when quote is 1.
        /// </summary>
        public static void MergePar(RequestParam[] pars, int start, int end, int quote, out MySqlParameter[] ps, out StringBuilder comma, out StringBuilder place)
        {
            string[] columns = Columns(pars, start, end, quote, out ps);
            comma = new StringBuilder(string.Join(",", columns));
            place = new StringBuilder(string.Join(",", ps.Select(p => "?" + p.ParameterName)));
        }

        /// <summary>
        /// The same parameters as column=?pN pairs for an update.
        /// </summary>
        public static void MergePar(RequestParam[] pars, int start, int end, int quote, out MySqlParameter[] ps, out StringBuilder comma)
        {
            string[] columns = Columns(pars, start, end, quote, out MySqlParameter[] all);
            comma = new StringBuilder(string.Join(",", columns.Select((c, i) => c + "=?" + all[i].ParameterName)));
            ps = all;
        }
    }
}
