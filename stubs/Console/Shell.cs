// The start's session: creates the database when it is missing, deploys the back end on it and runs T-SQL
// batches, printing result sets, messages and errors as sqlcmd does. The tests run T-SQL through it too.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlHost.Console
{
    public sealed class Shell : IOutput, IDisposable
    {
        readonly TextWriter writer;
        public Session Session { get; }
        /// <summary>The result sets of the last Run.</summary>
        public List<DataTable> Tables { get; } = new List<DataTable>();
        /// <summary>The messages (PRINT, Pipe.Send) and errors of the last Run.</summary>
        public List<string> Messages { get; } = new List<string>();

        public Shell(string database, bool reset, TextWriter writer) : this(database, reset, writer, true) { }

        /// <summary>Opens a session on the database; deploy is false where the database was copied from one the back end is deployed on.</summary>
        public Shell(string database, bool reset, TextWriter writer, bool deploy)
        {
            this.writer = writer;
            if (deploy)
                Deployer.EnsureDatabase(database, Path.Combine(AppContext.BaseDirectory, "schema.sql"), reset, this);
            Session = new Session(Deployer.ConnectionString(database), this);
            if (deploy)
                Deployer.DeployAssembly(Session, typeof(globals).Assembly);
            else
                Session.Assemblies.Add(typeof(globals).Assembly);
        }

        public void Message(string text)
        {
            Messages.Add(text);
            writer?.WriteLine(text);
        }

        public void Rows(DataTable table)
        {
            Tables.Add(table);
            if (writer == null) return;
            List<string> names = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName.StartsWith("Column") ? "" : c.ColumnName).ToList();
            List<string[]> rows = table.Rows.Cast<DataRow>().Select(r => table.Columns.Cast<DataColumn>().Select(c => Format(r[c])).ToArray()).ToList();
            int[] widths = names.Select((n, i) => Math.Min(60, Math.Max(n.Length, rows.Count == 0 ? 1 : rows.Max(r => r[i].Length)))).ToArray();
            writer.WriteLine(string.Join(" ", names.Select((n, i) => n.PadRight(widths[i]))));
            writer.WriteLine(string.Join(" ", widths.Select(w => new string('-', w))));
            foreach (string[] r in rows)
                writer.WriteLine(string.Join(" ", r.Select((v, i) => v.PadRight(widths[i]))));
            writer.WriteLine();
            writer.WriteLine("(" + table.Rows.Count + " row" + (table.Rows.Count == 1 ? "" : "s") + " affected)");
        }

        static string Format(object v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (v is bool b) return b ? "1" : "0";
            if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (v is byte[] bytes) return "0x" + Convert.ToHexString(bytes);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Runs one batch; an error is printed as sqlcmd prints it and returned as false.</summary>
        public bool Run(string batch)
        {
            Tables.Clear();
            Messages.Clear();
            try
            {
                Session.Run(batch);
                return true;
            }
            catch (Exception ex) when (ex is SqlException || ex is SqlHostException)
            {
                int number = ex is SqlException se ? se.Number : ((SqlHostException)ex).Number;
                Message("Msg " + number + ", Level 16: " + ex.Message);
                return false;
            }
        }

        /// <summary>Runs a script whose batches end at GO lines.</summary>
        public bool RunScript(string script)
        {
            bool ok = true;
            foreach (string batch in Lexer.SplitBatches(script))
                ok &= Run(batch);
            return ok;
        }

        public void Dispose() { Session.Dispose(); }
    }
}
