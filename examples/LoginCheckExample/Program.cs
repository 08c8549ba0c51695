/*
 * Sets the shared connection settings from the first three arguments, then runs the one
 * LoginInfoCheck operation named by the fourth and prints its result.
 */
using System;
using CCS2012;
using LoginCheck;

//--用法：服务器 用户名 密码 newid|set|get|logintime|webuser 参数...
Pubvar.cServerIp = args[0];
Pubvar.cDbfId = args[1];
Pubvar.cDbfPass = args[2];
LoginInfoCheck tCheck = new LoginInfoCheck();
string tRest = "";
// An operation name matching no case prints nothing; too few arguments for a case throw
// IndexOutOfRangeException.
switch (args[3])
{
    case "newid":
        Console.WriteLine(tCheck.getUserLoginId(args[4]));
        break;
    case "set":
        tCheck.LoginId = args[4];
        tCheck.set_userSession(args[5], args[6]);
        Console.WriteLine(tCheck.get_userSession(args[5]));
        break;
    case "get":
        tCheck.LoginId = args[4];
        Console.WriteLine(tCheck.get_userSession(args[5]));
        break;
    case "logintime":
        Console.WriteLine(tCheck.checkUserLoginTime(args[4]));
        break;
    case "webuser":
        Console.WriteLine(tCheck.checkWebUser(args[4], args[5], ref tRest) + " " + tRest);
        break;
}
