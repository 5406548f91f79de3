// Stand-in for the parts of Microsoft.SqlServer.Server that SQL Server's CLR host supplies
// (the attributes not served by the Microsoft.SqlServer.Server package, SqlContext, SqlPipe, SqlTriggerContext).
using System;
using System.Data;
using System.Data.SqlClient;
using SqlHost;

namespace Microsoft.SqlServer.Server
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SqlProcedureAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SqlTriggerAttribute : Attribute
    {
        public string Name { get; set; }
        public string Target { get; set; }
        public string Event { get; set; }
    }

    public enum TriggerAction
    {
        Invalid = 0, Insert = 1, Update = 2, Delete = 3
    }

    public sealed class SqlTriggerContext
    {
        internal SqlTriggerContext(TriggerAction action) { TriggerAction = action; }
        public TriggerAction TriggerAction { get; }
    }

    public sealed class SqlPipe
    {
        internal SqlPipe() { }
        public bool IsSendingResults { get { return false; } }
        /// <summary>A message to the caller (PRINT).</summary>
        public void Send(string message)
        {
            Session.Current.Output.Message(message);
        }
        public void Send(SqlDataReader reader)
        {
            Session.Current.Output.Rows(reader.Table);
        }
        /// <summary>Runs the command and sends its rows to the caller.</summary>
        public void ExecuteAndSend(SqlCommand command)
        {
            foreach (DataTable table in command.ExecuteTables())
                Session.Current.Output.Rows(table);
        }
    }

    public static class SqlContext
    {
        static readonly SqlPipe pipe = new SqlPipe();
        public static bool IsAvailable { get { return Session.Current != null; } }
        public static SqlPipe Pipe { get { return pipe; } }
        public static SqlTriggerContext TriggerContext { get { return Session.Current?.CurrentTrigger; } }
    }
}
