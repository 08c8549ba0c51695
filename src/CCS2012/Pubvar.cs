/*
 * Static connection settings, shared process-wide, which callers assign before connecting.
 */
namespace CCS2012
{
    //--系统公共变量：数据库服务器地址、用户名、密码，由使用者设定
    public class Pubvar
    {
        public static string cServerIp = "";
        public static string cDbfId = "";
        public static string cDbfPass = "";
    }
}
