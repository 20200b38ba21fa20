using MySql.Data.MySqlClient;
using TLibs;

namespace TUTILDB
{
    public static class TDBUtil
    {
        public static MySqlParameter varcharPar(string name, object value) => TSQL.Parameter(name, MySqlDbType.VarChar, value);
    }
}
