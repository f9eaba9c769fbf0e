/*
 * Looks up one system parameter in System_ParamValue by code and index, through a parameterised
 * query. It returns the first matching value, or null when no row matches.
 */
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Ado;

namespace COSystemLib
{
    public class SystemParamValue
    {
        /// <summary>
        /// 取系统参数值（System_ParamValue），没有该参数时为 null
        /// </summary>
        public string getParamValue(string paramCode, string paramIndex)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ParamValue FROM System_ParamValue WHERE ParamCode = @ParamCode AND ParamIndex = @ParamIndex",
                new[] { new SqlParameter("@ParamCode", paramCode), new SqlParameter("@ParamIndex", paramIndex) }, dt);
            // The "as string" cast turns a NULL column into null. When several rows match, only
            // the first one read is used.
            return dt.Rows.Count > 0 ? dt.Rows[0]["ParamValue"] as string : null;
        }
    }
}
