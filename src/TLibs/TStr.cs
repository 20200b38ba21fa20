using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jil;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class TStr
    {
        /// <summary>
        /// The parts joined; a trailing " AND " that an empty last condition leaves is dropped.
        /// </summary>
        public static string N(params object[] parts)
        {
            string s = string.Concat(parts);
            return s.EndsWith(" AND ") ? s.Substring(0, s.Length - 5) : s;
        }

        public static string SpaceNot(string s)
        {
            return s == null ? string.Empty : s.Trim();
        }
    }

    public static class TStrUtil
    {
        /// <summary>
        /// An empty select is replaced by the select of the table's row with the code ?code.
        /// </summary>
        public static string ReplaceEx(string sql, string table)
        {
            return sql.Length == 0 ? "SELECT * FROM " + table + " WHERE Code = ?code" : sql;
        }
    }

    public static class TUri
    {
        /// <summary>
        /// The client's text with its %-escapes undone; empty when none was sent.
        /// </summary>
        public static string Unescape(string s)
        {
            return s == null ? string.Empty : Uri.UnescapeDataString(s);
        }
    }

    public static class TQSql
    {
        public static string ListToFieldNames(string list)
        {
            return string.Join(",", list.Split(',').Select(f => "`" + f.Trim().Replace("`", "``") + "`"));
        }
    }

    public static class UString
    {
        /// <summary>
        /// Adds the condition when it applies, after " AND " when asked and s already holds one.
        /// </summary>
        public static void Concat(ref string s, string condition, bool applies, bool and)
        {
            if (applies)
                s = (and && s.Length > 0 ? s + " AND " : s) + condition;
        }
    }

    public static class SQLExt
    {
        public static void AppendText(string before, StringBuilder sql, string after)
        {
            sql.Insert(0, before).Append(after);
        }
    }

    public static class Util
    {
        public static readonly string[] ESTR = new string[0];
    }

    public static class JHelper
    {
        public static readonly Options Op = new Options();
    }

    public static class TExt
    {
        public static MySqlParameter ToParameter(this string name, MySqlDbType type, object value) => TSQL.Parameter(name, type, value);

        public static bool IsNumeric(this string s)
        {
            return s.Length > 0 && s.All(char.IsDigit);
        }

        public static string Str(this object o)
        {
            return o == null || o is DBNull ? string.Empty : o.ToString();
        }

        public static uint Uint(this object o) => Convert.ToUInt32(o);

        public static int ToInt(this object o) => Convert.ToInt32(o);

        public static ulong ToULong(this string s)
        {
            return ulong.TryParse(s, out ulong v) ? v : 0;
        }

        /// <summary>
        /// The letter that a name's code starts with: its first letter or digit, in capitals.
        /// </summary>
        public static string GetField(this string name)
        {
            char c = name.FirstOrDefault(char.IsLetterOrDigit);
            return c == default(char) ? string.Empty : char.ToUpperInvariant(c).ToString();
        }

        /// <summary>
        /// The SHA-256 of the text's UTF-8 bytes in lower-case hex: how passwords are stored.
        /// </summary>
        public static string Sha256(this string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        public static string ToMoney(this decimal value, int decimals, bool grouped, bool blankZero)
        {
            if (blankZero && value == decimal.Zero) return string.Empty;
            return value.ToString((grouped ? "N" : "F") + decimals, CultureInfo.InvariantCulture);
        }

        public static int ToUnixTime(this DateTime t) => (int)new DateTimeOffset(t).ToUnixTimeSeconds();

        public static void AddNotNEmpty(this List<string> list, string s)
        {
            if (!string.IsNullOrEmpty(s)) list.Add(s);
        }

        public static string JsonSerialize<T>(this T value) => JSON.Serialize(value, JHelper.Op);

        public static string RString(this MySqlDataReader r, int i) => r.GetValue(i).Str();

        public static ushort UInt16(this MySqlDataReader r, int i) => Convert.ToUInt16(r.GetValue(i));

        /// <summary>
        /// Every row left in the reader, each as its columns' text.
        /// </summary>
        public static void Send(this MySqlDataReader r, List<string[]> list)
        {
            while (r.Read())
            {
                string[] row = new string[r.FieldCount];
                for (int i = 0; i < row.Length; ++i)
                    row[i] = r.GetValue(i).Str();
                list.Add(row);
            }
        }
    }
}

namespace TLibs.Generic
{
    public static class TGeneric
    {
        /// <summary>
        /// The value under key, or the type's default when there is none.
        /// </summary>
        public static TValue Ch<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key)
        {
            return d.TryGetValue(key, out TValue v) ? v : default(TValue);
        }
    }
}
