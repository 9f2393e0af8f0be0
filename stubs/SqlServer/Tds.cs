// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server that hands the work to
// MariaDB. This file holds the wire format: reading request payloads (RPC parameters with their
// TYPE_INFO) and writing response tokens (COLMETADATA, ROW, DONE, RETURNVALUE, ERROR, ...).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>TDS type bytes used here (MS-TDS 2.2.5.4).</summary>
static class TdsType
{
    public const byte Guid = 0x24, IntN = 0x26, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
        Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C, DateTime = 0x3D,
        Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F,
        Image = 0x22, Text = 0x23, NText = 0x63, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D,
        MoneyN = 0x6E, DateTimeN = 0x6F, BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF,
        NVarChar = 0xE7, NChar = 0xEF;

    public static bool IsChar(byte t) => t is BigVarChar or BigChar or NVarChar or NChar or Text or NText;
    public static bool IsUnicode(byte t) => t is NVarChar or NChar or NText;
}

/// <summary>One parameter of an RPC request, decoded.</summary>
sealed class RpcParam
{
    public string Name = "";
    public byte Status;          // 0x01 fByRefValue (OUTPUT), 0x02 fDefaultValue
    public byte Type;
    public int MaxLen;           // TYPE_INFO length (bytes; 0xFFFF = (max))
    public byte Precision, Scale;
    public object? Value;        // CLR value or null
    public bool IsOutput => (Status & 0x01) != 0;

    public string Describe()
    {
        var v = Value switch { null => "NULL", string s => "'" + (s.Length > 60 ? s[..60] + "..." : s) + "'", DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff"), _ => Convert.ToString(Value, CultureInfo.InvariantCulture) };
        return $"{Name}[0x{Type:X2}/{MaxLen}{(IsOutput ? " OUT" : "")}]={v}";
    }
}

/// <summary>Reads a reassembled request payload (little-endian).</summary>
sealed class PayloadReader
{
    readonly byte[] _b;
    public int Pos;
    public PayloadReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
    public int Length => _b.Length;
    public bool AtEnd => Pos >= _b.Length;
    void Need(int n) { if (Pos + n > _b.Length) throw new FormatException("truncated TDS request"); }
    public byte Peek() { Need(1); return _b[Pos]; }
    public byte Byte() { Need(1); return _b[Pos++]; }
    public ushort UShort() { Need(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public uint UInt() { Need(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong ULong() { Need(8); var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { Need(n); var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { Need(chars * 2); var s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());
    public string UsVarChar() => Unicode(UShort());

    /// <summary>Skips ALL_HEADERS (TDS 7.2+) at the start of SQLBatch and RPC payloads.</summary>
    public void SkipAllHeaders()
    {
        if (_b.Length - Pos < 4) return;
        var total = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Pos));
        if (total >= 4 && total <= _b.Length - Pos) Pos += (int)total;
    }

    /// <summary>PLP body: total length, then chunks until a zero-length chunk. Null gives null.</summary>
    public byte[]? Plp()
    {
        var total = ULong();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            var chunk = (int)UInt();
            if (chunk == 0) break;
            Need(chunk);
            ms.Write(_b, Pos, chunk);
            Pos += chunk;
        }
        return ms.ToArray();
    }

    /// <summary>Reads TYPE_INFO and the value of one RPC parameter (MS-TDS 2.2.6.6).</summary>
    public void TypeAndValue(RpcParam p)
    {
        var t = p.Type = Byte();
        switch (t)
        {
            case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.MoneyN: case TdsType.DateTimeN: case TdsType.Guid:
            {
                p.MaxLen = Byte();
                int len = Byte();
                p.Value = len == 0 ? null : Fixed(t, Bytes(len));
                break;
            }
            case TdsType.DecimalN: case TdsType.NumericN:
            {
                p.MaxLen = Byte(); p.Precision = Byte(); p.Scale = Byte();
                int len = Byte();
                p.Value = len == 0 ? null : Decimal(Bytes(len), p.Scale);
                break;
            }
            case TdsType.DateN:
            {
                int len = Byte();
                p.Value = len == 0 ? null : Date(Bytes(3), 0);
                break;
            }
            case TdsType.TimeN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN:
            {
                p.Scale = Byte();
                int len = Byte();
                p.Value = len == 0 ? null : Time2(t, p.Scale, Bytes(len));
                break;
            }
            case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
            case TdsType.BigVarBinary: case TdsType.BigBinary:
            {
                p.MaxLen = UShort();
                if (TdsType.IsChar(t)) Bytes(5); // collation
                byte[]? data;
                if (p.MaxLen == 0xFFFF) data = Plp();
                else { int len = UShort(); data = len == 0xFFFF ? null : Bytes(len); }
                p.Value = data == null ? null : TdsType.IsChar(t) ? Text(t, data) : data;
                break;
            }
            case TdsType.Text: case TdsType.NText: case TdsType.Image:
            {
                p.MaxLen = (int)UInt();
                if (t != TdsType.Image) Bytes(5); // collation
                var len = UInt();
                p.Value = len == 0xFFFFFFFF ? null : t == TdsType.Image ? Bytes((int)len) : Text(t, Bytes((int)len));
                break;
            }
            case TdsType.Int1: p.Value = Byte(); break;
            case TdsType.Bit: p.Value = Byte() != 0; break;
            case TdsType.Int2: p.Value = (short)UShort(); break;
            case TdsType.Int4: p.Value = (int)UInt(); break;
            case TdsType.Int8: p.Value = (long)ULong(); break;
            case TdsType.DateTime: p.Value = Fixed(TdsType.DateTimeN, Bytes(8)); break;
            case TdsType.DateTim4: p.Value = Fixed(TdsType.DateTimeN, Bytes(4)); break;
            case TdsType.Flt8: p.Value = Fixed(TdsType.FltN, Bytes(8)); break;
            case TdsType.Flt4: p.Value = Fixed(TdsType.FltN, Bytes(4)); break;
            default:
                throw new NotSupportedException($"parameter {p.Name}: TDS type 0x{t:X2} is not supported by the SQL Server stand-in");
        }
    }

    static string Text(byte t, byte[] data) => TdsType.IsUnicode(t) ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);

    static object Fixed(byte t, byte[] d)
    {
        switch (t)
        {
            case TdsType.IntN:
                return d.Length switch
                {
                    1 => (object)d[0],
                    2 => BinaryPrimitives.ReadInt16LittleEndian(d),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(d),
                    8 => BinaryPrimitives.ReadInt64LittleEndian(d),
                    _ => throw new FormatException("bad INTN length"),
                };
            case TdsType.BitN: return d[0] != 0;
            case TdsType.FltN: return d.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(d) : BinaryPrimitives.ReadDoubleLittleEndian(d);
            case TdsType.MoneyN:
                if (d.Length == 4) return BinaryPrimitives.ReadInt32LittleEndian(d) / 10000m;
                long hi = BinaryPrimitives.ReadInt32LittleEndian(d), lo = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
                return ((hi << 32) | lo) / 10000m;
            case TdsType.DateTimeN:
                if (d.Length == 4) // smalldatetime: days, minutes
                    return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(d)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)));
                var days = BinaryPrimitives.ReadInt32LittleEndian(d);
                var ticks300 = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
                return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks300 * (10_000_000.0 / 300)));
            case TdsType.Guid: return new Guid(d).ToString();
        }
        throw new FormatException("bad fixed type");
    }

    static object Decimal(byte[] d, byte scale)
    {
        bool positive = d[0] == 1;
        var mag = new BigInteger(d.AsSpan(1), isUnsigned: true, isBigEndian: false);
        if (mag.GetBitLength() <= 96 && scale <= 28)
        {
            Span<byte> m = stackalloc byte[12];
            mag.TryWriteBytes(m, out _, isUnsigned: true);
            return new decimal(BinaryPrimitives.ReadInt32LittleEndian(m), BinaryPrimitives.ReadInt32LittleEndian(m[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(m[8..]), !positive, scale);
        }
        return (positive ? 1 : -1) * (double)mag / Math.Pow(10, scale);
    }

    static DateTime Date(byte[] d, int offset) =>
        DateTime.MinValue.AddDays(d[offset] | d[offset + 1] << 8 | d[offset + 2] << 16);

    static object Time2(byte t, byte scale, byte[] d)
    {
        int timeLen = t == TdsType.DateN ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
        ulong units = 0;
        for (int i = timeLen - 1; i >= 0; i--) units = units << 8 | d[i];
        long ticks = (long)units * (long)Math.Pow(10, 7 - scale);
        if (t == TdsType.TimeN) return new TimeSpan(ticks);
        var dt = Date(d, timeLen).AddTicks(ticks);
        if (t == TdsType.DateTimeOffsetN) // stored as UTC plus the offset in minutes
            dt = dt.AddMinutes(BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(timeLen + 3)));
        return dt;
    }
}

/// <summary>Builds the token stream of one response message (little-endian).</summary>
sealed class TokenWriter
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CurCmdSelect = 0xC1;
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags 0xD0, sort id 52
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly MemoryStream _ms = new();
    public byte[] ToArray() => _ms.ToArray();
    public long Length => _ms.Length;

    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    public void UShort(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); _ms.Write(s); }
    public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _ms.Write(s); }
    public void UInt(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); _ms.Write(s); }
    public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _ms.Write(s); }
    public void Double(double v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(s, v); _ms.Write(s); }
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

    // ---- column types sent to the client: INTN 4/8, DATETIMN 8, NVARCHAR(4000), NVARCHAR(MAX), BITN, FLTN 8 ----

    public void TypeInfo(ColKind k)
    {
        switch (k)
        {
            case ColKind.Int: Byte(TdsType.IntN); Byte(4); break;
            case ColKind.BigInt: Byte(TdsType.IntN); Byte(8); break;
            case ColKind.TinyInt: Byte(TdsType.IntN); Byte(1); break;
            case ColKind.SmallInt: Byte(TdsType.IntN); Byte(2); break;
            case ColKind.Bit: Byte(TdsType.BitN); Byte(1); break;
            case ColKind.Float: Byte(TdsType.FltN); Byte(8); break;
            case ColKind.DateTime: Byte(TdsType.DateTimeN); Byte(8); break;
            case ColKind.NVarChar: Byte(TdsType.NVarChar); UShort(8000); Bytes(Collation); break;
            case ColKind.NVarCharMax: Byte(TdsType.NVarChar); UShort(0xFFFF); Bytes(Collation); break;
            default: throw new ArgumentOutOfRangeException(nameof(k));
        }
    }

    public void NVarCharType(int chars)
    {
        Byte(TdsType.NVarChar); UShort((ushort)(chars * 2)); Bytes(Collation);
    }

    /// <summary>Writes a value already converted for its kind (long, DateTime, string, bool, double or null).</summary>
    public void Value(ColKind k, object? v)
    {
        switch (k)
        {
            case ColKind.Int: case ColKind.BigInt: case ColKind.TinyInt: case ColKind.SmallInt:
                if (v == null) { Byte(0); break; }
                var l = (long)v;
                switch (k)
                {
                    case ColKind.Int: Byte(4); Int((int)l); break;
                    case ColKind.BigInt: Byte(8); Long(l); break;
                    case ColKind.TinyInt: Byte(1); Byte((byte)l); break;
                    default: Byte(2); UShort((ushort)(short)l); break;
                }
                break;
            case ColKind.Bit:
                if (v == null) Byte(0); else { Byte(1); Byte((bool)v ? (byte)1 : (byte)0); }
                break;
            case ColKind.Float:
                if (v == null) Byte(0); else { Byte(8); Double((double)v); }
                break;
            case ColKind.DateTime:
                if (v == null) { Byte(0); break; }
                var dt = (DateTime)v;
                var days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                var t300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10_000_000);
                if (t300 >= 24L * 3600 * 300) { days++; t300 = 0; }
                Byte(8); Int(days); UInt((uint)t300);
                break;
            case ColKind.NVarChar:
                if (v == null) { UShort(0xFFFF); break; }
                var b = Encoding.Unicode.GetBytes((string)v);
                UShort((ushort)b.Length); Bytes(b);
                break;
            case ColKind.NVarCharMax:
                if (v == null) { Long(-1); break; }
                var m = Encoding.Unicode.GetBytes((string)v);
                Long(m.Length);
                for (int off = 0; off < m.Length; off += 8000)
                {
                    int n = Math.Min(8000, m.Length - off);
                    Int(n); Bytes(m.AsSpan(off, n));
                }
                Int(0);
                break;
        }
    }
}

enum ColKind { Int, BigInt, TinyInt, SmallInt, Bit, Float, DateTime, NVarChar, NVarCharMax }
