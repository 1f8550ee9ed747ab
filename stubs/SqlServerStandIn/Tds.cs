using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

/// <summary>TDS constants and small token-writing helpers (MS-TDS, TDS 7.4). All little-endian.</summary>
static class Tds
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransMgr = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5, CmdExec = 0xE0;

    public static void BVarChar(BinaryWriter w, string s)
    {
        if (s.Length > 255) s = s[..255];
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    public static void USVarChar(BinaryWriter w, string s)
    {
        if (s.Length > 32000) s = s[..32000];
        w.Write((ushort)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    public static string ReadBVarChar(BinaryReader r) => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));

    public static void Done(BinaryWriter w, byte token, ushort status, ushort curCmd, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(curCmd);
        w.Write(count);
    }

    /// <summary>ENVCHANGE with B_VARCHAR values (database, language, packet size).</summary>
    public static void EnvString(BinaryWriter w, byte type, string newValue, string oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        w.Write(type);
        BVarChar(w, newValue);
        BVarChar(w, oldValue);
    }

    /// <summary>ENVCHANGE with B_VARBYTE values (collation, transaction begin/commit/rollback).</summary>
    public static void EnvBytes(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length); w.Write(newValue);
        w.Write((byte)oldValue.Length); w.Write(oldValue);
    }

    /// <summary>ERROR (0xAA) or INFO (0xAB) token.</summary>
    public static void Message(BinaryWriter w, byte token, int number, byte state, byte cls, string text)
    {
        if (text.Length > 4000) text = text[..4000];
        // Every ERROR/INFO token names the server as standin, sends an empty procedure name and
        // sends line number 1 (the final Write). SQL Server reports its real server name,
        // procedure and line.
        const string server = "standin";
        w.Write(token);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(number);
        w.Write(state);
        w.Write(cls);
        USVarChar(w, text);
        BVarChar(w, server);
        BVarChar(w, "");
        w.Write(1);
    }

    public static void ColMetadata(BinaryWriter w, IReadOnlyList<(string Name, TdsType Type)> cols)
    {
        w.Write((byte)0x81);
        w.Write((ushort)cols.Count);
        // Every column is sent as nullable with user type 0, whatever the source column allows.
        // SQL Server reports each column's real nullability.
        foreach (var (name, type) in cols)
        {
            w.Write(0u);                // UserType
            w.Write((ushort)0x0001);    // Flags: nullable
            type.Write(w);
            BVarChar(w, name.Length > 128 ? name[..128] : name);
        }
    }
}

/// <summary>One TDS TYPE_INFO: reads/writes the type description and values of that type.</summary>
sealed class TdsType
{
    /// <summary>Packet payload size of the reply being written: PLP chunks are cut so that none crosses a packet
    /// boundary (SqlClient 6 misreads chunk data that spans packets; SQL Server aligns them the same way).</summary>
    [ThreadStatic] public static int PacketData;

    public byte Code;
    public int MaxLen;
    public byte Prec, Scale;
    public byte[]? Collation;

    public static TdsType Int(int len) => new() { Code = 0x26, MaxLen = len };
    public static TdsType Bit() => new() { Code = 0x68, MaxLen = 1 };
    public static TdsType Decimal(int p, int s) => new() { Code = 0x6A, Prec = (byte)p, Scale = (byte)s, MaxLen = DecLen(p) };
    public static TdsType Float() => new() { Code = 0x6D, MaxLen = 8 };
    public static TdsType DateTime2() => new() { Code = 0x2A, Scale = 7 };
    public static TdsType Date() => new() { Code = 0x28 };
    public static TdsType Time() => new() { Code = 0x29, Scale = 7 };
    /// <summary>
    /// Character columns always carry the fixed Tds.Collation, whereas SQL Server sends each
    /// column's own collation.
    /// </summary>
    public static TdsType NVarChar(bool max) => new() { Code = 0xE7, MaxLen = max ? 0xFFFF : 8000, Collation = Tds.Collation };
    public static TdsType VarBinary(bool max) => new() { Code = 0xA5, MaxLen = max ? 0xFFFF : 8000 };
    public static TdsType Guid() => new() { Code = 0x24, MaxLen = 16 };

    static int DecLen(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;
    static int TimeLen(int s) => s <= 2 ? 3 : s <= 4 ? 4 : 5;

    static int FixedLen(byte c) => c switch
    {
        0x1F => 0,
        0x30 or 0x32 => 1,
        0x34 => 2,
        0x38 or 0x3A or 0x3B or 0x7A => 4,
        0x3C or 0x3D or 0x3E or 0x7F => 8,
        _ => -1,
    };

    bool UShortLen => Code is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD;
    bool IsChar => Code is 0xE7 or 0xEF or 0xA7 or 0xAF;
    bool IsUnicode => Code is 0xE7 or 0xEF;
    bool Plp => UShortLen && MaxLen == 0xFFFF;

    public static TdsType Read(BinaryReader r)
    {
        var t = new TdsType { Code = r.ReadByte() };
        int fl = FixedLen(t.Code);
        if (fl >= 0) { t.MaxLen = fl; return t; }
        switch (t.Code)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                t.MaxLen = r.ReadByte(); break;
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                t.MaxLen = r.ReadByte(); t.Prec = r.ReadByte(); t.Scale = r.ReadByte(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B:
                t.Scale = r.ReadByte(); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                t.MaxLen = r.ReadUInt16(); t.Collation = r.ReadBytes(5); break;
            case 0xA5: case 0xAD:
                t.MaxLen = r.ReadUInt16(); break;
            case 0xF3:
                throw new NotSupportedException("table-valued parameters (TDS type 0xF3) are not supported by the SQL Server stand-in");
            default:
                throw new NotSupportedException($"TDS type 0x{t.Code:X2} is not supported by the SQL Server stand-in");
        }
        return t;
    }

    public void Write(BinaryWriter w)
    {
        w.Write(Code);
        if (FixedLen(Code) >= 0) return;
        switch (Code)
        {
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                w.Write((byte)MaxLen); w.Write(Prec); w.Write(Scale); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: w.Write(Scale); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                w.Write((ushort)MaxLen); w.Write(Collation ?? Tds.Collation); break;
            case 0xA5: case 0xAD: w.Write((ushort)MaxLen); break;
            default: w.Write((byte)MaxLen); break;
        }
    }

    // ---------------------------------------------------------------- values in

    public object? ReadValue(BinaryReader r)
    {
        int fl = FixedLen(Code);
        if (fl >= 0) return fl == 0 ? null : Decode(Code, r.ReadBytes(fl));
        if (UShortLen)
        {
            byte[]? data;
            if (Plp) data = ReadPlp(r);
            else { int len = r.ReadUInt16(); data = len == 0xFFFF ? null : r.ReadBytes(len); }
            if (data == null) return null;
            if (!IsChar) return data;
            // Non-Unicode character data is decoded as Latin-1 whatever collation its TYPE_INFO
            // carries, whereas SQL Server uses that collation's code page.
            return IsUnicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
        }
        int n = r.ReadByte();
        return n == 0 ? null : Decode(Code, r.ReadBytes(n));
    }

    static byte[]? ReadPlp(BinaryReader r)
    {
        ulong total = r.ReadUInt64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint chunk; (chunk = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)chunk));
        return ms.ToArray();
    }

    object? Decode(byte code, byte[] b)
    {
        int n = b.Length;
        switch (code)
        {
            case 0x30: return (int)b[0];
            case 0x32: case 0x68: return b[0] != 0;
            case 0x34: return (int)BitConverter.ToInt16(b);
            case 0x38: return BitConverter.ToInt32(b);
            case 0x7F: return BitConverter.ToInt64(b);
            case 0x26: return n switch { 1 => (int)b[0], 2 => (int)BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x3B: return (double)BitConverter.ToSingle(b);
            case 0x3E: return BitConverter.ToDouble(b);
            case 0x6D: return n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x3C: case 0x7A: case 0x6E:
                return n == 4 ? BitConverter.ToInt32(b) / 10000m
                    : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
            case 0x3D: case 0x3A: case 0x6F:
                if (n == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0))
                    .AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 100000.0 / 3.0));
            case 0x24: return new System.Guid(b);
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
            {
                var mag = new byte[16];
                Array.Copy(b, 1, mag, 0, n - 1);
                var ints = new int[4];
                for (int i = 0; i < 4; i++) ints[i] = BitConverter.ToInt32(mag, i * 4);
                return new SqlDecimal(Math.Max(Prec, (byte)1), Scale, b[0] != 0, ints).Value;
            }
            case 0x28: return DateFrom(b, 0);
            case 0x29: return TimeFrom(b, 0, n);
            case 0x2A: return DateFrom(b, n - 3).Add(TimeFrom(b, 0, n - 3));
            case 0x2B:
            {
                var utc = DateFrom(b, n - 5).Add(TimeFrom(b, 0, n - 5));
                var off = TimeSpan.FromMinutes(BitConverter.ToInt16(b, n - 2));
                return new DateTimeOffset(DateTime.SpecifyKind(utc + off, DateTimeKind.Unspecified), off);
            }
        }
        throw new NotSupportedException($"TDS type 0x{code:X2}");
    }

    static DateTime DateFrom(byte[] b, int at) => new DateTime((b[at] | b[at + 1] << 8 | b[at + 2] << 16) * TimeSpan.TicksPerDay);

    TimeSpan TimeFrom(byte[] b, int at, int len)
    {
        long v = 0;
        for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[at + i];
        for (int s = Scale; s < 7; s++) v *= 10;
        return new TimeSpan(v);
    }

    // ---------------------------------------------------------------- values out

    public void WriteValue(BinaryWriter w, object? v)
    {
        if (v is DBNull) v = null;
        int fl = FixedLen(Code);
        if (fl >= 0) { w.Write(Encode(v ?? 0)); return; }
        if (UShortLen)
        {
            byte[]? data = v == null ? null
                : IsChar ? (IsUnicode ? Encoding.Unicode : Encoding.Latin1).GetBytes(ToStr(v))
                : v as byte[] ?? Encoding.UTF8.GetBytes(ToStr(v));
            if (Plp)
            {
                if (data == null) { w.Write(ulong.MaxValue); return; }
                w.Write((ulong)data.Length);
                for (int off = 0, n; off < data.Length; off += n)
                {
                    long at = w.BaseStream.Position + 4;
                    n = Math.Min(data.Length - off, PacketData > 0 ? PacketData - (int)(at % PacketData) : int.MaxValue);
                    w.Write((uint)n);
                    w.Write(data, off, n);
                }
                w.Write(0u);
                return;
            }
            if (data == null) { w.Write((ushort)0xFFFF); return; }
            if (data.Length > MaxLen) data = data[..MaxLen];
            if (Code is 0xEF or 0xAF or 0xAD && data.Length < MaxLen) // fixed-length char/binary: pad
            {
                var padded = new byte[MaxLen];
                byte[] pad = IsUnicode ? new byte[] { 0x20, 0 } : new byte[] { (byte)(IsChar ? 0x20 : 0) };
                for (int i = 0; i < MaxLen; i++) padded[i] = i < data.Length ? data[i] : pad[i % pad.Length];
                data = padded;
            }
            w.Write((ushort)data.Length);
            w.Write(data);
            return;
        }
        if (v == null) { w.Write((byte)0); return; }
        var body = Encode(v);
        w.Write((byte)body.Length);
        w.Write(body);
    }

    byte[] Encode(object v)
    {
        switch (Code)
        {
            case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                return MaxLen switch
                {
                    1 => new[] { (byte)ToLong(v) },
                    2 => BitConverter.GetBytes((short)ToLong(v)),
                    4 => BitConverter.GetBytes(checked((int)ToLong(v))),
                    _ => BitConverter.GetBytes(ToLong(v)),
                };
            case 0x68: case 0x32: return new[] { (byte)(ToBool(v) ? 1 : 0) };
            case 0x6D: case 0x3B: case 0x3E:
                return MaxLen == 4 ? BitConverter.GetBytes(Convert.ToSingle(v, CultureInfo.InvariantCulture))
                    : BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            case 0x6E: case 0x3C: case 0x7A:
            {
                long m = (long)Math.Round(ToDec(v) * 10000m);
                if (MaxLen == 4) return BitConverter.GetBytes((int)m);
                return BitConverter.GetBytes((int)(m >> 32)).Concat(BitConverter.GetBytes((uint)m)).ToArray();
            }
            case 0x6F: case 0x3D: case 0x3A:
            {
                var d = ToDateTime(v);
                var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                if (MaxLen == 4)
                    return BitConverter.GetBytes((ushort)days).Concat(BitConverter.GetBytes((ushort)d.TimeOfDay.TotalMinutes)).ToArray();
                return BitConverter.GetBytes(days).Concat(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.Ticks * 3.0 / 100000.0))).ToArray();
            }
            case 0x24:
                return (v is System.Guid g ? g : v is byte[] gb ? new System.Guid(gb) : System.Guid.Parse(ToStr(v))).ToByteArray();
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
            {
                var sd = SqlDecimal.ConvertToPrecScale(new SqlDecimal(ToDec(v)), Math.Max(Prec, (byte)1), Scale);
                var res = new byte[DecLen(Prec)];
                res[0] = (byte)(sd.IsPositive ? 1 : 0);
                var mag = sd.Data.SelectMany(BitConverter.GetBytes).ToArray();
                Array.Copy(mag, 0, res, 1, res.Length - 1);
                return res;
            }
            case 0x28: return DateBytes(ToDateTime(v));
            case 0x29: return TimeBytes(ToTime(v));
            case 0x2A: { var d = ToDateTime(v); return TimeBytes(d.TimeOfDay).Concat(DateBytes(d)).ToArray(); }
            case 0x2B:
            {
                var o = v is DateTimeOffset dto ? dto : new DateTimeOffset(DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Unspecified), TimeSpan.Zero);
                var u = o.UtcDateTime;
                return TimeBytes(u.TimeOfDay).Concat(DateBytes(u)).Concat(BitConverter.GetBytes((short)o.Offset.TotalMinutes)).ToArray();
            }
        }
        throw new NotSupportedException($"TDS type 0x{Code:X2}");
    }

    static byte[] DateBytes(DateTime d) { int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay); return new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) }; }

    byte[] TimeBytes(TimeSpan t)
    {
        long v = t.Ticks;
        for (int s = Scale; s < 7; s++) v /= 10;
        var res = new byte[TimeLen(Scale)];
        for (int i = 0; i < res.Length; i++) res[i] = (byte)(v >> (8 * i));
        return res;
    }

    // ---------------------------------------------------------------- conversions

    public static string ToStr(object v) => v switch
    {
        string s => s,
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        byte[] b => Encoding.UTF8.GetString(b),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        string s => (long)decimal.Parse(s, CultureInfo.InvariantCulture),
        ulong u => (long)u,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        byte[] b => b.Any(x => x != 0),
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0,
    };

    static decimal ToDec(object v) => v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

    static DateTime ToDateTime(object v) => v switch
    {
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset o => o.DateTime,
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDateTime(v, CultureInfo.InvariantCulture),
    };

    static TimeSpan ToTime(object v) => v switch
    {
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        DateTime d => d.TimeOfDay,
        string s => TimeSpan.Parse(s, CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException($"cannot send {v.GetType().Name} as time"),
    };
}
