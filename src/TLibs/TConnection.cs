using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using MySql.Data.MySqlClient;

namespace TLibs
{
    /// <summary>
    /// One database, named by its connection string. Every call opens a pooled connection of its
    /// own, so one TConnection serves all requests at once; a reader closes its connection when it
    /// is disposed. A text without a blank is the name of a stored procedure.
    /// </summary>
    public class TConnection
    {
        static readonly TLock Locks = new TLock();
        static readonly char[] Blanks = { ' ', '\t', '\r', '\n' };

        public readonly string ConnectionString;

        public TConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public TLock StaticLock => Locks;

        MySqlCommand Command(string sql, MySqlParameter[] ps)
        {
            var con = new MySqlConnection(ConnectionString);
            try
            {
                con.Open();
                var cmd = new MySqlCommand(sql, con);
                if (sql.Trim().IndexOfAny(Blanks) < 0)
                    cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(ps);
                return cmd;
            }
            catch
            {
                con.Dispose();
                throw;
            }
        }

        public bool Execute(string sql, ref long lastId, ref int rows, params MySqlParameter[] ps)
        {
            using (var cmd = Command(sql, ps))
            using (cmd.Connection)
            {
                rows = cmd.ExecuteNonQuery();
                lastId = cmd.LastInsertedId;
                return rows > 0;
            }
        }

        public bool Execute(string sql, params MySqlParameter[] ps)
        {
            long lastId = 0;
            int rows = 0;
            return Execute(sql, ref lastId, ref rows, ps);
        }

        /// <summary>
        /// The first column of the first row; null when there is no row or the value is NULL.
        /// </summary>
        public object ExecuteScalar(string sql, params MySqlParameter[] ps)
        {
            using (var cmd = Command(sql, ps))
            using (cmd.Connection)
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public MySqlDataReader ExecuteReader(string sql, params MySqlParameter[] ps)
        {
            var cmd = Command(sql, ps);
            try
            {
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                cmd.Connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A reader already moved to the first row, so HasRows tells whether that row can be read.
        /// </summary>
        public MySqlDataReader Query(string sql, params MySqlParameter[] ps)
        {
            MySqlDataReader r = ExecuteReader(sql, ps);
            r.Read();
            return r;
        }

        /// <summary>
        /// Rows as T, each column set on the field or property of the same name; other columns are
        /// left out.
        /// </summary>
        public List<T> SelectList<T>(string sql, params MySqlParameter[] ps)
        {
            var list = new List<T>();
            using (MySqlDataReader r = ExecuteReader(sql, ps))
                while (r.Read())
                {
                    object row = Activator.CreateInstance<T>();
                    for (int i = 0; i < r.FieldCount; ++i)
                    {
                        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
                        FieldInfo field = typeof(T).GetField(r.GetName(i), flags);
                        PropertyInfo property = typeof(T).GetProperty(r.GetName(i), flags);
                        Type type = field?.FieldType ?? property?.PropertyType;
                        if (type == null || r.IsDBNull(i)) continue;
                        object value = Convert.ChangeType(r.GetValue(i), type);
                        if (field != null) field.SetValue(row, value);
                        else property.SetValue(row, value);
                    }
                    list.Add((T)row);
                }
            return list;
        }

        public bool ExecQueryDeleteFirst(string sql, out long lastId, out int rows, params MySqlParameter[] ps)
        {
            lastId = 0;
            rows = 0;
            return Execute(sql, ref lastId, ref rows, ps);
        }

        /// <summary>
        /// A parameter for a report's filter: a whole number is taken as Unix seconds for a date,
        /// and as true or false for a bit.
        /// </summary>
        public MySqlParameter Where(string name, MySqlDbType type, object value)
        {
            if (type == MySqlDbType.DateTime) value = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(value)).LocalDateTime;
            else if (type == MySqlDbType.Bit) value = Convert.ToBoolean(value);
            return TSQL.Parameter(name, type, value);
        }
    }

    /// <summary>
    /// Locks by name: an upgradeable read lock around the whole piece of work, which may take the
    /// write lock of the same name inside it.
    /// </summary>
    public class TLock
    {
        readonly ConcurrentDictionary<string, ReaderWriterLockSlim> _locks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();

        public T UpgradeableReadLock<T>(string name, Func<Held, T> work)
        {
            ReaderWriterLockSlim rw = _locks.GetOrAdd(name, _ => new ReaderWriterLockSlim());
            rw.EnterUpgradeableReadLock();
            try
            {
                return work(new Held(rw));
            }
            finally
            {
                rw.ExitUpgradeableReadLock();
            }
        }

        public class Held
        {
            readonly ReaderWriterLockSlim _rw;

            internal Held(ReaderWriterLockSlim rw)
            {
                _rw = rw;
            }

            public IDisposable WriteLock()
            {
                _rw.EnterWriteLock();
                return new Release(_rw);
            }
        }

        sealed class Release : IDisposable
        {
            readonly ReaderWriterLockSlim _rw;

            internal Release(ReaderWriterLockSlim rw)
            {
                _rw = rw;
            }

            public void Dispose() => _rw.ExitWriteLock();
        }
    }
}
