//--SQL Server 的替身（stand-in）：SQL Server 不能在这里运行。
//--它只讲 System.Data.SqlClient 登录和执行普通 SQL 批所需的 TDS，每个批交给 PostgreSQL（Npgsql）执行。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

TcpListener tListener = new TcpListener(IPAddress.Loopback, int.Parse(args.Length > 0 ? args[0] : "14330"));
tListener.Start();
while (true)
{
    TcpClient tClient = tListener.AcceptTcpClient();
    Task.Run(() => Serve(tClient));
}

static void Serve(TcpClient tClient)
{
    NpgsqlConnection tPg = null;
    using NetworkStream tStream = tClient.GetStream();
    try
    {
        while (true)
        {
            (int tType, byte[] tMsg) = Read(tStream);
            MemoryStream tOut = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tOut);
            if (tType == 0x12)
            {
                w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
            }
            else if (tType == 0x10)
            {
                //--还原密码：每字节先异或0xA5，再换高低四位
                int tAt = BitConverter.ToUInt16(tMsg, 44);
                for (int i = tAt; i < tAt + BitConverter.ToUInt16(tMsg, 46) * 2; i++)
                {
                    int tByte = tMsg[i] ^ 0xA5;
                    tMsg[i] = (byte)((tByte << 4) | (tByte >> 4));
                }
                string Field(int tPos) => Encoding.Unicode.GetString(tMsg, BitConverter.ToUInt16(tMsg, tPos), BitConverter.ToUInt16(tMsg, tPos + 2) * 2);
                try
                {
                    tPg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Username = Field(40), Password = Field(44), Database = Field(68) }.ConnectionString);
                    tPg.Open();
                    Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Name(t, "SqlServer"); t.Write(1); });
                    Done(w, 0, 0);
                }
                catch (Exception e)
                {
                    Error(w, 18456, 14, e.Message);
                    Send(tStream, tOut.ToArray());
                    return;
                }
            }
            else if (tType == 0x01)
            {
                int tHeaders = BitConverter.ToInt32(tMsg, 0);
                string tSql = Encoding.Unicode.GetString(tMsg, tHeaders, tMsg.Length - tHeaders);
                // Only a leading select top n is rewritten, to limit n; other T-SQL goes to
                // PostgreSQL unchanged, so it follows PostgreSQL's syntax rather than SQL
                // Server's.
                tSql = Regex.Replace(tSql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                try
                {
                    using NpgsqlCommand tCmd = new NpgsqlCommand(tSql, tPg);
                    using NpgsqlDataReader r = tCmd.ExecuteReader();
                    long tRows = r.RecordsAffected;
                    if (r.FieldCount > 0)
                    {
                        w.Write((byte)0x81);
                        w.Write((ushort)r.FieldCount);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            w.Write(0);
                            w.Write((ushort)1);
                            // Every column gets the same fixed description, and each value travels
                            // as its ToString text. Clients therefore see one type for all
                            // columns, unlike SQL Server, which describes each column by its real
                            // type.
                            w.Write(new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                            Name(w, r.GetName(i));
                        }
                        for (tRows = 0; r.Read(); tRows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                byte[] tValue = r.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(r.GetValue(i).ToString());
                                w.Write((ushort)(tValue == null ? 0xFFFF : tValue.Length));
                                w.Write(tValue ?? new byte[0]);
                            }
                        }
                    }
                    Done(w, 0x10, tRows);
                }
                catch (PostgresException e)
                {
                    // Every PostgreSQL error is reported as number 50000, unlike SQL Server, which
                    // gives each error its own number. Other exceptions are not caught and stop
                    // the replies on this connection.
                    Error(w, 50000, 16, e.MessageText);
                }
            }
            Send(tStream, tOut.ToArray());
        }
    }
    catch (EndOfStreamException)
    {
    }
    finally
    {
        tPg?.Dispose();
    }
}

//--读一条消息：包头8字节，状态位0x01为最后一包
static (int, byte[]) Read(Stream tStream)
{
    MemoryStream tMsg = new MemoryStream();
    byte[] tHead = new byte[8];
    do
    {
        tStream.ReadExactly(tHead);
        byte[] tBody = new byte[(tHead[2] << 8 | tHead[3]) - 8];
        tStream.ReadExactly(tBody);
        tMsg.Write(tBody);
    } while ((tHead[1] & 1) == 0);
    return (tHead[0], tMsg.ToArray());
}

//--以类型0x04的包发出应答
static void Send(Stream tStream, byte[] tData)
{
    int tId = 1;
    for (int i = 0; i == 0 || i < tData.Length; i += 4000)
    {
        int tLength = Math.Min(4000, tData.Length - i) + 8;
        tStream.Write(new byte[] { 4, (byte)(i + 4000 >= tData.Length ? 1 : 0), (byte)(tLength >> 8), (byte)tLength, 0, 0, (byte)tId++, 0 });
        tStream.Write(tData, i, tLength - 8);
    }
}

static void Token(BinaryWriter w, byte tType, Action<BinaryWriter> tBody)
{
    MemoryStream tData = new MemoryStream();
    tBody(new BinaryWriter(tData));
    w.Write(tType);
    w.Write((ushort)tData.Length);
    w.Write(tData.ToArray());
}

static void Name(BinaryWriter w, string tName)
{
    w.Write((byte)tName.Length);
    w.Write(Encoding.Unicode.GetBytes(tName));
}

static void Done(BinaryWriter w, int tStatus, long tRows)
{
    w.Write((byte)0xFD);
    w.Write((ushort)tStatus);
    w.Write((ushort)0);
    w.Write(tRows);
}

static void Error(BinaryWriter w, int tNumber, byte tClass, string tText)
{
    Token(w, 0xAA, t => { t.Write(tNumber); t.Write((byte)1); t.Write(tClass); t.Write((ushort)tText.Length); t.Write(Encoding.Unicode.GetBytes(tText)); Name(t, "SqlServer"); Name(t, ""); t.Write(1); });
    Done(w, 2, 0);
}
