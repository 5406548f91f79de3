// The start program: works as sqlcmd does over the SQL Server stand-in.
//   backend-sqlcmd [-d database] [-reset] [-Q "T-SQL"] [-i file]   (no -Q or -i: reads batches from standard input, GO ends a batch)
using System;
using System.IO;
using System.Text;

namespace SqlHost.Console
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string database = Environment.GetEnvironmentVariable("BACKEND_DB") ?? "backend";
            string query = null, file = null;
            bool reset = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-d": database = args[++i]; break;
                    case "-Q": case "-q": query = args[++i]; break;
                    case "-i": file = args[++i]; break;
                    case "-reset": reset = true; break;
                    default:
                        System.Console.Error.WriteLine("usage: backend-sqlcmd [-d database] [-reset] [-Q \"T-SQL\"] [-i file]");
                        return 2;
                }
            }
            using (Shell shell = new Shell(database, reset, System.Console.Out))
            {
                if (query != null) return shell.RunScript(query) ? 0 : 1;
                if (file != null) return shell.RunScript(File.ReadAllText(file)) ? 0 : 1;
                bool ok = true;
                StringBuilder batch = new StringBuilder();
                bool interactive = !System.Console.IsInputRedirected;
                if (interactive) System.Console.Write("1> ");
                string line;
                int n = 1;
                while ((line = System.Console.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Equals("exit", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("quit", StringComparison.OrdinalIgnoreCase))
                        break;
                    if (trimmed.Equals("GO", StringComparison.OrdinalIgnoreCase))
                    {
                        ok &= shell.Run(batch.ToString());
                        batch.Clear();
                        n = 0;
                    }
                    else
                        batch.AppendLine(line);
                    if (interactive) System.Console.Write((++n) + "> ");
                }
                if (batch.ToString().Trim().Length > 0) ok &= shell.Run(batch.ToString());
                return ok ? 0 : 1;
            }
        }
    }
}
