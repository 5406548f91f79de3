/*
 * CLR triggers and procedures keep rows of the OrderMat, PropMat, RecurMat and ROMat tables in
 * step with their computed totals, detail-table records, package members and CustEquip links. Each
 * trigger walks the inserted or deleted rows and recalculates each one through SetTotals, which
 * computes totals, fills code names, writes the row and updates its detail record. It also gathers
 * the parent OrderUID values, which are subtotaled at the end and re-totaled when money or tax
 * fields moved. Packages link members through PackDetail, and flag changes on a package are pushed
 * to its members and repriced by updatePackageItems. Other public methods price a line from
 * inventory, vendor items, packages and price books, remove lines and allocate stock.
 */
using System;
using System.Data;
using System.Data.SqlClient; 
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

 

/// <summary>
/// All members are static and the class holds no fields, so each trigger or procedure call works
/// only with its own locals and the rows it reads from the database.
/// </summary>
public class OrderMat
{

    /// <summary>
    /// Returns a semicolon-separated list of column names, each of which is written by code in this
    /// class: Cost, Retail and TotalCost by calcRepostValues or CalcMatValues, the retail, profit,
    /// labor and discount totals by GetMatRecordTotals, and hasJit and hasAllocated by the OrderMat
    /// trigger.
    /// </summary>
    public static string GetFList() {
        return "Cost;Retail;TotalRetail;TotalCost;ItemProfit;TotalProfit;TotalLaborHours;TotalDiscount;hasJit;hasAllocated";
    }

    /// <summary>
    /// Runs once per INSERT, UPDATE or DELETE statement on Ordermat, so the inserted and deleted
    /// sets may hold many rows. uList gathers each distinct OrderUID the statement touched.
    /// doUpdate becomes true, and stays true, once any row shows a money or tax change. After the
    /// row loop every gathered order is subtotaled, and when doUpdate is set every one of them also
    /// gets its header totals recalculated, not only the order whose line changed.
    /// </summary>
    [SqlTrigger (Name="OrderMatTableUpdate", Target="Ordermat", Event="FOR INSERT, UPDATE, DELETE")]
    public static void OrderMatTableUpdate() {
        const string pTable = "OrderMat";
        List<string> uList = new List<string>(); 
        DataRow oDRow = null;
        bool doUpdate = false;
        DataSet uSet = null;
        List<object> args = new List<object>();
        DateTime fyear;
        int ryear, rmonth, rday, fmonth, fday;
        DateTime fsdate;
        DataRow tRow = null;
        bool calcY = false; 
        DataRow dRow;
        const string rName = "OrderMat.OrderMatTableUpdate ";
        try {
            // fyear is the cutoff date used further down when invoiced links are flagged for COGS;
            // by default it is the first day of the current calendar year.
            fyear = new DateTime(System.DateTime.Now.Year, 1, 1);
            // Defaults is read as a single row; its RollYTD flag decides whether the cutoff is
            // moved to the fiscal-year start.
            tRow = dbRoutines.GetDataRow("Select RollYTD, FiscalYear from Defaults"); 
            calcY = globals.GetBoolean(tRow["RollYTD"].ToString()); 
            // With RollYTD set, the cutoff becomes the latest fiscal-year start on or before
            // today: the month and day come from Defaults.FiscalYear and the year is the current
            // one. For example, a fiscal start in month 7, seen in month 3, still lies ahead, so
            // the year is stepped back by one; seen in month 9 it stays in the current year.
            if (calcY) {
                ryear = System.DateTime.Now.Year; 
                rmonth = System.DateTime.Now.Month;
                rday=  System.DateTime.Now.Day;
                fsdate = globals.GetDate(tRow["FiscalYear"].ToString());
                fmonth = fsdate.Month;
                fday = fsdate.Day;
                fyear = new DateTime(ryear, fmonth, fday);
                if (fyear > DateTime.Now.Date) fyear = new DateTime(ryear - 1, fmonth, fday);
            } 
            // The trigger context tells which statement fired; insert and update share one branch,
            // delete has its own.
            SqlTriggerContext triggContext = SqlContext.TriggerContext;
            // On delete only the deleted set exists, and each removed line takes its OrderDetail
            // record, OrderPack rows, CustEquip links and their MatLinkD rows with it.
            if (triggContext.TriggerAction == TriggerAction.Delete) {
                uSet = dbRoutines.GetDeletedDataSet(pTable); 
                if (uSet != null) {
                    foreach (DataRow dr in uSet.Tables["Table"].Rows) {
                        // The full removed row is fetched by its UID so the package flags, totals
                        // and OrderUID below can be read from it.
                        oDRow = dbRoutines.GetDeletedRow(dr["UID"].ToString(), pTable);
                        //remove orderDetail entry
                        dbRoutines.execQuery(" Delete from OrderDetail where DetailUID =@p1 ",  oDRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderPack where PackDetail = @p1", oDRow["UID"]);
                        // MatLinkD rows are removed before CustEquip because their selection finds
                        // the link UIDs in CustEquip by MatUID; once the links are gone that
                        // subquery would match nothing.
                        dbRoutines.execQuery("Delete from MatLinkD where MatLinkUID in (Select UID from CustEQuip where MatUID = @p1)", oDRow["UID"]); 
                        dbRoutines.execQuery("Delete from CustEquip where MatUID = @p1", oDRow["UID"]);
                        // A group package owns its members, so its services, tasks and member
                        // lines (PackDetail equal to this UID) are deleted too. A package that is
                        // not a group but carried the cost clears CostAsPackage on its members and
                        // reprices them through updatePackageItems, so they take back their own
                        // costs from links or inventory.
                        if (globals.GetBoolean(oDRow["IsPackage"].ToString())) {
                            if (globals.GetBoolean(oDRow["asGroup"].ToString())) {
                                dbRoutines.execQuery("Delete from OrderServices where MatUID = @p1", oDRow["UID"]);
                                dbRoutines.execQuery("Delete from OrderTask where MatUID = @p1 ", oDRow["UID"]); 
                                dbRoutines.execQuery("Delete from OrderMat where PackDetail = @p1", oDRow["UID"]);
                            } else if (globals.GetBoolean(oDRow["CostAsPackage"].ToString())) {
                                dbRoutines.execQuery("update orderMat set CostAsPackage = 'false' where PackDetail = @p1", oDRow["UID"]);
                                updatePackageItems(oDRow["UID"].ToString(), pTable); 
                            } 
                        }
                        // Removing a line with a nonzero TotalRetail or TotalCost means the order
                        // header totals must be recomputed; a line with both at zero does not set
                        // the flag.
                        if (!doUpdate) doUpdate = (globals.GetDecimal(oDRow["TotalRetail"].ToString()) != 0
                                                || globals.GetDecimal(oDRow["TotalCost"].ToString()) != 0);
                        // IndexOf keeps each OrderUID once, so a statement that deletes several
                        // lines of one order subtotals that order only once.
                        if (uList.IndexOf(oDRow["OrderUID"].ToString()) == -1) uList.Add(oDRow["OrderUID"].ToString()); 
                    }
                }
            } else if (triggContext.TriggerAction == TriggerAction.Update || triggContext.TriggerAction == TriggerAction.Insert) {
                // Each inserted row is handled on its own, and all changes to its totals are made
                // on the in-memory dRow before being written.
                uSet = dbRoutines.GetInsertedDataSet(pTable); 
                foreach (DataRow dr in uSet.Tables["Table"].Rows) {
                    dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), pTable);
                    // hasAllocated and hasJit are true when any CustEquip link for this line has
                    // LinkStatusCode 13 or 9 respectively. They are set on dRow before SetTotals
                    // so that they are part of the row that SetTotals writes back.
                    tRow = dbRoutines.getDataRow("Select top(1) UID from CustEquip where LinkStatusCode = 13 and matuid = @p1", dRow["UID"]);
                    dRow["hasAllocated"] = (tRow != null); 
                    tRow = dbRoutines.getDataRow("Select top(1) UID from CustEquip where LinkStatusCode = 9 and matuid = @p1", dRow["UID"]);
                    dRow["hasJit"] = (tRow != null); 
                    // SetTotals recomputes costs and totals on dRow, writes it, and updates its
                    // OrderDetail record; isOrder true adds ItemStatus to the code lookups and
                    // IsRO false goes to the detail update.
                    SetTotals(dRow, pTable, true, false);
                    // oDRow is null when no deleted row matches the UID, as on an insert; the
                    // branches below tell an insert from an update that way.
                    oDRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), pTable); 
                    if (oDRow != null) {
                        // When any of Cost, DateIn, LineNumber or ItemDesc changed, the links in
                        // status 9 or 13 are brought in line with the new values; only the links
                        // that differ in one of the four columns are written, each with a
                        // four-column update.
                        if (!globals.CompFields(dRow, oDRow, "Cost") || !globals.CompFields(dRow, oDRow, "DateIn")
                            || !globals.CompFields(dRow, oDRow, "LineNumber") || !globals.CompFields(dRow, oDRow, "ItemDesc") ) {
                            uSet = dbRoutines.getDataSet("Select UID, ItemCost, DateAdded, ItemDesc, LineNumber from CustEquip where Matuid = @p1 and (LinkStatusCode = 9 or LInkStatusCode = 13)", dRow["UID"]);
                            foreach (DataRow cr in uSet.Tables["Table"].Rows) {
                                if (!cr["ItemCost"].Equals(dRow["Cost"]) || !cr["DateAdded"].Equals(dRow["DateIn"]) || !cr["ItemDesc"].Equals(dRow["ItemDesc"])
                                || !cr["LineNumber"].Equals(dRow["LineNumber"])) {
                                        cr["ItemCost"] = dRow["Cost"];
                                        cr["DateAdded"] = dRow["DateIn"];
                                        cr["ItemDesc"] = dRow["ItemDesc"];
                                        cr["LineNumber"] = dRow["LineNumber"];
                                        dbRoutines.UpdateTable(cr, "CustEquip", "ItemCost;DateAdded;ItemDesc;LineNumber");
                                }
                            }
                            // Invoiced links for this line (dUID) that are not yet flagged for
                            // COGS, have a GL account and were invoiced on or after fyear are
                            // flagged. The same is done for the parent package line when this line
                            // sits inside a package, since its PackDetail is not empty.
                            args.Clear();
                            args.Add(dRow["uid"]);
                            args.Add(fyear);
                            dbRoutines.execQuery("update a set a.doCogs = 'true' from orderinvlink a where coalesce(a.doCogs, 'false') = 'false' and a.dUID = @p1 and coalesce(len(a.GLID), 0) > 0 and a.InvoicedDate >= @p2", args);
                            if (!globals.IsEmpty(dRow["packdetail"].ToString())) {
                                args.Clear();
                                args.Add(dRow["packdetail"]);
                                args.Add(fyear);
                                dbRoutines.execQuery("update a set a.doCogs = 'true' from orderinvlink a where coalesce(a.doCogs, 'false') = 'false' and a.dUID = @p1 and coalesce(len(a.GLID), 0) > 0 and a.InvoicedDate >= @p2", args);
                            }
                        }
                        // A change of Cost or CostOverride resets link costs. With the override
                        // on, every link takes the line's Cost; with it off, each link takes the
                        // ItemCost of its MatDetail row. The itemCost <> filter leaves links that
                        // already match untouched.
                        if (!globals.CompFields(dRow, oDRow, "Cost") || !globals.CompFields(dRow, oDRow, "CostOverride")) {
                            if (globals.GetBoolean(dRow["CostOverride"].ToString()))
                                dbRoutines.execQuery("update a set a.itemCost = b.cost from custequip a, ordermat b where a.matuid = b.uid and b.UID = @p1 and a.itemCost <> b.Cost", dRow["UID"].ToString());
                            else
                                dbRoutines.execQuery("update a set a.itemCost = b.itemcost from custequip a, matdetail b where a.matdetailuid = b.uid and a.matUID = @p1 and a.itemCost <> b.itemCost", dRow["UID"].ToString());
                        }
                        // On update, doUpdate is set when any of TotalRetail, TotalCost,
                        // TotalDiscount or TotalPartnerDiscount differs from the old row, or
                        // NonTaxable flipped. For a charged, non-fixed line with Retail 10,
                        // raising Quantity from 2 to 3 moves TotalRetail from 20 to 30 and sets
                        // the flag.
                        if (!doUpdate) doUpdate = !(globals.GetDecimal(oDRow["TotalRetail"].ToString()) == globals.GetDecimal(dRow["TotalRetail"].ToString())
                                                    && globals.GetDecimal(oDRow["TotalCost"].ToString()) == globals.GetDecimal(dRow["TotalCost"].ToString())
                                                    && globals.GetDecimal(oDRow["TotalDiscount"].ToString()) == globals.GetDecimal(dRow["TotalDiscount"].ToString()) 
                                                    && globals.GetDecimal(oDRow["TotalPartnerDiscount"].ToString()) == globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()))
                                                    || globals.GetBoolean(oDRow["NonTaxable"].ToString()) != globals.GetBoolean(dRow["NonTaxable"].ToString());
                        if (uList.IndexOf(oDRow["OrderUID"].ToString()) == -1) uList.Add(oDRow["OrderUID"].ToString());
                        // A change of AsGroup or CostAsPackage on this line is copied to every
                        // line whose PackDetail points at it. args is rebuilt before each query
                        // because both queries take the new flag as @p1 and this UID as @p2.
                        args.Clear();
                        args.Add(dRow["AsGroup"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString()))
                            dbRoutines.execQuery("update ordermat set asGroup = @p1 where packDetail = @p2", args);
                        args.Clear();
                        args.Add(dRow["CostAsPackage"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString()))
                            dbRoutines.execQuery("update ordermat set costAsPackage = @p1 where packDetail = @p2", args);
                        // When either flag changed on a package, its members are repriced and its
                        // tasks and services get a self-assigning update, which changes no data
                        // but counts as an update of those rows for any trigger on OrderTask and
                        // OrderServices.
                        if (globals.GetBoolean(dRow["IsPackage"].ToString()) && (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString())
                            || (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString())))) {
                            updatePackageItems(dRow["UID"].ToString(), pTable);
                            dbRoutines.execQuery("update ordertask set uid = uid where matUID = @p1", dRow["UID"]);
                            dbRoutines.execQuery("update orderservices set uid = uid where matUID = @p1", dRow["UID"]);
                        } 
                    } else {
                        // A new line forces header recalculation only when it carries a nonzero
                        // TotalRetail or TotalCost; a zero-valued insert is only subtotaled.
                        if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                              || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0);
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                    }
                    // Every package row, whether inserted or updated, touches its tasks and
                    // services with the same no-change update.
                    if (globals.GetBoolean(dRow["IsPackage"])) {
                        dbRoutines.execQuery("update ordertask set uid = uid where matUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("update orderservices set uid = uid where matUID = @p1", dRow["UID"]);
                    } 
                    // A breakout member of a group package rewrites its parent package row with
                    // UID = UID; the data stays the same but the write counts as an update of the
                    // parent row for any trigger on OrderMat.
                    if (!globals.GetBoolean(dRow["isPackage"].ToString()) 
                        && globals.GetBoolean(dRow["IsBreakout"].ToString()) && globals.GetBoolean(dRow["AsGroup"].ToString())) {
                        dbRoutines.execQuery("update ordermat set UID = UID where UID = @p1", dRow["PackDetail"]); 
                    }
                }
            }
            // Runs once per distinct OrderUID after all rows are done: UpdateMaster recalculates
            // order and invoice totals only when doUpdate is set, while the OrderDetail subtotals
            // are refreshed for every order in the list.
            for (int i =0; i <uList.Count; i++) {
                if (doUpdate) UpdateMaster(uList[i]);
                dbglobals.SubtotalDetails("OrderDetail", uList[i]);
            }
        } catch (Exception ex) {
            // Each failure is logged under rName with its message and then thrown again, so the
            // error reaches the statement that fired the trigger.
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex; 
        }
    }

    /// <summary>
    /// Same flow as the OrderMat trigger for Propmat, with PropDetail, PropPack, PropServices and
    /// PropTask in place of the order tables. There are no CustEquip links, link syncing or COGS
    /// flags here, and changed totals go to Proposal.CalcProposalTotals instead of UpdateMaster.
    /// </summary>
    [SqlTrigger(Name = "PropMatTableUpdate", Target = "Propmat", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PropMatTableUpdate() {
        const string pTable = "propMat";
        List<string> uList = new List<string>(); 
        DataSet uSet = null;
        List<object> args = new List<object>();
        DataRow oDRow = null;
        bool doUpdate = false;
        bool estimated;
        DataRow dRow; 
        SqlTriggerContext triggContext = SqlContext.TriggerContext;
        const string rName = "OrderMat.PropMatTableUpdate ";
        try {
            if (triggContext.TriggerAction == TriggerAction.Delete) {
                uSet = dbRoutines.GetDeletedDataSet(pTable);
                if (uSet != null) {
                    foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                        dRow = dbRoutines.GetDeletedRow(tRow["UID"].ToString(), pTable);
                        // Each deleted line takes its PropDetail and PropPack rows; a group
                        // package also takes its services, tasks and member lines, while a
                        // cost-carrying package that is not a group releases the cost to its
                        // members.
                        dbRoutines.execQuery("Delete from PropDetail where DetailUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from PropPack where PackDetail = @p1", dRow["UID"]);
                        if (globals.GetBoolean(dRow["IsPackage"].ToString())) {
                            if (globals.GetBoolean(dRow["asGroup"].ToString())) {
                                dbRoutines.execQuery("Delete from PropServices where MatUID = @p1", dRow["UID"]);
                                dbRoutines.execQuery("Delete from PropTask where MatUID = @p1 ", dRow["UID"]);
                                dbRoutines.execQuery("Delete from PropMat where PackDetail = @p1", dRow["UID"]);
                            } else if (globals.GetBoolean(dRow["CostAsPackage"].ToString())) {
                                dbRoutines.execQuery("update PropMat set CostAsPackage = 'false' where PackDetail = @p1", dRow["UID"]);
                                updatePackageItems(dRow["UID"].ToString(), "PropMat");
                            }
                        }
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                        // A removed line with a nonzero TotalRetail or TotalCost forces proposal
                        // totals to be recomputed at the end.
                        if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                                   || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0);
                    }
                }
            } else if (triggContext.TriggerAction == TriggerAction.Update || triggContext.TriggerAction == TriggerAction.Insert) {
                uSet = dbRoutines.GetInsertedDataSet(pTable);
                foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                    dRow = dbRoutines.GetInsertedRow(tRow["UID"].ToString(), pTable);
                    // isOrder false leaves ItemStatus out of the code lookups, and IsRO is passed
                    // as true here, which reaches OrderDetail.UpdateDetailRecord for the
                    // PropDetail record.
                    SetTotals(dRow, "PropMat", false, true);
                    oDRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), pTable);
                    if (oDRow != null) {
                        // Same change test as the order trigger: any of the four totals differing
                        // from the old row, or NonTaxable flipped, sets doUpdate for the whole
                        // statement.
                        if (!doUpdate) doUpdate = !(globals.GetDecimal(oDRow["TotalRetail"].ToString()) == globals.GetDecimal(dRow["TotalRetail"].ToString())
                                                  && globals.GetDecimal(oDRow["TotalCost"].ToString()) == globals.GetDecimal(dRow["TotalCost"].ToString())
                                                  && globals.GetDecimal(oDRow["TotalDiscount"].ToString()) == globals.GetDecimal(dRow["TotalDiscount"].ToString())
                                                  && globals.GetDecimal(oDRow["TotalPartnerDiscount"].ToString()) == globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()))
                                                  || globals.GetBoolean(oDRow["NonTaxable"].ToString()) != globals.GetBoolean(dRow["NonTaxable"].ToString());
                        if (uList.IndexOf(oDRow["OrderUID"].ToString()) == -1) uList.Add(oDRow["OrderUID"].ToString());
                        // Flag changes go down to the member lines, and a package whose AsGroup or
                        // CostAsPackage changed is repriced and has its tasks and services
                        // touched.
                        args.Clear();
                        args.Add(dRow["AsGroup"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString()))
                            dbRoutines.execQuery("update propmat set asGroup = @p1 where packDetail = @p2", args);
                        args.Clear();
                        args.Add(dRow["CostAsPackage"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString()))
                            dbRoutines.execQuery("update propmat set costAsPackage = @p1 where packDetail = @p2", args);
                        if (globals.GetBoolean(dRow["IsPackage"].ToString()) && (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString())
                            || (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString())))) {
                            updatePackageItems(dRow["UID"].ToString(), "PropMat");
                            dbRoutines.execQuery("update proptask set uid = uid where matUID = @p1", dRow["UID"]);
                            dbRoutines.execQuery("update propservices set uid = uid where matUID = @p1", dRow["UID"]);
                        } 
                    } else {
                        // On insert, a line with a nonzero TotalRetail or TotalCost forces
                        // proposal totals. A new package touches its tasks and services here,
                        // while an updated package does so only when its flags changed.
                        if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                                || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0);
                        if (globals.GetBoolean(dRow["IsPackage"])) {
                            dbRoutines.execQuery("update proptask set uid = uid where matUID = @p1", dRow["UID"]);
                            dbRoutines.execQuery("update propservices set uid = uid where matUID = @p1", dRow["UID"]);
                        }
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString()); 
                    }
                }
            }
            // Every proposal in uList is re-totaled when doUpdate is set and has its PropDetail
            // subtotals refreshed in all cases.
            for (int i = 0; i < uList.Count; i++) {
                if (doUpdate) Proposal.CalcProposalTotals(uList[i], out estimated);
                dbglobals.SubtotalDetails("PropDetail", uList[i]);
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Same flow for Recurmat with the Recur tables; changed totals go to
    /// Invoice.CalcRecurringTotals. Unlike the OrderMat and PropMat triggers, the old row is
    /// fetched before SetTotals and the OrderUID on update is taken from the new row.
    /// </summary>
    [SqlTrigger(Name = "RecurMatTableUpdate", Target = "Recurmat", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RecurMatTableUpdate() {
        const string pTable = "RecurMat";
        List<string> uList = new List<string>(); 
        DataSet uSet; 
        bool depositUpdate, doUpdate = false;
        DataRow oDRow = null;
        List<object> args = new List<object>(); 
        DataRow dRow;
        SqlTriggerContext triggContext = SqlContext.TriggerContext;
        const string rName = "OrderMat.RecurMatTableUpdate ";
        try {
            if (triggContext.TriggerAction == TriggerAction.Delete) {
                uSet = dbRoutines.GetDeletedDataSet(pTable);
                if (uSet != null) {
                    foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                        dRow = dbRoutines.GetDeletedRow(tRow["UID"].ToString(), pTable);
                        // Each deleted line takes its RecurDetail and RecurPack rows; package
                        // flags then decide whether members are deleted or released from the
                        // package cost.
                        dbRoutines.execQuery("Delete from RecurDetail where DetailUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from RecurPack where PackDetail = @p1", dRow["UID"]);
                        if (globals.GetBoolean(dRow["IsPackage"].ToString())) {
                            if (globals.GetBoolean(dRow["asGroup"].ToString())) {
                                dbRoutines.execQuery("Delete from RecurServices where MatUID = @p1", dRow["UID"]);
                                dbRoutines.execQuery("Delete from RecurTask where MatUID = @p1 ", dRow["UID"]);
                                dbRoutines.execQuery("Delete from RecurMat where PackDetail = @p1", dRow["UID"]);
                            } else if (globals.GetBoolean(dRow["CostAsPackage"].ToString())) {
                                dbRoutines.execQuery("update RecurMat set CostAsPackage = 'false' where PackDetail = @p1", dRow["UID"]);
                                updatePackageItems(dRow["UID"].ToString(), pTable);
                            }
                        }
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                        if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                                 || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0);
                    }
                }
            } else if (triggContext.TriggerAction == TriggerAction.Update || triggContext.TriggerAction == TriggerAction.Insert) {
                uSet = dbRoutines.GetInsertedDataSet(pTable);
                foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                    dRow = dbRoutines.GetInsertedRow(tRow["UID"].ToString(), pTable);
                    oDRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), pTable);
                    // isOrder and IsRO are both false: no ItemStatus lookup, and the RecurDetail
                    // record is written with IsRO false.
                    SetTotals(dRow, "RecurMat", false, false);
                    if (oDRow != null) {
                        // Same change test as the other triggers: any of the four totals
                        // differing, or NonTaxable flipped, sets doUpdate.
                        if (!doUpdate) doUpdate = !(globals.GetDecimal(oDRow["TotalRetail"].ToString()) == globals.GetDecimal(dRow["TotalRetail"].ToString())
                                                      && globals.GetDecimal(oDRow["TotalCost"].ToString()) == globals.GetDecimal(dRow["TotalCost"].ToString())
                                                      && globals.GetDecimal(oDRow["TotalDiscount"].ToString()) == globals.GetDecimal(dRow["TotalDiscount"].ToString())
                                                      && globals.GetDecimal(oDRow["TotalPartnerDiscount"].ToString()) == globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()))
                                                      || globals.GetBoolean(oDRow["NonTaxable"].ToString()) != globals.GetBoolean(dRow["NonTaxable"].ToString());
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                        args.Clear();
                        args.Add(dRow["AsGroup"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString()))
                            dbRoutines.execQuery("update recurmat set asGroup = @p1 where packDetail = @p2", args);
                        args.Clear();
                        args.Add(dRow["CostAsPackage"]);
                        args.Add(dRow["UID"]);
                        if (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString()))
                            dbRoutines.execQuery("update recurmat set costAsPackage = @p1 where packDetail = @p2", args);
                        if (globals.GetBoolean(dRow["IsPackage"].ToString()) && (globals.GetBoolean(dRow["asGroup"].ToString()) != globals.GetBoolean(oDRow["asGroup"].ToString())
                            || (globals.GetBoolean(dRow["CostAsPackage"].ToString()) != globals.GetBoolean(oDRow["costAsPackage"].ToString())))) {
                            updatePackageItems(dRow["UID"].ToString(), pTable);
                            dbRoutines.execQuery("update recurtask set uid = uid where matUID = @p1", dRow["UID"]);
                            dbRoutines.execQuery("update recurservices set uid = uid where matUID = @p1", dRow["UID"]);
                        }
                    } else {
                        // An inserted line forces recurring totals only when it carries money; a
                        // new package touches its tasks and services.
                        if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                               || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0);
                        if (globals.GetBoolean(dRow["IsPackage"])) {
                            dbRoutines.execQuery("update recurtask set uid = uid where matUID = @p1", dRow["UID"]);
                            dbRoutines.execQuery("update recurservices set uid = uid where matUID = @p1", dRow["UID"]);
                        }
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                    }
                }
            }
            // CalcRecurringTotals is called for each gathered OrderUID only when doUpdate is set;
            // its depositUpdate output is not used here, and RecurDetail subtotals run for every
            // UID in the list.
            for (int i = 0; i < uList.Count; i++) {
                if (doUpdate) Invoice.CalcRecurringTotals(uList[i], out depositUpdate);
                dbglobals.SubtotalDetails("RecurDetail", uList[i]);
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Simpler flow for ROmat. Deletes always remove the line's RODetail record, services, tasks
    /// and member lines without checking package flags. Inserts and updates only recompute through
    /// SetTotals, and each touched OrderUID gets its RODetail subtotals refreshed. No header totals
    /// are recalculated and no doUpdate flag is kept.
    /// </summary>
    [SqlTrigger(Name="ROMatTableUpdate", Target="ROmat", Event="FOR INSERT, UPDATE, DELETE")]
    public static void ROMatTableUpdate() {
        const string pTable = "roMat";
        List<string> uList = new List<string>();
        DataSet uSet;
        SqlTriggerContext triggContext = SqlContext.TriggerContext;
        const string rName = "OrderMat.RoMatTableUpdate ";
        try {
            if (triggContext.TriggerAction == TriggerAction.Delete) {
                uSet = dbRoutines.GetDeletedDataSet(pTable); 
                if (uSet != null) {
                    foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                        DataRow dRow = dbRoutines.GetDeletedRow(tRow["UID"].ToString(), pTable);
                        dbRoutines.execQuery("Delete from RODetail where DetailUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from ROServices where MatUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from ROTask where MatUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from ROMat where PackDetail = @p1", dRow["UID"]);
                        if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                    }
                }
            } else if (triggContext.TriggerAction == TriggerAction.Update || triggContext.TriggerAction == TriggerAction.Insert) {
                uSet = dbRoutines.GetInsertedDataSet("ROMat");
                foreach (DataRow tRow in uSet.Tables["Table"].Rows) {
                    DataRow dRow = dbRoutines.GetInsertedRow(tRow["UID"].ToString(), pTable);
                    // "RoMat" is matched lower-cased in SetTotals and maps to RODetail; IsRO true
                    // goes on to UpdateDetailRecord.
                    SetTotals(dRow, "RoMat", false, true);
                    if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                }
            }
            // Every touched OrderUID is subtotaled, whether its line was deleted, inserted or
            // updated.
            for (int i = 0; i < uList.Count; i++) {
                dbglobals.SubtotalDetails("RODetail", uList[i]);
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    } 

 

    /// <summary>
    /// Recalculates the order header and, only when CalcOrderTotals reports no deposit update
    /// through its out flag, the invoice totals for the same UID. When it reports one, invoice
    /// totals are not recalculated here.
    /// </summary>
    private static void UpdateMaster(string aUID) {
        bool depositUpdate; 
        string rName = "OrderMat.UpdateMaster " + globals.QuotedStr(aUID); 
        try {
            Order.CalcOrderTotals(aUID, out depositUpdate);
            if (!depositUpdate) Invoice.CalcInvoiceTotals(aUID, out depositUpdate);
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        } 
    }

    /// <summary>
    /// Order matters: totals are computed on the in-memory row first, code name columns are filled
    /// next, and then the whole row is written to TableName. The detail table follows TableName
    /// case-insensitively: recurmat maps to RecurDetail, propmat to PropDetail, romat to RODetail
    /// and any other name to OrderDetail.
    /// </summary>
    private static void SetTotals(System.Data.DataRow dRow, string TableName, bool isOrder, bool IsRO) {
        string detailUID;
        bool isTaxed;
        string ParentUID = ""; 
        DataRow oDRow = null; 
        globals.tODItemType rType;
        string pTable; 
        string rName = "OrderMat.SetTotals " + globals.QuotedStr(dRow["UID"].ToString())
            + ", " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(isOrder.ToString())
            + ", " + globals.QuotedStr(IsRO.ToString());
        try {
            GetMatRecordTotals(dRow, TableName);
            ParentUID = UpdateCodes(dRow, isOrder);
            dbRoutines.UpdateFullRec(dRow, TableName); 
            // The detail item type goes by precedence: IsPackage wins over IsBreakout, and a row
            // with neither flag is plain material, so a row with both flags set is typed as a
            // package.
            if (globals.GetBoolean(dRow["ISPACKAGE"].ToString())) rType = globals.tODItemType.tODPackage;
            else if (globals.GetBoolean(dRow["ISBREAKOUT"].ToString())) rType = globals.tODItemType.tODPackItem;
            else rType = globals.tODItemType.tODMaterial;
            pTable = "OrderDetail"; 
            if (TableName.ToLower() == "recurmat") pTable = "RecurDetail";
            else if (TableName.ToLower() == "propmat") pTable = "PropDetail";
            else if (TableName.ToLower() == "romat") pTable = "RODetail";
            // UpdateDetailRecord returns the UID of the detail record; that record is read back so
            // its UID and parent links can be copied onto the material row and written with a
            // three-column update. If it cannot be read, the row keeps its old link columns.
            detailUID = OrderDetail.UpdateDetailRecord(pTable, dRow, (int)rType, out isTaxed, IsRO);
            oDRow = dbRoutines.getDataByUID(pTable, detailUID);
            if (oDRow != null) {
                dRow["OrderDetailUID"] = oDRow["UID"];
                dRow["dParentUID"] = oDRow["ParentUID"];
                dRow["dParentRecUID"] = oDRow["ParentRecUID"];
                dbRoutines.UpdateTable(dRow, TableName, "OrderDetailUID;dParentUID;dParentRecUID");
            }
        }
        catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;  
        }
    }

    /// <summary>
    /// Reads the row by UID and writes its UID column back unchanged; that write counts as an
    /// update of the row, so any update trigger on TableName runs for it. result is true when the
    /// row exists and false otherwise.
    /// </summary>
    [SqlProcedure]
    public static void CalcOrderMatTotals(string TableName, string UID, out bool result) {
        string rName = "OrderMat.CalcOrderMatTotals " +globals.QuotedStr(TableName) + ", " + globals.QuotedStr(UID); 
        try {
            DataRow dRow = dbRoutines.getDataByUID(TableName, UID);
            if (dRow != null) {
                dbRoutines.UpdateTable(dRow, TableName, "UID");
                result = true;
            } else result = false;
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        }
    }

    /// <summary>
    /// Works on the in-memory row only and leaves writing it to the caller. calcRepostValues runs
    /// first because Retail and TotalCost, which the totals below read, may be replaced there.
    /// </summary>
    public static void GetMatRecordTotals(DataRow dRow, string tName) {
        bool IsFixed = false, IsPackage;
        string SLAC;
        bool mChargeIt = false;
        string rName = "OrderMat.GetMatRecordTotals " + globals.QuotedStr(dRow["UID"].ToString())
            + ", " + globals.QuotedStr(tName);
        try {
            // An IsFixed value that cannot be read, or a missing IsFixed column, counts as not
            // fixed.
            try { //  IsFixed
                IsFixed = globals.GetBoolean(dRow["IsFixed"].ToString());
            } catch {
                IsFixed = false;
            }
           SLAC = dRow["SLACatUID"].ToString();
           // SLAChargeIt decides from the row's SLA category whether material on this line is
           // charged; an uncharged line that is not fixed gets TotalRetail 0.
           mChargeIt = dbglobals.SLAChargeIt(SLAC, (int)globals.tChargeType.tCTMaterial);
           calcRepostValues(dRow, tName);
            // A fixed line keeps whatever TotalRetail it already has. Otherwise TotalRetail is
            // Retail × Quantity: Retail 12.50 and Quantity 4 give 50.00.
            if (!IsFixed) {
                if (!mChargeIt) dRow["TotalRetail"] = 0;
                else dRow["TotalRetail"] =  globals.FormatCurrency(globals.GetDecimal(dRow["Retail"].ToString()) * globals.GetDecimal(dRow["Quantity"].ToString()));
            }
            // ItemProfit is per unit and TotalProfit per line: TotalRetail 50.00 and TotalCost
            // 30.00 give a TotalProfit of 20.00.
            dRow["ItemProfit"] = globals.GetDecimal(dRow["Retail"].ToString()) - globals.GetDecimal(dRow["Cost"].ToString());
            dRow["TotalProfit"] = globals.GetDecimal(dRow["TotalRetail"].ToString()) - globals.GetDecimal(dRow["TotalCost"].ToString());
            // TotalLaborHours is ItemHours × Quantity, or 0 when ItemHours is empty: 1.5 hours on
            // a Quantity of 4 give 6.
            if (!globals.IsEmpty(dRow["ItemHours"].ToString()))
                dRow["TotalLaborHours"] = (globals.GetDecimal(dRow["ItemHours"].ToString()) * globals.GetDecimal(dRow["Quantity"].ToString()));
            else dRow["TotalLaborHours"] = 0;
            // Each commission has three modes in order of precedence: a nonzero per-unit amount
            // times Quantity, else a percentage of TotalCost when cost-based, else a percentage of
            // TotalRetail. With no per-unit amount, TechCostBased false, rate 10 and TotalRetail
            // 50.00, TotalTechCommission is 5.00.
            if (globals.GetDecimal(dRow["TechCommission"].ToString()) != 0) dRow["TotalTechcommission"] =
                globals.FormatCurrency(globals.GetDecimal(dRow["Quantity"].ToString()) * globals.GetDecimal(dRow["TechCommission"].ToString()));
            else if (globals.GetBoolean(dRow["TechCostBased"].ToString()))
                dRow["TotalTechCommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalCost"].ToString()) * (globals.GetDecimal(dRow["TechCommissionRate"].ToString()) / 100));
            else dRow["TotalTechCommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalRetail"].ToString()) * (globals.GetDecimal(dRow["TechCommissionRate"].ToString()) / 100));
            // Sales commission follows the same three modes with its own per-unit amount,
            // cost-based flag and rate.
            if (globals.GetDecimal(dRow["SalesCommission"].ToString()) != 0) dRow["TotalSalescommission"] =
                globals.FormatCurrency(globals.GetDecimal(dRow["Quantity"].ToString()) * globals.GetDecimal(dRow["SalesCommission"].ToString()));
            else if (globals.GetBoolean(dRow["SalesCostBased"].ToString()))
                dRow["TotalSalesCommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalCost"].ToString()) * (globals.GetDecimal(dRow["SalesCommissionRate"].ToString()) / 100));
            else dRow["TotalSalesCommission"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalRetail"].ToString()) * (globals.GetDecimal(dRow["SalesCommissionRate"].ToString()) / 100));
            // Discounts have no cost-based mode: a nonzero per-unit discount times Quantity, else
            // the rate as a percentage of TotalRetail. ItemDiscountRate 5 on a TotalRetail of
            // 50.00 gives 2.50, and PartnerDiscount follows the same rule.
            if (globals.GetDecimal(dRow["ItemDiscount"].ToString()) != 0) dRow["TotalDiscount"] =
                globals.FormatCurrency(globals.GetDecimal(dRow["Quantity"].ToString()) * globals.GetDecimal(dRow["ItemDiscount"].ToString()));
            else dRow["TotalDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalRetail"].ToString()) * (globals.GetDecimal(dRow["ItemDiscountRate"].ToString()) / 100));
            if (globals.GetDecimal(dRow["PartnerDiscount"].ToString()) != 0) dRow["TotalPartnerDiscount"] =
                 globals.FormatCurrency(globals.GetDecimal(dRow["Quantity"].ToString()) * globals.GetDecimal(dRow["PartnerDiscount"].ToString()));
            else dRow["TotalPartnerDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["TotalRetail"].ToString()) * (globals.GetDecimal(dRow["PartnerDiscountRate"].ToString()) / 100));
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        }
    }


    /// <summary>
    /// Fills name columns from their UID columns through UpdateCodeValues. The entries of fList,
    /// uList and tList at the same index form one triple of name column, UID column and lookup
    /// table, so the three lists must stay in step. ItemStatus is included only for order rows.
    /// </summary>
    private static string UpdateCodes(DataRow dRow, bool isOrder) {
        string sep = "";
        string dStr ="";
        List<string> fList = new List<string>();
        List<string> uList = new List<string>();
        List<string> tList = new List<string>();
        string rName = "OrderMat.UpdateCodes " + globals.QuotedStr(dRow["UID"].ToString())
            + ", " + globals.QuotedStr(isOrder.ToString()); 
        try {
            if (isOrder) {
                fList.Add("ItemStatus");
                uList.Add("ItemStatusUID");
                tList.Add("ItemStatus");
            }
            fList.Add("SLACategory");
            uList.Add("SLACatUID");
            tList.Add("SLACategory");
            fList.Add("WhoEdit");
            uList.Add("EditUID");
            tList.Add("SMPUser");
            fList.Add("PriceBook");
            uList.Add("PriceBookUID");
            tList.Add("PriceBook");
            for (int i = 0; i < fList.Count; i++) dbglobals.UpdateCodeValues(dRow, fList[i], uList[i], tList[i]);
            // TaxCode is added to fList after the loop, so UpdateCodeValues never resolves it. Its
            // UID is looked up in TaxGroup first and, when that name comes back empty, in
            // TaxCodes.
            fList.Add("TaxCode");
            dStr = dbglobals.GetNameByUID("TaxGroup", dRow["TaxCodeUID"].ToString());
            if (dStr == "") dStr = dbglobals.GetNameByUID("TaxCodes", dRow["TaxCodeUID"].ToString());
            dRow["TaxCode"] = dStr;
            dStr = ""; 
            // The result joins the name columns with semicolons and ends with one more, for
            // example "SLACategory;WhoEdit;PriceBook;TaxCode;" when isOrder is false.
            for (int i = 0; i < fList.Count; i++) {
                dStr += sep + fList[i];
                sep = ";";
            }
            dStr += ";";
            return dStr;
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }
 
    /// <summary>
    /// Procedure wrapper that returns getMatCost through the out parameter.
    /// </summary>
    [SqlProcedure]
    public static void getMCost(string matUID, string itemUID, string vItemUID, out decimal result) {
        result = getMatCost(matUID, itemUID, vItemUID);
    }

    /// <summary>
    /// The cost is chosen in layers: the inventory cost, then the vendor item's cost when vItemUID
    /// is not empty, then, unless the item is marked NonInventory, the average cost of the line's
    /// CustEquip links. An itemUID with no inventory row counts as stocked.
    /// </summary>
    private static decimal getMatCost(string matUID, string itemUID, string vItemUID) {
        DataRow itemRow = null;
        DataRow oTable = null; 
        bool noninv = false;
        decimal cost = 0;
        decimal totalCost = 0;
        List<string> sList = new List<string>();
        string rName = "OrderMat.getMatCost " + globals.QuotedStr(matUID) + ", "
            + globals.QuotedStr(itemUID) + ", " + globals.QuotedStr(vItemUID);
        try {
            itemRow = dbRoutines.getDataRow("Select cost, nonInventory from inventory where uid = @p1", itemUID);
            if (itemRow != null) {
                cost = globals.GetDecimal(itemRow["Cost"]);
                noninv = globals.GetBoolean(itemRow["NonInventory"]);
            }
            if (vItemUID != "") {
                itemRow = dbRoutines.getDataRow("Select Cost from VendItem where UID = @p1", vItemUID);
                if (itemRow != null) cost = globals.GetDecimal(itemRow["Cost"]);
            }
            // The sum query has no GROUP BY, so it yields a row even when no links exist. The
            // average is total cost over total quantity: links of 2 at 5.00 and 3 at 10.00 give
            // 40.00 / 5 = 8.00. When the quantity sum is 0, the total cost is used as the result
            // unchanged.
            if (!noninv) {
                sList.Clear();
                sList.Add("select coalesce(sum(quantity), 0) as tqty, sum(coalesce(itemcost, 0) * coalesce(quantity, 0)) as tCost from custequip where ");
                sList.Add(" matuid = @p1");
                oTable = dbRoutines.getDataRow(globals.ListToString(sList), matUID);
                if (oTable != null) {
                    totalCost = globals.GetCurrency(oTable["tCost"].ToString());
                    if (globals.GetFloat(oTable["tQty"].ToString()) != 0) cost = globals.FormatFloat(totalCost / globals.GetDecimal(oTable["tQty"]));
                    else cost = globals.FormatFloat(totalCost); 
                } 
            } 
            return cost;
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        }
    }

    /// <summary>
    /// Procedure wrapper that returns getMatRetail through the out parameter.
    /// </summary>
    [SqlProcedure]
    public static void getMRetail(string matUID, string itemUID, string vItemUID, string pbUID, decimal cost, int pLevel, out decimal result) 
        {
        result = getMatRetail(matUID, itemUID, vItemUID, pbUID, cost, pLevel);
    }

    /// <summary>
    /// Retail is layered like cost: the inventory Retail column for the price level, then the
    /// vendor item's Retail, then the price book's price when CalcRetailPrice reports an override.
    /// The cost argument is used only as input to CalcRetailPrice.
    /// </summary>
    private static decimal getMatRetail(string matUID, string itemUID, string vItemUID, string pbUID, decimal cost, int pLevel) {
        decimal tRetail;
        bool NonTaxable;
        decimal retail = 0;
        decimal markuprate = 0;
        decimal markup = 0;
        bool applyMarkup = false;
        decimal altcost = 0;
        decimal tradeAllowance = 0;
        bool cApplyMarkup = false;
        decimal cMarkuprate = 0;
        decimal cMarkup = 0;
        decimal cNetPrice = 0;
        decimal netprice = 0;
        bool useOverride;
        string curLevel;
        List<string> sList = new List<string>();
        List<object> args = new List<object>();
        DataRow oTable = null;
        string rName = "OrderMat.getMatRetail " + globals.QuotedStr(matUID) + ", " + globals.QuotedStr(itemUID)
            + ", " + globals.QuotedStr(vItemUID) + ", " + globals.QuotedStr(pbUID) + ", " + cost.ToString() + ", " + pLevel.ToString();
        try {
            // Price level 0 reads Retail1; any other level is appended to the column name as
            // given, so level 2 reads Retail2.
            curLevel = pLevel.ToString();
            if (curLevel == "0") curLevel = "1";

            oTable = dbRoutines.getDataRow("Select Retail" + curLevel +" as Retail from inventory where uid = @p1", itemUID);
            if (oTable != null) retail = globals.GetDecimal(oTable["Retail"].ToString());
            if (vItemUID != "") {
                oTable = dbRoutines.getDataRow("Select Retail from VendItem where UID = @p1", vItemUID);
                if (oTable != null) retail = globals.GetDecimal(oTable["Retail"].ToString());
            }
            // Only the retail and override flag from CalcRetailPrice are used; its markup,
            // commission and discount outputs are discarded.
            if (pbUID != "") {
                dbglobals.CalcRetailPrice(pbUID, itemUID, curLevel, out tRetail, out NonTaxable, cost,
                    false, out useOverride, out markuprate, out markup, out applyMarkup, out altcost, out tradeAllowance,
                    out cApplyMarkup, out cMarkuprate, out cMarkup, out cNetPrice, out netprice);
                if (useOverride) retail = tRetail;
            }
            return retail;
        } catch (Exception ex) {
             dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        }
    }

    /// <summary>
    /// Cost and retail are refilled from package, inventory or vendor data. Each later lookup that
    /// returns a row replaces the values found earlier, and the vendor item lookup comes last. A
    /// generated group package adds up the sums of its vendor, inventory and service members.
    /// </summary>
    public static void CalcMatValues(DataRow oTable) {
        decimal tRetail;
        bool NonTaxable, useOverride;
        decimal markuprate = 0;
        decimal markup = 0;
        bool applyMarkup = false;
        decimal altcost = 0;
        decimal tradeAllowance = 0;
        bool cApplyMarkup = false;
        decimal cMarkuprate = 0;
        decimal cMarkup = 0;
        decimal cNetPrice = 0;
        decimal netprice = 0;
        decimal cost = 0; 
        decimal retail = 0;
        string curLevel;
        DataRow uRow, dRow; 
        List<string> sList = new List<string>();
        List<object> args = new List<object>();
        decimal sCost = 0;
        string rName = "OrderMat.CalcMatValues " + globals.QuotedStr(oTable["UID"].ToString());
        try {
            // COST is written at the end from sCost, which stays zero unless a package, inventory
            // or vendor lookup returns a row. The retail read here survives only when no lookup
            // replaces it and Markup is zero.
            cost = globals.GetDecimal(oTable["Cost"].ToString());
            retail = globals.GetDecimal(oTable["Retail"].ToString());            
            // Package and inventory pricing apply only when the line has an ItemUID and a positive
            // PriceLevel, which picks the Retail, UseMarkup and Markup columns by suffix.
            if (!globals.IsEmpty(oTable["ItemUID"].ToString()) && globals.GetInt(oTable["PriceLevel"].ToString()) > 0) {
                curLevel = oTable["PriceLevel"].ToString(); 
                if (globals.GetBoolean(oTable["IsPackage"].ToString())) {
                    if (globals.GetBoolean(oTable["asGroup"].ToString())) {
                        uRow = dbRoutines.getDataByUID("Package", globals.GetString(oTable["ItemUID"].ToString()));
                        if (uRow != null) {
                            // Inventory members are counted only when they have no vendor item, so
                            // a member priced by its vendor item is not counted twice. The
                            // inventory sum uses this level's retail column, while the vendor and
                            // service sums use plain Retail.
                            if (globals.GetBoolean(uRow["GENERATE"].ToString())) { 
                                 dRow = dbRoutines.getDataRow("Select sum(cost) as cost, sum(retail) as retail from vendItem where UID in (Select vItemUID from Packitem where PackUID = @p1)", oTable["ItemUID"]);
                                if (dRow != null) {
                                    sCost = globals.GetDecimal(dRow["cost"].ToString());
                                    retail = globals.GetDecimal(dRow["Retail"].ToString());
                                }
                                dRow = dbRoutines.getDataRow("Select sum(cost) as cost, sum(retail" + curLevel +") as retail from inventory where UID in (Select ItemUID from Packitem where coalesce(len(vItemUID), 0) = 0 and PackUID = @p1)", oTable["ItemUID"]);
                                if (dRow != null) {
                                    sCost += globals.GetDecimal(dRow["cost"].ToString());
                                    retail +=  globals.GetDecimal(dRow["Retail"].ToString());
                                }
                                dRow = dbRoutines.getDataRow("Select sum(cost) as cost, sum(retail) as retail from ServiceItem where UID in (Select ItemUID from Packitem where PackUID = @p1)", oTable["ItemUID"]);
                                if (dRow != null) {
                                    sCost += globals.GetDecimal(dRow["cost"].ToString());
                                    retail += globals.GetDecimal(dRow["Retail"].ToString());
                                }
                            } else {
                                // A package that is not generated takes its stored SUMCOST and its
                                // retail for this level.
                                sCost = globals.GetDecimal(uRow["SUMCOST"].ToString());
                                retail = globals.GetDecimal(uRow["Retail" + curLevel].ToString());
                            }
                        }
                    } else {
                        // A package line that is not a group is priced through its members, so its
                        // own cost and retail start at zero.
                        sCost = 0;
                        retail = 0; 
                    }
                }  else if  (!(globals.GetBoolean(oTable["ISBREAKOUT"].ToString()) && globals.GetBoolean(oTable["AsGroup"].ToString())))  {
                        uRow = dbRoutines.getDataByUID("Inventory", globals.GetString(oTable["ItemUID"].ToString()));
                        if (uRow != null) {
                            if (globals.GetBoolean(uRow["UseMarkup" + curLevel].ToString())) oTable["Markup"] = globals.GetDecimal(uRow["Markup" + curLevel].ToString());
                                else oTable["Markup"] = 0;
                            sCost =  globals.GetDecimal(uRow["COST"].ToString());
                            retail = globals.GetDecimal(uRow["Retail" + curLevel].ToString());
                        }
                 }
            }

            // A vendor item on the line overrides cost, retail and description, whatever the
            // branches above found.
            if (!globals.IsEmpty(oTable["vItemUID"].ToString())) {
                dRow = dbRoutines.getDataRow("Select cost, retail, description from VendItem where UID = @p1",oTable["vItemUID"]); 
                if (dRow != null) {
                    sCost = globals.GetDecimal(dRow["Cost"].ToString());
                    retail = globals.GetDecimal(dRow["retail"].ToString());
                    oTable["ItemDesc"] = dRow["Description"];
                }
            } else {
                args.Clear();
                args.Add(oTable["VendorUID"]);
                args.Add(oTable["ItemUID"]);
                // Without a vendor item on the line, the cost comes from a VendItem row of the
                // line's vendor for this item; retail is left as it is.
                dRow = dbRoutines.getDataRow("Select cost from VendItem where VendorUID = @p1 and ItemUID = @p2", args);
                if (dRow != null) sCost = globals.GetDecimal(dRow["Cost"].ToString());
            }
            // TotalCost is cost × Quantity. With a nonzero Markup, Retail is cost raised by that
            // percentage, so cost 20 with Markup 25 gives 25; Retail is not rounded here, unlike
            // TotalCost.
            oTable["COST"] = sCost;
            oTable["TOTALCOST"] = globals.FormatCurrency(globals.GetDecimal(oTable["COST"].ToString()) * globals.GetDecimal(oTable["QUANTITY"].ToString()));
            if (globals.GetDecimal(oTable["Markup"].ToString()) != 0) oTable["RETAIL"] = sCost * (1 + (globals.GetDecimal(oTable["Markup"].ToString()) / 100));
            else oTable["RETAIL"] = retail;
            // A price book replaces Retail and NonTaxable only when CalcRetailPrice reports an
            // override; its other outputs are discarded.
            if (!globals.IsEmpty(oTable["PriceBookUID"].ToString())) {
                dbglobals.CalcRetailPrice(globals.GetString(oTable["PriceBookUID"].ToString()),
                    globals.GetString(oTable["ItemUID"].ToString()), globals.GetString(oTable["Pricelevel"].ToString()),
                    out tRetail,
                    out NonTaxable,
                    globals.GetDecimal(oTable["Cost"].ToString()), false,
                    out useOverride,
                    out markuprate,
                    out markup,
                    out applyMarkup,
                    out altcost,
                    out tradeAllowance,
                    out cApplyMarkup,
                    out cMarkuprate,
                    out cMarkup,
                    out cNetPrice,
                    out netprice);
                if (useOverride) {
                    oTable["Retail"] = tRetail;
                    oTable["NonTaxable"] = NonTaxable;
                }
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sets Retail from the package or inventory item and then from the vendor item, which wins
    /// when found. A PriceLevel of 0 or below uses level 1. For generated packages cost is summed
    /// alongside retail, but only Retail is written.
    /// </summary>
    private static void setRetail(DataRow dRow) {
        string plevel;
        decimal sRet = 0;
        decimal sCost = 0; 
        DataRow tRow = null;
        DataTable tTable = null;
        List<string> sList = new List<string>(); 
        string rName = "OrderMat.setRetail " + globals.QuotedStr(dRow["UID"].ToString());
        try {
            sRet = globals.GetCurrency(dRow["Retail"].ToString());
            if (globals.GetInt(dRow["PriceLevel"].ToString()) > 0) plevel = dRow["PriceLevel"].ToString(); else plevel = "1";
            if (globals.GetBoolean(dRow["IsPackage"].ToString())) {
                tRow = dbRoutines.getDataByUID("Package", dRow["ItemUID"].ToString());
                if (tRow != null) {
                    if (globals.GetBoolean(tRow["GENERATE"].ToString())) {
                        // The three unioned sums weight each member by its PackItem quantity: a
                        // vendor member of 2 at retail 15 plus a service member of 1 at 30 give
                        // 60. UNION ALL keeps each part's row even when two sums are equal, and
                        // the loop adds the rows.
                        sList.Add("select sum(a.cost * b.Quantity) as sCost, sum(a.retail * b.Quantity) as sRetail");
                        sList.Add("from vendItem a, PackItem b");
                        sList.Add("Where coalesce(len(b.vItemUID), 0) > 0 and a.UID = b.VItemUID and b.PackUID = @p1");
                        sList.Add("union all");
                        sList.Add("Select sum(a.cost * b.Quantity) as sCost, sum(a.retail" + plevel + " * b.Quantity) as sRetail");
                        sList.Add("from inventory a, PackItem b");
                        sList.Add("where coalesce(len(b.vItemUID), 0) = 0 and a.uid = b.itemuid and b.PackUID =@p1");
                        sList.Add("union all");
                        sList.Add("Select sum(a.cost * b.Quantity) as sCost, sum(a.retail * b.Quantity) as sRetail");
                        sList.Add("from ServiceItem a, PackItem b");
                        sList.Add("where a.uid = b.itemuid and b.PackUID =@p1");
                        tTable = dbRoutines.getDataTable(globals.ListToString(sList), dRow["ItemUID"]);
                        sCost = 0;
                        sRet = 0;
                        foreach (DataRow dr in tTable.Rows) {
                            sCost += globals.GetCurrency(dr["sCost"].ToString());
                            sRet += globals.GetCurrency(dr["sRetail"].ToString());
                        }
                    } else sRet = globals.GetDecimal(tRow["Retail" + plevel].ToString());
                }
            } else if (!globals.GetBoolean(dRow["ISBREAKOUT"].ToString())) {
                    // Plain inventory items take the level's inventory retail and reset Markup
                    // from the level's markup column; breakout members keep the retail they have
                    // unless a vendor item applies.
                    tRow = dbRoutines.getDataByUID("Inventory", dRow["ItemUID"].ToString());
                    if (globals.GetBoolean(tRow["Markup" + plevel].ToString())) dRow["Markup"] = tRow["Markup" + plevel];
                    else dRow["Markup"] = 0;
                    sRet = globals.GetCurrency(tRow["Retail" + plevel].ToString());
            }
            if (!globals.IsEmpty(dRow["vItemUID"].ToString())) {
                tRow = dbRoutines.getDataByUID("VendItem", dRow["vItemUID"].ToString());
                if (tRow!= null) sRet = globals.GetDecimal(tRow["Retail"].ToString());
            }
            dRow["Retail"] = sRet;
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex; 
        }
    }

    /// <summary>
    /// Fills a new line from its inventory item: names, cost, labor hours, level retail, vendor,
    /// today's date and Quantity 1. A vendor item named on the line, or one found for the price
    /// book, is then copied over the row and supplies the description, and a price book override
    /// sets Retail and NonTaxable.
    /// </summary>
    public static void InitMatFromInventory(DataRow dRow) {
        decimal tRetail;
        bool NonTaxable, useOverride;
        decimal markuprate = 0;
        decimal markup = 0;
        bool applyMarkup = false;
        decimal altcost = 0;
        decimal tradeAllowance = 0;
        bool cApplyMarkup = false;
        decimal cMarkuprate = 0;
        decimal cMarkup = 0;
        decimal cNetPrice = 0;
        decimal netprice = 0;
        string mUID = ""; 
        DataRow oTable = null;
        string curLevel;
        DataRow iRow;
        string rName = "OrderMat.InitMatFromInventory " + globals.QuotedStr(dRow["UID"].ToString());
        try {
            iRow = dbRoutines.getDataByUID("Inventory", dRow["ITEMUID"].ToString());
            if (iRow != null) {
                     curLevel = dRow["PriceLevel"].ToString();
                     // Only a literal price level of "0" is mapped to 1 before the RETAIL column
                     // name is built.
                     if (curLevel == "0") curLevel = "1"; 
                     dRow["ItemName"] = globals.GetString(iRow["NAME"].ToString());
                     dRow["ItemNum"] = globals.GetString(iRow["NUMBER"].ToString());
                     dRow["ItemDesc"] = globals.GetString(iRow["DESCRIPTION"].ToString());
                     dRow["Quantity"] = 1;
                     dRow["Cost"] = iRow["Cost"];
                     dRow["ItemHours"] = globals.GetDecimal(iRow["LABORHOURS"].ToString());
                     dRow["Retail"] =  globals.GetDecimal(iRow["RETAIL" + curLevel].ToString());
                     // Markup is taken from level 1 of the inventory item, not the line's price
                     // level, and only when the line already has a Markup value and the item's
                     // UseMarkup1 is set.
                     if (!globals.IsEmpty(dRow["Markup"].ToString()) && globals.GetBoolean(iRow["USEMARKUP1"].ToString()))  dRow["Markup"] = globals.GetDecimal(iRow["MARKUP1"].ToString());
                     dRow["DateIn"] = System.DateTime.Now.Date;
                     dRow["VendorUID"] = globals.GetString(iRow["VENDORUID"].ToString());
                     dRow["ServiceItem"] = false;
                if (!globals.IsEmpty(dRow["VItemUID"].ToString())) {
                    oTable = dbRoutines.getDataByUID("vendItem", dRow["VItemUID"].ToString());
                    if (oTable != null) {
                        dbRoutines.CopyRec(oTable, dRow);
                        dRow["ItemDesc"] = oTable["Description"];
                    }
                }
                if (!globals.IsEmpty(dRow["PriceBookUID"].ToString())) {
                    // When no vendor item was copied, getVendorItem looks up one for the item and
                    // price book; a found UID is stored in VitemUID and its record copied onto the
                    // line.
                    if (oTable == null) {
                        dbglobals.getVendorItem(dRow["ItemUID"].ToString(), dRow["PriceBookUID"].ToString(), out mUID);
                        if (mUID!= "") {
                            oTable = dbRoutines.getDataByUID("vendItem", mUID);
                            if (oTable != null) {
                                dbRoutines.CopyRec(oTable, dRow);
                                dRow["VitemUID"] = mUID;
                                dRow["ItemDesc"] = oTable["Description"]; 
                            }
                        }
                     }    
                    dbglobals.CalcRetailPrice(globals.GetString(dRow["PriceBookUID"].ToString()), globals.GetString(dRow["ItemUID"].ToString()),
                        globals.GetString(dRow["Pricelevel"].ToString()), out tRetail, out NonTaxable, globals.GetDecimal(dRow["Cost"].ToString()),
                        false, out useOverride, out markuprate, out markup, out applyMarkup, out altcost,
                        out tradeAllowance, out cApplyMarkup, out cMarkuprate, out cMarkup, out cNetPrice, out netprice);
                    if (useOverride) {
                        dRow["Retail"] = tRetail;
                        dRow["NonTaxable"] = NonTaxable;
                    }
                }
            }
           // The commission and discount columns take the CalcRetailPrice outputs. Without a price
           // book, or without an inventory row, these locals keep their initial values, so rates
           // and amounts become 0 and the cost-based flags false. Both discount pairs receive the
           // same two values.
           dRow["TechCommissionRate"] = markuprate;
                    dRow["TechCommission"] = markup;
                    dRow["TechCostBased"] = applyMarkup;
                    dRow["SalesCommissionRate"] = altcost;
                    dRow["SalesCommission"] = tradeAllowance;
                    dRow["SalesCostBased"] = cApplyMarkup;
                    dRow["ItemDiscountRate"] = cMarkuprate;
                    dRow["ItemDiscount"] = cMarkup;
                    dRow["PartnerDiscountRate"] = cMarkuprate;
                    dRow["PartnerDiscount"] = cMarkup;
                    } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }



    /// <summary>
    /// Fills a line from its Package row: names, SUMCOST as cost, NonTaxable, package flags and
    /// LineNumber, with Quantity and PriceLevel set to 1. A package marked QBPACKAGE never breaks
    /// out; others follow BREAKDOWN. Retail is then set by setRetail and may be overridden by the
    /// price book.
    /// </summary>
    public static void InitFromPackage(DataRow dRow) {
        decimal tRetail;
        bool NonTaxable, useOverride;
        decimal markuprate = 0;
        decimal markup = 0;
        bool applyMarkup = false;
        decimal altcost = 0;
        decimal tradeAllowance = 0;
        bool cApplyMarkup = false;
        decimal cMarkuprate = 0;
        decimal cMarkup = 0;
        decimal cNetPrice = 0;
        decimal netprice = 0;
        var rName = "OrderMat.InitMatFromPackage " + globals.QuotedStr(dRow["UID"].ToString());
        try {
            DataRow oTable = dbRoutines.getDataByUID("Package", dRow["ItemUID"].ToString());
            dRow["ItemUID"] = oTable["UID"];
            dRow["ItemName"] = oTable["NAME"];
            dRow["ItemNum"] = oTable["NUMBER"];
            dRow["ItemDesc"] = oTable["DESCRIPTION"];
            dRow["Cost"] = oTable["SUMCOST"];
            dRow["NonTaxable"] = oTable["NONTAXABLE"];
            if (globals.GetBoolean(oTable["QBPACKAGE"].ToString())) dRow["IsBreakOut"] = false;
            else dRow["IsBreakOut"] = oTable["BREAKDOWN"];
        
            dRow["AddToCustEQ"] = oTable["ADDTOCUSTEQ"];
            dRow["IsPackage"] = true;
            dRow["Quantity"] = 1;
            dRow["PriceLevel"] = 1;
            dRow["AsGroup"] = oTable["AsGroup"];
            dRow["CostAsPackage"] = oTable["CostAsPackage"];
            dRow["LineNumber"] = oTable["LineNumber"];
            setRetail(dRow);
            if (!globals.IsEmpty(dRow["PriceBookUID"].ToString())) {
                       dbglobals.CalcRetailPrice(globals.GetString(dRow["PriceBookUID"].ToString()), globals.GetString(dRow["ItemUID"].ToString()),
                   globals.GetString(dRow["Pricelevel"].ToString()), out tRetail, out NonTaxable, globals.GetDecimal(dRow["Cost"].ToString()),
                   false, out useOverride, out markuprate, out markup, out applyMarkup, out altcost,
                   out tradeAllowance, out cApplyMarkup, out cMarkuprate, out cMarkup, out cNetPrice, out netprice);
                if (useOverride) {
                    dRow["Retail"] = tRetail;
                    dRow["NonTaxable"] = NonTaxable;
                }
            }
            // As in InitMatFromInventory, these columns take the price book outputs, or zero and
            // false values when the line has no price book.
            dRow["TechCommissionRate"] = markuprate;
            dRow["TechCommission"] = markup;
            dRow["TechCostBased"] = applyMarkup;
            dRow["SalesCommissionRate"] = altcost;
            dRow["SalesCommission"] = tradeAllowance;
            dRow["SalesCostBased"] = cApplyMarkup;
            dRow["ItemDiscountRate"] = cMarkuprate;
            dRow["ItemDiscount"] = cMarkup;
            dRow["PartnerDiscountRate"] = cMarkuprate;
            dRow["PartnerDiscount"] = cMarkup;
            } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }



    /// <summary>
    /// Deletes one line by UID from aTable and, for a group package, each member line first. aTable
    /// is wrapped in brackets with any ] doubled, so the name is read as a single identifier. An
    /// unknown UID does nothing.
    /// </summary>
    [SqlProcedure]
    public static void RemoveItem(string aTable, string mUID) {
        bool isPackage, IsBreakout, AsGroup;
        DataSet oSet;
        DataRow oDRow;
        string qTable;
        string rName = "OrderMat.RemoveItem " + globals.QuotedStr(aTable) + ", " + globals.QuotedStr(mUID);
        try {
            oDRow = dbRoutines.getDataByUID(aTable, mUID);
            if (oDRow != null) {
                qTable = "[" + aTable.Replace("]", "]]") + "]";
                isPackage = globals.GetBoolean(oDRow["IsPackage"].ToString());
                IsBreakout = globals.GetBoolean(oDRow["IsBreakOut"].ToString());
                AsGroup = globals.GetBoolean(oDRow["asGroup"].ToString());
                // Members of a package that is not a group stay in the table; only the package
                // line itself is deleted.
                if (isPackage && AsGroup) {
                    oSet = dbRoutines.getDataSet("Select * from " + qTable + " where PackDetail = @p1", mUID);
                    foreach (DataRow dr in oSet.Tables["Table"].Rows)  dbRoutines.execQuery("Delete from " + qTable + " where UID = @p1", dr["UID"]);
                }
                dbRoutines.execQuery("Delete from " + qTable + " where UID = @p1", mUID); 
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }
    
    /// <summary>
    /// Resets Cost, TotalCost and Retail on the in-memory row from its package flags and equipment
    /// links. repost becomes true only when cost was rebuilt from links and nothing on the line is
    /// invoiced or closed, and only then are markup and the price book applied again.
    /// </summary>
    public static void calcRepostValues(DataRow oTable, string tName) {
        decimal tRetail;
        bool NonTaxable, useOverride;
        decimal markuprate = 0;
        decimal markup = 0;
        bool applyMarkup = false;
        decimal altcost = 0;
        decimal tradeAllowance = 0;
        decimal cost = 0;
        decimal retail = 0;
        bool cApplyMarkup = false;
        decimal cMarkuprate = 0;
        decimal cMarkup = 0;
        decimal cNetPrice = 0;
        decimal netprice = 0;
        decimal newCost = 0;
        string curLevel;
        bool repost = false;
        DataRow uRow, dRow;
        List<string> sList = new List<string>();
        List<object> args = new List<object>();
        decimal sCost = 0; 
        string rName = "OrderMat.CaldRepostValue " + globals.QuotedStr(oTable["UID"].ToString()) + ", "
            + globals.QuotedStr(tName);
        try {
            cost = globals.GetDecimal(oTable["Cost"].ToString());
            retail = globals.GetDecimal(oTable["Retail"].ToString());
            // newCost starts as the current Cost rounded by FormatFloat and is what gets written
            // in every branch that does not rebuild it.
            newCost = globals.FormatFloat(globals.GetDecimal(oTable["Cost"].ToString()));
            // For packages, a breakout package that is not a group carries no retail, and one that
            // does not carry cost as a package carries no cost, because its members do. TotalCost
            // is Quantity × the kept cost: 3 × 12.00 gives 36.00.
            if (globals.GetBoolean(oTable["isPackage"].ToString())) {
                if (globals.GetBoolean(oTable["isBreakout"].ToString())) {
                    if (!globals.GetBoolean(oTable["AsGroup"].ToString())) retail = 0;
                    if (!globals.GetBoolean(oTable["CostAsPackage"].ToString())) newCost = 0; 
                }
                sCost = globals.GetDecimal(oTable["Quantity"].ToString()) * newCost;
                oTable["Cost"] = newCost;
                oTable["TotalCost"] = globals.FormatCurrency(sCost);
                oTable["Retail"] = retail;
            } else {
                // A member of a group package carries no retail of its own.
                if (globals.GetBoolean(oTable["AsGroup"].ToString())) {
                    oTable["Retail"] = 0;
                    retail = 0;
                }
                // Cost is rebuilt from links only when the line neither takes its cost from the
                // package nor has a cost override, and only when some link has a status other than
                // 9 or 13; in every other case Cost keeps its rounded value and TotalCost is Cost
                // × Quantity.
                if (!globals.GetBoolean(oTable["CostAsPackage"].ToString()) && !globals.GetBoolean(oTable["CostOverride"].ToString()))  {
                    sList.Clear(); 
                    sList.Add("select top 1 UID from custequip where linkstatuscode <> 9 and linkstatuscode <> 13");
                    sList.Add(" and matuid = @p1");
                    uRow = dbRoutines.getDataRow(globals.ListToString(sList), oTable["uid"]);
                    if (uRow != null) {
                        sList.Clear(); 
                        // Cost is all link cost spread over the line's own Quantity: links of 2 at
                        // 5.00 and 3 at 10.00 give 40.00, and a line Quantity of 4 gives Cost
                        // 10.00. With Quantity 0 the whole sum becomes the unit cost.
                        sList.Add("select sum(coalesce(itemcost, 0) * coalesce(quantity, 0)) as tCost from custequip where "); 
                        sList.Add(" matuid = @p1");
                        uRow = dbRoutines.getDataRow(globals.ListToString(sList), oTable["uid"]);
                        sCost = globals.GetCurrency(uRow["tCost"].ToString());
                        if (globals.GetFloat(oTable["Quantity"].ToString()) != 0) newCost = globals.FormatFloat(sCost / globals.GetDecimal(oTable["Quantity"].ToString()));
                        else newCost =  globals.FormatFloat(sCost);
                        oTable["Cost"] = newCost;
                        oTable["TotalCost"] = globals.FormatCurrency(sCost);
                        sList.Clear();
                        args.Clear();
                        args.Add(oTable["uid"]);
                        args.Add(oTable["OrderUID"]);
                        // The check unions invoiced links of this line with a closed invoice whose
                        // UID is the line's OrderUID; repost is true only if neither exists.
                        sList.Add("Select top 1 uid from custequip where invoicedqty > 0 and ");
                        sList.Add(" matuid = @p1");
                        sList.Add("union Select UID from invoice where closed = 'true' and UID = @p2"); 
                        uRow = dbRoutines.getDataRow(globals.ListToString(sList), args);
                        repost = (uRow == null);
                    } else  {
                        oTable["COST"] = newCost;
                        oTable["TOTALCOST"] = globals.FormatCurrency(globals.GetDecimal(oTable["COST"].ToString()) * globals.GetDecimal(oTable["QUANTITY"].ToString()));
                    }
                } else {
                    oTable["COST"] = newCost;
                    oTable["TOTALCOST"] = globals.FormatCurrency(globals.GetDecimal(oTable["COST"].ToString()) * globals.GetDecimal(oTable["QUANTITY"].ToString()));
 
                }
            }
            // With repost and a nonzero Markup, Retail is the cost marked up: newCost 10 and
            // Markup 30 give 13. In every other case Retail is the value kept above.
            if (repost && globals.GetDecimal(oTable["Markup"].ToString()) != 0) oTable["RETAIL"] = newCost * (1 + (globals.GetDecimal(oTable["Markup"].ToString()) / 100));
            else oTable["RETAIL"] = retail;
            // The price book is consulted only on repost, and only an override replaces Retail and
            // NonTaxable.
            if (repost && !globals.IsEmpty(oTable["PriceBookUID"].ToString())) {
                dbglobals.CalcRetailPrice(globals.GetString(oTable["PriceBookUID"].ToString()),
                    globals.GetString(oTable["ItemUID"].ToString()), globals.GetString(oTable["Pricelevel"].ToString()),
                    out tRetail,
                    out NonTaxable,
                    globals.GetDecimal(oTable["Cost"].ToString()), false,
                    out useOverride,
                    out markuprate,
                    out markup,
                    out applyMarkup,
                    out altcost,
                    out tradeAllowance,
                    out cApplyMarkup,
                    out cMarkuprate,
                    out cMarkup,
                    out cNetPrice,
                    out netprice);
                if (useOverride) {
                    oTable["Retail"] = tRetail;
                    oTable["NonTaxable"] = NonTaxable;
                }
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Allocates stock from a MatDetail row to an OrderMat line's CustEquip link, splitting the
    /// link when only part of it is covered. result stays 0 on success; otherwise it is the
    /// negative code of the first failed check: -1 no line, -3 no inventory row, -4 non-inventory
    /// item, -22 serial already at tLocation, -5 no stock, -10 stock not at flocation, -8 no
    /// to-stock or on-order link, -9 link smaller than qty, -6 result link missing, -7 result link
    /// not allocated or not of qty.
    /// </summary>
    [SqlProcedure]
    public static void PickStockForOrderMat(string dUID, decimal qty, string serial, string flocation, string tLocation, bool forceit, out int result) {
        DataRow dRow = null;
        DataRow uRow = null;
        DataRow mRow = null;
        DataRow qRow = null;
        DataRow nRow = null;
        decimal totalInvoiced = 0;
        DataTable dataTable = null;
        List<object> args = new List<object>();
        string n_UID;
        string fSQL = "";
        result = 0;
        string rName = "OrderMat.PickStockForOrderMat " + globals.QuotedStr(dUID) + ", " + qty.ToString()
                + ", " + globals.QuotedStr(serial) + ", " + globals.QuotedStr(flocation) + ", " + globals.QuotedStr(tLocation)
                + ", " + globals.QuotedStr(forceit.ToString());
        try {
            dRow = dbRoutines.getDataByUID("ordermat", dUID);
            if (dRow == null) {
                result = -1;
                return;
            }
            qRow = dbRoutines.getDataRow("Select defaultLocationUID, nonInventory from inventory where UID = @p1", dRow["ItemUID"]);
            if (qRow == null) {
                result = -3;
                return;
            }
            if (globals.GetBoolean(qRow["NonInventory"].ToString())) {
                result = -4;
                return;
            }
            // A serial already linked to this line is only moved to tLocation and the method ends
            // with result 0; if it is already there, the result is -22.
            if (serial != "") {
                args.Add(dUID);
                args.Add(serial);
                uRow = dbRoutines.getDataRow("Select UID, LocationUID from CustEquip where MatUID = @p1 and SerialNumber = @p2", args);
                if (uRow != null) {
                    if (!uRow["LocationUID"].Equals(tLocation)) {
                        uRow["LocationUID"] = tLocation;
                        dbRoutines.UpdateTable(uRow, "CustEquip", "LocationUID");
                        return;
                    } else {
                        result = -22;
                        return;
                    }
                }
            }
            args.Clear();
            // Stock is filtered by item and then by the first of serial, flocation or the item's
            // default location that is given, and the row with the most available is taken. Each
            // added filter is numbered from args.Count, so it gets the next @p index.
            fSQL = "Select UID, available, LocationUID from MatDetail where available > 0 and ItemUID = @p1";
            args.Add(dRow["ItemUID"]);
            if (serial != "") {
                args.Add(serial);
                fSQL +=  " and SerialNumber = @p" + args.Count;
            } else if (flocation != "") {
                args.Add(flocation);
                fSQL += " and locationuid = @p" + args.Count;
            } else if (!globals.IsEmpty(qRow["defaultLocationUID"].ToString())) {
                args.Add(qRow["DefaultLocationUID"]);
                fSQL += " and locationuid = @p" + args.Count;
            }
            fSQL += " order by Available desc";
            mRow = dbRoutines.getDataRow(fSQL, args);
            if (mRow == null) {
                result = -5;
                return;
            }
            // Ok all set - we have a dRow, qRow and mRow. Drow is current order, qRow is inv and mRow is location stuff.
            if (!forceit && serial != "") {
                if (flocation != "") {
                    if (mRow["LocationUID"].ToString() != flocation) {
                        result = -10;
                        return;
                    }
                }
            }
            // Only a link in to-stock or on-order status can be allocated; the first one found is
            // used.
            uRow = dbRoutines.getDataRow("Select * from CustEquip where MatUID = @p1 and (LinkStatusCode = " 
                + (int)globals.tMatLinkStatus.tMatToStock + " or LinkStatusCode = "
                + (int)globals.tMatLinkStatus.tMatOnOrder + ")", dUID);
            if (uRow == null) {
                result = -8;
                return;
            }
            if (globals.GetDecimal(uRow["Quantity"].ToString()) < qty) {
                result = -9;
                return;
            }
            // Three cases follow. When the link exceeds the stock available, the link keeps the
            // available amount and is allocated, and the rest splits into a new to-stock link
            // moved to tLocation. Link 10, available 6, InvoicedQty 8: the new link takes 4 with 8
            // − 6 = 2 invoiced, and the old one keeps 6 with InvoicedQty capped at 6.
            if (globals.GetDecimal(uRow["Quantity"].ToString()) > globals.GetDecimal(mRow["Available"].ToString())) {
                totalInvoiced = globals.GetDecimal(uRow["InvoicedQty"].ToString()) - globals.GetDecimal(mRow["Available"].ToString());
                if (totalInvoiced < 0) totalInvoiced = 0;
                n_UID = MatLink.dupMatLink(uRow["UID"].ToString(), mRow["UID"].ToString(), globals.GetDecimal(uRow["Quantity"].ToString()) - globals.GetDecimal(mRow["Available"].ToString()), (int)globals.tMatLinkStatus.tMatToStock, "", flocation, totalInvoiced);
                nRow = dbRoutines.getDataByUID("CustEquip", n_UID);
                nRow["LocationUID"] = tLocation;
                dbRoutines.UpdateTable(nRow, "CustEquip", "LocationUID");
                LinkFunctions.AddTrans(uRow, nRow, qty, globals.tInvAction.iStockSplit);
                uRow["MatDetailUID"] = mRow["UID"].ToString();
                uRow["LocationUID"] = tLocation;
                uRow["SerialNumber"] = serial;
                uRow["Quantity"] = mRow["Available"];
                uRow["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocated;
                if (globals.GetDecimal(uRow["InvoicedQty"].ToString()) > globals.GetDecimal(uRow["Quantity"].ToString())) uRow["InvoicedQty"] = uRow["Quantity"];
                dbRoutines.UpdateTable(uRow, "CustEquip", "MatDetailUID;LocationUID;Quantity;InvoicedQty;SerialNumber;LinkStatusCode");
            } else if (globals.GetDecimal(uRow["Quantity"].ToString()) > qty) {
                totalInvoiced = globals.GetDecimal(uRow["InvoicedQty"].ToString()) - (globals.GetDecimal(uRow["Quantity"].ToString()) - qty);
                if (totalInvoiced < 0) totalInvoiced = 0;
                n_UID = MatLink.dupMatLink(uRow["UID"].ToString(), mRow["UID"].ToString(), qty, (int)globals.tMatLinkStatus.tMatOnHold, serial, tLocation, totalInvoiced);
                nRow = dbRoutines.getDataByUID("CustEquip", n_UID);
                uRow["Quantity"] = globals.GetDecimal(uRow["Quantity"].ToString()) - qty;
                if (totalInvoiced > 0) uRow["InvoicedQty"] = uRow["Quantity"];
                LinkFunctions.AddTrans(uRow, nRow, qty, globals.tInvAction.iStockSplit);
                dbRoutines.UpdateTable(uRow, "CustEquip", "Quantity;InvoicedQty");
            } else {
                uRow["MatDetailUID"] = mRow["UID"].ToString();
                uRow["LocationUID"] = tLocation;
                uRow["Quantity"] = qty;
                uRow["SerialNumber"] = serial;
                uRow["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocated;
                dbRoutines.UpdateTable(uRow, "CustEquip", "MatDetailUID;LocationUID;Quantity;SerialNumber;LinkStatusCode");
                n_UID = uRow["UID"].ToString();
            }
            // n_UID is the split-off link in the first two cases and the original link in the
            // third; it is read back fresh for the checks below.
            uRow = dbRoutines.getDataByUID("CustEquip", n_UID);
            if (uRow == null) {
                result = -6;
                return;
            }
            // And then if not serial, location must be all same. 
            if (serial == "") {
                args.Clear();
                args.Add(dUID);
                args.Add(tLocation);
                dataTable = dbRoutines.getDataTable("select * from  custequip where MatUID = @p1 and linkStatusCode = 2 and coalesce(len(matdetailuid), 0) > 0 and coalesce(len(SerialNumber), 0) = 0 and locationuid <> @p2", args);
                if (dataTable != null) {
                    foreach (DataRow dr in dataTable.Rows) {
                        if (!dr["LocationUID"].Equals(tLocation)) {
                            dr["LocationUID"] = tLocation;
                            dbRoutines.UpdateTable(dr, "CustEquip", "LocationUID");
                        }
                    }
                }
            }
            // An on-hold result link that is still elsewhere is moved to tLocation, and the method
            // returns with 0 before the final check.
            if (globals.GetLinkStatus(uRow) == globals.tMatLinkStatus.tMatOnHold) {
                if (!uRow["LocationUID"].Equals(tLocation)) {
                    uRow["LocationUID"] = tLocation;
                    dbRoutines.UpdateTable(uRow, "CustEquip", "LocationUID"); 
                    return;
                }
            }
            // The final check gives -7 unless the resulting link is allocated and holds exactly
            // qty.
            if (globals.GetInt(uRow["LinkStatusCode"].ToString()) != (int)globals.tMatLinkStatus.tMatAllocated || globals.GetDecimal(uRow["Quantity"].ToString()) != qty) result = -7;
        }  catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex); 
            throw ex;
        }
    }

    /// <summary>
    /// Reprices each line in tName whose PackDetail is packUID, then recomputes its totals and
    /// writes the full row. A member that carries its own cost takes the ItemCost of its first link
    /// in status 9 or 13, or else its inventory cost, but keeps its current cost when any link has
    /// another status. A member whose cost is carried by the package gets Cost and TotalCost 0.
    /// </summary>
    private static void updatePackageItems(string packUID, string tName) {
        DataSet pSet = null;
        DataRow dRow = null;
        decimal curCost;
        decimal unitCost;
        List<string> sList = new List<string>();
        List<object> args = new List<object>(); 
        string rName = "OrderMat.updatePackageItems " + globals.QuotedStr(packUID) + ", " + globals.QuotedStr(tName);
        try {
            pSet = dbRoutines.getDataSet("Select * from " + tName + " where packDetail = @p1", packUID);
            foreach (DataRow uRow in pSet.Tables["Table"].Rows) {
                if (!globals.GetBoolean(uRow["CostAsPackage"].ToString())) {
                    sList.Clear(); 
                    sList.Add("select top 1 UID from custequip where linkstatuscode <> 9 and linkstatuscode <> 13");
                    sList.Add(" and matuid = @p1");
                    dRow = dbRoutines.getDataRow(globals.ListToString(sList), uRow["uid"]);
                    if (dRow == null) {
                        sList.Clear();
                        sList.Add("select top 1 UID, ItemCost from custequip where (linkstatuscode = 9 or linkstatuscode = 13)"); 
                        sList.Add(" and matuid = @p1");
                        dRow = dbRoutines.getDataRow(globals.ListToString(sList), uRow["uid"]);
                        if (dRow != null) { 
                            unitCost = globals.GetDecimal(dRow["ItemCost"].ToString());
                            // Cost 7.50 on a Quantity of 4 gives TotalCost 30.00.
                            curCost = globals.GetDecimal(uRow["Quantity"].ToString()) * unitCost;
                             uRow["Cost"] = unitCost;
                            uRow["TotalCost"] = globals.FormatCurrency(curCost);
                        } else {
                            // With no links at all, the inventory cost is used; when the inventory
                            // row is missing too, the member keeps its current cost.
                            dRow = dbRoutines.getDataRow("Select Cost from inventory where uid = @p1", uRow["ItemUID"]);
                            if (dRow != null) {
                                unitCost = globals.GetDecimal(dRow["Cost"].ToString());
                                curCost = globals.GetDecimal(uRow["Quantity"].ToString()) * unitCost;
                                uRow["Cost"] = unitCost;
                                uRow["TotalCost"] = globals.FormatCurrency(curCost);
                            }
                        }
                    }
                } else {
                    uRow["Cost"] = 0;
                    uRow["TotalCost"] = 0; 
                }
                // GetMatRecordTotals runs calcRepostValues on the new cost before the totals are
                // rebuilt, and the whole row is then written back.
                GetMatRecordTotals(uRow, tName);
                dbRoutines.UpdateFullRec(uRow, tName); 
            }
        } catch (Exception ex) {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

}
