// SQL Server 的替身（stand-in）：不是 SQL Server。它只在 127.0.0.1 上监听，讲 Mono 的 SqlClient
// 所用的那一部分 TDS（PRELOGIN、LOGIN7、SQL 批处理、sp_executesql、事务的开始/提交/回滚），
// 把每条语句交给 DBFILE 上的 SQLite 执行。SQLite 没有 T-SQL 的 IF，
// 所以 “if [not] exists (select …) 语句” 先执行 select，条件成立时再执行语句。
// 用法：dotnet run --project stubs/SqlServer -- PORT DBFILE
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Only the loopback address is listened on. Each accepted connection gets its own thread and its
// own SQLite connection to the same file.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
}

class Session
{
    readonly TcpClient client;
    readonly SqliteConnection db;
    SqliteTransaction tran;
    long tranId;

    public Session(TcpClient client, string dbFile)
    {
        this.client = client;
        db = new SqliteConnection("Data Source=" + dbFile);
    }

    public void Run()
    {
        using var stream = client.GetStream();
        using (db)
        {
            db.Open();
            while (ReadMessage(stream) is var (type, msg) && msg != null)
            {
                var reply = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    case 0x12: // PRELOGIN：VERSION 与 ENCRYPTION=2（不加密）
                        reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        break;
                    case 0x10: // LOGIN7：排序规则、LOGINACK、DONE
                        // Any LOGIN7 is answered with a successful login without its user name or
                        // password being read, whereas SQL Server rejects a login whose
                        // credentials fail.
                        reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                        var name = Encoding.Unicode.GetBytes("SqlServer stand-in");
                        reply.Write((byte)0xAD);
                        reply.Write((ushort)(1 + 4 + 1 + name.Length + 4));
                        reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                        reply.Write(name);
                        reply.Write(new byte[] { 16, 0, 0, 0 });
                        Done(reply, 0, 0);
                        break;
                    case 0x01: // SQL 批处理：ALL_HEADERS 之后是 UTF-16LE 的语句
                        int skip = BitConverter.ToInt32(msg, 0);
                        Execute(Encoding.Unicode.GetString(msg, skip, msg.Length - skip), new List<(string, object)>(), reply);
                        break;
                    case 0x03: // RPC：sp_executesql
                        Rpc(msg, reply);
                        break;
                    case 0x0E: // 事务管理
                        Transaction(BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0)), reply);
                        break;
                    // Any other message type, an attention included, only gets a DONE reply. No
                    // statement is cancelled, because each batch runs to completion before the
                    // next message is read, whereas SQL Server stops the running batch on an
                    // attention.
                    default: // 0x06 ATTENTION 等
                        Done(reply, 0x20, 0);
                        break;
                }
                Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
            }
        }
    }

    static (byte, byte[]) ReadMessage(NetworkStream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        do
        {
            if (!ReadFull(stream, header, 8)) return (0, null);
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFull(stream, part, part.Length)) return (0, null);
            body.Write(part);
        } while ((header[1] & 0x01) == 0);
        return (type, body.ToArray());
    }

    static bool ReadFull(NetworkStream stream, byte[] buffer, int count)
    {
        try
        {
            stream.ReadExactly(buffer, 0, count);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    static void Send(NetworkStream stream, byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, size);
            offset += size;
        } while (offset < data.Length);
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Rpc(byte[] msg, BinaryWriter reply)
    {
        int p = BitConverter.ToInt32(msg, 0) + 4 + 2; // ALL_HEADERS, FF FF 0A 00（sp_executesql）, 选项
        string sql = null;
        var pars = new List<(string, object)>();
        // Every parameter is parsed as nvarchar and the one at index 1 is skipped, whereas SQL
        // Server's sp_executesql accepts parameters of any type.
        for (int n = 0; p < msg.Length; n++)
        {
            string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
            p += 1 + msg[p] * 2 + 1;
            // nvarchar：类型 E7、最大长度、排序规则、长度、UTF-16LE
            int len = BitConverter.ToUInt16(msg, p + 8);
            object value = len == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(msg, p + 10, len);
            p += 10 + (len == 0xFFFF ? 0 : len);
            if (n == 0) sql = (string)value;
            else if (n > 1) pars.Add((name, value));
        }
        Execute(sql, pars, reply);
    }

    void Transaction(ushort request, BinaryWriter reply)
    {
        var id = BitConverter.GetBytes(tranId);
        if (request == 5)
        {
            tran = db.BeginTransaction();
            id = BitConverter.GetBytes(++tranId);
            reply.Write(new byte[] { 0xE3, 11, 0, 8, 8 });
            reply.Write(id);
            reply.Write((byte)0);
        }
        else
        {
            if (request == 7) tran.Commit();
            else tran.Rollback();
            tran = null;
            reply.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 7 ? 9 : 10), 0, 8 });
            reply.Write(id);
        }
        Done(reply, 0, 0);
    }

    SqliteCommand Command(string sql, List<(string, object)> pars)
    {
        var cmd = new SqliteCommand(sql, db, tran);
        foreach (var (name, value) in pars) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    void Execute(string sql, List<(string, object)> pars, BinaryWriter w)
    {
        try
        {
            var m = Regex.Match(sql, @"^\s*if\s+(not\s+)?exists\s*\(", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int depth = 1, i = m.Length;
                for (; depth > 0; i++) depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                using (var check = Command(sql.Substring(m.Length, i - 1 - m.Length), pars))
                using (var found = check.ExecuteReader())
                {
                    if (found.Read() == m.Groups[1].Success)
                    {
                        Done(w, 0, 0);
                        return;
                    }
                }
                sql = sql.Substring(i);
            }
            using var cmd = Command(sql, pars);
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) Rows(reader, w);
            } while (reader.NextResult());
            Done(w, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception ex)
        {
            var text = Encoding.Unicode.GetBytes(ex.Message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            // Every failure, whatever its cause, gets the same fixed fields around the exception
            // message, whereas SQL Server fills these in from the actual error.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            Done(w, 0x02, 0);
        }
    }

    // 结果集：列类型取自 SQLite 声明的类型（含 INT 的为 int，其余为 nvarchar）
    static void Rows(SqliteDataReader reader, BinaryWriter w)
    {
        var isInt = new bool[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            isInt[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
            w.Write(new byte[] { 0, 0, 0, 0, 0x09, 0 });
            w.Write(isInt[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            w.Write((byte)reader.GetName(i).Length);
            w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        long count = 0;
        for (; reader.Read(); count++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i)) w.Write(isInt[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (isInt[i])
                {
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(reader.GetValue(i)));
                }
                else
                {
                    var text = Encoding.Unicode.GetBytes(reader.GetValue(i).ToString());
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        Done(w, 0x11, count);
    }
}
