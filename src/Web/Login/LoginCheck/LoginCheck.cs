/*
 * Keeps per-login key/value session data in a usersession table, using one database connection per
 * instance. getUserLoginId creates a login row keyed by the client IP plus random digits. Setting
 * LoginId refreshes that row's start time and purges stale rows. set_userSession and
 * get_userSession then write and read values whose paraname is the login id followed by a
 * parameter name, so LoginId must be set before any session value is used. checkWebUser and
 * checkUserLoginTime build their login and web id checks on these calls.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using AccessDataSource;
using CCS2012;

namespace LoginCheck
{
    public class LoginInfoCheck
    {

        //--获取指定数量的随机数
        private string GetRandom(int nLength)
        {
            // Draws one byte at a time, so each draw is a value from 0 to 255.
            byte[] arrbytSecurity = new byte[1];//申明一个存储随机数的byte型数组变量
            int intConnectTemp = 0;//临时存储随机数的变量
            System.Text.StringBuilder strRandoms = new StringBuilder();//申请一个存储随机数的变量
            // Each draw appends one to three decimal digits, so the string can run past nLength;
            // e.g. draws 7, 213 and 45 give "721345", and nLength 4 returns "7213".
            while (strRandoms.Length < nLength)
            {
                RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();//加密随机数生产器
                rng.GetBytes(arrbytSecurity);// 生成一定长度的加密随机数
                intConnectTemp = Convert.ToInt32(arrbytSecurity[0]);// 转换为整型，默认为Int32
                strRandoms.Append(intConnectTemp.ToString());//转换为String类型，并添加到随机数变量
            }
            return strRandoms.ToString().Substring(0, nLength);
        }

        //--转义SQL字符串中的单引号
        private static string SqlText(string tText)
        {
            // Doubles each single quote so the text can sit inside a quoted SQL literal; null is
            // returned as null.
            return tText == null ? null : tText.Replace("'", "''");
        }
        
        //--得到数据库的一个登录ID
        public string getUserLoginId(string ip)
        {
            string tLoginId = "";
            int i = 0;
            // Makes up to five attempts, each with fresh random digits, and stops at the first
            // insert that ExecuteSQL reports as successful.
            for (i = 1; i <= 5; i++)
            {
                tLoginId = ip.Replace(".", "") + GetRandom(12);
                if (webSession.ExecuteSQL("insert into usersession(loginid,paraname) values('" + SqlText(tLoginId) + "','" + SqlText(tLoginId) + "')"))
                {
                    return tLoginId;
                }
            }
            // Returned when all five inserts fail, so callers get this literal string instead of
            // an id.
            return "EEOR";
        }
        
        public string userLoginId="";
        /// <summary>
        /// Setting this runs database work: it refreshes the start time of an existing row, purges
        /// old rows, and only then stores the id.
        /// </summary>
        public string LoginId
        {
            get
            {
                return userLoginId;
            }
            set
            {
                object tObj = null;
                tObj = webSession.ExecuteSQLObj("select loginid from usersession  where loginid = '" + SqlText(value) + "'");
                if (tObj != DBNull.Value && (tObj != null))
                {
                    webSession.ExecuteSQL("update usersession set starttime = '" + System.DateTime.Now.ToString() + "' where loginid = '" + SqlText(value) + "'");
                }
                // Rows that started more than 24000 seconds (6 hours 40 minutes) ago count as
                // stale.
                DateTime tDate = System.DateTime.Now.AddSeconds(-24000);
                tObj = null;
                // The delete runs only when at least one stale row exists.
                tObj = webSession.ExecuteSQLObj("select top 1 loginid from usersession  where starttime <'" + tDate.ToString() + "'");
                if (tObj != DBNull.Value && (tObj != null))
                {
                    webSession.ExecuteSQL("delete from usersession where starttime <'" + tDate.ToString() + "'");
                }
                userLoginId = value;
            }
        }

        private string webID="";

        /// <summary>
        /// The connection is built from Pubvar settings when the instance is created, and every
        /// query in the class uses it.
        /// </summary>
        AccessDataSource_Win webSession  = new AccessDataSource_Win(Pubvar.cServerIp.Trim(), "ccssession", Pubvar.cDbfId.Trim(), Pubvar.cDbfPass.Trim(), AccessDataSource_Win.conntype.ComNor);
        
        public void set_userSession(string tParaname, string value)
        {
            string tLoginId = "";
            string tUserLoginId = LoginId;
            object tObj = null;
            // Session rows are found by paraname, which is the login id followed by the parameter
            // name, both trimmed here.
            tObj = webSession.ExecuteSQLObj("select loginid from usersession where  paraname ='" + SqlText(tUserLoginId.Trim() + tParaname.Trim()) + "'");
            if (tObj == DBNull.Value)
            {
                tLoginId = "";
            }
            else if ((tObj == null))
            {
                tLoginId = "";
            }
            else
            {
                tLoginId = Convert.ToString(tObj);
            }
            // An existing row is updated in place; otherwise a new row is inserted under the
            // current login id.
            if (!string.IsNullOrEmpty(tLoginId))
            {
                tObj = null;
                tObj = webSession.ExecuteSQLObj("select loginid from usersession where  paraname ='" + SqlText(tUserLoginId.Trim() + tParaname.Trim()) + "'");
                if (tObj != DBNull.Value && (tObj != null))
                {
                    webSession.ExecuteSQL("update usersession set paravalue = '" + SqlText(value) + "' where  paraname ='" + SqlText(tUserLoginId.Trim() + tParaname.Trim()) + "'");
                }
            }
            else
            {
                webSession.ExecuteSQL("insert into usersession (loginid,paraname,paravalue) values('" + SqlText(tUserLoginId) + "','" + SqlText(tUserLoginId + tParaname) + "','" + SqlText(value) + "')");
            }
            // Storing "lastRest" also sets an existing ServerUp row to 'True', which checkWebUser
            // reads to decide whether to return lastRest.
            if (tParaname == "lastRest")
            {
                tObj = null;
                tObj = webSession.ExecuteSQLObj("select loginid from usersession where  paraname ='" + SqlText(tUserLoginId.Trim()) +"ServerUp'");
                if (tObj != DBNull.Value && (tObj != null))
                {
                    webSession.ExecuteSQL("update usersession set paravalue = 'True' where  paraname ='" + SqlText(tUserLoginId.Trim()) + "ServerUp'");
                }
            }
        }

        public string get_userSession(string tParaname)
        {
            string tValue = "";
            string tUserLoginId = "";
            object tObj = null;
            tUserLoginId = LoginId;
            // Missing rows and database nulls both come back as an empty string.
            tObj = webSession.ExecuteSQLObj("select paravalue from usersession where paraname ='" + SqlText(tUserLoginId.Trim() + tParaname.Trim()) + "'");
            if (tObj == DBNull.Value)
            {
                tValue = "";
            }
            else if ((tObj == null))
            {
                tValue = "";
            }
            else
            {
                tValue = Convert.ToString(tObj);
            }
            return tValue;
        }

        /// <summary>
        /// Returns "R" when a starred id matches the stored WebId, "E" when it differs or an
        /// exception is thrown, and "A" after storing an unstarred id.
        /// </summary>
        private string chekWebId(string tWebId)
        {
            try
            {
                // An empty string throws here and falls into the catch, giving "E".
                if (tWebId.Substring(0, 1) == "*")
                {
                    // Removes every asterisk, not only the leading one, before the comparison.
                    tWebId = tWebId.Replace("*", "");
                    if (this.get_userSession("WebId") == tWebId)
                    {
                        return "R";
                    }
                    else
                    {
                        return "E";
                    }
                }
                else
                {
                    set_userSession("WebId", tWebId);
                    return "A";
                }
            }
            catch (Exception)
            {
                return "E";
            }
        }
        private bool checkPara(DataTable tDatatable, int tCount)
        {
            // Fails when the table has fewer than tCount columns or has no rows.
            if ((tDatatable.Columns.Count < tCount | tDatatable.Rows.Count == 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the login has no Logined value; otherwise it makes sure ServerUp
        /// exists and returns false.
        /// </summary>
        public bool checkUserLoginTime( string tUserLoginId)
        {

            // Setting LoginId first refreshes the start time and purges stale rows before anything
            // is read.
            this.LoginId=tUserLoginId;
            if (string.IsNullOrEmpty(this.get_userSession("Logined")))
            {
                return true;
            }
            else
            {
                if (string.IsNullOrEmpty(this.get_userSession("ServerUp")))
                {
                    set_userSession("ServerUp", "false");
                }
                return false;
            }
        }
        
        /// <summary>
        /// Returns false with a message in tRest for a timed-out login or a failed web id check,
        /// and true otherwise; tRest carries lastRest only for a matching starred id after ServerUp
        /// became true.
        /// </summary>
        public bool checkWebUser( string tLoginID, string tWebID, ref string tRest)
        {
            
            this.LoginId = tLoginID;
            tRest = "";
            if (string.IsNullOrEmpty(this.get_userSession("Logined")))
            {
                tRest = "用户登录超时，请重新登陆";
                return false;
            }
            
            // An empty web id skips the web id check entirely.
            if (string.IsNullOrEmpty(tWebID))
            {
                return true;
            }
            // Seeds ServerUp with "false" so the bool.Parse below has a value to read.
            if (string.IsNullOrEmpty(this.get_userSession("ServerUp")))
            {
                set_userSession("ServerUp", "false");
            }
            webID = tWebID;
            string tResult = null;
            tResult = chekWebId(webID);
            switch (tResult)
            {
                case "A":
                    break;
                case "E":
                    tRest = "服务器错误，请重新扫描";
                    return false;
                case "R":
                    // bool.Parse accepts the "True" or "false" written by set_userSession, and any
                    // other stored text throws. When ServerUp is false the method still returns
                    // true, with tRest left empty.
                    if (bool.Parse(this.get_userSession("ServerUp")))
                    {
                        tRest = this.get_userSession("lastRest");
                        return true;
                    }
                    else
                    {
                        break;
                    }
                default:
                    break;
            }
            return true;
        }

    }
}
