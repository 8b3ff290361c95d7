// A stand-in for SQL Server, not SQL Server: it speaks as much of the TDS protocol as
// System.Data.SqlClient uses for FaceManagement's calls, on 127.0.0.1, and runs the SQL it is
// sent on SQLite. The database a login names is the file DATADIR/<catalog>.db.
// Start: dotnet run --project stubs/SqlServerStub -- DATADIR USER PASSWORD [PORT]
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

string dataDir = args[0], user = args[1], password = args[2];
int port = args.Length > 3 ? int.Parse(args[3]) : 1433;
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    NetworkStream stream = client.GetStream();
    SqliteConnection db = null;
    try
    {
        while (true)
        {
            byte[] header = new byte[8];
            var message = new MemoryStream();
            do
            {
                stream.ReadExactly(header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                message.Write(part);
            } while ((header[1] & 1) == 0);
            byte[] m = message.ToArray();
            var answer = new MemoryStream();
            var w = new BinaryWriter(answer);
            if (header[0] == 0x12)
            {
                // VERSION 15.0.2000 and ENCRYPTION 2: not supported, so no TLS follows.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
            }
            else if (header[0] == 0x10)
            {
                string login = Text(m, 40, false), catalog = Text(m, 68, false);
                string file = Path.Combine(dataDir, catalog + ".db");
                if (login != user || Text(m, 44, true) != password)
                {
                    Error(w, 18456, "Login failed for user '" + login + "'.");
                }
                else if (!File.Exists(file))
                {
                    Error(w, 4060, "Cannot open database \"" + catalog + "\" requested by the login. The login failed.");
                }
                else
                {
                    db = new SqliteConnection("Data Source=" + file + ";Pooling=False");
                    db.Open();
                    // ISNUMERIC here is .NET double parsing with NumberStyles.Any in the invariant
                    // culture, not SQL Server's own ISNUMERIC, so some strings are judged
                    // differently; SQL Server gives 1 for a lone '$', where this gives 0.
                    db.CreateFunction("ISNUMERIC", (string v) => double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1 : 0);
                    var env = new BinaryWriter(new MemoryStream());
                    env.Write(new byte[] { 7, 5 });
                    env.Write(collation);
                    env.Write((byte)0);
                    Token(w, 0xE3, env);
                    var ack = new BinaryWriter(new MemoryStream());
                    ack.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    Name(ack, "SqlServerStub");
                    ack.Write(new byte[] { 15, 0, 7, 0xD0 });
                    Token(w, 0xAD, ack);
                    Done(w, 0, 0);
                }
            }
            else if (header[0] == 1 || header[0] == 3)
            {
                int at = BitConverter.ToInt32(m, 0);
                var command = db.CreateCommand();
                if (header[0] == 1)
                {
                    command.CommandText = Encoding.Unicode.GetString(m, at, m.Length - at);
                }
                else
                {
                    // sp_executesql: 0xFFFF, proc id 10, option flags; then the statement, its
                    // declaration and the values to bind.
                    at += 6;
                    for (int p = 0; at < m.Length; p++)
                    {
                        string name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                        at += 1 + m[at] * 2 + 1;
                        bool ntext = m[at] == 0x63;
                        at += ntext ? 10 : 8;
                        int length = ntext ? BitConverter.ToInt32(m, at) : BitConverter.ToUInt16(m, at);
                        at += ntext ? 4 : 2;
                        string value = null;
                        if (length != 0xFFFF && length != -1)
                        {
                            value = Encoding.Unicode.GetString(m, at, length);
                            at += length;
                        }
                        if (p == 0) command.CommandText = value;
                        // The declaration string in the second parameter is skipped, and every
                        // value is bound as text or DBNull, whereas SQL Server converts each value
                        // to its declared type.
                        if (p > 1) command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                    }
                }
                Run(w, command);
            }
            w.Flush();
            Send(stream, answer.ToArray());
        }
    }
    catch (Exception)
    {
        // The client went away.
    }
    db?.Dispose();
    client.Dispose();
}

void Run(BinaryWriter w, SqliteCommand command)
{
    try
    {
        using SqliteDataReader reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            Done(w, 0x10, reader.RecordsAffected);
            return;
        }
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Every column is a nullable NVARCHAR(4000).
            w.Write(0);
            w.Write((ushort)1);
            w.Write((byte)0xE7);
            w.Write((ushort)8000);
            w.Write(collation);
            Name(w, reader.GetName(i));
        }
        int rows = 0;
        while (reader.Read())
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    w.Write((ushort)0xFFFF);
                    continue;
                }
                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                w.Write((ushort)value.Length);
                w.Write(value);
            }
            rows++;
        }
        Done(w, 0x10, rows);
    }
    catch (SqliteException ex)
    {
        // Every SQLite failure goes back as error 50000 with SQLite's message, where SQL Server
        // would report its own error number and text.
        Error(w, 50000, ex.Message);
    }
}

string Text(byte[] m, int at, bool isPassword)
{
    byte[] b = new byte[(m[at + 2] | m[at + 3] << 8) * 2];
    Array.Copy(m, m[at] | m[at + 1] << 8, b, 0, b.Length);
    for (int i = 0; isPassword && i < b.Length; i++)
    {
        int x = b[i] ^ 0xA5;
        b[i] = (byte)(x << 4 | x >> 4);
    }
    return Encoding.Unicode.GetString(b);
}

void Name(BinaryWriter w, string name)
{
    w.Write((byte)name.Length);
    w.Write(Encoding.Unicode.GetBytes(name));
}

void Token(BinaryWriter w, byte token, BinaryWriter body)
{
    byte[] b = ((MemoryStream)body.BaseStream).ToArray();
    w.Write(token);
    w.Write((ushort)b.Length);
    w.Write(b);
}

// An ERROR token of class 16, then DONE with its error bit.
void Error(BinaryWriter w, int number, string text)
{
    var e = new BinaryWriter(new MemoryStream());
    e.Write(number);
    e.Write(new byte[] { 1, 16 });
    e.Write((ushort)text.Length);
    e.Write(Encoding.Unicode.GetBytes(text));
    Name(e, "SqlServerStub");
    Name(e, "");
    e.Write(1);
    Token(w, 0xAA, e);
    Done(w, 2, 0);
}

void Done(BinaryWriter w, int status, long rows)
{
    w.Write((byte)0xFD);
    w.Write((ushort)status);
    w.Write((ushort)0);
    w.Write(rows);
}

// Answers go out as packets of type 4, at most 4096 bytes each.
void Send(Stream stream, byte[] d)
{
    int pos = 0, id = 1;
    do
    {
        int n = Math.Min(4088, d.Length - pos);
        stream.Write(new byte[] { 4, (byte)(pos + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
        stream.Write(d, pos, n);
        pos += n;
    } while (pos < d.Length);
}
