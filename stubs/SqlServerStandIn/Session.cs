using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

/// <summary>One TDS client connection = one MariaDB connection.</summary>
sealed class Session
{
    public static string BaseConnectionString = "";
    static readonly ConcurrentDictionary<string, (DateTime At, List<(string Name, string Mode)> Pars)> ProcCache = new();

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly int spid;
    int packetSize = 4096;
    MySqlConnection? db;
    string dbName = "";
    long txId;
    bool inTx;

    public Session(TcpClient client, int spid)
    {
        this.client = client;
        net = client.GetStream();
        this.spid = spid;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage() is var (type, status, data))
            {
                // Only an open transaction is rolled back here, whereas SQL Server's reset also
                // clears session state such as SET options and temporary tables.
                if ((status & 0x08) != 0 && (status & 0x10) == 0 && inTx) // RESETCONNECTION
                {
                    try { Exec("ROLLBACK"); } catch { }
                    inTx = false;
                }
                var w = new BinaryWriter(new MemoryStream());
                TdsType.PacketData = packetSize - 8;
                switch (type)
                {
                    case Tds.PreLogin: PreLogin(w); break;
                    case Tds.Login7: if (!Login(data, w)) { Send(w); return; } break;
                    case Tds.Batch: SqlBatch(data, w); break;
                    case Tds.Rpc: Rpc(data, w); break;
                    case Tds.TransMgr: TransMgr(data, w); break;
                    // Requests run to completion before the next message is read, so nothing is
                    // cancelled and only the acknowledgement is sent. SQL Server, by contrast,
                    // stops the running request.
                    case Tds.Attention: Tds.Done(w, Tds.TokDone, Tds.DoneAttn, 0, 0); break;
                    default:
                        Console.WriteLine($"[standin] unsupported TDS packet type 0x{type:X2}");
                        Tds.Message(w, 0xAA, 50000, 1, 16, $"The SQL Server stand-in does not support TDS packet type 0x{type:X2}.");
                        Tds.Done(w, Tds.TokDone, Tds.DoneError, 0, 0);
                        break;
                }
                Send(w);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.WriteLine($"[standin] session {spid} ended: {e}"); }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // ------------------------------------------------------------------ packets

    (byte Type, byte Status, byte[] Data)? ReadMessage()
    {
        var ms = new MemoryStream();
        byte type = 0, status = 0;
        bool first = true;
        var h = new byte[8];
        while (true)
        {
            if (!ReadExact(h)) return null;
            if (first) { type = h[0]; status = h[1]; first = false; }
            var body = new byte[((h[2] << 8) | h[3]) - 8];
            if (!ReadExact(body)) return null;
            ms.Write(body);
            if ((h[1] & 0x01) != 0) return (type, status, ms.ToArray());
        }
    }

    bool ReadExact(byte[] buf)
    {
        for (int got = 0, n; got < buf.Length; got += n)
            if ((n = net.Read(buf, got, buf.Length - got)) == 0) return false;
        return true;
    }

    void Send(BinaryWriter w)
    {
        var data = ((MemoryStream)w.BaseStream).ToArray();
        int max = packetSize - 8, off = 0;
        byte id = 1;
        var pkt = new byte[packetSize];
        do
        {
            int len = Math.Min(max, data.Length - off);
            bool last = off + len >= data.Length;
            pkt[0] = Tds.Reply; pkt[1] = (byte)(last ? 1 : 0);
            pkt[2] = (byte)((len + 8) >> 8); pkt[3] = (byte)(len + 8);
            pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid; pkt[6] = id++; pkt[7] = 0;
            Array.Copy(data, off, pkt, 8, len);
            net.Write(pkt, 0, len + 8);
            off += len;
        } while (off < data.Length);
    }

    // ------------------------------------------------------------------ login

    static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION=ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS=off
        var opts = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }),
        };
        int off = opts.Length * 5 + 1;
        foreach (var (tok, d) in opts)
        {
            w.Write(tok);
            w.Write((byte)(off >> 8)); w.Write((byte)off);
            w.Write((byte)(d.Length >> 8)); w.Write((byte)d.Length);
            off += d.Length;
        }
        w.Write((byte)0xFF);
        foreach (var (_, d) in opts) w.Write(d);
    }

    bool Login(byte[] d, BinaryWriter w)
    {
        string Str(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        // Only the packet size, the database name and one flag byte are read. The sent user name
        // and password are ignored, and MariaDB is logged into with BaseConnectionString's
        // credentials, whereas SQL Server authenticates the login.
        int requested = BitConverter.ToInt32(d, 8);
        string database = Str(68);
        var csb = new MySqlConnectionStringBuilder(BaseConnectionString)
        {
            AllowUserVariables = true,
            ConvertZeroDateTime = true,
            IgnoreCommandTransaction = true,
            GuidFormat = MySqlGuidFormat.None,
            DefaultCommandTimeout = 0,
            Database = database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "" : database,
        };
        try
        {
            db = new MySqlConnection(csb.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            bool unknownDb = e.ErrorCode == MySqlErrorCode.UnknownDatabase;
            Console.WriteLine($"[standin] login to '{database}' failed: {e.Message}");
            Tds.Message(w, 0xAA, unknownDb ? 4060 : 18456, 1, 14, unknownDb
                ? $"Cannot open database \"{database}\" requested by the login. The login failed."
                : $"Login failed: {e.Message}");
            Tds.Done(w, Tds.TokDone, Tds.DoneError, 0, 0);
            return false;
        }
        dbName = database.Length == 0 ? "master" : database;
        packetSize = requested is >= 512 and <= 32767 ? requested : 4096;

        Tds.EnvString(w, 1, dbName, "master");
        Tds.EnvBytes(w, 7, Tds.Collation, Array.Empty<byte>());
        Tds.EnvString(w, 2, "us_english", "");
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); // LOGINACK
        w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        Tds.BVarChar(w, prog);
        w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        Tds.EnvString(w, 4, packetSize.ToString(), "4096");
        if ((d[27] & 0x10) != 0) { w.Write((byte)0xAE); w.Write((byte)0xFF); } // FEATUREEXTACK: terminator only
        Tds.Done(w, Tds.TokDone, 0, 0, 0);
        return true;
    }

    // ------------------------------------------------------------------ requests

    static int SkipAllHeaders(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

    void SqlBatch(byte[] d, BinaryWriter w)
    {
        int h = SkipAllHeaders(d);
        var sql = Encoding.Unicode.GetString(d, h, d.Length - h);
        bool ok = RunText(sql, Array.Empty<MySqlParameter>(), w, false);
        Tds.Done(w, Tds.TokDone, ok ? (ushort)0 : Tds.DoneError, 0, 0);
    }

    sealed record RpcParam(string Name, byte Status, TdsType Type, object? Value, int Ordinal);

    void Rpc(byte[] d, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(d));
        r.BaseStream.Position = SkipAllHeaders(d);
        while (r.BaseStream.Position < d.Length)
        {
            string? name = null;
            int procId = 0;
            var ps = new List<RpcParam>();
            try
            {
                int nameLen = r.ReadUInt16();
                if (nameLen == 0xFFFF) procId = r.ReadUInt16();
                else name = Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
                r.ReadUInt16(); // option flags
                while (r.BaseStream.Position < d.Length)
                {
                    byte b = d[r.BaseStream.Position];
                    if (b is 0xFF or 0xFE) { r.ReadByte(); break; }
                    string pname = Tds.ReadBVarChar(r);
                    byte status = r.ReadByte();
                    var type = TdsType.Read(r);
                    ps.Add(new RpcParam(pname, status, type, type.ReadValue(r), ps.Count));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[standin] cannot decode RPC {name ?? procId.ToString()}: {e.Message}");
                Error(w, 50000, e.Message, true);
                Tds.Done(w, Tds.TokDoneProc, Tds.DoneError, 0, 0);
                return;
            }
            bool last = r.BaseStream.Position >= d.Length, ok;
            if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var sql = ps.Count > 0 ? ps[0].Value as string ?? "" : "";
                var mps = ps.Skip(2).Select(p => new MySqlParameter(p.Name.StartsWith('@') ? p.Name : "@" + p.Name, ToMy(p.Value))).ToArray();
                if (ok = RunText(sql, mps, w, true)) ReturnStatus(w);
            }
            else if (name != null && !System.Text.RegularExpressions.Regex.IsMatch(name, @"^(sys\.)?sp_(prep|execute$|unprepare|cursor|reset)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                ok = CallProc(name, ps, w);
            else
            {
                Console.WriteLine($"[standin] unsupported RPC: {(name ?? $"ProcID {procId}")}");
                Error(w, 2812, $"The SQL Server stand-in does not support the RPC {(name ?? $"ProcID {procId}")}.", true);
                ok = false;
            }
            Tds.Done(w, Tds.TokDoneProc, (ushort)((last ? 0 : Tds.DoneMore) | (ok ? 0 : Tds.DoneError)), 0, 0);
        }
    }

    /// <summary>
    /// The status is always 0, whereas SQL Server returns the procedure's RETURN value.
    /// </summary>
    static void ReturnStatus(BinaryWriter w) { w.Write((byte)0x79); w.Write(0); }

    void TransMgr(byte[] d, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(d));
        r.BaseStream.Position = SkipAllHeaders(d);
        int req = r.ReadUInt16();
        try
        {
            byte iso = 0;
            bool beginAfter = false;
            if (req == 5) iso = r.ReadByte();
            else if (req is 7 or 8)
            {
                // The transaction name is discarded, so a rollback that names a savepoint rolls
                // back the whole transaction, unlike SQL Server.
                Tds.ReadBVarChar(r);
                if (r.BaseStream.Position < d.Length && (r.ReadByte() & 1) != 0) { beginAfter = true; iso = r.ReadByte(); }
            }
            switch (req)
            {
                case 5: Begin(iso, w); break;
                case 7: case 8:
                    Exec(req == 7 ? "COMMIT" : "ROLLBACK");
                    inTx = false;
                    Tds.EnvBytes(w, (byte)(req == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(txId));
                    if (beginAfter) Begin(iso, w);
                    break;
                case 9: Exec("SAVEPOINT `" + Tds.ReadBVarChar(r).Replace("`", "") + "`"); break;
                default:
                    Console.WriteLine($"[standin] unsupported transaction manager request {req}");
                    Error(w, 50000, $"The SQL Server stand-in does not support transaction manager request {req}.", false);
                    Tds.Done(w, Tds.TokDone, Tds.DoneError, 0, 0);
                    return;
            }
            Tds.Done(w, Tds.TokDone, 0, 0, 0);
        }
        catch (MySqlException e)
        {
            Console.WriteLine($"[standin] FAILED: transaction request {req}\n    -> {e.Message}");
            Error(w, e.Number, e.Message, false);
            Tds.Done(w, Tds.TokDone, Tds.DoneError, 0, 0);
        }
    }

    void Begin(byte iso, BinaryWriter w)
    {
        // Any other code, SQL Server's snapshot level included, sets nothing, so the current
        // MariaDB isolation level stays in effect.
        var level = iso switch { 1 => "READ UNCOMMITTED", 2 => "READ COMMITTED", 3 => "REPEATABLE READ", 4 => "SERIALIZABLE", _ => null };
        if (level != null) Exec("SET TRANSACTION ISOLATION LEVEL " + level);
        Exec("START TRANSACTION");
        inTx = true;
        Tds.EnvBytes(w, 8, BitConverter.GetBytes(++txId), Array.Empty<byte>());
    }

    // ------------------------------------------------------------------ running SQL

    void Exec(string sql)
    {
        using var cmd = new MySqlCommand(sql, db);
        cmd.ExecuteNonQuery();
    }

    static object? ToMy(object? v) => v switch
    {
        null => DBNull.Value,
        Guid g => g.ToString(),
        DateTimeOffset o => o.DateTime,
        _ => v,
    };

    static MySqlParameter[] Clone(MySqlParameter[] ps) => ps.Select(p => new MySqlParameter(p.ParameterName, p.Value)).ToArray();

    /// <summary>ERROR token (MariaDB numbers mapped to SQL Server's where the client cares) + DONE(ERROR); the caller ends the reply.</summary>
    static void Error(BinaryWriter w, int number, string message, bool inProc)
    {
        // Any other MariaDB error number reaches the client unchanged, so it will not match SQL
        // Server's number for the same error.
        int n = number switch { 1062 => 2627, 1451 or 1452 => 547, 1146 => 208, 1305 => 2812, _ => number };
        Tds.Message(w, 0xAA, n, 1, 16, message);
        Tds.Done(w, inProc ? Tds.TokDoneInProc : Tds.TokDone, Tds.DoneError | Tds.DoneMore, 0, 0);
    }

    /// <summary>Translates and runs T-SQL text; writes results. On failure writes ERROR + DONE(ERROR) and returns false.</summary>
    bool RunText(string sql, MySqlParameter[] ps, BinaryWriter w, bool inProc)
    {
        Translate.ProcParams = null;
        List<Step> steps;
        try
        {
            Translate.ProcParams = n => ProcParams(n)?.Select(p => p.Name).ToList();
            steps = Translate.Run(sql);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[standin] cannot translate: {sql}\n    -> {e.Message}");
            Error(w, 102, "The SQL Server stand-in could not translate the statement: " + e.Message, inProc);
            return false;
        }
        return RunSteps(steps, ps, w, inProc);
    }

    bool RunSteps(List<Step> steps, MySqlParameter[] ps, BinaryWriter w, bool inProc)
    {
        byte done = inProc ? Tds.TokDoneInProc : Tds.TokDone;
        foreach (var s in steps)
        {
            if (s.Kind == StepKind.Skip) continue;
            if (s.TouchesProcs) ProcCache.Clear();
            try
            {
                if (s.Kind == StepKind.If)
                {
                    using var cmd = new MySqlCommand($"SELECT CASE WHEN {s.Sql} THEN 1 ELSE 0 END", db);
                    cmd.Parameters.AddRange(Clone(ps));
                    bool yes = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    if (!RunSteps(yes ? s.Then : s.Else, ps, w, inProc)) return false;
                    continue;
                }
                if (s.Kind == StepKind.Merge)
                {
                    var all = new List<Result>();
                    foreach (var (insert, select) in s.Rows)
                    {
                        Fetch(insert, ps, all);
                        if (select.Length > 0) Fetch(select, ps, all);
                    }
                    if (all.Count > 0) WriteResult(w, new Result(all[0].Cols, all.SelectMany(a => a.Rows).ToList()), done);
                    else Tds.Done(w, done, Tds.DoneMore | Tds.DoneCount, Tds.CmdInsert, s.Rows.Count);
                    continue;
                }
                long affected = Query(s.Sql, ps, w, done);
                ushort cmdCode = s.Verb switch { "INSERT" or "REPLACE" => Tds.CmdInsert, "UPDATE" => Tds.CmdUpdate, "DELETE" => Tds.CmdDelete, _ => Tds.CmdExec };
                bool counts = s.Verb is "INSERT" or "REPLACE" or "UPDATE" or "DELETE" or "CALL" or "MERGE";
                if (s.Kind == StepKind.InsertOutput)
                {
                    string cols = string.Join(", ", s.OutCols.Select(c => $"`{c}`"));
                    // With one output column, LAST_INSERT_ID is returned under that column's name,
                    // whatever the column is. With more columns, only the row whose first column
                    // equals LAST_INSERT_ID is read back, so a multi-row insert yields one row,
                    // where SQL Server returns one row per inserted row.
                    string q = s.OutCols.Count == 1 ? $"SELECT LAST_INSERT_ID() AS `{s.OutCols[0]}`"
                        : $"SELECT {cols} FROM `{s.Table}` WHERE `{s.OutCols[0]}` = LAST_INSERT_ID()";
                    Query(q, Array.Empty<MySqlParameter>(), w, done);
                }
                else if (s.Kind == StepKind.Output1)
                {
                    // An OUTPUT clause here yields an unnamed int column holding 1 for each
                    // affected row, not the values SQL Server would output.
                    Tds.ColMetadata(w, new[] { ("", TdsType.Int(4)) });
                    for (long k = 0; k < affected; k++) { w.Write((byte)0xD1); TdsType.Int(4).WriteValue(w, 1); }
                    Tds.Done(w, done, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, affected);
                    continue;
                }
                else if (s.Kind == StepKind.Use)
                {
                    string old = dbName;
                    dbName = db!.Database;
                    Tds.EnvString(w, 1, dbName, old);
                }
                if (counts) Tds.Done(w, done, Tds.DoneMore | Tds.DoneCount, cmdCode, Math.Max(affected, 0));
            }
            catch (Exception e) when (e is MySqlException or InvalidCastException or OverflowException or FormatException or NotSupportedException)
            {
                Console.WriteLine($"[standin] FAILED: {s.Sql}\n    -> {e.Message}");
                Error(w, e is MySqlException me ? me.Number : 50000, e.Message, inProc);
                // The remaining steps are skipped after the first failure, whereas SQL Server
                // continues a batch after many statement-level errors.
                return false;
            }
        }
        return true;
    }

    sealed record Result(List<(string Name, TdsType Type)> Cols, List<object?[]> Rows);

    /// <summary>Runs one statement and reads every result set into memory; returns the rows affected.</summary>
    long Fetch(string sql, MySqlParameter[] ps, List<Result> results)
    {
        using var cmd = new MySqlCommand(sql, db);
        cmd.Parameters.AddRange(Clone(ps));
        using var r = cmd.ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            var rows = new List<object?[]>();
            while (r.Read())
            {
                var row = new object?[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            var cols = r.GetColumnSchema().Select((c, i) => (c.ColumnName, ColumnType((MySqlDbColumn)c, rows, i))).ToList();
            results.Add(new Result(cols, rows));
        } while (r.NextResult());
        return r.RecordsAffected;
    }

    static void WriteResult(BinaryWriter w, Result res, byte done)
    {
        Tds.ColMetadata(w, res.Cols);
        foreach (var row in res.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
                res.Cols[i].Type.WriteValue(w, row[i] is ulong u && res.Cols[i].Type.Code == 0x68 ? u != 0 : row[i]);
        }
        Tds.Done(w, done, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, res.Rows.Count);
    }

    /// <summary>Runs one statement, writes every result set (COLMETADATA, ROWs, DONE); returns the rows affected.</summary>
    long Query(string sql, MySqlParameter[] ps, BinaryWriter w, byte done)
    {
        var results = new List<Result>();
        long n = Fetch(sql, ps, results);
        foreach (var res in results) WriteResult(w, res, done);
        return n;
    }

    static TdsType ColumnType(MySqlDbColumn c, List<object?[]> rows, int i)
    {
        // The column type depends on the returned values: integers go out as int when every value
        // fits and as bigint otherwise, so the same query can change type between calls.
        bool FitsInt() => rows.All(r => r[i] == null || (decimal.TryParse(Convert.ToString(r[i], System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v == decimal.Truncate(v) && v >= int.MinValue && v <= int.MaxValue));
        switch (c.ProviderType)
        {
            case MySqlDbType.Bool: return TdsType.Bit();
            case MySqlDbType.Bit: return c.ColumnSize == 1 ? TdsType.Bit() : FitsInt() ? TdsType.Int(4) : TdsType.Int(8);
            case MySqlDbType.Byte: case MySqlDbType.UByte: case MySqlDbType.Int16: case MySqlDbType.UInt16:
            case MySqlDbType.Int24: case MySqlDbType.UInt24: case MySqlDbType.Int32: case MySqlDbType.Year:
                return TdsType.Int(4);
            case MySqlDbType.UInt32: case MySqlDbType.Int64: case MySqlDbType.UInt64:
                return FitsInt() ? TdsType.Int(4) : TdsType.Int(8);
            case MySqlDbType.Decimal: case MySqlDbType.NewDecimal:
            {
                int scale = Math.Min(c.NumericScale ?? 0, 38), prec = Math.Clamp(c.NumericPrecision ?? 38, 1, 38);
                if (scale == 0 && FitsInt()) return TdsType.Int(4);
                if (scale == 0 && rows.All(r => r[i] == null || Math.Abs((decimal)r[i]!) <= long.MaxValue)) return TdsType.Int(8);
                return TdsType.Decimal(Math.Max(prec, scale), scale);
            }
            case MySqlDbType.Float: case MySqlDbType.Double: return TdsType.Float();
            case MySqlDbType.DateTime: case MySqlDbType.Timestamp: return TdsType.DateTime2();
            case MySqlDbType.Date: case MySqlDbType.Newdate: return TdsType.Date();
            case MySqlDbType.Time: return TdsType.Time();
            case MySqlDbType.Guid: return TdsType.Guid();
            case MySqlDbType.Binary: case MySqlDbType.VarBinary: case MySqlDbType.TinyBlob: case MySqlDbType.Blob:
            case MySqlDbType.MediumBlob: case MySqlDbType.LongBlob: case MySqlDbType.Geometry:
                return TdsType.VarBinary(rows.Any(r => r[i] is byte[] { Length: > 8000 }));
            default: return TdsType.NVarChar(rows.Any(r => r[i] != null && TdsType.ToStr(r[i]!).Length > 4000));
        }
    }

    // ------------------------------------------------------------------ stored procedures

    List<(string Name, string Mode)>? ProcParams(string name)
    {
        string key = (db!.Database + "." + name).ToLowerInvariant();
        if (ProcCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromSeconds(10)) return hit.Pars;
        var parts = name.Split('.');
        using var cmd = new MySqlCommand("SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS " +
            "WHERE SPECIFIC_SCHEMA = " + (parts.Length > 1 ? "@s" : "DATABASE()") +
            " AND SPECIFIC_NAME = @n AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", db);
        cmd.Parameters.AddWithValue("@n", parts[^1]);
        if (parts.Length > 1) cmd.Parameters.AddWithValue("@s", parts[0]);
        var list = new List<(string, string)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        ProcCache[key] = (DateTime.UtcNow, list);
        return list;
    }

    /// <summary>RPC call of a stored procedure by name: CALL with arguments matched by name (@X → p_X).</summary>
    bool CallProc(string rawName, List<RpcParam> ps, BinaryWriter w)
    {
        var parts = rawName.Replace("[", "").Replace("]", "").Split('.').Where(p => p.Length > 0).ToList();
        if (parts.Count > 1 && parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(parts.Count - 2);
        string name = string.Join(".", parts);
        try
        {
            var pars = ProcParams(name)!;
            var byName = ps.ToDictionary(p => p.Name.TrimStart('@').ToLowerInvariant(), p => p);
            var args = new List<string>();
            var mps = new List<MySqlParameter>();
            var outs = new List<(RpcParam Client, string Var)>();
            var sets = new List<string>();
            foreach (var (pn, mode) in pars)
            {
                string k = pn.ToLowerInvariant();
                if (!byName.TryGetValue(k, out var cp) && k.StartsWith("p_")) byName.TryGetValue(k[2..], out cp);
                int idx = args.Count;
                if (mode == "IN")
                {
                    // A missing IN argument is passed as NULL, whereas SQL Server uses the
                    // parameter's default or fails if there is none.
                    if (cp == null) { args.Add("NULL"); continue; }
                    mps.Add(new MySqlParameter($"@__a{idx}", ToMy(cp.Value)));
                    args.Add($"@__a{idx}");
                }
                else
                {
                    string v = $"@__o{idx}";
                    if (cp != null && mode == "INOUT") { mps.Add(new MySqlParameter($"@__a{idx}", ToMy(cp.Value))); sets.Add($"SET {v} = @__a{idx}"); }
                    else sets.Add($"SET {v} = NULL");
                    args.Add(v);
                    if (cp != null && (cp.Status & 1) != 0) outs.Add((cp, v));
                }
            }
            var mpsArr = mps.ToArray();
            foreach (var set in sets) { using var c = new MySqlCommand(set, db); c.Parameters.AddRange(Clone(mpsArr)); c.ExecuteNonQuery(); }
            string call = $"CALL `{string.Join("`.`", parts)}`({string.Join(", ", args)})";
            long affected = Query(call, mpsArr, w, Tds.TokDoneInProc);
            if (affected >= 0) Tds.Done(w, Tds.TokDoneInProc, Tds.DoneMore | Tds.DoneCount, Tds.CmdExec, affected);
            object?[] outVals = new object?[outs.Count];
            if (outs.Count > 0)
            {
                using var c = new MySqlCommand("SELECT " + string.Join(", ", outs.Select(o => o.Var)), db);
                using var r = c.ExecuteReader();
                r.Read();
                for (int i = 0; i < outs.Count; i++) outVals[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            }
            ReturnStatus(w);
            // client output parameters the procedure does not have come back NULL
            var sent = outs.Select(o => o.Client).ToHashSet();
            // SQL Server instead rejects a call that names a parameter the procedure lacks.
            var all = outs.Select((o, i) => (o.Client, outVals[i])).Concat(ps.Where(p => (p.Status & 1) != 0 && !sent.Contains(p)).Select(p => (p, (object?)null)));
            foreach (var (p, v) in all.OrderBy(x => x.Item1.Ordinal))
            {
                w.Write((byte)0xAC);
                w.Write((ushort)p.Ordinal);
                Tds.BVarChar(w, p.Name);
                w.Write((byte)1);
                w.Write(0u);
                w.Write((ushort)0x0001);
                p.Type.Write(w);
                p.Type.WriteValue(w, v);
            }
            return true;
        }
        catch (Exception e) when (e is MySqlException or InvalidCastException or OverflowException or FormatException or NotSupportedException)
        {
            Console.WriteLine($"[standin] FAILED: CALL {name}\n    -> {e.Message}");
            Error(w, e is MySqlException me ? me.Number : 50000, e.Message, true);
            return false;
        }
    }
}
