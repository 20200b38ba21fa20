using System;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using TLibs;

namespace A
{
    public static class XApp
    {
        public static string Name;

        public static void Init(string name)
        {
            Name = name;
        }
    }

    public static class XDefine
    {
        /// <summary>
        /// Sends the trace of the app to App_Data/logs/folder/Name.log.
        /// </summary>
        public static void StartLogs(this string folder)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "logs", folder);
            Directory.CreateDirectory(dir);
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(dir, XApp.Name + ".log")));
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Opens the database whose connection string is the setting of that name, else def.
        /// </summary>
        public static TConnection ToDb(this string setting, string def) => App.Open(TApp.Setting(setting, def));

        public static MySqlParameter MyParameter(this string name, MySqlDbType type, object value) => TSQL.Parameter(name, type, value);

        public static byte B_(this MySqlDataReader r, int i) => Convert.ToByte(r.GetValue(i));

        public static string S_(this MySqlDataReader r, int i) => r.GetValue(i).Str();

        public static ushort H_(this MySqlDataReader r, int i) => Convert.ToUInt16(r.GetValue(i));

        public static string ToJson<T>(this T value) => value.JsonSerialize();
    }
}
