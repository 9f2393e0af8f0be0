// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server that hands the work to
// MariaDB. This file is one client connection: PRELOGIN, LOGIN7, then SQL batches and RPCs, each
// run on the connection's own MySqlConnection and answered as a TDS token stream.
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

sealed class TdsSession(TcpClient client, string connectionString, ushort spid)
{
    const byte PktSqlBatch = 0x01, PktRpc = 0x03, PktReply = 0x04, PktLogin7 = 0x10, PktPrelogin = 0x12;

    // PRELOGIN answer: option table (token, big-endian offset and length), 0xFF, then the option data.
    static readonly byte[] PreloginResponse =
    {
        0x00, 0, 21, 0, 6,      // VERSION
        0x01, 0, 27, 0, 1,      // ENCRYPTION
        0x02, 0, 28, 0, 1,      // INSTOPT
        0x04, 0, 29, 0, 1,      // MARS
        0xFF,
        15, 0, 0x07, 0xD0, 0, 0, // 15.0.2000
        0x02,                   // ENCRYPT_NOT_SUP
        0x00,                   // instance name matches
        0x00,                   // MARS off
    };

    readonly NetworkStream _net = client.GetStream();
    MySqlConnection? _db;
    int _packetSize = 4096;

    public async Task RunAsync()
    {
        Program.Log($"[{spid}] connected from {client.Client.RemoteEndPoint}");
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
                        // Encryption is always answered as not supported, whatever the client
                        // asked. SQL Server can negotiate TLS here, so a client that requires
                        // encryption cannot connect to this stub.
                        await SendAsync(PreloginResponse);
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
                    // An attention (cancel) message also lands here and gets an error. SQL Server
                    // would stop the running request and acknowledge it with a DONE carrying the
                    // attention flag.
                    default: // attention, transaction manager, ...
                        Console.WriteLine($"[{spid}] TDS message type 0x{type:X2} is not supported");
                        w.Error(50000, $"TDS message type 0x{type:X2} is not supported by the SQL Server stand-in.", "");
                        w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
                        break;
                }
                await SendAsync(w.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException)
        {
            Program.Log($"[{spid}] connection ended: {e.Message}");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[{spid}] closing connection after: {e}");
        }
        finally
        {
            if (_db != null) await _db.DisposeAsync();
            client.Dispose();
            Program.Log($"[{spid}] closed");
        }
    }

    // ---------------------------------------------------------------- packets

    /// <summary>Reads packets until EOM and returns the message type and the joined payload; null when the client has gone.</summary>
    async Task<(byte type, byte[] payload)?> ReadMessageAsync()
    {
        var header = new byte[8];
        if (await _net.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false) < 8) return null;
        var type = header[0];
        var body = new MemoryStream();
        while (true)
        {
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            await _net.ReadExactlyAsync(data);
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (type, body.ToArray()); // end of message
            await _net.ReadExactlyAsync(header);
        }
    }

    /// <summary>Sends one response message split into packets of the negotiated size.</summary>
    async Task SendAsync(byte[] data)
    {
        var packets = new MemoryStream();
        byte packetId = 1;
        int off = 0;
        do
        {
            int n = Math.Min(_packetSize - 8, data.Length - off);
            byte last = off + n == data.Length ? (byte)0x01 : (byte)0x00;
            packets.Write([PktReply, last, (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, packetId++, 0]);
            packets.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        await _net.WriteAsync(packets.ToArray());
    }

    // ---------------------------------------------------------------- LOGIN7

    async Task<bool> LoginAsync(byte[] payload, TokenWriter w)
    {
        // The user name and password are never read, so any login succeeds once MariaDB opens. SQL
        // Server checks them and rejects an unknown login with error 18456.
        var r = new PayloadReader(payload) { Pos = 8 };
        var requested = r.Int();
        _packetSize = requested is >= 512 and <= 32767 ? requested : 4096;
        r.Pos = 68; // offset and length of the database name
        int at = r.UShort(), chars = r.UShort();
        r.Pos = at;
        var database = r.Unicode(chars);
        Program.Log($"[{spid}] login database={database} packet={_packetSize}");
        try
        {
            await OpenDbAsync();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[{spid}] login failed, MariaDB not reachable: {e.Message}");
            w.Error(18456, $"Login failed: the SQL Server stand-in could not connect to MariaDB: {e.Message}", "", 14);
            w.Done(TokenWriter.DONE, TokenWriter.DoneError, 0, 0);
            return false;
        }
        // The requested database is only echoed back, and queries still run in the database of
        // connectionString. SQL Server switches to the requested database and fails the login if
        // it cannot.
        w.EnvChange(1, database.Length > 0 ? database : _db!.Database, "master");
        w.EnvChangeCollation();
        w.WithLength(0xAD, a => // LOGINACK
        {
            a.Byte(1);                                      // SQL_TSQL
            a.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            a.BVarChar("Microsoft SQL Server");
            a.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });      // 15.0.2000
        });
        w.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(TokenWriter.DONE, TokenWriter.DoneFinal, 0, 0);
        return true;
    }

    async Task OpenDbAsync()
    {
        if (_db is { State: ConnectionState.Open }) return;
        if (_db != null) await _db.DisposeAsync();
        _db = null;
        var db = new MySqlConnection(connectionString);
        await db.OpenAsync();
        _db = db;
    }

    // ---------------------------------------------------------------- SQL batch

    async Task SqlBatchAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        var sql = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
        Program.Log($"[{spid}] batch: {sql}");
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

    // ---------------------------------------------------------------- RPC (one per request)

    async Task RpcAsync(byte[] payload, TokenWriter w)
    {
        string name = "";
        var ps = new List<RpcParam>();
        try
        {
            var r = new PayloadReader(payload);
            r.SkipAllHeaders();
            var nameLen = r.UShort();
            // Among procedures sent by id, only id 10 (sp_executesql) is accepted. SQL Server
            // accepts every well-known id, such as those of sp_prepare and sp_execute.
            if (nameLen != 0xFFFF) name = r.Unicode(nameLen);
            else if (r.UShort() == 10) name = "sp_executesql"; // sent by procedure id
            else throw new NotSupportedException("RPC by procedure id is supported only for sp_executesql by the SQL Server stand-in.");
            name = name.Split('.')[^1].Trim('[', ']'); // "[dbo].[sp_x]", "dbo.sp_x" give "sp_x"
            r.UShort(); // option flags
            while (!r.AtEnd) ps.Add(r.Param());
            Program.Log($"[{spid}] rpc {name}({string.Join(", ", ps)})");

            await OpenDbAsync();
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) await ExecuteSqlAsync(ps, w);
            else await CallProcedureAsync(name, ps, w);
            w.Done(TokenWriter.DONEPROC, TokenWriter.DoneFinal, 0, 0);
        }
        catch (Exception e)
        {
            ReportError(w, e, name);
            w.Done(TokenWriter.DONEPROC, TokenWriter.DoneError, 0, 0);
        }
    }

    /// <summary>
    /// Stored procedure: each parameter goes into a user variable, the MariaDB procedure is called
    /// with them in the order sent, the OUTPUT ones are read back from the variables.
    /// </summary>
    async Task CallProcedureAsync(string proc, List<RpcParam> ps, TokenWriter w)
    {
        await using var cmd = new MySqlCommand { Connection = _db };
        var vars = ps.Select((_, i) => $"@tds_v{i}").ToList();
        for (int i = 0; i < ps.Count; i++) cmd.Parameters.AddWithValue($"@tds_p{i}", ps[i].Value ?? DBNull.Value);
        cmd.CommandText = (ps.Count > 0 ? "SET " + string.Join(", ", vars.Select((v, i) => $"{v} = @tds_p{i}")) + ";\n" : "")
            + $"CALL `{proc.Replace("`", "``")}`({string.Join(", ", vars)})";
        var affected = await RunCommandAsync(cmd, w, TokenWriter.DONEINPROC);

        var outs = Enumerable.Range(0, ps.Count).Where(i => ps[i].IsOutput).ToList();
        var values = new object?[outs.Count];
        if (outs.Count > 0)
        {
            await using var sel = new MySqlCommand("SELECT " + string.Join(", ", outs.Select(i => vars[i])), _db);
            await using var rd = await sel.ExecuteReaderAsync();
            await rd.ReadAsync();
            for (int k = 0; k < outs.Count; k++) values[k] = rd.IsDBNull(k) ? null : rd.GetValue(k);
        }
        if (affected > 0) w.Done(TokenWriter.DONEINPROC, TokenWriter.DoneCount | TokenWriter.DoneMore, 0, affected);
        // The return status is always 0 here, where SQL Server sends the procedure's own RETURN
        // value.
        w.ReturnStatus(0);
        for (int k = 0; k < outs.Count; k++)
        {
            var p = ps[outs[k]];
            // OUTPUT values go back only as int or as nvarchar cut to the declared length. SQL
            // Server returns the type the client declared.
            if (p.Type == RpcParam.IntN) w.ReturnValue(outs[k], p.Name, ColKind.Int, 0, values[k]);
            else // nvarchar(n), cut to n characters
            {
                int chars = Math.Clamp(p.MaxLen / 2, 1, 4000);
                var s = values[k] == null ? null : ToText(values[k]!);
                w.ReturnValue(outs[k], p.Name, ColKind.NVarChar, chars, s != null && s.Length > chars ? s[..chars] : s);
            }
        }
    }

    /// <summary>sp_executesql: @stmt runs as it is, with the named parameters bound to the values sent.</summary>
    async Task ExecuteSqlAsync(List<RpcParam> ps, TokenWriter w)
    {
        if (ps.Count == 0 || ps[0].Value is not string stmt) throw new ArgumentException("sp_executesql needs @stmt");
        await using var cmd = new MySqlCommand(stmt, _db);
        foreach (var p in ps.Skip(2)) cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value); // ps[1] is @params
        var affected = await RunCommandAsync(cmd, w, TokenWriter.DONEINPROC);
        if (affected >= 0) w.Done(TokenWriter.DONEINPROC, TokenWriter.DoneCount | TokenWriter.DoneMore, 0, affected);
        w.ReturnStatus(0);
    }

    void ReportError(TokenWriter w, Exception e, string proc)
    {
        // MariaDB error numbers are passed on unchanged, so they differ from the numbers SQL
        // Server gives for the same error.
        int number = e is MySqlException { Number: > 0 } me ? me.Number : 50000;
        Console.WriteLine($"[{spid}] error {number}{(proc.Length > 0 ? " in " + proc : "")}: {e.Message}");
        w.Error(number, e.Message, proc);
    }

    // ---------------------------------------------------------------- result sets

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

    /// <summary>
    /// Buffers one MariaDB result set and writes COLMETADATA, ROWs and the done token. Integer columns
    /// go as int (bigint if a value does not fit), DATETIME/DATE as datetime, the rest as nvarchar
    /// (nvarchar(max) if a value is longer than 4000 characters).
    /// </summary>
    static async Task WriteResultSetAsync(MySqlDataReader rd, TokenWriter w, byte doneToken)
    {
        int n = rd.FieldCount;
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
            var type = rd.GetFieldType(i);
            // Columns go out only as int, bigint, datetime or nvarchar. SQL Server sends each
            // column's declared type, so decimal, bit or binary columns arrive here as text.
            if (Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.UInt64) // the CLR integer types
                kinds[i] = rows.All(r => r[i] == null || Convert.ToInt64(r[i]) is >= int.MinValue and <= int.MaxValue) ? ColKind.Int : ColKind.BigInt;
            else if (type == typeof(DateTime))
                kinds[i] = ColKind.DateTime;
            else
            {
                foreach (var row in rows) if (row[i] != null) row[i] = ToText(row[i]!);
                kinds[i] = rows.Any(r => r[i] is string { Length: > 4000 }) ? ColKind.NVarCharMax : ColKind.NVarChar;
            }
        }

        w.Byte(0x81); // COLMETADATA
        w.UShort((ushort)n);
        for (int i = 0; i < n; i++)
        {
            var name = rd.GetName(i);
            w.Int(0);         // user type
            w.UShort(0x0001); // nullable
            w.TypeInfo(kinds[i]);
            w.BVarChar(name.Length > 128 ? name[..128] : name);
        }
        foreach (var row in rows)
        {
            w.Byte(0xD1); // ROW
            for (int i = 0; i < n; i++) w.Value(kinds[i], row[i]);
        }
        w.Done(doneToken, TokenWriter.DoneCount | TokenWriter.DoneMore, TokenWriter.CurCmdSelect, rows.Count);
    }

    static string ToText(object v) => v switch
    {
        byte[] b => Encoding.UTF8.GetString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
