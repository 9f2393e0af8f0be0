// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server that hands the work to
// MariaDB. This file holds the wire format: reading request payloads (RPC parameters of type int/smallint,
// nvarchar and datetime) and writing response tokens (COLMETADATA, ROW, DONE, RETURNVALUE, ERROR, ...).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>One parameter of an RPC request, decoded.</summary>
sealed class RpcParam
{
    public const byte IntN = 0x26, DateTimeN = 0x6F, NVarChar = 0xE7; // the TDS types the callers send
    public string Name = "";
    public bool IsOutput;
    public byte Type;
    public int MaxLen;           // TYPE_INFO length in bytes (nvarchar: 2 per character, 0xFFFF = (max))
    public object? Value;        // int, short, string, DateTime or null
    public override string ToString() => $"{Name}{(IsOutput ? " OUT" : "")}={Value ?? "NULL"}";
}

/// <summary>Reads a reassembled request payload (little-endian).</summary>
sealed class PayloadReader(byte[] b)
{
    public int Pos;
    public bool AtEnd => Pos >= b.Length;
    ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || Pos + n > b.Length) throw new FormatException("truncated TDS request");
        Pos += n;
        return b.AsSpan(Pos - n, n);
    }
    public byte Byte() => Take(1)[0];
    public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    /// <summary>Skips ALL_HEADERS at the start of SQLBatch and RPC payloads (its DWORD length counts itself).</summary>
    public void SkipAllHeaders() => Pos = Int();

    /// <summary>Reads one RPC parameter: name, status, TYPE_INFO and value (MS-TDS 2.2.6.6).</summary>
    public RpcParam Param()
    {
        var p = new RpcParam { Name = Unicode(Byte()), IsOutput = (Byte() & 0x01) != 0, Type = Byte() };
        switch (p.Type)
        {
            case RpcParam.IntN: // int, or smallint (one caller passes a Convert.ToInt16 value)
                p.MaxLen = Byte();
                if (p.MaxLen is not (2 or 4)) break;
                p.Value = Byte() switch { 0 => null, 2 => (short)UShort(), _ => Int() };
                return p;
            case RpcParam.DateTimeN: // days since 1900-01-01, then 1/300 s since midnight
                p.MaxLen = Byte();
                if (p.MaxLen != 8) break;
                p.Value = Byte() == 0 ? null : new DateTime(1900, 1, 1).AddDays(Int()).AddTicks((long)Math.Round((uint)Int() * (10_000_000.0 / 300)));
                return p;
            case RpcParam.NVarChar:
                p.MaxLen = UShort();
                Take(5); // collation
                if (p.MaxLen == 0xFFFF) { p.Value = Plp(); return p; }
                var len = UShort();
                p.Value = len == 0xFFFF ? null : Encoding.Unicode.GetString(Take(len));
                return p;
        }
        throw new NotSupportedException($"parameter {p.Name}: TDS type 0x{p.Type:X2} (length {p.MaxLen}) is not supported by the SQL Server stand-in");
    }

    /// <summary>nvarchar(max) value: total length (-1 = NULL), then chunks up to a zero-length chunk.</summary>
    string? Plp()
    {
        if (BinaryPrimitives.ReadInt64LittleEndian(Take(8)) == -1) return null;
        var bytes = new MemoryStream();
        for (int n; (n = Int()) != 0;) bytes.Write(Take(n));
        return Encoding.Unicode.GetString(bytes.ToArray());
    }
}

/// <summary>The column and output types sent to the client.</summary>
enum ColKind { Int, BigInt, DateTime, NVarChar, NVarCharMax }

/// <summary>Builds the token stream of one response message (little-endian).</summary>
sealed class TokenWriter
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    public const ushort CurCmdSelect = 0xC1;
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags 0xD0, sort id 52
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime MinDateTime = new(1753, 1, 1), MaxDateTime = new(9999, 12, 31, 23, 59, 59, 997);

    readonly MemoryStream _ms = new();
    public byte[] ToArray() => _ms.ToArray();

    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    public void UShort(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); _ms.Write(s); }
    public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _ms.Write(s); }
    public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _ms.Write(s); }
    public void BVarChar(string s) { if (s.Length > 255) s = s[..255]; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { if (s.Length > 65535) s = s[..65535]; UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Writes a token whose body starts with a USHORT length.</summary>
    public void WithLength(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        var data = inner.ToArray();
        Byte(token);
        UShort((ushort)data.Length);
        Bytes(data);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        WithLength(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChangeCollation() =>
        WithLength(0xE3, w => { w.Byte(7); w.Byte(5); w.Bytes(Collation); w.Byte(0); });

    public void Done(byte token, ushort status, ushort curCmd, long rowCount)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(rowCount);
    }

    public void Error(int number, string message, string procName, byte severity = 16) =>
        WithLength(0xAA, w =>
        {
            w.Int(number); w.Byte(1); w.Byte(severity);
            w.UsVarChar(message); w.BVarChar("SqlServerStandIn"); w.BVarChar(procName); w.Int(1);
        });

    public void ReturnStatus(int status) { Byte(0x79); Int(status); }

    /// <summary>RETURNVALUE of one OUTPUT parameter.</summary>
    public void ReturnValue(int ordinal, string name, ColKind k, int chars, object? v)
    {
        Byte(0xAC); UShort((ushort)ordinal); BVarChar(name);
        Byte(0x01);     // output parameter
        Int(0);         // user type
        UShort(0x0001); // nullable
        TypeInfo(k, chars);
        Value(k, v);
    }

    /// <summary>TYPE_INFO: INTN 4/8, DATETIMN 8, NVARCHAR(chars) or NVARCHAR(MAX).</summary>
    public void TypeInfo(ColKind k, int chars = 4000)
    {
        switch (k)
        {
            case ColKind.Int: Byte(RpcParam.IntN); Byte(4); break;
            case ColKind.BigInt: Byte(RpcParam.IntN); Byte(8); break;
            case ColKind.DateTime: Byte(RpcParam.DateTimeN); Byte(8); break;
            case ColKind.NVarChar: Byte(RpcParam.NVarChar); UShort((ushort)(chars * 2)); Bytes(Collation); break;
            case ColKind.NVarCharMax: Byte(RpcParam.NVarChar); UShort(0xFFFF); Bytes(Collation); break;
        }
    }

    /// <summary>Writes a value: an integer (any CLR integer or numeric text), a DateTime, a string or null.</summary>
    public void Value(ColKind k, object? v)
    {
        switch (k)
        {
            case ColKind.Int when v != null: Byte(4); Int(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
            case ColKind.BigInt when v != null: Byte(8); Long(Convert.ToInt64(v)); break;
            case ColKind.DateTime when v is DateTime d && d >= MinDateTime && d <= MaxDateTime: // outside datetime's range: NULL
                var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                var t300 = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / 10_000_000);
                if (t300 == 24L * 3600 * 300) { days++; t300 = 0; } // rounded up to midnight
                Byte(8); Int(days); Int((int)t300);
                break;
            case ColKind.NVarChar when v != null:
                var b = Encoding.Unicode.GetBytes((string)v);
                UShort((ushort)b.Length); Bytes(b);
                break;
            case ColKind.NVarCharMax when v != null: // PLP: total length, one chunk, terminator
                var m = Encoding.Unicode.GetBytes((string)v);
                Long(m.Length); Int(m.Length); Bytes(m); Int(0);
                break;
            case ColKind.NVarChar: UShort(0xFFFF); break;
            case ColKind.NVarCharMax: Long(-1); break;
            default: Byte(0); break; // NULL int or datetime
        }
    }
}
