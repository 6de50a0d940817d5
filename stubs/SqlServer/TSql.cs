// SQL Server stand-in, part 2: turns the T-SQL that the project and EF6 send, and the schema script, into SQLite SQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    static class TSql
    {
        public const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex Tok = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@@?[\w#$]+|[\p{L}_#][\w$#]*|\d+(?:\.\d+)?(?:[eE][-+]?\d+)?|<=|>=|<>|!=|\|\||.", RegexOptions.Singleline);
        static readonly Regex DateRx = new Regex(@"^(\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{4})([ T]\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?( ?[AP]M)?)?$");
        /// <summary>
        /// LEN becomes SQLite's length, which counts trailing spaces, while SQL Server's LEN drops
        /// them; SYSDATETIME becomes getdate, which gives milliseconds, not datetime2's
        /// 100-nanosecond precision.
        /// </summary>
        static readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["SCOPE_IDENTITY"] = "last_insert_rowid", ["ISNULL"] = "ifnull", ["LEN"] = "length", ["FORMAT"] = "tsql_format", ["SYSDATETIME"] = "getdate" };
        static readonly HashSet<string> StrFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "tsql_format", "substring", "upper", "lower", "ltrim", "rtrim", "replace", "left", "right", "replicate", "concat" };
        static readonly Dictionary<string, Tuple<string[], string>> Functions = new Dictionary<string, Tuple<string[], string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> ColTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> InsertCols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static List<string> Tokens(string s) => Tok.Matches(s).Cast<Match>().Select(m => m.Value.StartsWith("--") || m.Value.StartsWith("/*") ? " " : m.Value).ToList();
        static bool Ws(string t) => t.Length == 0 || char.IsWhiteSpace(t[0]);
        static int Next(List<string> t, int i) { do i++; while (i < t.Count && Ws(t[i])); return i; }
        static int Prev(List<string> t, int i) { do i--; while (i >= 0 && Ws(t[i])); return i; }
        static string At(List<string> t, int i) => i >= 0 && i < t.Count ? t[i].ToUpperInvariant() : "";
        static int Close(List<string> t, int i) { for (int d = 0; i < t.Count; i++) if (t[i] == "(") d++; else if (t[i] == ")" && --d == 0) return i; return t.Count - 1; }
        static int Open(List<string> t, int i) { for (int d = 0; i >= 0; i--) if (t[i] == ")") d++; else if (t[i] == "(" && --d == 0) return i; return 0; }
        static void Clear(List<string> t, int a, int b) { for (; a <= b; a++) t[a] = ""; }
        static string Name(string x) => x.Trim('[', ']', '"');
        static List<string> Range(List<string> t, int[] r) => t.GetRange(r[0], r[1] - r[0]);
        static int Find(List<string> t, string word, int from = 0) => t.FindIndex(from, x => x.Equals(word, StringComparison.OrdinalIgnoreCase));
        public static string First(List<string> t) => At(t, Next(t, -1));
        public static DateTime ToDate(object v) => v is DateTime d ? d : DateTime.Parse(Convert.ToString(v, Inv), Inv);

        static List<int[]> Args(List<string> t, int open)
        {
            var r = new List<int[]>(); int c = Close(t, open), s = open + 1, d = 0;
            for (int i = open + 1; i < c; i++)
                if (t[i] == "(") d++; else if (t[i] == ")") d--; else if (t[i] == "," && d == 0) { r.Add(new[] { s, i }); s = i + 1; }
            r.Add(new[] { s, c });
            return r;
        }

        // One batch into statements: at top-level ';', and where EF starts the next statement on a new line without one.
        public static List<List<string>> Split(List<string> t)
        {
            var res = new List<List<string>>(); var cur = new List<string>();
            int depth = 0; string first = null, prev = null; bool values = false, line = true;
            foreach (var x in t)
            {
                if (Ws(x)) { line |= x.Contains("\n"); cur.Add(x); continue; }
                string u = x.ToUpperInvariant();
                bool stmt = u == "INSERT" || u == "UPDATE" || u == "DELETE" || u == "CREATE" || u == "ALTER" || u == "SELECT" && (values || first == "UPDATE" || first == "DELETE");
                if ((x == ";" || line && stmt && prev != "ON") && depth == 0 && first != null) { res.Add(cur); cur = new List<string>(); first = null; values = false; }
                line = false;
                if (x == ";") continue;
                if (x == "(") depth++; else if (x == ")") depth--;
                if (first == null) first = u;
                values |= u == "VALUES" && depth == 0;
                cur.Add(x); prev = u;
            }
            if (first != null) res.Add(cur);
            return res;
        }

        public static string Translate(List<string> t)
        {
            t = new List<string>(t);
            Expand(t);
            int f = Next(t, -1); string first = At(t, f), second = At(t, Next(t, f));
            if (first == "INSERT" && second != "INTO") t[f] += " INTO";
            if (first == "DELETE" && second != "FROM") t[f] += " FROM";
            if (first == "INSERT")
            {
                // INSERT INTO t VALUES (..) without a column list skips the IDENTITY column, as SQL Server does.
                int n = Next(t, f); if (At(t, n) == "INTO") n = Next(t, n); if (At(t, Next(t, n)) == ".") n = Next(t, Next(t, n));
                int v = Next(t, n); if (At(t, v) == "VALUES" && InsertCols.TryGetValue(Name(t[n]), out var cols)) t[v] = cols + " VALUES";
            }
            for (int i = 0; i < t.Count; i++)
            {
                string x = t[i], u = x.ToUpperInvariant();
                if (Ws(x)) continue;
                int n = Next(t, i); string nx = At(t, n);
                if ((u == "DBO" || u == "[DBO]") && nx == ".") t[i] = t[n] = "";
                else if (x[0] == '[') t[i] = "\"" + Name(x) + "\"";
                else if (x[0] == '\'' || x.StartsWith("N'")) t[i] = Lit(x.Substring(x.IndexOf('\'')));
                else if (u == "@@ROWCOUNT") t[i] = "changes()";
                else if (u == "@@IDENTITY") t[i] = "last_insert_rowid()";
                else if (u == "CLUSTERED" || u == "NONCLUSTERED") t[i] = "";
                else if (u == "ON" && nx == "[PRIMARY]" || u == "TEXTIMAGE_ON") t[i] = t[n] = "";
                else if (nx == "(" && (u == "OPTION" || u == "WITH" || u == "INCLUDE")) Clear(t, i, Close(t, n));
                else if (nx == "(" && u == "CONVERT")
                {
                    // A style argument is dropped, and a CONVERT to a date or time type is removed
                    // entirely, leaving the value as it stands, where SQL Server would convert it
                    // and apply the style.
                    var a = Args(t, n); string ty = Regex.Replace(string.Concat(Range(t, a[0])).Replace("[", "").Replace("]", ""), @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
                    Clear(t, a[0][0], a[0][1]);
                    if (a.Count > 2) Clear(t, a[1][1], a[2][1] - 1);
                    bool date = Regex.IsMatch(ty, "date|time", RegexOptions.IgnoreCase);
                    t[i] = date ? "" : "CAST"; if (!date) t.Insert(a[a.Count - 1][1], " AS " + ty);
                }
                else if (nx == "(" && u == "CAST")
                {
                    int c = Close(t, n), a = t.FindLastIndex(c, c - n, y => y.Equals("AS", StringComparison.OrdinalIgnoreCase));
                    // A CAST to a date or time type is likewise removed, so a CAST to date keeps
                    // the time part, unlike SQL Server.
                    if (a > n && Regex.IsMatch(string.Concat(t.GetRange(a, c - a)), @"AS\s+\[?\w*(date|time)", RegexOptions.IgnoreCase)) { t[i] = ""; Clear(t, a, c - 1); }
                }
                else if (nx == "(" && Renames.TryGetValue(x, out var r)) t[i] = r;
                else if (nx == "(" && u == "DATEADD") { int p = Next(t, n); t[p] = "'" + t[p] + "'"; }
                else if (x == "(" && nx == "MAX" && At(t, Next(t, n)) == ")") Clear(t, i, Next(t, n));
            }
            for (int i = 0; i < t.Count; i++)
                if (t[i] == "+" && (Str(t, Prev(t, i), false) || Str(t, Next(t, i), true))) t[i] = "||";
            for (int i = t.Count - 1; i >= 0; i--)
            {
                string pv = At(t, Prev(t, i));
                if (At(t, i) != "TOP" || pv != "SELECT" && pv != "DISTINCT") continue;
                int n = Next(t, i), e = t[n] == "(" ? Close(t, n) : n, j = e + 1, d = 0;
                string cnt = string.Concat(t.GetRange(n, e - n + 1));
                Clear(t, i, e);
                for (; j < t.Count; j++) if (t[j] == "(") d++; else if (t[j] == ")" && d-- == 0) break;
                t.Insert(j, " LIMIT " + cnt + " ");
            }
            return string.Concat(t);
        }

        static string Lit(string s)
        {
            var v = s.Substring(1, s.Length - 2);
            return DateRx.IsMatch(v) && DateTime.TryParse(v, Inv, DateTimeStyles.None, out var d) ? "'" + d.ToString(DateFmt) + "'" : s;
        }

        // Is the operand of '+' at j a string: a literal, a string function, a CAST to a char type, or a char column of the schema?
        static bool Str(List<string> t, int j, bool right)
        {
            if (j < 0 || j >= t.Count) return false;
            if (t[j].StartsWith("'")) return true;
            int f = j, o = Next(t, j);
            if (!right && t[j] == ")") { o = Open(t, j); f = Prev(t, o); }
            if (At(t, o) == "(") return f >= 0 && (StrFuncs.Contains(t[f]) || At(t, f) == "CAST" && Regex.IsMatch(string.Concat(t.GetRange(o, Close(t, o) - o)), @"\sAS\s+""?\w*(char|text)", RegexOptions.IgnoreCase));
            if (right) while (At(t, Next(t, j)) == ".") j = Next(t, Next(t, j));
            return ColTypes.TryGetValue(Name(t[j]), out var ty) && Regex.IsMatch(ty, "char|text", RegexOptions.IgnoreCase);
        }

        // Inline table-valued functions of the schema: fn(args) becomes (its SELECT with the parameters replaced by the arguments).
        static void Expand(List<string> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                int o = Next(t, i);
                if (Ws(t[i]) || At(t, o) != "(" || !Functions.TryGetValue(Name(t[i]), out var fn)) continue;
                var a = Args(t, o); var body = new List<string> { "(" };
                foreach (var x in Tokens(fn.Item2))
                {
                    int k = Array.FindIndex(fn.Item1, p => p.Equals(x, StringComparison.OrdinalIgnoreCase));
                    if (k < 0 || k >= a.Count) body.Add(x); else { body.Add("("); body.AddRange(Range(t, a[k])); body.Add(")"); }
                }
                body.Add(")");
                t.RemoveRange(i, Close(t, o) - i + 1); t.InsertRange(i, body);
            }
        }

        static int ObjectName(List<string> t, string keyword)
        {
            int i = Next(t, Find(t, keyword));
            return At(t, Next(t, i)) == "." ? Next(t, Next(t, i)) : i;
        }

        public static void LoadSchema(string script, SqliteConnection db, bool create)
        {
            var tables = new List<string[]>(); var fks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var rest = new List<string>();
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                foreach (var st in Split(Tokens(batch)))
                {
                    var s = st.Where(x => !Ws(x)).Select(x => x.ToUpperInvariant()).ToList();
                    string k = s[0] + " " + (s.Count > 1 ? s[1] : "");
                    if (k == "CREATE FUNCTION") AddFunction(st);
                    else if (k == "CREATE TABLE") tables.Add(Table(st));
                    else if (k == "ALTER TABLE" && s.Contains("FOREIGN"))
                    {
                        string name = Name(st[ObjectName(st, "TABLE")]); int c = Find(st, "CONSTRAINT"); if (c < 0) c = Find(st, "FOREIGN");
                        fks[name] = (fks.TryGetValue(name, out var old) ? old : "") + ", " + string.Concat(st.Skip(c));
                    }
                    else if (s[0] == "CREATE" || s[0] == "INSERT" || s[0] == "UPDATE" || s[0] == "DELETE") rest.Add(Translate(st));
                }
            if (!create) return;
            using (var tx = db.BeginTransaction())
            {
                foreach (var sql in tables.Select(x => Translate(Tokens(x[1] + (fks.TryGetValue(x[0], out var fk) ? fk : "") + ")"))).Concat(rest))
                    using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }

        // CREATE TABLE: IDENTITY becomes INTEGER PRIMARY KEY AUTOINCREMENT, text columns compare case-insensitively as in SQL Server.
        static string[] Table(List<string> t)
        {
            int i = ObjectName(t, "TABLE"); string name = Name(t[i]);
            var items = Args(t, Next(t, i)).Select(r => Range(t, r).Where(x => !Ws(x)).ToList()).Where(s => s.Count > 0).ToList();
            bool ident = items.Any(s => Find(s, "IDENTITY") >= 0);
            var cols = new List<string>(); var plain = new List<string>();
            foreach (var s in items)
            {
                string h = s[0].ToUpperInvariant();
                if (h == "CONSTRAINT" || h == "PRIMARY" || h == "FOREIGN" || h == "UNIQUE" || h == "CHECK")
                {
                    if (!ident || Find(s, "PRIMARY") < 0) cols.Add(string.Join(" ", s));
                    continue;
                }
                string type = Name(s[1]); int e = 1;
                if (s.Count > 2 && s[2] == "(") { e = Close(s, 2); type += string.Concat(s.GetRange(2, e - 1)); }
                bool text = Regex.IsMatch(type, "char|text", RegexOptions.IgnoreCase);
                if (!ColTypes.ContainsKey(Name(s[0])) || text) ColTypes[Name(s[0])] = type;
                var rest = s.Skip(e + 1).ToList(); int k = Find(rest, "IDENTITY");
                if (k >= 0)
                {
                    rest.RemoveRange(k, k + 1 < rest.Count && rest[k + 1] == "(" ? Close(rest, k + 1) - k + 1 : 1);
                    rest.RemoveAll(x => Regex.IsMatch(x, "^(PRIMARY|KEY|CLUSTERED|NONCLUSTERED)$", RegexOptions.IgnoreCase));
                    type = "INTEGER PRIMARY KEY AUTOINCREMENT";
                }
                else plain.Add("\"" + Name(s[0]) + "\"");
                k = Find(rest, "COLLATE");
                // Any COLLATE becomes NOCASE, so columns that SQL Server compares case-sensitively
                // compare without case here.
                if (k >= 0) rest[k + 1] = "NOCASE"; else if (text) rest.Add("COLLATE NOCASE");
                cols.Add("\"" + Name(s[0]) + "\" " + type + " " + string.Join(" ", rest));
            }
            if (ident) InsertCols[name] = "(" + string.Join(", ", plain) + ")";
            return new[] { name, "CREATE TABLE \"" + name + "\" (" + string.Join(",\n ", cols) };
        }

        // CREATE FUNCTION name(@p type, ...) RETURNS TABLE AS RETURN (select): kept to be expanded where it is called.
        static void AddFunction(List<string> t)
        {
            int i = ObjectName(t, "FUNCTION"), o = Next(t, i);
            var ps = Args(t, o).Select(r => Range(t, r).FirstOrDefault(x => x.StartsWith("@"))).Where(x => x != null).ToArray();
            int b = Next(t, Find(t, "RETURN", Close(t, o))), e = t.Count;
            if (t[b] == "(" && Close(t, b) == Prev(t, t.Count)) { e = Close(t, b); b++; }
            Functions[Name(t[i])] = Tuple.Create(ps, string.Concat(t.GetRange(b, e - b)));
        }

        public static void Register()
        {
            foreach (var ty in new[] { typeof(GetDate), typeof(NewId), typeof(DateAdd), typeof(Format), typeof(ServerProperty) }) SqliteFunction.RegisterFunction(ty);
        }

        /// <summary>
        /// getdate gives the local time as text in DateFmt, not a datetime value.
        /// </summary>
        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        class GetDate : SqliteFunction { public override object Invoke(object[] a) => DateTime.Now.ToString(DateFmt); }

        [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        class NewId : SqliteFunction { public override object Invoke(object[] a) => Guid.NewGuid().ToString().ToUpperInvariant(); }

        [SqliteFunction(Name = "serverproperty", Arguments = 1, FuncType = FunctionType.Scalar)]
        class ServerProperty : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                // Each property has a fixed answer here; SQL Server reports the edition and
                // version of the server actually running.
                switch (Convert.ToString(a[0]).ToLowerInvariant())
                {
                    case "engineedition": return 3L;
                    case "productversion": return "13.0.4001.0";
                    case "productlevel": return "RTM";
                    case "edition": return "Developer Edition (64-bit)";
                    default: return DBNull.Value;
                }
            }
        }

        [SqliteFunction(Name = "dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
        class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (a[1] is DBNull || a[2] is DBNull) return DBNull.Value;
                var d = ToDate(a[2]); int n = Convert.ToInt32(a[1]);
                switch (Convert.ToString(a[0]).ToLowerInvariant())
                {
                    case "year": case "yy": case "yyyy": d = d.AddYears(n); break;
                    case "quarter": case "qq": case "q": d = d.AddMonths(3 * n); break;
                    case "month": case "mm": case "m": d = d.AddMonths(n); break;
                    case "week": case "wk": case "ww": d = d.AddDays(7 * n); break;
                    case "hour": case "hh": d = d.AddHours(n); break;
                    case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
                    case "second": case "ss": case "s": d = d.AddSeconds(n); break;
                    case "millisecond": case "ms": d = d.AddMilliseconds(n); break;
                    // Any datepart not listed adds days; this includes microsecond and nanosecond,
                    // which SQL Server adds as their own units, and unknown names, which SQL
                    // Server rejects.
                    default: d = d.AddDays(n); break;
                }
                return d.ToString(DateFmt);
            }
        }

        [SqliteFunction(Name = "tsql_format", Arguments = 2, FuncType = FunctionType.Scalar)]
        class Format : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                // Formatting always uses the invariant culture and the .NET format string as
                // given; SQL Server's FORMAT also takes an optional culture and otherwise follows
                // the session language.
                string f = Convert.ToString(a[1]);
                if (a[0] == null || a[0] is DBNull) return DBNull.Value;
                if (a[0] is long l) return l.ToString(f, Inv);
                if (a[0] is double x) return x.ToString(f, Inv);
                return ToDate(a[0]).ToString(f, Inv);
            }
        }
    }
}
