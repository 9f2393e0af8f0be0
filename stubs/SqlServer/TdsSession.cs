// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server that hands the work to
// MariaDB. This file is one client connection: PRELOGIN, LOGIN7, then SQL batches and RPCs, each
// run on the connection's own MySqlConnection and answered as a TDS token stream.
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn;

sealed class TdsSession
{
    const byte PktSqlBatch = 0x01, PktRpc = 0x03, PktReply = 0x04, PktAttention = 0x06, PktTransMgr = 0x0E,
        PktLogin7 = 0x10, PktPrelogin = 0x12;

    readonly TcpClient _client;
    readonly NetworkStream _net;
    readonly string _connectionString;
    readonly ushort _spid;
    MySqlConnection? _db;
    int _packetSize = 4096;
    string _database = "";

    public TdsSession(TcpClient client, string connectionString, ushort spid)
    {
        _client = client;
        _net = client.GetStream();
        _connectionString = connectionString;
        _spid = spid;
    }

    public async Task RunAsync()
    {
        Program.Log($"[{_spid}] connected from {_client.Client.RemoteEndPoint}");
        try
        {
            while (true)
            {
                var msg = await ReadMessageAsync();
                if (msg == null) break;
                var (type, payload) = msg.Value;
                var w = new TokenWriter();
                switch (type)
                {
                    case PktPrelogin:
                        await SendAsync(PreloginResponse());
                        continue;
                    case PktLogin7:
                        if (!await LoginAsync(payload, w)) { await SendAsync(w.ToArray()); return; }
                        break;
                    case PktSqlBatch:
                        await SqlBatchAsync(payload, w);
                        break;
                    case PktRpc:
                        await RpcAsync(payload, w);
                        break;
                    case PktAttention:
                        w.Done(TokenWriter.DONE, TokenWriter.DoneAttn, 0, 0);
                        break;
                    case PktTransMgr:
                        w.Error(50000, "Transactions are not supported by the SQL Server stand-in.", "");
                        w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
                        break;
                    default:
                        w.Error(50000, $"TDS message type 0x{type:X2} is not supported by the SQL Server stand-in.", "");
                        w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
                        break;
                }
                await SendAsync(w.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException or ObjectDisposedException)
        {
            Program.Log($"[{_spid}] connection ended: {e.Message}");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[{_spid}] closing connection after: {e}");
        }
        finally
        {
            if (_db != null) await _db.DisposeAsync();
            _client.Dispose();
            Program.Log($"[{_spid}] closed");
        }
    }

    // ---------------------------------------------------------------- packets

    /// <summary>Reads packets until EOM and returns the message type and the joined payload.</summary>
    async Task<(byte type, byte[] payload)?> ReadMessageAsync()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type = 0;
        bool first = true;
        while (true)
        {
            try { await _net.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { if (first) return null; throw; }
            int len = header[2] << 8 | header[3];
            if (len < 8) throw new InvalidDataException("bad TDS packet length");
            var data = new byte[len - 8];
            await _net.ReadExactlyAsync(data);
            if (first) { type = header[0]; first = false; } // status 0x08/0x10 (reset connection) is ignored
            body.Write(data);
            if ((header[1] & 0x01) != 0) break;
        }
        return (type, body.ToArray());
    }

    /// <summary>Sends one response message split into packets of the negotiated size.</summary>
    async Task SendAsync(byte[] data)
    {
        int chunk = _packetSize - 8;
        var outBuf = new MemoryStream(data.Length + (data.Length / chunk + 1) * 8);
        byte packetId = 1;
        int off = 0;
        do
        {
            int n = Math.Min(chunk, data.Length - off);
            bool last = off + n >= data.Length;
            outBuf.WriteByte(PktReply);
            outBuf.WriteByte(last ? (byte)0x01 : (byte)0x00);
            outBuf.WriteByte((byte)((n + 8) >> 8));
            outBuf.WriteByte((byte)(n + 8));
            outBuf.WriteByte((byte)(_spid >> 8));
            outBuf.WriteByte((byte)_spid);
            outBuf.WriteByte(packetId++);
            outBuf.WriteByte(0);
            outBuf.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        await _net.WriteAsync(outBuf.GetBuffer().AsMemory(0, (int)outBuf.Length));
    }

    // ---------------------------------------------------------------- PRELOGIN, LOGIN7

    static byte[] PreloginResponse()
    {
        // options: VERSION (6 bytes), ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0 (instance matches), MARS = off
        var options = new (byte token, byte[] data)[]
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
            (0x01, new byte[] { 0x02 }),
            (0x02, new byte[] { 0x00 }),
            (0x04, new byte[] { 0x00 }),
        };
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            ms.WriteByte(token);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte((byte)(data.Length >> 8)); ms.WriteByte((byte)data.Length);
            offset += data.Length;
        }
        ms.WriteByte(0xFF);
        foreach (var (_, data) in options) ms.Write(data);
        return ms.ToArray();
    }

    async Task<bool> LoginAsync(byte[] p, TokenWriter w)
    {
        string Field(int at)
        {
            if (p.Length < at + 4) return "";
            int ib = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), cch = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
            return cch == 0 || ib + cch * 2 > p.Length ? "" : Encoding.Unicode.GetString(p, ib, cch * 2);
        }
        var requested = p.Length >= 12 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(8)) : 4096;
        _packetSize = requested is >= 512 and <= 32767 ? requested : 4096;
        var user = Field(40);
        var database = Field(68);
        Program.Log($"[{_spid}] login user={user} database={database} packet={_packetSize}");

        try
        {
            await OpenDbAsync();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[{_spid}] login failed, MariaDB not reachable: {e.Message}");
            w.Error(18456, $"Login failed: the SQL Server stand-in could not connect to MariaDB: {e.Message}", "", 14);
            w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
            return false;
        }
        _database = database.Length > 0 ? database : _db!.Database;
        w.EnvChange(1, _database, "master");
        w.EnvChangeCollation();
        w.WithLength(0xAD, a =>
        {
            a.Byte(1);                                  // SQL_TSQL
            a.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            a.BVarChar("Microsoft SQL Server");
            a.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });  // 15.0.2000
        });
        w.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(TokenWriter.DONE, TokenWriter.DoneFinal, 0, 0);
        return true;
    }

    async Task OpenDbAsync()
    {
        if (_db is { State: ConnectionState.Open }) return;
        if (_db != null) { await _db.DisposeAsync(); _db = null; }
        var db = new MySqlConnection(_connectionString);
        await db.OpenAsync();
        _db = db;
    }

    // ---------------------------------------------------------------- SQL batch

    async Task SqlBatchAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        var sql = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
        Program.Log($"[{_spid}] batch: {sql}");
        if (string.IsNullOrWhiteSpace(sql)) { w.Done(TokenWriter.DONE, TokenWriter.DoneFinal, 0, 0); return; }
        try
        {
            await OpenDbAsync();
            await using var cmd = new MySqlCommand(sql, _db);
            var affected = await RunCommandAsync(cmd, w, TokenWriter.DONE);
            w.Done(TokenWriter.DONE, affected >= 0 ? TokenWriter.DoneCount : TokenWriter.DoneFinal, 0, Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            ReportError(w, e, "");
            w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
        }
    }

    /// <summary>Runs a command and writes every result set it returns; gives MariaDB's affected-row count.</summary>
    static async Task<int> RunCommandAsync(MySqlCommand cmd, TokenWriter w, byte doneToken)
    {
        await using var rd = await cmd.ExecuteReaderAsync();
        do
        {
            if (rd.FieldCount > 0) await WriteResultSetAsync(rd, w, doneToken);
        } while (await rd.NextResultAsync());
        return rd.RecordsAffected;
    }

    // ---------------------------------------------------------------- RPC

    async Task RpcAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        while (!r.AtEnd)
        {
            string name;
            List<RpcParam> ps = new();
            try
            {
                var nameLen = r.UShort();
                if (nameLen == 0xFFFF)
                {
                    var procId = r.UShort();
                    name = procId == 10 ? "sp_executesql" : $"(procedure id {procId})";
                }
                else name = r.Unicode(nameLen);
                r.UShort(); // option flags
                while (!r.AtEnd && r.Peek() is not (0xFF or 0xFE))
                {
                    var p = new RpcParam { Name = r.BVarChar(), Status = r.Byte() };
                    ps.Add(p);
                    r.TypeAndValue(p);
                }
            }
            catch (Exception e)
            {
                // the rest of this request cannot be read: answer with the error and drop the rest
                ReportError(w, e, "");
                w.Done(TokenWriter.DONEPROC, TokenWriter.DoneError, 0, 0);
                return;
            }
            if (!r.AtEnd) r.Byte(); // batch separator between RPCs
            bool last = r.AtEnd;
            var shortName = ProcName(name);
            Program.Log($"[{_spid}] rpc {name}({string.Join(", ", ps.Select(p => p.Describe()))})");
            if (shortName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                await ExecuteSqlAsync(ps, w, last);
            else if (name.StartsWith('('))
            {
                w.Error(50000, $"RPC {name} is not supported by the SQL Server stand-in.", "");
                w.Done(TokenWriter.DONEPROC, (ushort)(TokenWriter.DoneError | (last ? 0 : TokenWriter.DoneMore)), 0, 0);
            }
            else
                await CallProcedureAsync(shortName, ps, w, last);
        }
    }

    /// <summary>"[dbo].[sp_x]", "dbo.sp_x", "sp_x" give "sp_x".</summary>
    static string ProcName(string name)
    {
        var parts = Regex.Matches(name, @"\[(?:[^\]]|\]\])*\]|""[^""]*""|[^.]+").Select(m => m.Value).ToList();
        var last = parts.Count > 0 ? parts[^1].Trim() : name.Trim();
        if (last.StartsWith('[') && last.EndsWith(']')) last = last[1..^1].Replace("]]", "]");
        else if (last.StartsWith('"') && last.EndsWith('"')) last = last[1..^1];
        return last;
    }

    /// <summary>
    /// Stored procedure: each parameter goes into a user variable, the MariaDB procedure is called
    /// with them in the order sent, the OUTPUT ones are read back from the variables.
    /// </summary>
    async Task CallProcedureAsync(string proc, List<RpcParam> ps, TokenWriter w, bool last)
    {
        ushort more = last ? (ushort)0 : TokenWriter.DoneMore;
        try
        {
            await OpenDbAsync();
            var sql = new StringBuilder();
            await using var cmd = new MySqlCommand { Connection = _db };
            if (ps.Count > 0)
            {
                sql.Append("SET ");
                for (int i = 0; i < ps.Count; i++)
                {
                    if (i > 0) sql.Append(", ");
                    sql.Append($"@tds_v{i} = @tds_p{i}");
                    cmd.Parameters.AddWithValue($"@tds_p{i}", ps[i].Value ?? DBNull.Value);
                }
                sql.Append(";\n");
            }
            sql.Append("CALL `").Append(proc.Replace("`", "``")).Append("`(");
            sql.Append(string.Join(", ", Enumerable.Range(0, ps.Count).Select(i => $"@tds_v{i}")));
            sql.Append(')');
            cmd.CommandText = sql.ToString();
            var affected = await RunCommandAsync(cmd, w, TokenWriter.DONEINPROC);

            var outs = Enumerable.Range(0, ps.Count).Where(i => ps[i].IsOutput).ToList();
            var values = new List<(int index, ColKind kind, int chars, object? value)>();
            if (outs.Count > 0)
            {
                await using var sel = new MySqlCommand("SELECT " + string.Join(", ", outs.Select(i => $"@tds_v{i}")), _db);
                await using var rd = await sel.ExecuteReaderAsync();
                await rd.ReadAsync();
                for (int k = 0; k < outs.Count; k++)
                {
                    var raw = rd.IsDBNull(k) ? null : rd.GetValue(k);
                    var (kind, chars, value) = OutputValue(ps[outs[k]], raw);
                    values.Add((outs[k], kind, chars, value));
                }
            }
            if (affected > 0) w.Done(TokenWriter.DONEINPROC, TokenWriter.DoneCount | TokenWriter.DoneMore, 0, affected);
            w.ReturnStatus(0);
            foreach (var (index, kind, chars, value) in values)
            {
                var p = ps[index];
                w.Byte(0xAC);
                w.UShort((ushort)index);
                w.BVarChar(p.Name);
                w.Byte(0x01);     // output parameter
                w.UInt(0);        // user type
                w.UShort(0x0001); // nullable
                if (kind == ColKind.NVarChar) w.NVarCharType(chars); else w.TypeInfo(kind);
                w.Value(kind, value);
            }
            w.Done(TokenWriter.DONEPROC, more, 0, 0);
        }
        catch (Exception e)
        {
            ReportError(w, e, proc);
            w.Done(TokenWriter.DONEPROC, (ushort)(TokenWriter.DoneError | more), 0, 0);
        }
    }

    /// <summary>sp_executesql: @stmt runs as it is, with the declared @names bound to the values sent.</summary>
    async Task ExecuteSqlAsync(List<RpcParam> ps, TokenWriter w, bool last)
    {
        ushort more = last ? (ushort)0 : TokenWriter.DoneMore;
        try
        {
            if (ps.Count == 0 || ps[0].Value is not string stmt) throw new ArgumentException("sp_executesql needs @stmt");
            var declared = ps.Count > 1 && ps[1].Value is string decl
                ? Regex.Matches(decl, @"@[\w@#$]+").Select(m => m.Value).ToList()
                : new List<string>();
            await OpenDbAsync();
            await using var cmd = new MySqlCommand(stmt, _db);
            for (int i = 2; i < ps.Count; i++)
            {
                var name = ps[i].Name.Length > 0 ? ps[i].Name : i - 2 < declared.Count ? declared[i - 2] : $"@P{i - 1}";
                cmd.Parameters.AddWithValue(name, ps[i].Value ?? DBNull.Value);
            }
            var affected = await RunCommandAsync(cmd, w, TokenWriter.DONEINPROC);
            if (affected >= 0) w.Done(TokenWriter.DONEINPROC, TokenWriter.DoneCount | TokenWriter.DoneMore, 0, affected);
            w.ReturnStatus(0);
            w.Done(TokenWriter.DONEPROC, more, 0, 0);
        }
        catch (Exception e)
        {
            ReportError(w, e, "sp_executesql");
            w.Done(TokenWriter.DONEPROC, (ushort)(TokenWriter.DoneError | more), 0, 0);
        }
    }

    void ReportError(TokenWriter w, Exception e, string proc)
    {
        int number = e is MySqlException me && me.Number > 0 ? me.Number : 50000;
        Console.WriteLine($"[{_spid}] error {number}{(proc.Length > 0 ? " in " + proc : "")}: {e.Message}");
        if (e is not MySqlException and not NotSupportedException and not FormatException and not OverflowException and not ArgumentException)
            Console.WriteLine(e);
        w.Error(number, e.Message, proc);
    }

    // ---------------------------------------------------------------- values

    static bool IsInteger(Type t) =>
        t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int) ||
        t == typeof(uint) || t == typeof(long) || t == typeof(ulong) || t == typeof(bool);

    static readonly DateTime MinSqlDateTime = new(1753, 1, 1), MaxSqlDateTime = new(9999, 12, 31, 23, 59, 59, 997);

    /// <summary>Buffers one MariaDB result set, picks each column's TDS type and writes COLMETADATA, ROWs and the done token.</summary>
    static async Task WriteResultSetAsync(MySqlDataReader rd, TokenWriter w, byte doneToken)
    {
        int n = rd.FieldCount;
        var names = new string[n];
        var types = new Type[n];
        for (int i = 0; i < n; i++) { names[i] = rd.GetName(i); types[i] = rd.GetFieldType(i); }
        var rows = new List<object?[]>();
        while (await rd.ReadAsync())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            rows.Add(row);
        }

        var kinds = new ColKind[n];
        for (int i = 0; i < n; i++)
        {
            if (IsInteger(types[i]))
            {
                bool fitsInt = true, fitsLong = true;
                foreach (var row in rows)
                {
                    if (row[i] is null) continue;
                    if (row[i] is ulong u && u > long.MaxValue) { fitsLong = false; break; }
                    var l = ToInt64(row[i]!);
                    if (l is < int.MinValue or > int.MaxValue) fitsInt = false;
                }
                kinds[i] = fitsInt ? ColKind.Int : fitsLong ? ColKind.BigInt : ColKind.NVarChar;
                foreach (var row in rows)
                    if (row[i] is not null) row[i] = fitsLong ? ToInt64(row[i]!) : ToText(row[i]!);
            }
            else if (types[i] == typeof(DateTime))
            {
                kinds[i] = ColKind.DateTime;
                foreach (var row in rows)
                    if (row[i] is DateTime d && (d < MinSqlDateTime || d > MaxSqlDateTime)) row[i] = null;
            }
            else
            {
                bool longText = false;
                foreach (var row in rows)
                {
                    if (row[i] is null) continue;
                    var s = ToText(row[i]!);
                    row[i] = s;
                    if (s.Length > 4000) longText = true;
                }
                kinds[i] = longText ? ColKind.NVarCharMax : ColKind.NVarChar;
            }
        }

        w.Byte(0x81);
        w.UShort((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.UInt(0);        // user type
            w.UShort(0x0001); // nullable
            w.TypeInfo(kinds[i]);
            w.BVarChar(names[i].Length > 128 ? names[i][..128] : names[i]);
        }
        foreach (var row in rows)
        {
            w.Byte(0xD1);
            for (int i = 0; i < n; i++) w.Value(kinds[i], row[i]);
        }
        w.Done(doneToken, TokenWriter.DoneCount | TokenWriter.DoneMore, TokenWriter.CurCmdSelect, rows.Count);
    }

    /// <summary>Converts an OUTPUT parameter's value read from MariaDB to the type the client declared.</summary>
    static (ColKind kind, int chars, object? value) OutputValue(RpcParam p, object? raw)
    {
        switch (p.Type)
        {
            case TdsType.IntN: case TdsType.Int1: case TdsType.Int2: case TdsType.Int4: case TdsType.Int8:
            {
                int size = p.Type switch { TdsType.Int1 => 1, TdsType.Int2 => 2, TdsType.Int4 => 4, TdsType.Int8 => 8, _ => p.MaxLen };
                var kind = size switch { 1 => ColKind.TinyInt, 2 => ColKind.SmallInt, 8 => ColKind.BigInt, _ => ColKind.Int };
                if (raw == null) return (kind, 0, null);
                var l = ToInt64Converted(raw, kind);
                var (min, max, typeName) = kind switch
                {
                    ColKind.TinyInt => (0L, 255L, "tinyint"),
                    ColKind.SmallInt => (short.MinValue, (long)short.MaxValue, "smallint"),
                    ColKind.BigInt => (long.MinValue, long.MaxValue, "bigint"),
                    _ => ((long)int.MinValue, (long)int.MaxValue, "int"),
                };
                if (l < min || l > max) throw new OverflowException($"Arithmetic overflow error converting output parameter {p.Name} to data type {typeName}.");
                return (kind, 0, l);
            }
            case TdsType.BitN: case TdsType.Bit:
                return (ColKind.Bit, 0, raw == null ? null : raw is bool b ? b : ToInt64Converted(raw, ColKind.Bit) != 0);
            case TdsType.FltN: case TdsType.Flt4: case TdsType.Flt8:
                return (ColKind.Float, 0, raw == null ? null : raw is string fs ? double.Parse(fs, CultureInfo.InvariantCulture) : Convert.ToDouble(raw, CultureInfo.InvariantCulture));
            case TdsType.DateTimeN: case TdsType.DateTime: case TdsType.DateTim4: case TdsType.DateN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN:
            {
                if (raw == null) return (ColKind.DateTime, 0, null);
                var d = raw is DateTime dt ? dt : DateTime.Parse(ToText(raw), CultureInfo.InvariantCulture);
                return (ColKind.DateTime, 0, d < MinSqlDateTime || d > MaxSqlDateTime ? null : d);
            }
            default:
            {
                int chars = !TdsType.IsChar(p.Type) ? 4000
                    : p.MaxLen == 0xFFFF || p.Type is TdsType.Text or TdsType.NText ? int.MaxValue
                    : TdsType.IsUnicode(p.Type) ? p.MaxLen / 2 : p.MaxLen;
                chars = Math.Max(chars, 1);
                string? s = raw == null ? null : ToText(raw);
                if (s != null && s.Length > chars) s = s[..chars];
                return chars > 4000 ? (ColKind.NVarCharMax, 0, s) : (ColKind.NVarChar, chars, s);
            }
        }
    }

    static long ToInt64(object v) => v switch
    {
        bool b => b ? 1 : 0,
        ulong u => (long)u,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    static long ToInt64Converted(object raw, ColKind kind)
    {
        switch (raw)
        {
            case bool or sbyte or byte or short or ushort or int or uint or long:
                return ToInt64(raw);
            case ulong u when u <= long.MaxValue:
                return (long)u;
            case decimal or double or float:
                return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
        }
        var s = ToText(raw).Trim();
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var m)) return (long)Math.Truncate(m);
        throw new FormatException($"Conversion failed when converting the value '{s}' to data type {kind.ToString().ToLowerInvariant()}.");
    }

    static string ToText(object v) => v switch
    {
        string s => s,
        byte[] b => Encoding.UTF8.GetString(b),
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
