/*
 * Returns the next number from a counter column in the single-row defaults table, as a SQL Server
 * CLR function. The integer type code picks the column, and the counter advances by 1 or by a
 * random step when the defaults row enables that. One UPDATE statement both advances the counter
 * and reports its old value. A failed or zero result is retried up to ten times, after which 0 is
 * returned; errors outside the retry loop are logged and rethrown.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Collections.Generic;

/// <summary>
/// Members take their values from globals.tNumTypes, so casting either way keeps the same integer
/// code.
/// </summary>
public enum NextNumTypes
{
    Order = (int)globals.tNumTypes.ntService,
    Install = (int)globals.tNumTypes.ntInstall
}

public enum iTypes
{
    itSalesOrder = (int)globals.tInvType.tiiTillDone
}

public class nextNum
{
    public static class tNextNums
    {
        public const int invnum = (int)globals.tNumTypes.ntInvoice;
    }

    /// <summary>
    /// aType is an integer code from globals.tNumTypes; SQL callers pass the number, not the enum.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static Int64 getNextNum(int aType)
    {
        int r;
        Boolean success; 
        int step;
        Int64 result = 0;
        DataRow defaultsRow = null;
        // Any code with no case below, ntService included, falls back to this column.
        string fieldName = "NEXTSERVICENUM";
        // Stays 1 unless random stepping is enabled; a step chosen on one attempt carries into
        // later retries.
        int amount = 1;
        List<String> SQL = new List<string>();
        r = 0;
        success = false;
        string procName;
        procName = "nextNum.getNextNum " + aType.ToString();
        try
        {
            switch ((globals.tNumTypes)aType)
            {
                case globals.tNumTypes.ntInstall:
                    fieldName = "NEXTINSTALLNUM";
                    break;
                case globals.tNumTypes.ntInvoice:
                    fieldName = "NEXTINVOICENUM";
                    break;
                case globals.tNumTypes.ntProposal:
                    fieldName = "NEXTPROPOSALNUM";
                    break;
                case globals.tNumTypes.ntPO:
                    fieldName = "NEXTPONUM";
                    break;
                case globals.tNumTypes.ntAsset:
                    fieldName = "NEXTASSETID";
                    break;
                case globals.tNumTypes.ntRMA:
                    fieldName = "NEXTRMANUM";
                    break;
                case globals.tNumTypes.ntCust:
                    fieldName = "NEXTCUSTNUM";
                    break;
                case globals.tNumTypes.ntSalesBase:
                    fieldName = "SALESBASEID";
                    break;
                case globals.tNumTypes.ntTechBase:
                    fieldName = "TECHBASEID";
                    break;
                case globals.tNumTypes.ntContract:
                    fieldName = "NEXTCONTRACTNUM";
                    break;
                case globals.tNumTypes.ntTransfer:
                    fieldName = "NEXTINVXFERNUM";
                    break;
            }

            success = false;
            r = 0;
            // Allows at most ten attempts, with r counting the failed ones.
            while (!success && r < 10)
            {
                try
                {
                    // Set before the attempt so that only an exception or a zero result can cause a retry.
                    success = true;
                    defaultsRow = dbRoutines.GetDataRow("Select UID, doRandom, rNum from defaults");
                    if (defaultsRow != null)
                    {
                        // Random stepping needs both doRandom set and RNUM above 1; with RNUM of 1
                        // or less the step stays 1.
                        if (globals.GetBoolean(defaultsRow["DORANDOM"].ToString()) && globals.GetInt(defaultsRow["RNUM"].ToString()) > 1)
                        {
                            step = 0;
                            // Keeps drawing until the step is nonzero and no larger than RNUM. For
                            // RNUM 5, a draw of 0 or 7 is rejected and a draw of 3 is kept.
                            while (step == 0 || step > globals.GetInt(defaultsRow["RNUM"].ToString()))
                                step = globals.NextSeq(globals.GetInt(defaultsRow["rNum"].ToString()));
                            amount = step;
                        }
                    }

                    // The list is reused across retries, so earlier statements must be dropped.
                    SQL.Clear();
                    SQL.Add("declare @holding TABLE (result BIGINT)");
                    SQL.Add("declare @Result BIGINT");
                    // With the next line this forms one UPDATE whose OUTPUT clause captures the
                    // value before the increment. For a counter at 1000 and amount 3, the column
                    // becomes 1003 and 1000 is returned.
                    SQL.Add("update defaults set " + fieldName + " = " + fieldName + " + " + amount);
                    SQL.Add("output deleted." + fieldName + " into @holding");
                    SQL.Add("select result from @holding");
                    defaultsRow = dbRoutines.GetDataRow(globals.ListToString(SQL));
                    result = globals.GetLongInt(defaultsRow["result"].ToString());
                    // A counter that starts at 0 is advanced once more, so 0 is never returned after
                    // a successful update; it stays reserved for the ten-failure case.
                    if (result == 0)
                    {
                        r = r + 1;
                        success = false;
                    }
                }
                catch (Exception)
                {
                    // An exception is swallowed here and counts as one failed attempt.
                    r = r + 1;
                    success = false;
                }
            }

            // Reached only after ten failed attempts, so callers get 0 as the failure signal.
            if (!success)
            { 
                result = 0;                
            }

            return result;
        }
        catch (Exception err)
        {
            // Logs with the type code in procName before rethrowing to the SQL caller.
            dbglobals.writeELog(procName, err.Message, err);
            throw err;
        }
    }
};
