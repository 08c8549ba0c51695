/*
 * Tests LoginInfoCheck against a SQL Server on loopback port 14330, checking its effects directly
 * in the usersession table, where rows are keyed by login id plus a session name. The constructor
 * sets the static Pubvar settings first.
 */
using System;
using AccessDataSource;
using CCS2012;
using LoginCheck;
using Xunit;

//--经 stubs/sqlserver.sh 启动的 SQL Server 替身测试 LoginInfoCheck
public class LoginInfoCheckTests
{
    private AccessDataSource_Win db;
    private LoginInfoCheck check;

    public LoginInfoCheckTests()
    {
        Pubvar.cServerIp = "127.0.0.1,14330";
        Pubvar.cDbfId = "ccs";
        Pubvar.cDbfPass = "ccspass";
        db = new AccessDataSource_Win(Pubvar.cServerIp, "ccssession", Pubvar.cDbfId, Pubvar.cDbfPass, AccessDataSource_Win.conntype.ComNor);
        check = new LoginInfoCheck();
    }

    /// <summary>
    /// Convert.ToString gives an empty string both when no row exists and when the value is NULL.
    /// </summary>
    private string Row(string tParaname)
    {
        return Convert.ToString(db.ExecuteSQLObj("select paravalue from usersession where paraname = '" + tParaname + "'"));
    }

    [Fact]
    public void NewLoginIdIsRegistered()
    {
        string tId = check.getUserLoginId("10.1.2.3");
        Assert.Matches("^10123[0-9]{12}$", tId);
        Assert.Equal(tId, db.ExecuteSQLObj("select loginid from usersession where paraname = '" + tId + "'"));
        Assert.NotEqual(tId, check.getUserLoginId("10.1.2.3"));
    }

    [Fact]
    public void LoginIdPurgesOldSessions()
    {
        string tOld = check.getUserLoginId("10.0.0.1");
        string tFresh = check.getUserLoginId("10.0.0.2");
        // Backdates the older session by 24100 seconds, about 6.7 hours; the next LoginId
        // assignment is expected to delete it but keep the fresh one.
        db.ExecuteSQL("update usersession set starttime = '" + DateTime.Now.AddSeconds(-24100).ToString() + "' where loginid = '" + tOld + "'");
        check.LoginId = tFresh;
        Assert.Null(db.ExecuteSQLObj("select loginid from usersession where loginid = '" + tOld + "'"));
        Assert.NotNull(db.ExecuteSQLObj("select loginid from usersession where loginid = '" + tFresh + "'"));
    }

    [Fact]
    public void SessionValuesAreSetAndRead()
    {
        check.LoginId = check.getUserLoginId("10.0.0.3");
        Assert.Equal("", check.get_userSession("Name"));
        check.set_userSession("Name", "a'1");
        check.set_userSession("Name", "b'2");
        Assert.Equal("b'2", check.get_userSession("Name"));
        check.set_userSession("ServerUp", "false");
        check.set_userSession("lastRest", "ok");
        // The test expects ServerUp to read True once lastRest is set, although false was stored
        // just before.
        Assert.Equal("True", check.get_userSession("ServerUp"));
    }

    [Fact]
    public void CheckUserLoginTimeUntilLogined()
    {
        string tId = check.getUserLoginId("10.0.0.4");
        Assert.True(check.checkUserLoginTime(tId));
        check.set_userSession("Logined", "1");
        // After Logined is set, the check is expected to fail and to store false under ServerUp.
        Assert.False(check.checkUserLoginTime(tId));
        Assert.Equal("false", Row(tId + "ServerUp"));
    }

    [Fact]
    public void CheckWebUserScans()
    {
        string tId = check.getUserLoginId("10.0.0.5");
        string tRest = "";
        Assert.False(check.checkWebUser(tId, "w1", ref tRest));
        Assert.Equal("用户登录超时，请重新登陆", tRest);
        // Once logged in, an empty web id passes and a plain one is stored under WebId. A leading
        // * then compares with it, giving lastRest on a match and the server error text otherwise.
        check.set_userSession("Logined", "1");
        Assert.True(check.checkWebUser(tId, "", ref tRest));
        Assert.True(check.checkWebUser(tId, "w1", ref tRest));
        Assert.Equal("w1", Row(tId + "WebId"));
        check.set_userSession("lastRest", "结果");
        Assert.True(check.checkWebUser(tId, "*w1", ref tRest));
        Assert.Equal("结果", tRest);
        Assert.False(check.checkWebUser(tId, "*w2", ref tRest));
        Assert.Equal("服务器错误，请重新扫描", tRest);
    }

    [Fact]
    public void ExecuteSQLOfDuplicateKeyIsFalse()
    {
        string tId = check.getUserLoginId("10.0.0.6");
        // The insert repeats the loginid and paraname pair of the registration row, so the server
        // is expected to refuse it and ExecuteSQL to return false.
        Assert.False(db.ExecuteSQL("insert into usersession(loginid,paraname) values('" + tId + "','" + tId + "')"));
    }
}
