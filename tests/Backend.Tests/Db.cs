// The tests' one fixture: a database of its own for each test, copied from one that the back end is deployed on,
// and T-SQL run through the console's session path (Shell).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SqlHost;
using SqlHost.Console;
using Xunit;

namespace Backend.Tests
{
    public sealed class Db : IDisposable
    {
        static readonly object gate = new object();
        static bool deployed;
        // one base database per checkout, so that test runs in two checkouts don't share it
        static readonly string Base = "backend_test_base_" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(AppContext.BaseDirectory))).Substring(0, 8).ToLowerInvariant();
        readonly string name;
        public Shell Shell { get; }

        public Db()
        {
            lock (gate)
            {
                if (!deployed)
                {
                    using (Shell shell = new Shell(Base, true, null)) { }
                    deployed = true;
                }
                name = "backend_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                Deployer.CopyDatabase(Base, name);
            }
            Shell = new Shell(name, false, null, false);
        }

        /// <summary>Runs T-SQL; fails the test on an error. Returns the first result set, if any.</summary>
        public DataTable Run(string sql)
        {
            bool ok = Shell.RunScript(sql);
            Assert.True(ok, string.Join(Environment.NewLine, Shell.Messages));
            return Shell.Tables.Count > 0 ? Shell.Tables[0] : null;
        }

        /// <summary>Runs T-SQL that must end within the given seconds; fails the test when it does not (a loop that never ends).</summary>
        public DataTable RunWithin(int seconds, string sql)
        {
            System.Threading.Tasks.Task<DataTable> run = System.Threading.Tasks.Task.Run(() => Run(sql));
            Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "still running after " + seconds + " s: " + sql);
            return run.Result;
        }

        /// <summary>Runs T-SQL that must fail; returns the error text.</summary>
        public string Fails(string sql)
        {
            Assert.False(Shell.RunScript(sql));
            return string.Join(Environment.NewLine, Shell.Messages);
        }

        /// <summary>The first column of the first row of the query.</summary>
        public object Value(string sql)
        {
            DataTable t = Run(sql);
            Assert.NotNull(t);
            Assert.True(t.Rows.Count > 0, "no rows from: " + sql);
            return t.Rows[0][0];
        }

        public void Dispose()
        {
            Shell.Dispose();
            Deployer.DropDatabase(name);
        }
    }
}
