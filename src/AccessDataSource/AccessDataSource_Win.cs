/*
 * Runs SQL on SQL Server, opening a new connection per call from the string the constructor
 * builds. ExecuteSQL reports only success or failure; ExecuteSQLObj returns one value.
 */
using System;
using System.Data.SqlClient;

namespace AccessDataSource
{
    //--SQL Server 数据访问
    public class AccessDataSource_Win
    {
        public enum conntype { ComNor }

        private string connString = "";

        public AccessDataSource_Win(string tServer, string tDataBase, string tUserId, string tPassword, conntype tConnType)
        {
            connString = "Data Source=" + tServer + ";Initial Catalog=" + tDataBase + ";User ID=" + tUserId + ";Password=" + tPassword;
        }

        //--执行SQL语句，服务器拒绝时返回false
        public bool ExecuteSQL(string tSql)
        {
            try
            {
                using (SqlConnection tConn = new SqlConnection(connString))
                {
                    // Open sits inside the try, so a refused login or an unreachable server also
                    // gives false, not only a failed statement.
                    tConn.Open();
                    new SqlCommand(tSql, tConn).ExecuteNonQuery();
                }
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        //--返回第一行第一列：无行为null，空值为DBNull
        public object ExecuteSQLObj(string tSql)
        {
            // There is no catch here: connection and query failures reach the caller as
            // exceptions.
            using (SqlConnection tConn = new SqlConnection(connString))
            {
                tConn.Open();
                return new SqlCommand(tSql, tConn).ExecuteScalar();
            }
        }
    }
}
