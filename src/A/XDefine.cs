using System;
using System.Diagnostics;
using System.IO;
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
    }
}
