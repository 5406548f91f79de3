/*
 * Keeps purchase orders, their lines and the links from received goods in step with customer
 * equipment rows (custequip), stock details and inventory totals. This runs through three SQL CLR
 * triggers and a set of stored procedures. The POItem and POLink triggers collect the affected PO,
 * package, stock-detail and item UIDs, then recalculate each of them once. Several procedures fire
 * those triggers on purpose with no-op updates such as "set uid = uid". The PO-building procedures
 * group source rows by vendor and location, insert each POItem as it is built, and insert the PO
 * header only when its group ends, so the PO insert trigger totals lines that already exist. Most
 * methods log a failure through writeELog under a label built from their arguments, then rethrow
 * it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Static entry points only; the SqlTrigger and SqlProcedure attributes expose them to SQL Server.
/// The class keeps no fields, so every piece of state between calls travels in DataRows or in the
/// database itself.
/// </summary>
public class PO
{
    /// <summary>
    /// Fires for inserts, updates and deletes on PO. A delete removes the PO's lines and its
    /// custom-field data. An insert or update recomputes Total and the derived header fields
    /// through SetPOTotals, and may call AddPOStatusEmail when the status is new or has changed.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "POUpdate", Target = "PO", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void POUpdate()
    {
        DataSet ins;
        DataSet dels;
        DataRow rec;
        string tTable = "PO";
        List<string> fields = new List<string>();
        SqlTriggerContext trigContext = SqlContext.TriggerContext;
        // Label written to the error log with any exception. The other methods build the same kind
        // of label, most of them appending their arguments through QuotedStr so that a logged
        // failure shows the inputs that caused it.
        string spName = "PO.POUpdate ";

        try
        {
            // The Delete check and the Insert/Update check are separate ifs, and one trigger
            // firing matches only one of them.
            if (trigContext.TriggerAction == TriggerAction.Delete)
            {
                // Only the deleted set is checked for null; each deleted PO is then re-read by UID
                // through GetDeletedRow before its values are used.
                dels = dbRoutines.GetDeletedDataSet(tTable);
                if (dels != null)
                {
                    foreach (DataRow r in dels.Tables["Table"].Rows)
                    {
                        rec = dbRoutines.GetDeletedRow(r["UID"].ToString(), tTable);
                        // Deleting the lines fires POItemUpdate for them. Its delete branch gives
                        // each line's JitCount back to the linked custequip row and recalculates
                        // the affected stock details and items.
                        dbRoutines.execQuery("Delete from POItem where POUID = @p1", rec["UID"]);
                        // Custom-field data is keyed by submodule and record UID, the same key the
                        // CopyCustoms calls use when a PO is created from a vendor or an order.
                        dbglobals.DeleteCustoms(globals.tSubModule.tsPurchaseOrders, rec["UID"].ToString());
                    }
                }
            }

            if (trigContext.TriggerAction == TriggerAction.Update || trigContext.TriggerAction == TriggerAction.Insert)
            {
                // For each inserted or updated PO, drow is the previous image with the same UID.
                // SetPOTotals uses it to tell a new PO from an edit and to spot a change in
                // Closed.
                ins = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow r in ins.Tables["Table"].Rows)
                {
                    rec = dbRoutines.GetInsertedRow(r["UID"].ToString(), tTable);
                    DataRow drow = dbRoutines.GetDeletedRow(rec["UID"].ToString(), tTable);
                    // Totals and derived fields are written before the status check below, so the
                    // e-mail call sees the status that SetPOTotals may just have defaulted.
                    SetPOTotals(rec, drow);
                    // AddPOStatusEmail is only reached when doEmail allows it, and then only for a
                    // PO without a previous image or one whose POStatusUID differs from it. Equals
                    // compares the boxed column values, so DBNull against a UID string counts as a
                    // change.
                    if (dbglobals.doEmail())
                    {
                        if (drow == null || !rec["POStatusUID"].Equals(drow["POStatusUID"]))
                            FSEvents.AddPOStatusEmail(rec, drow);
                    }
                }
            }

            
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown, so the statement that fired the trigger still
            // fails.
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Fires on POItem. Both branches only gather UIDs into four de-duplicated lists. The loops at
    /// the end then recalculate each PO, package line, stock detail and item exactly once, however
    /// many rows the statement touched.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "POItemUpdate", Target = "POItem", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void POItemUpdate()
    {
        DataSet ins = null;
        DataSet dels = null;
        DataRow prevData = null;
        DataRow rec;
        string tTable = "POItem";
        // Details holds inventory item UIDs, Packages holds package line UIDs taken from
        // PackDetail, POs holds PO UIDs and InventoryDetails holds invendetail UIDs.
        List<string> Details = new List<string>();
        List<string> Packages = new List<string>();
        List<string> POs = new List<string>();
        List<string> InventoryDetails = new List<string>();
        // Shared parameter list for the parameterised queries below. It is cleared before most
        // uses; for the package flag updates slot 0 is overwritten instead, so slot 1 keeps the
        // line UID.
        List<object> fldItems =  new List<object>();
        DataRow idetail = null;
        bool result;
        SqlTriggerContext trigContext = SqlContext.TriggerContext;
        string spName = "PO.POItemUpdate ";

        try
        {
            
            
            // Delete branch: lines removed by this statement give back their jit and queue their
            // PO, item or stock detail for recalculation.
            if (trigContext.TriggerAction == TriggerAction.Delete)
            {
                dels = dbRoutines.GetDeletedDataSet(tTable);
                if (dels != null)
                {
                    foreach (DataRow r in dels.Tables["Table"].Rows)
                    {
                        rec = dbRoutines.GetDeletedRow(r["UID"].ToString(), tTable);
                        // A deleted line tied to a customer row returns its JitCount to that row
                        // and sets linkstatuscode to 9. For example, a line with JitCount 2 raises
                        // the row's jitcount from 0 to 2.
                        if (!globals.IsEmpty(rec["CustEQUID"].ToString()))
                        {
                            dbRoutines.execQuery("Update custequip set jitcount = jitcount + " + rec["JitCount"].ToString() + ", linkstatuscode = 9 where UID = @p1", rec["CustEQUID"].ToString());
                        }
                        // The PO UID is normalised with GetString before the Contains check, so
                        // the list holds each PO once.
                        if (!globals.IsEmpty(rec["POUID"].ToString()) && !POs.Contains(globals.GetString(rec["POUID"].ToString())))
                            POs.Add(globals.GetString(rec["POUID"].ToString()));
                        // On delete, a line without a location queues its inventory item directly.
                        // A line with a location is resolved to its invendetail row by the next
                        // block instead.
                        if (!globals.IsEmpty(rec["ItemUID"].ToString()) && globals.IsEmpty(rec["LocationUID"].ToString()) && !Details.Contains(rec["ItemUID"].ToString()))
                            Details.Add(globals.GetString(rec["ItemUID"].ToString()));
                        if(!globals.IsEmpty(rec["ItemUID"].ToString()) && !globals.IsEmpty(rec["LocationUID"].ToString()))
                        {
                            fldItems.Clear();
                            fldItems.Add(rec["ItemUID"]);
                            fldItems.Add(rec["LocationUID"]);
                            // Looks up the stock detail row for the item at that location. When
                            // none is found there is nothing to recalculate for that pair.
                            idetail = dbRoutines.getDataRow("Select UID from invendetail where ItemUID = @p1 and LocationUID = @p2", fldItems);
                            if (idetail != null && !InventoryDetails.Contains(idetail["UID"].ToString()))
                                InventoryDetails.Add(globals.GetString(idetail["UID"].ToString()));
                        }
                    }
                }
            }

            if (trigContext.TriggerAction == TriggerAction.Update || trigContext.TriggerAction == TriggerAction.Insert)
            {
                // Insert/update branch: every new or changed line gets its derived fields
                // rewritten, has changes against the previous image propagated, and is queued.
                ins = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow r in ins.Tables["Table"].Rows)
                {
                    rec = dbRoutines.GetInsertedRow(r["UID"].ToString(), tTable);
                    // SetPOItemTotals recomputes TotalCost, the receipt fields and the code names,
                    // and writes them before the comparisons with prevData run.
                    SetPOItemTotals(rec);
                    // prevData is the previous image of the line. When it is null, the propagation
                    // steps below are skipped and the line is only queued.
                    prevData = dbRoutines.GetDeletedRow(rec["UID"].ToString(), tTable);
                    if (prevData != null)
                    {
                        // A changed ItemCost is pushed into received stock, customer rows and
                        // exported links by addQBAdjust, which is given the old cost. For example,
                        // old 10.00 and new 12.00 lead to a 2.00 per-unit adjustment.
                        if (!rec["ItemCost"].Equals(prevData["ItemCost"]))
                            addQBAdjust(rec, globals.GetDecimal(prevData["ItemCost"].ToString()));

                        // Component lines point at their package through packDetail. When the
                        // package's asGroup flag flips, every component gets the new value.
                        // fldItems holds [AsGroup, UID] here.
                        fldItems.Clear();
                        fldItems.Add(rec["AsGroup"]);
                        fldItems.Add(rec["UID"]);
                        if (globals.GetBoolean(rec["asGroup"].ToString()) != globals.GetBoolean(prevData["asGroup"].ToString()))
                            dbRoutines.execQuery("update POItem set asGroup = @p1 where packDetail = @p2", fldItems);

                        // Slot 0 is swapped to CostAsPackage while slot 1 keeps the package UID,
                        // so the same list drives the component update for that flag.
                        fldItems[0] = rec["CostAsPackage"];
                        if (globals.GetBoolean(rec["CostAsPackage"].ToString()) != globals.GetBoolean(prevData["costAsPackage"].ToString()))
                            dbRoutines.execQuery("update poItem set costAsPackage = @p1 where packDetail = @p2", fldItems);
                        

                        // When the line moved to another item or location, the old item and the
                        // old stock detail are queued too, because their totals were computed with
                        // this line included.
                        if(!(globals.CompFields(rec, prevData, "ItemUID") && globals.CompFields(rec, prevData, "LocationUID")))
                        {
                            if (!globals.IsEmpty(prevData["ItemUID"].ToString()) && !Details.Contains(prevData["ItemUID"].ToString()))
                                Details.Add(globals.GetString(prevData["ItemUID"].ToString()));
                            if (!globals.IsEmpty(prevData["ItemUID"].ToString()) && !globals.IsEmpty(prevData["LocationUID"].ToString()))
                            {
                                fldItems.Clear();
                                fldItems.Add(prevData["ItemUID"]);
                                fldItems.Add(prevData["LocationUID"]);
                                idetail = dbRoutines.getDataRow("Select UID from invendetail where ItemUID = @p1 and LocationUID = @p2", fldItems);
                                if (idetail != null && !InventoryDetails.Contains(idetail["UID"].ToString()))
                                    InventoryDetails.Add(globals.GetString(idetail["UID"].ToString()));
                            }
                        }
                    }
                    // The line's current PO, parent package, item and stock detail are queued
                    // whether or not anything changed, so a no-op update on a line is enough to
                    // refresh all of them.
                    if (!globals.IsEmpty(rec["POUID"].ToString()) && !POs.Contains(globals.GetString(rec["POUID"].ToString())))
                        POs.Add(globals.GetString(rec["POUID"].ToString()));
                    if (!globals.IsEmpty(rec["PackDetail"].ToString()) && !Packages.Contains(globals.GetString(rec["PackDetail"].ToString())))
                        Packages.Add(globals.GetString(rec["PackDetail"].ToString()));
                    if (!globals.IsEmpty(rec["ItemUID"].ToString()) && !Details.Contains(rec["ItemUID"].ToString()))
                        Details.Add(globals.GetString(rec["ItemUID"].ToString()));
                    if (!globals.IsEmpty(rec["ItemUID"].ToString()) && !globals.IsEmpty(rec["LocationUID"].ToString()))
                    {
                        fldItems.Clear();
                        fldItems.Add(rec["ItemUID"]);
                        fldItems.Add(rec["LocationUID"]);
                        idetail = dbRoutines.getDataRow("Select UID from invendetail where ItemUID = @p1 and LocationUID = @p2", fldItems);
                        if (idetail != null && !InventoryDetails.Contains(idetail["UID"].ToString()))
                            InventoryDetails.Add(globals.GetString(idetail["UID"].ToString()));
                    }
                }
            }

                // These loops run after either branch, deletes included. PO totals come first,
                // then package receipt state, then stock details, then item totals. CalcPOTotals
                // only touches the PO row so that POUpdate recomputes it; its result is ignored
                // here.
                for (int i = 0; i <= POs.Count - 1; i++)
                    CalcPOTotals(POs[i], out result);

                // updatePackage marks a package line received once none of its components is still
                // unreceived, and reopens it otherwise.
                for (int i = 0; i <= Packages.Count - 1; i++)
                    updatePackage(Packages[i]);

                // Stock-detail totals are recalculated before item totals.
                for (int i = 0; i <= InventoryDetails.Count - 1; i++)
                    Inventory.CalcInvDetailTotals(InventoryDetails[i], out result);

                // Item-level totals come last, after all stock details of this statement have been
                // recalculated.
                for (int i = 0; i <= Details.Count - 1; i++)
                    Inventory.CalcInventoryTotals(Details[i], out result);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Fires on POLink. It sets the exported flags on links that carry a bill or PO reference. It
    /// also collects the lines whose received quantity depends on inventory links and touches those
    /// lines, so POItemUpdate recomputes their ActualQty from the link sum.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "POLinkUpdate", Target = "POLink", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void POLinkUpdate()
    {
        DataSet ins = null;
        DataSet dels = null;
        DataRow rec;
        string tTable = "POLink";
        // Despite its name, this list holds POItem UIDs taken from the links' POItemUID column.
        List<string> POs = new List<string>();
        SqlTriggerContext trigContext = SqlContext.TriggerContext;
        string spName = "PO.POLinkUpdate ";

        try
        {
            if (trigContext.TriggerAction == TriggerAction.Delete)
            {
                dels = dbRoutines.GetDeletedDataSet(tTable);
                if (dels != null)
                {
                    foreach (DataRow r in dels.Tables["Table"].Rows)
                    {
                        rec = dbRoutines.GetDeletedRow(r["UID"].ToString(), tTable);
                        // Only links whose DestType, after GetString, equals exactly "Added to
                        // Inventory" are collected. String.Equals is ordinal and case-sensitive
                        // here.
                        if (globals.GetString(rec["DestType"].ToString()).Equals("Added to Inventory") &&
                            !globals.IsEmpty(rec["POItemUID"].ToString()) &&
                            !POs.Contains(globals.GetString(rec["POItemUID"].ToString())))
                                POs.Add(globals.GetString(rec["POItemUID"].ToString()));
                    }
                }
            }

            if (trigContext.TriggerAction == TriggerAction.Update || trigContext.TriggerAction == TriggerAction.Insert)
            {
                ins = dbRoutines.GetInsertedDataSet(tTable);
                // Inserted and updated links are re-read by UID before their flags are set.
                foreach (DataRow r in ins.Tables["Table"].Rows)
                {
                    rec = dbRoutines.GetInsertedRow(r["UID"].ToString(), tTable);
                    if(globals.GetString(rec["DestType"].ToString()).Equals("Added to Inventory") &&
                        !globals.IsEmpty(rec["POItemUID"].ToString()) &&
                        !POs.Contains(globals.GetString(rec["POItemUID"].ToString())))
                        POs.Add(globals.GetString(rec["POItemUID"].ToString()));
                    // BillExported and POExported are switched on whenever BillID or POID holds a
                    // value. They are written back on every insert or update and are never
                    // switched off here.
                    if (!globals.IsEmpty(rec["BillID"].ToString()))
                        rec["BillExported"] = true;
                    if (!globals.IsEmpty(rec["POID"].ToString()))
                        rec["POExported"] = true;
                    dbRoutines.UpdateTable(rec, "POLink", "BillExported;POExported");
                }
            }

            // Each no-op update fires POItemUpdate for the collected line. Its CalcPOItemTotal
            // sums the line's POLink quantities again to get ActualQty.
            for (int i = 0; i <= POs.Count - 1; i++)
                dbRoutines.execQuery("Update poitem set uid = uid where uid = @p1", POs[i]);

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
       
    }

    /// <summary>
    /// Makes POUpdate recompute one PO. It reads the row and hands UpdateTable only the UID column,
    /// which holds the value it already had, so the stored data is unchanged while the PO update
    /// trigger runs. result is false when no PO has that UID.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcPOTotals(string UID, out bool result)
    {
        DataRow inRec = null;
        string spName = "PO.CalcPOTotals " + globals.QuotedStr(UID);
        
        try
        {
            inRec = dbRoutines.getDataByUID("PO", UID);
            if (inRec != null)
            {
                dbRoutines.UpdateTable(inRec, "PO", "UID");
                result = true;
            }
            else result = false;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sets Total in dPO, in memory only, to the summed TotalCost of the PO's lines, counting each
    /// cost once. A package line counts when it carries the cost (costAsPackage true); a plain line
    /// counts when its costAsPackage is false or null. A package of 100 costed as a package has
    /// component lines with costAsPackage true, so they are left out and Total is 100, not 200.
    /// </summary>
    private static void GetPOTotal(DataRow dPO)
    {
        DataRow dTot;
        List<string> sSQL = new List<string>();
        string spName = "PO.GetPOTotal " + globals.QuotedStr(dPO["UID"].ToString());

        try
        {
            // The three strings are joined by ListToString into one statement; the opening
            // parenthesis of the second part closes at the end of the third.
            sSQL.Add("Select Sum(TotalCost) as TotalCost from poItem where POUID = @p1");
            sSQL.Add("and ((isPackage = 'true' and costAsPackage = 'true')");
            sSQL.Add("or (isPackage = 'false' and coalesce(costAsPackage, 'false') = 'false' ))");
            dTot = dbRoutines.getDataRow(globals.ListToString(sSQL), dPO["UID"]);
            // When no total row comes back, Total keeps the value it had.
            if (dTot != null) dPO["Total"] = globals.GetCurrency(dTot["TotalCost"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Recomputes Total, fills the derived header fields and writes them. UpdatePOCodes returns its
    /// column list ending in ";", so appending "Total" gives a list such as
    /// "TakenBy;...;FullClassName;Total".
    /// </summary>
    private static void SetPOTotals(DataRow dRow, DataRow dDeleted)
    {
        string tFields;
        string spName = "PO.SetPOTotal " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            // The total is computed before the codes, so a derived field that depends on Closed or
            // the status sees the same row that is finally written.
            GetPOTotal(dRow);
            tFields = UpdatePOCodes(dRow, dDeleted);
            dbRoutines.UpdateTable(dRow, "PO", tFields + "Total");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Recomputes a line's derived fields and writes them. The list passed on becomes
    /// "Location;ShipMethod;TotalCost;Received;BackOrder;receiveddate;actualQty".
    /// </summary>
    private static void SetPOItemTotals(DataRow dRow)
    {
        string tFields;
        string spName = "PO.SetPOItemTotals " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            CalcPOItemTotal(dRow);
            tFields = UpdatePOItemCodes(dRow);
            dbRoutines.UpdateTable(dRow, "POItem", tFields + "TotalCost;Received;BackOrder;receiveddate;actualQty");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Recalculates the receipt state of a package line from its components, the rows whose
    /// packDetail is this UID.
    /// </summary>
    private static void updatePackage(string detailUID)
    {
        DataRow rec, pRec;
        List<object> fields = new List<object>();
        string spName = "PO.updatePackage " + globals.QuotedStr(detailUID);
        
        try
        {
            rec = dbRoutines.getDataByUID("POItem", detailUID);
            if (rec != null)
            {
                // Any component with received = 'false' keeps the package open. A package with no
                // components at all also finds no row, so it is marked received.
                pRec = dbRoutines.getDataRow("Select UID from poitem where received = 'false' and packDetail = @p1", rec["UID"]);
                if (pRec == null)
                {
                    // When complete, ActualQty becomes Quantity and ReceivedDate keeps an earlier
                    // date if one was set.
                    rec["Received"] = true;
                    rec["ActualQty"] = rec["Quantity"];
                    if (globals.IsEmpty(rec["ReceivedDate"].ToString()))
                        rec["ReceivedDate"] = DateTime.Now.Date;
                    // The order material whose UID sits in the package's CustEQUID takes ItemCost
                    // as its cost. AddOrderMatToPO stores the order material UID in a package
                    // header's CUSTEQUID, which is why this update is keyed on it.
                    fields.Add(rec["ItemCost"]);
                    fields.Add(rec["CustEQUID"]);
                    dbRoutines.execQuery("update ordermat set cost = @p1  where UID = @p2", fields);
                }
                else
                {
                    // Reopening clears ActualQty and ReceivedDate, so a new unreceived component
                    // undoes an earlier completion.
                    rec["Received"] = false;
                    rec["ActualQty"] = 0;
                    rec["ReceivedDate"] = DBNull.Value;
                }

                // The three receipt columns are written in both cases, so the stored row always
                // matches the state just computed.
                dbRoutines.UpdateTable(rec, "POItem", "Received;ActualQty;ReceivedDate");
                
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(spName, e.Message, e);
            throw e;
        }
    }
    
    /// <summary>
    /// Computes a line's derived fields in memory; SetPOItemTotals writes them. TotalCost =
    /// ItemCost × Quantity after FormatCurrency, for example 2.50 × 4 = 10.00.
    /// </summary>
    private static void CalcPOItemTotal(DataRow dRow)
    {
        DataRow dRecieve = null;
        string spName = "PO.CalcPOItemTotal " + globals.QuotedStr(dRow["UID"].ToString());
        
        try
        {
            dRow["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dRow["ItemCost"].ToString()) *
                globals.GetDecimal(dRow["Quantity"].ToString()));
            // A package line takes its receipt state from its components, with the same rules as
            // updatePackage.
            if (globals.GetBoolean(dRow["IsPackage"].ToString()))
            {
                dRecieve = dbRoutines.getDataRow("Select UID from poitem where received = 'false' and packDetail = @p1", dRow["UID"]);
                if (dRecieve == null)
                {
                    dRow["Received"] = true;
                    dRow["ActualQty"] = dRow["Quantity"];
                    if (globals.IsEmpty(dRow["ReceivedDate"].ToString()))
                        dRow["ReceivedDate"] = DateTime.Now.Date;
                }
                else
                {
                    dRow["Received"] = false;
                    dRow["ActualQty"] = 0;
                    dRow["ReceivedDate"] = DBNull.Value;
                }
            }
            else
            {
                // An ordinary stock line counts receipts from POLink: ActualQty is the summed qty
                // of its links, except links of type 'cleared jit'. Service lines keep the
                // ActualQty already stored, which AutoReceivePOItem sets to Quantity.
                if (!globals.GetBoolean(dRow["IsService"].ToString()))
                {
                    dRecieve = dbRoutines.getDataRow("select coalesce(sum(qty), 0) as Actual from polink where poitemuid = @p1 and destType <> 'cleared jit'", dRow["UID"].ToString());
                    if (dRecieve != null)
                        dRow["ActualQty"] = dRecieve["Actual"];
                    else
                        dRow["ActualQty"] = 0;
                }
                // Received means Quantity is covered once back-ordered units are set aside.
                // Quantity 10, ActualQty 12 and BOQty 2 give 10 <= 10, so true; with ActualQty 11
                // it is false. Service lines are judged by this rule too.
                dRow["RECEIVED"] = (globals.GetDecimal(dRow["QUANTITY"].ToString()) <=
                           (globals.GetDecimal(dRow["ACTUALQTY"].ToString()) - globals.GetDecimal(dRow["BOQTY"].ToString())));
                // BackOrder simply mirrors whether any BOQty is recorded.
                dRow["BACKORDER"] = (globals.GetDecimal(dRow["BOQTY"].ToString()) > 0 ? true : false);
            }

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Moves customer row MatLUID through the PO states for qty units. LinkStatus is read as a
    /// tPOStatus value, and the POItem supplies cost and location. Each case does nothing when qty
    /// is 0 or less. OrderUID and OrderNumber appear only in the log label.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ApplyPOStatus(string MatLUID, string MatDUID, string POItemUID, int LinkStatus, string OrderUID, long OrderNumber, decimal qty)
    {
        DataRow custEQ, locRec, dPOI;
        string spName = "PO.ApplyPOStatus " + globals.QuotedStr(MatLUID) + ", " + globals.QuotedStr(MatDUID) + ", " +
            globals.QuotedStr(POItemUID) + ", " + LinkStatus.ToString() + ", " +
            globals.QuotedStr(OrderUID) + ", " + OrderNumber.ToString() + ", " + qty.ToString();

        try
        {
            dPOI = dbRoutines.getDataByUID("POItem", POItemUID);
            custEQ = dbRoutines.getDataByUID("custEQuip", MatLUID);
            locRec = null;
            switch ((globals.tPOStatus)LinkStatus)
            {
                // On order: qty moves from JITCOUNT to POCOUNT, so JIT 3, PO 0 and qty 2 give JIT
                // 1, PO 2. The row also takes the line's item cost and UID.
                case globals.tPOStatus.tPOOnOrder:
                    if (qty > 0)
                    {
                        custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                        custEQ["LinkStatus"] = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatOnOrder);
                        custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOOnOrder;
                        custEQ["POStatus"] = globals.POStatusToStr((int)globals.tPOStatus.tPOOnOrder);
                        custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["POCOUNT"] = globals.GetDecimal(custEQ["POCOUNT"].ToString()) + qty;
                        custEQ["JITCOUNT"] = globals.GetDecimal(custEQ["JITCOUNT"].ToString()) - qty;
                        custEQ["ITEMCOST"] = globals.GetDecimal(dPOI["ITEMCOST"].ToString());
                        custEQ["POITEMUID"] = globals.GetString(dPOI["UID"].ToString());

                        // The column list handed to UpdateTable names what this case changed;
                        // LinkStatus and POStatus texts are set above but are not in the list.
                        dbRoutines.UpdateTable(custEQ, "CustEquip", "linkStatusCode;LinkStatusDate;POStatusCode;POStatusDate;POCount;JitCount;ItemCost;POItemUID;LocationUID");
                    }
                    break;

                // Received: POCount drops by qty and is clamped at 0. For example, POCount 5 and
                // qty 2 leave 3.
                case globals.tPOStatus.tPOReceived:
                    if (qty > 0)
                    {
                        custEQ["POCount"] = globals.GetDecimal(custEQ["POCount"].ToString()) - qty;
                        if (globals.GetDecimal(custEQ["POCount"].ToString()) < 0)
                            custEQ["POCount"] = 0;
                        // Only when nothing is left on order does the row get the received status,
                        // qty as its Quantity, the in-stock link status, the new stock detail and
                        // the line's location. While units remain on order, MatDetailUID is
                        // cleared instead.
                        if (globals.GetDecimal(custEQ["POCOUNT"].ToString()) == 0)
                        {
                            custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOReceived;
                            custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                        }
                        if (globals.GetDecimal(custEQ["POCOUNT"].ToString()) == 0)
                        {
                            custEQ["Quantity"] = qty;
                            custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatInStock;
                            custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                            custEQ["MATDETAILUID"] = MatDUID;
                            custEQ["LOCATIONUID"] = globals.GetString(dPOI["LOCATIONUID"].ToString());
                        }
                        else
                            custEQ["MatDetailUID"] = "";

                        dbRoutines.UpdateTable(custEQ, "CustEquip", "MatDetailUID;linkStatusCode;LinkStatusDate;POStatusCode;POStatusDate;POCount;JItCount;LocationUID");
                    }
                    break;

                // Reversed: qty goes back from POCOUNT to JITCOUNT. The link status becomes
                // has-jit only if JITCOUNT is then positive, while LINKSTATUSDATE is stamped in
                // both cases.
                case globals.tPOStatus.tPOReversed:
                    if (qty > 0)
                    {
                        custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOReversed;
                        custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["POCOUNT"] = globals.GetDecimal(custEQ["POCOUNT"].ToString()) - qty;
                        custEQ["JITCOUNT"] = globals.GetDecimal(custEQ["JITCOUNT"].ToString()) + qty;
                        custEQ["MATDETAILUID"] = MatDUID;
                        if (globals.GetDecimal(custEQ["JITCOUNT"].ToString()) > 0)
                            custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatHasJit;
                        custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["LOCATIONUID"] = globals.GetString(dPOI["LOCATIONUID"].ToString());

                        dbRoutines.UpdateTable(custEQ, "CustEquip", "MatDetailUID;linkStatusCode;LinkStatusDate;POStatusCode;POStatusDate;POCount;JItCount;LocationUID");
                    }
                    break;

                // Cancel makes the same changes as the reversed case, including writing the
                // tPOReversed status code.
                case globals.tPOStatus.tPOCancel:
                    if (qty > 0)
                    {
                        custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOReversed;
                        custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["POCOUNT"] = globals.GetDecimal(custEQ["POCOUNT"].ToString()) - qty;
                        custEQ["JITCOUNT"] = globals.GetDecimal(custEQ["JITCOUNT"].ToString()) + qty;
                        custEQ["MATDETAILUID"] = MatDUID;
                        if (globals.GetDecimal(custEQ["JITCOUNT"].ToString()) > 0)
                            custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatHasJit;
                        custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                        custEQ["LOCATIONUID"] = globals.GetString(dPOI["LOCATIONUID"].ToString());

                        dbRoutines.UpdateTable(custEQ, "CustEquip", "MatDetailUID;linkStatusCode;LinkStatusDate;POStatusCode;POStatusDate;POCount;JItCount;LocationUID");
                    }
                    break;

            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Expands package line POItemUID into one component line per PackItem row of package PackUID,
    /// for aQuant packages. Labor parts are priced from ServiceItem. Stock parts flagged
    /// UpdateInventory are priced from the vendor's POCost for the zone, else the inventory cost.
    /// Parts that are neither labor nor UpdateInventory are skipped.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddPackageToPO(string PackUID, bool asPackage, decimal aQuant, string POUID, string POItemUID, string ZoneUID, bool noCost)
    {
        decimal iQty, aCost, tCost, itemTotal, itemCost;
        DataRow rec = null;
        DataSet packDetails = null;
        DataRow iRec = null, vRec = null;  
        List<object> fields = new List<object>();

        tCost = 0;
        aCost = 0;
        itemTotal = 0;
        string spName = "PO.AddPackageToPO " + globals.QuotedStr(PackUID) + ", " + globals.QuotedStr(asPackage.ToString()) + ", " +
            aQuant.ToString() + ", " + globals.QuotedStr(POUID) + ", " + globals.QuotedStr(POItemUID) + ", " + globals.QuotedStr(ZoneUID) + ", " +
            globals.QuotedStr(noCost.ToString());

        try
        {
            // The parent line is loaded once and reused as the template for every component. Each
            // pass overlays the pack part with CopyRec and gives the row a fresh UID, so fields
            // not reset carry over from the parent or the previous component.
            iRec = dbRoutines.getDataByUID("POItem", POItemUID);
            packDetails = dbRoutines.getDataSet("Select * from PackItem where PackUID = @p1", PackUID);
            if (packDetails != null)
            {
                foreach (DataRow dRow in packDetails.Tables["Table"].Rows)
                {
                    if (!globals.GetBoolean(dRow["ISLABOR"].ToString()) && globals.GetBoolean(dRow["UpdateInventory"].ToString()))
                    {
                        rec = dbRoutines.getDataByUID("Inventory", globals.GetString(dRow["ITEMUID"].ToString()));
                        if (rec != null)
                        {
                            // Component quantity is packages times the part's quantity per
                            // package, for example aQuant 3 × QUANTITY 2 = 6.
                            iQty = aQuant * globals.GetDecimal(dRow["QUANTITY"].ToString());
                            fields.Clear();
                            fields.Add(dRow["ItemUID"]);
                            fields.Add(iRec["VendorUID"]);
                            fields.Add(ZoneUID);
                            if (!noCost)
                            {
                                // The vendor cost is looked up by item, the parent line's vendor
                                // and ZoneUID. When no vendor row matches, the inventory COST is
                                // used.
                                vRec = dbRoutines.getDataRow("Select POCost from Venditem where ItemUID = @p1  and VendorUID = @p2 and ZoneUID = @p3", fields);
                                if (vRec == null)
                                    itemCost = globals.GetDecimal(rec["COST"].ToString());
                                else
                                    itemCost = globals.GetDecimal(vRec["POCost"].ToString());
                            }
                            else
                                itemCost = 0;
                            // tCost is this component's line total. aCost sums unit costs and
                            // itemTotal sums line totals across components.
                            tCost = itemCost * iQty;
                            aCost = aCost + itemCost;
                            itemTotal = itemTotal + tCost;

                            dbRoutines.CopyRec(dRow, iRec, true);
                            // With noCost the component is zero-priced and the running sums are
                            // reset, so they end at 0.
                            if (noCost)
                            {
                                itemCost = 0;
                                tCost = 0;
                                aCost = 0;
                                itemTotal = 0;
                            }
                            // A fresh UID is needed on every pass because the same template row is
                            // inserted again for the next part.
                            iRec["UID"] = globals.GetUID("PI");
                            iRec["DateIn"] = DateTime.Now.Date;
                            iRec["ITEMDESC"] = globals.GetString(dRow["DESCRIPTION"].ToString());
                            iRec["QUANTITY"] = iQty;
                            iRec["ActualQty"] = 0;
                            iRec["AsGroup"] = asPackage;
                            if (!noCost)
                            {
                                iRec["ITEMCOST"] = itemCost;
                                iRec["TOTALCOST"] = globals.FormatCurrency(tCost);
                            }
                            else
                            {
                                iRec["ITEMCOST"] =0;
                                iRec["TOTALCOST"] = 0;
                            }
                            // PACKDETAIL ties the component to the parent line and ISBREAKOUT
                            // marks it as a component. The insert fires POItemUpdate, which queues
                            // the parent for updatePackage.
                            iRec["PACKDETAIL"] = POItemUID;
                            iRec["ISPACKAGE"] = false;
                            iRec["ISBREAKOUT"] = true;
                            iRec["ISSERVICE"] = false;
                            dbRoutines.InsertRecord(iRec, "POItem");

                            // Each stock component records an on-order inventory transaction for
                            // its own quantity.
                            AddPOTrans(iRec, iQty, globals.tInvAction.iPOOrder, "", "");
                           
                        }
                    }
                    else if (globals.GetBoolean(dRow["ISLABOR"].ToString()))
                    {
                        // Labor parts use the ServiceItem cost for both the unit cost and the line
                        // total, unless noCost zeroes them on the line.
                        rec = dbRoutines.getDataByUID("ServiceItem", dRow["ItemUID"].ToString());
                        if (rec != null)
                        {
                            iQty = aQuant * globals.GetDecimal(dRow["QUANTITY"].ToString());
                            tCost = globals.GetDecimal(rec["COST"].ToString()) * iQty;
                            aCost = aCost + globals.GetDecimal(rec["Cost"].ToString());
                            itemTotal = itemTotal + tCost;

                            dbRoutines.CopyRec(dRow, iRec, true);
                            iRec["UID"] = globals.GetUID("PI");
                            iRec["DateIn"] = DateTime.Now.Date;
                            iRec["ITEMDESC"] = globals.GetString(dRow["DESCRIPTION"].ToString());
                            iRec["QUANTITY"] = iQty;
                            iRec["ActualQty"] = 0;
                            iRec["AsGroup"] = asPackage;
                            if (!noCost)
                            {
                                iRec["ITEMCOST"] = globals.GetDecimal(rec["COST"].ToString());
                                iRec["TOTALCOST"] = globals.FormatCurrency(tCost);
                            }
                            else
                            {
                                iRec["ITEMCOST"] = 0;
                                iRec["TOTALCOST"] = 0;
                            }
                            iRec["PACKDETAIL"] = POItemUID;
                            iRec["ISPACKAGE"] = false;
                            iRec["ISBREAKOUT"] = true;
                            iRec["ISSERVICE"] = false;
                            dbRoutines.InsertRecord(iRec, "POItem");
                            AddPOTrans(iRec, iQty, globals.tInvAction.iPOOrder, "", "");
                        }
                    }
                }
            }
            fields.Clear();
            fields.Add(aCost);
            fields.Add(itemTotal);
            fields.Add(POItemUID);
            // When the package is taken as a group and the components are priced (noCost false),
            // the parent's own cost is zeroed so the value is not carried twice.
            if (asPackage)
            {
                if (!noCost)
                    dbRoutines.execQuery("Update POItem set ItemCost = 0, TotalCost =  0 where UID = @p1", POItemUID);
            }
        }

        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Fills derived header fields in dRow and returns the ";"-terminated list of columns it
    /// touched, which SetPOTotals writes. Each code name column is filled from its UID column
    /// through UpdateCodeValues, using three parallel lists: name column, UID column and lookup
    /// table.
    /// </summary>
    private static string UpdatePOCodes(DataRow dRow, DataRow dDeleted)
    {
        string fields;
        string delim = "";
        DataRow poItemRec = null;
        // Defaults are read up front; when no defaults row exists, auto-close is simply not
        // applied.
        DataRow defRec = dbRoutines.GetDataRow("Select NoPOAutoclose from defaults");
        List<string> tFields = new List<string>();
        List<string> dFields = new List<string>();
        List<string> tTypes = new List<string>();
        string spName = "PO.UpdatePOCodes " + globals.QuotedStr(dRow["UID"].ToString());

        
        try
        {
            // Entry i of tFields, dFields and tTypes describe the same code, for example TakenBy
            // filled from TakenByUID through SMPUser; the three lists must stay in step.
            tFields.Add("TakenBy"); dFields.Add("TakenByUID"); tTypes.Add("SMPUser");
            tFields.Add("RequestedBy"); dFields.Add("RequestedByUID"); tTypes.Add("SMPUser");
            tFields.Add("ApprovedBy"); dFields.Add("ApprovedByUID"); tTypes.Add("SMPUser");
            tFields.Add("POStatus"); dFields.Add("POStatusUID"); tTypes.Add("POStatus");
            tFields.Add("vName"); dFields.Add("VendorUID"); tTypes.Add("Vendor");
            tFields.Add("Class"); dFields.Add("ClassUID"); tTypes.Add("Classes");
            tFields.Add("Location"); dFields.Add("LocationUID"); tTypes.Add("Location");
            tFields.Add("Delivery"); dFields.Add("DeliveryUID"); tTypes.Add("Delivery");
            // Closed is derived only when the PO has at least one line. Any line neither received
            // nor canceled reopens it; otherwise it closes unless NoPOAutoClose is set. A PO with
            // no lines keeps its Closed value.
            poItemRec = dbRoutines.getDataRow("Select top 1 UID from poitem where pouid = @p1", dRow["UID"].ToString());
            if (poItemRec != null && poItemRec.Table.Rows.Count > 0)
            {
                poItemRec = dbRoutines.getDataRow("Select top 1 UID from poitem where pouid = @p1 and received = 'false' and canceled = 'false'", dRow["UID"].ToString());
                if (poItemRec != null && poItemRec.Table.Rows.Count > 0)
                    dRow["Closed"] = false;
                else
                {
                    if (defRec != null && !globals.GetBoolean(defRec["NoPOAutoClose"].ToString()))
                        dRow["Closed"] = true;
                }
            }

            // UpdatePOStatus runs after Closed is derived, so an automatic close also switches the
            // status. It runs before the code loop, so the POStatus name follows the new
            // POStatusUID.
            UpdatePOStatus(dRow, dDeleted);
            for (int i = 0; i < tFields.Count; i++)
                dbglobals.UpdateCodeValues(dRow, tFields[i], dFields[i], tTypes[i]);
            // POStatusUID and Closed are added to the write list because UpdatePOStatus and the
            // auto-close above may have changed them.
            tFields.Add("PoStatusUID");
            tFields.Add("Closed");
            // A missing or zero PO number is drawn from the purchase-order number sequence and
            // added to the written columns.
            if (globals.IsEmpty(dRow["PONUMBER"].ToString()) || globals.GetLongInt(dRow["PONUMBER"].ToString()) == 0)
            {
                dRow["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                tFields.Add("PONumber");
            }

            // An empty RefNum defaults to the PO number, which by now is set.
            if (globals.IsEmpty(globals.GetString(dRow["REFNUM"].ToString())))
            {
                dRow["REFNUM"] = globals.GetString(dRow["PONUMBER"].ToString());
                tFields.Add("Refnum");
            }
            // SHIPADDRESSBLOCK is rebuilt on every save from the ship name and address parts, with
            // an empty string as the last part.
            dRow["SHIPADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["SHIPNAME"].ToString()), globals.GetString(dRow["SHIPADDRESS1"].ToString()),
                                                                  globals.GetString(dRow["SHIPADDRESS2"].ToString()), globals.GetString(dRow["SHIPCITY"].ToString()),
                                                                  globals.GetString(dRow["SHIPST"].ToString()), globals.GetString(dRow["SHIPZIP"].ToString()), "");
            tFields.Add("SHIPADDRESSBLOCK");
            // Updating Phones and faxes

            dRow["FSHIPPHONE"] = globals.FormatPhone(globals.GetString(dRow["FSHIPPHONE"].ToString()));
            // The F columns are formatted first and the plain columns are then derived from them.
            // A plain number edited without its F column is therefore replaced by the unformatted
            // F value.
            dRow["FSHIPFAX"] = globals.FormatPhone(globals.GetString(dRow["FSHIPFAX"].ToString()));
            dRow["FSHIPCELL"] = globals.FormatPhone(globals.GetString(dRow["FSHIPCELL"].ToString()));
            dRow["SHIPPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPPHONE"].ToString()));
            dRow["SHIPFAX"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPFAX"].ToString()));
            dRow["SHIPCELL"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPCELL"].ToString()));
            
            tFields.Add("FShipPhone");
            tFields.Add("FShipFax");
            tFields.Add("FShipCell");
            tFields.Add("Shipphone");
            tFields.Add("ShipCell");
            tFields.Add("ShipFax");

            // FullClassName is looked up again on every save from ClassUID.
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            tFields.Add("FullClassName");

            // Joined with ";" plus a trailing ";", so [A, B] becomes "A;B;".
            fields = "";
            for (int i = 0; i < tFields.Count; i++)
            {
                fields = fields + delim + tFields[i];
                delim = ";";
            }
            fields = fields + ";";
            return fields;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Picks a default status. A new PO (no previous image) without a status gets the POStatus row
    /// flagged defaultNew. An existing PO whose Closed value just turned true gets the defaultClose
    /// row. When no flagged row exists, the status is left as it is.
    /// </summary>
    private static void UpdatePOStatus(DataRow dNew, DataRow dOld)
    {
        DataRow codeRow = null;
        string spName = "PO.UpdatePOStatus " + globals.QuotedStr(dNew["UID"].ToString());

        try
        {
            if (dOld == null && globals.IsEmpty(globals.GetString(dNew["POStatusUID"].ToString())))
            {
                codeRow = dbRoutines.GetDataRow("Select UID from POStatus where defaultNew = 'true'");
                if (codeRow != null) dNew["POStatusUID"] = codeRow["UID"];
            }
            else if (dNew != null && dOld != null)
            {
                // Equals compares boxed values, so a change from DBNull to true also counts as a
                // transition to closed.
                if (globals.GetBoolean(dNew["Closed"].ToString()) && !dNew["Closed"].Equals(dOld["Closed"]))
                {
                    codeRow = dbRoutines.GetDataRow("Select UID from POStatus where defaultClose = 'true'");
                    if (codeRow != null) dNew["POStatusUID"] = codeRow["UID"];
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Fills the Location and ShipMethod names from their UIDs and returns "Location;ShipMethod;"
    /// for SetPOItemTotals to extend.
    /// </summary>
    private static string UpdatePOItemCodes(DataRow dRow)
    {
        string fields;
        string delim = "";
        List<string> tFields = new List<string>();
        List<string> dFields = new List<string>();
        List<string> tTypes = new List<string>();
        string spName = "PO.UpdatePOItemCodes " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            tFields.Add("Location"); dFields.Add("LocationUID"); tTypes.Add("Location");
            tFields.Add("ShipMethod"); dFields.Add("ShipMethodUID"); tTypes.Add("ShipMeth");

            for (int i = 0; i < tFields.Count; i++)
                dbglobals.UpdateCodeValues(dRow, tFields[i], dFields[i], tTypes[i]);

            fields = "";
            for (int i = 0; i < tFields.Count; i++)
            {
                fields = fields + delim + tFields[i];
                delim = ";";
            }
            fields = fields + ";";
            return fields;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Receives one scanned item against a PO by item number. result stays 0 on success. It is -1
    /// when the PO does not exist, -2 when no unreceived line with that item number is found, and
    /// -3 when the serial already exists for that item in MatDetail.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReceivePOItemBySerial(string POUID, string ItemNum, string aSerial, decimal aQuantity, string LocationUID, out int result)
    {
        DataRow detail = null, rec = null, iRec = null, dup = null;
        string cUID;
        List<object> fields = new List<object>();
        string spName = "PO.ReceivePOItemBySerial " + globals.QuotedStr(POUID) + ", " + globals.QuotedStr(ItemNum) + ", " +
            globals.QuotedStr(aSerial) + ", " + aQuantity.ToString() + ", " + globals.QuotedStr(LocationUID);

        try
        {
            result = 0;
            fields.Add(POUID);
            fields.Add(ItemNum);
            // The condition named "New" is looked up once and passed to ReceivePOItem as the
            // condition of the received stock.
            cUID = dbglobals.GetUIDByName("InvenCondition", "New");
            // A line still carrying jit is preferred, so a scan fills customer demand before plain
            // stock lines. Otherwise any unreceived line with that item number is taken.
            detail = dbRoutines.getDataRow("Select * from POItem where POUID = @p1 and ItemNum = @p2 and Received = 'false' and JitCount > 0", fields);
            if (detail == null)
                detail = dbRoutines.getDataRow("Select * from POItem where POUID = @p1 and ItemNum = @p2 and Received = 'false'", fields);
            rec = dbRoutines.getDataByUID("PO", POUID); 
            if (rec == null)
            {
                result = -1;
                return;
            }

            if (detail == null)
            {
                result = -2;
                return;
            }

            // Empty, "<blank>" and "-blank-" are treated as no serial, so the duplicate check is
            // skipped for them. Any other serial must be new for that item.
            if(aSerial.Length > 0 && aSerial != "<blank>" && aSerial != "-blank-")
            {
                fields.Clear();
                fields.Add(detail["ItemUID"]);
                fields.Add(aSerial);
                dup = dbRoutines.getDataRow("Select UID from MatDetail where ItemUID = @p1 and SerialNumber = @p2", fields); // Stop dups
                if (dup != null)
                {
                    result = -3;
                    return;
                }
                
            }
            // Get Inventory
            iRec = dbRoutines.getDataByUID("Inventory", detail["ItemUID"].ToString());
            if (iRec != null)
            {
                // An empty LocationUID uses the inventory item's default location; otherwise the
                // given location and its name are used. Shelf and bin always come from the
                // inventory item.
                if (LocationUID == "")
                {
                    detail["LOCATION"] = globals.GetString(iRec["DEFAULTLOCATION"].ToString());
                    detail["LOCATIONUID"] = globals.GetString(iRec["DEFAULTLOCATIONUID"].ToString());
                }
                else
                {
                    detail["LocationUID"] = LocationUID;
                    detail["Location"] = dbglobals.GetNameByUID("Location", LocationUID); 
                }
                detail["SHELF"] = globals.GetString(iRec["SHELF"].ToString());
                detail["BIN"] = globals.GetString(iRec["BIN"].ToString());
            }

            // Back order is cleared and the receive date stamped before ReceivePOItem, which then
            // adds aQuantity to ActualQty and creates the stock in the PO's zone.
            detail["BOQTY"] = 0;
            detail["RECEIVEDDATE"] = DateTime.Now.Date;
           
            dbRoutines.UpdateTable(detail, "POItem","Location;LocationUID;shelf;bin;boqty;actualqty;receiveddate");
            ReceivePOItem(detail["UID"].ToString(), aSerial, cUID, "", aQuantity, rec["ZoneUID"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Receives one unit per serial in the ";"-separated list, so "A1;A2;A3" makes three calls with
    /// quantity 1. An empty string still yields one call with an empty serial, and empty parts such
    /// as in "A1;;A2" yield empty serials too. MaxSize=-1 maps the parameter to nvarchar(max).
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReceivePOItemList(string POItemUID, [SqlFacet(MaxSize=-1)] string aSerial, string conditionUID, string StatusUID, string ZoneUID)
    {
        string[] sArray = aSerial.Split(';');

        foreach (string s in sArray)
            ReceivePOItem(POItemUID, s, conditionUID, StatusUID, (decimal)1, ZoneUID);

    }

    /// <summary>
    /// Core receiving path for aQuantity units of one line. Service lines only get a "Service Item"
    /// link. Stock lines are priced, added to inventory, split between jit demand and stock,
    /// counted into ActualQty, and finally the item's inventory totals are recalculated.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReceivePOItem(string POItemUID, string aSerial, string conditionUID, string StatusUID, decimal aQuantity, string ZoneUID)
    {
        string dUID;
        decimal bucketPrice, cRetail;
        DataRow rec = null, mRec = null, vRec = null;
        DataSet packDetails = null;
        List<object> fields = new List<object>();
       
        string spName = "PO.ReceivePOItem " + globals.QuotedStr(POItemUID) + ", " + globals.QuotedStr(aSerial) + ", " +
            globals.QuotedStr(conditionUID) + ", " + globals.QuotedStr(StatusUID) + ", " + aQuantity.ToString() + ", " + globals.QuotedStr(ZoneUID);

        

        try
        {
            // An unknown line UID returns silently, with nothing written.
            rec = dbRoutines.getDataByUID("POItem", POItemUID);
            if (rec == null)
                return;

            if (globals.GetBoolean(rec["IsService"].ToString()))
            {
                AddPOLink(rec, "", "Service Item", globals.GetDecimal(rec["Quantity"].ToString()), "");
                return;
            }

            // check venditem for a cost first ...

            if(!globals.IsEmpty(rec["vItemUID"].ToString()))
                vRec = dbRoutines.getDataRow("select cost from venditem where uid = @p1", rec["vITemUID"]);
            // The cost source order is: the line's own vendor item, then the vendor item for item,
            // line vendor and ZoneUID, then the line's ITEMCOST. Lines costed as part of a package
            // always use ITEMCOST.
            if (vRec == null)
            {
                fields.Add(rec["ItemUID"]);
                fields.Add(rec["VendorUID"]);
                fields.Add(ZoneUID);
                vRec = dbRoutines.getDataRow("Select Cost from Venditem where ItemUID = @p1 and VendorUID = @p2 and ZoneUID = @p3", fields);
            }
            if (!globals.GetBoolean(rec["CostAsPackage"].ToString()))
            {
                if (vRec == null)
                    bucketPrice = globals.GetDecimal(rec["ITEMCOST"].ToString());
                else
                    bucketPrice = globals.GetDecimal(vRec["Cost"].ToString());
            }
            else
                bucketPrice = globals.GetDecimal(rec["ItemCost"].ToString());
                

            // A line whose item is not in Inventory stops here, after the price lookup but before
            // any stock is created.
            mRec = dbRoutines.getDataByUID("Inventory", rec["ItemUID"].ToString());
            if (mRec == null)
                return;

            // AddToInventory gets the bucket price and, as its last argument, true unless the line
            // is costed as a package.
            Inventory.AddToInventory(rec["ItemUID"].ToString(), aSerial, globals.GetString(rec["LOCATIONUID"].ToString()), globals.GetString(rec["POUID"].ToString()),
                       globals.GetInt(rec["PONUMBER"].ToString()), 0, bucketPrice, (int)globals.tMatLinkStatus.tMatHasJit, "", false, conditionUID,
                       globals.GetString(rec["VendorUID"].ToString()), globals.GetString(rec["Shelf"].ToString()), globals.GetString(rec["Bin"].ToString()),
                       globals.GetString(rec["vPartNum"].ToString()), globals.GetString(rec["MPartNum"].ToString()), StatusUID, out dUID, ZoneUID, !globals.GetBoolean(rec["CostAsPackage"].ToString()));

            cRetail = 0;
            if (mRec != null)
            {
                // A line still carrying jit serves customer demand first through ReceiveJitItem.
                // JitCount drops and ActualQty rises by the same amount, so JitCount 3, ActualQty
                // 0 and aQuantity 1 give 2 and 1.
                if (globals.GetDecimal(rec["JitCount"].ToString()) > 0)
                {
                    ReceiveJitItem(rec, aQuantity, aSerial, conditionUID, StatusUID, ZoneUID);
                    rec["JitCount"] = globals.GetDecimal(rec["JitCount"].ToString()) - aQuantity;
                    rec["ActualQty"] = globals.GetDecimal(rec["ActualQty"].ToString()) + aQuantity;
                    dbRoutines.UpdateTable(rec, "POItem", "JitCount;ActualQty");
                   
                }
                else
                {
                    // A whole package line that is not itself a component is received as its
                    // parts: stock is created for each PackItem row flagged UPDATEINVENTORY.
                    if (globals.GetBoolean(rec["ISPACKAGE"].ToString()) && !globals.GetBoolean(rec["ISBREAKOUT"].ToString()))
                    {
                        // break out packages into components for this part

                        packDetails = dbRoutines.getDataSet("Select * from PackItem where PackUID = @p1",rec["ItemUID"]);
                        foreach (DataRow ci in packDetails.Tables["Table"].Rows)
                        {
                            if (globals.GetBoolean(ci["UPDATEINVENTORY"].ToString()))
                                CreateDetailFromPackItem(rec, ci, aSerial, conditionUID, StatusUID, aQuantity, ZoneUID);

                        }

                    }
                    else
                    {
                        // place in inventory

                        cRetail = globals.GetDecimal(mRec["RETAIL1"].ToString());
                        // A serialized receipt always creates a detail of quantity 1, whatever
                        // aQuantity is. Without a serial, the full aQuantity goes into one detail.
                        // The new detail UID is recorded on the link.
                        if (aSerial != "")
                            dUID = CreateDetailFromItem(rec, globals.GetDecimal(mRec["Retail1"].ToString()), aSerial, conditionUID, StatusUID, 1, ZoneUID);
                        else
                            dUID = CreateDetailFromItem(rec, globals.GetDecimal(mRec["Retail1"].ToString()), "", conditionUID, StatusUID, aQuantity, ZoneUID);

                        AddPOLink(rec, dUID, "Added to inventory", aQuantity, aSerial);
                        
                    }
                    // ActualQty rises by aQuantity in both the package and the stock case.
                    rec["ActualQty"] = globals.GetDecimal(rec["ActualQty"].ToString()) + aQuantity;
                    dbRoutines.UpdateTable(rec, "POItem", "ActualQty");
                  
                }
                // A component line touches its parent package line, so POItemUpdate checks again
                // whether the whole package is now received.
                if(!globals.IsEmpty(rec["PackDetail"].ToString()))
                    dbRoutines.execQuery("Update POItem set UID = UID where UID = @p1", rec["PackDetail"]);
            }
            // LastReceived is set to now and then passed through GetDate before it is written.
            mRec["LastReceived"] = DateTime.Now;
            mRec["LastReceived"] = globals.GetDate(mRec["LastReceived"].ToString());
            dbRoutines.UpdateTable(mRec, "Inventory", "LastReceived");
            // Item totals are recalculated once, after all stock and link rows for this receipt
            // exist.
            Inventory.ReCalcInventoryTotals(rec["ItemUID"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Records where received units went as a POLink row, then logs the matching inventory
    /// transaction. "Cleared Jit" is logged as a hold, "Service Item" gets no transaction, and any
    /// other type is logged as a PO receipt. The insert fires POLinkUpdate.
    /// </summary>
    private static void AddPOLink(DataRow dPOItem, string DestUID, string DestType, decimal qty, string SerialNumber)
    {
        DataRow rec;
        string spName = "PO.AddPOLink " + globals.QuotedStr(dPOItem["UID"].ToString()) + ", " + globals.QuotedStr(DestUID) + ", " + globals.QuotedStr(DestType) + ", " +
            qty.ToString() + ", " + globals.QuotedStr(SerialNumber);

        try
        {
            rec = dbRoutines.NewRec("POLink", "PL");
            rec["POUID"] = dPOItem["POUID"].ToString();
            rec["POITEMUID"] = dPOItem["UID"].ToString();
            rec["DESTUID"] = DestUID;
            rec["ITEMUID"] = dPOItem["ItemUID"].ToString();
            rec["PONUMBER"] = dPOItem["PONumber"];
            rec["ORDERNUMBER"] = dPOItem["OrderNumber"];
            rec["QTY"] = qty;
            rec["DESTTYPE"] = DestType;
            rec["SERIALNUMBER"] = SerialNumber;
            dbRoutines.InsertRecord(rec, "POLink");

            // DestType is compared with ==, so the case of the text matters for choosing the
            // transaction.
            if (DestType == "Cleared Jit")
                AddPOTrans(dPOItem, qty, globals.tInvAction.iHold, DestUID, SerialNumber);
            else if (DestType != "Service Item")
                AddPOTrans(dPOItem, qty, globals.tInvAction.iPOReceive, DestUID, SerialNumber);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Receives everything still outstanding on a line: Quantity minus ActualQty, for example 10 −
    /// 4 = 6. A missing or unknown location falls back to the item's default location, shelf and
    /// bin, and back order is cleared.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AutoReceivePOItem(string POItemUID, string ZoneUID)
    {
        decimal aQty;
        string lUID;
        decimal cQty;
        DataRow rec, inRec, loc;

        string spName = "PO.AutoReceivePOItem " + globals.QuotedStr(POItemUID) + ", " + globals.QuotedStr(ZoneUID);

        try
        {
            rec = dbRoutines.getDataByUID("POItem", POItemUID);
            lUID = globals.GetString(rec["LOCATIONUID"].ToString());
            loc = dbRoutines.getDataByUID("Location", lUID);
            aQty = globals.GetDecimal(rec["BOQTY"].ToString()) * -1;
            inRec = dbRoutines.getDataByUID("Inventory", rec["ITEMUID"].ToString());
            cQty = globals.GetDecimal(rec["QUANTITY"].ToString()) - globals.GetDecimal(rec["ACTUALQTY"].ToString());
            if ((globals.IsEmpty(lUID) || loc == null) && inRec != null)
            {
                rec["LOCATION"] = globals.GetString(inRec["DEFAULTLOCATION"].ToString());
                rec["LOCATIONUID"] = globals.GetString(inRec["DEFAULTLOCATIONUID"].ToString());
                rec["SHELF"] = globals.GetString(inRec["SHELF"].ToString());
                rec["BIN"] = globals.GetString(inRec["BIN"].ToString());
            }

            rec["BOQTY"] = 0;
            // Service lines are marked fully received here, because no stock receipt will raise
            // their ActualQty.
            if (globals.GetBoolean(rec["IsService"].ToString()))
                rec["ACTUALQTY"] = globals.GetDecimal(rec["QUANTITY"].ToString());

            rec["RECEIVEDDATE"] = DateTime.Now.Date;
            dbRoutines.UpdateTable(rec, "POItem", "Location;LocationUID;shelf;bin;boqty;actualqty;receiveddate");
            // Stock goes through ReceivePOItem with no serial, condition or status; a service only
            // gets its link.
            if (!globals.GetBoolean(rec["IsService"].ToString()))
                ReceivePOItem(rec["UID"].ToString(), "", "", "", cQty, ZoneUID);
            else
                AddPOLink(rec, "", "Service Item", globals.GetDecimal(rec["Quantity"].ToString()), "");
            
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Receives units of a line that is tied to a customer row (custequip).
    /// </summary>
    private static void ReceiveJitItem(DataRow dPOItem, decimal aQuantity, string aSerial, string ConditionUID, string StatusUID, string ZoneUID)
    {
        bool jItem;
        decimal Retail = 0;
        string cUID;
        DataRow jRec, iRec, pRec;
        DataRow bucket = null;
        decimal iCost;
        List<object> fields = new List<object>();
        string spName = "PO.RecieveJitItem " + globals.QuotedStr(dPOItem["UID"].ToString()) + ", " + aQuantity.ToString() + ", " + globals.QuotedStr(aSerial) + ", " +
             globals.QuotedStr(ConditionUID) + ", " + globals.QuotedStr(StatusUID) + ", " + globals.QuotedStr(ZoneUID);

        try
        {
            // The customer row, inventory item and PO are all loaded up front; the PO supplies the
            // vendor for the fallback cost lookup.
            jRec = dbRoutines.getDataByUID("CustEquip", globals.GetString(dPOItem["CustEQUID"].ToString()));
            iRec = dbRoutines.getDataByUID("Inventory", globals.GetString(dPOItem["ITEMUID"].ToString()));
            pRec = dbRoutines.getDataByUID("PO", globals.GetString(dPOItem["POUID"].ToString()));
            // check venditem for a cost first ...

            if (!globals.IsEmpty(dPOItem["vItemUID"].ToString()))
                bucket = dbRoutines.getDataRow("select cost from venditem where uid = @p1", dPOItem["vITemUID"]);
            // Same cost order as ReceivePOItem, except the fallback vendor item lookup uses the
            // PO's vendor rather than the line's.
            if (bucket == null)
            {
                fields.Add(dPOItem["ItemUID"]);
                fields.Add(pRec["VendorUID"]);
                fields.Add(ZoneUID);
                bucket = dbRoutines.getDataRow("Select Cost from Venditem where ItemUID = @p1 and VendorUID = @p2 and ZoneUID = @p3", fields);
            }
            if (!globals.GetBoolean(dPOItem["CostAsPackage"].ToString()))
            {
                if (bucket == null)
                    iCost = globals.GetDecimal(dPOItem["ITEMCOST"].ToString());
                else
                    iCost = globals.GetDecimal(bucket["Cost"].ToString());
            }
            else
                iCost = globals.GetDecimal(dPOItem["ItemCost"].ToString());
            // jItem is true when the customer row is still on order. Its retail then comes from
            // the customer row's ITEMRETAIL; otherwise it comes from the inventory item's RETAIL1.
            jItem = (jRec != null && globals.GetInt(jRec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatOnOrder);
            if (jItem)
                Retail = globals.GetDecimal(jRec["ITEMRETAIL"].ToString());
            else if (iRec != null)
                Retail = globals.GetDecimal(iRec["RETAIL1"].ToString());

            // First could be a straggler

            if ((!jItem) || globals.GetDecimal(jRec["POCOUNT"].ToString()) == 0)
            {
                // This path is taken when there is no on-order customer row or its POCOUNT is 0. A
                // customer row waiting for direct shipment gets only a "Direct Delivery" link and
                // no stock; otherwise a stock detail and an inventory link are created.
                if (jRec != null && globals.GetInt(jRec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatOnOrderToCust)
                    AddPOLink(dPOItem, "", "Direct Delivery", aQuantity, aSerial);
                else
                {
                    cUID = CreateDetailFromItem(dPOItem, Retail, aSerial, ConditionUID, StatusUID, aQuantity, ZoneUID);
                    AddPOLink(dPOItem, cUID, "Added to Inventory", aQuantity, aSerial);
                }
            }
            else
            {
                // Jit Item

                if (iRec != null)
                {
                    // Jit path: the stock detail is created first, a link follows when aQuantity
                    // is positive, and AddCustEQ then assigns the detail to the customer row.
                    // Nothing is received here when the item is not in Inventory.
                    cUID = CreateDetailFromItem(dPOItem, Retail, aSerial, ConditionUID, StatusUID, aQuantity, ZoneUID);
                    if (aQuantity > 0)
                        AddPOLink(dPOItem, cUID, "Added to Inventory", aQuantity, aSerial);

                    if (jItem)
                        AddCustEQ(cUID, aSerial, aQuantity, globals.GetString(jRec["UID"].ToString()), globals.GetString(dPOItem["UID"].ToString()), iCost);
                }
            }
            // The no-op update on the order material row fires any UPDATE trigger on ordermat, so
            // its own status can follow the receipt.
            if (jRec != null)
                dbRoutines.execQuery("Update ordermat set UID = UID where UID = @p1", jRec["MatUID"]);

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Assigns aQuantity received units, held in detail dUID, to customer row CustEQUID. A receipt
    /// smaller than POCOUNT splits the row: the original keeps the rest and a new row takes the
    /// received units in stock. With Quantity 5, POCOUNT 5 and aQuantity 2, the original drops to 3
    /// and a row of 2 is inserted.
    /// </summary>
    private static void AddCustEQ(string dUID, string aSerial, decimal aQuantity, string CustEQUID, string POItemUID, decimal iCost)
    {
        bool PARTIAL;
        DataRow rec, NEWREC=null, rec2;
        decimal iQty = 0;
        string spName = "PO.AddCustEQ " + globals.QuotedStr(dUID) + ", " + globals.QuotedStr(aSerial) + ", " + aQuantity.ToString() + ", " +
            globals.QuotedStr(CustEQUID) + ", " + globals.QuotedStr(POItemUID) + ", " + iCost.ToString();

        try
        {
            rec = dbRoutines.getDataByUID("CustEQUIP", CustEQUID);
            rec2 = dbRoutines.getDataByUID("POItem", POItemUID);
            PARTIAL = (aQuantity < globals.GetDecimal(rec["POCOUNT"].ToString()));
            if (PARTIAL)
                rec["QUANTITY"] = globals.GetDecimal(rec["QUANTITY"].ToString()) - aQuantity;
            else
                rec["SERIALNUMBER"] = aSerial;
            // The received cost is stored on the customer row in both the partial and the full
            // case.
            rec["ItemCost"] = iCost;
            if (PARTIAL)
            {
                NEWREC = dbRoutines.NewRec("CustEQUIP", "CE");
                // The new row starts as a copy of the customer row and then of the PO line, and
                // its quantity, jit, serial and statuses are set explicitly afterwards.
                dbRoutines.CopyRec(rec, NEWREC);
                dbRoutines.CopyRec(rec2, NEWREC);
                NEWREC["QUANTITY"] = aQuantity;
                NEWREC["JITCOUNT"] = 0;
                NEWREC["SERIALNUMBER"] = aSerial;
                NEWREC["POSTATUSCODE"] = (int)globals.tPOStatus.tPOReceived;
                NEWREC["POSTATUSDate"] = DateTime.Now.Date;
                NEWREC["POCOUNT"] = 0;
                rec["ItemCost"] = iCost;
                NEWREC["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatInStock;
                NEWREC["LinkSTATUSDate"] = DateTime.Now;
                NEWREC["MATDETAILUID"] = dUID;
                // Invoiced quantity moves to the new row only for the part above what the original
                // still holds. InvoicedQty 4 with Quantity now 3 gives the new row 1 and leaves
                // the original at 3; at 3 or less the new row gets 0.
                iQty = globals.GetDecimal(rec["InvoicedQty"].ToString()) - globals.GetDecimal(rec["Quantity"].ToString());
                if (iQty > 0)
                {
                    NEWREC["InvoicedQty"] = iQty;
                    rec["InvoicedQty"] = globals.GetDecimal(rec["Quantity"].ToString());
                }
                else
                    NEWREC["InvoicedQty"] = 0;
                dbRoutines.InsertRecord(NEWREC, "CustEQUIP");
                // The "Cleared Jit" link carries the quantity of whichever row took the units, and
                // AddPOLink logs it as a hold.
                AddPOLink(rec2, globals.GetString(NEWREC["UID"].ToString()), "Cleared Jit", globals.GetDecimal(NEWREC["Quantity"].ToString()), aSerial);
            }
            else
                AddPOLink(rec2, globals.GetString(rec["UID"].ToString()), "Cleared Jit", globals.GetDecimal(rec["Quantity"].ToString()), aSerial);
            // After the split, forceJit is cleared on the order material and its package rows.
            // ApplyPOStatus then lowers POCount by aQuantity and sets the in-stock state once
            // nothing remains on order.
            LinkFunctions.AddTrans(rec, NEWREC, aQuantity, globals.tInvAction.iReceiveJIT);
            dbRoutines.UpdateTable(rec, "CustEQUIP", "itemcost;quantity;InvoicedQty;serialnumber");
            dbRoutines.execQuery("Update OrderMat set forceJit = 'false' where UID = @p1", rec["MatUID"]);
            dbRoutines.execQuery("Update OrderPack set ForceJit = 'false' where PackDetail = @p1", rec["MatUID"]);
            ApplyPOStatus(CustEQUID, dUID, globals.GetString(rec2["UID"].ToString()), (int)globals.tPOStatus.tPOReceived, globals.GetString(rec2["ORDERUID"].ToString()),
                          globals.GetLongInt(rec2["ORDERNUMBER"].ToString()), aQuantity);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Builds purchase orders for an order's materials. The order is searched in Service, Install,
    /// Invoice and Proposal in that order, and the first match sets the flag used for copying
    /// custom fields. Materials are grouped into one PO per vendor and location, and result returns
    /// the number of POs created.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreatePOFromOrder(string OrderUID, bool JITOnly, string UserUID, out int result)
    {
        string fUID;
        string cLocUID = "";
        string cPUID = "";
        string useLoc = "";
        string fZone = "";
        string fZoneName = "";
        bool PROPOSAL = false;
        bool SERVICE = false;
        bool INSTALL = false;
        bool INVOICE = false;
        string assignedUID = "";
        List<string> fields = new List<string>();
        System.Text.StringBuilder sql = new StringBuilder();

        DataSet orderMats;
        DataRow poRec = null, orderRec = null, vRec = null, defRec, locRec = null, matRec = null, custRec = null;
        string rsRefNum = null;
        string spName = "PO.CreatePOFromOrder " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(JITOnly.ToString()) + ", " + globals.QuotedStr(UserUID);
        result = 0;

        try
        {
            orderRec = dbRoutines.getDataRow("Select AssignedToUID, ZoneUID, Zone, RefNum from Service where UID = @p1", OrderUID);
            if (orderRec != null)
                SERVICE = true;
            else
            {
                orderRec = dbRoutines.getDataRow("Select AssignedToUID, ZoneUID, Zone, RefNum from Install where UID  = @p1", OrderUID);
                if (orderRec != null)
                    INSTALL = true;
                else
                {
                    orderRec = dbRoutines.getDataRow("Select AssignedToUID, ZoneUID, Zone, RefNum from Invoice where UID = @p1", OrderUID);
                    if (orderRec != null)
                        INVOICE = true;
                    else
                    {
                        orderRec = dbRoutines.getDataRow("Select AssignedToUID, ZoneUID, Zone, RefNum from Proposal where UID = @p1", OrderUID);
                        if (orderRec != null)
                            PROPOSAL = true;
                    }
                }
            }
            if (orderRec != null)
            {
                fZone = globals.GetString(orderRec["ZoneUID"].ToString());
                fZoneName = globals.GetString(orderRec["Zone"].ToString());
                rsRefNum = globals.GetString(orderRec["RefNum"].ToString());
                assignedUID = globals.GetString(orderRec["AssignedToUID"]);
            }

            // Get Order Materials ....
            fields.Add("Select  distinct o.UID, o.VendorUID, o.MPartNum, c.LocationUID as LocationUID, od.sequence");
            // Six selects are unioned. They cover unbroken packages; broken-out packages priced as
            // a package; plain items with their own vendor and a customer location; plain items
            // using the inventory vendor and default location; plain items with their own vendor
            // and the inventory default location; and plain items with the inventory vendor and
            // the customer location. JITOnly keeps only rows that still carry jit.
            fields.Add("from ordermat o, custequip c, Vendor V, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and coalesce(len(o.VendorUID), 0) > 0");
            fields.Add("and o.UID = c.MatUID and o.VendorUID = v.UID and v.UID is not null");
            fields.Add("and o.IsPackage = 'true' and o.IsBreakout = 'false'");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0");
            fields.Add("union");
            fields.Add("Select distinct o.UID, o.VendorUID, o.MPartNum, c.LocationUID as LocationUID, od.sequence");
            fields.Add("from ordermat o, custequip c, Vendor V, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and c.matuid in (select uid from ordermat where packdetail = o.uid)");
            fields.Add("and coalesce(len(o.VendorUID), 0) > 0");
            fields.Add("and o.VendorUID = v.UID and v.UID is not null");
            fields.Add("and o.IsPackage = 'true' and o.IsBreakout = 'true' and o.costAsPackage = 'true'");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0 and c.matUID in (select uid from ordermat where packdetail = o.UID)");
            fields.Add("union");
            fields.Add("Select distinct o.UID, o.VendorUID,o.MPartNum, c.LocationUID as LocationUID, od.sequence");
            fields.Add("from ordermat o, custequip c, Vendor V, Location L, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and coalesce(len(o.VendorUID), 0) > 0");
            fields.Add("and o.UID = c.MatUID and o.VendorUID = v.UID and v.Name is not null");
            fields.Add("and c.LocationUID = L.UID and L.Name is not null");
            fields.Add("and o.IsPackage = 'false' and o.CostAsPackage = 'false'");
            fields.Add("and coalesce(len(c.LocationUID), 0) > 0");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0");
            fields.Add("union");
            fields.Add("Select distinct o.UID, i.VendorUID,o.MPartNum, i.DefaultLocationUID as LocationUID, od.sequence");
            fields.Add("from ordermat o, custequip c, Vendor V, Inventory i, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and coalesce(len(o.VendorUID), 0) = 0");
            fields.Add("and o.UID = c.MatUID and i.VendorUID = v.UID and v.Name is not null");
            fields.Add("and c.ItemUID = i.UID and i.Name is not null");
            fields.Add("and o.IsPackage = 'false' and o.costAsPackage = 'false'");
            fields.Add("and coalesce(len(c.LocationUID), 0) = 0");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0");
            fields.Add("union");
            fields.Add("Select distinct o.UID, o.VendorUID,o.MPartNum, i.DefaultLocationUID as LocationUID, od.sequence");
            fields.Add("from ordermat o, custequip c, Vendor V, Inventory i, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and coalesce(len(o.VendorUID), 0) > 0");
            fields.Add("and o.UID = c.MatUID and o.VendorUID = v.UID and v.Name is not null");
            fields.Add("and c.ItemUID = i.UID and i.Name is not null");
            fields.Add("and o.IsPackage = 'false' and o.costasPackage= 'false'");
            fields.Add("and coalesce(len(c.LocationUID), 0) = 0");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0");
            fields.Add("union");
            fields.Add("Select distinct o.UID, i.VendorUID,o.MPartNum, c.LocationUID, od.Sequence");
            fields.Add("from ordermat o, custequip c, Vendor V, Inventory i, Location L, orderdetail od");
            fields.Add("where o.orderuid = @p1");
            fields.Add("and od.detailUID = o.UID");
            fields.Add("and coalesce(len(o.VendorUID), 0) = 0");
            fields.Add("and o.UID = c.MatUID and i.VendorUID = v.UID and v.Name is not null and L.UID = c.LocationUID and L.Name is not null");
            fields.Add("and c.ItemUID = i.UID and i.Name is not null");
            fields.Add("and o.IsPackage = 'false' and o.costAsPackage = 'false'");
            fields.Add("and coalesce(len(c.LocationUID), 0) > 0");
            if (JITOnly)
                fields.Add("and coalesce(c.jitCount, 0) > 0");
            // Sorting by vendor and then location puts all rows of one PO next to each other,
            // which the grouping loop below relies on.
            fields.Add("Order by VendorUID, LocationUID, MPartNum, sequence");
            orderMats = dbRoutines.getDataSet(globals.ListToString(fields), OrderUID);

            
            // A null result set ends the call with result 0 and no POs.
            if (orderMats == null)
            {
                result = 0;
                return;
            }

            defRec = dbRoutines.GetDataRow("Select * from Defaults");
            fUID = "";
            useLoc = "";
            cPUID = "";
            foreach (DataRow dr in orderMats.Tables["Table"].Rows)
            {
                matRec = dbRoutines.getDataByUID("OrderMat", dr["UID"].ToString());
                // For a package whose row has no location, the location is taken from a custequip
                // row of the package, then from one of its components, else it becomes "default".
                // cPUID remembers the package whose location was found; a later row for that same
                // package falls to the plain branch and uses its own row location.
                if (globals.GetBoolean(matRec["IsPackage"].ToString()) && matRec["UID"].ToString() != cPUID)
                {
                    cLocUID = globals.GetString(dr["LocationUID"].ToString());
                    if (cLocUID == "")
                    {
                        vRec = dbRoutines.getDataRow("Select locationuid from custequip where coalesce(len(locationUID), 0) > 0 and matUID = @p1", dr["UID"]);
                        if (vRec == null)
                        {
                            vRec = dbRoutines.getDataRow("Select locationuid from custequip where coalesce(len(locationUID), 0) > 0 and matUID in (select uid from ordermat where packdetail = @p1)", dr["UID"]);
                        }
                        if (vRec == null)
                            cLocUID = "default";
                        else
                        {

                            cLocUID = globals.GetString(vRec["LocationUID"].ToString());
                            if (cLocUID == "")
                                cLocUID = "default";
                            else
                                cPUID = matRec["UID"].ToString();
                        }
                    }
                }
                else
                {
                    // Non-package rows use their own row location, with "default" standing in when
                    // there is none.
                    cLocUID = globals.GetString(dr["LocationUID"].ToString());
                    if (cLocUID == "")
                        cLocUID = "default";
                }
                // A change of vendor or location closes the current PO. It is inserted only now,
                // after all its lines, so the PO insert trigger totals lines that already exist.
                // An empty fUID means no PO is open yet.
                if (dr["VENDORUID"].ToString() != fUID || cLocUID != useLoc)
                {
                    if (fUID != "") dbRoutines.InsertRecord(poRec, "PO");

                    result = result + 1;
                    fUID = globals.GetString(dr["VENDORUID"].ToString());
                    vRec = dbRoutines.getDataByUID("Vendor", fUID);
                    useLoc = cLocUID;
                   
                    poRec = dbRoutines.NewRec("PO", "PO");
                    // Custom fields are copied from the vendor first and then from the order,
                    // using the order type found at the start.
                    dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, fUID, poRec["UID"].ToString());
                    if (PROPOSAL)
                        dbglobals.CopyCustoms(globals.tSubModule.tsProposals, globals.tSubModule.tsPurchaseOrders, matRec["OrderUID"].ToString(), poRec["UID"].ToString());
                    else if(SERVICE)
                        dbglobals.CopyCustoms(globals.tSubModule.tsService, globals.tSubModule.tsPurchaseOrders, matRec["OrderUID"].ToString(), poRec["UID"].ToString());
                    else if(INSTALL)
                        dbglobals.CopyCustoms(globals.tSubModule.tsInstall, globals.tSubModule.tsPurchaseOrders, matRec["OrderUID"].ToString(), poRec["UID"].ToString());
                    else if(INVOICE)
                        dbglobals.CopyCustoms(globals.tSubModule.tsInvoices, globals.tSubModule.tsPurchaseOrders, matRec["OrderUID"].ToString(), poRec["UID"].ToString());

                    poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                    poRec["LocationUID"] = cLocUID;
                    poRec["QBExport"] = defRec["dExportPO"];
                    poRec["VENDORUID"] = fUID;
                    poRec["CUSTUID"] = globals.GetString(matRec["CUSTUID"].ToString());
                    poRec["ORDERNAME"] = globals.GetString(matRec["CUSTNAME"].ToString());
                    poRec["ORDERNUMBER"] = globals.GetLongInt(matRec["ORDERNUMBER"].ToString());
                    poRec["DeliveryUID"] = defRec["DeliveryUID"];
                    poRec["Delivery"] = defRec["Delivery"];
                    // rsRefNum stays null only when no order row was found; in that case the PO
                    // number is used as RefNum.
                    if (rsRefNum != null)
                        poRec["RefNum"] = rsRefNum;
                    else
                        poRec["RefNum"] = poRec["PONumber"];
                    poRec["TAKENBYUID"] = UserUID;
                    poRec["REQUESTEDBYUID"] = assignedUID;

                    // Ship-to uses the location record when it has any contact or address part.
                    // Otherwise it uses the company defaults, where an empty ShipAddressBlock
                    // selects the main company address and a filled one the separate ship address.
                    locRec = dbRoutines.getDataByUID("Location", cLocUID);
                    if (locRec != null && (globals.GetString(locRec["CONTACT"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS1"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS2"].ToString()) != "" ||
                                    globals.GetString(locRec["CITY"].ToString()) != "" ||
                                    globals.GetString(locRec["ST"].ToString()) != "" ||
                                   globals.GetString(locRec["ZIP"].ToString()) != ""))
                    {
                        poRec["SHIPNAME"] = globals.GetString(locRec["NAME"].ToString());
                        poRec["SHIPContact"] = globals.GetString(locRec["Contact"].ToString());
                        poRec["SHIPADDRESS1"] = globals.GetString(locRec["ADDRESS1"].ToString());
                        poRec["SHIPADDRESS2"] = globals.GetString(locRec["ADDRESS2"].ToString());
                        poRec["SHIPCITY"] = globals.GetString(locRec["CITY"].ToString());
                        poRec["SHIPST"] = globals.GetString(locRec["ST"].ToString());
                        poRec["SHIPZIP"] = globals.GetString(locRec["ZIP"].ToString());
                        poRec["SHIPEMAIL"] = globals.GetString(locRec["Email"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(locRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(locRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(locRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(locRec["fFax"].ToString());
                        poRec["SHIPCELL"] = globals.GetString(locRec["Cell"].ToString());
                        poRec["FSHIPCELL"] = globals.GetString(locRec["fCell"].ToString());
                        poRec["SHIPCountry"] = globals.GetString(locRec["Country"].ToString());
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["ZoneUID"] = locRec["ZoneUID"].ToString();
                        poRec["Zone"] = locRec["Zone"].ToString();

                    }
                    else
                    {
                        if (globals.IsEmpty(globals.GetString(defRec["ShipAddressBlock"].ToString())))
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["COMPANY"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["ZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["Email"].ToString());
                        }
                        else
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["SHIPNAME"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["SHIPADDR1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["SHIPADDR2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["SHIPCITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["SHIPST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["SHIPZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["ShipEmail"].ToString());
                        }
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["SHIPCONTACT"] = globals.GetString(defRec["SHIPCONT"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(defRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(defRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(defRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(defRec["fFax"].ToString());
                        poRec["SHIPCELL"] = "";
                        poRec["FSHIPCELL"] = "";
                        poRec["SHIPEMAIL"] = globals.GetString(defRec["Email"].ToString());
                        // Without a usable location record, the PO takes the zone of the order.
                        poRec["ZoneUID"] = fZone;
                        poRec["Zone"] = fZoneName;

                    }
                    if (vRec != null)
                    {
                        poRec["VNAME"] = globals.GetString(vRec["NAME"].ToString());
                        poRec["VACCOUNTNUM"] = globals.GetString(vRec["ACCOUNTNUM"].ToString()); 
                    }
                    poRec["DateIn"] = DateTime.Now.Date;
                    poRec["ORDERUID"] = OrderUID;
                    // A vendor PO e-mail overrides the ship e-mail chosen above.
                    if (vRec != null && !globals.IsEmpty(vRec["POEmail"].ToString()))
                        poRec["ShipEmail"] = vRec["POEmail"];
                }
                // Every material row adds its lines to the PO that is currently open, with the
                // location resolved above.
                AddOrderMatToPO(matRec, null, poRec, cLocUID, JITOnly);
            }
            // The last open PO is inserted after the loop. poRec is null only when the query
            // returned no rows.
            if (poRec != null)
            {
                dbRoutines.InsertRecord(poRec, "PO");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds the lines for one order material to dPO. A package first gets a header line: its
    /// CUSTEQUID holds the order material UID and its UID (cPUID) becomes the PackDetail of the
    /// lines that follow. Those lines come from one query shaped by material type, optionally
    /// limited to a single customer row dCustEQ.
    /// </summary>
    private static void AddOrderMatToPO(DataRow dOrderMat, DataRow dCustEQ, DataRow dPO, string useLocation, bool JITOnly)
    {
        string cPUID = "";
        DataRow iRec = null, dRec = null;
        DataSet oDetail = null;
        List<string> fields = new List<string>();
        List<object> fItems = new List<object>();
        string vUID, vZone;
        string spName = "PO.AddOrderMatToPO " + globals.QuotedStr(dOrderMat["UID"].ToString()) + ", ";
        if (dCustEQ == null)
            spName = spName + " null, ";
        else
            spName = spName + globals.QuotedStr(dCustEQ["UID"].ToString()) + ", ";
        spName = spName + globals.QuotedStr(dPO["UID"].ToString()) + ", " + globals.QuotedStr(useLocation) + ", " + globals.QuotedStr(JITOnly.ToString());

        try
        {
            vUID = dPO["VendorUID"].ToString();
            vZone = dPO["ZoneUID"].ToString();
            fItems.Add(dOrderMat["UID"].ToString());
            if (globals.GetBoolean(dOrderMat["IsPackage"].ToString()))
            {
                // The header copies the PO and then the order material, and explicit values for
                // order, location, cost and quantity follow.
                iRec = dbRoutines.NewRec("POItem", "PI");
                cPUID = iRec["UID"].ToString();
                dbRoutines.CopyRec(dPO, iRec);
                dbRoutines.CopyRec(dOrderMat, iRec);
                iRec["POUID"] = globals.GetString(dPO["UID"].ToString());
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["CUSTEQUID"] = dOrderMat["UID"].ToString();
                // A non-empty useLocation wins over the customer row's location.
                if (useLocation != "")
                    iRec["LOCATIONUID"] = useLocation;
                else if (dCustEQ != null)
                    iRec["LocationUID"] = dCustEQ["LocationUID"];
                iRec["ORDERNUMBER"] = globals.GetLongInt(dOrderMat["ORDERNUMBER"].ToString());
                iRec["MPARTNUM"] = globals.GetString(dOrderMat["MPARTNUM"].ToString());
                iRec["CUSTUID"] = globals.GetString(dOrderMat["CUSTUID"].ToString());
                iRec["CUSTNAME"] = globals.GetString(dOrderMat["CUSTNAME"].ToString());
                iRec["ItemCost"] = dOrderMat["Cost"];
                iRec["Quantity"] = dOrderMat["Quantity"];
                // A vendor item on the material overrides the header cost with its POCost and
                // copies its fields onto the header line.
                dRec = dbRoutines.getDataRow("Select * from Venditem where UID = @p1",dOrderMat["vItemUID"].ToString());
                if (dRec != null)
                {
                    dbRoutines.CopyRec(dRec, iRec);
                    iRec["ItemCost"] = globals.GetDecimal(dRec["POCOST"].ToString());
                }
                dbRoutines.InsertRecord(iRec, "POItem");

            }

            fields.Clear();
            // For an unbroken package the parts are named from custequip and zero-priced;
            // otherwise item and cost come from the order material.
            fields.Add("Select o.IsPackage, o.IsBreakOut, o.asGroup, o.CostAsPackage, od.sequence, 'false' as isService,");
            if (globals.GetBoolean(dOrderMat["IsPackage"].ToString()) && !globals.GetBoolean(dOrderMat["isBreakOut"].ToString()))
                fields.Add("c.UID, c.ItemUID, c.ItemName, c.ItemNum, c.ItemDesc, 0 as cost");
            else if (!globals.GetBoolean(dOrderMat["IsPackage"].ToString()) && globals.GetBoolean(dOrderMat["isBreakOut"].ToString()) && globals.GetBoolean(dOrderMat["CostAsPackage"].ToString()))
                fields.Add("c.UID, c.ItemUID, c.ItemName, c.ItemNum, c.ItemDesc, 0 as cost");
            else
                fields.Add("c.UID, o.ItemUID, o.ItemName, o.ItemNum, o.ItemDesc, o.Cost");

            fields.Add(",o.CustUID,  o.CustName ");
            fields.Add(", o.orderuid, o.ordernumber");
            fields.Add(", o.classuid");
            fields.Add(", c.Quantity, c.JitCount");
            fields.Add(",c.LocationUID, c.MatDetailUID");
            fields.Add(",coalesce(V.Name, '') as Name, coalesce(V.AccountNum, '') as AccountNum");
            fields.Add(",o.MPartNum");
            fields.Add(",o.VItemUID");
            fields.Add("from orderdetail od,  OrderMat o left outer join Vendor v on v.UID = o.VendorUID");

            // Packages left-join custequip. An unbroken package selects its own row and a
            // broken-out one its components through PackDetail. Only rows with a positive
            // custequip quantity are kept.
            if (globals.GetBoolean(dOrderMat["IsPackage"].ToString()))
            {
                fields.Add("Left outer join CustEquip c on c.matUID = o.UID");
                if (!globals.GetBoolean(dOrderMat["isBreakOut"].ToString()))
                    fields.Add("where o.UID = @p1");
                else
                    fields.Add("where o.PackDetail = @p1 ");
                fields.Add("and od.Detailuid = o.UID");
                fields.Add("and c.Quantity > 0");

                // Get Service for this package

                if (globals.GetBoolean(dOrderMat["isBreakOut"].ToString()))
                {
                    // Broken-out packages also add their subcontracted services (vendor from
                    // subUID) and labor tasks (vendor from TechUID, quantity from ScheduledHours)
                    // as service rows. These rows carry the package's asGroup and costAsPackage
                    // flags as quoted literals.
                    fields.Add("Union");
                    fields.Add("Select 'false', 'true', " + globals.QuotedStr(dOrderMat["AsGroup"].ToString()) + ", " +
                        globals.QuotedStr(dOrderMat["CostAsPackage"].ToString()) + ",od.sequence, 'true' as IsService,");
                    fields.Add("'' as UID, o.ServiceUID as ItemUID, o.ServiceName as ItemName, '' as ItemNum, o.Description as ItemDesc, o.Cost");
                    fields.Add(",o.CustUID,  o.CustName ");
                    fields.Add(", o.orderuid, o.ordernumber");
                    fields.Add(", o.classuid");
                    fields.Add(", o.Quantity, 0 as JitCount");
                    fields.Add(", '' as LocationUID, '' as MatDetailUID");
                    fields.Add(",coalesce(V.Name, '') as Name, coalesce(V.AccountNum, '') as AccountNum");
                    fields.Add(", '' as MPartNum");
                    fields.Add(",'' as VItemUID");
                    fields.Add("from orderdetail od,  OrderServices o left outer join vendor v on v.UID  = o.subUID");
                    fields.Add("where o.MatUID = @p1");
                    fields.Add("and od.Detailuid = o.UID");
                    fields.Add(" and o.quantity > 0");
                    fields.Add("Union");
                    fields.Add("Select 'false', 'true'," + globals.QuotedStr(dOrderMat["AsGroup"].ToString()) + ", " +
                        globals.QuotedStr(dOrderMat["costAsPackage"].ToString()) + ",od.sequence, 'true' as IsService,");
                    fields.Add("'' as UID, o.ServiceItemUID as ItemUID, o.ServiceItem as ItemName, '' as ItemNum, o.PayWage as ItemDesc, o.LaborCost");
                    fields.Add(",o.CustUID,  o.CustName ");
                    fields.Add(", o.orderuid, o.ordernumber");
                    fields.Add(", o.classuid");
                    fields.Add(", o.ScheduledHours as Quantity, 0 as JitCount");
                    fields.Add(", '' as LocationUID, '' as MatDetailUID");
                    fields.Add(",coalesce(V.Name, '') as Name, coalesce(V.AccountNum, '') as AccountNum");
                    fields.Add(", '' as MPartNum");
                    fields.Add(",'' as VItemUID");
                    fields.Add("from orderdetail od,  OrderTask o left outer join vendor v on v.UID  = o.TechUID");
                    fields.Add("where o.MatUID = @p1");
                    fields.Add("and od.Detailuid = o.UID");
                    fields.Add("and o.ScheduledHours > 0");
                }
                else
                {
                    // Unbroken packages add the OrderPack rows marked as service items, priced
                    // from OrderPack.
                    fields.Add("Union");
                    fields.Add("Select 'false', 'true', " + globals.QuotedStr(dOrderMat["asGroup"].ToString()) + ", " + 
                        globals.QuotedStr(dOrderMat["costAsPackage"].ToString()) + ", od.sequence, 'true' as IsService,");
                    fields.Add("'' as UID, p.ItemUID as ItemUID, p.ItemName, p.ItemNum, p.ItemDesc, p.Cost");
                    fields.Add(",o.CustUID,  o.CustName ");
                    fields.Add(", o.orderuid, o.ordernumber");
                    fields.Add(", o.classuid");
                    fields.Add(", p.Quantity, 0 as JitCount");
                    fields.Add(", '' as LocationUID, '' as MatDetailUID");
                    fields.Add(",coalesce(V.Name, '') as Name, coalesce(V.AccountNum, '') as AccountNum");
                    fields.Add(", '' as MPartNum");
                    fields.Add(",'' as VItemUID");
                    fields.Add("from orderdetail od,  OrderPack p, orderMat o left outer join Vendor v on v.UID = o.VendorUID");
                    fields.Add("where p.PackDetail = @p1");
                    fields.Add("and o.UID = p.PackDetail and p.ServiceItem = 'true'");
                    fields.Add("and od.Detailuid = o.UID");
                    fields.Add("and p.Quantity > 0");
                }
            }
            else
            {
                // Plain items read their own custequip rows. JITOnly keeps rows with jit, and a
                // given dCustEQ narrows the query to that one row through @p2.
                fields.Add(", custEquip c");
                fields.Add("where o.UID = @p1");
                fields.Add("and c.matUID = o.UID");
                if (JITOnly) fields.Add("and c.JitCount > 0");
                if (dCustEQ != null)
                {
                    fItems.Add(dCustEQ["UID"]);
                    fields.Add("and c.UID = @p2");
                }
                fields.Add("and od.Detailuid = o.UID");
                fields.Add("and c.Quantity > 0");
            }
            fields.Add("order by sequence");

            oDetail = dbRoutines.getDataSet(globals.ListToString(fields), fItems);
            // Each result row becomes a line: the PO fields and then the row fields are copied,
            // after which PO, date, location and order fields are set explicitly. LOCATIONUID is
            // always useLocation, even when it is empty.
            foreach (DataRow rec in oDetail.Tables["Table"].Rows)
            {
                fItems.Clear();
                iRec = dbRoutines.NewRec("POItem", "PI");
                dbRoutines.CopyRec(dPO, iRec);
                dbRoutines.CopyRec(rec, iRec);
                iRec["POUID"] = globals.GetString(dPO["UID"].ToString());
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["LOCATIONUID"] = useLocation;
                iRec["ORDERNUMBER"] = globals.GetLongInt(dOrderMat["ORDERNUMBER"].ToString());
                iRec["MPARTNUM"] = globals.GetString(dOrderMat["MPARTNUM"].ToString());
                iRec["CUSTUID"] = globals.GetString(dOrderMat["CUSTUID"].ToString());
                iRec["CUSTNAME"] = globals.GetString(dOrderMat["CUSTNAME"].ToString());
                iRec["IsPackage"] = false;
                // Package parts point at the header line. When the package is not costed as a
                // package, part ItemCost is set to 0; otherwise it keeps the copied cost.
                if (globals.GetBoolean(dOrderMat["IsPackage"].ToString()))
                {
                    iRec["IsBreakOut"] = true;
                    iRec["PackDetail"] = cPUID;
                    if (!globals.GetBoolean(dOrderMat["costAsPackage"].ToString()))
                        iRec["ItemCost"] = 0;
                    iRec["QUANTITY"] = globals.GetDecimal(rec["QUANTITY"].ToString());
                    iRec["JITCOUNT"] = globals.GetDecimal(rec["JITCOUNT"].ToString());

                }
                else
                {
                    iRec["IsBreakOut"] = false;
                    iRec["PackDetail"] = "";
                    iRec["AsGroup"] = false;
                    iRec["ItemCost"] = dOrderMat["Cost"];
                    // A plain line orders the jit quantity when there is one, else the full
                    // quantity. Quantity 5 with JitCount 2 orders 2.
                    if (globals.GetDecimal(rec["JITCOUNT"].ToString()) > 0)
                        iRec["QUANTITY"] = globals.GetDecimal(rec["JITCOUNT"].ToString());
                    else
                        iRec["QUANTITY"] = globals.GetDecimal(rec["QUANTITY"].ToString());
                    iRec["JITCOUNT"] = globals.GetDecimal(rec["JITCOUNT"].ToString());
                    // The cost is the material's cost, replaced by the vendor item's POCost when
                    // one exists, or set to 0 when the material is costed as a package.
                    if (!globals.GetBoolean(dOrderMat["CostAsPackage"].ToString()))
                    {
                        if (!globals.IsEmpty(dOrderMat["vItemUID"].ToString()))
                        {
                            dRec = dbRoutines.getDataRow("Select * from Venditem where UID = @p1", dOrderMat["vItemUID"]);
                            if (dRec != null)
                            {
                                dbRoutines.CopyRec(dRec, iRec);
                                iRec["ItemCost"] = globals.GetDecimal(dRec["POCOST"].ToString());
                            }
                        }

                    }
                    else
                        iRec["ItemCost"] = 0;
                }
                // Only lines carrying jit are tied to a customer row through CUSTEQUID.
                if (globals.GetDecimal(iRec["JitCount"].ToString()) != 0)
                    iRec["CUSTEQUID"] = globals.GetString(rec["UID"].ToString());
                iRec["ShipMethodUID"] = getShipping(iRec["VendorUID"].ToString());
                dbRoutines.InsertRecord(iRec, "POItem");
                // A jit line moves the customer row's jit into POCount and marks it on order, so
                // jit 2 becomes POCount 2 with jit 0. A line without jit logs an on-order
                // inventory transaction instead.
                if (globals.GetDecimal(iRec["JITCOUNT"].ToString()) > 0)
                {
                    dbRoutines.execQuery("Update custEQuip set  POCount = jitCount, jitcount = 0,  LinkStatusCode = " + ((int)globals.tMatLinkStatus.tMatOnOrder).ToString() +
                        " where UID = @p1", iRec["CustEQUID"]);
                }
                else
                    AddPOTrans(iRec, globals.GetDecimal(iRec["Quantity"].ToString()), globals.tInvAction.iPOOrder, "", "");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    

    /// <summary>
    /// Undoes an ApplyPOStatus step for qty units of customer row MatLUID and reports in result
    /// whether anything changed. A failure is logged without being rethrown, so a caller such as
    /// RemovePOItem sees result false instead of an exception.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReversePOStatus(string MatLUID, string MatDUID, string POItemUID, int LinkStatus, string OrderUID, long OrderNumber, decimal qty, out bool result)
    {
        result = false;
        DataRow custEQ = null;
        DataRow poItemRec = null;
        string spName = "PO.ReversePOStatus " + globals.QuotedStr(MatLUID) + ", " + globals.QuotedStr(MatDUID) + ", " +
            globals.QuotedStr(POItemUID) + ", " + LinkStatus.ToString() + ", " +
            globals.QuotedStr(OrderUID) + ", " + OrderNumber.ToString() + ", " + qty.ToString();

        try
        {
            custEQ = dbRoutines.getDataByUID("CustEQuip", MatLUID);
            if (custEQ != null)
            {
                switch ((globals.tPOStatus)LinkStatus)
                {
                    // On order: qty goes back to JITCount, the link status becomes has-jit when
                    // JITCount is then 0 or more, and the PO status becomes cancelled. The
                    // transaction is logged against the customer row with a negative quantity, so
                    // qty 2 logs −2.
                    case globals.tPOStatus.tPOOnOrder:
                        if (qty > 0)
                        {
                            custEQ["JITCount"] = globals.GetDecimal(custEQ["JITCount"].ToString()) + qty;
                            if (globals.GetDecimal(custEQ["jitCOUNT"].ToString()) >= 0)
                                custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatHasJit;
                            custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                            custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOCancel;
                            custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                            dbRoutines.UpdateTable(custEQ, "CustEquip", "POCount;JitCount;LinkStatusCode;LinkStatusDate;POStatusCode;POStatusDate");
                            result = true;
                            AddPOTrans(custEQ, qty * -1, globals.tInvAction.iReversePOOrder, "", "");
                        }
                        break;
                    // Received: the units go back on order and POCount rises by qty. The link
                    // status returns to on order only when POCount is then 0, and the location is
                    // taken from the PO line when that line exists.
                    case globals.tPOStatus.tPOReceived:
                        if (qty > 0)
                        {
                            custEQ["POSTATUSCODE"] = (int)globals.tPOStatus.tPOOnOrder;
                            custEQ["POSTATUSDATE"] = DateTime.Now.Date;
                            custEQ["POCOUNT"] = globals.GetDecimal(custEQ["POCOUNT"].ToString()) + qty;
                            custEQ["MATDETAILUID"] = MatDUID;
                            if (globals.GetDecimal(custEQ["POCOUNT"].ToString()) == 0)
                            {
                                custEQ["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                                custEQ["LinkStatus"] = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatOnOrder);
                            }
                            custEQ["LINKSTATUSDATE"] = DateTime.Now.Date;
                            poItemRec = dbRoutines.getDataByUID("POItem", POItemUID);
                            if (poItemRec != null)
                                custEQ["LOCATIONUID"] = poItemRec["LOCATIONUID"].ToString();

                            dbRoutines.UpdateTable(custEQ, "CustEquip", "POCount;LinkStatusCode;LinkStatusDate;POStatusCode;POStatusDate;LocationUID");
                            AddPOTrans(custEQ, qty * -1, globals.tInvAction.iReversePOOrder, "", "");
                            result = true;
                        }
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
        }
    }

    /// <summary>
    /// Writes one InvenTrans row for a PO event. It holds a snapshot of the inventory item's
    /// counters, the PO line's fields, the action code and its text, and the signed quantity aQty.
    /// When the inventory item is missing, the counters are zeroed instead.
    /// </summary>
    private static void AddPOTrans(DataRow dPOItem, decimal aQty, globals.tInvAction iAction, string DestUID, string SerialNumber)
    {
        DataRow tRec = null, iDet = null;
        string spName = "PO.AddPOTrans " + globals.QuotedStr(dPOItem["UID"].ToString()) + ", " + aQty.ToString() + ", " +
            ((int)iAction).ToString() + ", " + globals.QuotedStr(DestUID) + ", " + globals.QuotedStr(SerialNumber);

        try
        {
            iDet = dbRoutines.getDataByUID("Inventory", dPOItem["ItemUID"].ToString());
            tRec = dbRoutines.NewRec("InvenTrans", "IT");
            tRec["TRANSDATE"] = DateTime.Now;
            tRec["EDITCOUNT"] = 0;
            if (iDet != null)
            {
                tRec["ITEMUID"] = globals.GetString(iDet["UID"].ToString());
                tRec["ITEMNAME"] = globals.GetString(iDet["NAME"].ToString());
                tRec["ITEMNUM"] = globals.GetString(iDet["NUMBER"].ToString());
                dbRoutines.CopyRec(iDet, tRec);
            }
            else
            {
                tRec["Quantity"] = 0;
                tRec["Available"] = 0;
                tRec["Reserved"] = 0;
                tRec["OnOrder"] = 0;
                tRec["Sold"] = 0;
                tRec["BO"] = 0;
                tRec["RMAOut"] = 0;
                tRec["JitCount"] = 0;
                tRec["Allocated"] = 0;
                tRec["UnAllocated"] = 0;
            }

            // The PO line is copied after the inventory snapshot. Quantity and JitCount are then
            // set from the inventory row, so the stock values, not the line's, are the ones kept.
            dbRoutines.CopyRec(dPOItem, tRec);
            if (iDet != null)
            {
                tRec["Quantity"] = iDet["Quantity"];
                tRec["JitCount"] = iDet["JitCount"];
            }
            // TransQty carries the signed quantity; reversals pass a negative value.
            tRec["TRANSTYPE"] = (int)iAction;
            tRec["MatDetailUID"] = DestUID;
            tRec["SerialNumber"] = SerialNumber;
            tRec["TransString"] = globals.TransTypeToStr((int)iAction);
            tRec["TransQty"] = aQty;
            tRec["TRANSPROC"] = "Purchase Order Update";
            dbRoutines.InsertRecord(tRec, "InvenTrans");
            }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Applies a quantity change or a cancellation to line aUID, and always logs an AddPOTrans with
    /// cQuant and the given action code.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdatePOItem(string aUID, decimal cQuant, int iAction)
    {
        DataRow rec = null, poRec = null;
        List<object> fields = new List<object>();
        string spName = "PO.UpdatePOItem " + globals.QuotedStr(aUID) + ", " + cQuant.ToString() + ", " +
            iAction.ToString();

        try
        {
            rec = dbRoutines.getDataByUID("POItem", aUID);
            if (iAction != (int)globals.tInvAction.iPOCancelled)
            {                           
                // A package line with a nonzero change has its component lines deleted and rebuilt
                // from scratch for the current Quantity. CostAsPackage is passed as noCost, so a
                // package costed as a whole gets zero-priced components.
                if (cQuant != 0 && (globals.GetBoolean(rec["IsPackage"].ToString()))) 
                {
                    poRec = dbRoutines.getDataByUID("PO", rec["POUID"].ToString());
                    dbRoutines.execQuery("Delete from POItem where packDetail = @p1", rec["UID"]);
                    AddPackageToPO(rec["ItemUID"].ToString(), globals.GetBoolean(rec["AsGroup"].ToString()), globals.GetDecimal(rec["Quantity"].ToString()),
                                    rec["POUID"].ToString(), rec["UID"].ToString(), globals.GetString(poRec["ZoneUID"].ToString()), 
                                    globals.GetBoolean(rec["CostAsPackage"].ToString()));
                }
                  
            }
            else if (iAction == (int)globals.tInvAction.iPOCancelled)
            {
                // Cancellation gives the line's JitCount back to its customer row, clears POCount
                // and POStatusCode, and sets linkstatuscode to 9.
                dbRoutines.execQuery("Update custequip set jitcount = jitcount + " + rec["JitCount"].ToString() +
                    ", linkstatuscode = 9, POCount = 0, POStatusCode = 0 where UID = @p1", rec["CustEQUID"].ToString());
            }

            AddPOTrans(rec, cQuant, (globals.tInvAction)iAction, "", "");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates the work table tTableName, listing everything of an order that can be bought, for
    /// CreateSelectedPOFromOrder to read. ItemSource tells where SourceUID points: 4 a package
    /// order material, 1 a custequip row, 2 an order service, 3 an order task. Every row starts
    /// with Include false.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void BuildPOTable(string tTableName, string OrderUID)
    {
        List<string> fields = new List<string>();
        List<object> fItems = new List<object>();
        DataRow orderLookup = null;
        string cZoneUID = "";
        string spName = "PO.BuildPOTable " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(OrderUID);

        try
        {
            // The zone comes from the order found in Service, Install or Invoice. Proposal is not
            // searched here, so a proposal leaves the zone empty.
            orderLookup = dbRoutines.getDataByUID("Service", OrderUID);
            if (orderLookup == null)
                orderLookup = dbRoutines.getDataByUID("Install", OrderUID);
            if (orderLookup == null)
                orderLookup = dbRoutines.getDataByUID("Invoice", OrderUID);
            if(orderLookup != null)
                cZoneUID = globals.GetString(orderLookup["ZoneUID"].ToString());
            // Any table of that name is passed to DropTempTable before it is created. The name is
            // bracket-quoted by QuoteTableName before it goes into the SQL text.
            dbRoutines.DropTempTable(tTableName);
            string qTable = QuoteTableName(tTableName);
            fields.Add("Create Table " + qTable);
            fields.Add("(");
            fields.Add("RecUID bigInt Identity,");
            fields.Add("Include bit,");
            fields.Add("ItemSource int,");
            fields.Add("SourceUID varchar(20),");
            fields.Add("ItemUID varchar(20), ");
            fields.Add("ItemName varchar(40),");
            fields.Add("ItemNum varchar(30), ");
            fields.Add("ItemDesc varchar(255), ");
            fields.Add("Qty numeric(15,4),");
            fields.Add("Jit numeric(15,4),");
            fields.Add("VendorUID varchar(20),");
            fields.Add("VendItemUID varchar(20),");
            fields.Add("LinkStatus varchar(40),");
            fields.Add("LocationUID varchar(20),");
            fields.Add("SerialNumber varchar(45),");
            fields.Add("IsSerialized bit,");
            fields.Add("POCost numeric(15,4),");
            fields.Add("ZoneUID varchar(20)");
            fields.Add(",CustCost numeric(15,4)");
            fields.Add(")");
            dbRoutines.ExecCreateQuery(globals.ListToString(fields));
            // Parameters are @p1 the zone, @p2 the order and @p3 true, which selects the package
            // materials.
            fItems.Add(cZoneUID);
            fItems.Add(OrderUID);
            fItems.Add(true);
            fields.Clear();
            fields.Add("Insert into " + qTable + "(Include, ItemSource, SourceUID, ItemUID, ItemName, ItemNum, ItemDesc,  Qty, Jit, VendorUID, VendItemUID, LinkStatus, LocationUID, SerialNumber, POCost, ZoneUID, CustCost)");
            fields.Add("select 'false', 4, a.UID, a.ItemUID, a.ItemName, a.ItemNum, a.ItemDesc, a.quantity, 0, a.VendorUID, a.VItemUID, 'n/a', '', '', a.Cost, @p1, a.Cost from ordermat a");
            fields.Add("where a.IsPackage = @p3 and (a.CostAsPackage = @p3 or isBreakout = 'false')");
            fields.Add("and a.OrderUID = @p2");
            fields.Add("and a.Quantity  > 0");
            dbRoutines.execQuery(globals.ListToString(fields), fItems);
            // update locations for order items as locationuid may not exist

            fields.Clear();
            // Package rows take a location from their own custequip row, or failing that from a
            // component's custequip row.
            fields.Add("update a set a.locationuid = b.locationuid from " + qTable + " a, custequip b where a.SourceUID = b.matUID");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();
            fields.Add("update a set a.locationuid = b.locationuid from " + qTable + " a, custequip b, ordermat c where coalesce(len(a.locationuid), 0) = 0 and a.SourceUID = c.packdetail and b.matUID = c.UID");
            dbRoutines.ExecQuery(globals.ListToString(fields));

            // insert existing custequip items ...

            fields.Clear();
            // Customer rows of plain materials (@p3 is now false) are listed with the amount not
            // yet on a PO: Quantity − POCount, for example 5 − 2 = 3, and only when that is
            // positive.
            fItems.Clear();
            fItems.Add(cZoneUID);
            fItems.Add(OrderUID);
            fItems.Add(false);
            fields.Add("Insert into " + qTable + "(Include, ItemSource, SourceUID, ItemUID, ItemName, ItemNum, ItemDesc,  Qty, Jit, VendorUID, VendItemUID, LinkStatus, LocationUID, SerialNumber, POCost, ZoneUID, CustCost)");
            fields.Add("select 'false', 1, b.UID, a.ItemUID, a.ItemName, a.ItemNum, a.ItemDesc, b.quantity - b.POCount, b.JitCount, a.VendorUID, a.VItemUID, b.LinkStatus, b.LocationUID, b.SerialNumber, a.Cost, @p1, a.Cost from ordermat a, custequip b where a.UID = b.MatUID");
            fields.Add("and a.OrderUID = @p2");
            fields.Add("and b.Quantity - b.POCount > 0");
            fields.Add("and a.isPackage = @p3 and a.costAsPackage = @p3");
            dbRoutines.execQuery(globals.ListToString(fields), fItems);

            // update serialization

            fields.Clear();
            // Serialization comes from the inventory item. A missing vendor is filled from the
            // inventory item, and POCost is replaced by the vendor item's POCost wherever a vendor
            // item is set.
            fields.Add("update a set a.IsSerialized = b.Serialized from " + qTable + " a, Inventory b where a.ItemUID = b.UID and b.NonInventory = 'false';");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();
            fields.Add("update a set a.VendorUID = b.VendorUID from " + qTable + " a, Inventory b where a.ItemUID = b.UID" + 
                       " and coalesce(len(a.VendorUID), 0 ) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();
            fields.Add("update a set a.POCost = b.POCost from " + qTable + " a, venditem b where coalesce(len(a.venditemuid), 0) > 0 and a.vendItemuid = b.uid");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();

            // insert services
            fields.Clear();
            // Subcontracted services that are not tied to a material, with the subcontractor as
            // vendor.
            fields.Add("Insert into " + qTable + "(Include, ItemSource, SourceUID, ItemUID, ItemName, ItemNum, ItemDesc, Qty, VendorUID, LinkStatus, LocationUID, SerialNumber, IsSerialized,POCost, CustCost, ZoneUID )");
            fields.Add("select 'false', 2, UID, ServiceUID, ServiceName, '', InvoiceDesc, quantity, SubUID, 'n/a', '', '', 'false', Cost, Cost, @p1 from Orderservices");
            fields.Add("where OrderUID = @p2");
            fields.Add("and coalesce(len(SubUID), 0) > 0");
            fields.Add("and coalesce(Len(MatUID), 0) = 0");
            dbRoutines.execQuery(globals.ListToString(fields), fItems);

            // insert tasks
            fields.Clear();
            // Subcontracted tasks that are not tied to a material, with hours as quantity and
            // labor cost as price.
            fields.Add("Insert into " + qTable + "(Include, ItemSource, SourceUID, ItemUID, ItemName, ItemNum, ItemDesc, Qty, VendorUID, LinkStatus, LocationUID, SerialNumber, IsSerialized, POCost, CustCost, ZoneUID)");
            fields.Add("select 'false', 3, a.UID, a.ServiceItemUID, a.ServiceItem, '', b.ItemText, a.ScheduledHours, a.TechUID, 'n/a', '', '', 'false', a.LaborCost, a.LaborCost, @p1 from OrderTask a, OrderDetail b ");
            fields.Add("where a.OrderUID = @p2");
            fields.Add("and coalesce(len(ServiceItemUID), 0) > 0");
            fields.Add("and IsSub = 'true'");
            fields.Add("and ScheduledHours <> 0");
            fields.Add("And a.UID = b.DetailUID");
            fields.Add("and coalesce(Len(a.MatUID), 0) = 0");
            dbRoutines.execQuery(globals.ListToString(fields), fItems);

            // assign missing locationuid

            fields.Clear();
            // For rows still without a location, the fallback order is the zone's default
            // location, then the item's default location, then the literal "default".
            fields.Add("update a set a.LocationUID = b.UID from " + qTable + " a, Location b where coalesce(len(a.LocationUID), 0) = 0 and a.ZoneUID = b.ZoneUID and b.DefaultForZone = 'true';");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();
            fields.Add("update a set a.LocationUID = b.DefaultLocationUID from " + qTable + " a, Inventory b where a.ItemUID = b.UID" +
                       " and coalesce(len(a.LocationUID),0 ) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(fields));
            fields.Clear();
            fields.Add("update " + qTable + " set LocationUID = 'default' where coalesce(len(LocationUID),0 ) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(fields));
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Turns the work-table rows marked Include into POs, one per vendor and location in sort
    /// order; result counts the POs created. Rows whose vendor UID does not exist in Vendor are
    /// skipped.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreateSelectedPOFromOrder(string tTableName, string OrderUID, string UserUID, out int result)
    {
        string fUID;
        string cLocUid;
        DataRow poRec = null, vRec = null;
        DataSet poItemInfo = null;
        DataRow iRec = null, iItemRec = null, oRec = null, locRec = null, dRec = null;
        DataRow iItemRec2 = null, matRec = null;
        DataRow dRec2 = null;
        decimal jitQty;
        bool INVOICE = false;
 
        result = 0;
        string spName = "PO.CreateSelectedPOFromOrder " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(UserUID);

        try
        {
            // The order is looked up in Service, Install, then Invoice; INVOICE makes ORDERNUMBER
            // come from INVOICENUMBER.
            oRec = dbRoutines.getDataByUID("Service", OrderUID);
            if (oRec == null)
                oRec = dbRoutines.getDataByUID("Install", OrderUID);
            if (oRec == null)
            {
                oRec = dbRoutines.getDataByUID("Invoice", OrderUID);
                if(oRec != null)
                    INVOICE = true;
            }

            // Get Order Materials ....
            poItemInfo = dbRoutines.GetDataSet("Select * from " + QuoteTableName(tTableName) + " where include = 'true' and coalesce(len(VendorUID), 0) > 0 order by VendorUID, LocationUID");
            
            // Defaults supply delivery and the ship-to fallback. The rows read above are only
            // those with Include true and a vendor, sorted by vendor and then location.
            dRec = dbRoutines.GetDataRow("Select * from Defaults");
            fUID = "";
            cLocUid = "";
            foreach (DataRow ii in poItemInfo.Tables["Table"].Rows)
            {
                // The source row is loaded according to ItemSource. For source 4, iRec is loaded
                // further down as an order material.
                if (globals.GetInt(ii["ItemSource"].ToString()) == 1)
                    iRec = dbRoutines.getDataByUID("CustEquip", ii["SourceUID"].ToString());
                if (globals.GetInt(ii["ItemSource"].ToString()) == 2)
                    iRec = dbRoutines.getDataByUID("OrderServices", ii["SourceUID"].ToString());
                if (globals.GetInt(ii["ItemSource"].ToString()) == 3)
                    iRec = dbRoutines.getDataByUID("OrderTask", ii["SourceUID"].ToString());

                dRec2 = dbRoutines.getDataRow("Select UID from vendor where UID = @p1", ii["VendorUID"]);
                if (dRec2 == null)
                {
                }
                else
                {
                    // A change of vendor or location starts a new PO and inserts the previous one
                    // first. A vendor that cannot be loaded makes the loop continue with the next
                    // row.
                    if (ii["VENDORUID"].ToString() != fUID || ii["LocationUID"].ToString() != cLocUid)
                    {
                        if (fUID != "") dbRoutines.InsertRecord(poRec, "PO");

                        fUID = globals.GetString(ii["VENDORUID"].ToString());
                        cLocUid = globals.GetString(ii["LocationUID"].ToString());
                        vRec = dbRoutines.getDataByUID("Vendor", fUID);
                        if (vRec == null)
                        {
                            continue;
                        }

                        poRec = dbRoutines.NewRec("PO", "PO");
                        dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, fUID, poRec["UID"].ToString());
                        result = result + 1;
                        poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                        poRec["LocationUID"] = cLocUid;
                        poRec["QBExport"] = dRec["dExportPO"];
                        poRec["VENDORUID"] = fUID;
                        poRec["TAKENBYUID"] = UserUID;
                        poRec["REQUESTEDBYUID"] = UserUID;
                        poRec["ORDERUID"] = OrderUID;
                        // RefNum comes from the order when one was found, else from the new PO
                        // number.
                        if (oRec != null)
                            poRec["RefNum"] = oRec["RefNum"];
                        else
                            poRec["RefNum"] = poRec["PONumber"];
                        poRec["DeliveryUID"] = dRec["DeliveryUID"];
                        poRec["Delivery"] = dRec["Delivery"];
                        locRec = dbRoutines.getDataByUID("Location", cLocUid);
                        if (locRec != null && (globals.GetString(locRec["CONTACT"].ToString()) != "" ||
                                        globals.GetString(locRec["ADDRESS1"].ToString()) != "" ||
                                        globals.GetString(locRec["ADDRESS2"].ToString()) != "" ||
                                        globals.GetString(locRec["CITY"].ToString()) != "" ||
                                        globals.GetString(locRec["ST"].ToString()) != "" ||
                                       globals.GetString(locRec["ZIP"].ToString()) != ""))
                        {
                            poRec["SHIPNAME"] = globals.GetString(locRec["NAME"].ToString());
                            poRec["SHIPContact"] = globals.GetString(locRec["Contact"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(locRec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(locRec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(locRec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(locRec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(locRec["ZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(locRec["Email"].ToString());
                            poRec["SHIPPHONE"] = globals.GetString(locRec["phone"].ToString());
                            poRec["fShipPhone"] = globals.GetString(locRec["fphone"].ToString());
                            poRec["SHIPFAX"] = globals.GetString(locRec["Fax"].ToString());
                            poRec["FSHIPFAX"] = globals.GetString(locRec["fFax"].ToString());
                            poRec["SHIPCELL"] = globals.GetString(locRec["Cell"].ToString());
                            poRec["FSHIPCELL"] = globals.GetString(locRec["fCell"].ToString());
                            poRec["SHIPCountry"] = globals.GetString(locRec["Country"].ToString());
                            poRec["CUSTOMERSHIPPING"] = false;
                            poRec["ZoneUID"] = locRec["ZoneUID"].ToString();
                            poRec["Zone"] = locRec["Zone"].ToString();

                        }
                        else
                        {
                            if (globals.IsEmpty(globals.GetString(dRec["ShipAddressBlock"].ToString())))
                            {
                                poRec["SHIPNAME"] = globals.GetString(dRec["COMPANY"].ToString());
                                poRec["SHIPADDRESS1"] = globals.GetString(dRec["ADDRESS1"].ToString());
                                poRec["SHIPADDRESS2"] = globals.GetString(dRec["ADDRESS2"].ToString());
                                poRec["SHIPCITY"] = globals.GetString(dRec["CITY"].ToString());
                                poRec["SHIPST"] = globals.GetString(dRec["ST"].ToString());
                                poRec["SHIPZIP"] = globals.GetString(dRec["ZIP"].ToString());
                                poRec["ShipEmail"] = globals.GetString(dRec["Email"].ToString());
                            }
                            else
                            {
                                poRec["SHIPNAME"] = globals.GetString(dRec["SHIPNAME"].ToString());
                                poRec["SHIPADDRESS1"] = globals.GetString(dRec["SHIPADDR1"].ToString());
                                poRec["SHIPADDRESS2"] = globals.GetString(dRec["SHIPADDR2"].ToString());
                                poRec["SHIPCITY"] = globals.GetString(dRec["SHIPCITY"].ToString());
                                poRec["SHIPST"] = globals.GetString(dRec["SHIPST"].ToString());
                                poRec["SHIPZIP"] = globals.GetString(dRec["SHIPZIP"].ToString());
                                poRec["ShipEmail"] = globals.GetString(dRec["ShipEmail"].ToString());
                            }
                            poRec["CUSTOMERSHIPPING"] = false;
                            poRec["SHIPCONTACT"] = globals.GetString(dRec["SHIPCONT"].ToString());
                            poRec["SHIPPHONE"] = globals.GetString(dRec["phone"].ToString());
                            poRec["fShipPhone"] = globals.GetString(dRec["fphone"].ToString());
                            poRec["SHIPFAX"] = globals.GetString(dRec["Fax"].ToString());
                            poRec["FSHIPFAX"] = globals.GetString(dRec["fFax"].ToString());
                            poRec["SHIPCELL"] = "";
                            poRec["FSHIPCELL"] = "";
                            // Without a usable location record, the zone comes from the vendor; an
                            // order found below overrides it.
                            if (vRec != null)
                                poRec["ZoneUID"] = globals.GetString(vRec["ZoneUID"].ToString());
                        }
                        if (vRec != null)
                        {
                            poRec["VNAME"] = globals.GetString(vRec["NAME"].ToString());
                            poRec["VACCOUNTNUM"] = globals.GetString(vRec["ACCOUNTNUM"].ToString()); 
                        }
                        poRec["DateIn"] = DateTime.Now.Date;

                        // Order data overwrites the customer, order number, zone and requesting
                        // user.
                        if (oRec != null)
                        {
                            poRec["CUSTUID"] = globals.GetString(oRec["CUSTUID"].ToString());
                            poRec["ORDERNAME"] = globals.GetString(oRec["CUSTNAME"].ToString());
                            if (!INVOICE)
                                poRec["ORDERNUMBER"] = globals.GetLongInt(oRec["ORDERNUMBER"].ToString());
                            else
                                poRec["ORDERNUMBER"] = globals.GetLongInt(oRec["INVOICENUMBER"].ToString());
                            poRec["ZoneUID"] = oRec["ZoneUID"].ToString();
                            poRec["Zone"] = oRec["Zone"].ToString();
                            poRec["RequestedByUID"] = oRec["AssignedToUID"];

                        }
                        if (vRec != null && !globals.IsEmpty(vRec["POEmail"].ToString()))
                            poRec["ShipEmail"] = vRec["POEmail"];
                    }

                    // Package rows are expanded by AddOrderMatToPO with the row's location and
                    // JITOnly false.
                    if (globals.GetInt(ii["ItemSource"].ToString()) == 4)
                    {
                        iRec = dbRoutines.getDataByUID("OrderMat", ii["SourceUID"].ToString());
                        if (iRec != null)
                        {
                            AddOrderMatToPO(iRec, null, poRec, ii["LocationUID"].ToString(), false);
                        }
                        
                    }
                    else
                    {
                        // Other rows start from copies of the PO, the source row and the
                        // work-table row. Item, location, quantity and cost are then taken
                        // explicitly from the work-table row.
                        iItemRec = dbRoutines.NewRec("POItem", "PI");
                        dbRoutines.CopyRec(poRec, iItemRec);
                        dbRoutines.CopyRec(iRec, iItemRec);
                        dbRoutines.CopyRec(ii, iItemRec);
                        iItemRec["POUID"] = globals.GetString(poRec["UID"].ToString());
                        iItemRec["ITEMUID"] = globals.GetString(ii["ITEMUID"].ToString());
                        iItemRec["ITEMNAME"] = globals.GetString(ii["ITEMNAME"].ToString());
                        iItemRec["ITEMNUM"] = globals.GetString(ii["ITEMNUM"].ToString());
                        iItemRec["DateIn"] = DateTime.Now.Date;
                        iItemRec["LOCATIONUID"] = globals.GetString(ii["LOCATIONUID"].ToString());
                        iItemRec["QUANTITY"] = globals.GetDecimal(ii["QTY"].ToString());
                        iItemRec["ORDERNUMBER"] = globals.GetLongInt(iRec["ORDERNUMBER"].ToString());
                        iItemRec["ORDERUID"] = globals.GetString(iRec["ORDERUID"].ToString());
                        iItemRec["CUSTUID"] = globals.GetString(iRec["CUSTUID"].ToString());
                        iItemRec["CUSTNAME"] = globals.GetString(iRec["CUSTNAME"].ToString());
                        iItemRec["ITEMCOST"] = globals.GetDecimal(ii["POCOST"].ToString());
                        iItemRec["IsBreakOut"] = false;
                        iItemRec["PackDetail"] = "";
                        iItemRec["AsGroup"] = false;
                        iItemRec["CostAsPackage"] = false;
                        iItemRec["ShipMethodUID"] = getShipping(iItemRec["VendorUID"].ToString());

                        // For customer rows, the vendor item's part numbers are used when one is
                        // set, else the order material's MPARTNUM. The vendor, vendor item, part
                        // number and CustCost from the work table are then written back to the
                        // order material.
                        if (globals.GetInt(ii["ItemSource"].ToString()) == 1)
                        {
                            matRec = dbRoutines.getDataByUID("OrderMat", iRec["MatUID"].ToString());
                            iItemRec["ITEMDESC"] = globals.GetString(iRec["ITEMDESC"].ToString());

                            iItemRec2 = dbRoutines.getDataByUID("VendItem", ii["VendItemUID"].ToString());
                            if (iItemRec2 != null)
                            {
                                iItemRec["MPARTNUM"] = globals.GetString(iItemRec2["MPARTNUM"].ToString());
                                iItemRec["VPARTNUM"] = globals.GetString(iItemRec2["VPARTNUM"].ToString());
                            }
                            else
                            {
                                iItemRec["MPARTNUM"] = globals.GetString(matRec["MPARTNUM"].ToString());
                            }
                            matRec["VendorUID"] = ii["VendorUID"].ToString();
                            matRec["VItemUID"] = ii["VendItemUID"].ToString();
                            matRec["MPartNum"] = iItemRec["MPartNum"].ToString();
                            matRec["Cost"] = globals.GetDecimal(ii["CustCost"].ToString());
                            dbRoutines.UpdateTable(matRec, "OrderMat", "VendorUID;VItemUID;mPartNum;Cost");
                            // If the customer row still has jit, its jit moves onto this line up
                            // to the line quantity. Quantity 3 against jit 5 gives the line
                            // JitCount 3 and leaves 2; Quantity 6 takes all 5 and leaves 0.
                            // POCount rises by the amount moved, and the row is marked on order
                            // and tied to this line.
                            if (globals.GetLinkStatus(iRec) == globals.tMatLinkStatus.tMatHasJit)
                            {
                                iItemRec["CUSTEQUID"] = globals.GetString(iRec["UID"].ToString());
                                jitQty = globals.GetDecimal(iRec["JITCOUNT"].ToString());
                                if (jitQty > 0)
                                {
                                    if (globals.GetDecimal(iItemRec["Quantity"].ToString()) < jitQty)
                                    {
                                        iItemRec["JitCount"] = globals.GetDecimal(iItemRec["Quantity"].ToString());
                                        iRec["JitCount"] = jitQty - globals.GetDecimal(iItemRec["Quantity"].ToString());
                                    }
                                    else
                                    {
                                        iItemRec["JitCount"] = jitQty;
                                        iRec["JitCount"] = 0;
                                    }
                                }
                                else
                                    iItemRec["JitCount"] = 0;
                                iRec["ItemCost"] = globals.GetDecimal(ii["CustCost"].ToString());
                                iRec["VendorUID"] = ii["VendorUID"].ToString();
                                iRec["POCount"] = globals.GetDecimal(iRec["POCount"].ToString()) + globals.GetDecimal(iItemRec["JITCOUNT"].ToString());
                                iRec["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                                iRec["POItemUID"] = iItemRec["UID"].ToString();
                                dbRoutines.UpdateTable(iRec, "CustEquip", "ItemCost;VendorUID;POCount;LinkStatusCode;JitCount;POItemUID");
                            }
                        }
                        else if (globals.GetInt(ii["ItemSource"].ToString()) == 2)
                        {
                            // Services and tasks become service lines, described by the service
                            // description or by the task's PayWage text.
                            iItemRec["ITEMDESC"] = globals.GetString(iRec["DESCRIPTION"].ToString());
                            iItemRec["IsService"] = true;
                        }
                        else
                        {
                            iItemRec["ITEMDESC"] = globals.GetString(iRec["PayWage"].ToString());
                            iItemRec["IsService"] = true;
                        }

                        dbRoutines.InsertRecord(iItemRec, "POItem");

                        if (globals.GetInt(ii["ItemSource"].ToString()) == 1)
                        {

                            // Customer rows whose units were not taken from jit log an on-order
                            // inventory transaction.
                            if (globals.GetDecimal(iItemRec["JITCOUNT"].ToString()) == 0)
                                Inventory.AddTrans(globals.GetString(iItemRec["ItemUID"].ToString()), globals.GetString(iItemRec["POUID"].ToString()),
                                                   globals.GetLongInt(iItemRec["PONUMBER"].ToString()), globals.GetDecimal(iItemRec["QUANTITY"].ToString()),
                                                   (int)globals.tMatLinkStatus.tMatOnOrder, "", "Item on order", false, false, "", globals.GetString(matRec["UID"].ToString()));
                        }
                    }
                }
            }
            // The last PO of the loop is inserted here, after all its lines.
            if (poRec != null)
                dbRoutines.InsertRecord(poRec, "PO");
                
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates replenishment POs for stock details at or below their minimum. Candidates come from
    /// two unioned queries: the preferred vendor item for the location's zone, or, where that zone
    /// has no preferred vendor item, the inventory item's own vendor. NonInventory items and items
    /// with Reorder not above 0 are excluded. A non-empty ZoneUID limits the search to that zone's
    /// locations.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreatePOForMins(string UserUID, string ZoneUID, out int result)
    {
        result = 0;
        string fUID;
        string spLoc = "";
        DataSet nDetail = null;
        DataRow rec = null, vRec = null, iRec = null, locRec, zoneRec = null, vdRec, invRec;
        DataRow poRec = null;
        List<string> fields = new List<string>();
        List<object> fItems = new List<object>();
        string sText;

        string spName = "PO.CreatePOForMins " + globals.QuotedStr(UserUID) + ", " + globals.QuotedStr(ZoneUID);

        

        try
        {
            if (ZoneUID != "")
                zoneRec = dbRoutines.getDataByUID("Zones", ZoneUID);
            fields.Add("Select d.ItemUID, d.UID, VI.VendorUID, d.LocationUID, d.MinLevel, d.Available, L.ZoneUID, d.OnPO");
            fields.Add(" from Inventory I, invendetail d, VendItem VI, location L");
            fields.Add(" where I.NonInventory <> 'true' and (d.Available + d.OnPO) <= d.MinLevel and I.Reorder > 0 ");
            if (ZoneUID != "")
                fields.Add(" and d.LocationUID  in (Select UID from location where ZoneUID = @p1)");
            fields.Add(" and I.UID = d.ItemUID and d.LocationUID = L.UID and VI.ZoneUID = L.ZoneUID and VI.ItemUID = d.ItemUID and VI.Preferred = 'true'");
            fields.Add("Union");
            fields.Add("Select d.ItemUID, d.UID, I.VendorUID, d.LocationUID, d.MinLevel, d.Available, L.ZoneUID, d.OnPO");
            fields.Add(" from Inventory I, invendetail d, location L");
            fields.Add(" where I.NonInventory <> 'true' and (d.Available + d.OnPO) <= d.MinLevel and I.Reorder > 0 and coalesce(len(I.VendorUID), 0) > 0");
            if (ZoneUID != "")
                fields.Add(" and d.LocationUID  in (Select UID from location where ZoneUID = @p1)");
            fields.Add("and i.UID = d.ItemUID and d.LocationUID = L.UID and L.ZoneUID not in (select zoneUID from VendItem VI where VI.ItemUID = d.ItemUID and VI.Preferred = 'true')");
            fields.Add("order by VendorUID, LocationUID");
            // ZoneUID is always passed as @p1, but it is only referenced when the zone filter
            // lines were added.
            nDetail = dbRoutines.getDataSet(globals.ListToString(fields), ZoneUID);

            if (nDetail == null)
            {
                result = 0;
                return;
            }

            rec = dbRoutines.GetDataRow("Select * from Defaults");
            fUID = "";
            spLoc = "";
            foreach (DataRow dr in nDetail.Tables["Table"].Rows)
            {
                // One PO per vendor and location, in the query's sort order; the previous PO is
                // inserted when the pair changes.
                if (dr["VENDORUID"].ToString() != fUID || dr["LocationUID"].ToString() != spLoc)
                {
                    if (fUID != "") dbRoutines.InsertRecord(poRec, "PO");

                    fUID = globals.GetString(dr["VENDORUID"].ToString());
                    spLoc = globals.GetString(dr["LocationUID"].ToString());
                    vRec = dbRoutines.getDataByUID("Vendor", fUID);
                    poRec = dbRoutines.NewRec("PO", "PO");
                    dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, fUID, poRec["UID"].ToString());
                    result = result + 1;
                    poRec["QBExport"] = rec["dExportPO"];
                    poRec["LocationUID"] = spLoc;
                    poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                    poRec["VENDORUID"] = fUID;
                    poRec["TAKENBYUID"] = UserUID;
                    poRec["REQUESTEDBYUID"] = UserUID;
                    poRec["DeliveryUID"] = rec["DeliveryUID"];
                    poRec["Delivery"] = rec["Delivery"];
                    locRec = dbRoutines.getDataByUID("Location", spLoc);
                    if (locRec != null && (globals.GetString(locRec["CONTACT"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS1"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS2"].ToString()) != "" ||
                                    globals.GetString(locRec["CITY"].ToString()) != "" ||
                                    globals.GetString(locRec["ST"].ToString()) != "" ||
                                    globals.GetString(locRec["ZIP"].ToString()) != ""))
                    {
                        poRec["SHIPNAME"] = globals.GetString(locRec["NAME"].ToString());
                        poRec["SHIPContact"] = globals.GetString(locRec["Contact"].ToString());
                        poRec["SHIPADDRESS1"] = globals.GetString(locRec["ADDRESS1"].ToString());
                        poRec["SHIPADDRESS2"] = globals.GetString(locRec["ADDRESS2"].ToString());
                        poRec["SHIPCITY"] = globals.GetString(locRec["CITY"].ToString());
                        poRec["SHIPST"] = globals.GetString(locRec["ST"].ToString());
                        poRec["SHIPZIP"] = globals.GetString(locRec["ZIP"].ToString());
                        poRec["SHIPEMAIL"] = globals.GetString(locRec["Email"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(locRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(locRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(locRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(locRec["fFax"].ToString());
                        poRec["SHIPCELL"] = globals.GetString(locRec["Cell"].ToString());
                        poRec["FSHIPCELL"] = globals.GetString(locRec["fCell"].ToString());
                        poRec["SHIPCountry"] = globals.GetString(locRec["Country"].ToString());
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["ZoneUID"] = locRec["ZoneUID"].ToString();
                        poRec["Zone"] = locRec["Zone"].ToString();

                    }
                    else
                    {
                        if (globals.IsEmpty(globals.GetString(rec["ShipAddressBlock"].ToString())))
                        {
                            poRec["SHIPNAME"] = globals.GetString(rec["COMPANY"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(rec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(rec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(rec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(rec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(rec["ZIP"].ToString());
                            poRec["ShipEmail"] = globals.GetString(rec["Email"].ToString());
                        }
                        else
                        {
                            poRec["SHIPNAME"] = globals.GetString(rec["SHIPNAME"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(rec["SHIPADDR1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(rec["SHIPADDR2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(rec["SHIPCITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(rec["SHIPST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(rec["SHIPZIP"].ToString());
                            poRec["ShipEmail"] = globals.GetString(rec["ShipEmail"].ToString());
                        }
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["SHIPCONTACT"] = globals.GetString(rec["SHIPCONT"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(rec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(rec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(rec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(rec["fFax"].ToString());
                        poRec["SHIPCELL"] = "";
                        poRec["FSHIPCELL"] = "";
                        // Without a usable location record, the zone comes from the vendor.
                        poRec["ZoneUID"] = globals.GetString(vRec["ZoneUID"].ToString());

                    }
                    poRec["VNAME"] = globals.GetString(vRec["NAME"].ToString());
                    poRec["VACCOUNTNUM"] = globals.GetString(vRec["ACCOUNTNUM"].ToString()); 
                    poRec["DateIn"] = DateTime.Now.Date;
                    if (vRec != null && !globals.IsEmpty(vRec["POEmail"].ToString()))
                        poRec["ShipEmail"] = vRec["POEmail"];
                }
                iRec = dbRoutines.NewRec("POItem", "PI");
                dbRoutines.CopyRec(poRec, iRec);
                invRec = dbRoutines.getDataByUID("Inventory", dr["ITEMUID"].ToString());
                iRec["POUID"] = globals.GetString(poRec["UID"].ToString());
                iRec["ITEMUID"] = globals.GetString(invRec["UID"].ToString());
                iRec["ITEMNAME"] = globals.GetString(invRec["NAME"].ToString());
                iRec["ITEMNUM"] = globals.GetString(invRec["Number"].ToString());
                iRec["ITEMDESC"] = globals.GetString(invRec["Description"].ToString());
                iRec["ITEMCOST"] = globals.GetString(invRec["COST"].ToString());
                iRec["ORDERUID"] = "";
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["LOCATIONUID"] = globals.GetString(dr["LocationUID"].ToString());
                // The order quantity is the smallest multiple of Reorder, at least one, that
                // brings Available + OnPO + quantity up to MinLevel. With Reorder 5, Available 2,
                // OnPO 0 and MinLevel 10 it goes 5 (7 < 10), then 10 (12 ≥ 10), so 10. The query
                // requires Reorder above 0, so the loop ends.
                iRec["QUANTITY"] = globals.GetDecimal(invRec["Reorder"].ToString());
                while (globals.GetDecimal(iRec["Quantity"].ToString()) + globals.GetDecimal(dr["Available"].ToString()) + globals.GetDecimal(dr["OnPO"].ToString()) < globals.GetDecimal(dr["MinLevel"].ToString()))
                    iRec["QUANTITY"] = globals.GetDecimal(iRec["Quantity"].ToString()) + globals.GetDecimal(invRec["Reorder"].ToString());
                iRec["JITCOUNT"] = 0;
                iRec["ORDERNUMBER"] = 0;
                iRec["MPARTNUM"] = globals.GetString(invRec["MPARTNUM"].ToString());
                iRec["CUSTUID"] = "";
                iRec["CUSTNAME"] = "";
                iRec["CostAsPackage"] = false;
                iRec["ShipMethodUID"] = getShipping(iRec["VendorUID"].ToString());
                sText = "";
                fItems.Clear();
                fItems.Add(dr["ItemUID"]);
                fItems.Add(fUID);
          
                // For the vendor item lookup, a row without a zone matches vendor items without a
                // zone. Otherwise the zone is the filter zone when given, else the row's own zone.
                // A match supplies POCost and the part numbers.
                if (globals.IsEmpty(dr["ZoneUID"].ToString()))
                    sText = "ItemUID = @p1 and VendorUID = @p2 and coalesce(len(ZoneUID), 0) = 0";
                else
                {
                    sText = "ItemUID = @p1 and VendorUID = @p2 and ZoneUID = @p3";
                    if (zoneRec != null)
                        fItems.Add(zoneRec["UID"].ToString());
                    else
                        fItems.Add(dr["ZoneUID"].ToString());
                }
                if (sText != "")
                {
                    vdRec = dbRoutines.getDataRow("Select * from Venditem where " + sText, fItems);
                    if (vdRec != null)
                    {
                        dbRoutines.CopyRec(vdRec, iRec);
                        iRec["ItemCost"] = globals.GetDecimal(vdRec["POCOST"].ToString());
                        iRec["MPARTNUM"] = globals.GetString(vdRec["MPARTNUM"].ToString());
                        iRec["VPARTNUM"] = globals.GetString(vdRec["VPARTNUM"].ToString());
                    }
                }
                dbRoutines.InsertRecord(iRec, "POItem");
                // Each replenishment line logs an on-order inventory transaction for its quantity.
                AddPOTrans(iRec, globals.GetDecimal(iRec["Quantity"].ToString()), globals.tInvAction.iPOOrder, "", "");
            }
            if (poRec != null)
            {
                dbRoutines.InsertRecord(poRec, "PO");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Same as CreatePOForMins, but filtered to one stock location. Every PO takes LocationUID from
    /// the parameter, which is empty when no location was given.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreatePOForMinsByLocation(string UserUID, string LocationUID, out int result)
    {
        result = 0;
        string fUID;
        string spLoc = "";
        DataSet nDetail = null;
        DataRow rec = null, vRec = null, iRec = null, locRec, zoneRec = null, vdRec, invRec;
        DataRow poRec = null;
        List<string> fields = new List<string>();
        List<object> fItems = new List<object>();
        string sText;

        string spName = "PO.CreatePOForMinsByLocation " + globals.QuotedStr(UserUID) + ", " + globals.QuotedStr(LocationUID);

      

        try
        {
            // zoneRec here holds the Location row, so its ZoneUID column, not its UID, feeds the
            // vendor item lookup.
            if (LocationUID != "")
                zoneRec = dbRoutines.getDataByUID("Location", LocationUID);
            fields.Add("Select d.ItemUID, d.UID, VI.VendorUID, d.LocationUID, d.MinLevel, d.Available, L.ZoneUID, d.OnPO");
            fields.Add(" from Inventory I, invendetail d, VendItem VI, location L");
            fields.Add(" where I.NonInventory <> 'true' and (d.Available + d.OnPO) <= d.MinLevel and I.Reorder > 0 ");
            if (LocationUID != "")
                fields.Add(" and coalesce(d.LocationUID, '') = @p1");
            fields.Add(" and I.UID = d.ItemUID and d.LocationUID = L.UID and VI.ZoneUID = L.ZoneUID and VI.ItemUID = d.ItemUID and VI.Preferred = 'true'");
            fields.Add("Union");
            fields.Add("Select d.ItemUID, d.UID, I.VendorUID, d.LocationUID, d.MinLevel, d.Available, L.ZoneUID, d.OnPO");
            fields.Add(" from Inventory I, invendetail d, location L");
            fields.Add(" where I.NonInventory <> 'true' and (d.Available + d.OnPO) <= d.MinLevel and I.Reorder > 0 and coalesce(len(I.VendorUID), 0) > 0");
            if (LocationUID != "")
                fields.Add(" and d.LocationUID = @p1");
            fields.Add("and i.UID = d.ItemUID and d.LocationUID = L.UID and L.ZoneUID not in (select zoneUID from VendItem VI where VI.ItemUID = d.ItemUID and VI.Preferred = 'true')");
            fields.Add("order by VendorUID, LocationUID");
            nDetail = dbRoutines.getDataSet(globals.ListToString(fields), LocationUID);

            if (nDetail == null)
            {
                result = 0;
                return;
            }

            rec = dbRoutines.GetDataRow("Select * from Defaults");
            fUID = "";
            spLoc = "";
            foreach (DataRow dr in nDetail.Tables["Table"].Rows)
            {
                if (dr["VENDORUID"].ToString() != fUID || dr["LocationUID"].ToString() != spLoc)
                {
                    if (fUID != "") dbRoutines.InsertRecord(poRec, "PO");

                    fUID = globals.GetString(dr["VENDORUID"].ToString());
                    spLoc = globals.GetString(dr["LocationUID"].ToString());
                    vRec = dbRoutines.getDataByUID("Vendor", fUID);
                    poRec = dbRoutines.NewRec("PO", "PO");
                    dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, fUID, poRec["UID"].ToString());
                    result = result + 1;
                    poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                    poRec["LocationUID"] = LocationUID;
                    poRec["QBExport"] = rec["dExportPO"];
                    poRec["VENDORUID"] = fUID;
                    poRec["TAKENBYUID"] = UserUID;
                    poRec["REQUESTEDBYUID"] = UserUID;
                    poRec["DeliveryUID"] = rec["DeliveryUID"];
                    poRec["Delivery"] = rec["Delivery"];
                    locRec = dbRoutines.getDataByUID("Location", spLoc);
                    if (locRec != null && (globals.GetString(locRec["CONTACT"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS1"].ToString()) != "" ||
                                    globals.GetString(locRec["ADDRESS2"].ToString()) != "" ||
                                    globals.GetString(locRec["CITY"].ToString()) != "" ||
                                    globals.GetString(locRec["ST"].ToString()) != "" ||
                                   globals.GetString(locRec["ZIP"].ToString()) != ""))
                    {
                        poRec["SHIPNAME"] = globals.GetString(locRec["NAME"].ToString());
                        poRec["SHIPContact"] = globals.GetString(locRec["Contact"].ToString());
                        poRec["SHIPADDRESS1"] = globals.GetString(locRec["ADDRESS1"].ToString());
                        poRec["SHIPADDRESS2"] = globals.GetString(locRec["ADDRESS2"].ToString());
                        poRec["SHIPCITY"] = globals.GetString(locRec["CITY"].ToString());
                        poRec["SHIPST"] = globals.GetString(locRec["ST"].ToString());
                        poRec["SHIPZIP"] = globals.GetString(locRec["ZIP"].ToString());
                        poRec["SHIPEMAIL"] = globals.GetString(locRec["Email"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(locRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(locRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(locRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(locRec["fFax"].ToString());
                        poRec["SHIPCELL"] = globals.GetString(locRec["Cell"].ToString());
                        poRec["FSHIPCELL"] = globals.GetString(locRec["fCell"].ToString());
                        poRec["SHIPCountry"] = globals.GetString(locRec["Country"].ToString());
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["ZoneUID"] = locRec["ZoneUID"].ToString();
                        poRec["Zone"] = locRec["Zone"].ToString();

                    }
                    else
                    {
                        if (globals.IsEmpty(globals.GetString(rec["ShipAddressBlock"].ToString())))
                        {
                            poRec["SHIPNAME"] = globals.GetString(rec["COMPANY"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(rec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(rec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(rec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(rec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(rec["ZIP"].ToString());
                            poRec["ShipEmail"] = globals.GetString(rec["Email"].ToString());
                        }
                        else
                        {
                            poRec["SHIPNAME"] = globals.GetString(rec["SHIPNAME"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(rec["SHIPADDR1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(rec["SHIPADDR2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(rec["SHIPCITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(rec["SHIPST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(rec["SHIPZIP"].ToString());
                            poRec["ShipEmail"] = globals.GetString(rec["ShipEmail"].ToString());
                        }
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["SHIPCONTACT"] = globals.GetString(rec["SHIPCONT"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(rec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(rec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(rec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(rec["fFax"].ToString());
                        poRec["SHIPCELL"] = "";
                        poRec["FSHIPCELL"] = "";
                        poRec["ZoneUID"] = globals.GetString(vRec["ZoneUID"].ToString());

                    }
                    poRec["VNAME"] = globals.GetString(vRec["NAME"].ToString());
                    poRec["VACCOUNTNUM"] = globals.GetString(vRec["ACCOUNTNUM"].ToString()); 
                    poRec["DateIn"] = DateTime.Now.Date;
                    if (vRec != null && !globals.IsEmpty(vRec["POEmail"].ToString()))
                        poRec["ShipEmail"] = vRec["POEmail"];
                }
                iRec = dbRoutines.NewRec("POItem", "PI");
                dbRoutines.CopyRec(poRec, iRec);
                invRec = dbRoutines.getDataByUID("Inventory", dr["ITEMUID"].ToString());
                iRec["POUID"] = globals.GetString(poRec["UID"].ToString());
                iRec["ITEMUID"] = globals.GetString(invRec["UID"].ToString());
                iRec["ITEMNAME"] = globals.GetString(invRec["NAME"].ToString());
                iRec["ITEMNUM"] = globals.GetString(invRec["Number"].ToString());
                iRec["ITEMDESC"] = globals.GetString(invRec["Description"].ToString());
                iRec["ITEMCOST"] = globals.GetString(invRec["COST"].ToString());
                iRec["ORDERUID"] = "";
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["LOCATIONUID"] = globals.GetString(dr["LocationUID"].ToString());
                iRec["QUANTITY"] = globals.GetDecimal(invRec["Reorder"].ToString());
                // Same Reorder stepping as CreatePOForMins: Reorder 4, Available 0, OnPO 1 and
                // MinLevel 6 give 4 (5 < 6), then 8.
                while (globals.GetDecimal(iRec["Quantity"].ToString()) + globals.GetDecimal(dr["Available"].ToString()) + globals.GetDecimal(dr["OnPO"].ToString()) < globals.GetDecimal(dr["MinLevel"].ToString()))
                    iRec["QUANTITY"] = globals.GetDecimal(iRec["Quantity"].ToString()) + globals.GetDecimal(invRec["Reorder"].ToString());
                iRec["JITCOUNT"] = 0;
                iRec["ORDERNUMBER"] = 0;
                iRec["MPARTNUM"] = globals.GetString(invRec["MPARTNUM"].ToString());
                iRec["CUSTUID"] = "";
                iRec["CUSTNAME"] = "";
                iRec["CostAsPackage"] = false;
                iRec["ShipMethodUID"] = getShipping(iRec["VendorUID"].ToString());
                sText = "";
                fItems.Clear();
                fItems.Add(dr["ItemUID"]);
                fItems.Add(fUID);
      
                if (globals.IsEmpty(dr["ZoneUID"].ToString()))
                    sText = "ItemUID = @p1 and VendorUID = @p2 and coalesce(len(ZoneUID), 0) = 0";
                else
                {
                    sText = "ItemUID = @p1 and VendorUID = @p2 and ZoneUID = @p3";
                    if (zoneRec != null)
                        fItems.Add(zoneRec["ZoneUID"].ToString());
                    else
                        fItems.Add(dr["ZoneUID"].ToString());
                }
                if (sText != "")
                {
                    vdRec = dbRoutines.getDataRow("Select * from Venditem where " + sText, fItems);
                    if (vdRec != null)
                    {
                        dbRoutines.CopyRec(vdRec, iRec);
                        iRec["ItemCost"] = globals.GetDecimal(vdRec["POCOST"].ToString());
                        iRec["MPARTNUM"] = globals.GetString(vdRec["MPARTNUM"].ToString());
                        iRec["VPARTNUM"] = globals.GetString(vdRec["VPARTNUM"].ToString());
                    }
                }
                dbRoutines.InsertRecord(iRec, "POItem");
                AddPOTrans(iRec, globals.GetDecimal(iRec["Quantity"].ToString()), globals.tInvAction.iPOOrder, "", "");
            }
            if (poRec != null)
            {
                dbRoutines.InsertRecord(poRec, "PO");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a stock detail (matDetail) for aQty units of a PO line at the line's location,
    /// priced at the line's ItemCost with the given retail, condition cUID and status sUID, and
    /// returns its UID. A non-empty serial marks the detail as serialized.
    /// </summary>
    private static string CreateDetailFromItem(DataRow dItem, decimal Retail, string aSerial, string cUID, string sUID, decimal aQty, string ZoneUID)
    {
        bool Serial;
        string dUID;
        DataRow iRec;
        DataRow mRec = null;
        DataRow pRec = null;
        List<object> fields = new List<object>();

        dUID = "";
        Serial = aSerial != "";
        string spName = "PO.CreateDetailFromItem " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + Retail.ToString() +
            ", " + globals.QuotedStr(aSerial) + ", " + globals.QuotedStr(cUID) + ", " + globals.QuotedStr(sUID) +
            ", " + aQty.ToString() + ", " + globals.QuotedStr(ZoneUID);

        try
        {
            iRec = dbRoutines.getDataRow("Select Retail1, NonInventory from Inventory where UID = @p1", dItem["ItemUID"]);
            fields.Add(dItem["ItemUID"]);
            fields.Add(dItem["LocationUID"]);
            pRec = dbRoutines.getDataRow("Select UID from InvenDetail where ItemUID = @p1 and LocationUID = @p2", fields);
            Inventory.CreateMatDetail(dItem["ItemUID"].ToString(), dItem["ItemNum"].ToString(),
              dItem["ItemName"].ToString(), dItem["ItemDesc"].ToString(), dItem["LocationUID"].ToString(),
              dItem["VendorUID"].ToString(), cUID, dItem["vPartNum"].ToString(), dItem["mPartNum"].ToString(),
              aSerial, dItem["POUID"].ToString(), dItem["Shelf"].ToString(), dItem["bin"].ToString(), aQty, 
              globals.GetDecimal(dItem["ItemCost"].ToString()), Retail, "", aSerial != "", sUID, out dUID, ZoneUID, "", "");
            
            // A PO receive transaction is logged against the detail's inventory detail, but only
            // when the new detail can be read back.
            mRec = dbRoutines.getDataByUID("matDetail", dUID);
            if (mRec != null)
                Inventory.AddTrans(dItem["ItemUID"].ToString(), dItem["POUID"].ToString(), globals.GetLongInt(dItem["PONUMBER"].ToString()),
                             aQty, (int)globals.tMatLinkStatus.tMatHasJit, "", "PO Receive", false, true, mRec["INVENDUID"].ToString(), dUID);

            return dUID;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates stock for one package part when it is flagged UpdateInventory. The quantity is aQty
    /// times the part's quantity per package, so 2 packages × 3 gives 6. Description, part numbers,
    /// cost and retail come from the inventory item; location, vendor, shelf and bin come from the
    /// package line.
    /// </summary>
    private static void CreateDetailFromPackItem(DataRow dPOItem, DataRow dPackItem, string aSerial, string cUID, string sUID, decimal aQty, string ZoneUID)
    {

        DataRow iRec = null;
        string dUID;
        DataRow mRec;
        string spName = "PO.CreateDetailFromPackItem " + globals.QuotedStr(dPOItem["UID"].ToString()) + ", " + globals.QuotedStr(dPackItem["UID"].ToString()) + ", " +
            globals.QuotedStr(aSerial) + ", " + globals.QuotedStr(cUID) + ", " + globals.QuotedStr(sUID) + ", " + aQty.ToString() + ", " + globals.QuotedStr(ZoneUID);
        
        try
        {
            iRec = dbRoutines.getDataByUID("Inventory", dPackItem["ItemUID"].ToString());
            if (globals.GetBoolean(dPackItem["UpdateInventory"].ToString()))
            {
                Inventory.CreateMatDetail(dPackItem["ItemUID"].ToString(), dPackItem["ItemNum"].ToString(), dPackItem["ItemName"].ToString(),
                                          iRec["ItemDesc"].ToString(), dPOItem["LocationUID"].ToString(), dPOItem["VendorUID"].ToString(), cUID,
                                          iRec["vPartNum"].ToString(), iRec["mPartNum"].ToString(), aSerial, dPOItem["POUID"].ToString(), dPOItem["Shelf"].ToString(), 
                                          dPOItem["bin"].ToString(), aQty * globals.GetDecimal(dPackItem["Quantity"].ToString()),
                                          globals.GetDecimal(iRec["ItemCost"].ToString()), globals.GetDecimal(iRec["Retail1"].ToString()),  "", aSerial != "", sUID, 
                                          out dUID, ZoneUID, "", "");

                

                mRec = dbRoutines.getDataByUID("matDetail", dUID);
                if (mRec != null)
                    Inventory.AddTrans(dPackItem["ItemUID"].ToString(), dPOItem["POUID"].ToString(), globals.GetLongInt(dPOItem["PONUMBER"].ToString()),
                                       aQty, (int)globals.tMatLinkStatus.tMatHasJit, "", "PO Receive", false, true, mRec["INVENDUID"].ToString(), dUID);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Copies a PO and its lines under a new UID and number, optionally for another vendor, and
    /// returns the new UID in result. Lines are re-created with receipt, order and jit fields
    /// cleared. The header is inserted last, as an open, unapproved PO taken by UserUID.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ClonePO(string oldUID, string VendorUID, string UserUID, out string result)
    {
        DataSet cPO, pItems;
        DataRow rec;
        string newUID;
        string nUID;
        string oldItemUID;
        DataRow defRec = dbRoutines.GetDataRow("select dExportPO from defaults");
        DataRow dPO = dbRoutines.getDataByUID("PO", oldUID);
        DataRow dVendor = dbRoutines.getDataByUID("Vendor", VendorUID);
        // result is set as soon as the new UID exists, so component lines can use it as their
        // POUID.
        newUID = globals.GetUID("PO");
        result = newUID;
        string spName = "PO.ClonePO " + globals.QuotedStr(oldUID) + ", " + globals.QuotedStr(VendorUID) + ", " +
            globals.QuotedStr(UserUID);

        try
        {
            dPO["UID"] = newUID;
            dPO["PONumber"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
            dPO["QBExport"] = defRec["dExportPO"];
            rec = dbRoutines.getDataRow("Select UserName from SMPUser where UID = @p1", UserUID);
            if (dVendor != null)
            {
                dPO["VENDORUID"] = VendorUID;
                dPO["VNAME"] = dVendor["NAME"];
                dPO["VACCOUNTNUM"] = dVendor["ACCOUNTNUM"];
                dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, dVendor["UID"].ToString(), dPO["UID"].ToString());
            }
            // Only top-level lines are selected, meaning packages and lines that are not
            // components; components are copied with their package below.
            cPO = dbRoutines.getDataSet("Select * from poItem where (isPackage = 'true' or isBreakout = 'false') and POUID = @p1", oldUID);
            foreach (DataRow dr in cPO.Tables["Table"].Rows)
            {
                nUID = globals.GetUID("PI");
                oldItemUID = dr["UID"].ToString();
                // PO columns are copied onto each line before the line's own fields are reset.
                dbRoutines.CopyRec(dPO, dr);
                dr["UID"] = nUID;
                dr["POUID"] = newUID;
                dr["DateIn"] = DateTime.Now.Date;
                dr["ActualQty"] = 0;
                dr["OrderUID"] = "";
                dr["OrderNumber"] = 0;
                dr["CustEQUID"] = "";
                dr["BOQty"] = 0;
                dr["JitCount"] = 0;
                dr["Canceled"] = false;
                dr["ReceivedDate"] = DBNull.Value;
                dr["Updated"] = false;
                if (rec != null)
                {
                    dr["WhoEdit"] = rec["UserName"];
                    dr["EditUID"] = UserUID;
                }
                dbRoutines.InsertRecord(dr, "poItem");
                // Components are found through the old package UID and re-pointed at the new
                // package line nUID.
                if (globals.GetBoolean(dr["IsPackage"].ToString()))
                {
                    pItems = dbRoutines.getDataSet("Select * from poItem where PackDetail = @p1", oldItemUID);
                    foreach (DataRow pItem in pItems.Tables["Table"].Rows)
                    {
                            dbRoutines.CopyRec(dPO, pItem);
                            pItem["UID"] = globals.GetUID("PI");
                            pItem["PackDetail"] = nUID;
                            pItem["POUID"] = result;
                            pItem["DateIn"] = DateTime.Now.Date;
                            pItem["ActualQty"] = 0;
                            pItem["OrderUID"] = "";
                            pItem["OrderNumber"] = 0;
                            pItem["CustEQUID"] = "";
                            pItem["BOQty"] = 0;
                            pItem["JitCount"] = 0;
                            pItem["Canceled"] = false;
                            pItem["ReceivedDate"] = DBNull.Value;
                            pItem["Updated"] = false;
                            if (rec != null)
                            {
                                pItem["WhoEdit"] = rec["UserName"];
                                pItem["EditUID"] = UserUID;
                            }
                            dbRoutines.InsertRecord(pItem, "poItem");
                    }
                }
            }
            if (rec != null)
            {
                dPO["WhoEdit"] = rec["UserName"];
                dPO["EditUID"] = UserUID;
            }
            // The copy starts open and unapproved, without a due date or approver.
            dPO["Closed"] = false;
            dPO["Approved"] = false;
            if (rec != null)
            {
                dPO["TakenBy"] = rec["UserName"];
                dPO["TakenByUID"] = UserUID;
            }
            dPO["ApprovedBy"] = "";
            dPO["ApprovedByUID"] = "";
            dPO["DateIn"] = DateTime.Now.Date;
            dPO["DueDate"] = DBNull.Value;
            dbRoutines.InsertRecord(dPO, "PO");

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Deletes a line after giving its outstanding jit back to the customer rows. The amount
    /// reversed is the smaller of ActualQty and JitCount when something was received, else
    /// JitCount. Actual 3 with Jit 5 gives 3, Actual 7 with Jit 5 gives 5, and Actual 0 gives 5.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void RemovePOItem(string POItemUID)
    {
        DataRow rec;
        DataSet pItems;
        decimal zQty;
        bool ret;
        string spName = "PO.RemovePOItem " + globals.QuotedStr(POItemUID);

        try
        {
            rec = dbRoutines.getDataByUID("POItem", POItemUID);
            if (globals.GetBoolean(rec["IsPackage"].ToString()))
            {
                // Grouped or unbroken packages take their components with them. Components of
                // other packages are detached by clearing packDetail and stay on the PO.
                if (globals.GetBoolean(rec["asGroup"].ToString()) || !globals.GetBoolean(rec["isBreakout"].ToString()))
                {
                    pItems = dbRoutines.getDataSet("Select * from poitem where packdetail = @p1", POItemUID);
                    foreach (DataRow pItem in pItems.Tables["Table"].Rows)
                    {
                        if (globals.GetDecimal(pItem["ACTUALQTY"].ToString()) > 0) 
                        {
                            if (globals.GetDecimal(pItem["ACTUALQTY"].ToString()) > globals.GetDecimal(pItem["JITCOUNT"].ToString()))
                                zQty = globals.GetDecimal(pItem["JITCount"].ToString());
                            else
                                zQty = globals.GetDecimal(pItem["ActualQty"].ToString());
                        }
                        else
                            zQty = globals.GetDecimal(pItem["JITCount"].ToString());
                        // Each component is reversed as on order for its own amount; the result
                        // flag is not checked.
                        ReversePOStatus(globals.GetString(pItem["CUSTEQUID"].ToString()),"", pItem["UID"].ToString(), (int)globals.tPOStatus.tPOOnOrder, pItem["ORDERUID"].ToString(),
                                        globals.GetLongInt(pItem["ORDERNUMBER"].ToString()), zQty, out ret);

                    
                    }
                    dbRoutines.execQuery("delete from poitem where packDetail = @p1", POItemUID);
                    
                }
                else
                    dbRoutines.execQuery("update POItem set packdetail = '' where packDetail = @p1", POItemUID);
            }
            else
            {
                if (globals.GetDecimal(rec["ACTUALQTY"].ToString()) > 0)
                {
                    if (globals.GetDecimal(rec["ACTUALQTY"].ToString()) > globals.GetDecimal(rec["JITCOUNT"].ToString()))
                        zQty = globals.GetDecimal(rec["JITCount"].ToString());
                    else
                        zQty = globals.GetDecimal(rec["ActualQty"].ToString());
                }
                else
                    zQty = globals.GetDecimal(rec["JITCount"].ToString());
                ReversePOStatus(globals.GetString(rec["CUSTEQUID"].ToString()), "", rec["UID"].ToString(), (int)globals.tPOStatus.tPOOnOrder, rec["ORDERUID"].ToString(),
                                globals.GetLongInt(rec["ORDERNUMBER"].ToString()), zQty, out ret);
                
            }
           
            // The delete fires POItemUpdate for the removed row, which returns its JitCount to its
            // customer row and recalculates the PO.
            dbRoutines.execQuery("delete from poitem where UID = @p1", POItemUID);
           
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds one order element to PO POUID. UID may name a custequip row, an order service or an
    /// order task. Material rows go through AddOrderMatToPO; services and tasks become service
    /// lines.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddItemFromOrder(string UID, string POUID)
    {
        DataRow oRec;
        DataRow cRec = null, sRec, iRec, poRec, pRec;
        bool isCustEQ = false;
        List<object> fields = new List<object>();
        string spName = "PO.AddItemFromOrder " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(POUID);

        try
        {
           
            poRec = dbRoutines.getDataByUID("PO", POUID);
            cRec = dbRoutines.getDataByUID("CustEQuip", UID);
            if (cRec == null)
                cRec = dbRoutines.getDataByUID("OrderServices", UID);
            else
                isCustEQ = true;

            // An OrderTask UID matches neither table, so it reaches the task branch below.
            oRec = cRec == null ? null : dbRoutines.getDataByUID("OrderMat", globals.GetString(cRec["MatUID"].ToString()));
            // A member of a package whose parent is not broken out is replaced by that parent, so
            // the whole package is added.
            if (oRec != null && (globals.GetBoolean(oRec["IsPackage"].ToString()) || globals.GetBoolean(oRec["asGroup"].ToString())))
            {
                pRec = dbRoutines.getDataByUID("OrderMat", oRec["PackDetail"].ToString());
                if (pRec != null)
                {
                    if (!globals.GetBoolean(pRec["isBreakOut"].ToString()))
                        oRec = dbRoutines.getDataByUID("OrderMat", oRec["PackDetail"].ToString());
                }
            }

            if (oRec != null)
            {

                // only add packages once
                if (globals.GetBoolean(oRec["isPackage"].ToString()))
                {
                    // A package already on this PO is recognised by its header line, whose
                    // CUSTEQUID holds the order material UID, and is not added again.
                    fields.Add(POUID);
                    fields.Add(oRec["UID"]);
                    pRec = dbRoutines.getDataRow("Select UID from poItem where POUID = @p1 and custeqUID = @p2", fields);
                    if (pRec != null)
                        return;
                }
                // A custequip row limits the new lines to that row at its own location; a service
                // row adds the whole material.
                if (isCustEQ)
                    AddOrderMatToPO(oRec, cRec, poRec, cRec["LocationUID"].ToString(), false);
                else
                    AddOrderMatToPO(oRec, null, poRec, "", false);
                // Touches lines whose CustEQUID is the material UID, which includes a package
                // header, so POItemUpdate recalculates them.
                dbRoutines.execQuery("update POItem set UID = UID where CustEQUID = @p1", oRec["UID"]);
            }
            else
            {
                // The service branch is reached when no material was found.
                sRec = dbRoutines.getDataByUID("OrderServices", UID);
                if (sRec != null)
                {
                    iRec = dbRoutines.NewRec("POItem", "PI");
                    dbRoutines.CopyRec(poRec, iRec);
                    dbRoutines.CopyRec(sRec, iRec);
                    iRec["POUID"] = poRec["UID"];
                    iRec["ITEMUID"] = sRec["SERVICEUID"];
                    iRec["ITEMNAME"] = sRec["SERVICENAME"];
                    // A service with a subcontractor is described by the subcontractor's name,
                    // otherwise by its description. SUBUID is read from the line after the service
                    // row was copied onto it.
                    if (globals.IsEmpty(iRec["SUBUID"].ToString()))
                        iRec["ITEMDESC"] = sRec["DESCRIPTION"];
                    else
                        iRec["ITEMDESC"] = sRec["SUBNAME"];
                    iRec["ITEMCOST"] = sRec["COST"];
                    iRec["IsService"] = true;
                    dbRoutines.InsertRecord(iRec, "POItem");
                }
                else
                {
                    // A task becomes a service line priced by labor cost, with ScheduledHours as
                    // its quantity.
                    cRec = dbRoutines.getDataByUID("OrderTask", UID);
                    if (cRec != null)
                    {
                        iRec = dbRoutines.NewRec("POItem", "PI");
                        dbRoutines.CopyRec(poRec, iRec);
                        dbRoutines.CopyRec(cRec, iRec);
                        iRec["POUID"] = poRec["UID"];
                        iRec["ITEMUID"] = cRec["SERVICEITEMUID"];
                        iRec["ITEMNAME"] = cRec["SERVICENAME"];
                        iRec["ITEMDESC"] = cRec["PAYWAGE"];
                        iRec["ITEMCOST"] = cRec["LABORCOST"];
                        iRec["Quantity"] = cRec["ScheduledHours"];
                        iRec["IsService"] = true;
                        dbRoutines.InsertRecord(iRec, "POItem");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Writes one BatchPO suggestion for each stock detail at the location whose item exists in
    /// Inventory. Vendor data comes from the preferred vendor item for the location's zone, else
    /// from the inventory item.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void FillBatchPO(string LocationUID)
    {
        DataTable iDetail;
        DataRow iRec, rec, iRec2, iRec3;
        List<object> fields = new List<object>();
        string spName = "PO.FillBatchPO " + globals.QuotedStr(LocationUID);

        try
        {
            iDetail = dbRoutines.getDataTable("Select * from invendetail where locationuid = @p1", LocationUID);
            if (iDetail != null)
            {
                foreach (DataRow dRow in iDetail.Rows)
                {
                    rec = dbRoutines.getDataRow("Select ZoneUID from Location where UID = @p1", dRow["LocationUID"]);
                    iRec2 = null;
                    if (rec != null)
                    {
                        fields.Clear();
                        fields.Add(rec["ZoneUID"]);
                        fields.Add(dRow["ItemUID"]);
                        iRec2 = dbRoutines.getDataRow("Select * from venditem where Zoneuid = @p1 and itemUID = @p2 and Preferred = 'true'", fields);
                    }
                    iRec3 = dbRoutines.getDataByUID("Inventory", dRow["ItemUID"].ToString());
                    if (iRec3 != null)
                    {
                        iRec = dbRoutines.NewRec("BatchPO", "LP");
                        dbRoutines.CopyRec(dRow, iRec);
                        iRec["InvenDetailUID"] = dRow["UID"];
                        if (iRec2 != null)
                        {
                            dbRoutines.CopyRec(iRec2,iRec);
                            iRec["vItemUID"] = iRec2["UID"];
                            iRec["ItemDesc"] = iRec2["Description"];
                        }
                        else
                        {
                            dbRoutines.CopyRec(iRec3, iRec);
                            iRec["POCost"] = iRec3["Cost"];
                            iRec["ItemName"] = iRec3["Name"];
                            iRec["ItemNum"] = iRec3["Number"];
                            iRec["ItemDesc"] = iRec3["Description"];
                            
                        }
                        // OrderQty rises in Reorder steps until Available + OnPO + OrderQty
                        // reaches MinLevel, and stays 0 when ReOrder is not above 0. Reorder 4,
                        // Available 1, OnPO 2 and MinLevel 8 give 4 (7 < 8), then 8.
                        iRec["OrderQty"] = 0;
                        if (globals.GetDecimal(iRec3["ReOrder"].ToString()) > 0)
                        {
                            while (globals.GetDecimal(iRec["OrderQty"].ToString()) + globals.GetDecimal(dRow["Available"].ToString())
                                 + globals.GetDecimal(dRow["OnPO"].ToString())
                                 < globals.GetDecimal(dRow["MinLevel"].ToString()))
                                iRec["OrderQty"] = globals.GetDecimal(iRec["OrderQty"].ToString()) + globals.GetDecimal(iRec3["Reorder"].ToString());
                        }
                        dbRoutines.InsertRecord(iRec, "BatchPO");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Turns open, ungenerated BatchPO rows with a quantity and a vendor at the location into one
    /// PO per vendor. The UIDs of the created POs go into a new table whose name is returned in
    /// tTable, and result is that table's row count. Each BatchPO row is marked generated and tied
    /// to its PO and line.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GenerateBatchPO(string LocationUID, string UserUID, out int result, out string tTable)
    {
        DataTable iDetail;
        DataRow poRec = null, pRec = null, rec = null, defRec, re;
        string vUID;

        result = 0;
        string spName = "PO.GenerateBatchPO " + globals.QuotedStr(LocationUID) + ", " + globals.QuotedStr(UserUID);
        
        DataRow iRec;
        List<object> fields = new List<object>();
        List<string> sSQL = new List<string>();

        
        try
        {
            // tTable is assigned before anything can return, as an out parameter must be. When the
            // query yields null, the name is returned but no table is created.
            tTable = globals.GetUID("##po");
            sSQL.Add("Select a.*, b.UID as iUID, b.ItemUID");
            sSQL.Add("from BatchPO a, invendetail b");
            sSQL.Add("Where a.closed = 'false' and a.generated ='false' and a.orderQty > 0 and coalesce(len(a.VendorUID), 0) > 0 and a.InvendetailUID = b.UID and b.LocationUID = @p1");
            sSQL.Add("Order by VendorUID");
            iDetail = dbRoutines.getDataTable(globals.ListToString(sSQL), LocationUID);
            if (iDetail == null) return;
            defRec = dbRoutines.GetDataRow("Select * from Defaults");
            vUID = "";
            rec = dbRoutines.getDataByUID("Location", LocationUID);
            dbRoutines.ExecQuery("Create table " + tTable + "( UID nvarchar(20))");
            foreach (DataRow dr in iDetail.Rows)
            {
                // Rows are sorted by vendor only, so every PO of this run ships to LocationUID.
                if (dr["VENDORUID"].ToString() != vUID)
                {
                    if (vUID != "")
                    {
                        // The finished PO is inserted after its lines, and its UID is recorded in
                        // the result table.
                        dbRoutines.InsertRecord(poRec, "PO");
                        dbRoutines.execQuery("Insert into " + tTable + "  select @p1", poRec["UID"]);
                    }
                    vUID = globals.GetString(dr["VENDORUID"].ToString());
                    pRec = dbRoutines.getDataByUID("Vendor", vUID);
                    poRec = dbRoutines.NewRec("PO", "PO");
                    dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, vUID, poRec["UID"].ToString());
                    result = result + 1;
                    poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                    poRec["QBExport"] = defRec["dExportPO"];
                    poRec["LocationUID"] = LocationUID;
                    poRec["VENDORUID"] = vUID;
                    poRec["TAKENBYUID"] = UserUID;
                    poRec["REQUESTEDBYUID"] = UserUID;
                    poRec["DeliveryUID"] = defRec["DeliveryUID"];
                    poRec["Delivery"] = defRec["Delivery"];
                    if (rec != null && (globals.GetString(rec["CONTACT"].ToString()) != "" ||
                                    globals.GetString(rec["ADDRESS1"].ToString()) != "" ||
                                    globals.GetString(rec["ADDRESS2"].ToString()) != "" ||
                                    globals.GetString(rec["CITY"].ToString()) != "" ||
                                    globals.GetString(rec["ST"].ToString()) != "" ||
                                    globals.GetString(rec["ZIP"].ToString()) != ""))
                    {
                        poRec["SHIPNAME"] = globals.GetString(rec["NAME"].ToString());
                        poRec["SHIPContact"] = globals.GetString(rec["Contact"].ToString());
                        poRec["SHIPADDRESS1"] = globals.GetString(rec["ADDRESS1"].ToString());
                        poRec["SHIPADDRESS2"] = globals.GetString(rec["ADDRESS2"].ToString());
                        poRec["SHIPCITY"] = globals.GetString(rec["CITY"].ToString());
                        poRec["SHIPST"] = globals.GetString(rec["ST"].ToString());
                        poRec["SHIPZIP"] = globals.GetString(rec["ZIP"].ToString());
                        poRec["SHIPEMAIL"] = globals.GetString(rec["Email"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(rec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(rec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(rec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(rec["fFax"].ToString());
                        poRec["SHIPCELL"] = globals.GetString(rec["Cell"].ToString());
                        poRec["FSHIPCELL"] = globals.GetString(rec["fCell"].ToString());
                        poRec["SHIPCountry"] = globals.GetString(rec["Country"].ToString());
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["ZoneUID"] = rec["ZoneUID"].ToString();
                        poRec["Zone"] = rec["Zone"].ToString();

                    }
                    else
                    {
                        if (globals.IsEmpty(globals.GetString(defRec["ShipAddressBlock"].ToString())))
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["COMPANY"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["ZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["Email"].ToString());
                        }
                        else
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["SHIPNAME"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["SHIPADDR1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["SHIPADDR2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["SHIPCITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["SHIPST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["SHIPZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["ShipEmail"].ToString());
                        }
                        poRec["CUSTOMERSHIPPING"] = false;

                        poRec["SHIPCONTACT"] = globals.GetString(defRec["SHIPCONT"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(defRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(defRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(defRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(defRec["fFax"].ToString());
                        poRec["SHIPCELL"] = "";
                        poRec["FSHIPCELL"] = "";
                        poRec["ZoneUID"] = globals.GetString(pRec["ZoneUID"].ToString());
                    }
                    poRec["VNAME"] = globals.GetString(pRec["NAME"].ToString());
                    poRec["VACCOUNTNUM"] = globals.GetString(pRec["ACCOUNTNUM"].ToString()); 
                    poRec["DateIn"] = DateTime.Now.Date;
                    if (pRec != null && !globals.IsEmpty(pRec["POEmail"].ToString()))
                        poRec["ShipEmail"] = pRec["POEmail"];
                }
                // Line fields come from the BatchPO row and then the PO. ItemCost is the BatchPO's
                // POCost, and the quantity is its OrderQty.
                iRec = dbRoutines.NewRec("POItem", "PI");
                iRec["POUID"] = globals.GetString(poRec["UID"].ToString());
                dbRoutines.CopyRec(dr, iRec);
                dbRoutines.CopyRec(poRec, iRec);
                iRec["ItemCost"] = dr["POCost"];
                iRec["ORDERUID"] = "";
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["LOCATIONUID"] = LocationUID;
                iRec["QUANTITY"] = globals.GetDecimal(dr["OrderQty"].ToString());
                iRec["JITCOUNT"] = 0;
                iRec["ORDERNUMBER"] = 0;
                iRec["CUSTUID"] = "";
                iRec["CUSTNAME"] = "";
                iRec["ACTUALQTY"] = 0;
                iRec["CostAsPackage"] = false;
                iRec["ShipMethodUID"] = getShipping(iRec["VendorUID"].ToString());
                dbRoutines.InsertRecord(iRec, "POItem");
                AddPOTrans(iRec, globals.GetDecimal(iRec["Quantity"].ToString()), globals.tInvAction.iPOOrder, "", "");
                // The BatchPO row records its PO, line and number, so a later run skips it as
                // generated.
                dr["Generated"] = true;
                dr["GeneratedDate"] = DateTime.Now;
                dr["POUID"] = poRec["UID"];
                dr["POItemUID"] = iRec["UID"];
                dr["PONumber"] = poRec["PONumber"];
                dbRoutines.UpdateTable(dr, "BatchPO", "generated;generateddate;pouid;poitemuid;poNumber");
            }
            if (poRec != null)
            {
                dbRoutines.InsertRecord(poRec, "PO");
                dbRoutines.execQuery("Insert into " + tTable + "  select @p1", poRec["UID"]); 
            }
            // result is replaced by the row count of the UID table, which equals the number of POs
            // inserted.
            re = dbRoutines.GetDataRow("Select count(*) as result from " + tTable);
            if (re != null)
                result = globals.GetInt(re["result"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Same as GenerateBatchPO, but only for BatchPO rows whose UID appears in table iTable.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GenerateFilteredBatchPO(string LocationUID, string iTable, string UserUID, out int result, out string tTable)
    {
        DataTable iDetail;
        DataRow poRec = null, pRec = null, rec = null, defRec, re;
        string vUID;

        DataRow iRec;
        result = 0;
        string spName = "PO.GenerateFilteredBatchPO " + globals.QuotedStr(LocationUID) + ", " + globals.QuotedStr(iTable) + ", " + globals.QuotedStr(UserUID);

        List<object> fields = new List<object>();
        List<string> sSQL = new List<string>();
        
        try
        {
            tTable = globals.GetUID("##po");
            sSQL.Add("Select a.*, b.ItemUID");
            // iTable is bracket-quoted by QuoteTableName before it is placed in the query text.
            sSQL.Add("from BatchPO a, invendetail b," + QuoteTableName(iTable) + " c");
            sSQL.Add("Where a.closed = 'false' and a.generated ='false' and a.orderQty > 0 and coalesce(len(a.VendorUID), 0) > 0 and a.InvendetailUID = b.UID and b.LocationUID = @p1");
            sSQL.Add("and a.UID = c.UID");
            sSQL.Add("Order by VendorUID");
            iDetail = dbRoutines.getDataTable(globals.ListToString(sSQL), LocationUID);
            if (iDetail == null) return;
            defRec = dbRoutines.GetDataRow("Select * from Defaults");
            vUID = "";
            rec = dbRoutines.getDataByUID("Location", LocationUID);
            dbRoutines.ExecQuery("Create table " + tTable + "( UID nvarchar(20))");
            foreach (DataRow dr in iDetail.Rows)
            {
                if (dr["VENDORUID"].ToString() != vUID)
                {
                    if (vUID != "")
                    {
                        dbRoutines.InsertRecord(poRec, "PO");
                        dbRoutines.execQuery("Insert into " + tTable + "  select @p1", poRec["UID"]);
                    }
                    vUID = globals.GetString(dr["VENDORUID"].ToString());
                    pRec = dbRoutines.getDataByUID("Vendor", vUID);
                    poRec = dbRoutines.NewRec("PO", "PO");
                    dbglobals.CopyCustoms(globals.tSubModule.tsVendors, globals.tSubModule.tsPurchaseOrders, vUID, poRec["UID"].ToString());
                    result = result + 1;
                    poRec["PONUMBER"] = nextNum.getNextNum((int)globals.tSubModule.tsPurchaseOrders);
                    poRec["QBExport"] = defRec["dExportPO"];
                    poRec["LocationUID"] = LocationUID;
                    poRec["VENDORUID"] = vUID;
                    poRec["TAKENBYUID"] = UserUID;
                    poRec["REQUESTEDBYUID"] = UserUID;
                    poRec["DeliveryUID"] = defRec["DeliveryUID"];
                    poRec["Delivery"] = defRec["Delivery"];
                    if (rec != null && (globals.GetString(rec["CONTACT"].ToString()) != "" ||
                                    globals.GetString(rec["ADDRESS1"].ToString()) != "" ||
                                    globals.GetString(rec["ADDRESS2"].ToString()) != "" ||
                                    globals.GetString(rec["CITY"].ToString()) != "" ||
                                    globals.GetString(rec["ST"].ToString()) != "" ||
                                    globals.GetString(rec["ZIP"].ToString()) != ""))
                    {
                        poRec["SHIPNAME"] = globals.GetString(rec["NAME"].ToString());
                        poRec["SHIPContact"] = globals.GetString(rec["Contact"].ToString());
                        poRec["SHIPADDRESS1"] = globals.GetString(rec["ADDRESS1"].ToString());
                        poRec["SHIPADDRESS2"] = globals.GetString(rec["ADDRESS2"].ToString());
                        poRec["SHIPCITY"] = globals.GetString(rec["CITY"].ToString());
                        poRec["SHIPST"] = globals.GetString(rec["ST"].ToString());
                        poRec["SHIPZIP"] = globals.GetString(rec["ZIP"].ToString());
                        poRec["SHIPEMAIL"] = globals.GetString(rec["Email"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(rec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(rec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(rec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(rec["fFax"].ToString());
                        poRec["SHIPCELL"] = globals.GetString(rec["Cell"].ToString());
                        poRec["FSHIPCELL"] = globals.GetString(rec["fCell"].ToString());
                        poRec["SHIPCountry"] = globals.GetString(rec["Country"].ToString());
                        poRec["CUSTOMERSHIPPING"] = false;
                        poRec["ZoneUID"] = rec["ZoneUID"].ToString();
                        poRec["Zone"] = rec["Zone"].ToString();

                    }
                    else
                    {
                        if (globals.IsEmpty(globals.GetString(defRec["ShipAddressBlock"].ToString())))
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["COMPANY"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["ADDRESS1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["ADDRESS2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["CITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["ST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["ZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["Email"].ToString());
                        }
                        else
                        {
                            poRec["SHIPNAME"] = globals.GetString(defRec["SHIPNAME"].ToString());
                            poRec["SHIPADDRESS1"] = globals.GetString(defRec["SHIPADDR1"].ToString());
                            poRec["SHIPADDRESS2"] = globals.GetString(defRec["SHIPADDR2"].ToString());
                            poRec["SHIPCITY"] = globals.GetString(defRec["SHIPCITY"].ToString());
                            poRec["SHIPST"] = globals.GetString(defRec["SHIPST"].ToString());
                            poRec["SHIPZIP"] = globals.GetString(defRec["SHIPZIP"].ToString());
                            poRec["SHIPEMAIL"] = globals.GetString(defRec["ShipEmail"].ToString());
                        }
                        poRec["CUSTOMERSHIPPING"] = false;

                        poRec["SHIPCONTACT"] = globals.GetString(defRec["SHIPCONT"].ToString());
                        poRec["SHIPPHONE"] = globals.GetString(defRec["phone"].ToString());
                        poRec["fShipPhone"] = globals.GetString(defRec["fphone"].ToString());
                        poRec["SHIPFAX"] = globals.GetString(defRec["Fax"].ToString());
                        poRec["FSHIPFAX"] = globals.GetString(defRec["fFax"].ToString());
                        poRec["SHIPCELL"] = "";
                        poRec["FSHIPCELL"] = "";
                        poRec["ZoneUID"] = globals.GetString(pRec["ZoneUID"].ToString());
                    }
                    poRec["VNAME"] = globals.GetString(pRec["NAME"].ToString());
                    poRec["VACCOUNTNUM"] = globals.GetString(pRec["ACCOUNTNUM"].ToString()); 
                    poRec["DateIn"] = DateTime.Now.Date;
                    if (pRec != null && !globals.IsEmpty(pRec["POEmail"].ToString()))
                        poRec["ShipEmail"] = pRec["POEmail"];
                }
                iRec = dbRoutines.NewRec("POItem", "PI");

                iRec["POUID"] = globals.GetString(poRec["UID"].ToString());
                dbRoutines.CopyRec(dr, iRec);
                dbRoutines.CopyRec(poRec, iRec);
                iRec["ItemCost"] = dr["POCost"];
                iRec["ORDERUID"] = "";
                iRec["DateIn"] = DateTime.Now.Date;
                iRec["LOCATIONUID"] = LocationUID;
                iRec["QUANTITY"] = globals.GetDecimal(dr["OrderQty"].ToString());
                iRec["JITCOUNT"] = 0;
                iRec["ORDERNUMBER"] = 0;
                iRec["CUSTUID"] = "";
                iRec["CUSTNAME"] = "";
                iRec["ACTUALQTY"] = 0;
                iRec["CostAsPackage"] = false;
                iRec["ShipMethodUID"] = getShipping(iRec["VendorUID"].ToString());
                dbRoutines.InsertRecord(iRec, "POItem");
                AddPOTrans(iRec, globals.GetDecimal(iRec["Quantity"].ToString()), globals.tInvAction.iPOOrder, "", "");
                dr["Generated"] = true;
                dr["GeneratedDate"] = DateTime.Now;
                dr["POUID"] = poRec["UID"];
                dr["POItemUID"] = iRec["UID"];
                dr["PONumber"] = poRec["PONumber"];
                dbRoutines.UpdateTable(dr, "BatchPO", "generated;generateddate;pouid;poitemuid;poNumber");
            }
            if (poRec != null)
            {
                dbRoutines.InsertRecord(poRec, "PO");
                dbRoutines.execQuery("Insert into " + tTable + "  select @p1", poRec["UID"]); 
            }
            re = dbRoutines.GetDataRow("Select count(*) as result from " + tTable);
            if (re != null)
                result = globals.GetInt(re["result"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }

    }


    /// <summary>
    /// Carries a cost change on a received line (old cost oCost) into stock and customer rows, and
    /// queues an adjustment for exported links. It does nothing until some quantity has been linked
    /// as added to inventory.
    /// </summary>
    private static void addQBAdjust(DataRow dPOItem, decimal oCost)
    {
        DataRow qbAdj = null , hRec = null, gRec = null, mRec = null, eRec = null, cRec = null;
        DataTable pLinks = null;
        DataTable buckets = null;
        DataRow zrec = null;
        decimal cQty = 0, available = 0, onCustomer = 0;
        decimal qty, roundage, iRetail = 0;
        string newDetail = "", iCondition="", iStatus="";
        List<object> fields = new List<object>();

        string spName = "PO.AddQBAdjust " + globals.QuotedStr(dPOItem["UID"].ToString()) + ", " + oCost.ToString();
        
        try
        {
            // The new cost is read from the line as it now stands.
            decimal itemCost = globals.GetDecimal(dPOItem["ItemCost"].ToString());

            zrec = dbRoutines.getDataRow("Select zoneuid from po where uid = @p1", dPOItem["POUID"]);
            // A missing or zero sum of inventory links means nothing has been received yet, so
            // there is nothing to adjust.
            eRec = dbRoutines.getDataRow("Select sum(Qty) as qty from polink where poitemuid = @p1 and destType = 'added to inventory'", dPOItem["UID"]);
            if (eRec == null) return; // something is wrong we cannot do nothing...
            if (globals.GetDecimal(eRec["qty"].ToString()) == 0) return;  // No done yet ...
            eRec = dbRoutines.getDataRow("select retail1, serialized from inventory a, poitem b where a.uid = b.itemuid and b.uid = @p1", dPOItem["UID"]);
            if (eRec == null) return;  // Some fault with Inventory ...
            
            // Each link into inventory is adjusted separately. For a non-serialized item, what its
            // detail still holds is compared with the linked quantity.
            pLinks = dbRoutines.getDataTable("select * from polink where poitemuid = @p1 and destType = 'added to inventory'", dPOItem["UID"]);
            if (pLinks != null)
            {
                foreach (DataRow pLink in pLinks.Rows)
                {
                    // For serialized items, the detail and its customer rows simply take the new
                    // cost.
                    if (globals.GetBoolean(eRec["Serialized"].ToString()))
                    {
                        // Serial Numbered Items change the cost get made to the detail and the custequip
                        fields.Clear();
                        fields.Add(pLink["DestUID"]);
                        fields.Add(itemCost);
                        dbRoutines.execQuery("Update matdetail set itemCost = @p2 where uid = @p1", fields);
                        dbRoutines.execQuery("Update custequip set itemCost = @p2 where matDetailUID = @p1", fields);
                    }     
                    else
                    {
                        available = 0;
                        onCustomer = 0;
                        cQty = 0;
                        // available is what the detail still holds, onCustomer is the quantity
                        // placed on customer rows from it, and cQty is the linked quantity.
                        hRec = dbRoutines.getDataRow("Select Available as Available from matdetail where uid = @p1", pLink["DestUID"]);
                        gRec = dbRoutines.getDataRow("Select sum(Quantity) as used from custequip where  matDetailuid = @p1", pLink["DestUID"]);
                        if (hRec != null) available = globals.GetDecimal(hRec["available"].ToString());
                        if (gRec != null) onCustomer = globals.GetDecimal(gRec["Used"].ToString());
                        cQty = globals.GetDecimal(pLink["Qty"].ToString());
                        
                        // Now determine what parts of the link item have been sold ...

                        if (available + onCustomer == cQty)
                        {
                            // All linked units are still in this detail or on its customers, so
                            // both take the new cost in place.
                            fields.Clear();
                            fields.Add(pLink["DestUID"]);
                            fields.Add(itemCost);
                            dbRoutines.execQuery("Update matdetail set itemCost = @p2 where uid = @p1", fields);
                            dbRoutines.execQuery("Update custequip set itemCost = @p2 where matDetailUID = @p1", fields);
                        }
                        else if (available > cQty)
                        {
                            // More is available than the link brought in, so the detail also holds
                            // units from other receipts. The linked units move to a new detail at
                            // the new cost, and the old detail's Available drops by the link
                            // quantity.
                            mRec = dbRoutines.getDataByUID("MatDetail", pLink["DestUID"].ToString()); // Check for transfered item

                            if (mRec != null)
                            {
                                iRetail = globals.GetDecimal(mRec["ItemRetail"]);
                                iCondition = mRec["InvConditionUID"].ToString();
                                iStatus = mRec["invStatusUID"].ToString();
                            }
                            else
                            {
                                mRec = dbRoutines.getDataByUID("inventory", dPOItem["ItemUID"].ToString());
                                if (mRec == null) return; // Error on indexing items ...
                                iRetail = globals.GetDecimal(mRec["Retail1"]);
                                iCondition = mRec["InvConditionUID"].ToString();
                                iStatus = mRec["invStatusUID"].ToString();
                            }
                            // The new detail keeps the retail, condition and status of the old
                            // detail, or of the inventory item when the old detail is gone.
                            newDetail = CreateDetailFromItem(dPOItem, iRetail, pLink["SerialNumber"].ToString(), iCondition, iStatus, globals.GetDecimal(pLink["qty"].ToString()), zrec["ZoneUID"].ToString());

                            // For the non-jit items remove a quantity from the detail representing the cost offset, avaiable contains that much more of the higher priced items ...

                            fields.Clear();
                            fields.Add(newDetail);
                            fields.Add(DateTime.Now);
                            fields.Add("Cost Update");
                            fields.Add(dPOItem["WhoEdit"]);
                            fields.Add(pLink["UID"].ToString());
                            
                            // make adjustments to items linked to the individual po link record also move them to a new detail

                            dbRoutines.execQuery("update poLink set destUID = @p1, editDateTime = @p2, editModule = @p3, whoEdit = @p4, editCount = editCount + 1 where uid = @p5", fields);
                            dbRoutines.execQuery("update matDetail set available = available - " + cQty.ToString() + " where uid = @p1", pLink["DestUID"]);

                        }
                        else if (onCustomer <= cQty)
                        {
                            // Customers hold at most the linked quantity, so the detail and its
                            // customer rows take the new cost in place.
                            fields.Clear();
                            fields.Add(pLink["DestUID"]);
                            fields.Add(itemCost);
                            dbRoutines.execQuery("Update matdetail set itemCost = @p2 where uid = @p1", fields);
                            dbRoutines.execQuery("Update custequip set itemCost = @p2 where matDetailUID = @p1", fields);
                        }
                        else
                        {
                            // first change this link status to indicate an adjustment ...
                            mRec = dbRoutines.getDataByUID("MatDetail", pLink["DestUID"].ToString()); // Check for transfered item
                            // Otherwise a new detail is made for the link, and the linked quantity
                            // is moved off the customer rows that took it, newest first.
                            if (mRec != null)
                            {
                                iRetail = globals.GetDecimal(mRec["ItemRetail"]);
                                iCondition = mRec["InvConditionUID"].ToString();
                                iStatus = mRec["invStatusUID"].ToString();
                            }
                            else
                            {
                                mRec = dbRoutines.getDataByUID("inventory", dPOItem["ItemUID"].ToString());
                                if (mRec == null) return; // Error on indexing items ...
                                iRetail = globals.GetDecimal(mRec["Retail1"]);
                                iCondition = mRec["InvConditionUID"].ToString();
                                iStatus = mRec["invStatusUID"].ToString();
                            }
                            newDetail = CreateDetailFromItem(dPOItem, iRetail, pLink["SerialNumber"].ToString(), iCondition, iStatus, globals.GetDecimal(pLink["qty"].ToString()), zrec["ZoneUID"].ToString());

                            fields.Clear();
                            fields.Add(newDetail);
                            fields.Add(DateTime.Now);
                            fields.Add("Cost Update");
                            fields.Add(dPOItem["WhoEdit"]);
                            fields.Add(pLink["UID"].ToString());
                            dbRoutines.execQuery("update poLink set destUID = @p1, editDateTime = @p2, editModule = @p3, whoEdit = @p4, editCount = editCount + 1 where uid = @p5", fields);
                            
                            // Now make all of the appropiate order links reflect the price adjustment

                            fields.Clear();
                            fields.Add(pLink["DestUID"]);
                            fields.Add((int)globals.tMatLinkStatus.tMatInStock);
                            fields.Add((int)globals.tMatLinkStatus.tMatSetup);
                            fields.Add((int)globals.tMatLinkStatus.tMatOnOrderToCust);
                            fields.Add((int)globals.tMatLinkStatus.tMatOnStockToCust);
                            // Customer rows on the old detail in the four listed link states,
                            // ordered newest recUID first.
                            buckets = dbRoutines.getDataTable("Select * from custequip where matdetailuid = @p1 and (linkStatusCode = @p2 or linkstatuscode = @p3 or LinkStatusCode = @p4 or linkstatuscode = @p5) order by recUID desc", fields);
                            
                            if (buckets != null)
                            {
                                foreach (DataRow rec in buckets.Rows)
                                {
                                    if (cQty > 0)
                                    {

                                        // Each row moves its quantity apart from jit. With cQty 5,
                                        // a row of 3 moves whole and leaves 2; a next row of 4 is
                                        // split into a new row of 2 on the new detail, while the
                                        // old row drops to 2.
                                        qty = globals.GetDecimal(rec["quantity"].ToString()) - globals.GetDecimal(rec["JitCount"].ToString());
                                        if (cQty >= qty)
                                        {
                                            // use the whole item

                                            fields.Clear();
                                            fields.Add(newDetail);
                                            fields.Add(rec["UID"]);
                                            fields.Add(dPOItem["ItemCost"].ToString());
                                            dbRoutines.execQuery("update custequip set matdetailuid = @p1, itemCost = @p3 where uid = @p2", fields);
                                            cQty = cQty - qty;
                                            if (globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatOnOrderToCust ||
                                                globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatInStock)
                                            {
                                                dbRoutines.execQuery("update matdetail set available = available - " + qty.ToString() + " where UID = @p1", rec["MatDetailUID"]);
                                            }

                                        }
                                        else
                                      
                                        {
                                            // The split copy takes the remaining cQty and the new
                                            // cost, and the source row keeps the rest.
                                            cRec = dbRoutines.NewRec("CustEQuip", "CE");
                                            dbRoutines.CopyRec(rec, cRec);
                                            cRec["MatDetailUID"] = newDetail;
                                            cRec["Quantity"] = cQty;
                                            cRec["ItemCost"] = dPOItem["ItemCost"];
                                            dbRoutines.InsertRecord(cRec, "CustEquip");

                                            dbRoutines.execQuery("update custequip set quantity = quantity - " + cQty.ToString() + " where uid = @p1", rec["UID"]);
                                            // After a split, rows in stock or going to the
                                            // customer lower the old detail's Available, while a
                                            // setup row lowers the new detail's.
                                            if (globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatOnOrderToCust ||
                                                globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatInStock || globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatOnStockToCust )
                                            {
                                                fields.Clear();
                                                fields.Add(rec["MatDetailUID"]);
                                                fields.Add(cQty);
                                                dbRoutines.execQuery("update matdetail set available = available - " + cQty.ToString() + " where UID = @p1", rec["MatDetailUID"]);
                                            }
                                            else if(globals.GetInt(rec["LinkStatusCode"].ToString()) == (int)globals.tMatLinkStatus.tMatSetup)
                                            {
                                                fields.Clear();
                                                fields.Add(newDetail);
                                                fields.Add(cQty);
                                                dbRoutines.execQuery("update matdetail set available = available - " + cQty.ToString() + "  where UID = @p1", newDetail);
                                            }

                                            cQty = 0;
                                        }

                                        // The no-op update on the row's order material fires any
                                        // UPDATE trigger on ordermat.
                                        dbRoutines.execQuery("update ordermat set uid = uid where uid = @p1", rec["MatUID"]);

                                       if (cQty == 0)
                                            break;

                                    }
                                }
                            }
                        }
                    }
                    // Now Finally we need to manufacture the QB transaction

                    if (!globals.IsEmpty(pLink["POID"].ToString()) || !globals.IsEmpty(pLink["BillID"].ToString()))
                    {
                        // Only links already exported (POID or BillID set) get an adjustment of
                        // itemCost − oCost per unit: TransType 2 when the cost fell, else 1. New
                        // 12 against old 10 gives type 1 and 2.00; new 8 gives type 2 and 2.00.
                        // TransQty is the link quantity.
                        qbAdj = dbRoutines.NewRec("qbAdjusts", "QA");
                        qbAdj["MasterUID"] = pLink["UID"];
                        qbAdj["DateAdded"] = DateTime.Now;
                        qbAdj["sNote"] = "Cost adjustment";
                        qbAdj["TransQty"] = pLink["Qty"];
                        roundage = itemCost - oCost;
                        if (roundage < 0)
                        {
                            qbAdj["TransType"] = 2;
                            qbAdj["TransCost"] = roundage * -1;
                        }
                        else
                        {
                            qbAdj["TransType"] = 1;
                            qbAdj["TransCost"] = roundage;
                        }
                        dbRoutines.InsertRecord(qbAdj, "QBAdjusts");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Undoes the receipt of a line. For each inventory link, the units are taken back out of stock
    /// and customer rows return to on order or jit. Transactions are logged, a credit is queued if
    /// the link was billed, and the link is deleted. The line is then reset to unreceived.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReverseReceive(string poItemUID)
    {
        DataRow dPoItem = null, iRec, mRec, qbAdj, nRec, splitRec;
        DataTable pLinks, custEQS;
        globals.tMatLinkStatus mStatus;
        decimal zQty = 0;
        List<object> fields = new List<object>();
        string spName = "PO.ReverseRecieve " + globals.QuotedStr(poItemUID);

        try
        {
            // Links are only walked for a line that has received something.
            dPoItem = dbRoutines.getDataByUID("poItem", poItemUID);
            if (dPoItem != null && globals.GetDecimal(dPoItem["ActualQty"].ToString()) > 0)
            {

                    pLinks = dbRoutines.getDataTable("Select * from polink where poitemuid = @p1 and destType = 'added to inventory'", poItemUID);
                    if (pLinks != null)
                    {
                        foreach (DataRow dLink in pLinks.Rows)
                        {
                            // The item's Serialized flag picks between resetting every customer
                            // row and walking quantities.
                            iRec = dbRoutines.getDataRow("Select NonInventory, Serialized from inventory where uid = @p1", dPoItem["ItemUID"]);
                            if (iRec != null)
                            {
                                fields.Clear();
                                fields.Add(dLink["DestUID"]);
                                fields.Add((int)globals.tMatLinkStatus.tMatInStock);
                                fields.Add((int)globals.tMatLinkStatus.tMatSetup);
                                fields.Add((int)globals.tMatLinkStatus.tMatOnOrderToCust);
                                fields.Add((int)globals.tMatLinkStatus.tMatOnStockToCust);
                                // Customer rows on the link's detail in the four listed states,
                                // newest first, are the candidates for taking units back.
                                custEQS = dbRoutines.getDataTable("Select * from custequip where matdetailuid = @p1 and (linkStatusCode = @p2 or linkstatuscode = @p3 or LinkStatusCode = @p4 or linkstatuscode = @p5) order by recUID desc", fields);
                                if (globals.GetBoolean(iRec["Serialized"].ToString()))
                                {
                                    if (custEQS != null)
                                    {
                                        foreach (DataRow cRec2 in custEQS.Rows)
                                        {
                                            // For serialized items, the line's own customer row
                                            // goes back on order for its full quantity, and any
                                            // other row goes back to jit.
                                            if (cRec2["UID"].Equals(dPoItem["CustEQUID"]))
                                            {
                                                cRec2["POCount"] = cRec2["Quantity"];
                                                cRec2["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                                                cRec2["JitCount"] = 0;
                                            }
                                            else
                                            {
                                                cRec2["POCount"] = 0;
                                                cRec2["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                                                cRec2["JitCount"] = cRec2["Quantity"];
                                            }
                                            // Each reset customer row gets a CustEQTrans record
                                            // with the link quantity and the reversal action.
                                            nRec = dbRoutines.NewRec("CustEQTrans", "IT");
                                            nRec["TRANSDATE"] = DateTime.Now;
                                            nRec["EDITCOUNT"] = 0;
                                            dbRoutines.CopyRec(cRec2, nRec);
                                            nRec["CustEQUID"] = globals.GetString(cRec2["UID"].ToString());
                                            nRec["TransString"] = "Received Item Reversal";
                                            nRec["TransProc"] = "Reverse PO Receive";
                                            nRec["TransQty"] = globals.GetDecimal(dLink["Qty"].ToString());
                                            nRec["TransType"] = (int)globals.tInvAction.iReversePOReceive;
                                            nRec["TransString"] = globals.TransTypeToStr((int)globals.tInvAction.iReversePOReceive);
                                            nRec["TransStatus"] = cRec2["LinkStatus"].ToString();
                                            dbRoutines.InsertRecord(nRec, "CustEQTrans");
                                            dbRoutines.UpdateTable(cRec2, "CustEquip", "LinkStatusCode;jitcount;poCount");
                                        }
                                    }
                                    // The serialized detail is deleted after its customer rows are
                                    // reset.
                                    dbRoutines.execQuery("delete from matdetail where uid = @p1", dLink["DestUID"]);
                                    AddPOTrans(dPoItem, globals.GetDecimal(dLink["Qty"].ToString()), globals.tInvAction.iReversePOReceive, dLink["DestUID"].ToString(), dLink["SerialNumber"].ToString());

                                }
                                else
                                {

                                    mRec = dbRoutines.getDataByUID("matDetail", dLink["DestUID"].ToString());
                                    if (mRec != null)
                                    {
                                        // When enough units are left in the detail, Available
                                        // drops by the link quantity and customers are not
                                        // touched.
                                        if (globals.GetDecimal(mRec["Available"].ToString()) >= globals.GetDecimal(dLink["Qty"].ToString()))
                                        {
                                            mRec["Available"] = (globals.GetDecimal(mRec["Available"].ToString()) - globals.GetDecimal(dLink["Qty"].ToString()));
                                            dbRoutines.UpdateTable(mRec, "matDetail", "Available");
                                            AddPOTrans(dPoItem, globals.GetDecimal(dLink["Qty"].ToString()), globals.tInvAction.iReversePOReceive, dLink["DestUID"].ToString(), dLink["SerialNumber"].ToString());
                                        }
                                        else
                                        {
                                            // Otherwise zQty walks the customer rows newest first.
                                            // Rows fully covered are reset completely, and the
                                            // first row not fully covered is set to, or split off
                                            // at, the remaining amount. With link 5, a row of 3 is
                                            // reset whole (zQty 2), then a row of 4 is split into
                                            // 2 back on jit and 2 kept.
                                            zQty = globals.GetDecimal(dLink["Qty"].ToString());
                                            if (custEQS != null)
                                            {
                                                foreach (DataRow cRec in custEQS.Rows)
                                                {
                                                    // The status is read before the row is reset, so the
                                                    // Available adjustments below follow the row's
                                                    // former state.
                                                    mStatus = globals.GetLinkStatus(cRec);
                                                    if (zQty >= globals.GetDecimal(cRec["Quantity"].ToString()))
                                                    {
                                                        if (cRec["UID"].Equals(dPoItem["CustEQUID"]))
                                                        {
                                                            cRec["POCount"] = cRec["Quantity"];
                                                            cRec["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                                                            cRec["JitCount"] = 0;
                                                        }
                                                        else
                                                        {
                                                            cRec["POCount"] = 0;
                                                            cRec["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                                                            cRec["JitCount"] = cRec["Quantity"];
                                                        }
                                                        nRec = dbRoutines.NewRec("CustEQTrans", "IT");
                                                        nRec["TRANSDATE"] = DateTime.Now;
                                                        nRec["EDITCOUNT"] = 0;
                                                        dbRoutines.CopyRec(cRec, nRec);
                                                        nRec["CustEQUID"] = globals.GetString(cRec["UID"].ToString());
                                                        nRec["TransString"] = "Received Item Reversal";
                                                        nRec["TransProc"] = "Reverse PO Receive";
                                                        nRec["TransQty"] = globals.GetDecimal(cRec["Quantity"].ToString());
                                                        nRec["TransType"] = (int)globals.tInvAction.iReversePOReceive;
                                                        nRec["TransString"] = globals.TransTypeToStr((int)globals.tInvAction.iReversePOReceive);
                                                        nRec["TransStatus"] = cRec["LinkStatus"];
                                                        dbRoutines.InsertRecord(nRec, "CustEQTrans");
                                                        dbRoutines.UpdateTable(cRec, "CustEquip", "LinkStatusCode;jitCount;pocount");
                                                        // Rows whose former status is not tMatInvoiced also
                                                        // lower the detail's Available by their quantity.
                                                        if (mStatus != globals.tMatLinkStatus.tMatInvoiced)
                                                        {
                                                            fields.Clear();
                                                            fields.Add(dLink["DestUID"]);
                                                            fields.Add(cRec["Quantity"]);
                                                            dbRoutines.execQuery("update matdetail set available = available - " + cRec["Quantity"].ToString() + "  where UID = @p1", dLink["DestUID"]);
                                                        }
                                                        zQty = zQty - globals.GetDecimal(cRec["Quantity"].ToString());
                                                    }
                                                    else
                                                    {
                                                        // The line's own customer row keeps its quantity and
                                                        // goes back on order for the remaining amount; any
                                                        // other row is split.
                                                        if (cRec["UID"].Equals(dPoItem["CustEQUID"]))
                                                        {
                                                            cRec["POCount"] = zQty;
                                                            cRec["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnOrder;
                                                            cRec["JitCount"] = 0;
                                                            dbRoutines.UpdateTable(cRec, "CustEquip", "LinkStatusCode;jitCount;poCount");
                                                        }
                                                        else
                                                        {
                                                            splitRec = dbRoutines.NewRec("CustEQuip", "CE");
                                                            dbRoutines.CopyRec(cRec, splitRec);
                                                            splitRec["Quantity"] = zQty;
                                                            splitRec["JitCount"] = zQty;
                                                            splitRec["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                                                            dbRoutines.InsertRecord(splitRec, "CustEquip");
                                                            fields.Clear();
                                                            fields.Add(zQty);
                                                            fields.Add(cRec["UID"]);
                                                            dbRoutines.execQuery("update custequip set quantity = quantity - " + zQty.ToString() + " where uid = @p1", cRec["UID"]);
                                                        }
                                                        // Delivered, on-hold and sold rows lower Available
                                                        // on the detail they reference by the split amount.
                                                        switch (mStatus)
                                                        {
                                                            case globals.tMatLinkStatus.tMatDelivered:
                                                            case globals.tMatLinkStatus.tMatOnHold:
                                                            case globals.tMatLinkStatus.tMatSold:
                                                                fields.Clear();
                                                                fields.Add(cRec["MatDetailUID"]);
                                                                fields.Add(zQty);
                                                                dbRoutines.execQuery("update matdetail set available = available - " + zQty.ToString() + " where UID = @p1", cRec["MatDetailUID"]);
                                                                break;
                                                        }
                                                        nRec = dbRoutines.NewRec("CustEQTrans", "IT");
                                                        nRec["TRANSDATE"] = DateTime.Now;
                                                        nRec["EDITCOUNT"] = 0;
                                                        dbRoutines.CopyRec(cRec, nRec);
                                                        nRec["CustEQUID"] = globals.GetString(cRec["UID"].ToString());
                                                        nRec["TransString"] = "Received Item Reversal";
                                                        nRec["TransProc"] = "Reverse PO Receive";
                                                        nRec["TransQty"] = zQty;
                                                        nRec["TransType"] = (int)globals.tInvAction.iReversePOReceive;
                                                        nRec["TransString"] = globals.TransTypeToStr((int)globals.tInvAction.iReversePOReceive);
                                                        nRec["TransStatus"] = cRec["LinkStatus"].ToString();
                                                        dbRoutines.InsertRecord(nRec, "CustEQTrans");
                                                        zQty = 0;
                                                    }
                                                    if (zQty == 0)
                                                        break;
                                                }
                                            }

                                            // Units not found on customer rows come straight off
                                            // the detail's Available.
                                            if (zQty > 0)
                                            {
                                                fields.Clear();
                                                fields.Add(dLink["DestUID"]);
                                                fields.Add(zQty);
                                                dbRoutines.execQuery("update matdetail set available = available - " + zQty.ToString() + " where UID = @p1", dLink["DestUID"]);
                                            }
                                            AddPOTrans(dPoItem, globals.GetDecimal(dLink["Qty"].ToString()), globals.tInvAction.iReversePOReceive, dLink["DestUID"].ToString(), dLink["SerialNumber"].ToString());
                                        }
                                    }
                                }
                            }
                            // A billed link gets a credit adjustment for its quantity at the
                            // line's ItemCost.
                            if (!globals.IsEmpty(dLink["BillID"].ToString()))
                            {
                                qbAdj = dbRoutines.NewRec("qbAdjusts", "QA");
                                qbAdj["MasterUID"] = poItemUID;
                                qbAdj["DateAdded"] = DateTime.Now;
                                qbAdj["sNote"] = "Received Item reversal";
                                qbAdj["TransQty"] = dLink["Qty"];
                                qbAdj["TransType"] = (int)globals.tQBSaleAction.tQBCredit;
                                qbAdj["TransCost"] = dPoItem["ItemCost"];
                                dbRoutines.InsertRecord(qbAdj, "QBAdjusts");
                            }
                            dbRoutines.execQuery("delete from polink where uid = @p1", dLink["UID"]);
                        }
                    }
            }
            // This runs whether or not anything was reversed. The line becomes unreceived, its
            // JitCount is taken from its customer row's POCount, and any links left on the line
            // are deleted.
            dbRoutines.execQuery("Update poitem set ActualQty = 0, receivedDate =  null, received = 'false' where uid = @p1", poItemUID);
            dbRoutines.execQuery("update a set a.jitcount = b.pocount from poitem a, custequip b where a.custEQUID = b.UID and a.UID = @p1", poItemUID);
            dbRoutines.execQuery("delete from polink where poitemuid = @p1", poItemUID);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(spName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Bracket-quotes each dot-separated part of a table name with SqlCommandBuilder. A part is
    /// unquoted first, so an already quoted name is not quoted twice, and a closing bracket inside
    /// a name is doubled. "dbo.tmp" becomes "[dbo].[tmp]", and empty parts, as in "db..tmp", stay
    /// empty.
    /// </summary>
    private static string QuoteTableName(string name)
    {
        SqlCommandBuilder qb = new SqlCommandBuilder();
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 0)
                parts[i] = qb.QuoteIdentifier(qb.UnquoteIdentifier(parts[i]));
        }
        return string.Join(".", parts);
    }

    /// <summary>
    /// Returns the vendor's ship method when it has one, else the default ship method from the
    /// defaults row.
    /// </summary>
    private static string getShipping(string vUID)
    {
        DataRow defRec = dbRoutines.GetDataRow("Select shipmethoduid from defaults");
        DataRow qRec = dbRoutines.getDataRow("Select shipmethoduid from vendor where uid = @p1", vUID);
        if (qRec != null && !globals.IsEmpty(qRec["ShipMethodUID"]))
            return qRec["ShipMethodUID"].ToString();
        else
            return defRec["ShipMethodUID"].ToString();
    }
};
