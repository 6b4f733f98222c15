// A small stand-in for SQL Server: it speaks just enough TDS (Tabular Data Stream, the protocol of
// SQL Server) for System.Data.SqlClient to log in and call stored procedures (CommandType.StoredProcedure,
// which SqlClient sends as RPC requests). The procedures themselves live elsewhere: each call is handed to
// the function given to the constructor. Local transactions (SqlConnection.BeginTransaction) are kept per
// connection: a rollback, a reset or a dropped connection undoes the changes that the procedures called in
// them report. No encryption, no password check, no SQL batches, no output parameters. Written from the
// public protocol description (MS-TDS), TDS 7.4.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    /// <summary>The outcome of one procedure call: an optional result set, and a count of changed rows.</summary>
    public sealed class ProcResult
    {
        public List<string> Columns { get; } = new();   // empty: the procedure sends no result set
        public List<object?[]> Rows { get; } = new();   // each value: string, DateTime or null
        public int RowsAffected { get; set; }
        public Action? Undo { get; set; }                // reverses the call's changes, if a transaction rolls back
    }

    /// <summary>A local transaction open on one connection, with the undo of each change made in it.</summary>
    sealed class Transaction
    {
        static long lastId;
        public readonly long Id = Interlocked.Increment(ref lastId);
        public readonly List<Action> Undo = new();

        public void Rollback()
        {
            for (int i = Undo.Count - 1; i >= 0; i--)
                Undo[i]();
            Undo.Clear();
        }
    }

    /// <summary>Listens on 127.0.0.1 and answers SqlClient's logins and stored-procedure calls.</summary>
    public sealed class TdsServer
    {
        const int PacketSize = 4096;
        static readonly DateTime Epoch = new(1900, 1, 1);
        static readonly byte[] Latin1Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // Latin1 general, code page 1252

        readonly Func<string, Dictionary<string, object?>, ProcResult> call;

        /// <summary>call(procedureName, parameters) runs one procedure. Parameter keys are the names as sent
        /// ("@Seller"); values are string, int, double, DateTime or null. If call throws, the client gets a
        /// SqlException carrying the exception's message.</summary>
        public TdsServer(Func<string, Dictionary<string, object?>, ProcResult> call) => this.call = call;

        /// <summary>Listens on 127.0.0.1:port and returns; each connection is served on its own task.</summary>
        public void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop(listener);
        }

        async Task AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = await l.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            Transaction? transaction = null;
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                while (true)
                {
                    var (type, status, message) = await ReadMessage(stream);
                    if ((status & 0x02) != 0)
                        continue;  // "ignore this event": the client abandoned the message half-sent
                    if ((status & 0x08) != 0)
                    {
                        transaction?.Rollback();  // a reset pooled connection ends its open transaction
                        transaction = null;
                    }
                    byte[]? answer = type switch
                    {
                        0x12 => PreLoginAnswer(),
                        0x10 => LoginAnswer(),
                        0x03 => RpcAnswer(message, transaction),
                        0x0E => TransactionAnswer(message, ref transaction),
                        0x01 => Tokens(w => { Error(w, "only stored procedures are served", ""); Done(w, 0xFD, 0x0002, 0, 0); }),
                        0x06 => Tokens(w => Done(w, 0xFD, 0x0020, 0, 0)),  // attention: acknowledge
                        _ => null,
                    };
                    if (answer == null)
                        break;
                    await Send(stream, answer);
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
            {
                // the client went away
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"TDS stub: connection dropped: {e}");
            }
            finally
            {
                transaction?.Rollback();
                client.Dispose();
            }
        }

        // Reads one message, which may span several packets. The reset bits (0x08, 0x10: a reused pooled
        // connection) are left to the caller; 0x04 just marks "more to come".
        static async Task<(byte Type, byte Status, byte[] Data)> ReadMessage(NetworkStream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                int length = header[2] << 8 | header[3];  // big-endian, includes the header
                if (length < 8)
                    throw new IOException($"bad TDS packet length {length}");
                var body = new byte[length - 8];
                await stream.ReadExactlyAsync(body);
                data.Write(body);
                if ((header[1] & 0x01) != 0)
                    return (header[0], header[1], data.ToArray());
            }
        }

        // Sends a tabular-result message (type 0x04) in packets of at most PacketSize bytes.
        static async Task Send(NetworkStream stream, byte[] payload)
        {
            var packets = new MemoryStream();
            byte id = 1;
            int offset = 0;
            do
            {
                int n = Math.Min(PacketSize - 8, payload.Length - offset);
                byte status = (byte)(offset + n >= payload.Length ? 0x01 : 0x00);
                packets.Write([0x04, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0]);
                packets.Write(payload, offset, n);
                offset += n;
            }
            while (offset < payload.Length);
            await stream.WriteAsync(packets.ToArray());
        }

        // Options (token, offset, length; big-endian): VERSION, ENCRYPTION, INSTOPT, THREADID (empty), MARS;
        // then their data. Encryption 0x02, "not supported", makes the client carry on in clear.
        static byte[] PreLoginAnswer() =>
        [
            0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
            0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00,
        ];

        static byte[] LoginAnswer() => Tokens(w =>
        {
            EnvChange(w, 1, BVarChar("master"));
            EnvChange(w, 7, [5, .. Latin1Collation]);
            EnvChange(w, 4, BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)));
            byte[] program = BVarChar("Stubs TDS");
            w.Write((byte)0xAD);  // LOGINACK
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write((byte)0x01);
            w.Write([0x74, 0x00, 0x00, 0x04]);  // TDS 7.4
            w.Write(program);
            w.Write([0x0F, 0x00, 0x07, 0xD0]);
            Done(w, 0xFD, 0, 0, 0);
        });

        byte[] RpcAnswer(byte[] message, Transaction? transaction)
        {
            string procedure = "";
            try
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.BaseStream.Position = r.ReadUInt32();  // skip ALL_HEADERS (its length includes itself)
                int nameLength = r.ReadUInt16();
                procedure = nameLength == 0xFFFF ? $"sp#{r.ReadUInt16()}" : Unicode(r, nameLength);
                r.ReadUInt16();  // option flags
                var parameters = new Dictionary<string, object?>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Unicode(r, r.ReadByte());
                    byte status = r.ReadByte();
                    object? value = ReadValue(r, r.ReadByte());
                    parameters[name] = (status & 0x02) != 0 ? null : value;  // 0x02: "default", a C# null
                }
                var result = call(procedure, parameters);
                if (result.Undo != null)
                    transaction?.Undo.Add(result.Undo);
                return Tokens(w =>
                {
                    WriteResult(w, result);
                    w.Write([0x79, 0, 0, 0, 0]);  // RETURNSTATUS 0
                    Done(w, 0xFE, 0x0000, 0x00E0, 0);
                });
            }
            catch (Exception e)
            {
                return Tokens(w => { Error(w, e.Message, procedure); Done(w, 0xFE, 0x0002, 0x00E0, 0); });
            }
        }

        // Transaction manager request: after ALL_HEADERS, the request type: 5 begin, 7 commit, 8 rollback.
        // The answer is ENVCHANGE 8, 9 or 10 with the transaction's 8-byte descriptor as the new value
        // (begin) or the old one (commit, rollback).
        static byte[] TransactionAnswer(byte[] message, ref Transaction? transaction)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadUInt32();  // skip ALL_HEADERS
            ushort request = r.ReadUInt16();
            if (request is not (5 or 7 or 8))
                return Tokens(w => { Error(w, $"transaction request {request} is not supported", ""); Done(w, 0xFD, 0x0002, 0, 0); });
            if (request == 8)
                transaction?.Rollback();
            var ended = transaction;
            transaction = request == 5 ? new Transaction() : null;
            byte[] begun = [8, .. BitConverter.GetBytes(transaction?.Id ?? 0)], closed = [8, .. BitConverter.GetBytes(ended?.Id ?? 0)];
            return Tokens(w =>
            {
                if (request == 5)
                    EnvChange(w, 8, begun);
                else
                    EnvChange(w, (byte)(request == 7 ? 9 : 10), [0], closed);
                Done(w, 0xFD, 0, 0, 0);
            });
        }

        static object? ReadValue(BinaryReader r, byte type)
        {
            switch (type)
            {
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:  // varchar, char, nvarchar, nchar
                {
                    int maxLength = r.ReadUInt16();
                    r.ReadBytes(5);  // collation
                    var encoding = type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                    if (maxLength == 0xFFFF)
                        return ReadPlp(r, encoding);
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
                }
                case 0x26: case 0x6D: case 0x6F:  // intn, floatn, datetimen
                {
                    r.ReadByte();  // max length
                    int length = r.ReadByte();
                    return (type, length) switch
                    {
                        (_, 0) => null,
                        (0x26, 1) => (int)r.ReadByte(),
                        (0x26, 2) => (int)r.ReadInt16(),
                        (0x26, 4) => r.ReadInt32(),
                        (0x26, 8) => r.ReadInt64(),
                        (0x6D, 4) => (double)r.ReadSingle(),
                        (0x6D, 8) => r.ReadDouble(),
                        (0x6F, 4) => Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()),
                        (0x6F, 8) => ReadDateTime(r),
                        _ => throw new NotSupportedException($"TDS stub: type 0x{type:X2} with length {length}"),
                    };
                }
                case 0x38: return r.ReadInt32();    // int4
                case 0x3E: return r.ReadDouble();   // float8
                case 0x3D: return ReadDateTime(r);  // datetime
                default: throw new NotSupportedException($"TDS stub: parameter type 0x{type:X2} is not supported");
            }
        }

        // varchar(max) / nvarchar(max): 8-byte total length (all 0xFF = NULL), then chunks ending with length 0.
        static string? ReadPlp(BinaryReader r, Encoding encoding)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                bytes.Write(r.ReadBytes(chunk));
            return encoding.GetString(bytes.ToArray());
        }

        // datetime: days since 1900-01-01, then 1/300ths of a second since midnight
        static DateTime ReadDateTime(BinaryReader r) =>
            Epoch.AddDays(r.ReadInt32()).AddMilliseconds((int)(r.ReadUInt32() / 0.3 + 0.5));

        static void WriteDateTime(BinaryWriter w, DateTime value)
        {
            int days = (value.Date - Epoch).Days;
            long ticks300 = (long)Math.Round(value.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            if (ticks300 >= 300L * 86400)
            {
                days++;
                ticks300 = 0;
            }
            w.Write(days);
            w.Write((uint)ticks300);
        }

        // The result set (if any): a column is DATETIME if any row holds a DateTime there, else NVARCHAR.
        static void WriteResult(BinaryWriter w, ProcResult result)
        {
            int n = result.Columns.Count;
            if (n > 0)
            {
                bool[] isDate = Enumerable.Range(0, n)
                    .Select(i => result.Rows.Any(row => i < row.Length && row[i] is DateTime)).ToArray();
                w.Write((byte)0x81);  // COLMETADATA
                w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    w.Write(0);           // user type
                    w.Write((ushort)1);   // nullable
                    if (isDate[i])
                        w.Write([0x6F, 8]);
                    else
                    {
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Latin1Collation);
                    }
                    w.Write(BVarChar(result.Columns[i]));
                }
                foreach (var row in result.Rows)
                {
                    w.Write((byte)0xD1);  // ROW
                    for (int i = 0; i < n; i++)
                    {
                        object? value = i < row.Length ? row[i] : null;
                        if (value == null)
                            w.Write(isDate[i] ? [0x00] : [0xFF, 0xFF]);
                        else if (isDate[i])
                        {
                            if (value is not DateTime date)
                                throw new InvalidOperationException($"TDS stub: column {result.Columns[i]} mixes DateTime and {value.GetType().Name}");
                            w.Write((byte)8);
                            WriteDateTime(w, date);
                        }
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                            w.Write((ushort)text.Length);
                            w.Write(text);
                        }
                    }
                }
                Done(w, 0xFF, 0x0011, 0x00C1, result.Rows.Count);  // DONEINPROC: more, count; SELECT
            }
            if (result.RowsAffected > 0)
                Done(w, 0xFF, 0x0010, 0x00C5, result.RowsAffected);  // DONEINPROC: count; UPDATE
        }

        static void Error(BinaryWriter w, string message, string procedure)
        {
            message = message.Length > 4000 ? message[..4000] : message;
            byte[] text = Encoding.Unicode.GetBytes(message), server = BVarChar("stub"), proc = BVarChar(procedure);
            w.Write((byte)0xAA);  // ERROR
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + proc.Length + 4));
            w.Write(50000);       // number
            w.Write((byte)1);     // state
            w.Write((byte)16);    // class
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write(proc);
            w.Write(1);           // line number
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rowCount);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[]? oldValue = null)
        {
            oldValue ??= [0];  // empty
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer))
                write(w);
            return buffer.ToArray();
        }

        static byte[] BVarChar(string s)
        {
            s = s.Length > 255 ? s[..255] : s;
            return [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
        }

        static string Unicode(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
    }
}
