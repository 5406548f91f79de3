// Stand-in for SQL Server's session: one PostgreSQL connection per caller. T-SQL batches run through the
// interpreter below; CLR procedures, functions and triggers of the deployed assembly are called as SQL Server would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.Server;
using Npgsql;

namespace SqlHost
{
    /// <summary>Where a session's result sets and messages go (the console prints them, tests keep them).</summary>
    public interface IOutput
    {
        void Message(string text);
        void Rows(DataTable table);
    }

    public sealed class Variable
    {
        public string PgType;
        public object Value;
    }

    /// <summary>The variables of one batch or procedure call.</summary>
    public sealed class Frame
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public int RowCount;
        public int Error;
        public int FetchStatus = -1;
        public bool Returned;
        public object ReturnValue;
        public List<DataTable> Results;
        public Variable Find(string name) { return Vars.TryGetValue(name, out Variable v) ? v : null; }
    }

    sealed class TriggerFrame
    {
        public string Name;
        public string Inserted;
        public string Deleted;
        public SqlTriggerContext Context;
    }

    sealed class BreakException : Exception { public bool Continue; }

    public sealed partial class Session : IDisposable
    {
        [ThreadStatic] static Session current;
        public static Session Current { get { return current; } }

        readonly NpgsqlConnection conn;
        readonly List<TriggerFrame> triggers = new List<TriggerFrame>();
        List<string> pendingFires = new List<string>();
        readonly Dictionary<string, string> nameCase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, (string type, string cls, string method, string def)> objects =
            new Dictionary<string, (string, string, string, string)>(StringComparer.OrdinalIgnoreCase);

        // ##global temp tables are plain tables here; those this session makes go when it ends, as in SQL Server
        const string GlobalTemps = "select c.relname::text from pg_class c join pg_namespace n on n.oid = c.relnamespace where n.nspname = 'public' and c.relkind = 'r' and c.relname like '##%'";
        readonly HashSet<string> globalTempsBefore = new HashSet<string>();

        public IOutput Output { get; set; }
        public List<System.Reflection.Assembly> Assemblies { get; } = new List<System.Reflection.Assembly>();

        static Session()
        {
            // SQL Server's .NET Framework has the Windows code pages (1252 ...) built in.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        public Session(string connectionString, IOutput output)
        {
            Output = output;
            conn = new NpgsqlConnection(connectionString);
            conn.Open();
            conn.Notice += (sender, e) =>
            {
                string text = e.Notice.MessageText;
                if (text.StartsWith("CLRTRIGGER|"))
                    pendingFires.Add(text);
            };
            current = this;
            using (NpgsqlCommand cmd = new NpgsqlCommand("select cased from sys.column_names", conn))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
                while (r.Read()) nameCase[r.GetString(0)] = r.GetString(0);
            foreach (DataRow row in Table(GlobalTemps, null).Rows) globalTempsBefore.Add((string)row[0]);
        }

        public void Dispose()
        {
            if (current == this) current = null;
            try
            {
                foreach (DataRow row in Table(GlobalTemps, null).Rows)
                    if (!globalTempsBefore.Contains((string)row[0])) ExecPg("drop table if exists \"" + ((string)row[0]).Replace("\"", "\"\"") + "\"");
            }
            catch (NpgsqlException) { }
            conn.Dispose();
        }

        internal SqlTriggerContext CurrentTrigger { get { return triggers.Count > 0 ? triggers[triggers.Count - 1].Context : null; } }

        /// <summary>The temp table behind inserted/deleted inside a trigger, else null.</summary>
        internal string TriggerTable(string word)
        {
            if (triggers.Count == 0) return null;
            if (string.Equals(word, "inserted", StringComparison.OrdinalIgnoreCase)) return triggers[triggers.Count - 1].Inserted;
            if (string.Equals(word, "deleted", StringComparison.OrdinalIgnoreCase)) return triggers[triggers.Count - 1].Deleted;
            return null;
        }

        /// <summary>Keeps the case a name was written in, so result columns read back as the schema spells them.</summary>
        public void RememberName(string name)
        {
            if (!nameCase.ContainsKey(name)) nameCase[name] = name;
        }

        readonly List<string> newColumns = new List<string>();

        /// <summary>A column name from DDL: kept in the database so that every session reads it back in this case.</summary>
        public void RememberColumn(string name)
        {
            if (nameCase.TryGetValue(name, out string known) && known == name) return;
            nameCase[name] = name;
            newColumns.Add(name);
        }

        // ---------- entry points ----------

        /// <summary>Runs a batch typed by the user: result sets and messages go to Output.</summary>
        public void Run(string batch)
        {
            Session saved = current;
            current = this;
            try
            {
                Frame frame = new Frame();
                RunBatch(batch, frame);
            }
            finally { current = saved ?? this; }
        }

        /// <summary>Runs a command sent by the back end's own code; its result sets come back to it.</summary>
        internal List<DataTable> RunForClient(string text, Dictionary<string, object> parameters, out int rows)
        {
            Frame frame = new Frame { Results = new List<DataTable>() };
            foreach (KeyValuePair<string, object> p in parameters)
                frame.Vars[p.Key] = new Variable { Value = p.Value is DBNull ? null : p.Value, PgType = PgTypeOf(p.Value) };
            try
            {
                RunBatch(text, frame);
            }
            catch (SqlException) { throw; }
            catch (SqlHostException ex) { throw new SqlException(ex.Message, ex.Number, ex); }
            catch (PostgresException ex) { throw ToSqlException(ex, null); }
            rows = frame.RowCount;
            return frame.Results;
        }

        static string PgTypeOf(object value)
        {
            switch (value)
            {
                case int _: return "integer";
                case long _: return "bigint";
                case short _: case byte _: return "smallint";
                case bool _: return "boolean";
                case decimal _: return "numeric";
                case double _: return "double precision";
                case DateTime _: return "timestamp(3)";
                case byte[] _: return "bytea";
                default: return null;
            }
        }

        internal static SqlException ToSqlException(PostgresException ex, string sql)
        {
            // SQL states missing from this list give 50000, which SQL Server keeps for messages
            // raised by user code, so a caller sees 50000 where SQL Server would give its own
            // error number.
            int number = 50000;
            switch (ex.SqlState)
            {
                case "42P01": number = 208; break;
                case "42703": number = 207; break;
                case "23505": number = 2627; break;
                case "23502": number = 515; break;
                case "22001": number = 8152; break;
                case "22P02": case "22007": case "22008": number = 245; break;
                case "42601": number = 102; break;
                case "42883": number = 4121; break;
                case "22012": number = 8134; break;
                case "42P07": number = 2714; break;
            }
            return new SqlException(ex.MessageText + (sql != null ? " [PostgreSQL: " + sql + "]" : ""), number, ex);
        }

        void RunBatch(string batch, Frame frame)
        {
            List<Stmt> stmts = Parser.Parse(Lexer.Tokenize(batch));
            foreach (Stmt s in stmts)
            {
                Exec(s, frame);
                if (frame.Returned) break;
            }
        }

        // ---------- statements ----------

        void Exec(Stmt s, Frame frame)
        {
            if (frame.Returned) return;
            switch (s)
            {
                case BlockStmt b:
                    foreach (Stmt x in b.Body)
                    {
                        Exec(x, frame);
                        if (frame.Returned) return;
                    }
                    return;
                case IfStmt i:
                    if (Condition(i.Cond, frame)) Exec(i.Then, frame);
                    else if (i.Else != null) Exec(i.Else, frame);
                    return;
                case WhileStmt w:
                    int guard = 0;
                    while (Condition(w.Cond, frame))
                    {
                        // SQL Server puts no limit on iterations, but here a loop whose condition
                        // has held a million times fails with 50000.
                        if (++guard > 1000000) throw new SqlHostException("WHILE loop ran too long.", 50000);
                        try { Exec(w.Body, frame); }
                        catch (BreakException br) { if (!br.Continue) break; }
                        if (frame.Returned) return;
                    }
                    return;
                case TryStmt tr:
                    try { Exec(tr.Try, frame); }
                    catch (Exception ex) when (ex is SqlHostException || ex is PostgresException || ex is SqlException)
                    {
                        frame.Error = ex is SqlException se ? se.Number : ex is SqlHostException he ? he.Number : 50000;
                        frame.Vars["@@error_message"] = new Variable { Value = ex.Message };
                        if (tr.Catch != null) Exec(tr.Catch, frame);
                    }
                    return;
                case SimpleStmt ss:
                    Simple(ss.Tokens, frame);
                    return;
            }
        }

        bool Condition(List<Token> cond, Frame frame)
        {
            string sql = Translate(frame, Prefix("SELECT CASE WHEN", cond, "THEN 1 ELSE 0 END"));
            object v = Scalar(sql);
            return Convert.ToInt32(v) == 1;
        }

        /// <summary>Translates a statement; CLR functions it calls per row get their values computed first.</summary>
        string Translate(Frame frame, List<Token> tk)
        {
            Translator tr = new Translator(this, frame);
            string sql = tr.Statement(tk);
            RunClrCalls(tr.Calls, frame);
            return sql;
        }

        static List<Token> Prefix(string before, List<Token> tokens, string after)
        {
            List<Token> list = Lexer.Tokenize(before);
            list.AddRange(tokens);
            list.AddRange(Lexer.Tokenize(after));
            return list;
        }

        void Simple(List<Token> tk, Frame frame)
        {
            Token a = tk[0];
            Token b = tk.Count > 1 ? tk[1] : null;
            if (a.Is("DECLARE")) { Declare(tk, frame); return; }
            // Only SET @var is carried out, so options such as XACT_ABORT or IDENTITY_INSERT have
            // no effect here, whereas SQL Server applies them to the session.
            if (a.Is("SET"))
            {
                if (b != null && b.Kind == TokKind.Var) { SetVar(tk, frame); return; }
                return; // SET NOCOUNT ON and the other session options
            }
            if (a.Is("PRINT"))
            {
                object v = Eval(tk, 1, tk.Count, frame);
                Output?.Message(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            if (a.Is("RETURN"))
            {
                if (tk.Count > 1) frame.ReturnValue = Eval(tk, 1, tk.Count, frame);
                frame.Returned = true;
                return;
            }
            if (a.Is("BREAK")) throw new BreakException();
            if (a.Is("CONTINUE")) throw new BreakException { Continue = true };
            // Transaction statements do nothing here, because each statement commits alone in
            // RunPg, so ROLLBACK does not undo earlier work as it does in SQL Server. WAITFOR does
            // not wait, and USE, GRANT and DENY change nothing.
            if (a.Is("BEGIN", "COMMIT", "ROLLBACK", "USE", "GRANT", "DENY", "WAITFOR") && !(b != null && b.Is("DIALOG", "CONVERSATION"))) return;
            if (a.Is("RAISERROR", "THROW")) { RaiseError(tk, frame); return; }
            if (a.Is("EXEC", "EXECUTE")) { ExecProc(tk, frame); return; }
            if (ExecCatalog(tk, frame)) return;
            if (ServiceBroker(tk, frame)) return;
            if (a.Is("SELECT") && SelectAssign(tk, frame)) return;
            Query(Translate(frame, tk), frame);
        }

        void Declare(List<Token> tk, Frame frame)
        {
            int k = 1;
            while (k < tk.Count)
            {
                string name = tk[k].Text;
                k++;
                if (k < tk.Count && tk[k].Is("AS")) k++;
                if (k < tk.Count && tk[k].Is("TABLE"))
                {
                    // DECLARE @t TABLE (...) is a temp table named after the variable
                    int close = CloseAt(tk, k + 1);
                    List<Token> create = Lexer.Tokenize("CREATE TABLE #" + name.Substring(1));
                    create.AddRange(tk.GetRange(k + 1, close - k));
                    Query("DROP TABLE IF EXISTS \"#" + name.Substring(1).ToLowerInvariant() + "\"", frame);
                    Query(Translate(frame, create), frame);
                    frame.Vars[name] = new Variable { PgType = "table", Value = "#" + name.Substring(1) };
                    k = close + 1;
                    if (k < tk.Count && tk[k].Kind == TokKind.Comma) k++;
                    continue;
                }
                // SQL Server supports cursors, but here declaring one fails with number 16916.
                if (k < tk.Count && tk[k].Is("CURSOR"))
                    throw new SqlHostException("Cursors are not supported by this stand-in.", 16916);
                int typeEnd = k + 1;
                if (typeEnd < tk.Count && tk[typeEnd].Kind == TokKind.LParen) typeEnd = CloseAt(tk, typeEnd) + 1;
                string pg = Translator.MapType(tk, k, typeEnd);
                Variable v = new Variable { PgType = pg };
                frame.Vars[name] = v;
                k = typeEnd;
                if (k < tk.Count && tk[k].IsOp("="))
                {
                    int end = k + 1, depth = 0;
                    while (end < tk.Count && !(depth == 0 && tk[end].Kind == TokKind.Comma))
                    {
                        if (tk[end].Kind == TokKind.LParen) depth++;
                        else if (tk[end].Kind == TokKind.RParen) depth--;
                        end++;
                    }
                    v.Value = ToType(Eval(tk, k + 1, end, frame), pg);
                    k = end;
                }
                if (k < tk.Count && tk[k].Kind == TokKind.Comma) k++;
            }
        }

        static int CloseAt(List<Token> tk, int open)
        {
            int depth = 0;
            for (int k = open; k < tk.Count; k++)
            {
                if (tk[k].Kind == TokKind.LParen) depth++;
                else if (tk[k].Kind == TokKind.RParen) { depth--; if (depth == 0) return k; }
            }
            throw new SqlHostException("Incorrect syntax: missing ')'.", 102);
        }

        void SetVar(List<Token> tk, Frame frame)
        {
            Variable v = frame.Find(tk[1].Text);
            if (v == null) throw new SqlHostException("Must declare the scalar variable \"" + tk[1].Text + "\".", 137);
            string op = tk[2].Text;
            object value = Eval(tk, 3, tk.Count, frame);
            // Only += and -= combine with the old value. SQL Server also has *= and other compound
            // forms, but SET @x *= 2 stores 2 here, because that op falls through to plain
            // assignment.
            if (op == "+=") value = Scalar("SELECT " + Translator.ValueSql(v.Value, v.PgType) + " + " + Translator.ValueSql(value, null));
            else if (op == "-=") value = Scalar("SELECT " + Translator.ValueSql(v.Value, v.PgType) + " - " + Translator.ValueSql(value, null));
            v.Value = ToType(value, v.PgType);
        }

        /// <summary>SELECT @a = expr, @b = expr FROM ...: the last row's values go to the variables.</summary>
        bool SelectAssign(List<Token> tk, Frame frame)
        {
            int k = 1;
            if (k < tk.Count && tk[k].Is("DISTINCT")) k++;
            if (k < tk.Count && tk[k].Is("TOP")) { k++; k = tk[k].Kind == TokKind.LParen ? CloseAt(tk, k) + 1 : k + 1; }
            if (!(k + 1 < tk.Count && tk[k].Kind == TokKind.Var && tk[k + 1].IsOp("="))) return false;
            List<Token> rewritten = tk.GetRange(0, k);
            List<string> targets = new List<string>();
            int depth = 0;
            for (int j = k; j < tk.Count; j++)
            {
                Token x = tk[j];
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
                if (depth == 0 && x.Kind == TokKind.Var && j + 1 < tk.Count && tk[j + 1].IsOp("=") && (j == k || tk[j - 1].Kind == TokKind.Comma))
                {
                    targets.Add(x.Text);
                    j++;
                    continue;
                }
                rewritten.Add(x);
            }
            DataTable table = Table(Translate(frame, rewritten), frame);
            frame.RowCount = table.Rows.Count;
            if (table.Rows.Count == 0) return true;
            DataRow last = table.Rows[table.Rows.Count - 1];
            for (int j = 0; j < targets.Count; j++)
            {
                Variable v = frame.Find(targets[j]);
                if (v == null) throw new SqlHostException("Must declare the scalar variable \"" + targets[j] + "\".", 137);
                v.Value = ToType(last[j], v.PgType);
            }
            return true;
        }

        void RaiseError(List<Token> tk, Frame frame)
        {
            int open = 1;
            List<object> args = new List<object>();
            if (tk.Count > 1 && tk[1].Kind == TokKind.LParen)
            {
                int close = CloseAt(tk, 1);
                int s = 2, depth = 0;
                for (int j = 2; j <= close; j++)
                {
                    if (tk[j].Kind == TokKind.LParen) depth++;
                    else if (tk[j].Kind == TokKind.RParen && depth > 0) { depth--; continue; }
                    if ((tk[j].Kind == TokKind.Comma && depth == 0) || j == close)
                    {
                        args.Add(Eval(tk, s, j, frame));
                        s = j + 1;
                    }
                }
            }
            else if (tk.Count > 1)
            {
                args.Add(Eval(tk, open, tk.Count, frame));
            }
            // Only the message and the severity are used. Printf-style arguments are not
            // substituted, and a numeric first argument becomes the message text as it stands,
            // whereas SQL Server looks it up in sys.messages.
            string message = args.Count > 0 ? Convert.ToString(args[0], CultureInfo.InvariantCulture) : "";
            int severity = args.Count > 1 ? Convert.ToInt32(args[1]) : 16;
            // THROW 50001, 'msg', 1 has no parentheses, so the whole list goes to Eval, which
            // keeps only the first value. It therefore raises the message "50001" with number
            // 50000, where SQL Server raises number 50001 with the message msg. A bare THROW,
            // which SQL Server uses to rethrow inside CATCH, raises an empty message here.
            if (tk[0].Is("THROW") && args.Count > 1) { message = Convert.ToString(args[1]); severity = 16; }
            if (severity <= 10)
                Output?.Message(message);
            else
                throw new SqlHostException(message, 50000);
        }

        // ---------- running PostgreSQL ----------

        /// <summary>Evaluates the T-SQL expression tk[from, to) to a value.</summary>
        internal object Eval(List<Token> tk, int from, int to, Frame frame)
        {
            if (to - from == 1 && tk[from].Kind == TokKind.Str) return tk[from].Text;
            if (to - from == 1 && tk[from].Kind == TokKind.Var && !tk[from].Text.StartsWith("@@"))
            {
                Variable v = frame.Find(tk[from].Text);
                if (v == null) throw new SqlHostException("Must declare the scalar variable \"" + tk[from].Text + "\".", 137);
                return v.Value;
            }
            List<Token> sel = Lexer.Tokenize("SELECT");
            sel.AddRange(tk.GetRange(from, to - from));
            object value = Scalar(Translate(frame, sel));
            return value is DBNull ? null : value;
        }

        object Scalar(string sql)
        {
            DataTable table = Table(sql, null);
            if (table.Rows.Count == 0 || table.Columns.Count == 0) return null;
            return table.Rows[0][0];
        }

        DataTable Table(string sql, Frame frame)
        {
            List<DataTable> tables = RunPg(sql, out int rows);
            return tables.Count > 0 ? tables[0] : new DataTable();
        }

        /// <summary>Runs translated SQL; result sets go to the frame's caller or to Output.</summary>
        internal void Query(string sql, Frame frame)
        {
            List<DataTable> tables = RunPg(sql, out int rows);
            if (newColumns.Count > 0)
            {
                string values = string.Join(", ", newColumns.Select(n => "(" + Translator.Lit(n) + ", " + Translator.Lit(n) + ")"));
                newColumns.Clear();
                RunPg("insert into sys.column_names values " + values + " on conflict (name) do update set cased = excluded.cased", out int ignored);
            }
            frame.RowCount = rows >= 0 ? rows : 0;
            foreach (DataTable table in tables)
            {
                frame.RowCount = table.Rows.Count;
                if (frame.Results != null) frame.Results.Add(table);
                else Output?.Rows(table);
            }
        }

        List<DataTable> RunPg(string sql, out int rows)
        {
            List<DataTable> tables = new List<DataTable>();
            List<string> saved = pendingFires;
            pendingFires = new List<string>();
            List<string> fires = null;
            // As SQL Server does, a statement sent outside a transaction commits with its triggers' work or not at all;
            // one sent inside (by a trigger) is undone alone when it fails, so its caller may catch the error and go on.
            bool outer = pgDepth == 0;
            string savepoint = outer ? null : "s" + (++savepoints);
            pgDepth++;
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand((outer ? "BEGIN; " : "SAVEPOINT " + savepoint + "; ") + sql, conn))
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            tables.Add(Load(reader));
                    } while (reader.NextResult());
                    rows = reader.RecordsAffected;
                }
                fires = pendingFires;
                pendingFires = saved;
                foreach (string fire in fires)
                    Fire(fire);
                if (outer) Command("COMMIT");
            }
            catch (Exception ex)
            {
                if (fires == null) pendingFires = saved;
                Command(outer ? "ROLLBACK" : "ROLLBACK TO SAVEPOINT " + savepoint);
                if (ex is PostgresException pg) throw ToSqlException(pg, sql);
                throw;
            }
            finally
            {
                pgDepth--;
            }
            return tables;
        }

        int pgDepth, savepoints;

        void Command(string sql)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        DataTable Load(NpgsqlDataReader reader)
        {
            DataTable table = new DataTable("Table");
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                if (name == "?column?") name = "Column" + (i + 1);
                if (nameCase.TryGetValue(name, out string cased)) name = cased;
                string unique = name;
                for (int n = 1; table.Columns.Contains(unique) && table.Columns[unique].ColumnName.Equals(unique, StringComparison.OrdinalIgnoreCase); n++)
                    unique = name + n;
                Type type = reader.GetFieldType(i);
                // SqlDataReader returns uniqueidentifier values as Guid, but here they come back
                // as upper-case strings, so casting a read value to Guid throws
                // InvalidCastException.
                if (type == typeof(Guid)) type = typeof(string);
                table.Columns.Add(unique, type);
            }
            object[] values = new object[reader.FieldCount];
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object v = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    if (v is Guid g) v = g.ToString().ToUpperInvariant();
                    values[i] = v;
                }
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }

        /// <summary>Converts a value read back from PostgreSQL to the .NET type of a declared variable.</summary>
        internal static object ToType(object value, string pgType)
        {
            if (value == null || value is DBNull) return null;
            if (pgType == null) return value;
            Type type = Translator.NetType(pgType);
            if (type == typeof(string))
            {
                if (value is bool b) return b ? "1" : "0";
                if (value is DateTime d) return d.ToString("MMM d yyyy h:mmtt", CultureInfo.InvariantCulture);
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool))
            {
                // Here every string other than "1" or "true" (any case) gives false, whereas SQL
                // Server fails to convert text such as 'abc' to bit.
                if (value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            // A string becomes its UTF-8 bytes here, whereas SQL Server's conversion to varbinary
            // keeps the string's own encoding (UTF-16 for nvarchar), so the bytes differ for any
            // nvarchar value and for non-ASCII varchar text.
            if (type == typeof(byte[])) return value is string text ? System.Text.Encoding.UTF8.GetBytes(text) : value;
            if (value is bool bb) value = bb ? 1 : 0;
            if (type == typeof(int) || type == typeof(long) || type == typeof(short))
            {
                decimal m = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return Convert.ChangeType(decimal.Truncate(m), type, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        // ---------- triggers ----------

        void Fire(string notice)
        {
            string[] parts = notice.Split('|');
            string name = parts[1];
            string op = parts[2];
            string ins = parts[3];
            string del = parts[4];
            try
            {
                // only direct recursion is held back (RECURSIVE_TRIGGERS off); other nesting goes on to 32 levels
                if (triggers.Count > 0 && string.Equals(triggers[triggers.Count - 1].Name, name, StringComparison.OrdinalIgnoreCase))
                    return;
                if (triggers.Count >= 32)
                    throw new SqlHostException("Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).", 217);
                var info = Lookup(name, "TA");
                if (info.cls == null) return;
                System.Reflection.MethodInfo method = FindMethod(info.cls, info.method);
                TriggerAction action = op == "INSERT" ? TriggerAction.Insert : op == "UPDATE" ? TriggerAction.Update : TriggerAction.Delete;
                triggers.Add(new TriggerFrame { Name = name, Inserted = ins, Deleted = del, Context = new SqlTriggerContext(action) });
                try
                {
                    Invoke(method, new object[0], name);
                }
                finally
                {
                    triggers.RemoveAt(triggers.Count - 1);
                }
            }
            finally
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("DROP TABLE IF EXISTS \"" + ins + "\", \"" + del + "\"", conn))
                    cmd.ExecuteNonQuery();
            }
        }
    }
}
