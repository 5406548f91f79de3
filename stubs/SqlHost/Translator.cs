// Part of the SQL Server stand-in: turns one T-SQL statement into PostgreSQL text. Variables become
// literals of their values, [names] and #temp tables become PostgreSQL names, T-SQL-only syntax
// (TOP, UPDATE ... FROM, DELETE ... FROM, CONVERT, DATEADD units, SELECT ... INTO #t) is rewritten.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlHost
{
    public sealed class ClrCall
    {
        public int Id;
        public string Function;
        public string ArgsSql;
    }

    public sealed class Translator
    {
        static readonly HashSet<string> pgReserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "limit", "offset", "do", "only", "window", "analyse", "analyze", "array", "both", "leading", "trailing", "placing",
            "returning", "symmetric", "asymmetric", "variadic", "verbose", "freeze", "ilike", "notnull", "similar", "overlaps",
            "concurrently", "lateral", "user", "current_role", "localtime", "fetch", "authorization", "binary", "collation",
            "tablesample", "current_user", "session_user", "cast", "end", "order", "group", "desc", "asc", "default", "check", "column"
        };
        static readonly HashSet<string> hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READPAST", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "READUNCOMMITTED", "READCOMMITTED", "XLOCK", "NOWAIT", "SERIALIZABLE"
        };

        readonly Session session;
        readonly Frame frame;
        List<Token> t;

        public Translator(Session session, Frame frame) { this.session = session; this.frame = frame; }

        public List<Token> Tokens { get { return t; } }

        public string Statement(List<Token> tokens)
        {
            t = tokens;
            Token a = t[0];
            Token b = t.Count > 1 ? t[1] : null;
            if (a.Is("UPDATE")) return Update();
            if (a.Is("DELETE")) return Delete();
            if (a.Is("INSERT"))
            {
                int k = 1;
                if (b != null && b.Is("INTO")) k = 2;
                return "INSERT INTO " + Expr(k, t.Count);
            }
            if (a.Is("CREATE") && b != null && b.Is("TABLE")) return CreateTable();
            if (a.Is("ALTER") && b != null && b.Is("TABLE")) return AlterTable();
            if (a.Is("CREATE") && t.Take(5).Any(x => x.Is("INDEX"))) return CreateIndex();
            if (a.Is("TRUNCATE")) return "TRUNCATE " + Expr(1, t.Count);
            if (a.Is("SELECT")) BlankUnionItems();
            return Expr(0, t.Count);
        }

        /// <summary>
        /// SELECT x ... UNION SELECT '' ...: SQL Server converts such a '' to the type of the first SELECT's column,
        /// a number giving 0, where PostgreSQL rejects '' as a number. A lone '' item whose first-SELECT column
        /// is a number becomes 0 (the first SELECT's types are read from a LIMIT 0 run of it).
        /// </summary>
        void BlankUnionItems()
        {
            List<int> unions = new List<int>();
            for (int k = Top(0, t.Count, "UNION"); k > 0; k = Top(k + 1, t.Count, "UNION")) unions.Add(k);
            if (unions.Count == 0) return;
            List<(int item, int at)> blanks = new List<(int, int)>();
            for (int u = 0; u < unions.Count; u++)
            {
                int sel = unions[u] + 1;
                if (sel < t.Count && t[sel].Is("ALL")) sel++;
                if (sel >= t.Count || !t[sel].Is("SELECT")) continue;
                int end = u + 1 < unions.Count ? unions[u + 1] : t.Count;
                int stop = Top(sel + 1, end, "FROM", "INTO", "WHERE", "ORDER", "GROUP");
                List<(int s, int e)> items = SplitTop(SkipTop(t[sel + 1].Is("DISTINCT", "ALL") ? sel + 2 : sel + 1), stop > 0 ? stop : end);
                for (int i = 0; i < items.Count; i++)
                {
                    (int s, int e) = items[i];
                    if (t[s].Kind == TokKind.Str && t[s].Text.Length == 0 && (e - s == 1 || (e - s == 2 && t[s + 1].Name != null) || (e - s == 3 && t[s + 1].Is("AS"))))
                        blanks.Add((i, s));
                }
            }
            if (blanks.Count == 0) return;
            List<Token> first = t.GetRange(0, unions[0]);
            int into = first.FindIndex(x => x.Is("INTO"));
            if (into > 0) first.RemoveRange(into, 2);
            DataTable probe = session.QueryPg("SELECT * FROM (" + new Translator(session, frame).Statement(first) + ") AS __p LIMIT 0");
            foreach ((int item, int at) in blanks)
            {
                if (item >= probe.Columns.Count) continue;
                Type type = probe.Columns[item].DataType;
                if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                    t[at] = new Token(TokKind.Num, "0");
            }
        }

        // ---------- statement rewrites ----------

        int Top(int from, int to, params string[] words)
        {
            int depth = 0;
            for (int k = from; k < to; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) depth--;
                else if (depth == 0 && t[k].Is(words)) return k;
            }
            return -1;
        }

        List<(int, int)> SplitTop(int from, int to)
        {
            List<(int, int)> parts = new List<(int, int)>();
            int depth = 0, start = from;
            for (int k = from; k < to; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) depth--;
                else if (depth == 0 && t[k].Kind == TokKind.Comma) { parts.Add((start, k)); start = k + 1; }
            }
            if (to > start) parts.Add((start, to));
            return parts;
        }

        int SkipTop(int k)
        {
            if (k < t.Count && t[k].Is("TOP"))
            {
                k++;
                if (t[k].Kind == TokKind.LParen) k = Close(k) + 1; else k++;
                if (k < t.Count && t[k].Is("PERCENT")) k++;
            }
            return k;
        }

        int Close(int open)
        {
            int depth = 0;
            for (int k = open; k < t.Count; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) { depth--; if (depth == 0) return k; }
            }
            throw new SqlHostException("Incorrect syntax: missing ')'.", 102);
        }

        /// <summary>The name a table reference ends with (dbo.[Cust] gives Cust).</summary>
        static string LastName(List<Token> toks, int from, int to)
        {
            for (int k = to - 1; k >= from; k--)
                if (toks[k].Name != null) return toks[k].Name;
            return "";
        }

        /// <summary>Finds in a FROM clause the table that the UPDATE/DELETE target names, as alias or table.</summary>
        void FindTarget(string target, int from, int to, out string table, out string reference, out bool found)
        {
            table = null; reference = target; found = false;
            int depth = 0;
            for (int k = from; k < to; k++)
            {
                if (t[k].Kind == TokKind.LParen) { depth++; continue; }
                if (t[k].Kind == TokKind.RParen) { depth--; continue; }
                if (depth != 0 || t[k].Name == null || !string.Equals(t[k].Name, target, StringComparison.OrdinalIgnoreCase)) continue;
                if (k > from && t[k - 1].Kind == TokKind.Dot) { }
                int p = k - 1;
                if (p >= from && t[p].Is("AS")) p--;
                bool prevIsTable = p >= from && t[p].Name != null && !t[p].Is("FROM", "JOIN", "ON", "AND", "OR", "WHERE", "APPLY");
                if (prevIsTable && (k - 1 >= from) && t[k - 1].Kind != TokKind.Dot)
                {
                    table = Ident(t[p]);
                    if (p - 2 >= from && t[p - 1].Kind == TokKind.Dot && !string.Equals(t[p - 2].Name, "dbo", StringComparison.OrdinalIgnoreCase)) table = Ident(t[p - 2]) + "." + table;
                    reference = Ident(t[k]);
                    found = true;
                    return;
                }
                if (k + 1 < to && t[k + 1].Kind == TokKind.Dot) continue;
                table = Ident(t[k]);
                reference = table;
                int q = k + 1;
                if (q < to && t[q].Is("AS")) q++;
                if (q < to && t[q].Name != null && !t[q].Is("INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN", "ON", "WHERE", "OUTER", "WITH", "OPTION"))
                    reference = Ident(t[q]);
                found = true;
                return;
            }
        }

        string Update()
        {
            // SkipTop passes over TOP without keeping its count, so UPDATE TOP (5) changes every
            // matching row here; SQL Server changes at most five.
            int k = SkipTop(1);
            int setAt = Top(k, t.Count, "SET");
            string target = LastName(t, k, setAt);
            string targetSql = Expr(k, setAt);
            int fromAt = Top(setAt + 1, t.Count, "FROM");
            int whereAt = Top(fromAt > 0 ? fromAt : setAt + 1, t.Count, "WHERE");
            int optionAt = Top(setAt + 1, t.Count, "OPTION");
            int outputAt = Top(setAt + 1, t.Count, "OUTPUT");
            int end = optionAt > 0 ? optionAt : t.Count;
            int setEnd = fromAt > 0 ? fromAt : (whereAt > 0 ? whereAt : (outputAt > 0 ? outputAt : end));
            if (outputAt > 0 && fromAt < 0)
                setEnd = outputAt;
            List<string> cols = new List<string>();
            List<string> values = new List<string>();
            foreach ((int s, int e) in SplitTop(setAt + 1, setEnd))
            {
                int eq = -1;
                for (int j = s; j < e; j++) if (t[j].IsOp("=") || t[j].IsOp("+=") || t[j].IsOp("-=")) { eq = j; break; }
                if (eq < 0) throw new SqlHostException("Incorrect syntax near SET.", 102);
                string col = Ident(t[eq - 1]);
                string value = Expr(eq + 1, e);
                if (t[eq].Text != "=") value = col + " " + t[eq].Text.Substring(0, 1) + " (" + value + ")";
                cols.Add(col);
                values.Add(value);
            }
            string where = whereAt > 0 ? " WHERE " + Expr(whereAt + 1, end) : "";
            if (outputAt > 0 && fromAt < 0)
            {
                // OUTPUT deleted.x, inserted.y INTO @t: the old row comes from a copy joined by ctid
                int intoAt = Top(outputAt + 1, t.Count, "INTO");
                int outEnd = whereAt > 0 ? whereAt : end;
                List<string> outs = new List<string>();
                List<string> olds = new List<string>();
                foreach ((int s, int e) in SplitTop(outputAt + 1, intoAt > 0 ? intoAt : outEnd))
                {
                    string col = Ident(t[e - 1]);
                    if (t[s].Is("deleted")) { olds.Add(col + " AS __o" + olds.Count); outs.Add("__d.__o" + (olds.Count - 1)); }
                    else outs.Add("__t." + col);
                }
                string update = "UPDATE " + targetSql + " AS __t SET " + string.Join(", ", cols.Select((c, j) => c + " = " + values[j]))
                    + " FROM (SELECT " + string.Join(", ", new[] { "ctid AS __ctid" }.Concat(olds)) + " FROM " + targetSql
                    + (whereAt > 0 ? " WHERE " + Expr(whereAt + 1, end) : "") + ") AS __d WHERE __t.ctid = __d.__ctid RETURNING " + string.Join(", ", outs);
                if (intoAt < 0) return update;
                return "WITH __o AS (" + update + ") INSERT INTO " + Expr(intoAt + 1, outEnd) + " SELECT * FROM __o";
            }
            if (fromAt < 0)
                return "UPDATE " + targetSql + " SET " + string.Join(", ", cols.Select((c, j) => c + " = " + values[j])) + where;
            FindTarget(target, fromAt + 1, whereAt > 0 ? whereAt : end, out string table, out string reference, out bool found);
            string fromSql = Expr(fromAt + 1, whereAt > 0 ? whereAt : end);
            if (!found)
                return "UPDATE " + targetSql + " SET " + string.Join(", ", cols.Select((c, j) => c + " = " + values[j])) + " FROM " + fromSql + where;
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE " + table + " AS __u SET ");
            sb.Append(string.Join(", ", cols.Select((c, j) => c + " = __s.__c" + j + session.ColumnCast(table, c))));
            sb.Append(" FROM (SELECT " + reference + ".ctid AS __ctid");
            for (int j = 0; j < values.Count; j++) sb.Append(", (" + values[j] + ") AS __c" + j);
            sb.Append(" FROM " + fromSql + where + ") AS __s WHERE __u.ctid = __s.__ctid");
            return sb.ToString();
        }

        string Delete()
        {
            // As in Update, TOP is dropped, so DELETE TOP (n) removes every matching row here,
            // where SQL Server removes at most n.
            int k = SkipTop(1);
            if (k < t.Count && t[k].Is("FROM")) k++;
            int fromAt = Top(k, t.Count, "FROM");
            int whereAt = Top(k, t.Count, "WHERE");
            int optionAt = Top(k, t.Count, "OPTION");
            int end = optionAt > 0 ? optionAt : t.Count;
            if (fromAt < 0)
                return "DELETE FROM " + Expr(k, end);
            string target = LastName(t, k, fromAt);
            int fromEnd = whereAt > 0 ? whereAt : end;
            FindTarget(target, fromAt + 1, fromEnd, out string table, out string reference, out bool found);
            string where = whereAt > 0 ? " WHERE " + Expr(whereAt + 1, end) : "";
            if (!found)
                return "DELETE FROM " + Expr(k, fromAt) + " USING " + Expr(fromAt + 1, fromEnd) + where;
            return "DELETE FROM " + table + " WHERE ctid IN (SELECT " + reference + ".ctid FROM " + Expr(fromAt + 1, fromEnd) + where + ")";
        }

        string CreateTable()
        {
            int k = 2;
            int open = -1;
            for (int j = k; j < t.Count; j++) if (t[j].Kind == TokKind.LParen) { open = j; break; }
            string name = Expr(k, open);
            // Only single-# names become TEMP tables; a ##name table is created as an ordinary
            // table that stays, whereas SQL Server drops a global temporary table once the
            // creating session ends and no other session uses it.
            bool temp = t[open - 1].Name != null && t[open - 1].Name.StartsWith("#") && !t[open - 1].Name.StartsWith("##");
            int close = Close(open);
            List<string> items = new List<string>();
            foreach ((int s, int e) in SplitTop(open + 1, close))
                items.Add(ColumnOrConstraint(s, e));
            return "CREATE " + (temp ? "TEMP " : "") + "TABLE " + name + " (" + string.Join(", ", items.Where(x => x.Length > 0)) + ")";
        }

        string ColumnOrConstraint(int s, int e)
        {
            if (t[s].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"))
            {
                int j = s;
                if (t[j].Is("CONSTRAINT")) j += 2;
                // An inline INDEX item is dropped and no index is made, where SQL Server creates
                // it along with the table.
                if (t[j].Is("INDEX")) return "";
                return Expr(j, e);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(Ident(t[s]));
            session.RememberColumn(t[s].Name);
            int k = s + 1;
            // A computed column (name AS expression) yields an empty item, which CreateTable
            // filters out, so the table has no such column; SQL Server keeps it as a computed
            // column.
            if (k < e && t[k].Is("AS"))
                return "";
            int typeEnd = k + 1;
            if (typeEnd < e && t[typeEnd].Kind == TokKind.LParen) typeEnd = Close(typeEnd) + 1;
            sb.Append(" " + MapType(t, k, typeEnd));
            k = typeEnd;
            while (k < e)
            {
                Token x = t[k];
                if (x.Is("IDENTITY"))
                {
                    sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
                    k++;
                    // The seed and increment in IDENTITY(seed, step) are skipped, so values start
                    // at 1 and go up by 1; SQL Server starts at the given seed and uses the given
                    // step.
                    if (k < e && t[k].Kind == TokKind.LParen) k = Close(k) + 1;
                    continue;
                }
                if (x.Is("CONSTRAINT")) { k += 2; continue; }
                if (x.Is("CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE")) { k++; continue; }
                // The COLLATE clause and its name are dropped, so the column keeps the type's own
                // comparison rather than the collation SQL Server would apply.
                if (x.Is("COLLATE")) { k += 2; continue; }
                if (x.Is("NOT") && k + 1 < e && t[k + 1].Is("FOR")) { k += 3; continue; }
                if (x.Is("DEFAULT"))
                {
                    int ds = k + 1, de = ds + 1;
                    if (t[ds].Kind == TokKind.LParen) de = Close(ds) + 1;
                    else if (t[ds].IsOp("-")) de = ds + 2;
                    else if (ds + 1 < e && t[ds + 1].Kind == TokKind.LParen) de = Close(ds + 1) + 1;
                    sb.Append(" DEFAULT " + DefaultValue(ds, de, t[s + 1]));
                    k = de;
                    continue;
                }
                sb.Append(" " + Expr(k, k + 1));
                k++;
            }
            return sb.ToString();
        }

        string DefaultValue(int s, int e, Token type)
        {
            string v = Expr(s, e);
            if (type.Is("bit"))
            {
                string bare = v.Replace("(", "").Replace(")", "").Trim();
                if (bare == "0" || bare == "1") return bare == "1" ? "true" : "false";
            }
            return v;
        }

        string AlterTable()
        {
            int k = 2;
            int j = k;
            while (j < t.Count && !t[j].Is("ADD", "ALTER", "DROP", "DISABLE", "ENABLE", "WITH", "NOCHECK", "CHECK")) j++;
            string name = Expr(k, j);
            if (j >= t.Count) return "ALTER TABLE " + name;
            if (t[j].Is("ADD"))
            {
                List<string> adds = new List<string>();
                foreach ((int s, int e) in SplitTop(j + 1, t.Count))
                {
                    string col = ColumnOrConstraint(s, e);
                    // IF NOT EXISTS makes adding a column that already exists a silent no-op; SQL
                    // Server raises an error for a duplicate column name.
                    if (col.Length > 0) adds.Add((t[s].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK") ? "ADD " : "ADD COLUMN IF NOT EXISTS ") + col);
                }
                return "ALTER TABLE " + name + " " + string.Join(", ", adds);
            }
            if (t[j].Is("ALTER") && j + 1 < t.Count && t[j + 1].Is("COLUMN"))
            {
                int typeEnd = j + 4;
                if (typeEnd < t.Count && t[typeEnd].Kind == TokKind.LParen) typeEnd = Close(typeEnd) + 1;
                string pgType = MapType(t, j + 3, typeEnd);
                string col = Ident(t[j + 2]);
                string sql = "ALTER TABLE " + name + " ALTER COLUMN " + col + " TYPE " + pgType + " USING " + col + "::" + pgType;
                if (typeEnd + 1 < t.Count && t[typeEnd].Is("NOT") && t[typeEnd + 1].Is("NULL")) sql += ", ALTER COLUMN " + col + " SET NOT NULL";
                return sql;
            }
            if (t[j].Is("DROP"))
            {
                int c = j + 1;
                if (t[c].Is("COLUMN")) c++;
                // IF EXISTS is always added, so dropping a constraint that is not there succeeds
                // here, while SQL Server raises an error unless the statement itself says IF
                // EXISTS.
                if (t[c].Is("CONSTRAINT")) return "ALTER TABLE " + name + " DROP CONSTRAINT IF EXISTS " + Expr(c + 1, t.Count);
                return "ALTER TABLE " + name + " DROP COLUMN " + Expr(c, t.Count);
            }
            return "ALTER TABLE " + name + " " + Expr(j, t.Count);
        }

        string CreateIndex()
        {
            int on = Top(0, t.Count, "ON");
            int open = on + 1;
            while (t[open].Kind != TokKind.LParen) open++;
            int close = Close(open);
            string table = Expr(on + 1, open);
            bool unique = t.Take(on).Any(x => x.Is("UNIQUE"));
            string index = LastName(t, 0, on);
            List<string> cols = new List<string>();
            foreach ((int s, int e) in SplitTop(open + 1, close)) cols.Add(Expr(s, e));
            // The index is named table_index and made only if missing, so repeating a CREATE INDEX
            // succeeds here; SQL Server raises an error when an index of that name already exists
            // on the table.
            return "CREATE " + (unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + Ident(new Token(TokKind.Word, table.Replace("\"", "") + "_" + index)) + " ON " + table + " (" + string.Join(", ", cols) + ")";
        }

        // ---------- types ----------

        /// <summary>The PostgreSQL type for the T-SQL type named by tokens [from, to).</summary>
        public static string MapType(List<Token> toks, int from, int to)
        {
            string name = toks[from].Name.ToLowerInvariant();
            string args = "";
            if (from + 1 < to && toks[from + 1].Kind == TokKind.LParen)
                args = string.Join("", toks.Skip(from + 2).Take(to - from - 3).Select(x => x.Text));
            return MapType(name, args);
        }

        public static string MapType(string name, string args)
        {
            switch (name)
            {
                case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext": case "sysname": case "sql_variant":
                    return "citext";
                case "xml": return "text";
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // tinyint maps to smallint, which also takes negatives and values above 255, where
                // SQL Server's tinyint holds only 0 to 255.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric": return args.Length > 0 ? "numeric(" + args + ")" : "numeric(18,0)";
                case "money": return "numeric(19,4)";
                case "smallmoney": return "numeric(10,4)";
                case "float": return "double precision";
                case "real": return "real";
                // All these become timestamp(3): datetime2 and datetimeoffset keep only
                // milliseconds instead of SQL Server's 100-nanosecond steps, and datetimeoffset
                // loses its offset.
                case "datetime": case "datetime2": case "smalldatetime": case "datetimeoffset": return "timestamp(3)";
                case "date": return "date";
                case "time": return "time";
                case "uniqueidentifier": return "citext";
                // timestamp and rowversion become a plain bytea that nothing fills, whereas SQL
                // Server sets a new value automatically on each insert and update of the row.
                case "image": case "varbinary": case "binary": case "timestamp": case "rowversion": return "bytea";
                default: return name;
            }
        }

        /// <summary>The .NET type that values of a PostgreSQL type read back as.</summary>
        public static Type NetType(string pgType)
        {
            if (pgType.StartsWith("numeric")) return typeof(decimal);
            switch (pgType)
            {
                case "integer": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "boolean": return typeof(bool);
                case "double precision": return typeof(double);
                case "real": return typeof(float);
                case "timestamp(3)": case "date": return typeof(DateTime);
                case "bytea": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        // ---------- expressions ----------

        public static string Ident(Token x)
        {
            string n = x.Name;
            if (n == null) return x.Text;
            if (x.Kind == TokKind.Quoted || n.StartsWith("#") || pgReserved.Contains(n) || n.Any(c => !(char.IsLetterOrDigit(c) || c == '_')))
                return "\"" + n.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
            return n.ToLowerInvariant();
        }

        static readonly HashSet<string> keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "null", "is", "in", "like", "between", "exists", "case", "when", "then",
            "else", "end", "as", "on", "join", "inner", "left", "right", "outer", "full", "cross", "group", "by", "order", "having",
            "union", "all", "distinct", "into", "values", "set", "insert", "update", "delete", "top", "asc", "desc", "default",
            "table", "create", "drop", "alter", "add", "column", "primary", "key", "foreign", "references", "unique", "check",
            "constraint", "index", "escape", "over", "partition", "with", "if", "true", "false", "cast", "truncate", "any", "some",
            "except", "intersect", "using", "view", "cascade", "collate", "percent", "ties", "offset", "fetch", "next", "rows", "only", "row", "apply"
        };

        /// <summary>Translates the tokens [from, to) of the current statement.</summary>
        public string Expr(int from, int to)
        {
            StringBuilder sb = new StringBuilder();
            // Each SELECT's TOP becomes a LIMIT at the end of that SELECT's scope.
            List<(int depth, string limit, int start)> tops = new List<(int, string, int)>();
            int depth = 0;
            bool afterSelect = false;
            for (int k = from; k < to; k++)
            {
                Token x = t[k];
                Token next = k + 1 < to ? t[k + 1] : null;
                Token prev = k > from ? t[k - 1] : null;
                if (x.Kind == TokKind.LParen)
                {
                    // table hints: WITH (NOLOCK), (NOLOCK)
                    if (next != null && next.Kind == TokKind.Word && hints.Contains(next.Text))
                    {
                        k = Close(k);
                        continue;
                    }
                    depth++;
                    Append(sb, "(");
                    continue;
                }
                if (x.Kind == TokKind.RParen)
                {
                    CloseTops(sb, tops, depth);
                    depth--;
                    Append(sb, ")");
                    continue;
                }
                if (x.Is("UNION", "EXCEPT", "INTERSECT"))
                {
                    // SELECT TOP n ... UNION: the LIMIT belongs to the first SELECT alone, in parentheses
                    int open = tops.Count > 0 && tops[tops.Count - 1].depth == depth ? tops[tops.Count - 1].start : -1;
                    CloseTops(sb, tops, depth);
                    if (open >= 0) { sb.Insert(open, "("); sb.Append(")"); }
                }
                if (x.Is("WITH") && next != null && next.Kind == TokKind.LParen && k + 2 < to && t[k + 2].Kind == TokKind.Word && hints.Contains(t[k + 2].Text))
                {
                    k = Close(k + 1);
                    continue;
                }
                if (x.Is("SELECT") && ForXml(k, to) is string xml)
                {
                    Append(sb, xml);
                    k = forXmlEnd - 1;
                    continue;
                }
                if (x.Is("SELECT"))
                {
                    int selectAt = sb.Length;
                    Append(sb, "SELECT");
                    int start = sb.Length - 6;
                    int j = k + 1;
                    if (j < to && t[j].Is("DISTINCT", "ALL")) { Append(sb, t[j].Text.ToUpperInvariant()); j++; }
                    if (j < to && t[j].Is("TOP"))
                    {
                        string limit;
                        if (t[j + 1].Kind == TokKind.LParen)
                        {
                            int c = Close(j + 1);
                            limit = "(" + Sub(j + 2, c) + ")";
                            j = c + 1;
                        }
                        else
                        {
                            limit = Sub(j + 1, j + 2);
                            j += 2;
                        }
                        // PERCENT is skipped, so TOP 10 PERCENT becomes LIMIT 10, the first ten
                        // rows, where SQL Server returns ten percent of the rows.
                        if (j < to && t[j].Is("PERCENT")) j++;
                        // WITH TIES is dropped, so the LIMIT cuts at exactly n rows; SQL Server
                        // also returns the rows that tie with the last one on the ORDER BY.
                        if (j < to && t[j].Is("WITH") && j + 1 < to && t[j + 1].Is("TIES")) j += 2;
                        // a TOP select after UNION/EXCEPT/INTERSECT gets parentheses, so that its LIMIT stays its own
                        // (the first part gets them when the UNION is reached)
                        bool part = prev != null && prev.Is("UNION", "EXCEPT", "INTERSECT", "ALL");
                        if (part) sb.Insert(selectAt, " (");
                        tops.Add((depth, limit + (part ? ")" : ""), start + (part ? 2 : 0)));
                    }
                    k = j - 1;
                    afterSelect = true;
                    continue;
                }
                if (x.Is("INTO") && afterSelect && next != null)
                {
                    Append(sb, "INTO");
                    if (next.Name != null && next.Name.StartsWith("#") && !next.Name.StartsWith("##"))
                        Append(sb, "TEMP TABLE");
                    continue;
                }
                switch (x.Kind)
                {
                    case TokKind.Str:
                        Append(sb, Lit(Meridiem(x.Text)));
                        continue;
                    case TokKind.Num:
                        Append(sb, x.Text);
                        continue;
                    case TokKind.Var:
                        if (k + 3 < to && t[k + 1].Kind == TokKind.Dot && t[k + 2].Is("value") && t[k + 3].Kind == TokKind.LParen)
                        {
                            // @xml.value('(/event/x)[1]', 'type')
                            int c = Close(k + 3);
                            List<(int s, int e)> xa = SplitTop(k + 4, c);
                            string path = Sub(xa[0].s, xa[0].e);
                            string type = Lexer.Tokenize(t[xa[1].s].Text) is List<Token> tt ? MapType(tt, 0, tt.Count) : "citext";
                            Append(sb, CastSql("tsql_xml_value(" + VarSql(x.Text) + ", " + path + ")", type));
                            k = c;
                            continue;
                        }
                        Append(sb, VarSql(x.Text));
                        continue;
                    case TokKind.Dot:
                        sb.Append(".");
                        continue;
                    case TokKind.Comma:
                        sb.Append(",");
                        continue;
                    case TokKind.Semi:
                        continue;
                    case TokKind.Op:
                        if (x.Text == "*" && prev != null && prev.Kind == TokKind.Dot) { sb.Append("*"); continue; }
                        Append(sb, x.Text == "!<" ? ">=" : x.Text == "!>" ? "<=" : x.Text);
                        continue;
                }
                // words and [quoted] names
                if (x.Name != null && x.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && next != null && next.Kind == TokKind.Dot)
                {
                    if (k + 2 < to && t[k + 2].Name != null && k + 3 < to && t[k + 3].Kind == TokKind.LParen)
                    {
                        string fn = t[k + 2].Name;
                        if (session.IsClrFunction(fn))
                        {
                            int c = Close(k + 3);
                            Append(sb, ClrCall(fn, k, k + 4, c));
                            k = c;
                            continue;
                        }
                    }
                    k++;
                    continue;
                }
                if (x.Is("information_schema") && next != null && next.Kind == TokKind.Dot && k + 2 < to && t[k + 2].Is("views"))
                {
                    // INFORMATION_SCHEMA.VIEWS with names that compare ignoring case
                    Append(sb, "sys.information_schema_views");
                    k += 2;
                    continue;
                }
                if (x.Kind == TokKind.Word && (x.Is("master", "tempdb") && next != null && next.Kind == TokKind.Dot))
                {
                    k++;
                    while (k + 1 < to && (t[k + 1].Kind == TokKind.Dot || t[k + 1].Is("dbo"))) k++;
                    continue;
                }
                if (x.Kind == TokKind.Word && next != null && next.Kind == TokKind.LParen && (prev == null || prev.Kind != TokKind.Dot))
                {
                    int c = Close(k + 1);
                    string call = Function(x, k + 2, c);
                    if (call != null)
                    {
                        Append(sb, call);
                        k = c;
                        continue;
                    }
                }
                if (x.Kind == TokKind.Word && x.Is("CURRENT_TIMESTAMP")) { Append(sb, "getdate()"); continue; }
                if (x.Kind == TokKind.Word && (prev == null || prev.Kind != TokKind.Dot) && (next == null || next.Kind != TokKind.LParen)
                    && session.TriggerTable(x.Text) != null)
                {
                    Append(sb, "\"" + session.TriggerTable(x.Text) + "\"");
                    continue;
                }
                if (x.Kind == TokKind.Word && keywords.Contains(x.Text) && !(prev != null && prev.Kind == TokKind.Dot))
                {
                    if (x.Is("AS") && next != null && next.Name != null) session.RememberName(next.Name);
                    // SQL Server sorts NULL lowest: last when descending, first when ascending
                    if (x.Is("DESC", "ASC") && !(next != null && next.Is("NULLS"))) { Append(sb, x.Is("DESC") ? "DESC NULLS LAST" : "ASC NULLS FIRST"); continue; }
                    Append(sb, x.Text.ToUpperInvariant());
                    continue;
                }
                bool afterDbo = k - 2 >= from && t[k - 2].Name != null && t[k - 2].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase);
                if (prev != null && prev.Kind == TokKind.Dot && !afterDbo)
                    sb.Append(Ident(x));
                else
                    Append(sb, Ident(x));
            }
            CloseTops(sb, tops, 0);
            return sb.ToString().Trim();
        }

        int forXmlEnd;

        /// <summary>
        /// SELECT items [FROM ...] FOR XML PATH('name') [, TYPE]: one element per row holding an element per
        /// item (NULL items left out), all rows' elements joined; PATH('') joins the items' text.
        /// </summary>
        string ForXml(int select, int to)
        {
            int end = to;
            int depth = 0;
            for (int k = select + 1; k < to; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) { if (depth == 0) { end = k; break; } depth--; }
            }
            int forAt = Top(select + 1, end, "FOR");
            if (forAt < 0 || !(t[forAt + 1].Is("XML") && t[forAt + 2].Is("PATH"))) return null;
            string element = t[forAt + 3].Kind == TokKind.LParen ? t[forAt + 4].Text : "row";
            forXmlEnd = end;
            int from = Top(select + 1, forAt, "FROM");
            int itemsEnd = from > 0 ? from : forAt;
            List<string> items = new List<string>();
            foreach ((int s, int e) in SplitTop(select + 1, itemsEnd))
            {
                int asAt = -1;
                for (int k = e - 2; k >= s; k--) if (t[k].Is("AS")) { asAt = k; break; }
                if (asAt > 0)
                    items.Add("(" + Expr(s, asAt) + ")::text AS \"" + t[asAt + 1].Name + "\"");
                else
                    items.Add("(" + Expr(s, e) + ")::text");
            }
            int orderAt = Top(select + 1, forAt, "ORDER");
            string order = orderAt > 0 ? " " + Expr(orderAt, forAt) : "";
            string rest = from > 0 ? " FROM " + Expr(from + 1, orderAt > 0 ? orderAt : forAt) : "";
            if (element.Length == 0)
                return "SELECT coalesce(string_agg(" + string.Join(" || ", items.Select(i => "coalesce(" + i + ", '')")) + ", ''" + order + "), '')" + rest;
            return "SELECT string_agg(xmlelement(name \"" + element + "\", xmlforest(" + string.Join(", ", items) + "))::text, ''" + order + ")" + rest;
        }

        /// <summary>CLR function calls that run once per row of their statement (see Session.RunClrCalls).</summary>
        public List<ClrCall> Calls { get; } = new List<ClrCall>();

        /// <summary>
        /// dbo.F(args): with constant arguments outside a FROM and an UPDATE, the C# function runs now and its value is
        /// inlined; otherwise it runs once per row of the statement's rows, before the statement, and each
        /// row takes its value through tsql_clr.
        /// </summary>
        string ClrCall(string fn, int at, int argFrom, int close)
        {
            List<(int s, int e)> args = SplitTop(argFrom, close);
            bool constant = true;
            for (int k = argFrom; k < close; k++)
            {
                Token x = t[k];
                bool function = k + 1 < close && t[k + 1].Kind == TokKind.LParen;
                bool xmlMethod = k > argFrom && t[k - 1].Kind == TokKind.Dot && t[k - 2].Kind == TokKind.Var;
                if ((x.Kind == TokKind.Word || x.Kind == TokKind.Quoted) && !function && !xmlMethod && !x.Is("NULL", "AS", "TRUE", "FALSE")
                    && !(k > argFrom && t[k - 1].Is("AS")))
                    constant = false;
            }
            // the scope: the SELECT (or UPDATE) that holds the call, and its FROM
            int depth = 0, scope = -1;
            for (int k = at - 1; k >= 0; k--)
            {
                if (t[k].Kind == TokKind.RParen) depth++;
                else if (t[k].Kind == TokKind.LParen) { if (depth > 0) depth--; else if (k > 0 && t[k - 1].Is("VALUES")) break; }
                else if (depth == 0 && t[k].Is("SELECT", "UPDATE")) { scope = k; break; }
            }
            int end = t.Count;
            depth = 0;
            for (int k = scope + 1; k < t.Count; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) { if (depth == 0) { end = k; break; } depth--; }
                else if (depth == 0 && t[k].Is("ORDER", "UNION", "GROUP", "HAVING", "OPTION")) { end = k; break; }
            }
            int from = scope >= 0 ? Top(scope + 1, end, "FROM") : -1;
            if (constant && from < 0 && !(scope >= 0 && t[scope].Is("UPDATE")))
                return session.CallFunctionInline(fn, this, argFrom, close, frame);
            if (scope < 0)
                throw new SqlHostException("dbo." + fn + " is not supported in this position by the stand-in.", 50000);
            string rows;
            if (t[scope].Is("UPDATE"))
            {
                int setAt = Top(scope + 1, end, "SET");
                int whereAt = Top(setAt + 1, end, "WHERE");
                rows = from > 0 ? Expr(from + 1, end) : Expr(SkipTop(scope + 1), setAt) + (whereAt > 0 ? " WHERE " + Expr(whereAt + 1, end) : "");
            }
            else
                rows = from > 0 ? Expr(from + 1, end) : "";
            ClrCall call = new ClrCall { Id = session.NextCallId(), Function = fn };
            List<string> argSql = args.Select(a => "(" + Sub(a.s, a.e) + ")::text").ToList();
            string array = argSql.Count > 0 ? "ARRAY[" + string.Join(", ", argSql) + "]" : "ARRAY[]::text[]";
            call.ArgsSql = "SELECT " + array + (rows.Length > 0 ? " FROM " + rows : "");
            Calls.Add(call);
            return "tsql_clr(" + call.Id + ", " + array + ")::" + session.ClrReturnType(fn);
        }

        void CloseTops(StringBuilder sb, List<(int depth, string limit, int start)> tops, int depth)
        {
            for (int j = tops.Count - 1; j >= 0; j--)
            {
                if (tops[j].depth < depth) break;
                sb.Append(" LIMIT " + tops[j].limit);
                tops.RemoveAt(j);
            }
        }

        static void Append(StringBuilder sb, string s)
        {
            if (sb.Length > 0 && sb[sb.Length - 1] != '.' && sb[sb.Length - 1] != '(' && s != ")" && s != ",")
                sb.Append(' ');
            sb.Append(s);
        }

        /// <summary>Translates a sub-range as an expression of its own (its own TOP scopes).</summary>
        public string Sub(int from, int to)
        {
            return Expr(from, to);
        }

        /// <summary>A T-SQL function call that PostgreSQL spells otherwise; null when it is a plain call.</summary>
        string Function(Token name, int argFrom, int close)
        {
            string n = name.Text.ToUpperInvariant();
            List<(int s, int e)> args = SplitTop(argFrom, close);
            switch (n)
            {
                case "CONVERT":
                    {
                        (int ts, int te) = args[0];
                        string pg = MapType(t, ts, te);
                        string value = Sub(args[1].s, args[1].e);
                        if (pg == "citext")
                            return "tsql_str(" + value + ", " + (args.Count > 2 ? Sub(args[2].s, args[2].e) : "0") + ")";
                        return CastSql(value, pg);
                    }
                case "CAST":
                    {
                        int asAt = -1;
                        int depth = 0;
                        for (int k = argFrom; k < close; k++)
                        {
                            if (t[k].Kind == TokKind.LParen) depth++;
                            else if (t[k].Kind == TokKind.RParen) depth--;
                            else if (depth == 0 && t[k].Is("AS")) asAt = k;
                        }
                        return CastSql(Sub(argFrom, asAt), MapType(t, asAt + 1, close));
                    }
                case "DATEADD":
                case "DATEDIFF":
                case "DATEPART":
                case "DATENAME":
                    {
                        List<string> parts = new List<string> { Lit(t[args[0].s].Text.ToLowerInvariant()) };
                        for (int j = 1; j < args.Count; j++) parts.Add(Sub(args[j].s, args[j].e));
                        return n.ToLowerInvariant() + "(" + string.Join(", ", parts) + ")";
                    }
                case "COUNT":
                    return "count(" + Sub(argFrom, close) + ")::int";
                case "COUNT_BIG":
                    return "count(" + Sub(argFrom, close) + ")";
                case "ISNULL":
                case "COALESCE":
                    {
                        List<string> parts = new List<string>();
                        for (int j = 0; j < args.Count; j++)
                        {
                            bool number = (args[j].e - args[j].s == 1 && t[args[j].s].Kind == TokKind.Num)
                                || (args[j].e - args[j].s == 2 && t[args[j].s].IsOp("-") && t[args[j].s + 1].Kind == TokKind.Num);
                            string v = Sub(args[j].s, args[j].e);
                            parts.Add(j > 0 && number ? Lit(v.Replace(" ", "")) : v);
                        }
                        return n.ToLowerInvariant() + "(" + string.Join(", ", parts) + ")";
                    }
                case "OBJECT_ID":
                    return "object_id(" + Sub(argFrom, close) + ")";
                case "ROUND":
                    {
                        List<string> parts = new List<string> { "(" + Sub(args[0].s, args[0].e) + ")::numeric" };
                        parts.Add(args.Count > 1 ? Sub(args[1].s, args[1].e) : "0");
                        return "round(" + string.Join(", ", parts) + ")";
                    }
                case "CEILING":
                    return "ceiling(" + Sub(argFrom, close) + ")";
                case "NEWID":
                case "GETDATE":
                case "GETUTCDATE":
                case "SUSER_SNAME":
                case "HOST_NAME":
                case "APP_NAME":
                case "DB_NAME":
                case "SCOPE_IDENTITY":
                    // lastval() gives the session's last sequence value from any scope, so
                    // identities made by a trigger count, and it raises an error if no sequence
                    // was used yet; SQL Server's SCOPE_IDENTITY stays in the current scope and
                    // gives NULL when nothing was inserted.
                    if (n == "SCOPE_IDENTITY") return "lastval()";
                    return null;
            }
            return null;
        }

        static string CastSql(string value, string pg)
        {
            if (pg == "text")
                return "tsql_xml(" + value + ")";
            if (pg == "citext")
                return "tsql_str(" + value + ", 0)";
            if (pg == "integer" || pg == "bigint" || pg == "smallint")
                return "cast(tsql_int(" + value + ") as " + pg + ")";
            return "cast(" + value + " as " + pg + ")";
        }

        /// <summary>'2024-05-01 18:30 PM': SQL Server reads a 24-hour time followed by PM as that time; PostgreSQL rejects it.</summary>
        static string Meridiem(string s)
        {
            if (s.Length < 18 || !s.EndsWith("PM", StringComparison.OrdinalIgnoreCase)) return s;
            return System.Text.RegularExpressions.Regex.Replace(s, @"^(\d{4}-\d\d-\d\d (1[3-9]|2[0-3]):\d\d(:\d\d(\.\d+)?)?) *PM$", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static string Lit(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        string VarSql(string name)
        {
            if (name.StartsWith("@@"))
            {
                switch (name.ToUpperInvariant())
                {
                    case "@@ROWCOUNT": return frame.RowCount.ToString(CultureInfo.InvariantCulture);
                    case "@@ERROR": return frame.Error.ToString(CultureInfo.InvariantCulture);
                    // Always 0, even inside an open transaction, where SQL Server counts the
                    // active BEGIN TRANSACTION levels.
                    case "@@TRANCOUNT": return "0";
                    case "@@IDENTITY": return "lastval()";
                    // A fixed name, not the name of the server actually running the statement as
                    // in SQL Server.
                    case "@@SERVERNAME": return "'localhost'";
                    case "@@VERSION": return "version()";
                    case "@@SPID": return "pg_backend_pid()";
                    case "@@FETCH_STATUS": return frame.FetchStatus.ToString(CultureInfo.InvariantCulture);
                }
            }
            Variable v = frame.Find(name);
            if (v == null)
                throw new SqlHostException("Must declare the scalar variable \"" + name + "\".", 137);
            if (v.PgType == "table")
                return "\"" + ((string)v.Value).ToLowerInvariant() + "\"";
            return ValueSql(v.Value, v.PgType);
        }

        /// <summary>A value as a PostgreSQL literal; strings stay untyped so that the context types them.</summary>
        public static string ValueSql(object value, string pgType)
        {
            if (value == null || value == DBNull.Value)
                return pgType == null || pgType == "citext" ? "NULL" : "NULL::" + pgType;
            switch (value)
            {
                case string s: return pgType != null && pgType != "citext" && pgType != "text" ? Lit(s) + "::" + pgType : Lit(s);
                case bool b: return b ? "true" : "false";
                case DateTime d: return Lit(d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)) + "::timestamp";
                case decimal m: return "(" + m.ToString(CultureInfo.InvariantCulture) + ")::numeric";
                case double f: return "(" + f.ToString("R", CultureInfo.InvariantCulture) + ")::double precision";
                case float f: return "(" + f.ToString("R", CultureInfo.InvariantCulture) + ")::real";
                case int or long or short or byte: return "(" + Convert.ToString(value, CultureInfo.InvariantCulture) + ")" + (value is long ? "::bigint" : "");
                case byte[] bytes: return "'\\x" + Convert.ToHexString(bytes) + "'::bytea";
                case Guid g: return Lit(g.ToString().ToUpperInvariant());
                case char c: return Lit(c.ToString());
            }
            return Lit(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
