using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class TApp
    {
        public static string Title;
        public static string Version;
        public static string UpgradeVersion;

        public static bool IsDebug => Debugger.IsAttached;

        /// <summary>
        /// The name of the database that the main connection opens.
        /// </summary>
        public static string Database => new MySqlConnectionStringBuilder(App.MCon().ConnectionString).Database;

        public static string Setting(string name, string def) => COptions.Inst.Value(name, def);
    }

    /// <summary>
    /// The settings file that ships with the app: one name=value a line, # starting a comment.
    /// It is read on first use when Init has not named it yet.
    /// </summary>
    public class COptions
    {
        public static readonly COptions Inst = new COptions();

        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string _file = "Parm.db";
        bool _loaded;

        public void Init(string file)
        {
            lock (_values)
            {
                if (_loaded && file == _file) return;
                _values.Clear();
                foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0) continue;
                    _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                _file = file;
                _loaded = true;
            }
        }

        public string Value(string name, string def)
        {
            if (!_loaded) Init(_file);
            lock (_values)
                return _values.TryGetValue(name, out string v) ? v : def;
        }
    }

    /// <summary>
    /// The databases that the app has opened; the first is the main one that every part uses.
    /// </summary>
    public static class App
    {
        static readonly ConcurrentDictionary<int, string> _conns = new ConcurrentDictionary<int, string>();
        static TConnection _main;

        public static TConnection Open(string connectionString)
        {
            using (var con = new MySqlConnection(connectionString))
                con.Open();
            var conn = new TConnection(connectionString);
            _conns[_conns.Count] = connectionString;
            if (_main == null) _main = conn;
            return conn;
        }

        public static TConnection MCon() => _main;

        public static ConcurrentDictionary<int, string> DBConns() => _conns;
    }

    public enum UserActType
    {
        NEW = 1, UPDATE = 2
    }

    public enum Table_Action
    {
        Del = 3
    }

    public enum UserLogType
    {
        Update = 2
    }

    public static class TLib
    {
        /// <summary>
        /// Writes one row of the user-action log: who did what on which screen.
        /// </summary>
        public static void UserAct(TConnection conn, uint userId, byte userType, byte actForm, byte action, string info)
        {
            conn.Execute("INSERT INTO useract (UserId, UserType, ActForm, Action, Info) VALUES (@UserId, @UserType, @ActForm, @Action, @Info)",
                TSQL.Parameter("@UserId", MySqlDbType.UInt32, userId),
                TSQL.Parameter("@UserType", MySqlDbType.UByte, userType),
                TSQL.Parameter("@ActForm", MySqlDbType.UByte, actForm),
                TSQL.Parameter("@Action", MySqlDbType.UByte, action),
                TSQL.Parameter("@Info", MySqlDbType.VarChar, info ?? string.Empty));
        }
    }
}
