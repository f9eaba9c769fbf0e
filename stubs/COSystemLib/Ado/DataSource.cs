// Stand-in for the system's SQL Server data access class (COSystemLib.Ado.DataSource), which is not here:
// runs the same SQL on the SQLite file of the connection string with Mono.Data.Sqlite. SQL Server's
// with(nolock) hint, which SQLite cannot parse, is dropped.
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace COSystemLib.Ado
{
    public static class DataSource
    {
        private static readonly Regex NoLock = new Regex(@"\s*with\s*\(\s*nolock\s*\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// 查询结果装入 dt；connString 为空时用主库（Web.config Wygl）
        /// </summary>
        public static void Query(string sql, SqlParameter[] parameters, DataTable dt, string connString = null)
        {
            using (SqliteCommand cmd = CreateCommand(sql, parameters, connString))
            using (SqliteConnection conn = cmd.Connection)
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                dt.Load(reader);
            }
        }

        /// <summary>
        /// 执行 SQL，返回影响行数；connString 为空时用主库
        /// </summary>
        public static int Execute(string sql, SqlParameter[] parameters, string connString = null)
        {
            using (SqliteCommand cmd = CreateCommand(sql, parameters, connString))
            using (SqliteConnection conn = cmd.Connection)
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static SqliteCommand CreateCommand(string sql, SqlParameter[] parameters, string connString)
        {
            SqliteConnection conn = new SqliteConnection(connString ?? ConfigurationManager.ConnectionStrings["Wygl"].ConnectionString);
            conn.Open();
            SqliteCommand cmd = new SqliteCommand(NoLock.Replace(sql, ""), conn);
            foreach (SqlParameter p in parameters ?? new SqlParameter[0])
            {
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value);
            }
            return cmd;
        }
    }
}
