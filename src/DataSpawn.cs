using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

    /// <summary>
    /// Take a list of fields and write out the 2 commands to backup a table
    /// </summary>
    public class DataSpawn
    {
        /// <summary>
        /// Fields being moved, table name, identity true/false, rowCount is out, error message is out
        /// </summary>
        /// <param name="fList"></param>
        /// <param name="tName"></param>
        /// <param name="id"></param>
        /// <param name="rCount"></param>
        /// <param name="eMessage"></param>
        public static void MoveToTemp(string fList, string tName, bool id, out int rCount, out string eMessage)
        {
            List<string> dSql = new List<string>();
            rCount = 0;
            eMessage = "";
            try { 
            // IDENTITY_INSERT lets the copy keep the source's identity values; it must wrap the
            // insert, and only one table per session can have it on, so it is switched off again
            // after.
            if (id) dSql.Add("Set Identity_insert ##" + tName + " on;");
            // The ## prefix makes a global temp table, visible to other connections, that must
            // already exist with these columns; nothing here creates it.
            dSql.Add("Insert into ##" + tName + "(" + fList + ")");
            dSql.Add("Select " + fList + " from " + tName + ";");
            if (id) dSql.Add("Set Identity_insert ##" + tName + " off;");
            dbRoutines.ExecQuery(globals.ListToString(dSql));
            // The count is the whole temp table, not just rows copied now, so rows already there
            // are included.
            DataRow drw = dbRoutines.GetDataRow("Select count(*) as aCount from ##" + tName);
                if(drw != null)
                    rCount = globals.GetInt(drw["aCount"].ToString());
            }
            catch (Exception er)
            {
                // On any failure rCount stays 0 and the message carries the exception type and
                // text; the caller must check eMessage.
                eMessage = "Error backing up data " + er.GetType().ToString() + " " + er.Message;
            }
        }// end Move to Temp
        /// <summary>
        /// Fields being moved, table name, identity true/false, rowCount is out, error message is out
        /// </summary>
        /// <param name="fList"></param>
        /// <param name="tName"></param>
        /// <param name="id"></param>
        /// <param name="rCount"></param>
        /// <param name="eMessage"></param>
        public static void MoveFromTemp(string fList, string tName, bool id, out int rCount, out string eMessage)
        {
            List<string> dSql = new List<string>();
            rCount = 0;
            eMessage = "";
            try {
            // Here the identity insert is on the real table, so restored rows keep their original
            // keys.
            if (id) dSql.Add("Set Identity_insert " + tName + " on;");
            dSql.Add("Insert into " + tName + "(" + fList + ")");
            dSql.Add("Select " + fList + " from ##" + tName + ";");
            if (id) dSql.Add("Set Identity_insert " + tName + " off;");
            dbRoutines.ExecQuery(globals.ListToString(dSql));
            // Counts every row in the target, including rows that were there before the restore.
            DataRow drw = dbRoutines.GetDataRow("Select count(*) as aCount from " + tName);
                if(drw != null)
                    rCount = globals.GetInt(drw["aCount"].ToString());
            }
            catch (Exception er)
            {
                eMessage = "Error restoring data " + er.GetType().ToString() + " " + er.Message;
            }
        }// end MoveFromTemp
    }
