/*
 * Static helpers for SQL CLR code running inside SQL Server. Every method opens the in-process
 * context connection and runs text SQL, returning DataSets, DataTables or single DataRows, or
 * executing statements with no result. Most readers and writers share one pattern: up to three
 * attempts, with the first failure reported through SqlContext.Pipe; after three ordinary
 * failures, that first exception is logged through dbglobals.writeELog and rethrown. Record
 * insert, update, copy and new-record routines build their SQL from column lists found by
 * getFieldList, which reads a table's schema from an empty result. Positional parameters are
 * always named @p1, @p2 and so on, in list order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.Collections.Generic;

public class dbRoutines
{
	/// <summary>
	/// Runs the query and fills a DataSet table named TABLE. It returns null when no result table
	/// was created. A query that returns a schema but no rows still yields a non-null set with an
	/// empty table, and getFieldList relies on this.
	/// </summary>
	public static DataSet GetDataSet(string mySQL)
	{
		int tryCount = 0;
		bool rb = false;
		string errorString = "";

		SqlDataAdapter dAdapt = new SqlDataAdapter();
		DataSet dSet = new DataSet();
		SqlException lastException = null;


		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{

			// Prefixing SET NOCOUNT ON stops row-count messages from being sent with the results;
			// mySQL is appended unchanged, so it must be complete SQL.
			SqlCommand mycommand = new SqlCommand("SET NOCOUNT ON; " + mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			dAdapt.SelectCommand = mycommand;
			myConn.Open();

			// At most three Fill attempts. Trace with three ordinary failures: attempt 0 sends the
			// message and saves the exception, attempt 1 only counts, and attempt 2 sets rb. The
			// first exception is then logged and rethrown after the connection closes. A success
			// at any attempt sets tryCount to 3 to leave the loop.
			while (tryCount < 3)
			{
				try
				{
					dAdapt.Fill(dSet, "TABLE");
					tryCount = 3;
				}
				catch (SqlException sqlEx)
				{
					if (tryCount == 0)
					{
						// Only the first failure is reported to the client, with the message cut
						// to its first 2000 characters and followed by the query text.
						if (sqlEx.Message.Length > 2000)
							SqlContext.Pipe.Send("Error GetDataSet - Error is: " + sqlEx.Message.Substring(0, 2000) + " on query" + mySQL);
						else
							SqlContext.Pipe.Send("Error GetDataSet - Error is: " + sqlEx.Message + " on query" + mySQL);
					}
					// These two error numbers end the loop at once with rb false, so the method
					// neither logs nor throws and returns null when no table was filled.
					if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
					{
						tryCount = 3;
						rb = false;
					}
					else if (tryCount == 2)
					{
						rb = true;
					}
					else if (tryCount == 0)
					{
						lastException = sqlEx;
						errorString = sqlEx.Message;
					}
					tryCount = tryCount + 1;
				}
			}
			myConn.Close();
		}
		// The exception saved on the first attempt is rethrown, after writeELog has recorded it
		// with the query.
		if (rb == true)
		{
			dbglobals.writeELog(mySQL, "Get DataSet" + errorString, lastException);
			throw lastException;
		}
		// DataTableCollection name lookup falls back to a case-insensitive match, so the TABLE
		// filled above is found as Table.
		if (dSet.Tables == null || dSet.Tables["Table"] == null || dSet.Tables.Count == 0)
			return null;
		else
			return dSet;
	}
	/// <summary>
	/// Same retry and reporting scheme as GetDataSet, but fills a standalone DataTable and returns
	/// null when the query produced no rows, so an empty result and a stopped error look the same
	/// to the caller.
	/// </summary>
	public static DataTable GetDataTable(string mySQL)
	{
		int tryCount = 0;
		string errorString = "";
		bool rb = false;
		SqlException lastException = null;

		SqlDataAdapter dAdapt = new SqlDataAdapter();
		DataTable dTable = new DataTable();

		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand("SET NOCOUNT ON; " + mySQL, myConn);
			mycommand.CommandType = CommandType.Text;

			dAdapt.SelectCommand = mycommand;
			myConn.Open();

			while (tryCount < 3)
			{
				try
				{
					dAdapt.Fill(dTable);
					tryCount = 3;
				}
				catch (SqlException sqlEx)
				{
					if (tryCount == 0)
					{
						if (sqlEx.Message.Length > 2000)
							SqlContext.Pipe.Send("Error GetDataTable - Error is: " + sqlEx.Message.Substring(0, 2000) + " on query" + mySQL);
						else
							SqlContext.Pipe.Send("Error GetDataTable - Error is: " + sqlEx.Message + " on query" + mySQL);
					}
					if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
					{
						tryCount = 3;
						rb = false;
					}
					else if (tryCount == 2)
					{
						rb = true;
					}
					else if (tryCount == 0)
					{
						lastException = sqlEx;
						errorString = sqlEx.Message;
					}
					tryCount = tryCount + 1;
				}
			}
			myConn.Close();
		}
		if (rb == true)
		{
			dbglobals.writeELog(mySQL, "Get Data Table" + errorString, lastException);
			throw lastException;
		}
		if (dTable == null || dTable == null || dTable.Rows.Count == 0)
			return null;
		else
			return dTable;
	}


	/// <summary>
	/// Streams the query's results straight to the calling client through the pipe; nothing is
	/// returned, there is no retry and exceptions propagate to the caller.
	/// </summary>
	public static void SelectQuery(string mySQL)
	{
		using (SqlConnection myConn = new SqlConnection("context connection=true"))
		{
			SqlCommand mycommand = new SqlCommand("SET NOCOUNT ON; " + mySQL, myConn);
			myConn.Open();
			SqlContext.Pipe.ExecuteAndSend(mycommand);
			myConn.Close();
		}
	}
	/// <summary>
	/// Runs a statement without parameters and without the NOCOUNT prefix, using the shared
	/// three-attempt scheme; MaxSize -1 declares the argument as unlimited length when the method
	/// is exposed to SQL.
	/// </summary>
	public static void ExecQuery([SqlFacet(MaxSize = -1)] string mySQL)
	{

		int tryCount = 0;
		string errorString = "";
		bool rb = false;
		SqlException lastException = null;

		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{

			SqlCommand mycommand = new SqlCommand(mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			myConn.Open();
			while (tryCount < 3)
			{
				try
				{
					mycommand.ExecuteNonQuery();
					tryCount = 3;
				}
				catch (SqlException sqlEx)
				{
					if (tryCount == 0)
					{
						if (sqlEx.Message.Length > 2000)
							SqlContext.Pipe.Send("Error ExecQuery - Error is: " + sqlEx.Message.Substring(0, 2000) + " on query" + mySQL);
						else
							SqlContext.Pipe.Send("Error ExecQuery - Error is: " + sqlEx.Message + " on query" + mySQL);
					}
					if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
					{
						tryCount = 3;
						rb = false;
					}
					else if (tryCount == 2)
					{
						rb = true;
					}
					else if (tryCount == 0)
					{
						lastException = sqlEx;
						errorString = sqlEx.Message;
					}
					tryCount = tryCount + 1;
				}
			}
			myConn.Close();
		}
		if (rb == true)
		{
			dbglobals.writeELog(mySQL, "Exec query " + errorString, lastException);
			throw lastException;
		}

	}
	/// <summary>
	/// One attempt only. Any exception, not just SqlException, is reported through the pipe with
	/// its type name and then swallowed, so the caller never learns of the failure.
	/// </summary>
	public static void ExecLibQuery([SqlFacet(MaxSize = -1)] string mySQL)
	{
		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand(mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			myConn.Open();
			try
			{
				mycommand.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				SqlContext.Pipe.Send("Error Executing Query " + ex.GetType().ToString() + " " + ex.Message + " on " + mySQL);
			}
			finally
			{
				myConn.Close();
			}
		}
	}
	/// <summary>
	/// Behaves exactly like ExecLibQuery and differs only in the message prefix.
	/// </summary>
	public static void TestQuery(string mySQL)
	{
		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand(mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			myConn.Open();
			try
			{
				mycommand.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				SqlContext.Pipe.Send("Error Testing Query " + ex.GetType().ToString() + " " + ex.Message + " on " + mySQL);
			}
			finally
			{
				myConn.Close();
			}
		}
	}
	/// <summary>
	/// The name is quoted by globals.QuotedStr for the lookup in sys.triggers but placed as-is
	/// after DROP TRIGGER, so it must already be a valid identifier. Errors go through ExecQuery's
	/// retry and rethrow.
	/// </summary>
	public static void DropTrigger(string triggerName)
	{
		dbRoutines.ExecQuery("IF Exists(Select OBJECT_ID from sys.Triggers where name = " + globals.QuotedStr(triggerName)
			+ ") Drop Trigger " + triggerName);
	}

	/// <summary>
	/// Same pattern as DropTrigger, against sys.service_queues; the parameter holds the queue name.
	/// </summary>
	public static void DropQueue(string triggerName)
	{
		dbRoutines.ExecQuery("IF Exists(Select OBJECT_ID from sys.service_queues where name = " + globals.QuotedStr(triggerName)
			+ ") Drop  queue " + triggerName);
	}
	/// <summary>
	/// Same pattern against sys.services, dropping a Service Broker service by name.
	/// </summary>
	public static void DropService(string triggerName)
	{
		dbRoutines.ExecQuery("IF Exists(Select Service_ID from sys.services where name = " + globals.QuotedStr(triggerName)
			+ ") Drop  service " + triggerName);
	}
	/// <summary>
	/// OBJECT_ID does the existence check, so the name may be schema-qualified; DropFunction
	/// follows the same pattern.
	/// </summary>
	public static void DropProcedure(string triggerName)
	{
		dbRoutines.ExecQuery("IF OBJECT_ID(" + globals.QuotedStr(triggerName) + ") is not null Drop  procedure " + triggerName);
	}
	public static void DropFunction(string triggerName)
	{
		dbRoutines.ExecQuery("IF OBJECT_ID(" + globals.QuotedStr(triggerName) + ")is not null Drop  function " + triggerName);
	}

	/// <summary>
	/// One attempt that returns false on any exception, with nothing sent to the client, so the
	/// caller decides what a failed statement means.
	/// </summary>
	public static bool ExecCreateQuery(string mySQL)
	{
		bool returnVal = true;
		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand(mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			myConn.Open();
			try
			{
				mycommand.ExecuteNonQuery();
			}
			catch
			{
				returnVal = false;
			}
			finally
			{
				myConn.Close();
			}
		}
		return returnVal;
	}
	/// <summary>
	/// Drops only when TableExists finds a user table of that name in the dbo schema; the drop
	/// itself uses the bare name.
	/// </summary>
	public static void DropTable(string tName)
	{
		if (dbRoutines.TableExists(tName))
			dbRoutines.ExecQuery("Drop table " + tName);
	}
	/// <summary>
	/// Temporary tables live in tempdb, so the check prefixes tempdb.. to the name; for example,
	/// #work is looked up as tempdb..#work.
	/// </summary>
	public static void DropTempTable(string tName)
	{
		dbRoutines.ExecQuery("IF OBJECT_ID('tempdb.." + tName + "') IS NOT NULL Drop table " + tName);
	}
	public static bool TempExists(string tName)
	{
		DataRow dRow = null;

		// The query always returns one row holding the text true or false, which
		// globals.GetBoolean converts.
		dRow = GetDataRow("IF OBJECT_ID('tempdb.." + tName + "') IS NOT NULL Select 'true' as result else Select 'false' as result");
		return globals.GetBoolean(dRow["result"].ToString());
	}
	public static bool TableExists(string tName)
	{
		DataRow dRow = null;

		dRow = getDataRow("select * from dbo.sysobjects where id = object_id(@p1) and OBJECTPROPERTY(id, 'IsUserTable') = 1", "dbo." + tName);

		if (dRow == null)
			return false;
		else
			return true;
	}
	/// <summary>
	/// Updates the row identified by dRow["UID"], writing only fields from the semicolon-separated
	/// fList whose values differ from the stored row. Audit fields (recuid, edittimestamp, whoedit,
	/// editdatetime, editcount, pngsignature, editmodule) are written when they differ, but never
	/// count as a change on their own. A row whose only differences are audit fields is therefore
	/// left untouched.
	/// </summary>
	public static void UpdateTable(DataRow dRow, string TableName, string fList)
	{
		string mySQL;
		bool rb = false;
		string useComma, txtString = "", sField = "";
		bool hasChanged = false;
		string errorString = "";
		int tryCount = 0;
		DataRow oldRow = null;
		string[] fieldList = fList.Split(new Char[] { ';' });
		SqlException lastException = null;
		List<string> alreadyDone = new List<string>();
		List<string> compareList = new List<string>();

		mySQL = "Update " + TableName;
		useComma = " Set ";


		// A field list of just uid skips the comparison and forces an update; oldRow stays null,
		// so the second pass includes every listed field.
		if (fList.ToLower() == "uid")
			hasChanged = true;
		else
		{
			// Builds a select of UID plus every non-audit listed field, joined by
			// globals.ListToString. For fList Name;WhoEdit the pieces are Select UID, then , Name,
			// then the from clause; WhoEdit is left out as an audit field.
			compareList.Add("Select UID");
			sField = ", ";
			foreach (string field in fieldList)
			{
				if (field.ToLower() != "recuid" &&
					field.ToLower() != "edittimestamp" &&
					field.ToLower() != "editDateTime" &&
					field.ToLower() != "whoedit" &&
					field.ToLower() != "editdatetime" &&
					field.ToLower() != "editcount" &&
					field.ToLower() != "pngsignature" &&
					field.ToLower() != "editmodule"
					)
					compareList.Add(sField + field);
			}
			compareList.Add(" from " + TableName + " where UID = @p1");
			oldRow = dbRoutines.getDataRow(globals.ListToString(compareList), dRow["UID"]);
			// When no stored row has this UID, hasChanged stays false and the method returns
			// without writing, so UpdateTable never inserts.
			if (oldRow != null)
			{
				foreach (string field in fieldList)
				{
					if (field.ToLower() != "recuid" &&
						field.ToLower() != "edittimestamp" &&
						field.ToLower() != "editDateTime" &&
						field.ToLower() != "whoedit" &&
						field.ToLower() != "editdatetime" &&
						field.ToLower() != "editcount" &&
						field.ToLower() != "pngsignature" &&
						field.ToLower() != "editmodule"
						)
					{
						// Stops at the first non-audit field that globals.CompFields reports as
						// different; one difference is enough to go on to the update.
						if (globals.CompFields(dRow, oldRow, field) == false)
						{
							hasChanged = true;
							break;
						}
					}
				}
			}
			else
				hasChanged = false;
		}
		if (hasChanged == false)
			return;
		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			try
			{
				SqlCommand mycommand = new SqlCommand();
				mycommand.CommandType = CommandType.Text;


				// Reset so the second pass decides again whether any non-audit field will actually
				// be written.
				hasChanged = false;
				foreach (string field in fieldList)
				{
					// alreadyDone stops a field listed twice in fList from being added twice to
					// the SET clause and the parameters.
					if (alreadyDone.IndexOf(field) != -1)
						continue;
					if (field.ToLower() == "uid" || oldRow == null || globals.CompFields(dRow, oldRow, field) == false)
					{
						if (field.ToLower() != "recuid" &&
							field.ToLower() != "edittimestamp" &&
							field.ToLower() != "editDateTime" &&
							field.ToLower() != "whoedit" &&
							field.ToLower() != "editdatetime" &&
							field.ToLower() != "editcount" &&
							field.ToLower() != "pngsignature" &&
							field.ToLower() != "editmodule"
							)
							hasChanged = true;
						// Each written field becomes a parameter named after it; for example, Name
						// gives Name = @Name. Field names must therefore be valid parameter names
						// and must not be p1, which holds the key.
						mycommand.Parameters.Add(new SqlParameter("@" + field, dRow[field]));
						try
						{
							txtString = field + " = @" + field;
						}
						catch (NullReferenceException)
						{
							txtString = field + " = null";
						}
						alreadyDone.Add(field);
						mySQL = mySQL + useComma + txtString;
						useComma = " , ";
					}
				}
				// Only audit fields differed, so no statement is sent.
				if (hasChanged == false)
					return;
				// Example result: Update T Set Name = @Name , WhoEdit = @WhoEdit where UID = @p1,
				// run with NOCOUNT on.
				mySQL += " where UID = @p1";
				mycommand.Parameters.Add(new SqlParameter("@p1", dRow["UID"]));
				mycommand.CommandText = "SET NOCOUNT ON; " + mySQL;
				mycommand.CommandType = CommandType.Text;
				myConn.Open();
				mycommand.Connection = myConn;
				// Same three-attempt scheme as the other writers; the pipe message here leaves out
				// the query text.
				while (tryCount < 3)
				{
					try
					{
						mycommand.ExecuteNonQuery();
						tryCount = 3;
					}
					catch (SqlException sqlEx)
					{
						if (tryCount == 0)
						{
							if (sqlEx.Message.Length > 2000)
								SqlContext.Pipe.Send("Error updating table: " + sqlEx.Message.Substring(0, 2000));
							else
								SqlContext.Pipe.Send("Error updating table: " + sqlEx.Message);
						}
						if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
						{
							tryCount = 3;
							rb = false;
						}
						else if (tryCount == 2)
						{
							rb = true;
						}
						else if (tryCount == 0)
						{
							lastException = sqlEx;
							errorString = sqlEx.Message;
						}
						tryCount = tryCount + 1;
					}
				}
				myConn.Close();
			}
			finally
			{
				if (myConn != null) myConn.Dispose();
			}

			// After three ordinary failures, the first exception is logged with the built SQL and
			// rethrown; the two stopping error numbers end quietly.
			if (rb == true)
			{
				dbglobals.writeELog(mySQL, "Update table" + errorString, lastException);
				throw lastException;
			}
		}

	}
	/// <summary>
	/// Updates every column of dRow that the table also has, matched through getFieldList's
	/// upper-case names, except recuid, edittimestamp, pngsignature and uid. UpdateTable still
	/// writes only the fields that changed. For example, columns UID, Name and City give fList
	/// Name;City.
	/// </summary>
	public static void UpdateFullRec(DataRow dRow, string TableName)
	{
		string fList, seperator, fName;
		List<string> tFields = new List<string>();

		tFields = getFieldList(TableName, true);
		seperator = "";
		fList = "";
		for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
		{
			fName = dRow.Table.Columns[i].ColumnName;
			if (tFields.IndexOf(fName.ToUpper()) > -1)
			{
				if ((fName.ToLower() != "recuid" && fName.ToLower() != "edittimestamp" && fName.ToLower() != "pngsignature" && fName.ToLower() != "uid"))
				{
					fList = fList + seperator + fName;
					seperator = ";";
				}
			}
		}
		UpdateTable(dRow, TableName, fList);
	}
	/// <summary>
	/// Inserts dRow using only columns the table also has and whose value is not DBNull, so a null
	/// column falls back to the table's default. recuid, recid, pngsignature and edittimestamp are
	/// never sent.
	/// </summary>
	public static void InsertRecord(DataRow dRow, string TableName)
	{
		string mySQL;
		List<string> tFields = new List<string>();
		bool rb = false;
		string leftParen, values, valuesParen, rightParen, fList;
		int tryCount = 0;
		string errorString = "";
		SqlException lastException = null;


		fList = "";
		valuesParen = "";

		leftParen = "( ";
		values = "Values (";

		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			try
			{

				tFields = getFieldList(TableName, true);
				SqlCommand mycommand = new SqlCommand();
				mycommand.CommandType = CommandType.Text;
				for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
				{
					string fieldName = "";
					fieldName = dRow.Table.Columns[i].ColumnName;
					if (tFields.IndexOf(fieldName.ToUpper()) > -1)
					{
						if (fieldName.ToLower() != "recuid" && fieldName.ToLower() != "recid" && fieldName.ToLower() != "pngsignature" && fieldName.ToLower() != "edittimestamp" && dRow[fieldName] != DBNull.Value)
						{
							mycommand.Parameters.Add(new SqlParameter("@" + fieldName, dRow[fieldName]));
							// For columns Name and City the pieces grow to ( Name, City and Values
							// ( @Name, @City. The closing brackets are added after the loop,
							// giving Insert into T( Name, City) Values ( @Name, @City).
							fList = fList + leftParen + fieldName;
							leftParen = ", ";
							try
							{
								valuesParen = valuesParen + values + " @" + fieldName;
							}
							catch (NullReferenceException)
							{
								valuesParen = valuesParen + values + "null";
							}

							values = ", ";
						}
					}
				}
				fList += ")";
				valuesParen += ")";
				mySQL = "Insert into " + TableName + fList + valuesParen;

				mycommand.CommandText = "SET NOCOUNT ON; " + mySQL;
				mycommand.CommandType = CommandType.Text;
				mycommand.Connection = myConn;
				myConn.Open();
				mycommand.Connection = myConn;
				while (tryCount < 3)
				{
					try
					{
						mycommand.ExecuteNonQuery();
						tryCount = 3;
					}
					catch (SqlException sqlEx)
					{
						if (tryCount == 0)
						{
							if (sqlEx.Message.Length > 2000)
								SqlContext.Pipe.Send("Error inserting record: " + sqlEx.Message.Substring(0, 2000));
							else
								SqlContext.Pipe.Send("Error inserting record: " + sqlEx.Message);
						}
						if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
						{
							tryCount = 3;
							rb = false;
						}
						else if (tryCount == 2)
						{
							rb = true;
						}
						else if (tryCount == 0)
						{
							lastException = sqlEx;
							errorString = sqlEx.Message;
						}
						tryCount = tryCount + 1;
					}
				}
				myConn.Close();
			}
			finally
			{
				if (myConn != null) myConn.Dispose();
			}

			// Failures on the eLog table are neither logged nor rethrown. Neither is a saved first
			// exception numbered 3930, so those inserts end without an error reaching the caller.
			if (rb == true && TableName != "eLog")
			{
				if (lastException.Number != 3930)
				{
					dbglobals.writeELog(mySQL, "Insert record" + errorString, lastException);
					throw lastException;
				}
			}
		}
	}


	public static DataSet GetInsertedDataSet(string aTable)
	{
		// Reads the UID column of the Inserted pseudo-table, which exists only while a trigger
		// runs.
		return GetDataSet("Select UID from Inserted");
	}
	public static DataSet GetDeletedDataSet(string aTable)
	{
		// Same as GetInsertedDataSet, but reads the Deleted pseudo-table.
		return GetDataSet("Select UID from Deleted");
	}
	/// <summary>
	/// Selects the Deleted row with the given UID. It lists each filtered column of Deleted, then
	/// any filtered column of aTable not yet listed, all through alias a, and joins aTable as b on
	/// UID. Returns null when Deleted has no columns to list or no row matches.
	/// </summary>
	public static DataRow GetDeletedRow(string aUID, string aTable)
	{
		List<string> aFields = new List<string>();
		List<string> tFields = new List<string>();
		DataRow dRow;
		List<string> myQuery = new List<string>(); string seperator = "";

		// doAll false drops binary columns, names containing NOTES and the fixed names in
		// getFieldList, so the returned row leaves those out.
		tFields = getFieldList("Deleted", false);
		if (tFields.Count > 0)
		{
			for (int i = 0; i < tFields.Count; i++)
				aFields.Add("a." + tFields[i]);

			tFields = getFieldList(aTable, false);
			for (int i = 0; i < tFields.Count; i++)
			{
				if (aFields.IndexOf("a." + tFields[i]) == -1)
					aFields.Add("a." + tFields[i]);
			}

			myQuery.Add("Select");
			for (int i = 0; i < aFields.Count; i++)
			{
				myQuery.Add(seperator + aFields[i]);
				seperator = ", ";
			}
			myQuery.Add("From Deleted a left outer join " + aTable + " b on a.UID = b.UID where a.UID = @p1");
			dRow = dbRoutines.getDataRow(globals.ListToString(myQuery), aUID);
			return dRow;
		}
		else
			return null;
	}
	/// <summary>
	/// Mirror of GetDeletedRow against Inserted, except that all of Inserted's columns are listed
	/// (doAll true) while aTable's are still filtered.
	/// </summary>
	public static DataRow GetInsertedRow(string aUID, string aTable)
	{
		List<string> aFields = new List<string>();
		List<string> tFields = new List<string>();
		DataRow dRow;
		List<string> myQuery = new List<string>(); string seperator = "";

		tFields = getFieldList("Inserted", true);
		if (tFields.Count > 0)
		{
			for (int i = 0; i < tFields.Count; i++)
				aFields.Add("a." + tFields[i]);

			tFields = getFieldList(aTable, false);
			for (int i = 0; i < tFields.Count; i++)
			{
				if (aFields.IndexOf("a." + tFields[i]) == -1)
					aFields.Add("a." + tFields[i]);
			}

			myQuery.Add("Select");
			for (int i = 0; i < aFields.Count; i++)
			{
				myQuery.Add(seperator + aFields[i]);
				seperator = ", ";
			}
			myQuery.Add("From Inserted a left outer join " + aTable + " b on a.UID = b.UID where a.UID = @p1");
			dRow = dbRoutines.getDataRow(globals.ListToString(myQuery), aUID);
			return dRow;
		}
		else
			return null;

	}
	/// <summary>
	/// Returns the table's column names in upper case by running Select * with where UID is null.
	/// That query returns the schema and normally no rows, so the table must have a UID column.
	/// With doAll false, binary columns, names containing NOTES and the listed names are dropped,
	/// but any name containing BLOCK is kept. For example, NOTESBLOCK stays while JOBNOTES and
	/// PHOTO go.
	/// </summary>
	static List<string> getFieldList(string tName, bool doAll)
	{
		DataSet dSet;
		DataTable dTable;
		List<string> tFields = new List<string>();
		dSet = dbRoutines.GetDataSet("Select * from " + tName + " where UID is null");
		// A null set (no result table) gives an empty list, which callers treat as nothing to
		// select.
		if (dSet != null)
		{
			dTable = dSet.Tables[0];
			for (int i = 0; i < dTable.Columns.Count; i++)
			{
				if (doAll == true || dTable.Columns[i].ColumnName.ToUpper().Contains("BLOCK") ||
					(dTable.Columns[i].ColumnName.ToUpper().Contains("NOTES") == false &&
					dTable.Columns[i].DataType != System.Type.GetType("System.Byte[]") &&
					dTable.Columns[i].ColumnName.ToUpper() != "SERVREQ" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SERVPERF" &&
					dTable.Columns[i].ColumnName.ToUpper() != "PROBLEM" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SOLUTION" &&
					dTable.Columns[i].ColumnName.ToUpper() != "STEPS" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SSERVREQ" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SSERVPERF" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SPROBLEM" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SSOLUTION" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SSTEPS" &&
					dTable.Columns[i].ColumnName.ToUpper() != "PHOTO" &&
					dTable.Columns[i].ColumnName.ToUpper() != "SIGNATURE" &&
					dTable.Columns[i].ColumnName.ToUpper() != "PSIGNATURE" &&
					dTable.Columns[i].ColumnName.ToUpper() != "DIRECTIONS")
					)
					tFields.Add(dTable.Columns[i].ColumnName.ToUpper());
			}
		}
		return tFields;
	}

	/// <summary>
	/// Returns the first row of the TABLE result, or null when there is no set, no table or no row;
	/// any extra rows are ignored.
	/// </summary>
	public static DataRow GetDataRow(string aQuery)
	{

		DataSet dSet;
		DataTable dTable;
		DataRow dRow = null;

		dSet = GetDataSet(aQuery);
		if (dSet == null)
		{
			return null;
		}
		dTable = dSet.Tables["TABLE"];
		if (dTable == null)
		{
			return null;
		}
		if (dTable.Rows.Count == 0)
		{
			return null;
		}
		dRow = dTable.Rows[0];

		return dRow;
	}
	/// <summary>
	/// An empty UID returns null without querying. Otherwise the method selects every column by
	/// name and returns the row with that UID, or null.
	/// </summary>
	public static DataRow getDataByUID(string aTable, string aUID)
	{
		List<string> qString = new List<string>();
		List<string> tFields = new List<string>();
		string seperator = "";
		if (aUID != "")
		{
			tFields = getFieldList(aTable, true);
			if (tFields.Count > 0)
			{
				qString.Add("Select");
				for (int i = 0; i < tFields.Count; i++)
				{
					qString.Add(seperator + tFields[i]);
					seperator = ", ";
				}
				qString.Add("From " + aTable + " where UID = @p1");
				return dbRoutines.getDataRow(globals.ListToString(qString), aUID);
			}
			else
				return null;
		}
		return null;
	}
	/// <summary>
	/// Builds a row that belongs to no table's Rows, shaped like aTable. It gets a fresh UID from
	/// globals.GetNewUID(aPre), zero, false or empty-string defaults, LocationID from the Defaults
	/// table, and filled edit-tracking fields.
	/// </summary>
	public static DataRow NewRec(string aTable, string aPre)
	{
		DataRow dRow = null;
		DataSet dSet = null;
		DataRow dConfigRow = null;
		List<Object> parms = new List<Object>();
		string newUID = globals.GetNewUID(aPre);
		parms.Add(newUID);
		// The query loads the schema and checks the first UID at once: rows come back only if some
		// row has a null UID or already uses newUID.
		dSet = getDataSet("Select * from " + aTable + " where UID is null or UID = @p1", parms);

		if (dSet.Tables["Table"].Rows.Count != 0)
		{
			// When any row came back, a second UID is drawn; globals.GetUID is then called until
			// getDataRow finds no row using the candidate.
			if (dSet.Tables["Table"].Columns.Contains("UID"))
			{
				//Need to check for duplicate key
				newUID = globals.GetNewUID(aPre);
				dRow = dbRoutines.getDataRow("Select UID from " + aTable + " where UID = @p1", newUID);
				while (dRow != null)
				{
					newUID = globals.GetUID(aPre);
					dRow = dbRoutines.getDataRow("Select UID from " + aTable + " where UID = @p1", newUID);
				}
			}
		}
		// NewRow builds from the table's schema even when the table has no rows; columns of other
		// types, such as dates, stay DBNull.
		dRow = dSet.Tables["Table"].NewRow();
		for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
		{
			if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.Decimal") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int16") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int32") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int64"))
			{
				dRow[i] = 0;
			}
			else if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.Boolean"))
			{
				dRow[i] = false;
			}
			else if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.String"))
			{
				dRow[i] = "";
			}
		}
		// UID is assigned after the defaults so the empty-string default does not replace it.
		if (dRow.Table.Columns.Contains("UID"))
			dRow["UID"] = newUID;
		// Defaults must return a row here, since its LocationNo is read directly from the first
		// row.
		if (dRow.Table.Columns.IndexOf("LocationID") != -1)
		{
			dConfigRow = GetDataRow("Select LocationNo from Defaults");
			dRow["LocationID"] = dConfigRow["LocationNo"].ToString();
		}
		// A table with EditModule must also have EditDateTime and EditCount, since those are set
		// by name; the module text is Routines followed by globals.GetLibVersion().
		if (dRow.Table.Columns.Contains("EditModule"))
		{
			dRow["EditModule"] = "Routines" + globals.GetLibVersion(); ;
			dRow["EditDateTime"] = System.DateTime.Now;
			dRow["EditCount"] = 1;
		}

		return dRow;
	}
	/// <summary>
	/// Fills, by column type, only values that globals.IsEmpty reports as empty and leaves other
	/// values alone. DBNull becomes an empty string through ToString, so a null numeric column
	/// becomes 0. LocationID, when present, is always replaced from Defaults.
	/// </summary>
	public static DataRow Init(DataRow dRow)
	{
		DataRow dConfigRow = null;
		for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
		{
			if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.Decimal") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int16") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int32") ||
				dRow.Table.Columns[i].DataType == System.Type.GetType("System.Int64"))
			{
				if (globals.IsEmpty(dRow[i].ToString()))
					dRow[i] = 0;
			}
			else if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.Boolean"))
			{
				if (globals.IsEmpty(dRow[i].ToString()))
					dRow[i] = false;
			}
			else if (dRow.Table.Columns[i].DataType == System.Type.GetType("System.String"))
			{
				if (globals.IsEmpty(dRow[i].ToString()))
					dRow[i] = "";
			}
		}
		if (dRow.Table.Columns.IndexOf("LocationID") != -1)
		{
			dConfigRow = GetDataRow("Select LocationNo from Defaults");
			dRow["LocationID"] = dConfigRow["LocationNo"].ToString();
		}

		return dRow;
	}
	public static void CopyRec(DataRow dFrom, DataRow dTo)
	{
		// Default copy: notes are not copied, empty source values are skipped, and UID is left as
		// is.
		CopyRec(dFrom, dTo, false, false, false);
	}
	public static void CopyRecFully(DataRow dFrom, DataRow dTo)
	{
		// Copies everything the main overload allows, including UID and NOTES, and copies empty
		// values too.
		CopyRec(dFrom, dTo, true, true, true);
	}
	public static void CopyRec(DataRow dFrom, DataRow dTo, bool DoNotes)
	{
		CopyRec(dFrom, dTo, DoNotes, false, false);
	}
	public static void CopyRec(DataRow dFrom, DataRow dTo, bool DoNotes, bool ForceIt)
	{
		CopyRec(dFrom, dTo, DoNotes, ForceIt, false);
	}
	public static bool FindRec(string aTable, string aUID)
	{
		// True when a row with this UID exists in aTable; only the UID column is read.
		DataRow dRow = null;
		dRow = dbRoutines.getDataRow("Select UID from " + aTable + " where UID = @p1", aUID);
		if (dRow == null)
			return false;
		else
			return true;
	}
	/// <summary>
	/// Copies values from dFrom to dTo by column name. A column is copied when it is UID and
	/// fullRec is set, when it is NOTES and DoNotes is set, or when dTo has it and it is not an
	/// edit, signature, recuid or masteruid field. Empty source values are skipped unless ForceIt
	/// is set; a blank City keeps dTo's City, but ForceIt overwrites it with the blank.
	/// </summary>
	public static void CopyRec(DataRow dFrom, DataRow dTo, bool DoNotes, bool ForceIt, bool fullRec)
	{
		string aField;
		bool dVal;

		for (int i = 0; i <= dFrom.Table.Columns.Count - 1; i++)
		{
			aField = dFrom.Table.Columns[i].ColumnName;
			// The UID and NOTES cases do not check that dTo has the column, so dTo must have it
			// whenever fullRec or DoNotes is set.
			if ((fullRec == true && aField.ToUpper() == "UID") ||
				(DoNotes == true && aField.ToUpper() == "NOTES") ||
				((aField.ToUpper() != "UID" && aField.ToUpper() != "WHOEDIT" && aField.ToUpper() != "EDITCOUNT" && aField.ToUpper() != "EDITDATETIME" && aField.ToUpper() != "EDITMODULE" && aField.ToUpper() != "EDITTIMESTAMP" && aField.ToUpper() != "RECUID" && aField.ToUpper() != "SIGNATURE" && aField.ToUpper() != "MASTERUID" && aField.ToUpper() != "PNGSIGNATURE") && (dTo.Table.Columns.IndexOf(aField) != -1)))
			{
				// NOTES passes the general test when DoNotes is false, so it is skipped here.
				if (aField.ToUpper() == "NOTES" && DoNotes == false)
					continue;
				if (ForceIt == true)
					dVal = true;
				else
					dVal = !globals.IsEmpty(globals.GetString(dFrom[i].ToString()));
				if (dVal == true)
				{
					dTo[aField] = dFrom[i];
				}
			}
		}
	}
	/// <summary>
	/// Copies every row of fTable into tTable in one INSERT ... SELECT, for the columns both tables
	/// share except RECUID and EDITTIMESTAMP. NewRec is used only to get each table's columns, so
	/// its UID search and Defaults lookup also run. For example, shared columns UID and Name give
	/// Insert into T2(UID,Name) followed by Select UID,Name from T1.
	/// </summary>
	public static void BatchDump(string fTable, string tTable)
	{
		string aField;
		string tField = "";
		string aSep = "";
		List<string> myQuery = new List<string>();
		DataRow t1 = null;
		DataRow t2 = null;

		t1 = NewRec(fTable, "");
		t2 = NewRec(tTable, "");
		for (int i = 0; i <= t1.Table.Columns.Count - 1; i++)
		{
			aField = t1.Table.Columns[i].ColumnName;
			if (t2.Table.Columns.IndexOf(aField) != -1)
			{
				if (aField.ToUpper() != "RECUID" && aField.ToUpper() != "EDITTIMESTAMP")
				{
					tField = tField + aSep + aField;
					aSep = ",";
				}
			}
		}
		myQuery.Add("Insert into " + tTable + "(" + tField + ")");
		myQuery.Add("Select " + tField + " from " + fTable);
		ExecQuery(globals.ListToString(myQuery));
	}

	public static void DisableAllTriggers()
	{
		// sp_MSforeachtable runs the statement once per user table with ? replaced by the table
		// name; EnableAllTriggers runs the reverse.
		ExecQuery("exec sp_MSforeachtable 'ALTER TABLE ? DISABLE TRIGGER ALL'");
	}

	public static void EnableAllTriggers()
	{
		ExecQuery("exec sp_MSforeachtable 'ALTER TABLE ? ENABLE TRIGGER ALL'");
	}
	public static DataRow getDataRow(string aQuery, object aParm)
	{

		DataSet dSet;
		DataTable dTable;
		DataRow dRow = null;
		List<object> parms = new List<object>();

		parms.Add(aParm);
		dSet = getDataSet(aQuery, parms);
		if (dSet == null)
		{
			return null;
		}
		dTable = dSet.Tables["TABLE"];
		if (dTable == null)
		{
			return null;
		}
		if (dTable.Rows.Count == 0)
		{
			return null;
		}
		dRow = dTable.Rows[0];

		return dRow;
	}
	public static DataRow getDataRow(string aQuery, List<object> parms)
	{

		DataSet dSet;
		DataTable dTable;
		DataRow dRow = null;

		dSet = getDataSet(aQuery, parms);
		if (dSet == null)
		{
			return null;
		}
		dTable = dSet.Tables["TABLE"];
		if (dTable == null)
		{
			return null;
		}
		if (dTable.Rows.Count == 0)
		{
			return null;
		}
		dRow = dTable.Rows[0];

		return dRow;
	}

	public static DataSet getDataSet(string mySQL, object aParm)
	{
		List<object> parms = new List<object>();

		parms.Add(aParm);
		return getDataSet(mySQL, parms);
	}
	/// <summary>
	/// Parameterised version of GetDataSet, with the same three-attempt scheme and a null result
	/// when no table was filled.
	/// </summary>
	public static DataSet getDataSet(string mySQL, List<object> parms)
	{
		SqlDataAdapter dAdapt = new SqlDataAdapter();
		DataSet dSet = new DataSet();
		int tryCount = 0;
		string errorString = "";
		bool rb = false;
		SqlException lastException = null;

		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand("SET NOCOUNT ON; " + mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			dAdapt.SelectCommand = mycommand;
			// Parameters are numbered from 1 and a null entry is sent as DBNull; for example, A
			// and null bind @p1 = A and @p2 = NULL. The SQL must use these names.
			for (int i = 0; i <= parms.Count - 1; i++)
			{
				if (parms[i] == null)
					mycommand.Parameters.Add(new SqlParameter("@p" + (i + 1).ToString(), DBNull.Value));
				else
					mycommand.Parameters.Add(new SqlParameter("@p" + (i + 1).ToString(), parms[i]));
			}
			myConn.Open();

			while (tryCount < 3)
			{
				try
				{
					dAdapt.Fill(dSet, "TABLE");
					tryCount = 3;
				}
				catch (SqlException sqlEx)
				{
					if (tryCount == 0)
					{
						if (sqlEx.Message.Length > 2000)
							SqlContext.Pipe.Send("Error getDataSet - Error is: " + sqlEx.Message.Substring(0, 2000) + " on query" + mySQL);
						else
							SqlContext.Pipe.Send("Error getDataSet - Error is: " + sqlEx.Message + " on query" + mySQL);
					}
					if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
					{
						tryCount = 3;
						rb = false;
					}
					else if (tryCount == 2)
					{
						rb = true;
					}
					else if (tryCount == 0)
					{
						lastException = sqlEx;
						errorString = sqlEx.Message;
					}
					tryCount = tryCount + 1;
				}
			}
			myConn.Close();
		}
		if (rb == true)
		{
			dbglobals.writeELog(mySQL, "getDataSet " + errorString, lastException);
			throw lastException;
		}
		if (dSet.Tables == null || dSet.Tables["Table"] == null || dSet.Tables.Count == 0)
			return null;
		else
			return dSet;
	}
	public static bool execQuery([SqlFacet(MaxSize = -1)] string mySQL, object aParm)
	{
		List<object> parms = new List<object>();
		parms.Add(aParm);
		return execQuery(mySQL, parms);
	}
	public static bool execQuery([SqlFacet(MaxSize = -1)] string mySQL, List<object> parms)
	{
		int tryCount = 0;
		string errorString = "";
		bool rtnVal = true;
		bool rb = false;
		SqlException lastException = null;

		using (SqlConnection myConn = new SqlConnection("Context Connection=True"))
		{
			SqlCommand mycommand = new SqlCommand("SET NOCOUNT ON; " + mySQL, myConn);
			mycommand.CommandType = CommandType.Text;
			for (int i = 0; i <= parms.Count - 1; i++)
			{
				if (parms[i] == null)
					mycommand.Parameters.Add(new SqlParameter("@p" + (i + 1).ToString(), DBNull.Value));
				else
					mycommand.Parameters.Add(new SqlParameter("@p" + (i + 1).ToString(), parms[i]));
			}
			myConn.Open();
			while (tryCount < 3)
			{
				try
				{
					mycommand.ExecuteNonQuery();
					tryCount = 3;
				}
				catch (SqlException sqlEx)
				{
					if (tryCount == 0)
					{
						if (sqlEx.Message.Length > 2000)
							SqlContext.Pipe.Send("Error execQuery - Error is: " + sqlEx.Message.Substring(0, 2000) + " on query" + mySQL);
						else
							SqlContext.Pipe.Send("Error execQuery - Error is: " + sqlEx.Message + " on query" + mySQL);
					}
					if (sqlEx.Number == 3930 || sqlEx.Number == 3991)
					{
						tryCount = 3;
						rb = false;
					}
					else if (tryCount == 2)
					{
						rb = true;
					}
					else if (tryCount == 0)
					{
						lastException = sqlEx;
						errorString = sqlEx.Message;
					}
					tryCount = tryCount + 1;
				}
			}
			myConn.Close();
		}
		if (rb == true)
		{
			dbglobals.writeELog(mySQL, " executing query: " + errorString, lastException);
			throw lastException;
		}

		return rtnVal;
	}

	public static DataTable getDataTable(string mySQL, object parms)
	{
		DataSet dSet = getDataSet(mySQL, parms);
		if (dSet.Tables == null || dSet.Tables["Table"] == null || dSet.Tables["Table"].Rows.Count == 0)
			return null;
		else
			return dSet.Tables["Table"];
	}
	/// <summary>
	/// List form of getDataTable, with the same rule that an empty result gives null.
	/// </summary>
	public static DataTable getDataTable(string mySQL, List<object> parms)
	{
		DataSet dSet = getDataSet(mySQL, parms);
		if (dSet.Tables == null || dSet.Tables["Table"] == null || dSet.Tables["Table"].Rows.Count == 0)
			return null;
		else
			return dSet.Tables["Table"];
	}
}
