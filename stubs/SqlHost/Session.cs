// Stand-in for SQL Server's session: one PostgreSQL connection per caller, T-SQL batches run through the
// interpreter, CLR procedures, functions and triggers of the deployed assembly called as SQL Server would.
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

namespace SqlHost
{
    /// <summary>Where a session's result sets and messages go (the console prints them, tests keep them).</summary>
    public interface IOutput
    {
        void Message(string text);
        void Rows(DataTable table);
    }

    public sealed partial class Session
    {
        [ThreadStatic] static Session current;
        public static Session Current { get { return current; } }
        public IOutput Output { get; set; }
        internal SqlTriggerContext CurrentTrigger { get { return null; } }

        internal List<DataTable> RunForClient(string text, Dictionary<string, object> parameters, out int rows)
        {
            throw new NotImplementedException();
        }
    }
}
