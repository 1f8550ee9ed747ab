/*
 * Turns a T-SQL batch into a list of Step objects for MariaDB. Run matches the app-lock procedures
 * by pattern. Otherwise it tokenizes the text, and Split cuts the tokens at top-level semicolons
 * and at IF ... BEGIN ... END blocks. Statement classifies each piece: dropped SET options,
 * transactions and savepoints, EXEC as CALL, OUTPUT clauses and MERGE. Gen then rewrites
 * functions, TOP/OFFSET paging, CAST types and system variables token by token. ProcParams is per
 * thread and must be set before a batch with named EXEC arguments is translated, or those
 * arguments keep their written order.
 */
using System.Text;
using System.Text.RegularExpressions;

enum StepKind { Sql, InsertOutput, Output1, If, Use, Skip, Merge }

/// <summary>One statement to run on MariaDB, plus what to do around it.</summary>
sealed class Step
{
    public StepKind Kind;
    public string Sql = "";
    public string Verb = "";                 // first keyword, upper case
    public List<string> OutCols = new();     // InsertOutput: the OUTPUT INSERTED columns
    public string Table = "";                // InsertOutput: target table
    public List<Step> Then = new(), Else = new();
    public List<(string Insert, string Select)> Rows = new();   // Merge: one INSERT + one SELECT of the OUTPUT values per source row
    public bool TouchesProcs;                // CREATE/DROP PROCEDURE: forget cached parameter lists
}

/// <summary>
/// Translates the T-SQL that SqlClient / EF Core send into MariaDB SQL, token by token, only as far
/// as needed. Text that already is MariaDB SQL passes through unchanged.
/// </summary>
static class Translate
{
    enum K { Ws, Comment, Word, Bracket, Backtick, DQ, Str, NStr, Num, Var, P }

    sealed record Tok(K K, string T, int Pos, int End)
    {
        public string Out => K switch
        {
            K.Bracket => "`" + T.Replace("`", "``") + "`",
            K.NStr => "'" + T.Replace("\\", "\\\\") + "'",   // T-SQL has no backslash escapes
            _ => T,
        };
        public bool Is(string w) => K == K.Word && T.Equals(w, StringComparison.OrdinalIgnoreCase);
        public bool IsP(string p) => K == K.P && T == p;
        public bool Sig => K is not (K.Ws or K.Comment);
        public string Name => K switch { K.Bracket => T, K.Backtick => T.Trim('`'), _ => T };
    }

    /// <summary>Procedure parameter lookup (name → MariaDB parameter names in order), for EXEC with named arguments.</summary>
    [ThreadStatic] public static Func<string, List<string>?>? ProcParams;

    public static List<Step> Run(string sql)
    {
        // EF Core migration lock batches (DECLARE @result int; EXEC @result = sp_getapplock ...; SELECT @result)
        var m = Regex.Match(sql, @"sp_getapplock\s+@Resource\s*=\s*N?'([^']*)'", RegexOptions.IgnoreCase);
        // Only @Resource is read. Lock mode, owner and timeout arguments are ignored, and
        // MariaDB's GET_LOCK waits up to 3600 seconds, so waiting and result values do not follow
        // SQL Server's sp_getapplock.
        if (m.Success)
            return new() { new Step { Sql = $"SELECT GET_LOCK('{m.Groups[1].Value}', 3600) - 1 AS `Result`", Verb = "SELECT" } };
        m = Regex.Match(sql, @"sp_releaseapplock\s+@Resource\s*=\s*N?'([^']*)'", RegexOptions.IgnoreCase);
        if (m.Success)
            return new() { new Step { Sql = $"SELECT COALESCE(RELEASE_LOCK('{m.Groups[1].Value}'), 1) - 1 AS `Result`", Verb = "SELECT" } };
        var toks = Tokenize(sql);
        return Split(toks, 0, toks.Count, sql);
    }

    // ------------------------------------------------------------------ tokenizer

    static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            int st = i;
            char c = s[i];
            K k;
            string? text = null;
            if (char.IsWhiteSpace(c)) { while (i < n && char.IsWhiteSpace(s[i])) i++; k = K.Ws; }
            else if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; k = K.Comment; }
            else if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; k = K.Comment; }
            else if (c == '[')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') { sb.Append(']'); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                k = K.Bracket; text = sb.ToString();
            }
            else if (c == '`') { i++; while (i < n) { if (s[i] == '`') { if (i + 1 < n && s[i + 1] == '`') { i += 2; continue; } i++; break; } i++; } k = K.Backtick; }
            else if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')
            {
                i += 2; int a = i;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { i += 2; continue; } break; } i++; }
                text = s[a..Math.Min(i, n)]; i = Math.Min(i + 1, n); k = K.NStr;
            }
            else if (c == '\'' || c == '"')
            {
                i++;
                while (i < n) { if (s[i] == '\\') { i += 2; continue; } if (s[i] == c) { if (i + 1 < n && s[i + 1] == c) { i += 2; continue; } i++; break; } i++; }
                i = Math.Min(i, n); k = c == '"' ? K.DQ : K.Str;
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; }
                else
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] is '+' or '-')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                }
                k = K.Num;
            }
            else if (c == '@') { i++; if (i < n && s[i] == '@') i++; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#')) i++; k = K.Var; }
            else if (char.IsLetter(c) || c is '_' or '#' or '$') { while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#')) i++; k = K.Word; }
            else
            {
                i++;
                if (i < n && (s.Substring(st, 2) is "<>" or "!=" or ">=" or "<=" or ":=" or "||" or "&&")) i++;
                k = K.P;
            }
            list.Add(new Tok(k, text ?? s[st..i], st, i));
        }
        return list;
    }

    // ------------------------------------------------------------------ statements

    static readonly HashSet<string> DroppedSets = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOCOUNT", "IMPLICIT_TRANSACTIONS", "XACT_ABORT", "ANSI_NULLS", "ANSI_PADDING", "ANSI_WARNINGS", "QUOTED_IDENTIFIER",
        "ARITHABORT", "CONCAT_NULL_YIELDS_NULL", "NUMERIC_ROUNDABORT", "LOCK_TIMEOUT", "DEADLOCK_PRIORITY", "DATEFORMAT",
        "LANGUAGE", "TEXTSIZE", "DATEFIRST", "ANSI_NULL_DFLT_ON", "CURSOR_CLOSE_ON_COMMIT", "STATISTICS", "ROWCOUNT",
    };

    static int Sig(List<Tok> t, int i, int end) { while (i < end && !t[i].Sig) i++; return i; }

    static List<Step> Split(List<Tok> t, int from, int to, string sql)
    {
        var steps = new List<Step>();
        int i = from;
        while (true)
        {
            while (i < to && (!t[i].Sig || t[i].IsP(";"))) i++;
            if (i >= to) break;
            if (IsRoutineDefinition(t, i, to))
            {   // MariaDB compound statement: passes through unchanged, up to the end of the batch
                var raw = sql[t[i].Pos..t[to - 1].End];
                steps.Add(new Step { Sql = raw, Verb = t[i].T.ToUpperInvariant(), TouchesProcs = true });
                break;
            }
            if (t[i].Is("IF") && !t[Sig(t, i + 1, to)].IsP("("))
            {
                var step = ParseIf(t, ref i, to, sql);
                if (step != null) { steps.Add(step); continue; }
            }
            int depth = 0, j = i;
            for (; j < to; j++)
            {
                if (t[j].IsP("(")) depth++;
                else if (t[j].IsP(")")) depth--;
                else if (depth == 0 && t[j].IsP(";")) break;
            }
            steps.Add(Statement(t.GetRange(i, j - i)));
            i = j;
        }
        return steps;
    }

    static bool IsRoutineDefinition(List<Tok> t, int i, int to)
    {
        var w = new List<string>();
        for (int j = i; j < to && w.Count < 8; j++) if (t[j].Sig) w.Add(t[j].T.ToUpperInvariant());
        if (w.Count >= 2 && w[0] == "BEGIN" && w[1] == "NOT") return true;
        if (w.Count == 0 || w[0] != "CREATE") return false;
        return w.Skip(1).TakeWhile(x => x is not ("TABLE" or "VIEW" or "INDEX" or "DATABASE" or "SCHEMA" or "USER"))
            .Any(x => x is "PROCEDURE" or "FUNCTION" or "TRIGGER" or "EVENT");
    }

    /// <summary>IF cond BEGIN ... END [ELSE BEGIN ... END]</summary>
    static Step? ParseIf(List<Tok> t, ref int i, int to, string sql)
    {
        int b = i + 1, depth = 0;
        for (; b < to; b++)
        {
            if (t[b].IsP("(")) depth++; else if (t[b].IsP(")")) depth--;
            else if (depth == 0 && t[b].Is("BEGIN")) break;
        }
        if (b >= to) return null;
        var cond = Gen(t, i + 1, b);
        int e = MatchEnd(t, b, to);
        if (e < 0) return null;
        var step = new Step { Kind = StepKind.If, Sql = cond, Verb = "IF", Then = Split(t, b + 1, e, sql) };
        i = e + 1;
        int k = Sig(t, i, to);
        if (k < to && t[k].IsP(";")) { i = k + 1; k = Sig(t, i, to); }
        if (k < to && t[k].Is("ELSE"))
        {
            int b2 = Sig(t, k + 1, to);
            if (b2 < to && t[b2].Is("BEGIN"))
            {
                int e2 = MatchEnd(t, b2, to);
                if (e2 > 0) { step.Else = Split(t, b2 + 1, e2, sql); i = e2 + 1; }
            }
        }
        return step;
    }

    static int MatchEnd(List<Tok> t, int begin, int to)
    {
        int level = 0;
        for (int j = begin; j < to; j++)
        {
            if (t[j].Is("BEGIN") || t[j].Is("CASE")) level++;
            else if (t[j].Is("END") && --level == 0) return j;
        }
        return -1;
    }

    static Step Statement(List<Tok> t)
    {
        var sig = t.Where(x => x.Sig).ToList();
        string verb = sig[0].T.ToUpperInvariant();
        var step = new Step { Verb = verb, TouchesProcs = sig.Any(x => x.Is("PROCEDURE")) };
        string w1 = sig.Count > 1 ? sig[1].T : "";

        // The SET options in DroppedSets and SET TRANSACTION ... SNAPSHOT become Skip steps with
        // no effect, unlike SQL Server. For example, SET ROWCOUNT here does not limit rows.
        if (verb == "SET" && (DroppedSets.Contains(w1) || (w1.Equals("TRANSACTION", StringComparison.OrdinalIgnoreCase) && sig.Any(x => x.Is("SNAPSHOT")))))
            return new Step { Kind = StepKind.Skip };
        // ALTER DATABASE is only written to the console and never run, whereas SQL Server applies
        // it.
        if (verb == "ALTER" && w1.Equals("DATABASE", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[standin] ignored: " + string.Concat(t.Select(x => x.T)));
            return new Step { Kind = StepKind.Skip };
        }
        if (verb is "SAVE" or "ROLLBACK" or "BEGIN" or "COMMIT" && (w1.Equals("TRAN", StringComparison.OrdinalIgnoreCase) || w1.Equals("TRANSACTION", StringComparison.OrdinalIgnoreCase)))
        {   // EF Core savepoints inside its transactions: SAVE TRANSACTION [x] / ROLLBACK TRANSACTION [x]
            string? sp = sig.Count > 2 && !sig[2].IsP(";") ? "`" + sig[2].Name + "`" : null;
            step.Sql = verb switch
            {
                "SAVE" => "SAVEPOINT " + sp,
                "ROLLBACK" => sp != null ? "ROLLBACK TO SAVEPOINT " + sp : "ROLLBACK",
                "BEGIN" => "START TRANSACTION",
                _ => "COMMIT",
            };
            return step;
        }
        if (verb is "EXEC" or "EXECUTE") { step.Sql = ExecToCall(t); step.Verb = "CALL"; return step; }
        if (verb == "USE") step.Kind = StepKind.Use;
        if (verb == "MERGE") return Merge(t) ?? new Step { Sql = Gen(t, 0, t.Count), Verb = verb };

        if (verb is "INSERT" or "UPDATE" or "DELETE")
        {
            int o = -1, depth = 0;
            for (int j = 0; j < t.Count; j++)
            {
                if (t[j].IsP("(")) depth++; else if (t[j].IsP(")")) depth--;
                else if (depth == 0 && t[j].Is("OUTPUT")) { o = j; break; }
            }
            if (o >= 0)
            {
                var stops = verb == "INSERT" ? new[] { "VALUES", "SELECT", "DEFAULT" } : new[] { "WHERE", "FROM", "OPTION" };
                int e = o + 1;
                depth = 0;
                for (; e < t.Count; e++)
                {
                    if (t[e].IsP("(")) depth++; else if (t[e].IsP(")")) depth--;
                    else if (depth == 0 && stops.Any(s => t[e].Is(s))) break;
                }
                var clause = t.GetRange(o + 1, e - o - 1).Where(x => x.Sig).ToList();
                if (verb == "INSERT")
                {
                    step.Kind = StepKind.InsertOutput;
                    // INSERTED.[Id], INSERTED.[X] AS [Y]: the name is the last identifier of each item
                    string? last = null;
                    foreach (var x in clause.Append(new Tok(K.P, ",", 0, 0)))
                    {
                        if (x.IsP(",")) { if (last != null) step.OutCols.Add(last); last = null; }
                        else if (x.K is K.Word or K.Bracket or K.Backtick && !x.Is("AS") && !x.Is("INSERTED")) last = x.Name;
                    }
                    int into = sig.FindIndex(x => x.Is("INTO"));
                    var tbl = sig[into >= 0 ? into + 1 : 1];
                    int ti = sig.IndexOf(tbl);
                    if (ti + 2 < sig.Count && sig[ti + 1].IsP(".")) tbl = sig[ti + 2];
                    step.Table = tbl.Name;
                }
                else step.Kind = StepKind.Output1;
                t = t.Take(o).Concat(t.Skip(e)).ToList();
            }
        }
        t = Concat(t);
        step.Sql = Gen(t, 0, t.Count);
        return step;
    }

    /// <summary>
    /// String concatenation with +: a chain a + b + c becomes CONCAT(a, b, c) when one operand is a string literal
    /// or the chain is the argument of COUNT(DISTINCT ...). Other + stay arithmetic (types are not known here).
    /// </summary>
    static List<Tok> Concat(List<Tok> t)
    {
        int TermEnd(int k) // index after the term starting at the significant token k, or -1
        {
            if (k >= t.Count) return -1;
            var x = t[k];
            int n = Sig(t, k + 1, t.Count);
            if (x.IsP("(")) return MatchParen(t, k, t.Count) + 1;
            if (x.K is K.Var or K.Str or K.NStr or K.Num) return k + 1;
            if (x.K is not (K.Word or K.Bracket or K.Backtick)) return -1;
            if (x.K == K.Word && n < t.Count && t[n].IsP("(")) return MatchParen(t, n, t.Count) + 1;
            int e = k + 1;
            while (n + 1 < t.Count && t[n].IsP(".") && t[n + 1].K is K.Word or K.Bracket or K.Backtick) { e = n + 2; n = Sig(t, e, t.Count); }
            return e;
        }
        var res = new List<Tok>(t);
        for (int i = 0; i < res.Count; i++)
        {
            t = res;
            int prev = i - 1;
            while (prev >= 0 && !t[prev].Sig) prev--;
            if (!t[i].Sig || (prev >= 0 && (t[prev].IsP("+") || t[prev].IsP(".")))) continue;
            var ops = new List<(int S, int E)>();
            for (int k = i, e; (e = TermEnd(k)) > 0; )
            {
                ops.Add((k, e));
                int plus = Sig(t, e, t.Count);
                if (plus >= t.Count || !t[plus].IsP("+")) break;
                k = Sig(t, plus + 1, t.Count);
            }
            if (ops.Count < 2) continue;
            bool literal = ops.Any(o => o.E == o.S + 1 && t[o.S].K is K.Str or K.NStr);
            if (!literal && !(prev >= 0 && t[prev].Is("DISTINCT"))) continue;
            var rep = new List<Tok> { new(K.Word, "CONCAT", 0, 0), new(K.P, "(", 0, 0) };
            foreach (var (a, b) in ops)
            {
                if (rep.Count > 2) rep.Add(new(K.P, ",", 0, 0));
                rep.AddRange(t.GetRange(a, b - a));
            }
            rep.Add(new(K.P, ")", 0, 0));
            res = t.Take(i).Concat(rep).Concat(t.Skip(ops[^1].E)).ToList();
            i += 1;
        }
        return res;
    }

    /// <summary>
    /// EF Core's multi-row insert: MERGE [T] USING (VALUES (..., 0), (..., 1)) AS i ([a], ..., _Position) ON 1=0
    /// WHEN NOT MATCHED THEN INSERT ([a], ...) VALUES (i.[a], ...) OUTPUT INSERTED.[Id], i._Position;
    /// becomes one INSERT per row, each followed by a SELECT of the OUTPUT values.
    /// </summary>
    static Step? Merge(List<Tok> t)
    {
        var g = t.Where(x => x.Sig).ToList();
        List<List<Tok>> Items(int open) // comma-separated items inside the parenthesis at g[open]
        {
            var res = new List<List<Tok>> { new() };
            int c = MatchParen(g, open, g.Count), d = 0;
            for (int k = open + 1; k < c; k++)
            {
                if (g[k].IsP("(")) d++; else if (g[k].IsP(")")) d--;
                if (d == 0 && g[k].IsP(",")) res.Add(new()); else res[^1].Add(g[k]);
            }
            return res;
        }
        int into = g[1].Is("INTO") ? 2 : 1;
        string table = g[into].Out;
        int vals = g.FindIndex(x => x.Is("VALUES")), usingParen = g.FindIndex(x => x.Is("USING")) + 1;
        int ins = g.FindIndex(x => x.Is("INSERT")), outp = g.FindIndex(x => x.Is("OUTPUT"));
        // Only the INSERT branch is used: the ON condition and any other WHEN clause are not
        // evaluated, so every source row is inserted, unlike SQL Server's MERGE. A MERGE without
        // VALUES, INSERT or USING returns null here and goes to Gen as written.
        if (vals < 0 || ins < 0 || usingParen <= 0) return null;
        int srcEnd = MatchParen(g, usingParen, g.Count), asAt = srcEnd + 1;
        if (g[asAt].Is("AS")) asAt++;
        var srcCols = Items(asAt + 1).Select(i => i[^1].Name).ToList();
        var rows = new List<List<string>>();
        for (int k = vals + 1; k < srcEnd; k++)
            if (g[k].IsP("(")) { var it = Items(k); rows.Add(it.Select(i => Gen(i, 0, i.Count)).ToList()); k = MatchParen(g, k, g.Count); }
        var insCols = Items(ins + 1).Select(i => i[^1].Name).ToList();
        int insVals = g.FindIndex(ins, x => x.Is("VALUES"));
        var insSrc = Items(insVals + 1).Select(i => srcCols.IndexOf(i[^1].Name)).ToList();
        var outItems = new List<List<Tok>>();
        if (outp >= 0)
        {
            var cur = new List<Tok>();
            for (int k = outp + 1; k < g.Count && !g[k].IsP(";"); k++) { if (g[k].IsP(",")) { outItems.Add(cur); cur = new(); } else cur.Add(g[k]); }
            outItems.Add(cur);
        }
        var step = new Step { Kind = StepKind.Merge, Verb = "INSERT" };
        string? key = outItems.FirstOrDefault(o => o[0].Is("INSERTED"))?[^1].Name;
        foreach (var row in rows)
        {
            string insert = $"INSERT INTO {table} ({string.Join(", ", insCols.Select(c => $"`{c}`"))}) VALUES ({string.Join(", ", insSrc.Select(i => row[i]))})";
            var sel = outItems.Select(o => o[0].Is("INSERTED") ? $"`{o[^1].Name}`" : $"{row[srcCols.IndexOf(o[^1].Name)]} AS `{o[^1].Name}`");
            step.Rows.Add((insert, key == null ? "" : $"SELECT {string.Join(", ", sel)} FROM {table} WHERE `{key}` = LAST_INSERT_ID()"));
        }
        return step;
    }

    /// <summary>EXEC name @a, @b  → CALL name(@a, @b); named arguments (@Name = @p0) are put in the procedure's order.</summary>
    static string ExecToCall(List<Tok> t)
    {
        var sig = t.Where(x => x.Sig).ToList();
        int i = 1;
        var name = new StringBuilder();
        while (i < sig.Count && (sig[i].K is K.Word or K.Bracket or K.Backtick || sig[i].IsP(".")))
        {
            if (!(sig[i].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < sig.Count && sig[i + 1].IsP(".")))
                name.Append(sig[i].IsP(".") ? "." : sig[i].Out);
            else i++;
            i++;
        }
        var callName = name.ToString().TrimStart('.');
        var args = new List<(string? Name, string Value)>();
        var cur = new List<Tok>();
        int depth = 0;
        void Flush()
        {
            var s = cur.Where(x => x.Sig && !x.Is("OUTPUT") && !x.Is("OUT")).ToList();
            cur.Clear();
            if (s.Count == 0) return;
            if (s.Count > 2 && s[0].K == K.Var && s[1].IsP("="))
                args.Add((s[0].T.TrimStart('@'), Gen(s, 2, s.Count)));
            else args.Add((null, Gen(s, 0, s.Count)));
        }
        for (int j = t.IndexOf(sig[Math.Min(i, sig.Count - 1)]); i < sig.Count && j < t.Count; j++)
        {
            if (t[j].IsP("(")) depth++; else if (t[j].IsP(")")) depth--;
            if (depth == 0 && t[j].IsP(",")) Flush(); else cur.Add(t[j]);
        }
        Flush();
        if (args.Any(a => a.Name != null) && ProcParams?.Invoke(callName.Replace("`", "")) is { } pars)
        {
            var ordered = pars.Select(p =>
            {
                var a = args.FirstOrDefault(a => a.Name != null && (a.Name.Equals(p, StringComparison.OrdinalIgnoreCase)
                    || ("p_" + a.Name).Equals(p, StringComparison.OrdinalIgnoreCase)));
                // A procedure parameter with no matching named argument is passed as NULL. SQL
                // Server would use the parameter's declared default or report the missing
                // argument.
                return a.Name == null ? "NULL" : a.Value;
            });
            return $"CALL {callName}({string.Join(", ", ordered)})";
        }
        return $"CALL {callName}({string.Join(", ", args.Select(a => a.Value))})";
    }

    // ------------------------------------------------------------------ expressions

    static readonly Dictionary<string, string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LEN"] = "CHAR_LENGTH", ["DATALENGTH"] = "LENGTH", ["GETDATE"] = "NOW", ["SYSDATETIME"] = "NOW",
        ["GETUTCDATE"] = "UTC_TIMESTAMP", ["SYSUTCDATETIME"] = "UTC_TIMESTAMP", ["SCOPE_IDENTITY"] = "LAST_INSERT_ID",
        ["COUNT_BIG"] = "COUNT", ["CHARINDEX"] = "LOCATE", ["NEWID"] = "UUID", ["DB_NAME"] = "DATABASE",
    };

    static readonly Dictionary<string, string> SysVars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["@@ROWCOUNT"] = "ROW_COUNT()", ["@@IDENTITY"] = "LAST_INSERT_ID()", ["@@TRANCOUNT"] = "0", ["@@SPID"] = "CONNECTION_ID()",
    };

    static int MatchParen(List<Tok> t, int open, int to)
    {
        int depth = 0;
        for (int j = open; j < to; j++)
        {
            if (t[j].IsP("(")) depth++;
            else if (t[j].IsP(")") && --depth == 0) return j;
        }
        return to;
    }

    /// <summary>Translates tokens [from, to) to MariaDB text.</summary>
    static string Gen(List<Tok> t, int from, int to)
    {
        var sb = new StringBuilder();
        var limits = new Stack<(int Depth, string Limit)>();
        int depth = 0;
        for (int i = from; i < to; i++)
        {
            var x = t[i];
            int n1 = Sig(t, i + 1, to);
            Tok? next = n1 < to ? t[n1] : null;

            if (x.IsP("(")) { depth++; sb.Append('('); continue; }
            if (x.IsP(")"))
            {
                while (limits.Count > 0 && limits.Peek().Depth == depth) sb.Append(" LIMIT ").Append(limits.Pop().Limit);
                depth--; sb.Append(')'); continue;
            }
            // schema prefix dbo. is dropped
            if ((x.K is K.Bracket or K.Word) && x.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && next != null && next.IsP(".")
                && !(i > from && t[i - 1].IsP(".")))
            { i = n1; continue; }
            if (x.K == K.Var && SysVars.TryGetValue(x.T, out var sv)) { sb.Append(sv); continue; }
            if (x.K != K.Word) { sb.Append(x.Out); continue; }

            // SELECT [DISTINCT] TOP(n) / TOP n → LIMIT n at the end of that SELECT
            if (x.Is("SELECT"))
            {
                sb.Append(x.T);
                int k = n1;
                if (k < to && t[k].Is("DISTINCT")) { sb.Append(' ').Append(t[k].T); k = Sig(t, k + 1, to); }
                if (k < to && t[k].Is("TOP"))
                {
                    int a = Sig(t, k + 1, to);
                    string lim;
                    if (t[a].IsP("(")) { int c = MatchParen(t, a, to); lim = Gen(t, a + 1, c).Trim(); a = c; }
                    else lim = t[a].Out;
                    limits.Push((depth, lim));
                    i = a;
                }
                else if (k != n1) i = k - 1;
                continue;
            }
            // ORDER BY (SELECT 1) → nothing
            if (x.Is("ORDER") && next != null && next.Is("BY"))
            {
                var s = new List<int>();
                for (int k = n1 + 1; k < to && s.Count < 4; k++) if (t[k].Sig) s.Add(k);
                if (s.Count == 4 && t[s[0]].IsP("(") && t[s[1]].Is("SELECT") && t[s[2]].K is K.Num or K.Word && t[s[3]].IsP(")"))
                { i = s[3]; continue; }
            }
            // OFFSET a ROWS [FETCH NEXT b ROWS ONLY] → LIMIT b OFFSET a
            if (x.Is("OFFSET"))
            {
                int r = n1;
                while (r < to && !(t[r].Is("ROWS") || t[r].Is("ROW")) && !t[r].IsP(";")) r++;
                if (r < to && (t[r].Is("ROWS") || t[r].Is("ROW")))
                {
                    string off = Gen(t, n1, r).Trim(), lim = "18446744073709551615";
                    int f = Sig(t, r + 1, to);
                    i = r;
                    if (f < to && t[f].Is("FETCH"))
                    {
                        int a = Sig(t, Sig(t, f + 1, to) + 1, to), r2 = a;
                        while (r2 < to && !(t[r2].Is("ROWS") || t[r2].Is("ROW"))) r2++;
                        lim = Gen(t, a, r2).Trim();
                        i = Sig(t, r2 + 1, to); // ONLY
                    }
                    sb.Append("LIMIT ").Append(lim).Append(" OFFSET ").Append(off);
                    continue;
                }
            }
            if (x.Is("CASE"))
            {   // CASE ... THEN CAST(1 AS bit) ... END: wrap, so the whole CASE comes back as a bit column
                int e = MatchEnd(t, i, to);
                if (e > 0)
                {
                    int th = -1;
                    for (int k = i + 1; k < e; k++) if (t[k].Is("THEN")) { th = k; break; }
                    int c0 = th < 0 ? e : Sig(t, th + 1, e);
                    if (c0 < e && t[c0].Is("CAST") && IsBitCast(t, c0, e))
                    {
                        sb.Append("standin.tobit(CASE").Append(Gen(t, i + 1, e)).Append("END)");
                        i = e;
                        continue;
                    }
                }
            }
            if (next != null && next.IsP("("))
            {
                int c = MatchParen(t, n1, to);
                if (x.Is("CAST"))
                {
                    int asAt = -1, d = 0;
                    for (int k = n1; k < c; k++)
                    {
                        if (t[k].IsP("(")) d++; else if (t[k].IsP(")")) d--;
                        else if (d == 1 && t[k].Is("AS")) asAt = k;
                    }
                    if (asAt > 0)
                    {
                        string expr = Gen(t, n1 + 1, asAt), type = Gen(t, asAt + 1, c).Trim();
                        string tn = Regex.Replace(type, @"\s", "").ToLowerInvariant();
                        string? mt = tn switch
                        {
                            "bit" => null,
                            "int" or "bigint" or "smallint" or "tinyint" => "SIGNED",
                            "float" => "DOUBLE", "real" => "FLOAT",
                            "datetime" or "datetime2" or "smalldatetime" => "DATETIME(6)",
                            "uniqueidentifier" => "CHAR(36)",
                            _ when tn.StartsWith("datetime2(") => "DATETIME" + tn[9..],
                            _ when tn.Contains("(max)") => tn.Contains("binary") ? "BINARY" : "CHAR",
                            _ when tn.StartsWith("nvarchar") || tn.StartsWith("varchar") || tn.StartsWith("nchar") => "CHAR" + tn[tn.IndexOf('(')..],
                            _ when tn.StartsWith("varbinary") => "BINARY" + tn[tn.IndexOf('(')..],
                            _ => type,
                        };
                        sb.Append(mt == null ? $"standin.tobit({expr})" : $"CAST({expr} AS {mt})");
                        i = c;
                        continue;
                    }
                }
                if (x.Is("OBJECT_ID"))
                {
                    int s = Sig(t, n1 + 1, c);
                    var name = t[s].K is K.Str ? t[s].T[1..^1] : t[s].T;
                    name = name.Replace("[", "").Replace("]", "").Replace("`", "").Split('.')[^1].Replace("'", "''");
                    // The result is 1 when a table or routine of that name exists in the current
                    // database and NULL otherwise, not the object's id as in SQL Server. The
                    // schema part and any object-type argument are ignored.
                    sb.Append($"(SELECT 1 FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = LOWER('{name}') " +
                              $"UNION ALL SELECT 1 FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = '{name}' LIMIT 1)");
                    i = c;
                    continue;
                }
                if (x.Is("SERVERPROPERTY"))
                {
                    bool edition = t.Skip(n1).Take(c - n1).Any(y => y.T.Contains("EngineEdition", StringComparison.OrdinalIgnoreCase));
                    // Only EngineEdition gives a value, and it is a fixed one. Every other
                    // property gives NULL, whereas SQL Server returns real values for them.
                    sb.Append(edition ? "3" : "NULL");
                    i = c;
                    continue;
                }
                if ((x.Is("DATEDIFF") || x.Is("DATEADD")) && Args(t, n1, c) is { Count: 3 } a3)
                {
                    // An unrecognised datepart falls back to DAY, whereas SQL Server rejects it.
                    var part = Gen(t, a3[0].S, a3[0].E).Trim().ToLowerInvariant() switch
                    {
                        "yy" or "yyyy" or "year" => "YEAR", "qq" or "q" or "quarter" => "QUARTER", "mm" or "m" or "month" => "MONTH",
                        "wk" or "ww" or "week" => "WEEK", "hh" or "hour" => "HOUR", "mi" or "n" or "minute" => "MINUTE",
                        "ss" or "s" or "second" => "SECOND", "ms" or "millisecond" => "MICROSECOND", _ => "DAY",
                    };
                    string A(int k) => Gen(t, a3[k].S, a3[k].E).Trim();
                    sb.Append(x.Is("DATEDIFF") ? $"TIMESTAMPDIFF({part}, {A(1)}, {A(2)})"
                        : part == "MICROSECOND" ? $"DATE_ADD({A(2)}, INTERVAL ({A(1)}) * 1000 MICROSECOND)" : $"DATE_ADD({A(2)}, INTERVAL ({A(1)}) {part})");
                    i = c;
                    continue;
                }
                if (x.Is("ISNULL"))
                {
                    sb.Append(Args(t, n1, c).Count == 2 ? "IFNULL" : x.T);
                    continue;
                }
                if (Functions.TryGetValue(x.T, out var f)) { sb.Append(f); continue; }
            }
            sb.Append(x.T);
        }
        while (limits.Count > 0) sb.Append(" LIMIT ").Append(limits.Pop().Limit);
        return sb.ToString();
    }

    /// <summary>Argument ranges of the call whose parenthesis opens at t[open] and closes at t[close].</summary>
    static List<(int S, int E)> Args(List<Tok> t, int open, int close)
    {
        var res = new List<(int, int)>();
        int d = 0, st = open + 1;
        for (int k = open + 1; k < close; k++)
        {
            if (t[k].IsP("(")) d++; else if (t[k].IsP(")")) d--;
            else if (d == 0 && t[k].IsP(",")) { res.Add((st, k)); st = k + 1; }
        }
        res.Add((st, close));
        return res;
    }

    static bool IsBitCast(List<Tok> t, int cast, int to)
    {
        int o = Sig(t, cast + 1, to);
        if (o >= to || !t[o].IsP("(")) return false;
        int c = MatchParen(t, o, to);
        var inner = t.Skip(o + 1).Take(c - o - 1).Where(x => x.Sig).ToList();
        return inner.Count >= 2 && inner[^1].Is("bit") && inner[^2].Is("AS");
    }
}
