namespace TWebApi.Formatter
{
    public static class TFormat
    {
        /// <summary>
        /// The SQL condition added with " AND " when included, or negated when excluded.
        /// </summary>
        public static string Append(this string sql, string condition, bool include, bool exclude = false)
        {
            return include ? sql + " AND " + condition : exclude ? sql + " AND NOT " + condition : sql;
        }

        public static string Format(this string format, object arg) => string.Format(format, arg);
    }
}
