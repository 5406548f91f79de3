/*
 * SQL CLR triggers and procedures that keep labor task rows, their document detail lines and their
 * parent documents' totals in step as task and time-entry rows change. Each task trigger reads the
 * inserted and deleted row sets through dbRoutines, recalculates every affected row with
 * SetTotals, collects the distinct parent OrderUIDs and decides from old-versus-new values whether
 * parent totals or technician schedules need refreshing; that work runs once, after the row loop.
 * SetTotals works in a fixed order: CalcLaborRecordTotals, then UpdateCodes, then SetPublish for
 * order tasks, then a full row write, then the detail-line sync. TaskDetail time entries feed
 * tasks indirectly: the entry trigger links or creates a task and then runs a do-nothing update on
 * it, so the task trigger re-aggregates the entries. Every failure is logged with writeELog and
 * rethrown, which fails the triggering statement.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;

/// <summary>
/// Holds only static members, and every working variable is local to its method, so nothing is
/// shared between trigger firings.
/// </summary>
public class OrderTask
{
    /// <summary>
    /// Returns a fixed semicolon-separated list of column names; most of them match columns that
    /// CalcLaborRecordTotals fills in or that are derived during SetTotals.
    /// </summary>
    public static string GetFList()
    {
        return "ScheduledHours;BillHours;LaborCost;TimeEnd;PrepaidHours;totalCost;TotalCharge;itemProfit;TotalProfit;StartDateTime;EndDateTime;rSettings;rptDays;ModByDispatch;DispatchHours;DispatchEndDate;TotalDiscount;ActualLabor;AvgLaborCost;ActualTotalCost";
    }

    #region OrderTask Trigger
    /// <summary>
    /// Runs once per INSERT, UPDATE or DELETE statement on OrderTask, not once per row, so the
    /// loops below may see many rows. The flags declared next gather results across all of those
    /// rows, and the parent-level work waits until every row has been handled.
    /// </summary>
    [SqlTrigger(Name = "OrderTaskTableUpdate", Target = "OrderTask", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void OrderTaskTableUpdate()
    {
        // dSet is the inserted row set and dSet2 the deleted row set, used only for their UIDs;
        // full rows are fetched one at a time by UID.
        DataSet dSet, dSet2;
        DataRow dNew, dDeleted;
        string tTable = "OrderTask";
        DataRow dRow;
        List<object> parms = new List<object>();
        // Once set to true, this stays true for the rest of the statement, because every later
        // assignment is guarded by !TotalsChanged. It then makes UpdateMaster run for every queued
        // order, not only for the order whose row changed.
        bool TotalsChanged = false;
        // Set when scheduled hours, dates or technicians changed. It leads to a single SetTechSave
        // call after all rows are processed.
        bool TotalsSubChanged = false;
        // Reassigned for each row without a guard, so it always describes the row being processed
        // now. It decides whether that row's technician is copied to the parent's AssignedToUID.
        bool InvChanged = false;
        // Distinct parent OrderUIDs touched by this statement. The IndexOf check before each Add
        // means three tasks on one order queue that order only once.
        List<string> updateList = new List<string>();
        List<string> strList = new List<string>();
        DataRow tRec = null;

        SqlTriggerContext g = SqlContext.TriggerContext;
        string sMsg = "OrderTask.OrderTaskTableupdate ";

        try
        {
            // The defaults row is read once per firing. Autopublishdispatch gates the delete-time
            // email, and the same row later supplies updateAssigned in the insert/update branch.
            // When the row is missing, autopublish stays false.
            dRow = dbRoutines.GetDataRow("Select autopublishdispatch,updateAssigned from defaults");
            bool autopublish = false;
            if (dRow != null)
                autopublish = globals.GetBoolean(dRow["Autopublishdispatch"].ToString());

            // On delete, each removed task loses its OrderDetail line, has its prepaid hours
            // released with a note naming the order number, and queues its order for
            // re-subtotalling.
            if (g.TriggerAction == TriggerAction.Delete)
            {
                dSet2 = dbRoutines.GetDeletedDataSet(tTable);
                foreach (DataRow dDel in dSet2.Tables["Table"].Rows)
                {
                    // The row from the deleted set supplies only the UID; the full deleted row is
                    // fetched again by that UID.
                    dDeleted = dbRoutines.GetDeletedRow(dDel["UID"].ToString(), tTable);
                    // Detail lines are keyed by DetailUID equal to the task UID, so this removes
                    // exactly the line that SetTotals keeps in sync for this task.
                    dbRoutines.execQuery("Delete from OrderDetail where DetailUID = @p1", dDeleted["UID"]);
                    CustHour.clearPrepaidHours(dDeleted, "Labor record deleted from order #" + dDeleted["OrderNumber"].ToString());
                    if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                    // A deleted task whose TotalCost and TotalCharge are both 0 does not force
                    // parent total recalculation, but its order is still re-subtotalled after the
                    // loop.
                    if (!TotalsChanged) TotalsChanged = globals.GetDecimal(dDeleted["TotalCost"].ToString()) != 0 || globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != 0;
                    if (globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != 0) TotalsSubChanged = true;
                    // now fire off the email event if there is one installed
                    if ((dbglobals.doEmail()) && (autopublish || globals.GetBoolean(dDeleted["publish"].ToString())))
                    {
                        // Called with a null new row and the deletion flag set. The email goes out
                        // only when email is enabled and either automatic publishing is on or the
                        // deleted task was itself marked publish.
                        FSEvents.DoTaskEmail(null, dDeleted, true);
                    }
                }
            }
            else if (g.TriggerAction == TriggerAction.Update || g.TriggerAction == TriggerAction.Insert)
            {
                // Insert and update share one path. The deleted row exists only for updates, which
                // is how the branches below tell a new task from a changed one.
                dSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow dRec in dSet.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), tTable);
                    dDeleted = dbRoutines.GetDeletedRow(dNew["UID"].ToString(), tTable);
                    // SetTotals recalculates and saves dNew in place before the comparisons below.
                    // The old-versus-new checks therefore compare freshly computed totals, not the
                    // values the client sent.
                    SetTotals(dNew, dDeleted, tTable, true, false);
                    if (dDeleted != null)
                    {
                        // A changed technician marks the row for assignee propagation, whether or
                        // not the order changed.
                        InvChanged = !globals.CompFields(dNew, dDeleted, "TechUID");
                        // Same parent order: only real differences in money or taxability count. A
                        // different parent order: the task moved, so both orders need work.
                        if (dDeleted["OrderUID"].ToString() == dNew["OrderUID"].ToString())
                        {
                            // Any difference in TotalCost, TotalCharge, TotalDiscount,
                            // TotalPartnerDiscount or the NonTaxable flag makes the parent totals
                            // stale.
                            if (!TotalsChanged)
                                TotalsChanged = (globals.GetDecimal(dDeleted["TotalCost"].ToString()) != globals.GetDecimal(dNew["TotalCost"].ToString()) ||
                                        globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != globals.GetDecimal(dNew["TotalCharge"].ToString()) ||
                                        globals.GetDecimal(dDeleted["TotalDiscount"].ToString()) != globals.GetDecimal(dNew["TotalDiscount"].ToString()) ||
                                        globals.GetDecimal(dDeleted["TotalPartnerDiscount"].ToString()) != globals.GetDecimal(dNew["TotalPartnerDiscount"].ToString())) ||
                                        (globals.GetBoolean(dDeleted["NonTaxable"].ToString()) != globals.GetBoolean(dNew["NonTaxable"].ToString()));
                            if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                            // Scheduled hours count only when the new value is nonzero. For
                            // example, 4 to 0 hours alone does not set the flag, but 4 to 6 does.
                            // A change of DateIn or TechUID always sets it.
                            if (!TotalsSubChanged)
                                TotalsSubChanged = (globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != globals.GetDecimal(dNew["ScheduledHours"].ToString()) && globals.GetDecimal(dNew["ScheduledHours"].ToString()) != 0) ||
                                        (globals.GetDate(dNew["DateIn"].ToString()) != globals.GetDate(dDeleted["DateIn"].ToString())) ||
                                        (dNew["TechUID"].ToString() != dDeleted["TechUID"].ToString());
                        }
                        else
                        {
                            // The task left its old order. If the old row carried any nonzero
                            // cost, charge or discount, the old order's totals are stale. Both the
                            // old and the new order are queued.
                            if (!TotalsChanged)
                                TotalsChanged = globals.GetDecimal(dDeleted["TotalCost"].ToString()) != 0 ||
                                        globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != 0 ||
                                        globals.GetDecimal(dDeleted["TotalDiscount"].ToString()) != 0 ||
                                        globals.GetDecimal(dDeleted["TotalPartnerDiscount"].ToString()) != 0;
                            if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                            if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                            // Scheduled hours on the old row mean the old technician schedule
                            // needs saving again.
                            if (!TotalsSubChanged) TotalsSubChanged = globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != 0;
                        }

                    }
                    else
                    {
                        // A new task affects totals only when it already carries a nonzero cost or
                        // charge.
                        if (!TotalsChanged) TotalsChanged = globals.GetDecimal(dNew["TotalCost"].ToString()) != 0 || globals.GetDecimal(dNew["TotalCharge"].ToString()) != 0;
                        if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                        if (!TotalsSubChanged) TotalsSubChanged = globals.GetDecimal(dNew["ScheduledHours"].ToString()) != 0;
                        // A new task always counts as a technician change, so its technician is
                        // copied to the parent whenever updateAssigned is on.
                        InvChanged = true;
                    }
                    // The same two parameters, technician then order UID, are applied to service,
                    // install and invoice. Only a table that holds that UID changes; the other
                    // updates match zero rows.
                    if (InvChanged && globals.GetBoolean(dRow["updateAssigned"].ToString()))
                    {
                        // parms is shared across loop iterations, so it is cleared before it is
                        // filled again.
                        parms.Clear();
                        parms.Add(dNew["TechUID"]);
                        parms.Add(dNew["OrderUID"]);
                        dbRoutines.execQuery("Update service set AssignedToUID = @p1 where UID = @p2", parms);
                        dbRoutines.execQuery("Update install set AssignedToUID = @p1 where UID = @p2", parms);
                        dbRoutines.execQuery("Update invoice set AssignedToUID = @p1 where UID = @p2", parms);
                    }

                    #region validate
                    // Builds a small T-SQL batch. It calls ValidateOrderTask only if that
                    // procedure exists, and otherwise treats the row as valid. Either way it
                    // returns one row with a DoIt column.
                    strList.Clear();
                    strList.Add(" Declare @DoIt as bit");
                    strList.Add(" IF OBJECT_ID ('ValidateOrderTask') IS NOT NULL");
                    strList.Add(" exec dbo.ValidateOrderTask @p1, @DoIt output");
                    strList.Add(" Else");
                    strList.Add(" Set @DoIt = 'true'");
                    strList.Add(" select @DoIt as DoIt");
                    tRec = dbRoutines.getDataRow(globals.ListToString(strList), dNew["UID"]);
                    // if it is not valid it will have rolled back already, 
                    if (tRec != null)// if there is validation and it is true then ignore, it will have alert back already
                    {
                        // Only rows that pass validation get their export flags set and a task
                        // email sent; a row that fails is skipped here.
                        if (globals.GetBoolean(tRec["DoIt"].ToString()))
                        {
                            // Sets and saves the qbExport and qbBillExport flags from the
                            // accounting-link setup, based on which fields changed.
                            SetQBExport(dNew, dDeleted);
                            // now fire off the email event if there is one installed
                            if (dbglobals.doEmail())
                            {
                                FSEvents.DoTaskEmail(dNew, dDeleted, false);
                            }
                        }
                    }
                    #endregion validate
                }
            }
            // Parent work runs once per distinct order. Totals are recalculated only when a money
            // change was seen, but detail lines are always re-subtotalled. SetTechSave runs at
            // most once, and only when schedule-related data changed, whether or not any order was
            // queued.
            if (updateList.Count > 0)
            {
                for (int i = 0; i < updateList.Count; i++)
                {
                    if (TotalsChanged) UpdateMaster(updateList[i]);
                    dbglobals.SubtotalDetails("OrderDetail", updateList[i]);
                }
                if (TotalsSubChanged) dbglobals.SetTechSave();
            }
            else
                if (TotalsSubChanged) dbglobals.SetTechSave();
        }
        catch (Exception ex)
        {
            // Logs the method name and message, then rethrows so the triggering statement fails.
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }

    }
    #endregion OrderTask Trigger

    #region PropTask Trigger
    /// <summary>
    /// Follows the same pattern as the OrderTask trigger, for proposal tasks. It uses PropDetail
    /// lines, recalculates proposal totals and updates only proposal.AssignedToUID. It has no
    /// prepaid hours, email, validation or export flags.
    /// </summary>
    [SqlTrigger(Name = "PropTaskTableUpdate", Target = "PropTask", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PropTaskTableUpdate()
    {
        DataSet dSet, dSet2;
        DataRow dNew, tRec, dDeleted;
        string tTable = "PropTask";
        bool TotalsChanged = false;
        bool TotalsSubChanged = false;
        bool InvChanged = false;
        bool jResult;
        List<string> updateList = new List<string>();
        List<object> parms = new List<object>();

        SqlTriggerContext g = SqlContext.TriggerContext;
        string sMsg = "OrderTask.PropTaskTableupdate ";

        try
        {
            if (g.TriggerAction == TriggerAction.Delete)
            {
                dSet2 = dbRoutines.GetDeletedDataSet(tTable);
                // The deleted set is checked for null before its rows are used.
                if (dSet2 != null)
                {
                    foreach (DataRow dDel in dSet2.Tables["Table"].Rows)
                    {
                        dDeleted = dbRoutines.GetDeletedRow(dDel["UID"].ToString(), tTable);
                        // Removes the proposal detail line whose DetailUID equals the deleted
                        // task's UID.
                        dbRoutines.execQuery("Delete from PropDetail where DetailUID = @p1", dDeleted["UID"]);
                        if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                        if (!TotalsChanged) TotalsChanged = globals.GetDecimal(dDeleted["TotalCost"].ToString()) != 0 || globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != 0;
                        if (globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != 0) TotalsSubChanged = true;
                    }
                }

            }
            else if (g.TriggerAction == TriggerAction.Update || g.TriggerAction == TriggerAction.Insert)
            {
                // Defaults are read only on insert and update, where updateAssigned decides
                // whether the technician is copied to the proposal.
                tRec = dbRoutines.GetDataRow("Select autopublishdispatch,updateAssigned from defaults");
                dSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow dRec in dSet.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), tTable);
                    // SetTotals runs before the old row is fetched and receives null as the old
                    // row. IsOrder false makes CalcLaborRecordTotals treat the row as a proposal
                    // and skip prepaid hours. IsRO is passed on to the detail-line update.
                    SetTotals(dNew, null, "PropTask", false, true);
                    dDeleted = dbRoutines.GetDeletedRow(dNew["UID"].ToString(), tTable);
                    if (dDeleted != null)
                    {
                        // Reassigned for each row, so assignee propagation follows only the
                        // current row's technician change.
                        InvChanged = !globals.CompFields(dNew, dDeleted, "TechUID");
                        if (dDeleted["OrderUID"].ToString() == dNew["OrderUID"].ToString())
                        {
                            if (!TotalsChanged) TotalsChanged = (globals.GetDecimal(dDeleted["TotalCost"].ToString()) != globals.GetDecimal(dNew["TotalCost"].ToString()) ||
                                    globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != globals.GetDecimal(dNew["TotalCharge"].ToString()) ||
                                    globals.GetDecimal(dDeleted["TotalDiscount"].ToString()) != globals.GetDecimal(dNew["TotalDiscount"].ToString()) ||
                                    globals.GetDecimal(dDeleted["TotalPartnerDiscount"].ToString()) != globals.GetDecimal(dNew["TotalPartnerDiscount"].ToString())) ||
                                    (globals.GetBoolean(dDeleted["NonTaxable"].ToString()) != globals.GetBoolean(dNew["NonTaxable"].ToString()));
                            if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                            if (!TotalsSubChanged) TotalsSubChanged = (globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != globals.GetDecimal(dNew["ScheduledHours"].ToString()) && globals.GetDecimal(dNew["ScheduledHours"].ToString()) != 0) ||
                                    (globals.GetDate(dNew["DateIn"].ToString()) != globals.GetDate(dDeleted["DateIn"].ToString())) ||
                                    (dNew["TechUID"].ToString() != dDeleted["TechUID"].ToString());
                        }
                        else
                        {
                            // When the task moved to another proposal, any nonzero money on the
                            // old row makes the totals stale, and both proposals are queued.
                            if (!TotalsChanged) TotalsChanged = (globals.GetDecimal(dDeleted["TotalCost"].ToString()) != 0) ||
                                                                (globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != 0) ||
                                                                (globals.GetDecimal(dDeleted["TotalDiscount"].ToString()) != 0) ||
                                                                (globals.GetDecimal(dDeleted["TotalPartnerDiscount"].ToString()) != 0);
                            if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                            if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                            if (!TotalsSubChanged) TotalsSubChanged = globals.GetDecimal(dDeleted["ScheduledHours"].ToString()) != 0;
                        }

                    }
                    else
                    {
                        if (!TotalsChanged) TotalsChanged = (globals.GetDecimal(dNew["TotalCost"].ToString()) != 0) || (globals.GetDecimal(dNew["TotalCharge"].ToString()) != 0);
                        if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                        if (!TotalsSubChanged) TotalsSubChanged = globals.GetDecimal(dNew["ScheduledHours"].ToString()) != 0;
                        // A new proposal task always has its technician copied when updateAssigned
                        // is on.
                        InvChanged = true;
                    }
                    if (InvChanged && globals.GetBoolean(tRec["updateAssigned"].ToString()))
                    {
                        parms.Clear();
                        parms.Add(dNew["TechUID"]);
                        parms.Add(dNew["OrderUID"]);
                        // Only the proposal table is updated, with the technician and the proposal
                        // UID.
                        dbRoutines.execQuery("Update proposal set AssignedToUID = @p1 where UID = @p2", parms);
                    }

                }
            }
            if (updateList.Count > 0)
            {
                for (int i = 0; i < updateList.Count; i++)
                {
                    // The success flag from CalcProposalTotals is not checked. Detail subtotals
                    // are redone for each queued proposal either way.
                    if (TotalsChanged) Proposal.CalcProposalTotals(updateList[i], out jResult);
                    dbglobals.SubtotalDetails("PropDetail", updateList[i]);
                }
                if (TotalsSubChanged) dbglobals.SetTechSave();
            }
            else
                if (TotalsSubChanged) dbglobals.SetTechSave();
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }

    }
    #endregion PropTask Trigger

    #region RecurTask Trigger
    /// <summary>
    /// Handles recurring-template tasks. Each affected RecurDetail parent is re-subtotalled, and
    /// recurring totals are recalculated when money changed. It tracks no schedule or assignee
    /// changes.
    /// </summary>
    [SqlTrigger(Name = "RecurTaskTableUpdate", Target = "RecurTask", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RecurTaskTableUpdate()
    {
        DataSet dSet, dSet2;
        DataRow dNew, dDeleted;
        string tTable = "RecurTask";
        bool TotalsChanged = false;
        List<string> updateList = new List<string>();
        bool jResult;

        SqlTriggerContext g = SqlContext.TriggerContext;
        string sMsg = "OrderTask.RecurTaskTableupdate ";

        try
        {
            if (g.TriggerAction == TriggerAction.Delete)
            {
                dSet2 = dbRoutines.GetDeletedDataSet(tTable);
                if (dSet2 != null)
                {
                    foreach (DataRow dDel in dSet2.Tables["Table"].Rows)
                    {
                        dDeleted = dbRoutines.GetDeletedRow(dDel["UID"].ToString(), tTable);
                        // Removes the RecurDetail line keyed by the deleted task's UID.
                        dbRoutines.execQuery("Delete from RecurDetail where DetailUID = @p1", dDeleted["UID"]);
                        if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                        if (!TotalsChanged) TotalsChanged = globals.GetDecimal(dDeleted["TotalCost"].ToString()) != 0 || globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != 0;
                    }
                }

            }
            else if (g.TriggerAction == TriggerAction.Update || g.TriggerAction == TriggerAction.Insert)
            {
                dSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow dRec in dSet.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), tTable);
                    // IsOrder true means CalcLaborRecordTotals applies prepaid hours to recurring
                    // tasks too.
                    SetTotals(dNew, null, tTable, true, false);
                    dDeleted = dbRoutines.GetDeletedRow(dNew["UID"].ToString(), tTable);
                    if (dDeleted != null)
                    {
                        // On update, only differences in money or NonTaxable are compared, and
                        // only the new OrderUID is queued.
                        if (!TotalsChanged)
                            TotalsChanged = (globals.GetDecimal(dDeleted["TotalCost"].ToString()) != globals.GetDecimal(dNew["TotalCost"].ToString()) ||
                                globals.GetDecimal(dDeleted["TotalCharge"].ToString()) != globals.GetDecimal(dNew["TotalCharge"].ToString()) ||
                                globals.GetDecimal(dDeleted["TotalDiscount"].ToString()) != globals.GetDecimal(dNew["TotalDiscount"].ToString()) ||
                                globals.GetDecimal(dDeleted["TotalPartnerDiscount"].ToString()) != globals.GetDecimal(dNew["TotalPartnerDiscount"].ToString())) ||
                                (globals.GetBoolean(dDeleted["NonTaxable"].ToString()) != globals.GetBoolean(dNew["NonTaxable"].ToString()));
                        if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                    }
                    else
                    {
                        if (!TotalsChanged) TotalsChanged = globals.GetDecimal(dNew["TotalCost"].ToString()) != 0 || globals.GetDecimal(dNew["TotalCharge"].ToString()) != 0;
                        if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                    }
                }
            }
            // With no queued templates the loop does nothing. CalcRecurringTotals runs only when
            // some row changed totals.
            for (int i = 0; i < updateList.Count; i++)
            {
                if (TotalsChanged) Invoice.CalcRecurringTotals(updateList[i], out jResult);
                dbglobals.SubtotalDetails("RecurDetail", updateList[i]);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }

    }
    #endregion RecurTask Trigger

    #region ROTask Trigger
    /// <summary>
    /// Handles RO tasks. On delete it removes their RODetail lines. On insert or update it
    /// recalculates each row with SetTotals. Either way it re-subtotals RODetail for every touched
    /// parent, without any parent total recalculation.
    /// </summary>
    [SqlTrigger(Name = "ROTaskTableUpdate", Target = "ROTask", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ROTaskTableUpdate()
    {
        DataSet dSet, dSet2;
        DataRow dNew;
        string tTable = "ROTask";
        List<string> updateList = new List<string>();

        SqlTriggerContext g = SqlContext.TriggerContext;
        string sMsg = "OrderTask.ROTaskTableupdate ";

        try
        {
            if (g.TriggerAction == TriggerAction.Delete)
            {
                DataRow dDeleted;
                dSet2 = dbRoutines.GetDeletedDataSet(tTable);
                if (dSet2 != null)
                {
                    foreach (DataRow dDel in dSet2.Tables["Table"].Rows)
                    {
                        dDeleted = dbRoutines.GetDeletedRow(dDel["UID"].ToString(), tTable);
                        dbRoutines.execQuery("Delete from RODetail where DetailUID = @p1", dDeleted["UID"]);
                        if (updateList.IndexOf(dDeleted["OrderUID"].ToString()) == -1) updateList.Add(dDeleted["OrderUID"].ToString());
                    }
                }

            }
            else if (g.TriggerAction == TriggerAction.Update || g.TriggerAction == TriggerAction.Insert)
            {
                dSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow dRec in dSet.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), tTable);
                    // Both flags are true: prepaid hours are applied, and the detail-line update
                    // runs in its RO mode.
                    SetTotals(dNew, null, tTable, true, true);
                    if (updateList.IndexOf(dNew["OrderUID"].ToString()) == -1) updateList.Add(dNew["OrderUID"].ToString());
                }
            }
            for (int i = 0; i < updateList.Count; i++)
            {
                dbglobals.SubtotalDetails("RODetail", updateList[i]);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }

    }
    #endregion ROTask Trigger

    #region TaskDetail Trigger public static

    /// <summary>
    /// Finds the hourly cost for a TaskDetail entry whose LaborCost is empty. Each later lookup
    /// overrides the earlier one. For example, a user cost of 20, then a pay-wage amount of 25,
    /// then a service-item cost of 30 give 30. Without the wage and service items, 20 is returned.
    /// </summary>
    private static decimal getWage(DataRow taskDetail)
    {
        DataRow tRec;
        decimal tWage = 0;
        bool isSub;
        DataRow dControl = dbRoutines.GetDataRow("Select LaborCostOverride from defaults");
        List<object> values = new List<object>();

        // One union query tries the technician UID as a vendor, which yields its laborrate, and as
        // a user, which yields its laborcost. Only the row returned first is used.
        tRec = dbRoutines.getDataRow("select laborrate as laborcost, 'true' as isSub from vendor where UID = @p1 union select laborcost, 'false' as IsSub from smpuser where uid = @p1", taskDetail["TechUID"]);
        if (tRec != null)
        {
            isSub = globals.GetBoolean(tRec["IsSub"]);
            tWage = globals.GetCurrency(tRec["LaborCost"]);
        }
        // A wage item on the entry replaces the base cost with that technician's amount for that
        // payroll item, when one exists.
        if (!globals.IsEmpty(taskDetail["WageItemUID"]))
        {
            values.Add(taskDetail["TechUID"]);
            values.Add(taskDetail["WageItemUID"]);
            tRec = dbRoutines.getDataRow("Select wageAmount from paywages where techUID = @p1 and payrolluid = @p2", values);
            if (tRec != null) tWage = globals.GetCurrency(tRec["WageAmount"]);
        }
        // values is cleared because the service-item lookup below passes its single parameter on
        // its own.
        values.Clear();
        // A service item's Cost overrides every earlier value, including the wage amount.
        if (!globals.IsEmpty(taskDetail["ServiceItemUID"]))
        {
            tRec = dbRoutines.getDataRow("Select Cost from ServiceItem where UID = @p1", taskDetail["ServiceItemUID"]);
            if (tRec != null) tWage = globals.GetCurrency(tRec["Cost"]);
        }

        return tWage;
    }

    /// <summary>
    /// Handles time entries. On delete it writes an audit row and then touches the parent task so
    /// its totals are re-aggregated. On insert or update it manages the start/stop timer, hours,
    /// costs and the submit, approve and payroll stamps. It links an entry that has no task to an
    /// existing or new task row, touches that task, and audits the change.
    /// </summary>
    [SqlTrigger(Name = "TaskDetailUpdate", Target = "TaskDetail", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void TaskDetailUpdate()
    {
        DataSet dSet, dSet2;
        DataRow dNew, dOld;
        DataRow dTask = null;
        DataRow jRec = null;
        DataRow tRec = null;
        DataRow smpUser = null;
        string tTable = "TaskDetail";
        TimeSpan difft;
        DateTime dt1, dt2;
        decimal tTime;
        bool doUpdate = false;
        List<object> parms = new List<object>();
        // strCol gathers the semicolon-separated columns for one UpdateTable write. mClause is the
        // separator, empty until the first column is added. extraNotes stops Notes from being
        // listed twice.
        string mClause = "";
        string strCol = "";
        // These default to an order task. They are changed only when the entry's master turns out
        // to be a proposal or an invoice, so they are reset for every row.
        string masterColName = "OrderNumber";
        string masterTableName = "ordertask";
        string masterbillColName = "BillingStatUID";
        bool extraNotes = false;

        SqlTriggerContext g = SqlContext.TriggerContext;
        string sMsg = "OrderTask.TaskDetailUpdate ";

        try
        {
            if (g.TriggerAction == TriggerAction.Delete)
            {
                dSet2 = dbRoutines.GetDeletedDataSet(tTable);
                if (dSet2 != null)
                {
                    foreach (DataRow dDel in dSet2.Tables["Table"].Rows)
                    {
                        dOld = dbRoutines.GetDeletedRow(dDel["UID"].ToString(), tTable);
                        // The audit row is written from the deleted values before the parent task
                        // is touched.
                        writeTDDelete(dOld);
                        if (!globals.IsEmpty(dOld["TaskUID"].ToString()))
                        {
                            // Setting uid to itself changes no data, but it fires the OrderTask
                            // trigger. That trigger reruns SetTotals, which re-sums the remaining
                            // non-deleted entries. The proptask statement does the same for
                            // proposals; whichever table lacks the UID updates zero rows.
                            dbRoutines.execQuery("update ordertask set uid = uid where uid = @p1", dOld["TaskUID"]);
                            #region CleanupProposal
                            dbRoutines.execQuery("update proptask set uid = uid where uid = @p1", dOld["TaskUID"]);
                            #endregion CleanupProposal
                        }
                    }
                }
            }
            else if (g.TriggerAction == TriggerAction.Update || g.TriggerAction == TriggerAction.Insert)
            {
                dSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow dRec in dSet.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), tTable);
                    dOld = dbRoutines.GetDeletedRow(dNew["UID"].ToString(), tTable);
                    // The variables are shared across loop iterations, so every per-row value is
                    // reset here.
                    strCol = "";
                    mClause = "";
                    extraNotes = false;
                    tRec = null;
                    doUpdate = false;
                    masterColName = "OrderNumber";
                    masterTableName = "ordertask";
                    masterbillColName = "BillingStatUID";
                    if (dOld != null)
                    {
                        // Turning Tracking on restarts the timer now, clears Stopped and saves
                        // both at once. Turning it off stamps Stopped now; the elapsed-time block
                        // below then saves that Stopped value.
                        if (!globals.CompFields(dNew, dOld, "Tracking"))
                        {
                            if (globals.GetBoolean(dNew["Tracking"].ToString()))
                            {
                                dNew["Start"] = System.DateTime.Now;
                                dNew["Stopped"] = System.DBNull.Value;
                                dbRoutines.UpdateTable(dNew, tTable, "Start;Stopped");
                            }
                            else
                            {
                                dNew["Stopped"] = System.DateTime.Now;
                            }
                        }
                    }
                    // An entry without a Start gets the current time, today's ActivityDate and
                    // Complete false. It is marked Tracking only when no Stopped time was given.
                    if (globals.isNullDate(dNew["Start"].ToString()))
                    {
                        dNew["Start"] = System.DateTime.Now;
                        dNew["ActivityDate"] = System.DateTime.Now.Date;
                        dNew["Tracking"] = globals.isNullDate(dNew["Stopped"].ToString());
                        dNew["Complete"] = false;
                        dbRoutines.UpdateTable(dNew, tTable, "Start;ActivityDate;Tracking;Complete");
                    }
                    // Elapsed time is recomputed on insert, or when Stopped changed to a non-null
                    // value. The time span is used only when Stopped is later than Start.
                    if (dOld == null || (!globals.isNullDate(dNew["Stopped"].ToString()) && !dOld["Stopped"].Equals(dNew["Stopped"])))
                    {
                        dt1 = globals.GetDateTime(dNew["Start"].ToString());
                        dt2 = globals.GetDateTime(dNew["Stopped"].ToString());
                        if (dt2.CompareTo(dt1) > 0)
                        {
                            if (globals.GetBoolean(dNew["Tracking"])) dNew["Tracking"] = false;
                            difft = dt2 - dt1;
                            // For example, Start 09:00 and Stopped 11:30 give 2.5 hours. That
                            // value goes into TotalTime and into a note line giving both times and
                            // the hours.
                            tTime = globals.FormatFloat((decimal)difft.TotalHours);
                            dNew["TotalTime"] = tTime;
                            dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + "Started : " + dt1.ToString() + "\n Stopped: " + dt2.ToString() + " \n for " + tTime.ToString() + " hours";
                            strCol = "TotalTime;Notes;Stopped;Tracking";
                            extraNotes = true;
                            // From here on, each column added to strCol needs a leading separator.
                            mClause = ";";
                        }
                    }
                    if (globals.IsEmpty(dNew["LaborCost"]))
                    {
                        // An empty LaborCost is filled from getWage's chain of technician,
                        // pay-wage and service-item lookups.
                        dNew["LaborCost"] = getWage(dNew);
                        strCol += mClause + "LaborCost";
                        mClause = ";";
                    }
                    // TotalCost is LaborCost times TotalTime plus ExpenseAmt, and TotalRate is
                    // LaborRate times TotalTime. For example, 20 × 2.5 + 15 = 65 and 50 × 2.5 =
                    // 125. Both are added to the write on every pass.
                    dNew["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dNew["LaborCost"]) * globals.GetDecimal(dNew["TotalTime"]) + globals.GetDecimal(dNew["ExpenseAmt"]));
                    dNew["TotalRate"] = globals.FormatCurrency(globals.GetDecimal(dNew["LaborRate"]) * globals.GetDecimal(dNew["TotalTime"]));
                    strCol += mClause + "TotalCost;TotalRate";
                    mClause = ";";
                    // doUpdate is true for a new entry, or when either total differs from the old
                    // row. It later decides whether the parent task is touched.
                    if (dOld == null || !dOld["TotalCost"].Equals(dNew["TotalCost"]) || !dOld["TotalRate"].Equals(dNew["TotalRate"])) doUpdate = true;
                    // The editing user's name goes into the audit notes. If no user is found, the
                    // stamps below are still set but no note line is added.
                    smpUser = dbRoutines.getDataByUID("smpUser", dNew["EditUID"].ToString());
                    // Submitting records who submitted the entry and when, plus a note.
                    // Unsubmitting adds only a note, and only on update, because a new unsubmitted
                    // entry has no transition to record.
                    if (dOld == null || !dNew["IsSubmitted"].Equals(dOld["IsSubmitted"]))
                    {
                        if (globals.GetBoolean(dNew["IsSubmitted"]))
                        {
                            dNew["SubmittedByUID"] = dNew["EditUID"];
                            dNew["SubmittedDateTime"] = System.DateTime.Now;
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " Submitted by : " + smpUser["Name"].ToString();
                            strCol = strCol + mClause + "SubmittedByUID;SubmittedDateTime";
                            mClause = ";";
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                            }
                        }
                        else
                            if (dOld != null)
                        {
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " UnSubmitted by : " + smpUser["Name"].ToString();
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                                mClause = ";";
                            }
                        }
                    }
                    // Approval follows the same pattern as submission: stamps and a note when it
                    // is set, only a note when an existing entry is unapproved.
                    if (dOld == null || !dNew["IsApproved"].Equals(dOld["IsApproved"]))
                    {
                        if (globals.GetBoolean(dNew["IsApproved"]))
                        {
                            dNew["ApprovedByUID"] = dNew["EditUID"];
                            dNew["ApprovedDateTime"] = System.DateTime.Now;
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " Approved by : " + smpUser["Name"].ToString();
                            strCol = strCol + mClause + "ApprovedByUID;ApprovedDateTime";
                            mClause = ";";
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                                mClause = ";";
                            }
                        }
                        else
                            if (dOld != null)
                        {
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " UnApproved by : " + smpUser["Name"].ToString();
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                                mClause = ";";
                            }
                        }
                    }
                    // Payroll marking stamps PayrolledByUID and PayrolledDateTime and adds a note.
                    // Clearing the mark on an existing entry adds only a note line.
                    if (dOld == null || !dNew["IsPayrolled"].Equals(dOld["IsPayrolled"]))
                    {
                        if (globals.GetBoolean(dNew["IsPayrolled"]))
                        {
                            dNew["PayrolledByUID"] = dNew["EditUID"];
                            dNew["PayrolledDateTime"] = System.DateTime.Now;
                            strCol = strCol + mClause + "PayrolledByUID;PayrolledDateTime";
                            mClause = ";";
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " Payrolled by : " + smpUser["Name"].ToString();
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                            }
                        }
                        else
                            if (dOld != null)
                        {
                            if (smpUser != null)
                                dNew["Notes"] = globals.GetString(dNew["Notes"].ToString()) + "\n" + System.DateTime.Now.ToString() + " Approved by : " + smpUser["Name"].ToString();
                            if (!extraNotes)
                            {
                                strCol = strCol + mClause + "Notes";
                                extraNotes = true;
                                mClause = ";";
                            }
                        }
                    }
                    // All columns collected for this row are written in one UpdateTable call. When
                    // nothing changed, strCol is empty and the write is skipped.
                    if (strCol != "") dbRoutines.UpdateTable(dNew, tTable, strCol);
                    // An entry with a MasterUID but no TaskUID needs a task. The master is looked
                    // for in Service, then Install, then Proposal, then Invoice. A proposal
                    // switches the task table to propTask and its bill-status column. An invoice
                    // switches the number column to InvoiceNumber and the bill-status column to
                    // BillingStatusUID.
                    if (globals.IsEmpty(dNew["TaskUID"].ToString()) && !globals.IsEmpty(dNew["MasterUID"].ToString()))
                    {
                        dTask = dbRoutines.getDataByUID("Service", dNew["MasterUID"].ToString());
                        if (dTask == null) dTask = dbRoutines.getDataByUID("Install", dNew["MasterUID"].ToString());
                        if (dTask == null)
                        {
                            dTask = dbRoutines.getDataByUID("Proposal", dNew["MasterUID"].ToString());
                            if (dTask == null)
                            {
                                dTask = dbRoutines.getDataByUID("Invoice", dNew["MasterUID"].ToString());
                                masterbillColName = "BillingStatusUID";
                                masterColName = "InvoiceNumber";
                            }
                            else
                            {
                                masterTableName = "propTask";
                                masterbillColName = "BillStatusUID";
                            }

                        }
                        if (dTask != null)
                        {
                            if (!globals.IsEmpty(dNew["TechUID"].ToString()) && !globals.IsEmpty(dNew["ServiceItemUID"].ToString()))
                            {
                                parms.Clear();
                                parms.Add(dNew["MasterUID"]);
                                parms.Add(dNew["TechUID"]);
                                parms.Add(dNew["ServiceItemUID"]);
                                // With both a technician and a service item, an unlocked task on
                                // the same master with the same technician and service item is
                                // reused. Without either one, tRec stays null and a new task is
                                // always created.
                                tRec = dbRoutines.getDataRow("Select * from " + masterTableName + " where isLocked = 'false' and orderuid = @p1 and techUID = @p2 and serviceItemUID = @p3", parms);
                            }
                            if (tRec == null)
                            {
                                // The customer row comes from Cust, or else from Sales, and may be
                                // null. InitRec uses it only when the task has UseCustomRates set.
                                jRec = dbRoutines.getDataByUID("Cust", dTask["CustUID"].ToString());
                                if (jRec == null) jRec = dbRoutines.getDataByUID("Sales", dTask["CustUID"].ToString());
                                // The order of these steps matters. Master fields are copied first
                                // and entry fields second, so entry values win where names match.
                                // InitRec then overrides cost, rate, tax and commission fields.
                                // PayWageUID is assigned after InitRec, so the entry's wage item
                                // replaces the technician default that InitRec set.
                                tRec = dbRoutines.NewRec(masterTableName, "TS");
                                dbRoutines.CopyRec(dTask, tRec);
                                dbRoutines.CopyRec(dNew, tRec);
                                tRec["OrderUID"] = dNew["MasterUID"];
                                tRec["OrderNumber"] = dTask[masterColName];
                                InitRec(tRec, jRec);
                                tRec["BillStatusUID"] = dTask[masterbillColName];
                                tRec["DateIn"] = dNew["ActivityDate"];
                                tRec["TimeStart"] = globals.GetTime(dNew["Start"]);
                                if (!globals.isNullDate(dNew["Stopped"].ToString())) tRec["TimeEnd"] = globals.GetTime(dNew["Stopped"]);
                                tRec["PayWageUID"] = dNew["WageItemUID"];
                                // Inserting the task row fires that table's own trigger, which
                                // computes the new task's totals.
                                dbRoutines.InsertRecord(tRec, masterTableName);
                            }
                            if (tRec != null)
                            {
                                // The entry is linked to the task and carries its order number.
                                // doUpdate is forced on, so the new link is rolled up at once.
                                dNew["TaskUID"] = tRec["UID"];
                                dNew["OrderNumber"] = tRec["OrderNumber"];
                                dbRoutines.UpdateTable(dNew, tTable, "taskUID;OrderNumber");
                                doUpdate = true;
                            }
                        }
                    }
                    // Touches the linked task in both task tables with a do-nothing update, so its
                    // trigger re-sums the entries. Only the table that holds the UID changes.
                    if (doUpdate && !globals.IsEmpty(dNew["taskUID"].ToString()))
                    {
                        dbRoutines.execQuery("update ordertask set uid = uid where uid = @p1", dNew["TaskUID"]);
                        #region CleanupProposal
                        dbRoutines.execQuery("update proptask set uid = uid where uid = @p1", dNew["TaskUID"]);
                        #endregion CleanupProposal
                    }
                    // Every inserted or updated entry is audited after its own writes are done.
                    writeTDUpdate(dNew, dOld);
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Writes one tdAudit row for a deleted entry. The row starts as a copy of the deleted values,
    /// and its change log lists the user who deleted it and then every column as name:value.
    /// </summary>
    private static void writeTDDelete(DataRow dRow)
    {
        string clu = globals.getLoggedin();
        DataRow dAudit = dbRoutines.NewRec("tdAudit", "TD");

        List<string> changeLog = new List<string>();
        dbRoutines.CopyRec(dRow, dAudit);
        changeLog.Add("Record Deleted by : " + clu);

        string col;
        for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
        {
            col = dRow.Table.Columns[i].ColumnName;
            // Edit bookkeeping columns such as recuid, edittimestamp, whoedit, editcount,
            // editmodule, edituid and editdatetime are left out of the log; names are compared in
            // lowercase.
            if (col.ToLower() != "recuid" & col.ToLower() != "edittimestamp" & col.ToLower() != "editDateTime" & col.ToLower() != "whoedit" & col.ToLower() != "editdatetime" & col.ToLower() != "editcount" & col.ToLower() != "editmodule" & col.ToLower() != "edituid")
            {
                changeLog.Add(col + ":" + globals.GetString(dRow[col]));
            }
        }

        dAudit["ActivityDate"] = System.DateTime.Now;
        dAudit["Activity"] = "Record Deleted";
        dAudit["TaskDetailUID"] = dRow["UID"];
        // The collected lines are joined into a single string for the ChangeLog column.
        dAudit["ChangeLog"] = globals.ListToString(changeLog);
        dbRoutines.InsertRecord(dAudit, "tdAudit");
    }

    /// <summary>
    /// Writes one tdAudit row per inserted or updated entry. A new row is always logged as "Record
    /// Created". An update is labelled by whether sys_isDeleted flipped, and it is written only if
    /// at least one tracked column differs.
    /// </summary>
    private static void writeTDUpdate(DataRow dRow, DataRow dDeleted)
    {
        string clu = globals.getLoggedin();
        DataRow dAudit = dbRoutines.NewRec("tdAudit", "TD");
        List<string> changeLog = new List<string>();
        string col;
        bool applied = false;

        dbRoutines.CopyRec(dRow, dAudit);
        changeLog.Add("Changes made by : " + clu);
        dAudit["ActivityDate"] = System.DateTime.Now;
        if (dDeleted == null)
        {
            dAudit["Activity"] = "Record Created";
            applied = true;
        }
        else
        {
            // A flip of the soft-delete flag is labelled by its new value: true gives "Record
            // Flagged Deleted", false gives "Record Flagged Undeleted". Any other update is
            // "Record Modified".
            if (!dRow["sys_isDeleted"].Equals(dDeleted["sys_isDeleted"]))
            {
                if (globals.GetBoolean(dRow["sys_IsDeleted"])) dAudit["Activity"] = "Record Flagged Deleted";
                else dAudit["Activity"] = "Record Flagged Undeleted";
            }
            else dAudit["Activity"] = "Record Modified";
        }
        if (dDeleted != null)
        {
            for (int i = 0; i <= dRow.Table.Columns.Count - 1; i++)
            {
                col = dRow.Table.Columns[i].ColumnName;
                // Only columns present in both rows, and not on the bookkeeping list, are
                // compared.
                if (col.ToLower() != "recuid" && col.ToLower() != "edittimestamp" && col.ToLower() != "editDateTime" && col.ToLower() != "whoedit" && col.ToLower() != "editdatetime" && col.ToLower() != "editcount" && col.ToLower() != "editmodule" && col.ToLower() != "edituid" && dDeleted.Table.Columns.IndexOf(col) != -1)
                {
                    if (!globals.CompFields(dRow, dDeleted, col))
                    {
                        applied = true;
                        // For example, a LaborCost change from 20 to 25 logs "LaborCost changed
                        // from :20 to :25".
                        changeLog.Add(col + " changed from :" + globals.GetString(dDeleted[col]) + " to :" + globals.GetString(dRow[col]));
                    }
                }
            }
        }
        // An update that changed only bookkeeping columns sets nothing here, so no audit row is
        // written for it.
        if (applied)
        {
            dAudit["ChangeLog"] = globals.ListToString(changeLog);
            dAudit["ActivityWhoUID"] = dRow["EditUID"];
            dAudit["TaskDetailUID"] = dRow["UID"];
            dbRoutines.InsertRecord(dAudit, "tdAudit");
        }
    }
    #endregion TaskDetail Trigger

    #region Order Task public static

    /// <summary>
    /// Recalculates the parent's totals by first treating the UID as an order. If CalcOrderTotals
    /// reports false, the same UID is tried as an invoice.
    /// </summary>
    private static void UpdateMaster(string aUID)
    {
        bool jResult;

        string sMsg = "OrderTask.UpdateMaster " + globals.QuotedStr(aUID);

        try
        {
            Order.CalcOrderTotals(aUID, out jResult);
            if (!jResult) Invoice.CalcInvoiceTotals(aUID, out jResult);

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Chooses the detail and material tables from the task table's name, with OrderDetail and
    /// OrderMat as the default. It recalculates the row in memory, refreshes its lookup names, sets
    /// Publish for order tasks, saves the whole row, and then creates or updates the matching
    /// detail line. IsOrder is passed on negated, as the proposal flag.
    /// </summary>
    public static void SetTotals(DataRow dRow, DataRow dOld, string TableName, bool IsOrder, bool IsRO)
    {
        string fTable, cUID;
        bool jResult;
        string UpdateStr;
        DataRow detRec = null;
        string matTable;
        globals.tODItemType ltype = globals.tODItemType.tODLabor;
        string sMsg = "OrderTask.SetTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(IsOrder.ToString()) + ", " + globals.QuotedStr(IsRO.ToString());

        try
        {
            fTable = "OrderDetail";
            matTable = "OrderMat";

            if (TableName.ToLower() == "recurtask") { fTable = "RecurDetail"; matTable = "RecurMat"; }
            else if (TableName.ToLower() == "proptask") { fTable = "PropDetail"; matTable = "PropMat"; }
            else if (TableName.ToLower() == "rotask") { fTable = "RODetail"; matTable = "ROMat"; }

            // The material table is used to check whether a linked material is costed as a
            // package, which changes TotalCost.
            CalcLaborRecordTotals(dRow, !IsOrder, matTable);
            UpdateStr = UpdateCodes(dRow);
            // Publishing is evaluated only for OrderTask rows, because SetPublish compares old and
            // new scheduling fields.
            if (TableName.ToLower() == "ordertask") SetPublish(dRow, dOld);
            // The row is saved with every recalculated and looked-up value before the detail line
            // is synchronised from it.
            dbRoutines.UpdateFullRec(dRow, TableName);

            // A task linked to a material row is written as package labor; otherwise it is plain
            // labor.
            if (!globals.IsEmpty(dRow["MATUID"].ToString())) ltype = globals.tODItemType.tODPackLabor;
            cUID = OrderDetail.UpdateDetailRecord(fTable, dRow, (int)ltype, out jResult, IsRO);
            detRec = dbRoutines.getDataByUID(fTable, cUID);
            if (detRec != null)
            {
                dRow["OrderDetailUID"] = detRec["UID"]; //on this trigger on taskdetail we use updatetable which does not trigger another update, so this will be the total update.
#region handleMulti
                // The detail line's parent keys are copied back so the task records where its line
                // sits within a multi-level detail structure.
                dRow["dParentUID"] = detRec["ParentUID"];
                dRow["dParentRecUID"] = detRec["ParentRecUID"];
                dbRoutines.UpdateTable(dRow, TableName, "OrderDetailUID;dParentUID;dParentRecUID");
#endregion handleMulti
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Callable from T-SQL. Loads a row by UID from the named table and updates only its UID
    /// column, which fires that table's trigger so the row's totals are recalculated. result is
    /// false when no row has that UID.
    /// </summary>
    [SqlProcedure]
    public static void CalcOrderLaborTotals(string TableName, string UID, out bool result)
    {
        DataRow dRec;

        string sMsg = "OrderTask.CalcOrderLaborTotals " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(UID);

        try
        {
            dRec = dbRoutines.getDataByUID(TableName, UID);
            if (dRec != null)
            {
                dbRoutines.UpdateTable(dRec, TableName, "UID");
                result = true;
            }
            else result = false;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Computes a task's derived figures in memory. These are actual labor from its entries,
    /// rounded bill hours, cost, charge, commissions, discounts, profit, start and end times and
    /// dispatch fields, and prepaid hours for non-proposals. Nothing is saved here; the caller
    /// saves the row.
    /// </summary>
    public static void CalcLaborRecordTotals(DataRow dRow, bool IsProposal, string mTable)
    {
        int iMinutes;
        decimal TotalHrs;
        bool fixedSLA;
        DataRow billstat;
        DateTime sTime, sDate;
        DataRow mtRec = null;
        DataRow tRec = null;

        decimal Delta;
        int roundM;
        decimal Fraction;
        decimal minutes;
        decimal tInt;
        string strTest = "";
        bool tCost = false;
        bool pCost = false;
        DataRow wiRec = null;

        string sMsg = "OrderTask.CalcLaborRecordTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(IsProposal.ToString());

        try
        {
            if (!globals.IsEmpty(dRow["MatUID"]))
            {
                // The linked row may be a package or a group. CostAsPackage true means the package
                // carries the cost, so TotalCost becomes 0 whenever actual entry costs exist.
                wiRec = dbRoutines.getDataRow("Select CostAsPackage, asGroup from " + mTable + " where UID = @p1", dRow["MatUID"].ToString());// could actually be a group so we need to look in the group table
                if (wiRec != null)
                {
                    tCost = globals.GetBoolean(wiRec["CostAsPackage"]);
                    pCost = globals.GetBoolean(wiRec["AsGroup"]);
                }
            }
        
            // Aggregates the task's non-deleted time entries: how many there are, the total hours,
            // the sum of their labor costs and the sum of their total costs.
            mtRec = dbRoutines.getDataRow("Select count(*) as sCount,sum(coalesce(totalTime,0)) as tTime, sum(coalesce(laborcost, 0)) as tCost, sum(coalesce(TotalCost, 0)) as lTotal from taskdetail where sys_isDeleted = 'false' and taskUID = @p1", dRow["UID"]);
            if (mtRec != null)
            {
                if (globals.GetInt(mtRec["sCount"].ToString()) > 0)
                {
                    dRow["ActualLabor"] = mtRec["tTime"];
                    dRow["ActualTotalCost"] = mtRec["lTotal"];
                    // The average is taken per entry, not per hour. For example, two entries at 20
                    // and 30 give an AvgLaborCost of 25.
                    dRow["AvgLaborCost"] = globals.GetDecimal(mtRec["tCost"].ToString()) / globals.GetInt(mtRec["sCount"].ToString());
                    //update BillHours according to the Billing Status (Based on SMSG Value)
                    if (!globals.IsEmpty(dRow["BillStatusUID"].ToString()))
                    {
                        billstat = dbRoutines.getDataByUID("BillStat", dRow["BillStatusUID"].ToString());
                        if (billstat != null)
                        {
                            // BillType 0 keeps the entered BillHours and 1 copies ScheduledHours.
                            // Any other value uses the hours of billable entries, but only when
                            // that sum is nonzero.
                            if (globals.GetInt(billstat["BillType"]) != 0)
                            {
                                if (globals.GetInt(billstat["BillType"]) == 1) dRow["BillHours"] = dRow["ScheduledHours"];
                                else
                                {
                                    mtRec = dbRoutines.getDataRow("Select sum(coalesce(totalTime,0)) as tTime from taskdetail where sys_isDeleted = 'false' and isBillable = 'true' and taskUID = @p1", dRow["UID"]);
                                    if (mtRec != null)
                                        if (globals.GetDecimal(mtRec["tTime"].ToString()) != 0) dRow["BillHours"] = mtRec["tTime"];
                                }
                            }
                        }
                    }
                    tRec = dbRoutines.GetDataRow("Select BillIncrement, HourRounding from defaults");
                    // Billable hours are split into whole hours (Delta) and a fractional part
                    // (Fraction). Only the fraction is rounded to the BillIncrement step, which is
                    // given in minutes and converted to hours.
                    Delta = globals.GetDecimal(dRow["BillHours"]);
                    Fraction = Delta - System.Math.Truncate(Delta);
                    Delta = System.Math.Truncate(Delta);
                    // For example, a BillIncrement of 15 gives 0.25 hours per step. Despite its
                    // name, minutes holds that step in hours.
                    minutes = (decimal)globals.GetInt(tRec["BillIncrement"]) / 60;
                    roundM = globals.GetInt(tRec["HourRounding"]);
                    // A zero increment, or whole-hour BillHours, leaves BillHours as it is. All of
                    // this rounding happens only when the task has at least one time entry.
                    if (Fraction != 0 && minutes != 0)
                    {
                        // For example, 2.1 hours with a 0.25 step: the step grows 0, then 0.25,
                        // which reaches 0.1, so BillHours becomes 2.25.
                        if (roundM == 0) //round up to the next increment
                        {
                            tInt = 0;
                            while (tInt < Fraction) tInt = tInt + minutes;
                            dRow["BillHours"] = Delta + tInt;
                        }
                        else
                        {
                            // Midpoint rounding, for example with a 0.25 step. For 2.1 the largest
                            // step below 0.1 is 0, and 0.1 is under the 0.125 midpoint, so the
                            // result is 2.0. For 2.2 the fraction 0.2 reaches 0.125, so the result
                            // is 2.25.
                            tInt = 0;
                            while (tInt + minutes < Fraction) tInt = tInt + minutes;
                            if ((Fraction - tInt) >= minutes / 2) tInt = tInt + minutes; //"round at midpoint 2.  if greater than or equal to 1/2 an increment, round up"
                            dRow["BillHours"] = Delta + tInt;

                        }
                    }

                }
            }
            // Decides whether labor is charged under this task's SLA category. When it is not,
            // TotalCharge is forced to 0 below.
            fixedSLA = dbglobals.SLAChargeIt(dRow["SLACATUID"].ToString(), (int)globals.tChargeType.tCTLabor);

            // rptDays is always 1, so the DispatchEndDate computed at the end equals DateIn.
            dRow["rptDays"] = 1;
            dRow["DispatchHours"] = globals.FormatFloat(globals.GetFloat(dRow["ScheduledHours"].ToString()));
            dRow["DispatchHPD"] = dRow["DispatchHours"];//between tRecur and this dispatchHPD is set now for proposal too since it can generate as a recur before it is turned into an order.

            // tInt starts as the hourly labor cost. It becomes the cost base for cost-based
            // commissions below.
            tInt = globals.GetDecimal(dRow["LaborCost"]);
            
            // Actual entry cost wins when it exists; it is zeroed for package-costed material.
            // Otherwise the hourly cost is multiplied by ScheduledHours, or by BillHours when
            // nothing is scheduled. For example, 4 scheduled hours at 20 give 80.
            if (globals.GetDecimal(dRow["ActualTotalCost"]) != 0)
            {
                if (!tCost) dRow["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dRow["ActualTotalCost"].ToString()));
                else dRow["TotalCost"] = 0;
                // With actual costs present, the commission cost base starts from the average
                // entry labor cost, and ActualTotalCost replaces it just below.
                tInt = globals.FormatCurrency(globals.GetDecimal(dRow["AvgLaborCost"].ToString()));
            }
            else
                if (globals.GetDecimal(dRow["ScheduledHours"].ToString()) == 0) dRow["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["LaborCost"].ToString()));
            else dRow["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dRow["ScheduledHours"].ToString()) * globals.GetDecimal(dRow["LaborCost"].ToString()));

            // minutes is reused here as the hourly labor rate, and then as the billed revenue
            // base: rate × BillHours.
            minutes = globals.GetDecimal(dRow["laborRate"]);
            
            if (globals.GetDecimal(dRow["ActualTotalCost"]) != 0)
            {
                // The cost base is the actual entry cost when there is one. Otherwise it is the
                // hourly cost times the same hours chosen for TotalCost.
                tInt = globals.FormatCurrency(globals.GetDecimal(dRow["ActualTotalCost"].ToString()));
            }
            else
                if (globals.GetDecimal(dRow["ScheduledHours"].ToString()) == 0) tInt = tInt * globals.GetDecimal(dRow["BillHours"]);
                else tInt = tInt * globals.GetDecimal(dRow["ScheduledHours"]);
            minutes = minutes * globals.GetDecimal(dRow["BillHours"]);

            // Fixed-price tasks keep their stored TotalCharge. Otherwise the charge is BillHours ×
            // LaborRate, for example 3 × 80 = 240.
            if (fixedSLA)
            {
                if (!globals.GetBoolean(dRow["IsFixed"].ToString()))
                    dRow["TotalCharge"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["LaborRate"].ToString()));
            }
            else dRow["TotalCharge"] = 0;

            // A flat per-hour commission takes precedence. Otherwise the rate is a percentage of
            // the cost base, when the task is cost-based, or of the billed revenue. For example,
            // 10% of 240 gives 24. Sales commission below follows the same rules.
            if (globals.GetDecimal(dRow["TechCommission"].ToString()) != 0)
                dRow["TotalTechcommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["TechCommission"].ToString()));
            else
                if (globals.GetBoolean(dRow["TechCostBased"].ToString())) dRow["TotalTechCommission"] = globals.FormatCurrency(tInt * (globals.GetDecimal(dRow["TechCommissionRate"].ToString()) / 100));
            else dRow["TotalTechCommission"] = globals.FormatCurrency(minutes * (globals.GetDecimal(dRow["TechCommissionRate"].ToString()) / 100));

            if (globals.GetDecimal(dRow["SalesCommission"].ToString()) != 0)
                dRow["TotalSalescommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["SalesCommission"].ToString()));
            else
                if (globals.GetBoolean(dRow["SalesCostBased"].ToString())) dRow["TotalSalesCommission"] = globals.FormatCurrency(tInt * (globals.GetDecimal(dRow["SalesCommissionRate"].ToString()) / 100));
            else dRow["TotalSalesCommission"] = globals.FormatCurrency(minutes * (globals.GetDecimal(dRow["SalesCommissionRate"].ToString()) / 100));

            // A per-hour discount amount takes precedence. Otherwise the discount is a percentage
            // of TotalCharge, for example 5% of 240 gives 12. The partner discount below works the
            // same way.
            if (globals.GetDecimal(dRow["ItemDiscount"].ToString()) != 0)
                dRow["TotalDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["ItemDiscount"].ToString()));
            else dRow["TotalDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalCharge"].ToString()) * (globals.GetDecimal(dRow["ItemDiscountRate"].ToString()) / 100));

            if (globals.GetDecimal(dRow["PartnerDiscount"].ToString()) != 0)
                dRow["TotalPartnerDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["BillHours"].ToString()) * globals.GetDecimal(dRow["PartnerDiscount"].ToString()));
            else dRow["TotalPartnerDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalCharge"].ToString()) * (globals.GetDecimal(dRow["PartnerDiscountRate"].ToString()) / 100));

            // ItemProfit is the per-hour margin, rate minus cost. TotalProfit is the whole-task
            // margin, charge minus cost.
            dRow["ItemProfit"] = globals.FormatCurrency(globals.GetDecimal(dRow["LaborRate"].ToString()) - globals.GetDecimal(dRow["LaborCost"].ToString()));

            dRow["TotalProfit"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalCharge"].ToString()) - globals.GetDecimal(dRow["TotalCost"].ToString()));

            // Prepaid hours are applied only to non-proposal tasks; SetTotals passes IsOrder
            // through negated as this flag.
            if (!IsProposal)
                CustHour.applyPrepaidHours(dRow, false, "", "");


            // With scheduled hours, TimeEnd is TimeStart plus the hours rounded to whole minutes.
            // For example, 09:00 plus 2.5 hours (150 minutes) gives 11:30. With zero hours, the
            // stored TimeEnd is kept.
            TotalHrs = globals.GetFloat(dRow["ScheduledHours"].ToString());
            iMinutes = (int)System.Math.Round(TotalHrs * 60);
            if (TotalHrs != 0)
            {
                sTime = globals.GetTime(dRow["TimeStart"].ToString());
                sTime = sTime.AddMinutes(iMinutes);
                dRow["TimeEnd"] = sTime;
            }

            // Only the hour and minute of TimeEnd are added to DateIn. An end time that passes
            // midnight therefore lands on DateIn at the early-morning time.
            sDate = globals.GetDate(dRow["DATEIN"].ToString());
            sTime = globals.GetTime(dRow["TimeEnd"].ToString());
            sDate = sDate.AddHours(sTime.Hour);
            sDate = sDate.AddMinutes(sTime.Minute);
            dRow["ENDDATETIME"] = sDate;

            sDate = globals.GetDate(dRow["DATEIN"].ToString());
            sTime = globals.GetTime(dRow["TimeStart"].ToString());
            sDate = sDate.AddHours(sTime.Hour);
            sDate = sDate.AddMinutes(sTime.Minute);
            dRow["STARTDATETIME"] = sDate;

            sDate = globals.GetDate(dRow["DATEIN"].ToString());
            if (globals.GetInt(dRow["rptDays"].ToString()) > 0) sDate = sDate.AddDays(globals.GetInt(dRow["rptDays"].ToString()) - 1);
            dRow["DispatchEndDate"] = sDate;
            dRow["rSettings"] = strTest;
            dRow["ModByDispatch"] = false;


        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Refreshes the display-name columns from their UID columns. Three parallel lists hold the
    /// display column, its UID column and the lookup table; CustName is included only when CustUID
    /// is set. Returns the names of the refreshed columns joined by semicolons, with a trailing
    /// semicolon.
    /// </summary>
    private static string UpdateCodes(DataRow dRow)
    {
        string strCol;
        string Comma = "";
        List<string> jList = new List<string>();
        List<string> colList = new List<string>();
        List<string> tList = new List<string>();
        string sMsg = "OrderTask.UpdateCodes " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            jList.Add("SLACategory");
            colList.Add("SLACatUID");
            tList.Add("SLACategory");
            if (!globals.IsEmpty(dRow["CustUID"].ToString()))
            {
                jList.Add("CustName");
                colList.Add("CustUID");
                tList.Add("Cust");
            }
            jList.Add("TaskStatus");
            colList.Add("TaskStatusUID");
            tList.Add("TaskStatus");
            jList.Add("WorkGroup");
            colList.Add("WorkGroupUID");
            tList.Add("WorkGroup");
            jList.Add("PriceBook");
            colList.Add("PriceBookUID");
            tList.Add("PriceBook");
            jList.Add("PayWage");
            colList.Add("PayWageUID");
            tList.Add("PayRoll");
            jList.Add("ServiceItem");
            colList.Add("ServiceItemUID");
            tList.Add("ServiceItem");
            jList.Add("Class");
            colList.Add("ClassUID");
            tList.Add("Classes");
            jList.Add("WhoEdit");
            colList.Add("EditUID");
            tList.Add("SMPUser");


            // Index i pairs entries of the three lists, so they must always be appended together
            // and in the same order.
            for (int i = 0; i < jList.Count; i++)
                dbglobals.UpdateCodeValues(dRow, jList[i], colList[i], tList[i]);

            // An empty or null DateIn defaults to today and is added to the returned column list.
            if (globals.IsEmpty(globals.GetString(dRow["DateIn"].ToString())) || globals.isNullDate(globals.GetString(dRow["DateIn"].ToString())))
            {
                dRow["DateIn"] = System.DateTime.Now.Date;
                jList.Add("DateIn");
            }
            jList.Add("Tech");
            String name;
            // The technician's name is looked up as a user first and as a vendor when that returns
            // an empty name. TaxCode below uses the same fallback, from tax group to tax code.
            name = dbglobals.GetNameByUID("SMPUser", dRow["TechUID"].ToString());
            if (name == "") name = dbglobals.GetNameByUID("Vendor", dRow["TechUID"].ToString());
            dRow["Tech"] = name;
            jList.Add("TaxCode");
            name = dbglobals.GetNameByUID("TaxGroup", dRow["TaxCodeUID"].ToString());
            if (name == "") name = dbglobals.GetNameByUID("TaxCodes", dRow["TaxCodeUID"].ToString());
            dRow["TaxCode"] = name;

            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            jList.Add("FullClassName");

            strCol = "";

            // For example, the result begins "SLACategory;CustName;TaskStatus;" when a customer is
            // set, and ends "FullClassName;".
            for (int i = 0; i < jList.Count; i++)
            {
                strCol = strCol + Comma + jList[i];
                Comma = ";";
            }
            strCol = strCol + ";";

            return strCol;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Callable from T-SQL; returns getLaborCost's result through the output parameter.
    /// </summary>
    [SqlProcedure]
    public static void getLCost(string techUID, string sItemUID, string wItemUID, out decimal result)
    {
        result = getLaborCost(techUID, sItemUID, wItemUID);
    }

    /// <summary>
    /// Resolves a technician's hourly cost. A user's LaborCost is the base, or a vendor's
    /// LaborRate. A pay-wage amount for the wage item overrides it. A service item can then replace
    /// it: always for vendors, and for employees only when the LaborCostOverride default is on.
    /// </summary>
    public static decimal getLaborCost(string techUID, string sItemUID, string wItemUID)
    {
        decimal temp = 0;
        DataRow uRec = null;
        DataRow wRec = null;
        DataRow dRec = null;
        DataRow iRec = null;
        string wUID = "";
        string sUID = "";
        bool isEmployee = false;
        bool costOverride = false;
        decimal lCost= 0;
        decimal sicost = 0;
        List<object> values = new List<object>();
        string sMsg = "OrderTask.getLaborCost " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(sItemUID) + ", " + globals.QuotedStr(wItemUID);

        try
        {
            dRec = dbRoutines.GetDataRow("Select laborCostOverride from defaults");
            costOverride = globals.GetBoolean(dRec["laborCostOverride"]);
            uRec = dbRoutines.getDataByUID("SMPUser", techUID);
            if (uRec != null)
            {
                isEmployee = true;
                lCost = globals.GetDecimal(uRec["LaborCost"]);
            }
            else
            {
                uRec = dbRoutines.getDataByUID("Vendor", techUID);
                if (uRec != null) lCost = globals.GetDecimal(uRec["LaborRate"]);
            }

            // Empty wage or service item arguments fall back to the technician's stored defaults,
            // dPayWageUID and dServiceUID.
            wUID = wItemUID;
            sUID = sItemUID;
            // look for the defaults learned by employee or contractor
            if (uRec != null)
            {
                if (wUID == "") wUID = globals.GetString(uRec["dPayWageUID"]);
                if (sUID == "") sUID = globals.GetString(uRec["dServiceUID"]);
            }

            values.Add(wUID);
            values.Add(techUID);
            // A PayWages row matching both the wage item and the technician replaces the base
            // cost.
            wRec = dbRoutines.getDataRow("Select * from PayWages where PayrollUID = @p1 and TechUID = @p2", values);
            if (wRec != null) lCost = globals.GetDecimal(wRec["WageAmount"]);
            
            // The service item's Cost is loaded only when no wage item applies.
            if (wUID == "" && sUID != "")
            {
                iRec = dbRoutines.getDataByUID("ServiceItem", sUID);
                if (iRec != null) sicost = globals.GetDecimal(iRec["Cost"]);
            }
            // For example, an employee with cost 20 and a service item costing 35 gets 35 when the
            // override is on and 20 when it is off. A vendor given a service item always gets the
            // item cost.
            if (!isEmployee)
            { if (sUID == "") temp = lCost; else temp = sicost; }
            else
            {
                if (sUID == "") temp = lCost;
                else
                { if (costOverride) temp = sicost; else temp = lCost; }
            }

            return temp;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }
    
    /// <summary>
    /// Callable from T-SQL; returns getLaborRate's result through the output parameter.
    /// </summary>
    [SqlProcedure]
    public static void getLRate(string techUID, string sItemUID, string wItemUID, string custUID, decimal cost, string pbUID , out decimal result)
    {
        result = getLaborRate(techUID, sItemUID, wItemUID , custUID, cost, pbUID);
    }

    /// <summary>
    /// Resolves the hourly billing rate. It starts from the technician's LaborRate. A price-book
    /// retail price replaces it when found, or the service item's Retail when there is no price
    /// book. When the customer has UseCustRates set, the customer's LaborRate replaces all of
    /// these.
    /// </summary>
    public static decimal getLaborRate(string techUID, string sItemUID, string wItemUID, string custUID, decimal Cost, string pbUID)
    {
        DataRow dRec = null;
        DataRow tRec = null;
        DataRow rRec = null;
        decimal temp = 0;
        bool useCust=false;
        decimal CustRate =0;
        decimal lRate = 0;
        string sUID = "";
        decimal retail =0 ;
        bool nonTax;
        bool found=false;
        decimal sRate = 0;
        decimal fixedPrice=0;
        decimal cPrice =0;
        bool cFixed =false;
        decimal tRate = 0;
        decimal pRate=0;
        bool tRes=false;
        decimal OSaleRate = 0;
        decimal tsStart = 0;
        decimal tsEnd = 0;
        List<object> values = new List<object>();

        string sMsg = "OrderTask.getLaborRate " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(sItemUID) + ", " + globals.QuotedStr(wItemUID) + ", " + globals.QuotedStr(custUID) + ", " + Cost.ToString() + ", " + globals.QuotedStr(pbUID);

        try
        {
            // The customer row is read only when custUID is not empty, so without a customer the
            // customer rate can never apply.
            if (custUID != "") rRec = dbRoutines.getDataRow("Select useCustRates, LaborRate from cust where uid = @p1", custUID);
            if (rRec != null)
            {
                useCust = globals.GetBoolean(rRec["UseCustRates"]);
                CustRate = globals.GetCurrency(rRec["LaborRate"]);
            }
            dRec = dbRoutines.getDataByUID("SMPUser", techUID);// could also be a subcontractor
            if (dRec != null) //it's a user
            {
                lRate = globals.GetCurrency(dRec["LaborRate"]);
            }
            else
            {
                dRec = dbRoutines.getDataByUID("Vendor", techUID);
                if (dRec != null)
                {
                    lRate = globals.GetCurrency(dRec["LaborRate"]); //set the rate
                }
            }
            sUID = sItemUID;
            //see if this employee/contractor has defaults for service - because we learn after the first time we may not need them
            if (dRec != null) { if (sUID == "") sUID = globals.GetString(dRec["dServiceUID"]); }
            
            // With a price book and a service item, the item's retail price is used. With a price
            // book and no service item, the price book's "Labor" entry is used. Either result
            // applies only when CalcRetailPrice reports it found a price.
            if (pbUID != "" && sUID != "")
            {
                dbglobals.CalcRetailPrice(pbUID, sUID, "", out retail, out nonTax, Cost, false, out found, out cPrice, out fixedPrice, out cFixed, out tRate, out pRate, out tRes, out OSaleRate, out sRate, out tsStart, out tsEnd);
                if (found)
                {
                    lRate = retail;
                }
            }
            else if (pbUID != "" && sUID == "")
            {
                dbglobals.CalcRetailPrice(pbUID, "Labor", "", out retail, out nonTax, Cost, false, out found, out cPrice, out fixedPrice, out cFixed, out tRate, out pRate, out tRes, out OSaleRate, out sRate, out tsStart, out tsEnd);
                if (found)
                {
                    lRate = retail;
                }
            }

            else if (sUID != "")
            {
                tRec = dbRoutines.getDataByUID("ServiceItem", sUID);
                if (tRec != null) lRate = globals.GetCurrency(tRec["Retail"]);
            }

            // For example, a technician rate of 75 and a price-book retail price of 90 give 90,
            // unless the customer uses its own rates, say 85, which then wins.
            if (!useCust) temp = lRate;
            else temp = CustRate;

            return temp;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }
    #endregion Order Task public static

    #region Order Task public static - Called from Service and Install
    /// <summary>
    /// Fills a new task row from its technician, pay wage, service item, price book and customer.
    /// It sets Tech, IsSub, LaborCost, LaborRate, NonTaxable, commissions and discounts. Callers
    /// copy other data into the row before calling and may override fields after it.
    /// </summary>
    public static void InitRec(DataRow dRow, DataRow dCust)
    {
        DataRow dRec = null;
        DataRow wRec = null;
        DataRow tRec = null;
        DataRow imRec = null;
        decimal tRate;
        bool nontax = false;
        bool found;

        decimal _com = 0, _salcom = 0;
        bool _commissions = false;
        bool _salescommissions = false;
        decimal _idiscount = 0, _pdiscount = 0;

        decimal _commissionRate = 0, _SalesCommissionRate = 0;
        decimal _itemDiscountRate = 0, _partnerDiscountRate = 0;
        List<object> values = new List<object>();

        string sMsg = "OrderTask.InitRec " + globals.QuotedStr(dRow["UID"].ToString());
        if (dCust != null) sMsg = sMsg + ", " + globals.QuotedStr(dCust["UID"].ToString());

        try
        {
            // An employee supplies Tech, LaborCost and LaborRate. A vendor supplies only
            // LaborCost, taken from its LaborRate, so LaborRate keeps whatever the row already
            // had.
            dRec = dbRoutines.getDataByUID("SMPUser", dRow["TechUID"].ToString());
            if (dRec != null)
            {
                dRow["Tech"] = dRec["Name"].ToString();
                dRow["LaborCost"] = dRec["LaborCost"];
                dRow["LaborRate"] = dRec["LaborRate"];
                dRow["IsSub"] = false;
            }
            else
            {
                dRec = dbRoutines.getDataByUID("Vendor", dRow["TechUID"].ToString());
                if (dRec != null)
                {
                    dRow["IsSub"] = true;
                    dRow["LaborCost"] = dRec["LaborRate"];
                }
            }
            if (dRec != null)
            {
                // The technician's default service item fills only an empty ServiceItemUID, but
                // PayWageUID is always replaced by the technician's default.
                if (globals.IsEmpty(dRow["ServiceItemUID"])) dRow["ServiceItemUID"] = dRec["dServiceUID"];
                dRow["PayWageUID"] = dRec["dPayWageUID"];
            }

            values.Add(dRow["PayWageUID"]);
            values.Add(dRow["TechUID"]);
            // A PayWages row for that wage item and technician overrides LaborCost. Without a wage
            // item, a service item's Cost is used instead.
            wRec = dbRoutines.getDataRow("Select * from PayWages where PayrollUID = @p1 and TechUID = @p2", values);
            if (wRec != null) dRow["LaborCost"] = wRec["WageAmount"];
            if (globals.IsEmpty(dRow["PayWageUID"].ToString()) && !globals.IsEmpty(dRow["ServiceItemUID"].ToString()))
            {
                imRec = dbRoutines.getDataByUID("ServiceItem", dRow["ServiceitemUID"].ToString());
                if (imRec != null) dRow["LaborCost"] = imRec["Cost"];
            }

            tRec = dbRoutines.GetDataRow("Select taxlabor from defaults");
            // The labor tax default sets the starting NonTaxable value. A price-book or
            // service-item lookup below can replace it.
            nontax = (!globals.GetBoolean(tRec["taxLabor"].ToString()));

            // Rate precedence: the customer's rate when UseCustomRates is set and a customer row
            // exists, then a price-book price for the service item, then the price book's "Labor"
            // entry, then the service item's Retail.
            if (globals.GetBoolean(dRow["UseCustomRates"].ToString()) && dCust != null) dRow["LaborRate"] = dCust["LaborRate"];
            else
                if (!globals.IsEmpty(dRow["PriceBookUID"].ToString()) && !globals.IsEmpty(dRow["ServiceItemUID"].ToString()))
            {
                // The commission and discount values come only from these price-book calls. On the
                // customer-rate and service-item paths, those fields are written as 0 below.
                dbglobals.CalcRetailPrice(dRow["PriceBookUID"].ToString(), dRow["ServiceItemUID"].ToString(), "", out tRate, out nontax, globals.GetDecimal(dRow["LaborCost"].ToString()), false, out found, out _commissionRate, out _com, out _commissions, out _SalesCommissionRate, out _salcom, out _salescommissions, out _itemDiscountRate, out _idiscount, out _partnerDiscountRate, out _pdiscount);
                if (found)
                {
                    dRow["LaborRate"] = tRate;
                    dRow["NonTaxable"] = nontax;
                }
            }
            else if ((!globals.IsEmpty(dRow["PriceBookUID"].ToString())) && globals.IsEmpty(dRow["ServiceItemUID"].ToString()))
            {
                dbglobals.CalcRetailPrice(dRow["PriceBookUID"].ToString(), "Labor", "", out tRate, out nontax, globals.GetDecimal(dRow["LaborCost"].ToString()), false, out found, out _commissionRate, out _com, out _commissions, out _SalesCommissionRate, out _salcom, out _salescommissions, out _itemDiscountRate, out _idiscount, out _partnerDiscountRate, out _pdiscount);
                if (found)
                {
                    dRow["NonTaxable"] = nontax;
                    dRow["LaborRate"] = tRate;
                }
            }

            else if (!globals.IsEmpty(dRow["ServiceItemUID"].ToString()))
            {
                dRec = dbRoutines.getDataByUID("ServiceItem", dRow["ServiceItemUID"].ToString());
                if (dRec != null)
                {
                    nontax = globals.GetBoolean(dRec["nonTaxable"]);
                    dRow["LaborRate"] = dRec["Retail"];
                }
            }

            // Out parameters are always assigned by the called method, so after a price-book call
            // nontax holds what it returned even when no price was found.
            dRow["NonTaxable"] = nontax;
            dRow["TechCommissionRate"] = _commissionRate;
            dRow["TechCommission"] = _com;
            dRow["TechCostBased"] = _commissions;
            dRow["SalesCommissionRate"] = _SalesCommissionRate;
            dRow["SalesCommission"] = _salcom;
            dRow["SalesCostBased"] = _salescommissions;
            dRow["ItemDiscountRate"] = _itemDiscountRate;
            dRow["ItemDiscount"] = _idiscount;
            dRow["PartnerDiscountRate"] = _partnerDiscountRate;
            dRow["PartnerDiscount"] = _pdiscount;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }
    #endregion  Order Task public static - Called from service and install routines

    #region Order Task private static
    /// <summary>
    /// Marks an order task for publishing, in memory only; SetTotals saves it with the full row
    /// write. This applies only when the task's OrderUID is a service, install or invoice,
    /// automatic dispatch publishing is on, and the task is new or a scheduling field changed. It
    /// never clears Publish.
    /// </summary>
    private static void SetPublish(DataRow dRow, DataRow dOld)
    {
        string sMsg = "OrderTask.SetPublish " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            DataRow tempRec = dbRoutines.GetDataRow("Select AutoPublishDispatch from defaults");
            DataRow tRec = null;
            string oUID = "";
            // Without a defaults row, the publish flag is left untouched.
            if (tempRec == null) return;
            if (!globals.IsEmpty(dRow["OrderUID"].ToString()))
            {
                oUID = dRow["OrderUID"].ToString();
                tRec = dbRoutines.getDataRow("Select UID from service where UID = @p1 union select UID from install where UID = @p1 union select UID from invoice where UID = @p1", oUID);
                if (tRec != null)
                {
                    // For a new task every condition is met. On update, a change to hours, date,
                    // start time, technician, order or customer triggers publishing.
                    if (dOld == null || (globals.GetDecimal(dOld["ScheduledHours"].ToString()) != globals.GetDecimal(dRow["ScheduledHours"].ToString()) ||
                        (globals.GetDate(dRow["DateIn"].ToString()) != globals.GetDate(dOld["DateIn"].ToString())) ||
                        (globals.GetDateTime(dRow["StartDateTime"].ToString()) != globals.GetDateTime(dOld["StartDateTime"].ToString())) ||
                        (dRow["TechUID"].ToString() != dOld["TechUID"].ToString()) ||
                        (dRow["OrderUID"].ToString() != dOld["OrderUID"].ToString()) ||
                        (dRow["CustUID"].ToString() != dOld["CustUID"].ToString())
                        ))
                    {
                        if (globals.GetBoolean(tempRec["AutoPublishDispatch"].ToString()) && !globals.GetBoolean(dRow["Publish"].ToString()))
                        {
                            dRow["Publish"] = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sets the export flags, qbExport and qbBillExport, from the accounting-link setup. It only
    /// ever sets them to true, and it always saves both columns, even when neither changed.
    /// </summary>
    private static void SetQBExport(DataRow dRow, DataRow dOld)
    {
        string sMsg = "OrderTask.SetQBExport " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            DataRow tempRec = dbRoutines.GetDataRow("Select TechTime, InvBills, exportOrderBills from SMPLinkSetup");
            DataRow dControl = dbRoutines.GetDataRow("select manualTaskExport from defaults");
            // Without either setup row, nothing is flagged or saved.
            if (tempRec == null || dControl == null) return;
            // For a new task, or a change to any billing-relevant field, the time export is
            // flagged when tech-time export is on and manual task export is off. The bill export
            // is flagged when either bill option is on.
            if (dOld == null || !globals.CompFields(dRow, dOld, "TechUID") || !globals.CompFields(dRow, dOld, "OrderUID") || !globals.CompFields(dRow, dOld, "DateIn") || !globals.CompFields(dRow, dOld, "CustUID") || !globals.CompFields(dRow, dOld, "ScheduledHours") || !globals.CompFields(dRow, dOld, "SLACatUID") || !globals.CompFields(dRow, dOld, "PaywageUID") || !globals.CompFields(dRow, dOld, "ServiceItemUID"))
            {
                if (globals.GetBoolean(tempRec["TechTime"].ToString()) && !globals.GetBoolean(dControl["ManualTaskExport"].ToString())) dRow["QBExport"] = true;
                if (globals.GetBoolean(tempRec["InvBills"].ToString()) || globals.GetBoolean(tempRec["ExportOrderBills"].ToString())) dRow["QBBillExport"] = true;
            }
            else if (!globals.CompFields(dRow, dOld, "TotalCost"))
                if (globals.GetBoolean(tempRec["InvBills"].ToString()) || globals.GetBoolean(tempRec["ExportOrderBills"].ToString())) dRow["QBBillExport"] = true;
            // Both flag columns are saved here, because this runs after SetTotals has already
            // saved the row.
            dbRoutines.UpdateTable(dRow, "orderTask", "qbExport;qbBillExport");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }
    #endregion Order Task private static
}
