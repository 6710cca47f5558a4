// Stand-in for SQL Server: as much TDS 7.4 as System.Data.SqlClient needs, on 127.0.0.1:1433, a thread a connection.
// Each login opens a PostgreSQL connection with its database, user name and password; each SQL batch runs there,
// after the few T-SQL forms of src/sql/ are turned into PostgreSQL's. Values travel as NUMERICN or NVARCHAR.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

static void Serve(TcpClient client)
{
    NpgsqlConnection postgres = null;
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, message) = Receive(stream);
            var writer = new BinaryWriter(new MemoryStream());
            var headers = type is 1 or 14 ? BitConverter.ToInt32(message, 0) : 0; // ALL_HEADERS
            try
            {
                if (type == 0x12) // PRELOGIN: VERSION, and ENCRYPTION 2 (not supported)
                    writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                else if (type == 0x10) // LOGIN7
                {
                    postgres = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                    {
                        Host = "localhost",
                        Database = LoginText(message, 68, false),
                        Username = LoginText(message, 40, false),
                        Password = LoginText(message, 44, true)
                    }.ConnectionString);
                    postgres.Open();
                    writer.Write(new byte[] { 0xAD, 18, 0, 1, 0x74, 0, 0, 4, 4 }); // LOGINACK
                    writer.Write(Encoding.Unicode.GetBytes("Stub"));
                    writer.Write(14);
                }
                else if (type == 1) // SQL batch
                    Run(postgres, Translate(Encoding.Unicode.GetString(message, headers, message.Length - headers)), writer);
                else if (type == 14) // transaction manager: begin, commit, rollback
                {
                    var request = BitConverter.ToUInt16(message, headers);
                    // Code 5 begins and 7 commits; any other code rolls back, a save-transaction
                    // request included, which SQL Server instead turns into a savepoint.
                    new NpgsqlCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", postgres).ExecuteNonQuery();
                    writer.Write(request == 5 ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 11, 0, (byte)(request + 2), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
                }
                if (type != 0x12) Done(writer, 0);
            }
            catch (NpgsqlException ex)
            {
                var text = Encoding.Unicode.GetBytes(ex is PostgresException error ? error.MessageText : ex.Message);
                writer.Write((byte)0xAA); // ERROR, 18456 (login failed) is not retried
                writer.Write((ushort)(14 + text.Length));
                writer.Write(type == 0x10 ? 18456 : 50000);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)(text.Length / 2));
                writer.Write(text);
                writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                Done(writer, 2);
            }
            Send(stream, ((MemoryStream)writer.BaseStream).ToArray());
        }
    }
    catch (IOException) { }
    finally { postgres?.Dispose(); }
}

static (byte, byte[]) Receive(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static void Send(Stream stream, byte[] reply)
{
    // Packets always carry at most 4088 bytes after the 8-byte header, whatever packet size the
    // login asked for, where SQL Server uses the negotiated size; a 5000-byte reply goes out as
    // 4088 and then 912.
    for (var at = 0; ; at += 4088)
    {
        var length = Math.Min(4088, reply.Length - at);
        var last = at + length == reply.Length;
        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
        stream.Write(reply, at, length);
        if (last) return;
    }
}

// the password's bytes are nibble-swapped and XOR 0xA5
static string LoginText(byte[] login, int at, bool password)
{
    var text = login.AsSpan(BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2)).ToArray();
    if (password)
        for (var i = 0; i < text.Length; i++)
            text[i] = (byte)((text[i] ^ 0xA5) << 4 | (text[i] ^ 0xA5) >> 4);
    return Encoding.Unicode.GetString(text);
}

static string Translate(string sql)
{
    sql = Regex.Replace(sql, @"(?m)^\s*EXEC (\w+)", "CALL $1()");
    var procedure = Regex.Match(sql, @"^\s*CREATE PROCEDURE (\w+) AS\b(.*)$", RegexOptions.Singleline);
    // Other batches reach PostgreSQL as written, so T-SQL beyond these forms can fail here where
    // SQL Server would run it.
    if (!procedure.Success) return sql;
    var body = Regex.Replace(procedure.Groups[2].Value, @"@(\w+)", "$1").Replace("VARCHAR(MAX)", "TEXT");
    body = Regex.Replace(body, @"\)\s*WITHIN GROUP \((ORDER BY [^)]*)\)", " $1)");
    return $"CREATE PROCEDURE {procedure.Groups[1].Value}() LANGUAGE plpgsql AS $${body}$$";
}

static void Run(NpgsqlConnection postgres, string sql, BinaryWriter writer)
{
    using var reader = new NpgsqlCommand(sql, postgres).ExecuteReader();
    do
    {
        var numeric = Enumerable.Range(0, reader.FieldCount).Select(i => Regex.IsMatch(reader.GetDataTypeName(i), @"^numeric\(\d+\)$")).ToArray();
        // A result without columns writes nothing, not even a DONE with its row count, which SQL
        // Server sends unless NOCOUNT is on.
        if (numeric.Length == 0) continue;
        writer.Write((byte)0x81);
        writer.Write((ushort)numeric.Length);
        for (var i = 0; i < numeric.Length; i++)
        {
            writer.Write(numeric[i] ? new byte[] { 0, 0, 0, 0, 1, 0, 0x6C, 17, 38, 0 } : new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
            writer.Write((byte)reader.GetName(i).Length);
            writer.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            writer.Write((byte)0xD1);
            for (var i = 0; i < numeric.Length; i++)
                if (reader.IsDBNull(i)) writer.Write(numeric[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (numeric[i])
                {
                    var value = reader.GetDecimal(i);
                    writer.Write(new byte[] { 17, (byte)(value < 0 ? 0 : 1) });
                    foreach (var part in decimal.GetBits(value)[..3].Append(0)) writer.Write(part);
                }
                else
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    writer.Write((ushort)text.Length);
                    writer.Write(text);
                }
        }
        Done(writer, 0x11, 0xC1, rows);
    } while (reader.NextResult());
}

static void Done(BinaryWriter writer, ushort status, ushort command = 0, long rows = 0)
{
    writer.Write((byte)0xFD);
    writer.Write(status);
    writer.Write(command);
    writer.Write(rows);
}
