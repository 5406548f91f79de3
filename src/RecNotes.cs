/*
 * Holds two SQL CLR triggers on unrelated tables. RecNoteUpdate fills in a missing note time on
 * newly inserted RecNotes rows. ClassUpdate passes changes on the Classes table to related records
 * through UpdateAllChildren on delete and UpdateFromParent on insert or update.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using static dbRoutines;
using static globals;
using static dbglobals;

public class RecNotes
{

    /// <summary>
    /// The trigger is registered for inserts only, so existing notes are never restamped.
    /// </summary>
    [SqlTrigger(Name = "RecNoteUpdate", Target = "RecNotes", Event = "FOR INSERT")]
    public static void RecNoteUpdate()
    {
        DataSet mDataSet;
        DataRow inDataRow;

        string s_Table_Name = "RecNotes";
        SqlTriggerContext tcInfo = SqlContext.TriggerContext;
        string c_ErrBase = "RecNotes.RecNoteUpdate ";

        try
        {
            if (tcInfo.TriggerAction == TriggerAction.Insert)
            {
                mDataSet = GetInsertedDataSet(s_Table_Name);

                foreach (DataRow dRow in mDataSet.Tables["Table"].Rows)
                {

                    inDataRow = GetInsertedRow(dRow["UID"].ToString(), s_Table_Name);

                    // Only notes inserted without a time are changed; they get the database
                    // server's local time, and only that one field is written back.
                    if (IsEmpty(inDataRow["NoteDateTime"].ToString()))
                    {
                        inDataRow["NoteDateTime"] = DateTime.Now;
                        UpdateTable(inDataRow, "RecNotes", "NoteDateTime");
                    }
                }
            }

        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Registered for insert, update and delete: a delete detaches the children, an insert or
    /// update takes the parent's names.
    /// </summary>
    [SqlTrigger(Name = "ClassUpdate", Target = "Classes", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ClassUpdate()
    {
        DataSet dDataSet;
        DataRow outDataRow;
        DataRow inDataRow;
        DataSet mDataSet;
        DataRow deldRow;
        string s_Table_Name = "classes";
        SqlTriggerContext tcInfo = SqlContext.TriggerContext;
        string c_ErrBase = "RecNotes.ClassUpdate ";

        try
        {
            if (tcInfo.TriggerAction == TriggerAction.Delete)
            {

                dDataSet = GetDeletedDataSet(s_Table_Name);

                if (dDataSet != null)
                {
                    // Each deleted class is handed to UpdateAllChildren with the table name
                    // "Classes"; the flags choose the handling inside that routine.
                    foreach (DataRow dRow in dDataSet.Tables["Table"].Rows)
                    {
                        deldRow = GetDeletedRow(dRow["UID"].ToString(), s_Table_Name);
                        dbglobals.UpdateAllChildren(deldRow, true, "Classes", false, true, false);
                    }
                }
            }
            else if (tcInfo.TriggerAction == TriggerAction.Update || tcInfo.TriggerAction == TriggerAction.Insert)
            {
                mDataSet = GetInsertedDataSet(s_Table_Name);

                if (mDataSet != null)
                {
                    foreach (DataRow dRow in mDataSet.Tables["Table"].Rows)
                    {

                        // The new row and the old row with the same UID are passed together with
                        // "ClassID" as the name field, so UpdateFromParent can compare them.
                        inDataRow = GetInsertedRow(dRow["UID"].ToString(), s_Table_Name);
                        outDataRow = GetDeletedRow(inDataRow["UID"].ToString(), s_Table_Name);

                        dbglobals.UpdateFromParent(inDataRow, outDataRow, s_Table_Name, "ClassID", true, false, false);
                    }
                }
            }

        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }
}
