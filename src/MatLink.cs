/*
 * Keeps CustEquip link rows, which tie order material to stock detail, in step with MatDetail,
 * InvenDetail, inventory totals, order material cost and invoice flags, running inside SQL Server
 * through the SqlTrigger and SqlProcedure attributes. The CustEquipUpdate trigger is the hub: for
 * deleted rows it reverses their stock effect through DeleteLink and queues keys for recalculation
 * after its loop, and for inserted or updated rows it spreads cost changes, writes derived text
 * columns, logs a transaction on insert and hands old and new values to UpdateLink. CreateMatLink
 * and ApplyHold create links by spreading a quantity over stock rows in AllocateItem or HoldItem,
 * sending any shortfall to a just-in-time link. The mat-view procedures build a working table,
 * fill it from CustEquip with Old* snapshot columns and write its new, modified and deleted rows
 * back through ApplyMatChanges. Most methods log failures through writeELog under a procName that
 * echoes their arguments, then rethrow.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;

/// <summary>
/// Every method is static and keeps no fields, so state passes between methods only through the
/// database rows they read and write and through the DataRow objects handed from one call to the
/// next.
/// </summary>
public class MatLink
{
    /// <summary>
    /// Each member takes its value from a tMatLinkStatus member, so casting a HoldType to int gives
    /// the same code that LinkStatusCode columns hold for that status.
    /// </summary>
    public enum HoldType
    {
        JOR = (int)globals.tMatLinkStatus.tMatHasJit,
        HMP = (int)globals.tMatLinkStatus.tMatAllocate
    }

    #region "Triggers"

    /// <summary>
    /// Declared for insert, update and delete on CustEquip. One firing can cover many rows, so both
    /// branches below loop over every affected UID rather than assuming a single row.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "CustEquipUpdate", Target = "CustEquip", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void CustEquipUpdate()
    {
        DataSet dInserted;
        DataSet dDeleted;
        DataRow dLink;
        DataRow dRow;
        DataRow dCustEq;
        DataRow dCustEqBom;
        DataSet dSubs;
        DataRow dSub;
        DataSet dsLinks;
        DataRow dsLink;
        DateTime ytd;
        DataRow dMat;
        string aTableName = "CustEquip";
        int TodayYear, TodayMonth, TodayDay, FiscalMonth, FiscalDay;
        DateTime dFiscalDate;
        DataRow dDefaults = null;
        bool rollYTD = false;
        string procName = "MatLink.CustEquipUpdate ";
        // Shared parameter list for the numbered @p1, @p2 placeholders; it is cleared before each
        // reuse so list positions line up with the placeholders in the query text.
        List<object> parms = new List<object>();
        // Keys gathered across every deleted row so each MatDetail (mList), InvenDetail (dList),
        // item (iList) and order material (oMatList) is recalculated after the loop instead of
        // once per row; oMatList also serves the insert and update branch as the set of order
        // materials whose cost is reposted at the end.
        List<string> iList = new List<string>();
        List<string> mList = new List<string>();
        List<string> dList = new List<string>();
        List<string> oMatList = new List<string>();

        try
        {
            // Start of the period used to pick invoices and invoice links for the doCogs flags
            // below; it is the first day of the calendar year unless Defaults.RollYTD is set.
            ytd = new DateTime(DateTime.Now.Year, 1, 1);
            dDefaults = dbRoutines.GetDataRow("Select RollYTD, FiscalYear from Defaults");
            rollYTD = globals.GetBoolean(dDefaults["RollYTD"].ToString());
            // With RollYTD set, the period starts on the month and day taken from
            // Defaults.FiscalYear in the current year, or a year earlier when that day is still
            // ahead. For example, a fiscal start of month 7 day 1 with today in month 3 gives
            // month 7 day 1 of last year; with today in month 9 it gives this year's. The year
            // part of FiscalYear is not used.
            if (rollYTD)
            {
                TodayYear = DateTime.Now.Year;
                TodayMonth = DateTime.Now.Month;
                TodayDay = DateTime.Now.Day;
                dFiscalDate = globals.GetDate(dDefaults["FiscalYear"].ToString());
                FiscalMonth = dFiscalDate.Month;
                FiscalDay = dFiscalDate.Day;
                ytd = new DateTime(TodayYear, FiscalMonth, FiscalDay);
                if (ytd > DateTime.Now.Date) ytd = new DateTime(TodayYear - 1, FiscalMonth, FiscalDay);
            }
            // Delete is handled in its own branch; Insert and Update share the second branch,
            // where dLink carries the prior values of a row whenever GetDeletedRow finds them.
            SqlTriggerContext dContext = SqlContext.TriggerContext;
            if (dContext.TriggerAction == TriggerAction.Delete)
            {
                // Only the UID column of this set is used; each full row is read again through
                // GetDeletedRow below.
                dDeleted = dbRoutines.GetDeletedDataSet(aTableName);
                if (dDeleted != null)
                {
                    foreach (DataRow dRec in dDeleted.Tables["Table"].Rows)
                    {
                        dCustEq = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), aTableName);
                        // Stock is reversed first, while the row's status, quantity and
                        // MatDetailUID are still in hand; custom fields, BOM rows and child
                        // records are removed after that.
                        DeleteLink(dCustEq);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsCustEQ, dCustEq["UID"].ToString());
                        dbRoutines.execQuery("Delete from CustEQBOM where CustEQUID = @p1", dCustEq["UID"]);
                        dbglobals.UpdateAllChildren(dCustEq, true, "CustEquip", false, false, false);
                        //--------------------------------------------------------------
                        if (!globals.IsEmpty(dCustEq["MatDetailUID"].ToString()) && !mList.Contains(dCustEq["MatDetailUID"].ToString()))
                            mList.Add(globals.GetString(dCustEq["MatDetailUID"].ToString()));
                        else if (!globals.IsEmpty(dCustEq["ItemUID"].ToString()) && !iList.Contains(dCustEq["ItemUID"].ToString()))
                            iList.Add(globals.GetString(dCustEq["ItemUID"].ToString()));
                        //-----------------------------------------------------
                        if (!globals.IsEmpty(dCustEq["InvenDUID"].ToString()))
                            dList.Add(dCustEq["InvenDUID"].ToString());
                        else if (!globals.IsEmpty(dCustEq["ItemUID"].ToString()) && !globals.IsEmpty(dCustEq["LocationUID"].ToString()))
                        {
                            parms.Clear();
                            parms.Add(dCustEq["ItemUID"]);
                            parms.Add(dCustEq["LocationUID"]);
                            dRow = dbRoutines.getDataRow("Select UID from invendetail where ItemUID = @p1 and LocationUID = @p2", parms);
                            if (dRow != null && !dList.Contains(dRow["UID"].ToString()))
                                dList.Add(globals.GetString(dRow["UID"].ToString()));
                        }
                        //------------------------------------------------------
                        if (!globals.IsEmpty(dCustEq["MatUID"].ToString()) && !oMatList.Contains(dCustEq["MatUID"].ToString()))
                            oMatList.Add(globals.GetString(dCustEq["MatUID"].ToString()));
                        if ((oMatList.IndexOf(dCustEq["MatUID"].ToString()) == -1) &&
                             ((globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatAllocate) ||
                              (globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatHasJit)))
                            dbRoutines.execQuery("update ordermat set uid = uid where uid = @p1", dCustEq["MatUID"]);
                    }
                    // These loops run after all rows are handled, in a fixed order: MatDetail
                    // rows, then InvenDetail totals, then item totals, then order material cost.
                    // The test !(i > Count - 1) is the same as i < Count, so an empty list runs no
                    // passes. rollYTD is reused here only as the out argument of
                    // CalcInvDetailTotals; its fiscal meaning is no longer needed.
                    for (int i = 0; !(i > mList.Count - 1); i++)
                        Inventory.CalcMatDetail(mList[i], "", true);
                    for (int i = 0; !(i > dList.Count - 1); i++)
                        Inventory.CalcInvDetailTotals(dList[i], out rollYTD);
                    for (int i = 0; !(i > iList.Count - 1); i++)
                        Inventory.ReCalcInventoryTotals(iList[i]);
                    for (int i = 0; !(i > oMatList.Count - 1); i++)
                        resetOrderMat(oMatList[i]);
                }
            }
            // For each inserted or updated row: note a status change, spread cost changes, write
            // derived columns, log a transaction on insert, apply stock changes through
            // UpdateLink, then adjust order material flags and child records.
            if ((dContext.TriggerAction == TriggerAction.Update) ||
                (dContext.TriggerAction == TriggerAction.Insert))
            {
                dInserted = dbRoutines.GetInsertedDataSet(aTableName);
                if (dInserted != null)
                {
                    foreach (DataRow dRec in dInserted.Tables["Table"].Rows)
                    {
                        // dCustEq is the new version of the row and dLink its prior version; dLink
                        // is null when GetDeletedRow finds nothing, and the rest of the loop
                        // treats that as a new link (SetCustEQTotals copies customs only then, and
                        // UpdateLink skips its change detection).
                        dCustEq = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), aTableName);
                        dLink = dbRoutines.GetDeletedRow(dCustEq["UID"].ToString(), aTableName);
                        if (dLink != null)
                        {
                            // When the status code changes, the previous code goes into
                            // OldStatusCode on the in-memory row. It reaches the table through
                            // SetCustEQTotals, since the column list returned by UpdateCustEQCodes
                            // includes OldStatusCode.
                            if (!globals.IsEmpty(dLink["LinkStatusCode"].ToString()) &&
                                globals.GetInt(dLink["LinkStatusCode"].ToString()) != globals.GetInt(dCustEq["LinkStatusCode"].ToString()))
                                    dCustEq["OldStatusCode"] = dLink["LinkStatusCode"].ToString();
                            // Runs only for a cost change on a link whose order material is not
                            // yet queued, so one order material is handled once per firing.
                            if (!globals.IsEmpty(dCustEq["MatUID"].ToString()) && !oMatList.Contains(dCustEq["MatUID"].ToString()) &&
                                !dCustEq["ItemCost"].Equals(dLink["ItemCost"]))
                            {
                                // Allocated and just-in-time links are skipped here. For every
                                // other status the order material is queued for a cost repost and
                                // invoice records from the current period are flagged for doCogs.
                                if ((globals.GetInt(dCustEq["LinkStatusCode"].ToString()) != (int)globals.tMatLinkStatus.tMatAllocate) &&
                                      (globals.GetInt(dCustEq["LinkStatusCode"].ToString()) != (int)globals.tMatLinkStatus.tMatHasJit))
                                {
                                    oMatList.Add(globals.GetString(dCustEq["MatUID"].ToString()));
                                    parms.Clear();
                                    parms.Add(dCustEq["orderuid"]);
                                    parms.Add(ytd);
                                    // Flags invoices tied to this link's order through
                                    // orderinvlink that are dated on or after ytd, have qbExported
                                    // true and qbExport false, and still have doCogs false;
                                    // invoices dated before the period start are left alone.
                                    dbRoutines.execQuery("update a set a.doCogs = 'true' from invoice a, orderinvlink c where c.invoiceuid = a.uid and c.orderuid = @p1 and a.doCogs = 'false' and a.qbExported = 'true' and a.qbExport = 'false' and a.InvoiceDate >= @p2", parms);
                                    parms.Clear();
                                    parms.Add(dCustEq["matuid"]);
                                    parms.Add(ytd);
                                    // Flags orderinvlink rows for this order material (dUID) that
                                    // carry a GLID, are dated on or after ytd, and have doCogs
                                    // false or null; coalesce makes a null flag count as false.
                                    dbRoutines.execQuery("update a set a.doCogs = 'true' from orderinvlink a where coalesce(a.doCogs, 'false') = 'false' and a.dUID = @p1 and coalesce(len(a.GLID), 0) > 0 and a.InvoicedDate >= @p2", parms);
                                }
                            }
                            // matlinkD rows name other CustEquip rows (iMatLinkUID) linked to this
                            // one; each whose ItemCost differs takes this row's cost, has its
                            // order material queued, and has its invoices and invoice links
                            // flagged as above.
                            dsLinks = dbRoutines.getDataSet("Select * from matlinkD where matlinkUID = @p1", dCustEq["UID"].ToString());
                            foreach (DataRow dmd in dsLinks.Tables["Table"].Rows)
                            {
                                dsLink = dbRoutines.getDataByUID("custequip", dmd["iMatLinkUID"].ToString());
                                if (dsLink != null)
                                {
                                    if (!dCustEq["ItemCost"].Equals(dsLink["itemCost"]))
                                    {
                                        dsLink["ItemCost"] = dCustEq["ItemCost"];
                                        if (!globals.IsEmpty(dsLink["MatUID"].ToString()) && !oMatList.Contains(dsLink["MatUID"].ToString()))
                                            oMatList.Add(globals.GetString(dsLink["MatUID"].ToString()));

                                        // Writes only the itemCost column of the linked row. That
                                        // write is itself an update on CustEquip, the event this
                                        // trigger is declared for.
                                        dbRoutines.UpdateTable(dsLink, "CustEquip", "itemCost");
                                        parms.Clear();
                                        // These two updates match the invoice whose uid equals the
                                        // linked row's orderuid; the second sets qbExport to true
                                        // when invoicetypecode is 0 and the same export and date
                                        // tests hold.
                                        parms.Add(dsLink["orderuid"]);
                                        parms.Add(ytd);
                                        dbRoutines.execQuery("update a set a.doCogs = 'true' from invoice a where coalesce(a.doCogs, 'false') = 'false' and a.uid = @p1 and a.qbExported = 'true' and a.qbExport = 'false' and a.InvoiceDate >= @p2", parms);
                                        dbRoutines.execQuery("update a set a.qbExport = 'true' from invoice a where a.invoicetypecode = 0 and a.uid = @p1 and a.qbExported = 'true' and a.qbExport = 'false' and a.InvoiceDate >= @p2", parms);
                                        parms.Clear();
                                        parms.Add(dsLink["matuid"]);
                                        parms.Add(ytd);
                                        dbRoutines.execQuery("update a set a.doCogs = 'true' from orderinvlink a where coalesce(a.doCogs, 'false') = 'false' and a.dUID = @p1 and coalesce(len(a.GLID), 0) > 0 and a.InvoicedDate >= @p2", parms);
                                    }
                                }
                            }
                        }
                        //------------------------------------------------------
                        SetCustEQTotals(dCustEq, (dLink == null));
                        // Only a true insert gets a CustEQTrans history row and a CustEQBOM
                        // breakdown; updates go straight on to UpdateLink.
                        if (dContext.TriggerAction == TriggerAction.Insert)
                        {
                            dRow = dbRoutines.NewRec("CustEQTrans", "CT");
                            // CopyRec fills the shared columns from the link first; the explicit
                            // assignments after it then override them.
                            dbRoutines.CopyRec(dCustEq, dRow);
                            dRow["CustEQUID"] = globals.GetString(dCustEq["UID"].ToString());
                            dRow["TransQty"] = globals.GetDecimal(dCustEq["Quantity"].ToString());
                            dRow["TransDate"] = DateTime.Now;
                            dRow["TransProc"] = "Add CustEQ Mat Link";
                            dRow["CustEQUID"] = globals.GetString(dCustEq["UID"].ToString());
                            // The action comes from the link status and the sign of Quantity: a
                            // positive quantity gives the forward action for that status, for
                            // example iHold for an on-hold link, and zero gives iModifyHold (see
                            // MatStatusToAction).
                            dRow["TransType"] = (int)MatStatusToAction(
                                           (globals.tMatLinkStatus)globals.GetInt(dCustEq["LinkStatusCode"].ToString()),
                                           globals.GetDecimal(dCustEq["Quantity"].ToString()));
                            dRow["TransString"] = globals.TransTypeToStr((int)globals.tInvTransType.tttCustEQ);
                            dRow["TransStatus"] = globals.LinkStatusToStr(globals.GetInt(dCustEq["LinkStatusCode"].ToString()));
                            dbRoutines.InsertRecord(dRow, "CustEQTrans");
                            // Each invkits row with LinkTypeCode 1 for the linked item becomes one
                            // CustEQBOM row, so the equipment record lists the kit's components
                            // with the kit row's ItemQty.
                            dSubs = dbRoutines.getDataSet("Select * from invkits where LinkTypeCode = 1 and itemUID = @p1", dCustEq["ItemUID"]);

                            foreach (DataRow dSubKit in dSubs.Tables["Table"].Rows)
                            {
                                dCustEqBom = dbRoutines.NewRec("CustEQBOM", "cb");
                                // The order material row is the same for every component, so it is
                                // simply read again on each pass. Copy order matters: order
                                // material columns first, then the kit row's columns, then ItemUID
                                // and Quantity set explicitly.
                                dMat = dbRoutines.getDataByUID("Ordermat", dCustEq["MatUID"].ToString());
                                if (dMat != null)
                                {
                                    dbRoutines.CopyRec(dMat, dCustEqBom);
                                }
                                dCustEqBom["CustEqUID"] = dCustEq["UID"];
                                dbRoutines.CopyRec(dSubKit, dCustEqBom);
                                dCustEqBom["ItemUID"] = dSubKit["LinkUID"];
                                dCustEqBom["Quantity"] = dSubKit["ItemQty"];

                                // ItemNum stays empty unless the component's LinkUID resolves to
                                // an Inventory row, in which case that row's Number is used.
                                dCustEqBom["ItemNum"] = "";
                                if (!globals.IsEmpty(globals.GetString(dSubKit["LinkUID"].ToString())))
                                {
                                    dSub = dbRoutines.getDataByUID("Inventory", dSubKit["LinkUID"].ToString());
                                    if (dSub != null)
                                    {
                                        dCustEqBom["ItemNum"] = dSub["Number"];
                                        dCustEqBom["ItemUID"] = dSubKit["LinkUID"];
                                    }
                                }
                                dbRoutines.InsertRecord(dCustEqBom, "CustEQBOM");
                            }
                        }
                        // Stock, detail and transaction effects are worked out from the old and
                        // new versions of the row; UpdateLink returns early when none of the
                        // columns it tracks changed.
                        UpdateLink(dCustEq, dLink);

                        //--------------------------------------------------------
                        if ((oMatList.IndexOf(dCustEq["MatUID"].ToString()) == -1) &&
                             ((dLink == null) || (!dCustEq["LinkStatusCode"].Equals(dLink["LinkStatusCode"]))))
                        {
                            if ((globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatAllocate) ||
                               (globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatHasJit) ||
                               ((dLink != null) && ((globals.GetInt(dLink["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatAllocate) ||
                                                    (globals.GetInt(dLink["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatHasJit))))
                            {
                                // Each statement touches the order material row only when its
                                // hasjit or hasallocated flag disagrees with the new status; for
                                // example, a link that becomes just-in-time touches an order
                                // material whose hasjit is false. The touch rewrites UID with its
                                // own value, so the row counts as updated without any data
                                // changing.
                                if (globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatHasJit)
                                    dbRoutines.execQuery("update ordermat set uid = uid where hasjit = 'false' and uid = @p1", dCustEq["MatUID"]);
                                else
                                    dbRoutines.execQuery("update ordermat set uid = uid where hasjit = 'true' and uid = @p1", dCustEq["MatUID"]);

                                if (globals.GetInt(dCustEq["LinkStatusCode"]) == (int)globals.tMatLinkStatus.tMatAllocate)
                                    dbRoutines.execQuery("update ordermat set uid = uid where hasallocated = 'false' and uid = @p1", dCustEq["MatUID"]);
                                else
                                    dbRoutines.execQuery("update ordermat set uid = uid where hasallocated = 'true' and uid = @p1", dCustEq["MatUID"]);
                            }
                        }
                        // Runs after UpdateLink, which edits dCustEq in place, so it sees the
                        // values UpdateLink wrote.
                        dbglobals.UpdateFromParent(dCustEq, dLink, "CustEquip", "", false, false, false);
                    }
                }
                // Each queued order material has its cost recomputed once, after all rows are
                // processed.
                for (int i = 0; !(i > oMatList.Count - 1); i++)
                    resetOrderMat(oMatList[i]);
            }
        }
        catch (Exception re)
        {
            // The error is logged with procName and rethrown, so the statement that fired the
            // trigger fails.
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }
    #endregion
    #region "Private Routines"
    /// <summary>
    /// Derives the computed columns through UpdateCustEQCodes and writes just the columns it names,
    /// leaving the other columns of the row as the table has them.
    /// </summary>
    private static void SetCustEQTotals(DataRow dRow, bool doCustoms)
    {
        string cols;
        string procName = "MatLink.SetCustEQTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(doCustoms.ToString());

        try
        {
            cols = UpdateCustEQCodes(dRow, doCustoms);
            dbRoutines.UpdateTable(dRow, "CustEquip", cols);
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Fills the text and date columns that follow from the row's codes and returns their names as
    /// a semicolon-separated list for UpdateTable. It edits dRow in place and writes nothing to
    /// CustEquip itself, so callers must save the row afterwards; the only write it may make is the
    /// custom-field copy at the end.
    /// </summary>
    private static string UpdateCustEQCodes(DataRow dRow, bool doCustoms)
    {
        string result;
        string delim = "";
        DateTime dNow, dInstall;
        TimeSpan ts;
        DataRow dEqRec;
        List<string> cols = new List<string>();
        List<string> AllFields = new List<string>();
        List<string> doFields = new List<string>();
        string procName = "MatLink.UpdateCustEQCodes " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(doCustoms.ToString());

        try
        {
            // LinkStatus and POStatus are text forms of their codes, rebuilt whenever a row passes
            // through here so they follow the codes.
            dRow["LINKSTATUS"] = globals.LinkStatusToStr(globals.GetInt(dRow["LINKSTATUSCODE"].ToString()));
            dRow["POSTATUS"] = globals.POStatusToStr(globals.GetInt(dRow["POSTATUSCODE"].ToString()));
            // EQStatCode drives the usage bookkeeping; a code with no case below leaves EQStatus,
            // InstallDate, Usage and MTBF unchanged.
            switch (globals.GetInt(dRow["EQStatCode"].ToString()))
            {
                // Installing stamps InstallDate only when it is empty, so saving an installed row
                // again keeps its first install time.
                case (int)globals.tCustEQStat.tcsInstalled:
                    if (globals.IsEmpty(dRow["InstallDate"].ToString()))
                        dRow["InstallDate"] = DateTime.Now;
                    dRow["EQStatus"] = "Installed/In Use";
                    break;
                // Going spare banks the hours since InstallDate into Usage and clears InstallDate,
                // so the next install starts a new interval. Example: Usage 100 and an install 48
                // hours ago leave Usage at 148 and InstallDate null.
                case (int)globals.tCustEQStat.tcsSpare:
                    if (!globals.IsEmpty(dRow["InstallDate"].ToString()))
                    {
                        dInstall = globals.GetDateTime(dRow["InstallDate"].ToString());
                        dNow = DateTime.Now;
                        ts = dNow.Subtract(dInstall);
                        dRow["Usage"] = globals.GetDouble(dRow["Usage"].ToString()) + ts.TotalHours;
                        dRow["InstallDate"] = DBNull.Value;
                    }
                    dRow["EQStatus"] = "Spare";
                    break;
                // On RMA the hours since install are added to Usage and that total is stored as
                // both MTBF and Usage; InstallDate is kept, and FailDate is stamped only when
                // empty. Example: Usage 100 and 20 hours since install give MTBF 120 and Usage
                // 120.
                case (int)globals.tCustEQStat.tcsInRMA:
                    if (!globals.IsEmpty(dRow["InstallDate"].ToString()))
                    {
                        dInstall = globals.GetDateTime(dRow["InstallDate"].ToString());
                        dNow = DateTime.Now;
                        ts = dNow.Subtract(dInstall);
                        dRow["MTBF"] = globals.GetDouble(dRow["Usage"].ToString()) + ts.TotalHours;
                        dRow["Usage"] = globals.GetDouble(dRow["MTBF"].ToString());
                    }
                    if (globals.IsEmpty(dRow["FailDate"].ToString()))
                        dRow["FailDate"] = DateTime.Now;
                    dRow["EQStatus"] = "On RMA";
                    break;
                // Retiring does the same MTBF and Usage sum as RMA but leaves FailDate as it is.
                case (int)globals.tCustEQStat.tcsRetired:
                    if (!globals.IsEmpty(dRow["InstallDate"].ToString()))
                    {
                        dInstall = globals.GetDateTime(dRow["InstallDate"].ToString());
                        dNow = DateTime.Now;
                        ts = dNow.Subtract(dInstall);
                        dRow["MTBF"] = globals.GetDouble(dRow["Usage"].ToString()) + ts.TotalHours;
                        dRow["Usage"] = globals.GetDouble(dRow["MTBF"].ToString());
                    }
                    dRow["EQStatus"] = "Retired";
                    break;
                // A replacement starts with no install time and zero MTBF and Usage.
                case (int)globals.tCustEQStat.tcsReplacement:
                    dRow["InstallDate"] = DBNull.Value;
                    dRow["MTBF"] = 0;
                    dRow["Usage"] = 0;
                    dRow["EQStatus"] = "Replacement";
                    break;
            }

            // AuditStatus text is set for three audit codes; any other code leaves the current
            // text in place.
            if (globals.GetInt(dRow["AuditStatCode"].ToString()) == (int)globals.tCustEQAudit.tcaAuditOkay)
                dRow["AuditStatus"] = "Okay";
            else if (globals.GetInt(dRow["AuditStatCode"].ToString()) == (int)globals.tCustEQAudit.tcaStatusChange)
                dRow["AuditStatus"] = "Require Status Change";
            else if (globals.GetInt(dRow["AuditStatCode"].ToString()) == (int)globals.tCustEQAudit.tcaNotAvail)
               dRow["AuditStatus"] = "Error - Not Found or Not Available";
            // Location, Zone and VendorName are looked up from their UIDs on each call, so a
            // changed UID shows its new name once the row is saved.
            dRow["Location"] = dbglobals.GetNameByUID("Location", globals.GetString( dRow["LocationUID"].ToString()));
            dRow["Zone"] = dbglobals.GetNameByUID("Zones", globals.GetString(dRow["ZoneUID"].ToString()));
            dRow["VendorName"] = dbglobals.GetNameByUID("Vendor", globals.GetString(dRow["VendorUID"].ToString()));
            // These names, joined in order with semicolons, are the return value, for example
            // starting 'Location;InstallDate;MTBF;Usage;...'. The list is fixed and does not
            // depend on which status case ran above.
            cols.Add("Location");
            cols.Add("InstallDate");
            cols.Add("MTBF");
            cols.Add("Usage");
            cols.Add("EQStatus");
            cols.Add("FailDate");
            cols.Add("POStatus");
            cols.Add("LinkStatus");
            cols.Add("AuditStatus");
            cols.Add("POStatus");
            cols.Add("OldStatusCode");
            cols.Add("LinkStatusDate");
            cols.Add("Zone");
            cols.Add("Vendorname");
            result = "";
            for (int i = 0; i < cols.Count; i++)
            {
                result = result + delim + cols[i];
                delim = ";";
            }

            // Custom fields are copied from the item to this link only when doCustoms is true,
            // custom tables exist for both CustEQ and Inventory, and no custom row with this
            // link's UID as MasterUID exists yet, so a second call does not copy them again.
            if (doCustoms && dbglobals.CustomExists(globals.tSubModule.tsCustEQ, false) && dbglobals.CustomExists(globals.tSubModule.tsInventory, false))
            {
                dEqRec = dbRoutines.getDataRow("Select * from " + dbglobals.CustTableName(globals.tSubModule.tsCustEQ, false) + " where MasterUID = @p1", dRow["UID"].ToString());
                if (dEqRec == null)
                    dbglobals.CopyCustoms(globals.tSubModule.tsInventory, globals.tSubModule.tsCustEQ, dRow["ItemUID"].ToString(), dRow["UID"].ToString());
            }
            return result;
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Builds one CustEquip record from an OrderMat or OrderPack line, its Inventory row and an
    /// optional MatDetail, then either inserts it directly or hands it to AllocateItem or HoldItem,
    /// which insert rows of their own. cUID receives the UID from NewRec and, on the allocate and
    /// hold paths, the UID those helpers report.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreateMatLink(string MatDUID,
                                     string LocationUID,
                                     string SerialNumber,
                                     decimal Quantity,
                                     int aStatus,
                                     bool isPackItem,
                                     bool asEquip,
                                     string dUID,
                                     out string cUID,
                                     string ZoneUID,
                                     decimal iCount)
    {
        DataRow dOrderMat = null;
        DataRow dCustEQ = null;
        DataRow dMat = null;
        DataRow dItem = null;
        DataRow dv = null;
        DataRow dInv = null;
        DataRow dDefaults = null;
        List<object> parms = new List<object>();
        string useLocation;
        decimal itemCost = 0;
        decimal itemRetail = 0;
        bool overRide = false;

        cUID = "";
        string procName = "MatLink.CreateMatLnke " + globals.QuotedStr(MatDUID) +
                                                     ", " + globals.QuotedStr(LocationUID) +
                                                     ", " + globals.QuotedStr(SerialNumber) +
                                                     ", " + Quantity.ToString() +
                                                     ", " + aStatus.ToString() +
                                                     ", " + globals.QuotedStr(isPackItem.ToString()) +
                                                     ", " + globals.QuotedStr(asEquip.ToString()) +
                                                     ", " + globals.QuotedStr(dUID) + 
                                                     ", " + globals.QuotedStr(ZoneUID) +
                                                     ", " + iCount.ToString();
        try
        {
            // isPackItem picks the table dUID is looked up in; when no row is found the record is
            // built only from the arguments.
            if (isPackItem)
                dOrderMat = dbRoutines.getDataByUID("OrderPack", dUID);
            else
                dOrderMat = dbRoutines.getDataByUID("OrderMat", dUID);

            // This row is the template: it is inserted as it is only on the last path below, while
            // AllocateItem and HoldItem copy it into new rows with their own UIDs and overwrite
            // cUID.
            dCustEQ = dbRoutines.NewRec("CustEQuip", "CE");
            cUID = dCustEQ["UID"].ToString();

            useLocation = "";
            if (dOrderMat != null)
            {
                dInv = dbRoutines.getDataByUID("Inventory", dOrderMat["ItemUID"].ToString());
                if (!isPackItem)
                {
                    overRide = globals.GetBoolean(dOrderMat["CostOverride"].ToString());
                    itemCost = globals.GetDecimal(dOrderMat["Cost"].ToString());
                }
                // An explicit LocationUID wins; otherwise the default location for the zone and
                // item is used, and that location also selects InvenDUID.
                if (!globals.IsEmpty(LocationUID))
                    useLocation = LocationUID;
                else
                    useLocation = dbglobals.GetDefaultLocation(ZoneUID, dOrderMat["ItemUID"].ToString());

                parms.Add(useLocation);
                parms.Add(dOrderMat["ItemUID"]);
                dv = dbRoutines.getDataRow("Select UID from InvenDetail where LocationUID = @p1 and ItemUID = @p2", parms);
                if (dv != null)
                    dCustEQ["InvenDUID"] = dv["UID"];

                // CageCode comes from the order line's vendor, or from the item's vendor when the
                // order line has none.
                if (!globals.IsEmpty(dOrderMat["VendorUID"].ToString()))
                {
                    dv = dbRoutines.getDataRow("Select CageCode from Vendor where UID = @p1", dOrderMat["VendorUID"].ToString());
                    if (dv != null)
                        dCustEQ["CageCode"] = dv["CageCode"];
                }
                else if (dInv != null && !globals.IsEmpty(dInv["VendorUID"].ToString()))
                {
                    dv = dbRoutines.getDataRow("Select CageCode from Vendor where UID = @p1", dInv["VendorUID"].ToString());
                    if (dv != null)
                        dCustEQ["CageCode"] = dv["CageCode"];
                }
                // Non-inventory items, and items with no Inventory row, end the call here with
                // nothing inserted; cUID keeps the UID from NewRec.
                if (dInv != null && !globals.GetBoolean(dInv["NonInventory"].ToString()))
                {
                    // Cost precedence: the order line's cost unless it is zero without an
                    // override, in which case the item's cost; a vendor item on an OrderMat line
                    // replaces that; a MatDetail cost replaces it in turn unless the line has a
                    // cost override. Example: order cost 0, no override, item cost 12, vendor item
                    // cost 10 and MatDetail cost 11 end at 11.
                    if ((globals.GetDecimal(dOrderMat["Cost"].ToString()) == 0) && !overRide)
                        itemCost = globals.GetDecimal(dInv["COST"].ToString());
                    else
                        itemCost = globals.GetDecimal(dOrderMat["Cost"].ToString());
                    if (!isPackItem && !globals.IsEmpty(dOrderMat["vItemUID"].ToString()))
                    {
                        dItem = dbRoutines.getDataRow("select cost from vendItem where UID = @p1", dOrderMat["vItemUID"].ToString());
                        if (dItem != null)
                            itemCost = globals.GetDecimal(dItem["Cost"].ToString());
                    }
                    itemRetail = globals.GetDecimal(dOrderMat["Retail"].ToString());
                }
                else
                    return;
                if (MatDUID != "")
                    dMat = dbRoutines.getDataByUID("MatDetail", MatDUID);
                // Copies run inventory, then MatDetail, then the order line, so for columns they
                // share the order line's values win; the fields set after this block win over all
                // three.
                if (dInv != null)
                    dbRoutines.CopyRec(dInv, dCustEQ);
                if (dMat != null)
                {
                    dbRoutines.CopyRec(dMat, dCustEQ);
                    if (!overRide)
                        itemCost = globals.GetDecimal(dMat["ItemCost"].ToString());
                }
                dbRoutines.CopyRec(dOrderMat, dCustEQ);
                dCustEQ["MATUID"] = dUID;
                dCustEQ["ParentRecUID"] = 0;
                // For a pack line, PackUID records the pack line and MatUID points to the order
                // material in its PACKDETAIL column instead of dUID.
                if (isPackItem)
                {
                    dCustEQ["PACKUID"] = globals.GetString(dOrderMat["UID"].ToString());
                    dCustEQ["MatUID"] = globals.GetString(dOrderMat["PACKDETAIL"].ToString());

                }
            }
            // A linked-equipment status request is stored as on hold.
            if (aStatus == (int)globals.tMatLinkStatus.tMatLinkedEQ)
                aStatus = (int)globals.tMatLinkStatus.tMatOnHold;
            dCustEQ["MATDETAILUID"] = MatDUID;
            dCustEQ["QUANTITY"] = Quantity;
            dCustEQ["ITEMCOST"] = itemCost;
            dCustEQ["ITEMRETAIL"] = itemRetail;
            dCustEQ["LINKSTATUSCODE"] = aStatus;
            dCustEQ["DateAdded"] = DateTime.Now;
            dCustEQ["LinkStatusDate"] = DateTime.Now;
            dCustEQ["LocationUID"] = useLocation;
            dCustEQ["ZoneUID"] = ZoneUID;
            dCustEQ["InvoicedQty"] = iCount;
            // The record is marked as equipment when the order line asks for it or the caller
            // passes asEquip; otherwise isEquipment keeps whatever the copies left.
            if ((dOrderMat != null && globals.GetBoolean(dOrderMat["AddToCustEQ"].ToString())) || asEquip)
                dCustEQ["isEquipment"] = true;

            // Routing by status: an allocation of a non-serialized item becomes an on-hold link
            // taken from MatDetail when Defaults.AutoReserve is on; other allocations take
            // unallocated InvenDetail stock through AllocateItem; on-hold requests go to HoldItem;
            // every other status inserts the template row itself after its derived columns are
            // filled.
            dDefaults = dbRoutines.GetDataRow("Select AutoReserve from defaults");
            if ((aStatus == (int)globals.tMatLinkStatus.tMatAllocate) && (dDefaults != null) &&
                 globals.GetBoolean(dDefaults["AutoReserve"]) && (dInv != null) && !globals.GetBoolean(dInv["Serialized"]))
                HoldItem(dCustEQ, globals.GetDecimal(dCustEQ["Quantity"].ToString()), 
                         (int)globals.tMatLinkStatus.tMatOnHold, MatDUID, out cUID, useLocation);
            else if (aStatus == (int)globals.tMatLinkStatus.tMatAllocate)
                AllocateItem(dCustEQ, globals.GetDecimal(dCustEQ["Quantity"].ToString()),  out cUID);
            else if (aStatus == (int)globals.tMatLinkStatus.tMatOnHold)
                HoldItem(dCustEQ, globals.GetDecimal(dCustEQ["Quantity"].ToString()), 
                         aStatus, MatDUID, out cUID, useLocation);
            else
            {
                UpdateCustEQCodes(dCustEQ, true);
                dbRoutines.InsertRecord(dCustEQ, "CustEQuip");
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Fills table tName with this item's MatDetail rows of positive quantity and then, when the
    /// view table fName has rows, adjusts their Quantity, Reserved and Available by the status
    /// changes recorded in fName.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void SumMatView(string fName, string tName, string ItemUID, string ZoneUID)
    {
        //Pull all OrderMat and Package records for orderuid
        //and put in temp table.
        //sort through and removem all jits and pack breakouts
        string tName2 = globals.GetUID("#t2");
        DataRow dRow;
        DataRow dZoneSet = null;
        string zoneQry;
        List<object> parms = new List<object>();
        List<string> cmds;
        string procName = "MatLink.SumMatView " + globals.QuotedStr(fName) + ", " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(ItemUID);
        try
        {
            // Zone filter for locations: with a zone, locations in that zone or marked IsDefault,
            // plus locations with no zone when Defaults.IncludeNoZone is set. @p1 is ItemUID and
            // @p2 the zone.
            dZoneSet = dbRoutines.GetDataRow("Select IncludeNoZone from defaults");
            parms.Add(ItemUID);
            if (!globals.IsEmpty(ZoneUID))
            {
                if ((dZoneSet != null) && globals.GetBoolean(dZoneSet["IncludeNoZone"].ToString()))
                    zoneQry = "((coalesce(len(ZoneUID), 0) = 0) or (coalesce(len(ZoneUID), 0) > 0 and ZoneUID = @p2)) or IsDefault = 'true'";
                else
                    zoneQry = "(coalesce(len(ZoneUID), 0) > 0 and ZoneUID = @p2) or IsDefault = 'true'";
                parms.Add(ZoneUID);
            }
            else
                zoneQry = "coalesce(len(ZoneUID), 0) = 0 or isDefault = 'true'";
            // Table names are bracket-quoted before they are placed into SQL text; tName is
            // dropped under its unquoted name first.
            fName = QuoteTableName(fName);
            // Probes whether fName has any row; with an empty view table the copied MatDetail
            // values are left as they are.
            dRow = dbRoutines.GetDataRow("Select top(1) * from " + fName);
            dbRoutines.DropTempTable(tName);
            dbRoutines.DropTempTable(tName2);
            tName = QuoteTableName(tName);
            cmds = new List<string>();
            // SELECT INTO creates tName with MatDetail's columns, so the later updates can work on
            // its Quantity, Reserved and Available.
            cmds.Add("select *  into " + tName + " from MatDetail");
            cmds.Add("Where itemUID = @p1 and quantity > 0");
            if (ZoneUID != "")
                cmds.Add("and locationUID in (select UID from location where " + zoneQry + ")");
            dbRoutines.execQuery(globals.ListToString(cmds), parms);
            cmds.Clear();
            if (dRow != null)
            {
                cmds.Add("Select MatDetailUID, sum(Quantity) as sqty");
                cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
                // Links that have just moved into status code 2, 5 or 6 (their OldStatusCode
                // differs) are summed per MatDetail and taken off Quantity.
                cmds.Add("Where (LinkStatusCode = 2 and coalesce(oldStatusCode, 0) <> 2)");
                cmds.Add("or (LinkStatusCode = 5 and coalesce(oldStatusCode, 0) <> 5)");
                cmds.Add("or (LinkStatusCode = 6 and coalesce(oldStatusCode, 0) <> 6)");
                cmds.Add("Group by matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                cmds.Add("Update a");
                cmds.Add("set a.Quantity = a.Quantity - b.sQty");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
                cmds.Add("where a.UID = b.matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                dbRoutines.DropTempTable(tName2);
                // Links that have just left status code 2 are summed and added back. Example:
                // Quantity 10, 3 units newly at code 2 and 2 units that left code 2 give 10 − 3 +
                // 2 = 9.
                cmds.Add("Select MatDetailUID, sum(Quantity) as sqty");
                cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
                cmds.Add("Where LinkStatusCode <> 2 and coalesce(oldStatusCode, 0) = 2");
                cmds.Add("Group by matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                cmds.Add("Update a");
                cmds.Add("set a.Quantity = a.Quantity + b.sQty");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
                cmds.Add("where a.UID = b.matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                dbRoutines.DropTempTable(tName2);
                cmds.Clear();
                // Reserved becomes the quantity at status code 1 per MatDetail and Available what
                // is left; MatDetail rows referenced by fName with nothing at code 1 get Reserved
                // 0 and Available equal to Quantity. Example: Quantity 9 with 4 at code 1 gives
                // Reserved 4 and Available 5.
                cmds.Add("Select MatDetailUID, LinkStatusCode, sum(Quantity) as sqty");
                cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
                cmds.Add("Group by matDetailUID, LinkStatusCode");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                cmds.Add("Update a");
                cmds.Add("set a.Reserved = b.sQty, a.Available = a.Quantity - b.sQty");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
                cmds.Add("where a.UID = b.matDetailUID and b.LinkStatusCode = 1");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                cmds.Add("Update a");
                cmds.Add("set a.Reserved = 0, a.Available = a.Quantity");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
                cmds.Add("where a.UID in (Select MatDetailUID  from " + fName + ")");
                cmds.Add(" and a.UID not in (select matdetailuid from " + tName2 + " where LinkStatusCode = 1)");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                dbRoutines.DropTempTable(tName2);
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Works like SumMatView, but limits locations to non-site ones plus the customer's own site,
    /// and moves Reserved by the change in status code 1 instead of setting it outright.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void SumMatViewForOrder(string fName, string tName, string ItemUID, string ZoneUID, string CustUID)
    {
        //Pull all OrderMat and Package records for orderuid
        //and put in temp table.
        //sort through and removem all jits and pack breakouts
        string tName2 = globals.GetUID("##t2");
        DataRow dRow;
        DataRow dZoneSet = null;
        string zoneQry;
        string siteQry;
        DataRow dCust;
        List<object> parms = new List<object>();
        List<string> cmds;
        string procName = "MatLink.SumMatViewForOrder " + globals.QuotedStr(fName) + ", " + globals.QuotedStr(tName) +
                                                          ", " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(ZoneUID) +
                                                          ", " + globals.QuotedStr(CustUID);
        try
        {
            dZoneSet = dbRoutines.GetDataRow("Select IncludeNoZone from defaults");
            // Site filter: non-site locations, plus the customer's own location when one is set,
            // which then becomes @p1.
            dCust = dbRoutines.getDataRow("Select LocationUID from cust where UID = @p1", CustUID);
            if (dCust != null && !globals.IsEmpty(globals.GetString(dCust["LocationUID"].ToString())))
            {
                parms.Add(dCust["LocationUID"]);
                siteQry = "((Site = 'false') or (Site = 'true' and UID = @p1))";
            }
            else
                siteQry = "(Site = 'false')";
            // Placeholder numbers follow parms.Count, because @p1 may or may not be the customer
            // location. Example: with a customer location and a zone, @p1 is the location, @p2 the
            // zone and @p3 ItemUID; with neither, ItemUID is @p1.
            if (!globals.IsEmpty(ZoneUID))
            {
                parms.Add(ZoneUID);
                if ((dZoneSet != null) && globals.GetBoolean(dZoneSet["IncludeNoZone"].ToString()))
                    zoneQry = siteQry + "and (((coalesce(len(ZoneUID), 0) = 0) or (coalesce(len(ZoneUID), 0) > 0 and ZoneUID = @p" + parms.Count.ToString() + ")) or IsDefault = 'true')";
                else
                    zoneQry = siteQry + " and ((coalesce(len(ZoneUID), 0) > 0 and ZoneUID = @p" + parms.Count.ToString() + ") or IsDefault = 'true')";
            }
            else
                zoneQry = siteQry + " and (coalesce(len(ZoneUID), 0) = 0 or isDefault = 'true')";            
            fName = QuoteTableName(fName);
            dRow = dbRoutines.GetDataRow("Select top(1) * from " + fName);
            dbRoutines.DropTempTable(tName);
            dbRoutines.DropTempTable(tName2);
            tName = QuoteTableName(tName);
            cmds = new List<string>();
            // ItemUID is added last, so its placeholder number depends on the entries above.
            parms.Add(ItemUID);
            cmds.Add("select *  into " + tName + " from MatDetail");
            cmds.Add("Where itemUID = @p" + parms.Count.ToString() + " and quantity > 0");
            if (ZoneUID != "")
                cmds.Add("and locationUID in (select UID from location where " + zoneQry + ")");
            else
                cmds.Add("and locationUID in (select UID from location where " + siteQry + ")");
            dbRoutines.execQuery(globals.ListToString(cmds), parms);
            cmds.Clear();
            if (dRow != null)
            {
                cmds.Add("Select MatDetailUID, sum(Quantity) as sqty");
                cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
                cmds.Add("Where (LinkStatusCode = 2 and coalesce(oldStatusCode, 0) <> 2)");
                cmds.Add("or (LinkStatusCode = 5 and coalesce(oldStatusCode, 0) <> 5)");
                cmds.Add("or (LinkStatusCode = 6 and coalesce(oldStatusCode, 0) <> 6)");
                cmds.Add("Group by matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
                cmds.Add("Update a");
		        cmds.Add("set a.Quantity = a.Quantity - b.sQty");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
		        cmds.Add("where a.UID = b.matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();                
                dbRoutines.DropTempTable(tName2);
		        cmds.Add("Select MatDetailUID, sum(Quantity) as sqty");
		        cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
                cmds.Add("Where LinkStatusCode <> 2 and coalesce(oldStatusCode, 0) = 2");
                cmds.Add("Group by matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
		        cmds.Add("Update a");
		        cmds.Add("set a.Quantity = a.Quantity + b.sQty");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
		        cmds.Add("where a.UID = b.matDetailUID");
                dbRoutines.ExecQuery(globals.ListToString(cmds));                
		        dbRoutines.DropTempTable(tName2);
                cmds.Clear();
                // Sums are grouped by detail, status and old status so newly reserved and newly
                // released quantities can be told apart.
                cmds.Add("Select MatDetailUID, LinkStatusCode, coalesce(oldStatusCode, 0) as oldStatus, sum(Quantity) as sqty");
		        cmds.Add("Into " + tName2);
                cmds.Add("from " + fName);
		        cmds.Add("Group by matDetailUID, LinkStatusCode, oldStatusCode");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
		        // Reserved grows by links that reached status code 1 from another code and shrinks
		        // by links that left it. SQL Server evaluates each right-hand side with pre-update
		        // values, so Available uses the old Reserved plus or minus the same sum. Example:
		        // Quantity 10, Reserved 2 and 3 newly at code 1 give Reserved 5 and Available 5.
		        cmds.Add("Update a");
		        cmds.Add("set a.Reserved =  a.Reserved + b.sQty, a.Available = a.Quantity - (a.Reserved + b.sqty)");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
		        cmds.Add("where a.UID = b.matDetailUID and b.LinkStatusCode = 1 and b.OldStatus <> 1");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                cmds.Clear();
		        cmds.Add("Update a");
		        cmds.Add("set a.Reserved = Reserved - b.sQty, a.Available = a.Quantity - (a.Reserved - b.sQty)");
                cmds.Add("from " + tName + " a, " + tName2 + " b ");
		        cmds.Add("where a.UID = b.matDetailUID and b.LinkStatusCode <> 1 and b.OldStatus = 1");
                dbRoutines.ExecQuery(globals.ListToString(cmds));
                dbRoutines.DropTempTable(tName2);
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Creates links for one order material or pack line at the requested status. result is true
    /// only when aQuantity is zero, and cUID returns the last link UID.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ApplyHold(decimal aQuantity,
                                  int aStatus,
                                  string MatDUID,
                                  bool IsPackItem,
                                  string dUID,
                                 out bool result,
                                 out string cUID,
                                 string LocationUID,
                                 string ZoneUID,
                                 decimal iCount)
    {
        string eUID = "";
        List<string> myCmd = new List<string>();
        List<string> myLCmd = new List<string>();
        DataRow dOrderMat = null;
        string procName = "MatLink.ApplyHold " + aQuantity.ToString() + ", " + aStatus.ToString() + ", " + globals.QuotedStr(MatDUID) + 
                                               ", " + globals.QuotedStr(IsPackItem.ToString()) + ", " + globals.QuotedStr(dUID) +
                                               ", " + globals.QuotedStr(LocationUID) + ", " + globals.QuotedStr(ZoneUID) +
                                               ", " + iCount.ToString();

        try
        {
            string tblName;
            if (IsPackItem)
                tblName = "OrderPack";
            else
                tblName = "OrderMat";
            dOrderMat = dbRoutines.getDataByUID(tblName, dUID);
            cUID = "";
            if (dOrderMat != null)
            {
                string useLocation;
                if (!globals.IsEmpty(LocationUID))
                    useLocation = LocationUID;
                else
                    useLocation = dbglobals.GetDefaultLocation(ZoneUID, dOrderMat["ItemUID"].ToString());
                // When a specific MatDetail is given, ForceJit on the OrderMat row with UID dUID
                // is cleared before the link is made.
                if ((MatDUID != "") && (globals.GetBoolean(dOrderMat["ForceJit"].ToString())))
                    dbRoutines.execQuery("Update ordermat set ForceJit = 'false' where UID = @p1", dUID);
                // The new link is not flagged as equipment from here (asEquip false) unless the
                // order line asks for it; eUID stays empty when no order line is found.
                CreateMatLink(MatDUID, useLocation, "", aQuantity, aStatus, IsPackItem, false, dUID, out eUID, ZoneUID, iCount);
            }
            cUID = eUID;
            result = (aQuantity == 0);
        }
        catch (Exception re)
        {
            result = false;
            cUID = "";
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Returns InvenDetail rows (UID, Unallocated) for an item as allocation candidates, trying
    /// narrower locations first and widening only when a step finds nothing; null means the item
    /// has no unallocated stock anywhere. Where a query sorts, rows come in descending Unallocated
    /// order, so callers fill from the largest stock first.
    /// </summary>
    public static DataSet FindUnallocated(string ItemUID, string LocationUID, string ZoneUID)
    {
        List<string> cmds = new List<string>();
        string procName = "MatLink.FindUnallocated " + globals.QuotedStr(ItemUID) + ", , " + globals.QuotedStr(LocationUID) +
                                                    ", " + globals.QuotedStr(ZoneUID);
        try
        {
            DataSet dConDetail = null;
            string useLocation;
            List<object> parms = new List<object>();
            parms.Add(ItemUID);

            if (!globals.IsEmpty(LocationUID))
                useLocation = LocationUID;
            else
                useLocation = dbglobals.GetDefaultLocation(ZoneUID, ItemUID);

            // First check: any unallocated stock for the item at all; without it there is nothing
            // to allocate and null is returned before any location logic runs.
            cmds.Add("Select UID, Unallocated from InvenDetail where Unallocated > 0 and ItemUID = @p1");
            dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), ItemUID);
            if ((dConDetail == null) || dConDetail.Tables["Table"].Rows.Count == 0)
                return null;

            // A caller-supplied location is strict: only that location's rows are returned, and
            // the result may be an empty set rather than a fallback.
            if (LocationUID != "")
            {
                parms.Add(LocationUID);
                cmds.Add(" and LocationUID = @p2");
                dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), parms);
                return dConDetail;
            }

            cmds.Clear();
            parms.Clear();
            parms.Add(ItemUID);
            parms.Add(useLocation);
            // No zone: the default location first, then any location, then the row at the item's
            // DefaultLocationUID even when its Unallocated is zero.
            if (ZoneUID == "")
            {
                cmds.Add("Select UID, Unallocated from InvenDetail where Unallocated > 0 and ItemUID = @p1");
                cmds.Add("and LocationUID = @p2 order by unallocated desc");
                dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), parms);
                if ((dConDetail == null) || dConDetail.Tables["Table"].Rows.Count == 0)
                {
                    // Without a zone, stock at any other location is taken next.
                    cmds.Clear();
                    cmds.Add("Select UID, Unallocated from InvenDetail where Unallocated > 0 and ItemUID = @p1");
                    cmds.Add("order by unallocated desc");
                    dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), ItemUID);
                    if ((dConDetail == null) || dConDetail.Tables["Table"].Rows.Count == 0)
                    {
                        cmds.Clear();
                        cmds.Add("Select a.UID, a.Unallocated from InvenDetail a, Inventory b where a.ItemUID = @p1");
                        cmds.Add("and a.ItemUID = b.UID and a.LocationUID = b.DefaultLocationUID");
                        dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), ItemUID);
                    }
                }
                return dConDetail;
            }

            // With a zone: the default location first, then any location in the zone, then the
            // item's default-location row. parms[1] is replaced so @p2 becomes the zone.
            cmds.Clear();
            cmds.Add("Select UID, Unallocated from InvenDetail where Unallocated > 0 and ItemUID = @p1");
            cmds.Add("and LocationUID = @p2 order by unallocated desc");
            dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), parms);
            if ((dConDetail == null) || dConDetail.Tables["Table"].Rows.Count == 0)
            {
                // With a zone, stock at the zone's other locations is taken next.
                cmds.Clear();
                parms[1] = ZoneUID;
                cmds.Add("Select UID, Unallocated from InvenDetail where Unallocated > 0 and ItemUID = @p1");
                cmds.Add("and LocationUID in (Select UID from Location where ZoneUID = @p2) Order by unallocated desc");
                dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), parms);
                if ((dConDetail == null) || dConDetail.Tables["Table"].Rows.Count == 0)
                {
                    cmds.Clear();
                    cmds.Add("Select a.UID, a.Unallocated from InvenDetail a, Inventory b where a.ItemUID = @p1");
                    cmds.Add("and a.ItemUID = b.UID and a.LocationUID = b.DefaultLocationUID");
                    dConDetail = dbRoutines.getDataSet(globals.ListToString(cmds), ItemUID);
                }
            }
            return dConDetail;
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Spreads aQuantity over InvenDetail rows from FindUnallocated as allocated CustEquip links,
    /// largest stock first, and puts any remainder on one just-in-time link. dCustEQ is the
    /// template and is not inserted; its InvoicedQty is used up as invoiced quantity is handed to
    /// each new row.
    /// </summary>
    private static void AllocateItem(DataRow dCustEQ, decimal aQuantity, out string cUID)
    {
        decimal qReduced = 0;
        DataRow dStock = null;
        DataRow dNew = null;
        DataSet dsStock = null;
        DataRow dTest = null;
        List<object> parms = new List<object>();
        qReduced = aQuantity;
        cUID = "";
        string procName = "MatLink.AllocateItem " + globals.QuotedStr(dCustEQ["UID"].ToString()) + ", , " + aQuantity.ToString();
        try
        {

            dsStock = FindUnallocated(dCustEQ["ItemUID"].ToString(), dCustEQ["LocationUID"].ToString(), dCustEQ["ZoneUID"].ToString());

            if (dsStock != null)
            {
                // Example: 10 wanted with rows of 6 and 8 unallocated gives a link of 6, then a
                // link of 4 from the second row, and the loop stops once qReduced reaches 0.
                foreach (DataRow dm in dsStock.Tables["Table"].Rows)
                {
                    dStock = dbRoutines.getDataByUID("InvenDetail", globals.GetString(dm["UID"].ToString()));
                    if (dStock == null) break;
                    // A row that covers the rest gets one link for exactly qReduced, with
                    // MatDetailUID cleared and InvenDUID pointing at the stock row.
                    if (globals.GetDecimal(dStock["Unallocated"].ToString()) >= qReduced)
                    {
                        dNew = dbRoutines.NewRec("CustEquip", "cl");
                        dbRoutines.CopyRec(dCustEQ, dNew);
                        dNew["Quantity"] = qReduced;
                        dNew["locationUID"] = dStock["locationUID"].ToString();
                        dNew["MatDetailUID"] = "";
                        dNew["InvenDUID"] = dStock["UID"].ToString();
                        dNew["JitCount"] = 0;
                        dNew["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocate;
                        dNew["LinkStatusDate"] = DateTime.Now;
                        // InvoicedQty is capped at the new link's quantity and the capped-off part
                        // stays on dCustEQ for later rows. Example: 7 invoiced over links of 6 and
                        // 4 gives 6 on the first and 1 on the second.
                        if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                        {
                            dNew["InvoicedQty"] = dNew["Quantity"];
                            dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                        }
                        UpdateCustEQCodes(dNew, true);
                        dbRoutines.InsertRecord(dNew, "CustEquip");
                        qReduced = 0;
                    }
                    else
                    {
                        // A row that covers only part gives all of its Unallocated to one link;
                        // when the invoiced quantity fits in that link, dCustEQ's remaining
                        // invoiced quantity is set to 0.
                        qReduced = qReduced - globals.GetDecimal(dStock["Unallocated"].ToString());
                        dNew = dbRoutines.NewRec("CustEquip", "cl");
                        dbRoutines.CopyRec(dCustEQ, dNew);
                        dNew["Quantity"] = dStock["Unallocated"];
                        dNew["locationUID"] = dStock["locationUID"].ToString();
                        dNew["InvenDUID"] = dStock["UID"].ToString();
                        dNew["JitCount"] = 0;
                        dNew["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocate;
                        dNew["LinkStatusDate"] = DateTime.Now;
                        if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                        {
                            dNew["InvoicedQty"] = dNew["Quantity"];
                            dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                        }
                        else
                            dCustEQ["InvoicedQty"] = 0;
                        UpdateCustEQCodes(dNew, true);
                        dbRoutines.InsertRecord(dNew, "CustEquip");
                    }
                    if (qReduced == 0)
                        break;
                }
            }

            // Whatever no stock row covered becomes a just-in-time link with JitCount equal to
            // that quantity and no serial number; it uses the last stock row's InvenDetail and
            // location, or else the InvenDetail at the template's item and location, or none.
            if (qReduced > 0)
            {
                dNew = dbRoutines.NewRec("CustEquip", "cl");
                dbRoutines.CopyRec(dCustEQ, dNew);
                dNew["Quantity"] = qReduced;
                dNew["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                dNew["MatDetailUID"] = "";
                if (dStock != null)
                {
                    dNew["InvenDUID"] = dStock["UID"].ToString();
                    dNew["LocationUID"] = dStock["LocationUID"].ToString();
                }
                else
                {
                    parms.Add(dCustEQ["ItemUID"]);
                    parms.Add(dCustEQ["LocationUID"]);
                    dTest = dbRoutines.getDataRow("Select UID from InvenDetail where itemUID = @p1 and LocationUID = @p2", parms);
                    if (dTest != null)
                        dNew["InvenDUID"] = dTest["UID"];
                    else
                    {
                        dNew["InvenDUID"] = "";
                    }
                }
                dNew["SerialNumber"] = "";
                dNew["JitCount"] = qReduced;
                if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                {
                    dNew["InvoicedQty"] = dNew["Quantity"];
                    dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                }
                UpdateCustEQCodes(dNew, true);
                dbRoutines.InsertRecord(dNew, "CustEquip");
            }
            // cUID is the last link inserted, which is the just-in-time link when there was a
            // shortfall.
            if (dNew != null)
                cUID = dNew["UID"].ToString();
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }
    /// <summary>
    /// Like AllocateItem, but takes Available quantity from MatDetail rows and creates links at
    /// aStatus, with the same just-in-time remainder and the same InvoicedQty sharing.
    /// </summary>
    private static void HoldItem(DataRow dCustEQ, decimal aQuantity,
                                 int aStatus, string MatDUID, out string cUID, string LocationUID)
    {
        decimal qReduced = 0;
        string stockQry;
        DataRow dStock = null;
        DataRow dNew = null;
        DataSet dsStock = null;
        DataRow dTest = null;
        List<object> parms = new List<object>();
        string procName = "MatLink.HoldItem " + globals.QuotedStr(dCustEQ["UID"].ToString()) + ", , " + aQuantity.ToString() +
                                            ", " + aStatus.ToString() + ", " + globals.QuotedStr(MatDUID) +
                                            ", " + globals.QuotedStr(LocationUID);
        try
        {
            // The order line's CostOverride and Cost decide link cost: with the override set, a
            // fully covered link uses the order cost, otherwise the MatDetail row's ItemCost;
            // partly covered links keep the template's cost.
            DataRow dOrderMat = dbRoutines.getDataRow("Select CostOverride, Cost from ordermat where UID = @p1", dCustEQ["MatUID"]);
            bool CostOverRide = false;
            decimal useCost = 0;
            if (dOrderMat != null)
            {
                CostOverRide = globals.GetBoolean(dOrderMat["CostOverride"].ToString());
                useCost = globals.GetDecimal(dOrderMat["Cost"].ToString());
            }
            // With a location given, its InvenDetail row for the item narrows the search; when
            // none exists the location itself becomes the filter.
            if (LocationUID != "")
            {
                parms.Clear();
                parms.Add(dCustEQ["ItemUID"]);
                parms.Add(LocationUID);
                dTest = dbRoutines.getDataRow("Select UID from InvenDetail where itemuid = @p1 and locationUID = @p2", parms);
            }
            parms.Clear();
            qReduced = aQuantity;
            cUID = "";
            parms.Add(dCustEQ["ItemUID"]);
            // The query shape depends on which filters are present, numbered by parms.Count.
            // Example: MatDUID given and an InvenDetail found gives '... ItemUID = @p1 and uid =
            // @p2 and Invenduid = @p3 order by Available desc'; with neither, only @p1 is used.
            stockQry = "Select UID, Available from MatDetail where (Available > 0) and ItemUID = @p1";
            if (MatDUID != "")
            {
                parms.Add(MatDUID);
                stockQry += " and uid = @p2";
            }
            if (dTest != null)
            {
                parms.Add(dTest["UID"]);
                stockQry += " and Invenduid = @p" + parms.Count.ToString();
            }
            else if (LocationUID != "")
            {
                parms.Add(LocationUID);
                stockQry += " and Locationuid = @p" + parms.Count.ToString();
            }
            stockQry += " order by Available desc";
            dsStock = dbRoutines.getDataSet(stockQry, parms);

            foreach (DataRow dm in dsStock.Tables["Table"].Rows)
            {
                dStock = dbRoutines.getDataByUID("MatDetail", globals.GetString(dm["UID"].ToString()));
                if (dStock == null) break;
                if (globals.GetDecimal(dStock["Available"].ToString()) >= qReduced)
                {
                    dNew = dbRoutines.NewRec("CustEquip", "cl");
                    dbRoutines.CopyRec(dCustEQ, dNew);
                    dStock["Available"] = globals.GetDecimal(dStock["Available"].ToString()) - qReduced;
                    dNew["Quantity"] = qReduced;
                    dNew["SerialNumber"] = dStock["SerialNumber"].ToString();
                    dNew["locationUID"] = dStock["locationUID"].ToString();
                    dNew["MatDetailUID"] = dStock["UID"].ToString();
                    dNew["InvenDUID"] = dStock["InvenDUID"].ToString();
                    dNew["JitCount"] = 0;
                    dNew["LinkStatusCode"] = aStatus;
                    dNew["LinkStatusDate"] = DateTime.Now;
                    if (CostOverRide)
                        dNew["ItemCost"] = useCost;
                    else
                        dNew["ItemCost"] = dStock["ItemCost"];
                    // A requested location replaces the stock row's location on the link, so the
                    // link shows the location that was asked for.
                    if ((LocationUID != "") && (LocationUID != dNew["LocationUID"].ToString()))
                        dNew["LocationUID"] = LocationUID;
                    if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                    {
                        dNew["InvoicedQty"] = dNew["Quantity"];
                        dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                    }
                    UpdateCustEQCodes(dNew, true);
                    dbRoutines.InsertRecord(dNew, "CustEquip");
                    qReduced = 0;
                }
                else
                {
                    qReduced = qReduced - globals.GetDecimal(dStock["Available"].ToString());
                    dNew = dbRoutines.NewRec("CustEquip", "cl");
                    dbRoutines.CopyRec(dCustEQ, dNew);
                    dNew["Quantity"] = dStock["Available"];
                    dStock["Available"] = globals.GetDecimal(dStock["Available"].ToString()) - qReduced;
                    dNew["SerialNumber"] = dStock["SerialNumber"].ToString();
                    dNew["locationUID"] = dStock["locationUID"].ToString();
                    dNew["MatDetailUID"] = dStock["UID"].ToString();
                    dNew["InvenDUID"] = dStock["InvenDUID"].ToString();
                    dNew["JitCount"] = 0;
                    dNew["LinkStatusCode"] = aStatus;
                    dNew["LinkStatusDate"] = DateTime.Now;
                    if ((LocationUID != "") && (LocationUID != dNew["LocationUID"].ToString()))
                        dNew["LocationUID"] = LocationUID;
                    if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                    {
                        dNew["InvoicedQty"] = dNew["Quantity"];
                        dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                    }
                    else
                        dCustEQ["InvoicedQty"] = 0;
                    UpdateCustEQCodes(dNew, true);
                    dbRoutines.InsertRecord(dNew, "CustEquip");
                }
                if (qReduced == 0)
                    break;
            }

            // The shortfall becomes a just-in-time link; unlike AllocateItem, there is no
            // InvenDetail lookup when no stock row was read, so InvenDUID is empty in that case.
            if (qReduced > 0)
            {
                dNew = dbRoutines.NewRec("CustEquip", "cl");
                dbRoutines.CopyRec(dCustEQ, dNew);
                dNew["Quantity"] = qReduced;
                dNew["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                dNew["MatDetailUID"] = "";
                if (dStock != null)
                {
                    dNew["InvenDUID"] = dStock["InvenDUID"].ToString();
                    dNew["LocationUID"] = dStock["LocationUID"].ToString();
                }
                else
                {
                    dNew["InvenDUID"] = "";
                }
                dNew["SerialNumber"] = "";
                dNew["JitCount"] = qReduced;
                if (globals.GetDecimal(dNew["InvoicedQty"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString()))
                {
                    dNew["InvoicedQty"] = dNew["Quantity"];
                    dCustEQ["InvoicedQty"] = globals.GetDecimal(dCustEQ["InvoicedQty"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                }
                UpdateCustEQCodes(dNew, true);
                dbRoutines.InsertRecord(dNew, "CustEquip");
            }
            if (dNew != null)
                cUID = dNew["UID"].ToString();
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }


    #endregion
    #region "Pack Routines"
    /// <summary>
    /// Adds one mat view row per package component that updates inventory and is a stocked item,
    /// for a package quantity pQty. Rows are flagged IsNew so ApplyMatChanges later turns them into
    /// links through AddOrderMatLink.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddMatViewPackItems(string ItemUID, decimal pQty, string dUID, string mvTableName, string ZoneUID,
                                           string PriceBookUID, string PriceLevel, bool PackCharge)
    {
        DataRow dPack = null;
        DataSet dsPItem;
        DataRow dItem = null;
        DataRow dRow;
        decimal reqQty;
        bool dMaxDownFlag;
        decimal retail = 0;
        decimal PBCost=0;
        decimal mMarkUp=0;
        bool wasEntered = false;
        decimal mMarkDown=0;
        decimal PBPercent=0;
        bool dPartial = false;
        bool retValue;
        decimal dAutoDown = 0;
        decimal dMaxDownP = 0;
        decimal dMaxDownD = 0;
        decimal hCost = 0;
        string procName = "MatLink.AddMatViewPackItem " + globals.QuotedStr(ItemUID) + ", , " + pQty.ToString() +
                                                          ", " + globals.QuotedStr(dUID) + ", " + globals.QuotedStr(mvTableName) +
                                                          ", " + globals.QuotedStr(ZoneUID) + ", " + globals.QuotedStr(PriceBookUID) +
                                                          ", " + globals.QuotedStr(PriceLevel) + ", " + globals.QuotedStr(PackCharge.ToString());
        try
        {
            dPack = dbRoutines.getDataByUID("Package", ItemUID);
            if (dPack != null)
            {
                dsPItem = dbRoutines.getDataSet("Select * from PackItem where PackUID = @p1", dPack["UID"]);
                if (dsPItem != null)
                {
                    foreach (DataRow dm in dsPItem.Tables["Table"].Rows)
                    {
                        dItem = dbRoutines.getDataByUID("Inventory", globals.GetString(dm["ITEMUID"].ToString()));
                        // The required quantity scales the component quantity by the package
                        // quantity; for example, 3 packages of a component with quantity 2 need 6.
                        reqQty = pQty * globals.GetDecimal(dm["Quantity"].ToString());
                        if (dItem != null)
                        {
                            if (globals.GetBoolean(dm["UPDATEINVENTORY"].ToString()) &&
                                !globals.GetBoolean(dItem["NonInventory"].ToString()))
                            {
                                dRow = dbRoutines.NewRec(mvTableName, "MV");
                                dRow["ITEMNAME"] = globals.GetString(dm["ITEMNAME"].ToString());
                                dRow["ITEMNUM"] = globals.GetString(dm["ITEMNUM"].ToString());
                                dRow["ITEMDESC"] = globals.GetString(dm["DESCRIPTION"].ToString());
                                dRow["DATEADDED"] = DateTime.Now.Date;
                                dRow["ITEMUID"] = globals.GetString(dm["ITEMUID"].ToString());
                                dRow["MATUID"] = dUID;
                                dRow["QUANTITY"] = reqQty;
                                dRow["PACKUID"] = ItemUID;
                                // Cost comes from the inventory item; retail is 0 when PackCharge
                                // is true, otherwise the price CalcRetailPrice gives for the price
                                // book and level. Only retail is used from that call's outputs.
                                dRow["ITEMCOST"] = globals.GetDecimal(dItem["COST"].ToString());
                                if (PackCharge)
                                    dRow["ITEMRETAIL"] = 0;
                                else
                                {
                                    dbglobals.CalcRetailPrice(PriceBookUID, globals.GetString(dRow["ItemUID"].ToString()), PriceLevel,
                                                              out retail, out retValue, globals.GetDecimal(dRow["ItemCost"].ToString()), false,
                                                              out wasEntered,
                                                              out mMarkDown, out mMarkUp, out dPartial, out dAutoDown, out dMaxDownP, out dMaxDownFlag,
                                                              out dMaxDownD, out hCost, out PBCost, out PBPercent);
                                    dRow["ITEMRETAIL"] = retail;
                                }
                                // Components without ManualPull are queued as just-in-time for the
                                // full required quantity; ManualPull components are marked as
                                // allocated.
                                if (!globals.GetBoolean(dm["ManualPull"].ToString()))
                                {
                                    dRow["JITCOUNT"] = reqQty;
                                    dRow["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatHasJit;
                                }
                                else
                                    dRow["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatAllocate;
                                dRow["IsNew"] = true;
                                dRow["isModified"] = false;
                                dRow["isDeleted"] = false;
                                dbRoutines.InsertRecord(dRow, mvTableName);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }
    #endregion 
    #region "Utilities"
    /// <summary>
    /// Deletes the CustEquip rows of an order material one statement per UID; each delete is an
    /// event CustEquipUpdate is declared for, giving that trigger one row per firing.
    /// </summary>
    public static void DeleteMatLinks(string MatUID)
    {
        DataSet dLinks = null;
        string procName = "MatLink.DeleteMatLinks " + globals.QuotedStr(MatUID);
        try
        {
            dLinks = dbRoutines.getDataSet("Select * from CustEquip where MatUID = @p1", MatUID);
            if (dLinks != null)
            {
                foreach (DataRow dLink in dLinks.Tables["Table"].Rows)
                    dbRoutines.execQuery("Delete from CustEQuip where UID = @p1", dLink["UID"]);
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Builds a temp table of a customer's equipment rows with a sequential ID and a ParentID
    /// holding the parent's ID, so parent links can be followed by ID instead of UID.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void BuildCustEQ(string tTableName, string CustUID)
    {
        List<string> cmds = new List<string>();
        string procName = "MatLink.BuildCustEQ " + globals.QuotedStr(tTableName) +
                                                  ", " + globals.QuotedStr(CustUID);

        try
        {
            dbRoutines.DropTempTable(tTableName);
            tTableName = QuoteTableName(tTableName);
            cmds.Add("Select UID, ItemUID, ItemName, ItemNum, ItemDesc, ParentUID");
            cmds.Add(", SerialNumber, LocationUID, EQStatCode, AuditStatcode, RefNo");
            // ID numbers rows in UID order; ParentID starts at 0 and the self-join below fills it.
            // Example: if B's ParentUID is A's UID and A has ID 4, B gets ParentID 4; rows whose
            // parent is not in the table keep 0.
            cmds.Add(", cast(0 as bit) as IsNew, cast(0 as bit) as isModified, Row_Number() over (Order by UID) as ID, 0 as ParentID");
            cmds.Add("Into " + tTableName);
            cmds.Add("from CustEQuip");
            cmds.Add("Where IsEquipment = 'true' and CustUID = @p1");
            cmds.Add("Order by RefNo, ItemName;");
            dbRoutines.execQuery(globals.ListToString(cmds), CustUID);
            cmds.Clear();
            dbRoutines.ExecQuery("update a set a.parentID = b.ID from " + tTableName + " a, " + tTableName + " b where a.ParentUID = b.UID");
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }


    /// <summary>
    /// Creates the empty mat view table that FillMatView fills and the Sum and Process procedures
    /// read; its column names must match the insert list in FillMatViewTable. The table is dropped
    /// first, so calling again starts over.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void BuildMatView(string tTableName)
    {
        List<string> cmds = new List<string>();
        string procName = "MatLink.BuildMatView " + globals.QuotedStr(tTableName);

        try
        {
            dbRoutines.DropTempTable(tTableName);
            cmds.Add("Create table " + QuoteTableName(tTableName) + "(");
            // RecID is an identity column, so it is left out of the insert list and numbered by
            // the server.
            cmds.Add("RecID bigInt identity,");
            cmds.Add("UID varchar(20),");
            cmds.Add("DateAdded DateTime,");
            cmds.Add("MatUID varchar(20),");
            cmds.Add("MatDetailUID varchar(20),");
            cmds.Add("VendorUID varchar(20),");
            cmds.Add("ItemUID varchar(20),");
            cmds.Add("LocationUID varchar(20),");
            cmds.Add("LinkStatusCode integer,");
            cmds.Add("LinkStatus varchar(20),");
            cmds.Add("POStatus varchar(20),");
            cmds.Add("Quantity numeric(15,4),");
            cmds.Add("POCount numeric(15,4),");
            cmds.Add("SerialNumber varchar(45),");
            cmds.Add("ItemCost money,");
            cmds.Add("ItemRetail Money,");
            cmds.Add("OrderUID varchar(20),");
            cmds.Add("PackUID varchar(20),");
            cmds.Add("IsNew bit,");
            cmds.Add("IsModified bit,");
            cmds.Add("ItemName varchar(40),");
            cmds.Add("POStatusDate dateTime,");
            cmds.Add("OldUID varchar(20),");
            cmds.Add("JitCount numeric(15,4),");
            cmds.Add("OldLocation varchar(20),");
            cmds.Add("OldSerial varchar(45),");
            cmds.Add("OldStatusCode integer,");
            cmds.Add("IsDeleted bit,");
            cmds.Add("OldQty numeric(15,4),");
            cmds.Add("OldMatDetailUID varchar(20),");
            cmds.Add("ItemNum varchar(30),");
            cmds.Add("ItemDesc varchar(255),");
            cmds.Add("InvoicedQty numeric(15, 4),");
            cmds.Add("IsSerialized bit,");
            cmds.Add("OrderNumber bigint,");
            cmds.Add("ZoneUID varchar(20),");
            cmds.Add("InvenDUID varchar(20)");
            cmds.Add(");");
            dbRoutines.ExecQuery(globals.ListToString(cmds));
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Empties the view table, copies the CustEquip rows selected by the where text, and records
    /// each row's current UID, location, serial, status, quantity and MatDetail in the Old* columns
    /// so later edits can be compared with them. IsNew, IsModified and IsDeleted start as 'false'.
    /// The where text is appended as it is, so its placeholders must match parms.
    /// </summary>
    private static void FillMatViewTable(string tTableName, string where, List<object> parms)
    {
        List<string> cmds = new List<string>();
        string procName = "MatLink.FillMatViewTable " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(where);

        try
        {
            tTableName = QuoteTableName(tTableName);
            dbRoutines.ExecQuery("Delete from " + tTableName + ";");
            cmds.Add("Insert into " + tTableName);
            cmds.Add("(UID,DateAdded,MatUID,MatDetailUID,");
            cmds.Add("VendorUID,ItemUID,LocationUID,LinkStatusCode,");
            cmds.Add("LinkStatus,POStatus,Quantity,POCount,SerialNumber,");
            cmds.Add("ItemCost,ItemRetail,OrderUID,PackUID,IsNew,");
            cmds.Add("IsModified,ItemName,POStatusDate,OldUID,JitCount,");
            cmds.Add("OldLocation,OldSerial,OldStatusCode,IsDeleted,OldQty,");
            cmds.Add("OldMatDetailUID,ItemNum,ItemDesc,InvoicedQty, OrderNumber,ZoneUID, InvenDUID)");
            cmds.Add("select UID,DateAdded,MatUID,MatDetailUID,");
            cmds.Add("VendorUID,ItemUID,LocationUID,LinkStatusCode,");
            cmds.Add("LinkStatus,POStatus,Quantity,POCount,SerialNumber,");
            cmds.Add("ItemCost,ItemRetail,OrderUID,PackUID,'false',");
            cmds.Add("'false',ItemName,POStatusDate,UID,JitCount,");
            cmds.Add("LocationUID,SerialNumber,LinkStatusCode,'false',Quantity,");
            cmds.Add("MatDetailUID,ItemNum,ItemDesc,InvoicedQty, OrderNumber, ZoneUID, InvenDUID");
            cmds.Add("from CustEQuip");
            cmds.Add(where);
            dbRoutines.execQuery(globals.ListToString(cmds), parms);
            cmds.Clear();
            // IsSerialized is set only for stocked items; VendorUID falls back to the item's
            // vendor when the link has none.
            cmds.Add("update a set a.IsSerialized = b.Serialized from " + tTableName + " a, Inventory b where a.ItemUID = b.UID and b.NonInventory = 'false';");
            cmds.Add("update a set a.VendorUID = b.VendorUID from " + tTableName + " a, Inventory b where a.ItemUID = b.UID");
            cmds.Add(" and (a.VendorUID is null or a.VendorUID = '');");
            dbRoutines.ExecQuery(globals.ListToString(cmds));
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// byWhat selects the filter: 1 by MatUID, 2 by OrderUID, 3 by ItemUID, 4 by the orders linked
    /// to invoice aUID, 5 for all rows, 6 for items in poitem rows with pouid aUID, 7 by
    /// MatDetailUID. Values 3 to 6 keep only allocated, on-hold or just-in-time links and 7 only
    /// on-hold ones; any other value leaves the where text empty, selecting every CustEquip row.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void FillMatView(string tTableName, string aUID, int byWhat)
    {
        List<object> parms = new List<object>();
        List<string> cmds = new List<string>();
        string procName = "MatLink.FillMatView " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(aUID) + ", " + byWhat.ToString();

        try
        {
            if (byWhat == 1)
            {
                parms.Add(aUID);
                cmds.Add("where MatUID = @p1");
            }
            else if (byWhat == 2)
            {
                parms.Add(aUID);
                cmds.Add("where OrderUID = @p1");
            }
            else if (byWhat == 3)
            {
                parms.Add(aUID);
                parms.Add((int)globals.tMatLinkStatus.tMatAllocate);
                parms.Add((int)globals.tMatLinkStatus.tMatOnHold);
                parms.Add((int)globals.tMatLinkStatus.tMatHasJit);
                cmds.Add("where ItemUID = @p1");
                cmds.Add("and (LinkStatusCode = @p2");
                cmds.Add(" or LinkStatusCode = @p3");
                cmds.Add(" or LinkStatusCode = @p4)");
            }
            else if (byWhat == 4)
            {
                parms.Add(aUID);
                parms.Add((int)globals.tMatLinkStatus.tMatAllocate);
                parms.Add((int)globals.tMatLinkStatus.tMatOnHold);
                parms.Add((int)globals.tMatLinkStatus.tMatHasJit);
                cmds.Add("Where orderuid in (select OrderUID from orderInvLink where InvoiceUID = @p1)");
                cmds.Add("and (LinkStatusCode = @p2");
                cmds.Add(" or LinkStatusCode = @p3");
                cmds.Add(" or LinkStatusCode = @p4)");
            }
            else if (byWhat == 5)
            {
                parms.Add((int)globals.tMatLinkStatus.tMatAllocate);
                parms.Add((int)globals.tMatLinkStatus.tMatOnHold);
                parms.Add((int)globals.tMatLinkStatus.tMatHasJit);
                cmds.Add("where (LinkStatusCode = @p1");
                cmds.Add(" or LinkStatusCode = @p2");
                cmds.Add(" or LinkStatusCode = @p3)");
            }
            else if (byWhat == 6)
            {
                // Placeholders follow parms order: the three statuses are @p1 to @p3 and aUID is
                // @p4.
                parms.Add((int)globals.tMatLinkStatus.tMatAllocate);
                parms.Add((int)globals.tMatLinkStatus.tMatOnHold);
                parms.Add((int)globals.tMatLinkStatus.tMatHasJit);
                parms.Add(aUID);
                cmds.Add("where (LinkStatusCode = @p1");
                cmds.Add(" or LinkStatusCode = @p2");
                cmds.Add(" or LinkStatusCode = @p3)");
                cmds.Add(" and ItemUID in (select itemuid from poitem where pouid = @p4)");
            }
            else if (byWhat == 7)
            {
                parms.Add((int)globals.tMatLinkStatus.tMatOnHold);
                parms.Add(aUID);
                cmds.Add("where LinkStatusCode = @p1");
                cmds.Add(" and MatDetailUID = @p2");
            }
            FillMatViewTable(tTableName, globals.ListToString(cmds), parms);
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Brings links in line with one order line: for a package it adds the pack items when none
    /// exist yet and touches the line, then for non-estimates it applies the new and then the
    /// modified rows of the mat view table.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ProcessMatView(string oTable, string pTable, string sTable,
                                     string tTable, string dTable, string dUID,
                                     string tMatView, string ZoneUID)
    {
        DataSet dQuery = null;
        DataRow dOrigMat = null;
        bool result = false;
        bool doIt = true;
        DataRow dRet = null;
        bool isInvoice = false;
        bool isEstimate = false;
        string procName = "MatLink.ProcessMatView " + globals.QuotedStr(oTable) + ", " + globals.QuotedStr(pTable) +
                                                      ", " + globals.QuotedStr(sTable) + ", " + globals.QuotedStr(tTable) +
                                                      ", " + globals.QuotedStr(dTable) + ", " + globals.QuotedStr(dUID) +
                                                      ", " + globals.QuotedStr(tMatView) + ", " + globals.QuotedStr(ZoneUID);
        try
        {
            dOrigMat = dbRoutines.getDataByUID(oTable, dUID);
            if (dOrigMat == null) return;
            // A propmat source is an estimate, which gets package rows but no link changes;
            // otherwise isInvoice comes from FindRec on Invoice with the line's OrderUID.
            if (oTable.ToLower() == "propmat")
                isEstimate = true;
            else
                isInvoice = dbRoutines.FindRec("Invoice", dOrigMat["OrderUID"].ToString());
            if (globals.GetBoolean(dOrigMat["IsPackage"].ToString()))
            {
                // For a package that is not a breakout, pack items are added only when none are
                // found in pTable by PackDetail, in CustEquip by MatUID, or as new rows in the mat
                // view, so a second call does not add them twice.
                if (!globals.GetBoolean(dOrigMat["IsBreakout"].ToString()))
                {
                    dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(pTable) + " Where PackDetail = @p1", dUID);
                    if (dRet == null)
                        dRet = dbRoutines.getDataRow("Select * from CustEquip where MatUID = @p1", dUID);
                    if (dRet == null)
                    {
                        dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(tMatView) + " where MatUID = @p1 and isNew = 'true'"
                            , dUID);
                    }
                    if (dRet == null)
                        Package.AddMatPackItems(oTable, pTable, sTable, tTable, dTable, globals.GetDecimal(dOrigMat["Quantity"].ToString()),
                                                     true, isEstimate, isInvoice, dUID, out result, !isEstimate, tMatView, ZoneUID,0);
                }
                else             
                {
                    // For a breakout package the same guard checks the mat view, oTable by
                    // PackDetail, sTable and tTable in turn, stopping at the first hit.
                    dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(tMatView) + " where MatUID = @p1", dUID);
                    if (dRet != null)
                        doIt = false;
                    if (doIt)
                        dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(oTable) + " Where PackDetail = @p1", dUID);
                    if (dRet != null)
                        doIt = false;
                    if (doIt)
                    {
                        dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(sTable) + " Where MatUID = @p1", dUID);
                        if (dRet != null)
                            doIt = false;
                    }
                    if (doIt)
                    {
                        dRet = dbRoutines.getDataRow("Select * from " + QuoteTableName(tTable) + " Where MatUID = @p1", dUID);
                        if (dRet != null)
                            doIt = false;
                    }
                    if (doIt)
                        Package.AddMatPackItems(oTable, pTable, sTable, tTable, dTable, globals.GetDecimal(dOrigMat["Quantity"].ToString()),
                                                     true, isEstimate, isInvoice, dUID, out result, !isEstimate, tMatView, ZoneUID,0);
                }
                // Touches the line by rewriting UID with its own value, so it counts as updated
                // after the pack items are added.
                dbRoutines.execQuery("update " + QuoteTableName(oTable) + " set UID = UID where UID = @p1", dUID);
            }
            // The line is read again because the steps above may have changed or removed it; a
            // missing line ends the call.
            dOrigMat = dbRoutines.getDataByUID(oTable, dUID);
            if (dOrigMat == null) return;
            if (!isEstimate)
            {
                string matView = QuoteTableName(tMatView);
                dQuery = dbRoutines.GetDataSet("Select * from " + matView);
                if (dQuery != null && dQuery.Tables["Table"] != null && dQuery.Tables["Table"].Rows.Count > 0)
                {
                    // New rows are applied before modified ones here; rows flagged as neither are
                    // left alone.
                    dQuery = dbRoutines.GetDataSet("Select * from " + matView + " where isNew = 'true'");
                    if (dQuery != null)
                        ApplyMatChanges(isInvoice, dQuery);
                    dQuery = dbRoutines.GetDataSet("Select * from " + matView + " where isModified = 'true' and isNew = 'false'");
                    if (dQuery != null)
                        ApplyMatChanges(isInvoice, dQuery);
                }
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Applies every changed row of a mat view table grouped by order material: modified existing
    /// rows first, then new ones, each with that order's invoice state, then touches every order
    /// material named in the view.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ProcessOrderMatView( string tMatView)
    {
        DataSet dQuery = null;
        DataSet dM = null;
        bool isInvoice = false;
        string procName = "MatLink.ProcessOrderMatView " + globals.QuotedStr(tMatView);
        try
        {
            tMatView = QuoteTableName(tMatView);
            dQuery = dbRoutines.GetDataSet("Select distinct MatUID, OrderUID from " + tMatView +
                                              " where isNew = 'true' or isModified = 'true' or isDeleted = 'true' Order by MatUID");
            if (dQuery != null && dQuery.Tables["Table"] != null && dQuery.Tables["Table"].Rows.Count > 0)
            {
                foreach (DataRow dRow in dQuery.Tables["Table"].Rows)
                {
                    // Modified rows come first here, so edits to existing links are applied before
                    // new links for the same material are created.
                    dM = dbRoutines.getDataSet("Select * from " + tMatView + " where MatUID = @p1 and isModified = 'true' and isNew = 'false'", dRow["MatUID"]);
                    isInvoice = dbRoutines.FindRec("Invoice", dRow["OrderUID"].ToString());
                    if (dM != null)
                        ApplyMatChanges(isInvoice, dM);
                    dM = dbRoutines.getDataSet("Select * from " + tMatView + " where MatUID = @p1 and isNew = 'true'", dRow["MatUID"]);
                    if (dM != null)
                        ApplyMatChanges(isInvoice, dM);
                }
            }
            // Every order material named in the view is touched after its links are applied, so
            // its row counts as updated.
            dbRoutines.ExecQuery("update ordermat set uid = uid where uid in (select distinct matuid from " + tMatView + ")");
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Copies a mat view row into a new one with a new UID, OldUID pointing at the copied row, and
    /// the given detail, status, quantity, serial and location, flagged IsNew so ApplyMatChanges
    /// creates a link for it. result is the new UID.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void dupMatView(string aUID, string tName, string newLocation, string NewMatD, string newSerial, 
                                 decimal newQuantity, int NewStatus, out string result)
    {
        DataRow dOrderMat = null;
        DataRow dMatDetail = null;
        string procName = "MatLink.dupMatView " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(tName) +
                                                  ", " + globals.QuotedStr(newLocation) + ", " + globals.QuotedStr(NewMatD) +
                                                  ", " + globals.QuotedStr(newSerial) + ", " + newQuantity.ToString() +
                                                  ", " + NewStatus.ToString();
        try
        {
            dOrderMat = dbRoutines.getDataByUID(tName, aUID);
            dMatDetail = dbRoutines.getDataByUID("matDetail", NewMatD);
            dOrderMat["OLDUID"] = dOrderMat["UID"].ToString();
            dOrderMat["UID"] = globals.GetUID("MV");
            dOrderMat["MATDETAILUID"] = NewMatD;
            dOrderMat["LINKSTATUSCODE"] = NewStatus;
            dOrderMat["QUANTITY"] = newQuantity;
            dOrderMat["SERIALNUMBER"] = newSerial;
            dOrderMat["LOCATIONUID"] = newLocation;
            // OldLocation and OldQty take the new values, while the other Old* columns keep those
            // of the copied row. POCount and JitCount start at 0; cost comes from the new
            // MatDetail when it exists; InvoicedQty is capped at newQuantity.
            dOrderMat["OLDLOCATION"] = newLocation;
            dOrderMat["POCOUNT"] = 0;
            dOrderMat["JITCOUNT"] = 0;
            dOrderMat["OldQty"] = newQuantity;
            if (dMatDetail != null)
                dOrderMat["ItemCost"] = dMatDetail["ItemCost"];
            if (globals.GetDecimal(dOrderMat["InvoicedQty"].ToString()) > newQuantity)
                dOrderMat["InvoicedQty"] = newQuantity;
            dOrderMat["IsNew"] = true;
            dbRoutines.InsertRecord(dOrderMat, tName);
            result = dOrderMat["UID"].ToString();
        }
        catch (Exception re)
        {
            result = "";
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Copies a CustEquip row into a new one with the given detail, quantity, serial, status,
    /// location and invoiced count, leaving the source row's quantity unchanged, and copies custom
    /// fields to it. Returns the new UID, or an empty string when the source link is not found.
    /// </summary>
    public static string dupMatLink(string MatLinkUID, string MatDUID, decimal qty, int aStatus, string Serial, string Location, decimal iCount)
    {
        DataRow dCE;
        DataRow dInventory = null;
        string InvenDUID = "";
        DataRow dMatDetail = null;
        List<object> parms = new List<object>();
        string procName = "MatLink.dupMatLink " + globals.QuotedStr(MatLinkUID) + ", " + globals.QuotedStr(MatDUID) + ", " + qty.ToString() +
                             ", " + aStatus.ToString() + ", " + globals.QuotedStr(Serial) + ", " + globals.QuotedStr(Location) + ", " + iCount.ToString();
        try
        {
            dCE = dbRoutines.getDataByUID("CustEquip", MatLinkUID);
            dMatDetail = dbRoutines.getDataByUID("matDetail", MatDUID);
            if (dCE != null)
            {
                parms.Add(dCE["ItemUID"]);
                parms.Add(Location);
                // InvenDUID is found from the item and the new location, and is empty when no
                // InvenDetail row exists there.
                dInventory = dbRoutines.getDataRow("Select UID from invenDetail where ItemUID = @p1 and locationUID = @p2", parms);
                if (dInventory != null)
                    InvenDUID = dInventory["UID"].ToString();
                dCE["UID"] = globals.GetUID("CL");
                dCE["MatDetailUID"] = MatDUID;
                dCE["Quantity"] = qty;
                dCE["SerialNumber"] = Serial;
                dCE["LinkStatusCode"] = aStatus;
                dCE["LocationUID"] = Location;
                dCE["InvenDUID"] = InvenDUID;
                dCE["InvoicedQty"] = iCount;
                if (dMatDetail != null)
                    dCE["ItemCost"] = dMatDetail["ItemCost"];
                dbRoutines.InsertRecord(dCE, "CustEquip");
                // Customs are copied from the item first and then from the source link, in that
                // order.
                dbglobals.CopyCustoms(globals.tSubModule.tsInventory, globals.tSubModule.tsCustEQ, dCE["ItemUID"].ToString(), dCE["UID"].ToString());
                dbglobals.CopyCustoms(globals.tSubModule.tsCustEQ, globals.tSubModule.tsCustEQ, MatLinkUID, dCE["UID"].ToString());
                return dCE["UID"].ToString();
            }
            return "";

        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }




    #endregion
    #region "Private Utilities"
    

    /// <summary>
    /// Bracket-quotes each dot-separated part of a name for use in SQL text: an already bracketed
    /// part is unwrapped first, then any ']' is doubled. Examples: 'dbo.#t' gives '[dbo].[#t]',
    /// '[x]' stays '[x]', and 'a]b' gives '[a]]b]'. Empty parts stay empty, so 'db..t' gives
    /// '[db]..[t]'.
    /// </summary>
    internal static string QuoteTableName(string name)
    {
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            if (part.Length == 0) continue;
            if (part.Length > 1 && part.StartsWith("[") && part.EndsWith("]"))
                part = part.Substring(1, part.Length - 2).Replace("]]", "]");
            parts[i] = "[" + part.Replace("]", "]]") + "]";
        }
        return string.Join(".", parts);
    }

    /// <summary>
    /// Sorts each mat view row into one action: not deleted and either new or without a CustEquip
    /// row means create, deleted means delete the CustEquip row if it exists, and modified means
    /// update it when dbglobals.CompDif returns false. A row with none of these flags is skipped.
    /// </summary>
    private static void ApplyMatChanges(bool IsInvoice, DataSet dData)
    {
        DataRow dRow = null;
        string procName = "MatLink.ApplyMatChanges " + globals.QuotedStr(IsInvoice.ToString());
        try
        {
            foreach (DataRow dm in dData.Tables["Table"].Rows)
            {
                dRow = dbRoutines.getDataByUID("CustEquip", dm["UID"].ToString());
                // A row that is neither new nor deleted but whose CustEquip row is gone is created
                // again rather than updated.
                if (!globals.GetBoolean(dm["ISDELETED"].ToString()) && (globals.GetBoolean(dm["ISNEW"].ToString()) || dRow == null))
                {
                    AddOrderMatLink(dm, IsInvoice);
                }
                else if (globals.GetBoolean(dm["ISDELETED"].ToString()))
                {
                    // The delete is a CustEquip delete, the event CustEquipUpdate is declared for,
                    // which reverses the link's stock through DeleteLink.
                    if (dRow != null)
                        dbRoutines.execQuery("Delete from CustEquip where UID = @p1", dm["UID"]);
                }
                else if (globals.GetBoolean(dm["ISMODIFIED"].ToString()))
                {
                    if (!dbglobals.CompDif(dm, dRow))
                        ApplyMatViewChanges(dm);
                }
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Creates links for a new mat view row through ApplyHold, choosing the line table and UID by
    /// whether the order material is a package. An on-hold row on an invoiced order is created as
    /// sold.
    /// </summary>
    private static void AddOrderMatLink(DataRow dMatView, bool IsInvoice)
    {
        globals.tMatLinkStatus aStatus;
        int matStat;
        DataRow dOM = null;
        DataSet dsPack = null;
        DataRow pRow = null;
        string nUID = "";
        string procName = "MatLink.AddOrderMatLink " + globals.QuotedStr(IsInvoice.ToString());
        bool result = false;
        try
        {
            matStat = globals.GetInt(dMatView["LinkStatusCode"].ToString());
            if (matStat == (int)globals.tMatLinkStatus.tMatOnHold)
            {
                if (IsInvoice)
                    aStatus = globals.tMatLinkStatus.tMatSold;
                else
                    aStatus = globals.tMatLinkStatus.tMatOnHold;
            }
            else
            {
                aStatus = (globals.tMatLinkStatus)matStat;
            }
            // The order material must exist; its ISPACKAGE flag decides between the OrderMat and
            // OrderPack paths.
            dOM = dbRoutines.getDataByUID("OrderMat", dMatView["MatUID"].ToString());
            if (!globals.GetBoolean(dOM["ISPACKAGE"].ToString()))
                ApplyHold(globals.GetDecimal(dMatView["QUANTITY"].ToString()), (int)aStatus, dMatView["MATDETAILUID"].ToString(),
                          false, dMatView["MatUID"].ToString(), out result, out nUID, dMatView["LocationUID"].ToString(),
                          dMatView["ZoneUID"].ToString(), globals.GetDecimal(dMatView["InvoicedQty"].ToString()));
            else
            {
                if (globals.GetBoolean(dMatView["IsNew"].ToString()))
                {
                    // A new package row with no PackUID applies the full view quantity to every
                    // OrderPack line of the material; one with a PackUID first creates an
                    // OrderPack line from the order material overlaid by the view row, with the
                    // view row's UID and PackDetail set to the material, then applies the hold to
                    // it.
                    if (globals.IsEmpty(dMatView["PackUID"].ToString()))
                    {
                        dsPack = dbRoutines.getDataSet("Select UID from orderpack where PackDetail = @p1", dMatView["MatUID"]);
                        if (dsPack != null && dsPack.Tables["Table"].Rows.Count > 0)
                        {
                            foreach (DataRow dm in dsPack.Tables["Table"].Rows)
                                ApplyHold(globals.GetDecimal(dMatView["QUANTITY"].ToString()), (int)aStatus, dMatView["MATDETAILUID"].ToString(),
                                          true, dm["UID"].ToString(), out result, out nUID, dMatView["LocationUID"].ToString(),
                                          dMatView["ZoneUID"].ToString(), globals.GetDecimal(dMatView["InvoicedQty"].ToString()));
                        }
                    }
                    else
                    {
                        pRow = dbRoutines.NewRec("OrderPack", "MV");
                        dbRoutines.CopyRec(dOM, pRow);
                        dbRoutines.CopyRec(dMatView, pRow);
                        pRow["UID"] = dMatView["UID"];
                        pRow["PackDetail"] = dMatView["MatUID"];
                        dbRoutines.InsertRecord(pRow, "OrderPack");
                        ApplyHold(globals.GetDecimal(dMatView["QUANTITY"].ToString()), (int)aStatus, dMatView["MATDETAILUID"].ToString(),
                                  true, pRow["UID"].ToString(), out result, out nUID, dMatView["LocationUID"].ToString(),
                                  dMatView["ZoneUID"].ToString(), globals.GetDecimal(dMatView["InvoicedQty"].ToString()));
                    }
                }
                else
                    ApplyHold(globals.GetDecimal(dMatView["QUANTITY"].ToString()), (int)aStatus, dMatView["MATDETAILUID"].ToString(),
                              true, dMatView["UID"].ToString(), out result, out nUID, dMatView["LocationUID"].ToString(),
                              dMatView["ZoneUID"].ToString(), globals.GetDecimal(dMatView["InvoicedQty"].ToString()));
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Copies an edited mat view row onto its CustEquip row and writes the listed columns. The
    /// stock effects of the edit are left to the CustEquip update, the event CustEquipUpdate is
    /// declared for, which passes old and new values to UpdateLink.
    /// </summary>
    private static void ApplyMatViewChanges(DataRow dMatView)
    {
        bool invChange, statChange;
        string OrderUID;
        long OrderNum;
        globals.tMatLinkStatus OldStatus, NewStatus;
        DataRow dRow = null;
        string procName = "MatLink.ApplyMatViewChanges ";
    
        try
        {
            dRow = dbRoutines.getDataByUID("CustEquip", dMatView["UID"].ToString());
            if (dRow != null)
            {
                OrderUID = dRow["OrderUID"].ToString();
                OrderNum = globals.GetLongInt(dRow["OrderNumber"].ToString());
                OldStatus = (globals.tMatLinkStatus)globals.GetInt(dRow["LinkStatusCode"].ToString());
                NewStatus = (globals.tMatLinkStatus)globals.GetInt(dMatView["LinkStatusCode"].ToString());
                invChange = (dMatView["LocationUID"].ToString() != dRow["LocationUID"].ToString());
                statChange = !(OldStatus == NewStatus);
                dbRoutines.CopyRec(dMatView, dRow);
                dbRoutines.UpdateTable(dRow, "CustEquip", "quantity;locationuid;matdetailuid;linkstatuscode;linkstatusdate;jitcount;serialnumber;InvenDUID;shelf;bin;hwversion;swversion;invoicedqty");
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
   }

    /// <summary>
    /// Maps a link status and the sign of a quantity to an inventory action. Zero gives iModifyHold
    /// for every status; statuses without a case give iDummy for nonzero quantities. Examples: on
    /// hold with 5 gives iHold, with −5 iReverseHold; sold with 2 gives iCommitHold.
    /// </summary>
    public static globals.tInvAction MatStatusToAction(globals.tMatLinkStatus lStatus, decimal aqty)
    {
        globals.tInvAction result = globals.tInvAction.iDummy;
        string procName = "MatLink.MatStatusToAction " + ((int)lStatus).ToString() + ", " + aqty.ToString();
        {
            try
            {

                if (aqty == 0)
                    result = globals.tInvAction.iModifyHold;

                switch (lStatus)
                {
                    case globals.tMatLinkStatus.tMatOnHold:
                        if (aqty > 0)
                            result = globals.tInvAction.iHold;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseHold;
                        break;
                    case globals.tMatLinkStatus.tMatDelivered:
                        if (aqty > 0)
                            result = globals.tInvAction.iDelivered;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseDeliver;
                        break;
                    case globals.tMatLinkStatus.tMatOnRMA:
                        if (aqty > 0)
                            result = globals.tInvAction.iRMAOut;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseRMAOut;
                        break;
                    case globals.tMatLinkStatus.tMatReturned:
                        if (aqty > 0)
                            result = globals.tInvAction.iItemReturn;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseReturn;
                        break;
                    case globals.tMatLinkStatus.tMatSold:
                        if (aqty > 0)
                            result = globals.tInvAction.iCommitHold;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseSale;
                        break;
                    case globals.tMatLinkStatus.tMatInvoiced:
                        if (aqty > 0)
                            result = globals.tInvAction.iCommitSale;
                        else if (aqty < 0)
                            result = globals.tInvAction.iReverseInvoice;
                        break; 
                    case globals.tMatLinkStatus.tMatHasJit:
                        if (aqty > 0)
                            result = globals.tInvAction.iItemJit;
                        else if (aqty < 0)
                            result = globals.tInvAction.iCancelJit;
                        break;
                    case globals.tMatLinkStatus.tMatAllocate:
                        if (aqty > 0)
                            result = globals.tInvAction.iAllocate;
                        else if (aqty < 0)
                            result = globals.tInvAction.iUnallocate;
                        break;
                    // Signs are reversed for this status: a negative quantity gives iPOOrder and a
                    // positive one iReversePOOrder.
                    case globals.tMatLinkStatus.tMatHasOrderedJit:
                        if (aqty < 0)
                            result = globals.tInvAction.iPOOrder;
                        else if (aqty > 0)
                            result = globals.tInvAction.iReversePOOrder;
                        break;
                    case globals.tMatLinkStatus.tMatUnlinkedEQ:
                        if (aqty > 0)
                            result = globals.tInvAction.iCustEQIn;
                        else if (aqty < 0)
                            result = globals.tInvAction.iCustEQOut;
                        break;
                }
                return result;
            }
            catch (Exception re)
            {
                dbglobals.writeELog(procName, re.Message, re);
                throw re;
            }
        }
    }
    /// <summary>
    /// Reverses one link's effect on stock when it is deleted: returns quantity to its MatDetail's
    /// Available where the status held stock, then records inventory and link transactions for the
    /// negated quantity.
    /// </summary>
    public static void DeleteLink(DataRow dLink)
    {
        decimal qReduce;
        string invUID = "";
        string detUID = "";
        DataRow dDetail = null;
        globals.tInvAction trType;
        globals.tMatLinkStatus stat;
        string orderUID;
        long orderNum;
        string procName = "MatLink.DeleteLink " + globals.QuotedStr(dLink["UID"].ToString());

        try
        {
            stat = (globals.tMatLinkStatus)globals.GetInt(dLink["LinkStatusCode"].ToString());
            orderUID = globals.GetString(dLink["OrderUID"].ToString());
            orderNum = globals.GetLongInt(dLink["OrderNumber"].ToString());
            detUID = globals.GetString(dLink["MatDetailUID"].ToString());
            // The default reversal is Quantity minus POCOUNT with action iDeleted; it stays that
            // way when the link has no MatDetailUID, since the status logic below runs only with
            // one.
            qReduce = globals.GetDecimal(dLink["Quantity"].ToString()) - globals.GetDecimal(dLink["POCOUNT"].ToString());
            trType = globals.tInvAction.iDeleted;
            if (detUID != "")
            {
                dDetail = dbRoutines.getDataByUID("MatDetail", detUID);
                // If the MatDetail is gone and stock must be returned for an on-hold, delivered,
                // sold or RMA link, a new MatDetail is created from the link's item, location,
                // vendor, serial, cost and retail so Available has a row to go back to.
                if ((dDetail == null) && qReduce>0 &&
                        ((stat == globals.tMatLinkStatus.tMatOnHold) ||
                        (stat == globals.tMatLinkStatus.tMatDelivered) ||
                        (stat == globals.tMatLinkStatus.tMatSold) ||
                        (stat == globals.tMatLinkStatus.tMatOnRMA)))
                {
                    Inventory.CreateMatDetail(dLink["ITEMUID"].ToString(), "", "", "", dLink["LOCATIONUID"].ToString(),
                                              dLink["VENDORUID"].ToString(), "", "", "", dLink["SERIALNUMBER"].ToString(), "", "", "", 0,
                                              globals.GetDecimal(dLink["ITEMCOST"].ToString()),
                                              globals.GetDecimal(dLink["ITEMRETAIL"].ToString()), "", false, "", out detUID, "", "", "");
                    dDetail = dbRoutines.getDataByUID("MatDetail", detUID);
                }
                switch (stat)
                {
                    // Held links return only the quantity not still on order: Quantity − JitCount
                    // − POCount. Example: 10 held with JitCount 3 and POCount 2 puts 5 back into
                    // Available.
                    case globals.tMatLinkStatus.tMatOnHold:
                        qReduce = globals.GetDecimal(dLink["QUANTITY"].ToString()) - globals.GetDecimal(dLink["JITCOUNT"].ToString()) - globals.GetDecimal(dLink["POCOUNT"].ToString());
                        if (qReduce > 0 && dDetail != null)
                            dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) + qReduce;
                        trType = globals.tInvAction.iReverseHold;
                        break;
                    // Ordered just-in-time links reverse their PO count and return no stock.
                    case globals.tMatLinkStatus.tMatHasOrderedJit:
                        qReduce = globals.GetDecimal(dLink["POCount"].ToString());
                        trType = globals.tInvAction.iPOReceive;
                        break;
                    // Delivered links return stock by the same Quantity − JitCount − POCount rule
                    // as held links.
                    case globals.tMatLinkStatus.tMatDelivered:
                        qReduce = globals.GetDecimal(dLink["QUANTITY"].ToString()) - (globals.GetDecimal(dLink["JITCOUNT"].ToString()) + globals.GetDecimal(dLink["POCOUNT"].ToString()));
                        if ((qReduce > 0) && (dDetail != null))
                            dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) + qReduce;
                        trType = globals.tInvAction.iReverseDeliver;
                        break;
                    // Invoiced links keep the default quantity and return nothing to Available.
                    case globals.tMatLinkStatus.tMatInvoiced:
                        trType = globals.tInvAction.iReverseSale;
                        break;
                    // Sold and RMA links return their whole quantity to Available.
                    case globals.tMatLinkStatus.tMatSold:
                        qReduce = globals.GetDecimal(dLink["QUANTITY"].ToString());
                        if ((qReduce > 0) && (dDetail != null))
                            dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) + qReduce;
                        trType = globals.tInvAction.iReverseSale;
                        break;
                    case globals.tMatLinkStatus.tMatOnRMA:
                        qReduce = globals.GetDecimal(dLink["QUANTITY"].ToString());
                        if (qReduce > 0)
                        {
                                if ((qReduce > 0) && (dDetail != null))
                                    dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) + qReduce;
                            }
                            trType = globals.tInvAction.iReverseRMAOut;
                        break;
                    // Just-in-time and allocated links return nothing to MatDetail; their
                    // transactions use JitCount or Quantity respectively.
                    case globals.tMatLinkStatus.tMatHasJit:
                        qReduce = globals.GetDecimal(dLink["JitCount"].ToString());
                        trType = globals.tInvAction.iCancelJit;
                        break;
                    case globals.tMatLinkStatus.tMatAllocate:
                        qReduce = globals.GetDecimal(dLink["Quantity"].ToString());
                        trType = globals.tInvAction.iUnallocate;
                        break;
                    // Any other status reverses its full quantity with the action
                    // MatStatusToAction gives for a negative amount.
                    default:
                        qReduce = globals.GetDecimal(dLink["QUANTITY"].ToString());
                        trType = MatStatusToAction(stat, -qReduce);
                        break;
                }
            }
            // Only the Available column of the MatDetail row is written.
            if (dDetail != null)
                dbRoutines.UpdateTable(dDetail, "MatDetail", "Available");
            // Both transaction logs receive the negated quantity, so a reversal of 5 is recorded
            // as −5.
            Inventory.AddTrans(dLink["ItemUID"].ToString(), orderUID, orderNum, -qReduce, (int)trType,
                                             globals.LinkStatusToStr((int)stat),
                                             "Delete Status", false, true, invUID, dLink["MatDetailUID"].ToString());
            LinkFunctions.AddTrans(dLink, null, -qReduce, trType);

            
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Moves newQuantity of a link into a new CustEquip row at newStatus and leaves the rest on the
    /// source row, whose status reverts to its OldStatusCode. result is the new UID, or empty when
    /// the link is not found or newQuantity equals its quantity, in which case nothing changes.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void SplitMatLink(string MatLinkUID, decimal newQuantity, int newStatus, string RMAUID, long RMANum, out string result)
    {
        string MatUID, MatDuid, VendorUid, ItemUID, LocationUid, Serial, OrderUid, PackUid;

        DataRow dDupRec = null;
        DataRow dLinkRec = null;
        string procName = "MatLink.SplitMatLink " + globals.QuotedStr(MatLinkUID) + ", " + newQuantity.ToString() + ", " + newStatus.ToString() +
                                                    ", " + globals.QuotedStr(RMAUID) + ", " + RMANum.ToString();
        try
        {
            dLinkRec = dbRoutines.getDataByUID("CustEquip", MatLinkUID);
            result = "";
            if (dLinkRec != null)
            {
                MatUID = dLinkRec["MATUID"].ToString();
                MatDuid = dLinkRec["MATDETAILUID"].ToString();
                VendorUid = dLinkRec["VENDORUID"].ToString();
                ItemUID = dLinkRec["ITEMUID"].ToString();
                LocationUid = dLinkRec["LOCATIONUID"].ToString();
                Serial = dLinkRec["SERIALNUMBER"].ToString();
                OrderUid = dLinkRec["ORDERUID"].ToString();
                PackUid = dLinkRec["PACKUID"].ToString();

                if (globals.GetDecimal(dLinkRec["QUANTITY"].ToString()) != newQuantity)
                {
                    // The source quantity is reduced before the copy, so the new row first carries
                    // the remainder and then gets newQuantity below. Example: 10 split by 4 leaves
                    // 6 on the source and 4 on the new row.
                    dLinkRec["QUANTITY"] = globals.GetDecimal(dLinkRec["QUANTITY"].ToString()) - newQuantity;
                    dDupRec = dbRoutines.NewRec("CustEquip", "CE");
                    result = dDupRec["UID"].ToString();
                    dbRoutines.CopyRec(dLinkRec, dDupRec);
                    // Invoiced quantity is shared out: the new row copied the full invoiced count
                    // and is capped at its own quantity, while the source keeps the excess.
                    // Example: 7 invoiced on a 10 split by 4 gives 3 on the source and 4 on the
                    // new row.
                    if (globals.GetDecimal(dLinkRec["INVOICEDQTY"].ToString()) > newQuantity)
                        dLinkRec["INVOICEDQTY"] = globals.GetDecimal(dLinkRec["INVOICEDQTY"].ToString()) - newQuantity;
                    dLinkRec["LinkStatusCode"] = dLinkRec["OldStatusCode"].ToString();
                    dbRoutines.UpdateTable(dLinkRec, "CustEquip", "LinkStatusCode;Quantity;Invoicedqty");

                    dDupRec["QUANTITY"] = newQuantity;
                    if (globals.GetDecimal(dDupRec["InvoicedQty"].ToString()) > globals.GetDecimal(dDupRec["Quantity"].ToString()))
                        dDupRec["InvoicedQty"] = dDupRec["Quantity"];
                    // The new row starts with no PO or just-in-time counts; customs come from the
                    // item first and then from the source link.
                    dDupRec["POCOUNT"] = 0;
                    dDupRec["JITCOUNT"] = 0;
                    dDupRec["LinkStatusCode"] = newStatus;
                    dbRoutines.InsertRecord(dDupRec, "CustEQuip");
                    dbglobals.CopyCustoms(globals.tSubModule.tsInventory, globals.tSubModule.tsCustEQ, ItemUID, result);
                    dbglobals.CopyCustoms(globals.tSubModule.tsCustEQ, globals.tSubModule.tsCustEQ, MatLinkUID, result);
                }
            }
        }
        catch (Exception re)
        {
            result = "";
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
        
    }

    /// <summary>
    /// Applies the stock, detail and transaction effects of a link's change from dOldLink to dLink,
    /// or of a new link when dOldLink is null, writes dLink's columns, and may split off the
    /// quantity the link gave up. It edits dLink in place and calls itself for the split-off row.
    /// </summary>
    private static void UpdateLink(DataRow dLink, DataRow dOldLink)
    {
        string mUID = "";
        string OldUID = "";
        DataRow dStock = null;
        DataRow dMat = null;
        DataRow OldStock = null;
        DataRow dInv = null;
        DataRow oInv = null;
        DataRow dRow = null;
        globals.tInvAction trType = globals.tInvAction.iDummy;
        globals.tMatLinkStatus stat;
        globals.tMatLinkStatus OldStat = globals.tMatLinkStatus.tMatDummy;
        bool isInvoice;
        decimal qRecd, qMat;
        decimal OldQty = 0;
        decimal newQty = 0;
        decimal diffQty = 0;
        bool reverseLink = false;
        bool doTrans = false;
        bool HoldRefresh = false;
        bool RefreshMe = false;
        bool doApply = false;
        string InvenDUID = "";
        bool differentLink = true;
        string LocationUID = "";
        List<string> cmds = new List<string>();
        string qryStr = "";
        bool doOrderMat = false;
        string tmpUID;
        decimal qOrdered = 0;
        decimal qTotal = 0;
        decimal qUUsed = 0;
        decimal qReduce;
        bool installChanged;
        string procName = "MatLink.UpdateLinkStatus ";


        if (dLink != null)
            procName = procName +  globals.QuotedStr(dLink["UID"].ToString()) + ", ";
        if (dOldLink != null)
            procName += globals.QuotedStr(dOldLink["UID"].ToString());
        try
        {
            // With a prior version, the method goes on only when CompFields reports a difference
            // in one of these columns; a new link always goes past this check.
            if (dOldLink != null)
            {
                cmds.Add("LinkStatusCode");
                cmds.Add("LocationUID");
                cmds.Add("MatDetailUID");
                cmds.Add("Quantity");
                cmds.Add("JitCount");
                cmds.Add("SerialNumber");
                cmds.Add("OutforRMA");
                cmds.Add("POCount");
                cmds.Add("InvenDUID");
                cmds.Add("InvoicedQty");
                cmds.Add("ZoneUID");
                for (int i = 0; !(i > cmds.Count - 1); i++)
                {
                    if (!globals.CompFields(dLink, dOldLink, cmds[i]))
                    {
                        doOrderMat = true;
                        break;
                    }
                }
            }
            else
                doOrderMat = true;
            if (!doOrderMat) return;
            stat = globals.GetLinkStatus(dLink);
            // Equipment-only, dummy, tMatRMACredit and tMatPInvoice statuses have no stock effect
            // here.
            if ((stat == globals.tMatLinkStatus.tMatUnlinkedEQ) ||
                (stat == globals.tMatLinkStatus.tMatLinkedEQ) ||
                (stat == globals.tMatLinkStatus.tMatDummy) ||
                (stat == globals.tMatLinkStatus.tMatRMACredit) ||
                (stat == globals.tMatLinkStatus.tMatPInvoice))
                return;
            // RMA and returned links need a MatDetail (and returned links an item) to act on;
            // without them nothing is done.
            if ((stat == globals.tMatLinkStatus.tMatOnRMA) && globals.IsEmpty(dLink["MatDetailUID"].ToString()))
                return;
            if ((stat == globals.tMatLinkStatus.tMatReturned) && (globals.IsEmpty(dLink["MatDetailUID"].ToString()) ||
                  globals.IsEmpty(dLink["ItemUID"].ToString())))
                return;
            // An invoiced link only recounts its item's totals.
            if (stat == globals.tMatLinkStatus.tMatInvoiced)
            {
                Inventory.ReCalcInventoryTotals(dLink["ItemUID"].ToString());
                return;
            }

            // dStock here is the Inventory item row; non-inventory items stop here.
            dStock = dbRoutines.getDataByUID("Inventory", dLink["ItemUID"].ToString());
            if ((dStock == null) || globals.GetBoolean(dStock["NonInventory"].ToString())) return;
            isInvoice = dbRoutines.FindRec("Invoice", dLink["OrderUID"].ToString());
            mUID = dLink["MatDetailUID"].ToString();
            LocationUID = dLink["LocationUID"].ToString();
            if (dOldLink != null)
                OldUID = dOldLink["MatDetailUID"].ToString();
            else
                OldUID = "";
            OldStock = dbRoutines.getDataByUID("matDetail", OldUID);
            if (dOldLink != null)
                OldStat = globals.GetLinkStatus(dOldLink);
            if (stat == globals.tMatLinkStatus.tMatDummy)
                stat = globals.tMatLinkStatus.tMatAllocate;
            // On an invoiced order, a hold is treated as sold from here on, for the actions and
            // transactions below.
            if ((stat == globals.tMatLinkStatus.tMatOnHold) && isInvoice)
                stat = globals.tMatLinkStatus.tMatSold;
            if (dOldLink != null)
                oInv = dbRoutines.getDataByUID("InvenDetail", dOldLink["InvenDUID"].ToString());
            if (dOldLink != null)
                OldQty = globals.GetDecimal(dOldLink["Quantity"].ToString());
            newQty = globals.GetDecimal(dLink["Quantity"].ToString());
            // diffQty is the change in quantity; for a new link it is the whole quantity. Example:
            // 8 to 5 gives −3.
            diffQty = newQty - OldQty;
            // Reversal of the previous version runs only when both the prior row and its MatDetail
            // exist.
            if ((dOldLink != null) && (OldStock != null))
                reverseLink = LinkFunctions.ReverseLink(dOldLink, dLink, dStock, OldStock, oInv);

            differentLink = !(OldStat == stat);
            dMat = dbRoutines.getDataByUID("matDetail", mUID);
            dInv = dbRoutines.getDataByUID("InvenDetail", dLink["InvenDUID"].ToString());
            // Moving to allocated from anything but on hold goes through DoAllocate, which may
            // change dLink's status, so the status is read again and RefreshMe is true only if it
            // is still allocated. qUUsed keeps the quantity before that call for the split test at
            // the end. Every other change goes through DoLinkHold; a new link sets its refresh
            // flag directly.
            if ((stat == globals.tMatLinkStatus.tMatAllocate) &&
                (OldStat != globals.tMatLinkStatus.tMatOnHold))
            {
                if (dOldLink != null)
                {
                    qUUsed = globals.GetDecimal(dLink["Quantity"]);
                    RefreshMe = LinkFunctions.DoAllocate(dOldLink, dLink, reverseLink);
                    stat = globals.GetLinkStatus(dLink);
                    RefreshMe = (stat == globals.tMatLinkStatus.tMatAllocate);
                }
                else
                    RefreshMe = true;
            }
            else
            {
                if (dOldLink != null)
                    HoldRefresh = LinkFunctions.DoLinkHold(dOldLink, dLink, stat, reverseLink);
                else
                    HoldRefresh = true;
            }
            // When the link names a MatDetail that cannot be read, one is created from the link's
            // values and mUID takes the new UID; if the second read finds it, the link takes its
            // cost.
            if ((dMat == null) && !globals.IsEmpty(dLink["matDetailUID"].ToString()))
            {
                dMat = dbRoutines.getDataByUID("MatDetail", dLink["MatDetailUID"].ToString());
                if (dMat == null)
                {
                    Inventory.CreateMatDetail(dLink["ITEMUID"].ToString(), "", "", "", dLink["LOCATIONUID"].ToString(),
                                      dLink["VENDORUID"].ToString(), "", "", "", dLink["SERIALNUMBER"].ToString(), "", "", "", 0,
                                      globals.GetDecimal(dLink["ITEMCOST"].ToString()),
                                      globals.GetDecimal(dLink["ITEMRETAIL"].ToString()), "", false, "", out mUID, dLink["ZoneUID"].ToString(), "", "");
                    dMat = dbRoutines.getDataByUID("MatDetail", mUID);
                }
                else
                    dLink["ItemCost"] = dMat["ItemCost"];
            }
            doApply = LinkFunctions.DoApplyStatus(dOldLink, dLink, dStock, dMat, OldStat, stat, reverseLink, HoldRefresh, doTrans, RefreshMe, stat);
            // trType is still iDummy here, so an unchanged status gives iModifySale and a changed
            // one the action for the new status and diffQty. Example: allocated to on hold with no
            // quantity change gives iModifyHold.
            if (trType == globals.tInvAction.iDummy)
            {
                if (OldStat == stat)
                    trType = globals.tInvAction.iModifySale;
                else
                    trType = MatStatusToAction(stat, diffQty);
            }
            if (stat != OldStat)
                if (dOldLink != null)
                    dLink["OldStatusCode"] = dOldLink["LinkStatusCode"].ToString();
            // A just-in-time link with no InvenDUID gets a location through SetJITLocation before
            // the row is written.
            if ((stat == globals.tMatLinkStatus.tMatHasJit) && (globals.IsEmpty(dLink["InvenDUID"].ToString())))
                LinkFunctions.SetJITLocation(dLink);
            // The row is written with the derived columns plus the link columns the helpers above
            // may have changed.
            qryStr = UpdateCustEQCodes(dLink, true);
            qryStr = qryStr + ";LinkStatusCode;MatDetailUID;jitcount;locationuid;quantity;serialnumber;OutforRMA;POCount;POStatusCode;invenDUID;ItemCost";
            dbRoutines.UpdateTable(dLink, "CustEquip", qryStr);
            if ((dMat != null))
            {
                dbRoutines.UpdateTable(dMat, "MatDetail", "Available");
            }
            // When the link moved to another MatDetail, the old one is touched so it counts as
            // updated.
            if (mUID != OldUID && OldUID != "")
                dbRoutines.execQuery("Update matDetail set UID = UID where UID = @p1", OldUID);
            // LocationUID was captured before the helpers ran; if they changed the link's
            // location, the captured one is put back in memory for the transfer and split steps.
            if (LocationUID != "" && LocationUID != dLink["LocationUID"].ToString())
            {
                dLink["LocationUID"] = LocationUID;
                dLink["Location"] = dbglobals.GetNameByUID("Location", LocationUID);
            }
            if (dMat != null)
                doTrans = LinkFunctions.DoTheTransfer(dOldLink, dLink, true, stat, dMat);
            // An updated link whose invoiced count equals its stocked quantity (Quantity −
            // JitCount − POCount) switches to invoiced when it has just become delivered (not from
            // just-in-time) or invoiced and has no JitCount or POCount left. Example: Quantity 5,
            // invoiced 5, no JIT or PO, moving from allocated to delivered becomes invoiced.
            if (dOldLink != null)
            {
                qRecd = globals.GetDecimal(dLink["InvoicedQty"].ToString());
                if (qRecd > 0)
                {
                    qMat = globals.GetDecimal(dLink["Quantity"].ToString()) - (globals.GetDecimal(dLink["JitCount"].ToString()) + globals.GetDecimal(dLink["POCount"].ToString()));
                    if (qMat == qRecd)
                    {
                        if (((OldStat != globals.tMatLinkStatus.tMatHasJit) && (stat == globals.tMatLinkStatus.tMatDelivered)) ||
                            ((OldStat != globals.tMatLinkStatus.tMatInvoiced) && (stat == globals.tMatLinkStatus.tMatInvoiced)))
                        {
                            if ((globals.GetDecimal(dLink["INVOICEDQTY"].ToString()) == globals.GetDecimal(dLink["Quantity"].ToString())) &&
                                (globals.GetDecimal(dLink["JITCOUNT"].ToString()) == 0) &&
                                (globals.GetDecimal(dLink["POCOUNT"].ToString()) == 0))
                            {
                                dLink["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatInvoiced;
                                qryStr = UpdateCustEQCodes(dLink, (dOldLink == null));
                                dbRoutines.UpdateTable(dLink, "CustEquip", "LinkStatus;LinkStatusCode");
                            }
                        }
                    }
                }
            }
            // Totals are recounted from the MatDetail when there is one, otherwise from the
            // InvenDetail and the item; a link that moved away from another InvenDetail recounts
            // that one too.
            if (!globals.IsEmpty(dLink["MatDetailUID"]))
                Inventory.CalcMatDetail(dLink["MatDetailUID"].ToString(), "", false);
            else
            {
                if (!globals.IsEmpty(dLink["InvenDUID"]))
                    Inventory.CalcInvDetailTotals(dLink["InvenDUID"].ToString(), out installChanged);
                Inventory.ReCalcInventoryTotals(dLink["ItemUID"].ToString());
            }
            if (dOldLink != null && !globals.IsEmpty(dOldLink["InvenDUID"]) && !dLink["InvenDUID"].Equals(dOldLink["InvenDUID"]))
                Inventory.CalcInvDetailTotals(dOldLink["InvenDUID"].ToString(), out installChanged);
            // qReduce is the change in quantity, or the whole new quantity when it did not change.
            // Examples: 8 to 5 gives −3, 5 to 5 gives 5.
            qReduce = newQty - OldQty;
            if (qReduce == 0)
                qReduce = newQty;
            if (dMat != null)
                InvenDUID = dMat["InvenDUID"].ToString();

            // An inventory transaction is written only when applying or reversing did something
            // and the action is neither iDummy nor iModifySale; the link transaction below is
            // added in either case.
            if (doApply || reverseLink)
            {
                if (trType != globals.tInvAction.iDummy && trType != globals.tInvAction.iModifySale)
                    Inventory.AddTrans(dLink["ItemUID"].ToString(), dLink["OrderUID"].ToString(), globals.GetLongInt(dLink["OrderNumber"].ToString()),
                                        qReduce, (int)trType, globals.LinkStatusToStr((int)stat),
                                        "Update Status", false, false, InvenDUID, dLink["MatDetailUID"].ToString());
            }
            LinkFunctions.AddTrans(dLink, dOldLink, qReduce, trType);
            if (dOldLink != null)
            {
                bool doSplit = false;
                // A split applies to non-serialized items whose quantity went down: from allocated
                // to on hold or delivered, from just-in-time to allocated, on hold or delivered,
                // or when DoAllocate left an allocated link with less than it had.
                if (differentLink && !globals.GetBoolean(dStock["Serialized"]) && (OldQty > globals.GetDecimal(dLink["Quantity"])))
                {
                    if ((OldStat == globals.tMatLinkStatus.tMatAllocate) && 
                           ((stat == globals.tMatLinkStatus.tMatOnHold) || 
                            (stat == globals.tMatLinkStatus.tMatDelivered)))
                        doSplit = true;
                    if ((OldStat == globals.tMatLinkStatus.tMatHasJit) && 
                           ((stat == globals.tMatLinkStatus.tMatAllocate) || 
                            (stat == globals.tMatLinkStatus.tMatOnHold) || 
                            (stat == globals.tMatLinkStatus.tMatDelivered)))
                        doSplit = true;
                }
                if (!differentLink && qUUsed > 0 && RefreshMe && qUUsed > globals.GetDecimal(dLink["Quantity"]))
                    doSplit = true;
                if (doSplit)
                {
                    dRow = dbRoutines.getDataRow("select quantity from ordermat where uid = @p1", dLink["MatUID"].ToString());
                    if (dRow != null)
                        qOrdered = globals.GetDecimal(dRow["Quantity"].ToString());
                    dRow = dbRoutines.getDataRow("select sum(Coalesce(Quantity, 0)) as total from CustEquip where matUID = @p1", dLink["MatUID"].ToString());
                    if (dRow != null)
                        qTotal = globals.GetDecimal(dRow["total"].ToString());
                    // The split only happens while the order material still has quantity not
                    // covered by links, and takes no more than that. For example, 10 ordered with
                    // 7 linked leaves room for 3.
                    if (qOrdered > qTotal)
                    {
                        // The new link takes the old MatDetail, status and serial for the quantity
                        // given up, limited as described above, and is then moved to the current
                        // status by a recursive UpdateLink on a copy whose only difference is
                        // LinkStatusCode.
                        CreateMatLink(OldUID, dLink["LocationUID"].ToString(), dOldLink["SerialNumber"].ToString(),
                                      Math.Min(OldQty - globals.GetDecimal(dLink["Quantity"].ToString()), qOrdered - qTotal), (int)OldStat, false,
                                      globals.GetBoolean(dLink["IsEquipment"].ToString()), dLink["MatUID"].ToString(), out tmpUID, dLink["ZoneUID"].ToString(),0);
                        if (dStock != null)
                            Inventory.ReCalcInventoryTotals(dStock["UID"].ToString());
                        dLink = dbRoutines.getDataByUID("CustEquip", tmpUID);
                        dOldLink = dbRoutines.getDataByUID("CustEquip", tmpUID);
                        dLink["LinkStatusCode"] = (int)stat;
                        UpdateLink(dLink, dOldLink);
                    }
                }
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }

    /// <summary>
    /// Recomputes an order material's Cost and TotalCost through calcRepostValues and writes only
    /// those two columns; rows with CostOverride set are left alone, as is a UID with no row.
    /// </summary>
    private static void resetOrderMat(string oMatUID)
    {
        string procName = "MatLink.resetOrderMat " + globals.QuotedStr(oMatUID);
        try
        {
            DataRow dOrderMat = dbRoutines.getDataByUID("OrderMat", oMatUID);
            if ((dOrderMat != null) && !globals.GetBoolean(dOrderMat["CostOverride"].ToString()))
            {
                OrderMat.calcRepostValues(dOrderMat, "OrderMat");
                dbRoutines.UpdateTable(dOrderMat, "orderMat", "Cost;TotalCost");
            }
        }
        catch (Exception re)
        {
            dbglobals.writeELog(procName, re.Message, re);
            throw re;
        }
    }
    #endregion
}
