// Stand-in for System.Data.SqlClient as the back end uses it inside SQL Server: the context connection
// ("context connection=true") shares the caller's session; commands run their T-SQL through SqlHost.Session,
// which turns it into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Data;
using SqlHost;

namespace System.Data.SqlClient
{
    public sealed class SqlException : Exception
    {
        public SqlException(string message, int number, Exception inner) : base(message, inner) { Number = number; }
        public int Number { get; }
        /// <summary>
        /// Class is fixed at 16 here; the real SqlException reports the severity of the error the
        /// server raised.
        /// </summary>
        public int Class { get { return 16; } }
    }

    public sealed class SqlConnection : IDisposable
    {
        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; set; }
        public ConnectionState State { get; private set; } = ConnectionState.Closed;
        /// <summary>
        /// Open ignores ConnectionString and only needs a current Session, so any string opens it;
        /// the real class connects to what the string names.
        /// </summary>
        public void Open()
        {
            if (Session.Current == null)
                throw new InvalidOperationException("The context connection is only available inside a call from the database.");
            State = ConnectionState.Open;
        }
        public void Close() { State = ConnectionState.Closed; }
        public void Dispose() { Close(); }
        public SqlCommand CreateCommand() { return new SqlCommand("", this); }
    }

    public sealed class SqlParameter
    {
        public SqlParameter() { }
        public SqlParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
        public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public int Size { get; set; }
    }

    public sealed class SqlParameterCollection : List<SqlParameter>
    {
        public new SqlParameter Add(SqlParameter parameter) { base.Add(parameter); return parameter; }
        public SqlParameter Add(string name, SqlDbType dbType) { return Add(new SqlParameter(name, dbType)); }
        public SqlParameter AddWithValue(string name, object value) { return Add(new SqlParameter(name, value)); }
        /// <summary>
        /// A name not in the collection gives null here, where the real collection throws
        /// IndexOutOfRangeException.
        /// </summary>
        public SqlParameter this[string name] { get { return Find(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase)); } }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() { }
        public SqlCommand(string commandText) { CommandText = commandText; }
        public SqlCommand(string commandText, SqlConnection connection) { CommandText = commandText; Connection = connection; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlConnection Connection { get; set; }
        public int CommandTimeout { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>
        /// Every parameter goes in as an input value, and no output or return value is written back
        /// after the call, unlike the real command.
        /// </summary>
        Dictionary<string, object> ParameterValues()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlParameter p in Parameters)
            {
                string name = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                values[name] = p.Value ?? DBNull.Value;
            }
            return values;
        }

        /// <summary>Runs the batch and returns every result set it produced.</summary>
        public List<DataTable> ExecuteTables()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            string text = CommandType == CommandType.StoredProcedure ? "exec " + CommandText : CommandText;
            return Session.Current.RunForClient(text, ParameterValues(), out int rows);
        }

        public int ExecuteNonQuery()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            // Unlike ExecuteTables, this adds no exec for CommandType.StoredProcedure, so the name
            // runs as plain text; the real ExecuteNonQuery calls the procedure.
            Session.Current.RunForClient(CommandText, ParameterValues(), out int rows);
            return rows;
        }

        public object ExecuteScalar()
        {
            List<DataTable> tables = ExecuteTables();
            if (tables.Count == 0 || tables[0].Rows.Count == 0 || tables[0].Columns.Count == 0)
                return null;
            return tables[0].Rows[0][0];
        }

        public SqlDataReader ExecuteReader()
        {
            List<DataTable> tables = ExecuteTables();
            // The reader holds only the first result set and has no NextResult, where the real
            // reader can move on to later sets.
            return new SqlDataReader(tables.Count > 0 ? tables[0] : new DataTable());
        }

        public void Dispose() { }
    }

    /// <summary>A reader over a result set that the command has already read in full.</summary>
    public sealed class SqlDataReader : IDisposable
    {
        readonly DataTableReader reader;
        internal SqlDataReader(DataTable table) { Table = table; reader = table.CreateDataReader(); }
        internal DataTable Table { get; }
        public bool HasRows { get { return Table.Rows.Count > 0; } }
        public int FieldCount { get { return Table.Columns.Count; } }
        public bool Read() { return reader.Read(); }
        public object this[int i] { get { return reader[i]; } }
        public object this[string name] { get { return reader[name]; } }
        public string GetName(int i) { return reader.GetName(i); }
        public int GetOrdinal(string name) { return reader.GetOrdinal(name); }
        public object GetValue(int i) { return reader.GetValue(i); }
        public bool IsDBNull(int i) { return reader.IsDBNull(i); }
        public string GetString(int i) { return reader.GetString(i); }
        public int GetInt32(int i) { return reader.GetInt32(i); }
        public bool GetBoolean(int i) { return reader.GetBoolean(i); }
        public decimal GetDecimal(int i) { return reader.GetDecimal(i); }
        public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }
        public void Close() { reader.Close(); }
        public void Dispose() { reader.Dispose(); }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        public SqlDataAdapter() { }
        public SqlDataAdapter(SqlCommand selectCommand) { SelectCommand = selectCommand; }
        public SqlCommand SelectCommand { get; set; }

        /// <summary>Adds one table per result set, named srcTable, srcTable1, srcTable2 ...</summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            List<DataTable> tables = SelectCommand.ExecuteTables();
            int rows = 0;
            for (int i = 0; i < tables.Count; i++)
            {
                string name = i == 0 ? srcTable : srcTable + i.ToString();
                if (dataSet.Tables.Contains(name))
                {
                    dataSet.Tables[name].Merge(tables[i], false, MissingSchemaAction.Add);
                }
                else
                {
                    tables[i].TableName = name;
                    dataSet.Tables.Add(tables[i]);
                }
                rows += tables[i].Rows.Count;
            }
            return rows;
        }

        public int Fill(DataSet dataSet) { return Fill(dataSet, "Table"); }

        public int Fill(DataTable dataTable)
        {
            List<DataTable> tables = SelectCommand.ExecuteTables();
            if (tables.Count == 0)
                return 0;
            dataTable.Merge(tables[0], false, MissingSchemaAction.Add);
            return tables[0].Rows.Count;
        }

        public void Dispose() { }
    }

    public sealed class SqlCommandBuilder
    {
        public string QuoteIdentifier(string unquotedIdentifier)
        {
            return "[" + unquotedIdentifier.Replace("]", "]]") + "]";
        }
        public string UnquoteIdentifier(string quotedIdentifier)
        {
            if (quotedIdentifier.StartsWith("[") && quotedIdentifier.EndsWith("]") && quotedIdentifier.Length >= 2)
                return quotedIdentifier.Substring(1, quotedIdentifier.Length - 2).Replace("]]", "]");
            return quotedIdentifier;
        }
    }
}
