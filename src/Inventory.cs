using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Server;

/// <summary>
/// Static entry points registered with SQL Server: methods marked SqlTrigger run as table triggers,
/// methods marked SqlProcedure run as stored procedures, and the remaining static methods are
/// helpers shared by both. The class declares no fields; all state lives in the database tables and
/// passes between methods as DataRow objects that are filled in memory and then saved through
/// dbRoutines.
/// </summary>
public class Inventory
{
    /// <summary>
    /// Semicolon-separated names of the Inventory columns that RecalcInventory computes. SetTotals
    /// appends this list to the code-column list from UpdateInventoryCodes, so a single UpdateTable
    /// call saves both the refreshed name columns and every recalculated total.
    /// </summary>
    private static string GetFList()
    {
        // The list has no leading or trailing separator; UpdateInventoryCodes ends its own list
        // with ";", so the concatenation in SetTotals reads
        // "...;FullClassName;RESERVED;AVAILABLE;..." without an empty entry between the two parts.
        return "RESERVED;AVAILABLE;SUMRETAIL;SUMCOST;JITCOUNT;ONORDER;ONBO;RMAOUT;QUANTITY;Allocated;Unallocated;Sold;LastSold;LastOrder";
    }
    /// <summary>
    /// Columns that RecalcInvenDetail fills on an InvenDetail row. SetDetailTotals prefixes it with
    /// "Location;" from UpdateDetailCodes, giving the full set of columns written back for a detail
    /// after a recalculation.
    /// </summary>
    private static string GetDetailFList()
    {
        return "RESERVED;AVAILABLE;SUMRETAIL;SUMCOST;QUANTITY;Allocated;Unallocated;Jitcount;OnOrder;OnPO";
    }
    /// <summary>
    /// Column list in the same semicolon format for MatDetail rows, covering the edit tag and the
    /// two stock columns a lot keeps itself.
    /// </summary>
    private static string GetMatDetailFList()
    {
        return "EDITMODULE;RESERVED;AVAILABLE";
    }

   /// <summary>
   /// Fires after inserts, updates and deletes on Inventory. A delete removes each item's
   /// InvenDetail rows and custom fields and hands the old row to UpdateAllChildren; an insert or
   /// update recomputes the row's totals through SetTotals, records a daily snapshot when the
   /// SnapShots default is on, and then passes the new and old images to UpdateFromParent with
   /// InventoryID as the key column.
   /// </summary>
   [Microsoft.SqlServer.Server.SqlTrigger(Name = "InventoryUpdate", Target = "Inventory", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void InventoryUpdate()
    {
        DataSet dsInserted, dsDeleted; 
        DataRow dOld = null;
        DataRow dDefaults = null;
        DataRow dRow;
        // Table name handed to dbRoutines to read this trigger's inserted and deleted rows; the
        // other triggers use the same pattern with their own table names.
        string TName = "inventory";
     
        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.InventoryUpdate ";

        try 
        {
            if (triggerContext.TriggerAction == TriggerAction.Delete)
            {
                // The dataset is walked only to learn the UIDs of the removed rows; a null result
                // means there is nothing to process and the delete branch ends quietly.
                dsDeleted = dbRoutines.GetDeletedDataSet(TName);
                if (dsDeleted != null)
                {
                    foreach (DataRow dRec in dsDeleted.Tables["Table"].Rows)
                    {
                        // Each removed row is fetched again by its UID so the calls below receive
                        // one DataRow holding that item's columns.
                        dRow = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), TName);

                        // Removing the item's details fires InvenDetailUpdate for each of them,
                        // which clears InvenDUID on CustEquip and MatDetail rows that still
                        // pointed at those details, so no lot or link is left referring to a
                        // detail that no longer exists.
                        dbRoutines.execQuery("Delete from InvenDetail where ItemUID = @p1", dRow["UID"]);

                        dbglobals.DeleteCustoms(globals.tSubModule.tsInventory, dRow["UID"].ToString());
                        // Runs after the custom fields are gone; it receives the deleted image so
                        // dependent rows can be matched against the values the item had before
                        // removal.
                        dbglobals.UpdateAllChildren(dRow, true, "Inventory", false, true, false);                                                   
                    }
                }    
            }

            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                if (dsInserted != null)
                {
                    // Read once before the loop, so every row changed by one statement is judged
                    // against the same SnapShots setting.
                    dDefaults = dbRoutines.GetDataRow("Select SnapShots from defaults");

                    foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);
                        // The pre-change image of the same row; on an insert there is no old
                        // image, and the code elsewhere in this class treats a null from
                        // GetDeletedRow as meaning the row is new.
                        dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TName);

                        // SetTotals recalculates dRow in memory and writes it back to Inventory,
                        // the table this trigger belongs to; whether that write re-enters this
                        // trigger depends on the database's recursive-trigger setting.
                        SetTotals(dRow);

                        // The snapshot runs after SetTotals, so the Quantity, Available, Reserved,
                        // SumCost and SumRetail it receives are the values just recomputed in dRow
                        // rather than the ones the statement wrote. An empty InvenDetailUID makes
                        // it an item-level snapshot.
                        if (globals.GetBoolean(dDefaults["SnapShots"].ToString()))
                            AddSnapShot(dRow["UID"].ToString(), "", globals.GetDecimal(dRow["Quantity"].ToString()), globals.GetDecimal(dRow["Available"].ToString()), globals.GetDecimal(dRow["Reserved"].ToString()), globals.GetCurrency(dRow["Cost"].ToString()), globals.GetCurrency(dRow["SumCost"].ToString()), globals.GetCurrency(dRow["SumRetail"].ToString()));
                        
                        // Called last so that the values passed on are the recomputed ones; dOld
                        // lets UpdateFromParent compare against the row's previous state.
                        dbglobals.UpdateFromParent(dRow, dOld, TName, "InventoryID", true, false, false);
                    }
                }       
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Fires on VendItem writes, but only inserts and updates have work to do; a delete passes
    /// through untouched. For each inserted or updated row the VendorName, Zone and SMPSystem text
    /// columns are refreshed from their UID columns and saved.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "VendItemUpdate", Target = "VendItem", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void VendItemUpdate()
    {
        DataSet dsInserted = null;
 
        List<Object> PUIDs = new List<object>();
 
        DataRow dRow;
        // Table name used to read this trigger's inserted rows.
        string TName = "vendItem";
       
        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.VendItemUpdate ";

        try 
        {    
            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                if (dsInserted != null)
                {
                    foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                    {
                        // Fetches the full inserted row by UID, as the other triggers do, before
                        // its name columns are refreshed.
                        dRow = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);

                        // UpdateVICodes both fills the name columns in dRow and returns
                        // "VendorName;Zone;SMPSystem;"; TrimEnd strips the final ";" so the column
                        // list handed to UpdateTable reads "VendorName;Zone;SMPSystem".
                        dbRoutines.UpdateTable(dRow, TName, UpdateVICodes(dRow).TrimEnd(';'));

                        if (globals.GetBoolean(dRow["Preferred"].ToString()))
                        {
                            PUIDs.Clear();
                            PUIDs.Add(dRow["UID"]);
                            PUIDs.Add(dRow["ItemUID"]);
                            PUIDs.Add(dRow["ZoneUID"]);
                        }
                    }
                }
            }    
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
     }
    /// <summary>
    /// Fires on InvenDetail writes. A delete unhooks CustEquip and MatDetail rows from the removed
    /// detail and refreshes its item; an insert or update recomputes the detail through
    /// SetDetailTotals and can add a detail-level snapshot. Each distinct ItemUID seen in either
    /// branch is collected and its Inventory row refreshed once at the end.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "InvenDetailUpdate", Target = "InvenDetail", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void InvenDetailUpdate()
    {
        DataSet dsInserted = null;
        DataSet dsDeleted = null;
        
        DataRow dOld = null;
        decimal Cost;
        DataRow dRow;
        string TName = "invenDetail";
        DataRow dRSel = null;
        DataRow dRSel2 = null;
        // Distinct ItemUIDs seen across all rows of the statement, so a multi-row change to one
        // item causes one final refresh instead of one per row.
        List<string> iUIDs = new List<string>();

        bool result;

        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.InvenDetailUpdate ";

        try 
        {
            if (triggerContext.TriggerAction == TriggerAction.Delete)
            {
                dsDeleted = dbRoutines.GetDeletedDataSet(TName);
                if (dsDeleted != null)
                {
                    foreach (DataRow dRec in dsDeleted.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), TName);

                        // Empty ItemUIDs are skipped and the Contains check keeps each item once;
                        // the same test is applied in the insert branch.
                        if (!globals.IsEmpty(dRow["ItemUID"].ToString()) && !iUIDs.Contains(dRow["ItemUID"].ToString()))
                           iUIDs.Add(globals.GetString(dRow["ItemUID"].ToString()));
                        
                        // Must run before the next statement: it finds its rows by InvenDUID, so
                        // after InvenDUID is cleared it would match nothing. Rows with
                        // LinkStatusCode 13 tied to this detail become code 9 with JitCount set to
                        // their full Quantity.
                        dbRoutines.execQuery("update CustEquip set LinkStatusCode = 9, LinkStatus = 'Has Jit Items', JitCount = Quantity where (LinkStatusCode = 13 and InvenDUID = @p1)", dRow["UID"]);
                        // Every remaining CustEquip reference to the removed detail is cleared,
                        // whatever its status.
                        dbRoutines.execQuery("Update CustEquip set InvenDUID = '' where InvenDUID = @p1", dRow["UID"]);
                        // Clearing InvenDUID fires MatDetailUpdate for these lots; for a lot with
                        // an empty InvenDUID that trigger looks for another InvenDetail with the
                        // same ItemUID and LocationUID and links the lot to it when one exists.
                        dbRoutines.execQuery("update MatDetail Set InvenDUID = '' where InvenDUID = @p1", dRow["UID"]);
   
                        // With isDeleted true the detail itself is not recomputed; since dOld is
                        // null and doMaster is true, SetDetailTotals always goes on to refresh the
                        // parent item from the remaining details.
                        SetDetailTotals(dRow, null, true, true);
                    }
                }
            }

            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                // The SnapShots default is read once for all rows, as in InventoryUpdate.
                dRSel = dbRoutines.GetDataRow("Select Snapshots from defaults");

                foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);

                    if (!globals.IsEmpty(dRow["ItemUID"].ToString()) && !iUIDs.Contains(dRow["ItemUID"].ToString()))
                        iUIDs.Add(globals.GetString(dRow["ItemUID"].ToString()));

                    // The old image lets SetDetailTotals detect a location change and skip the
                    // item refresh when none of the compared totals moved; on an insert it is null
                    // and the item is always refreshed.
                    dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TName);
                    SetDetailTotals(dRow, dOld, false, true);
                    // Reset for every row so a missing item gives a snapshot cost of 0 instead of
                    // the previous row's cost.
                    Cost = 0;

                    // A detail carries no unit cost in the columns used here, so the snapshot
                    // takes it from the owning Inventory row.
                    dRSel2 = dbRoutines.getDataRow("Select cost from inventory where uid = @p1", dRow["ItemUID"]);
                    if (dRSel2 != null)
                        Cost = globals.GetCurrency(dRSel2["Cost"].ToString());

                    // Detail-level snapshot keyed by both ItemUID and the detail UID; the totals
                    // come from dRow after SetDetailTotals has recomputed them.
                    if (globals.GetBoolean(dRSel["SnapShots"].ToString()))
                        AddSnapShot(dRow["ItemUID"].ToString(), dRow["UID"].ToString(), globals.GetDecimal(dRow["Quantity"].ToString()), globals.GetDecimal(dRow["Available"].ToString()), globals.GetDecimal(dRow["Reserved"].ToString()), Cost, globals.GetCurrency(dRow["SumCost"].ToString()), globals.GetCurrency(dRow["SumRetail"].ToString())); 
                }
            }

            // Runs after both branches, so each distinct item is refreshed once after all rows are
            // handled, in addition to any refresh SetDetailTotals made per row.
            for (int iItem = 0; iItem <= iUIDs.Count - 1; iItem++)
                CalcInventoryTotals(iUIDs[iItem], out result);               
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Counterpart of InventoryUpdate for ServiceItem rows. A delete removes the row's custom
    /// fields and hands the old image to UpdateAllChildren; an insert or update refreshes the two
    /// class-name columns from ClassUID, saves them, and then calls UpdateFromParent with ServiceID
    /// as the key column.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "ServiceItemUpdate", Target = "ServiceItem", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ServiceItemUpdate()
    {
        DataSet dsInserted, dsDeleted;
       
        DataRow dRow;
        // Table name used to read this trigger's inserted and deleted rows and passed on to
        // UpdateAllChildren and UpdateFromParent.
        string TName = "ServiceItem";
        DataRow dOld = null;
               
        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.ServiceItemUpdate ";

        try 
        {
            if (triggerContext.TriggerAction == TriggerAction.Delete)
            {
                dsDeleted = dbRoutines.GetDeletedDataSet(TName);
                if (dsDeleted != null)
                {
                    foreach (DataRow dOldDet in dsDeleted.Tables["Table"].Rows)
                    {
                        // Each removed service row is fetched again by UID before its custom
                        // fields are deleted.
                        dRow = dbRoutines.GetDeletedRow(dOldDet["UID"].ToString(), TName);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsInvServices, dRow["UID"].ToString());
                        dbglobals.UpdateAllChildren(dRow, true, TName, false, true, false);
                    }
                }
            }

            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                if (dsInserted != null)
                {
                    foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);
                        dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TName);

                        // FullClassName comes from GetFullNameByUID and Class from GetNameByUID,
                        // both looked up in Classes by the same ClassUID; they are saved together
                        // so the two stay consistent.
                        dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
                        dRow["Class"] = dbglobals.GetNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
                        dbRoutines.UpdateTable(dRow, TName, "fullClassName;Class");

                        // Runs after the class names are saved, so UpdateFromParent sees the
                        // refreshed values alongside the old image.
                        dbglobals.UpdateFromParent(dRow, dOld, TName, "ServiceID", true, false, false);
                    }
                }
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Fires on MatDetail writes. A delete resets CustEquip rows with LinkStatusCode 1 that pointed
    /// at the lot and logs the lost quantity; an insert or update recomputes the lot's Reserved and
    /// Quantity, refreshes its name columns and links it to an InvenDetail when it has none. Every
    /// InvenDetail touched, old or new, is recalculated at the end, which is how a change to a lot
    /// reaches the detail and item totals.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "MatDetailUpdate", Target = "MatDetail", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void MatDetailUpdate()
    {
        DataSet dsInserted, dsDeleted;
        DataRow dOld, dRow;
        // Table name used to read this trigger's inserted and deleted rows.
        string TName = "matdetail";

        DataRow dRSel = null;
        DataRow dRSel2 = null;
        List<Object> PUIDs = new List<object>();
       
        List<string> iUIDs = new List<string>();
        // Distinct InvenDetail UIDs whose totals must be refreshed after all rows are processed;
        // both the lot's current and previous detail are added when they differ.
        List<string> dUIDs = new List<string>();
        bool result = false;
        dOld = null;
        // Number of CustEquip rows that will be reset by the delete branch; it also goes into the
        // transaction text.
        int Counted =0 ;

        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.MatDetailUpdate ";

        try 
        {
            if (triggerContext.TriggerAction == TriggerAction.Delete)
            {
                dsDeleted = dbRoutines.GetDeletedDataSet(TName);
                if (dsDeleted != null)
                {
                    foreach (DataRow dRec in dsDeleted.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), TName);

                        // Lots with an empty UID are not looked up in CustEquip.
                        if (!globals.IsEmpty(dRow["UID"].ToString()))
                        {
                            // Counting first means a transaction is written only when at least one
                            // linked CustEquip row is actually reset.
                            dRSel = dbRoutines.getDataRow("Select Count(*) as Counted from custequip where MatDetailUID = @p1 and (LinkStatusCode = 1)", dRow["UID"]);
                            if (dRSel != null)
                            {
                                Counted = globals.GetInt(dRSel["Counted"].ToString());
                                if (Counted > 0)
                                {
                                    // Rows tied to the removed lot with LinkStatusCode 1 become
                                    // code 9; JitCount becomes Quantity minus poCount minus
                                    // Invoicedqty, for example 10 - 2 - 3 = 5, and the lot,
                                    // location and serial columns are emptied so nothing refers to
                                    // the deleted lot.
                                    dbRoutines.execQuery("Update custequip set JitCount = Quantity - poCount - Invoicedqty,LinkStatusCode = 9, LinkStatus = 'Has Jit items',  MatDetailUID = '', Location = '', LocationUID = '', SerialNumber = '' where MatDetailUID = @p1 and (linkStatuscode = 1)", dRow["UID"]);
                                    // Logs the lot's whole Quantity negated; Counted goes into the
                                    // text, so resetting three rows gives "3 Records Reset to
                                    // Jit". No detail or link UID is passed because the lot no
                                    // longer exists.
                                    AddTrans(globals.GetString(dRow["ItemUID"].ToString()), "", 0, globals.GetDecimal(dRow["Quantity"].ToString()) * -1, (int)globals.tTransType.ttMatDetailDeleted, "Mat Detail Deleted", Counted.ToString() + " Records Reset to Jit", false, false, "", "");
                                }    
                            }

                        }

                        // The detail that lost this lot is queued so its totals drop by the lot's
                        // quantity at the end.
                        if (!globals.IsEmpty(dRow["InvenDUID"].ToString()) && !dUIDs.Contains(dRow["InvenDUID"].ToString()))
                            dUIDs.Add(globals.GetString(dRow["InvenDUID"].ToString()));

                        if (!globals.IsEmpty(dRow["ItemUID"].ToString()) && !iUIDs.Contains(dRow["ItemUID"].ToString()))
                            iUIDs.Add(globals.GetString(dRow["ItemUID"].ToString()));
                    }
                }
            }

            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);

                    // The list is reused for each row: @p1 is the issued status code and @p2 the
                    // lot UID.
                    PUIDs.Clear();
                    PUIDs.Add((int)globals.tMatLinkStatus.tMatIssued);
                    PUIDs.Add(dRow["UID"]);
                    // Reserved is the total Quantity of CustEquip rows linked to this lot with the
                    // issued status; coalesce turns no matching rows into 0.
                    dRSel = dbRoutines.getDataRow("Select coalesce(sum(Quantity), 0) as Reserved from CustEquip where LinkStatusCode =  @p1 and MatDetailUID = @p2", PUIDs);
                    if (dRSel != null)
                        dRow["Reserved"] = globals.GetDecimal(dRSel["Reserved"].ToString()); 
                    else
                        dRow["Reserved"] = 0; 

                    if (globals.GetDecimal(dRow["Available"].ToString()) < 0)
                        dRow["Available"] = dRow["Available"];

                    // Quantity is derived as Available plus Reserved, so 5 available with 2
                    // reserved gives 7; Available itself is kept as written by the statement.
                    dRow["QUANTITY"] = globals.GetDecimal(dRow["AVAILABLE"].ToString()) + globals.GetDecimal(dRow["RESERVED"].ToString());

                    // The three text columns are refreshed from their UID columns on every insert
                    // or update, so a changed location, status or condition UID always carries its
                    // matching name.
                    dRow["Location"] = dbglobals.GetNameByUID("Location", dRow["LocationUID"].ToString());
                    dRow["InvStatus"] = dbglobals.GetNameByUID("InvenStatus", dRow["InvStatusUID"].ToString()); 
                    dRow["InvCondition"] = dbglobals.GetNameByUID("InvenCondition", dRow["InvConditionUID"].ToString());

                    // A lot with no detail is attached to the InvenDetail for its item and
                    // location; when none exists the lot stays unlinked, since nothing here
                    // creates one.
                    if (globals.IsEmpty(dRow["InvenDUID"].ToString()))
                    {
                        PUIDs.Clear();
                        PUIDs.Add(dRow["ItemUID"]);
                        PUIDs.Add(dRow["LocationUID"]);
                        dRSel = dbRoutines.getDataRow("Select UID from invenDetail where ItemUID = @p1 and LocationUID = @p2", PUIDs);
                        if (dRSel != null)
                            dRow["InvenDUID"] = dRSel["UID"];
                    }

                    // Saves only the derived and linking columns listed; all other columns keep
                    // the values the statement wrote.
                    dbRoutines.UpdateTable(dRow, TName, "Quantity;Reserved;available;Location;invStatus;invCondition;InvenDUID");
                    
                    // An old image exists only for updates; when it is missing the row is treated
                    // as newly created and logged below as a new lot with its full Quantity.
                    dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TName);

                    if (!globals.IsEmpty(dRow["InvenDUID"].ToString()) && !dUIDs.Contains(dRow["InvenDUID"].ToString()))
                            dUIDs.Add(globals.GetString(dRow["InvenDUID"].ToString()));

                    if (!globals.IsEmpty(dRow["ItemUID"].ToString()) && !iUIDs.Contains(dRow["ItemUID"].ToString()))
                            iUIDs.Add(globals.GetString(dRow["ItemUID"].ToString()));

                    // When a lot moved to another detail or item, the old detail and item are
                    // queued too, so both the source and the target totals are refreshed.
                    if (dOld != null)
                    {
                        if (!globals.IsEmpty(dOld["InvenDUID"].ToString()) && !dUIDs.Contains(dOld["InvenDUID"].ToString()))
                            dUIDs.Add(globals.GetString(dOld["InvenDUID"].ToString()));

                        if (!globals.IsEmpty(dOld["ItemUID"].ToString()) && !iUIDs.Contains(dOld["ItemUID"].ToString()))
                            iUIDs.Add(globals.GetString(dOld["ItemUID"].ToString()));
                    }
                    else
                        AddTrans(globals.GetString(dRow["ItemUID"].ToString()), "", 0, globals.GetDecimal(dRow["Quantity"].ToString()), (int)globals.tTransType.ttNewMatDetail, "", "Record Created", false, true,dRow["InvenDUID"].ToString(), dRow["UID"].ToString());

                }       
            }

            // Only InvenDetail rows are refreshed here; each refresh fires InvenDetailUpdate,
            // which in turn recalculates the owning item, so item totals follow without a direct
            // call.
            for (int iItem = 0; iItem <= dUIDs.Count - 1; iItem++)
                CalcInvDetailTotals(dUIDs[iItem], out result);
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Fires on Vendor writes. A delete detaches Inventory rows from the vendor, removes its
    /// VendItem rows and custom fields and hands the old row to UpdateAllChildren; an insert or
    /// update reformats the address block and phone columns, calls UpdateFromParent with VendorID
    /// as the key, and when the name changed copies it into the vendor-name columns kept on five
    /// other tables.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "VendorUpdate", Target = "Vendor", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void VendorUpdate()
    {
        DataSet dsInserted, dsDeleted;
        DataRow dRow, dRSel, dRSel2;
        string TName = "Vendor";
        List<object> Params = new List<object>();
       
        dRow = null;
      
        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        string mName = "Inventory.VendorUpdate ";

        try
        {
            if (triggerContext.TriggerAction == TriggerAction.Delete)
            {
                dsDeleted = dbRoutines.GetDeletedDataSet(TName);
                if (dsDeleted != null)
                {
                    foreach (DataRow dRec in dsDeleted.Tables["Table"].Rows)
                    {
                        // Each removed vendor is fetched again by UID before its references are
                        // cleared.
                        dRSel = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), TName);

                        // Inventory rows keep existing but lose their vendor UID and name.
                        dbRoutines.execQuery("update Inventory Set VendorUID = null, VendorName = null where VendorUID = @p1", dRSel["UID"]);
                        // This delete fires VendItemUpdate, which does nothing for deletes.
                        dbRoutines.execQuery("delete from VendItem where VendorUID = @p1", dRSel["UID"]);

                        dbglobals.DeleteCustoms(globals.tSubModule.tsVendors, dRSel["UID"].ToString());
                        dbglobals.UpdateAllChildren(dRSel, true, "Vendor", true, true, false);
                    }
                }
            }
 
            if (triggerContext.TriggerAction == TriggerAction.Update || triggerContext.TriggerAction == TriggerAction.Insert)
            {
                dsInserted = dbRoutines.GetInsertedDataSet(TName);
                foreach (DataRow dRec in dsInserted.Tables["Table"].Rows)
                {
                    dRSel = dbRoutines.GetInsertedRow(dRec["UID"].ToString(), TName);

                    // Formats the address and phone columns in dRSel and saves them before
                    // UpdateFromParent sees the row.
                    UpdateVendorCodes(dRSel);

                    // The old image; null on an insert, in which case no name propagation is
                    // needed because nothing yet refers to the vendor.
                    dRSel2 = dbRoutines.GetDeletedRow(dRSel["UID"].ToString(), TName);

                    dbglobals.UpdateFromParent(dRSel, dRSel2, "Vendor", "VendorID", true, true, false); 

                    if (dRSel2 != null)
                    {
                        // Object.Equals on the two column values, so a change in letter case alone
                        // counts as a rename and is copied everywhere.
                        if (!(dRSel["Name"].Equals(dRSel2["name"])))
                        {
                            // Shared parameters for the five updates below: @p1 is the new name
                            // and @p2 the vendor UID. Inventory keeps the name in its vendor
                            // column and PO in vName; the other three tables use vendorName.
                            Params.Clear();
                            Params.Add(dRSel["Name"].ToString());
                            Params.Add(dRSel["UID"].ToString());

                            dbRoutines.execQuery("update venditem set vendorName = @p1 where VendorUID = @p2", Params);
                            dbRoutines.execQuery("update custequip set vendorName = @p1 where VendorUID = @p2", Params);
                            dbRoutines.execQuery("update inventory set vendor = @p1 where VendorUID = @p2", Params);       
                            dbRoutines.execQuery("update serviceItem set vendorName = @p1 where VendorUID = @p2", Params);    
                            dbRoutines.execQuery("update PO set vName = @p1 where VendorUID = @p2", Params);      
                        }
                    }
                }
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Forces a recalculation of one lot: the update sets UID to itself, which changes no data but
    /// fires MatDetailUpdate, and that trigger recomputes the lot and refreshes its InvenDetail
    /// and, through it, the item. ItemUID and doInventory only appear in the log name; an empty
    /// aUID does nothing.
    /// </summary>
    [SqlProcedure]
    public static void CalcMatDetail(string aUID, string ItemUID, bool doInventory)
    {
        string mName = "Inventory.CalcMatDetail " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(doInventory.ToString());
        try
        {
            if (aUID != "")
                dbRoutines.execQuery("Update matDetail set UID = UID where UID = @p1", aUID);
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }


    /// <summary>
    /// Recomputes and saves one item's totals by calling SetTotals directly, without going through
    /// the Inventory trigger; an unknown UID leaves everything unchanged.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ReCalcInventoryTotals(string aUID)
    {
        DataRow dRow = null;

        string mName = "Inventory.ReCalcInventoryTotals " + globals.QuotedStr(aUID);
        try
        {  
            dRow = dbRoutines.getDataRow("Select * from Inventory where uid = @p1", aUID);
            if (dRow != null)
              SetTotals(dRow);
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Refreshes an item by writing its UID column back to Inventory; no value changes, but the
    /// update runs InventoryUpdate, whose SetTotals recomputes and saves the totals. result is true
    /// when the item was found, false when it was not or when the write failed just before the
    /// exception is rethrown.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcInventoryTotals(string UID, out bool result)
    {
        DataRow dRow = null;

        string mName = "Inventory.CalcInventoryTotals " + globals.QuotedStr(UID);
        try
        {
            dRow = dbRoutines.getDataByUID("Inventory", UID);
            if (dRow != null)
            {
                dbRoutines.UpdateTable(dRow, "Inventory", "UID");
                result = true;
            }
            else
                result = false;
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            result = false;
            throw excep;
        }
    }

    /// <summary>
    /// Builds the AddressBlock column from the name and address parts and normalizes the four phone
    /// numbers, then saves these columns for the vendor. Only called from VendorUpdate with a
    /// freshly inserted or updated row.
    /// </summary>
    private static void UpdateVendorCodes(DataRow dRow)
    {
        string mName = "Inventory.UpdateVendorCodes " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            dRow["ADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["NAME"].ToString()), 
                    globals.GetString(dRow["ADDRESS1"].ToString()), 
                    globals.GetString(dRow["ADDRESS2"].ToString()),
                    globals.GetString(dRow["CITY"].ToString()),
                    globals.GetString(dRow["ST"].ToString()),
                    globals.GetString(dRow["ZIP"].ToString()), ""); 

            // Each F column is reformatted from its own current value first.
            dRow["FTOLLFREE"] = globals.FormatPhone(globals.GetString(dRow["FTOLLFREE"].ToString()));
            dRow["FFAX"] = globals.FormatPhone(globals.GetString(dRow["FFAX"].ToString()));
            dRow["FCELL"] = globals.FormatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["FLOCAL"] = globals.FormatPhone(globals.GetString(dRow["FLOCAL"].ToString()));

            // The plain columns are derived from the formatted F columns just written, not from
            // their own previous values, so the F columns are the source: a change made only to
            // LOCAL is replaced by the unformatted FLOCAL value.
            dRow["TOLLFREE"] = globals.UnformatPhone(globals.GetString(dRow["FTOLLFREE"].ToString()));
            dRow["LOCAL"] = globals.UnformatPhone(globals.GetString(dRow["FLOCAL"].ToString()));
            dRow["CELL"] = globals.UnformatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["FAX"] = globals.UnformatPhone(globals.GetString(dRow["FFAX"].ToString()));

            // Saves the address block and all eight phone columns in one write.
            dbRoutines.UpdateTable(dRow, "Vendor", "AddressBlock;FTollFree;FFAx;FCell;FLocal;TollFree;Local;Cell;Fax");
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Detail-level counterpart of CalcInventoryTotals: writing the UID back to InvenDetail fires
    /// InvenDetailUpdate, which recomputes the detail and then its item. result is true when the
    /// detail exists and false otherwise or on failure.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcInvDetailTotals(string UID, out bool result)
    {
        DataRow dRow = null;

        string mName = "Inventory.CalcInvDetailTotals " + globals.QuotedStr(UID);
        try
        {
            dRow = dbRoutines.getDataByUID("InvenDetail", UID);
            if (dRow != null)
            {
                dbRoutines.UpdateTable(dRow, "InvenDetail", "UID");
                result = true;
            }
            else
                result = false;
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            result = false;
            throw excep;
        }
    }
    /// <summary>
    /// Recomputes an Inventory row in memory through RecalcInventory, refreshes its name columns
    /// through UpdateInventoryCodes, and saves both in one UpdateTable call. Called from
    /// InventoryUpdate for every inserted or updated item, from ReCalcInventoryTotals, and from
    /// RecreateInventory.
    /// </summary>
    private static void SetTotals(DataRow dRow)
    {
        string UPList;

        string mName = "Inventory.SetTotals " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            RecalcInventory(dRow);
            UPList = UpdateInventoryCodes(dRow);
            // The column list is the code names ending in ";" followed by GetFList, so every total
            // and every refreshed name is written together.
            dbRoutines.UpdateTable(dRow, "Inventory", UPList + GetFList());
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep); 
            throw excep;
        }
    }
    /// <summary>
    /// For a live detail (isDeleted false), carries a location change over to linked CustEquip
    /// rows, recomputes the detail and saves it. With doMaster it then refreshes the owning item,
    /// but only when there is no old image or one of nine total columns differs, so updates that
    /// leave all totals unchanged cost no item recalculation.
    /// </summary>
    private static void SetDetailTotals(DataRow dRow, DataRow dOld, bool isDeleted, bool doMaster)
    {
        bool done;
        string UPList;
        List<object> Params = new List<object>();

        string mName = "Inventory.SetDetailTotals "; 
        // The log name includes whichever of the two row UIDs are present, followed by the two
        // flags.
        if (dRow != null)
            mName = mName + globals.QuotedStr(dRow["UID"].ToString()) + ", ";
        if (dOld != null)
            mName = mName + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        mName = mName + globals.QuotedStr(isDeleted.ToString()) + ", " + globals.QuotedStr(doMaster.ToString());
 
        try
        {
           if (!isDeleted)
           {
               if (dOld != null)
               {
                   // A location change is detected by comparing the UID strings of the old and new
                   // image.
                   if (dOld["LocationUID"].ToString() != dRow["LocationUID"].ToString())
                   {
                       Params.Add(dRow["LocationUID"]);
                       Params.Add(dRow["Location"]);
                       Params.Add(dRow["UID"]);
                       // @p4 to @p6 are the allocated, jit and issued link statuses; CustEquip
                       // rows with any other status keep the location they recorded.
                       Params.Add((int)globals.tMatLinkStatus.tMatAllocated);
                       Params.Add((int)globals.tMatLinkStatus.tMatJit);
                       Params.Add((int)globals.tMatLinkStatus.tMatIssued);
                       dbRoutines.execQuery("Update custequip set LocationUID = @p1,  Location = @p2 where InvenDUID = @p3 and (LinkStatusCode = @p4 or LinkStatusCode = @p5 or LinkStatusCode = @p6)", Params);
                   }
               }

               // The detail is recomputed from its lots and links before its location name is
               // refreshed, then both are saved with the column list "Location;" plus
               // GetDetailFList.
               RecalcInvenDetail(dRow);
               UPList = UpdateDetailCodes(dRow);
               dbRoutines.UpdateTable(dRow, "InvenDetail", UPList + GetDetailFList());
            }
            if (doMaster)
            {
                // On a delete, or a call without an old image, dOld is null and the item is always
                // refreshed; otherwise the nine columns compared are the totals that feed the item
                // figures.
                if (dOld == null || !globals.CompFields(dOld, dRow, "Available") || !globals.CompFields(dOld, dRow, "Reserved") || !globals.CompFields(dOld, dRow, "SumCost") || !globals.CompFields(dOld, dRow, "SumRetail") || !globals.CompFields(dOld, dRow, "Allocated") || !globals.CompFields(dOld, dRow, "Unallocated") || !globals.CompFields(dOld, dRow, "JitCount") || !globals.CompFields(dOld, dRow, "OnOrder") || !globals.CompFields(dOld, dRow, "Quantity"))
                    CalcInventoryTotals(globals.GetString(dRow["ItemUID"].ToString()), out done);
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Recomputes an Inventory row in memory from other tables: Sold since the start of the year,
    /// LastSold, OnOrder and OnBO from open PO lines, JITCOUNT and Allocated from CustEquip,
    /// Reserved, Available, SumCost and SumRetail summed over the item's lots, then Unallocated,
    /// RMAOUT, Quantity and LastOrder. Nothing is saved here; SetTotals writes the row afterwards.
    /// </summary>
    private static void RecalcInventory(DataRow dRow)
    {
        DataRow dRSel;
        DataTable dTbl;
        DataRow dRSel2 = null;
        bool RollY = false;
        DateTime FYear;
        int nYear, nMonth, nDay, pMonth, pDay;
        decimal Sold = 0;
        DateTime PFYear;

        List<object> Params = new List<object>();

 
        string mName = "Inventory.RecalcInventory " + globals.QuotedStr(dRow["UID"].ToString());
         try
        {
            // Without the RollYTD default the counting period starts on 1 January of the current
            // year.
            FYear = new DateTime(DateTime.Now.Year, 1, 1);
            dRSel2 = dbRoutines.GetDataRow("Select RollYTD, FiscalYear from Defaults");
            RollY = globals.GetBoolean(dRSel2["RollYTD"].ToString());
            // With RollYTD, the period starts on the most recent month and day of the FiscalYear
            // default that is not after today: with a fiscal month 7, day 1 and today in month 3,
            // this year's month 7 day 1 is still ahead, so the previous year's is used.
            if (RollY)
            {
                nYear = System.DateTime.Now.Year;
                nMonth = System.DateTime.Now.Month;
                nDay = System.DateTime.Now.Day;
                PFYear = globals.GetDate(dRSel2["FiscalYear"].ToString());
                pMonth = PFYear.Month;
                pDay = PFYear.Day;
                FYear = new DateTime(nYear, pMonth, pDay);
                if (FYear > System.DateTime.Now.Date)
                    FYear = new DateTime(nYear - 1, pMonth, pDay); 
            }

            // @p1 is the item UID and @p2 the start of the counting period.
            Params.Add(dRow["UID"]);
            Params.Add(FYear); 
            // The two halves of the union each return one row, for service and install orders, and
            // the loop adds them together.
            dTbl = dbRoutines.getDataTable("Select sum(coalesce(a.InvoicedQty, 0)) as Sold from CustEquip a, service b where a.ItemUID = @p1 and a.OrderUID = b.UID and b.InvoicedDate >= @p2 union all Select sum(coalesce(a.InvoicedQty, 0)) as Sold from CustEquip a, install b where a.ItemUID = @p1 and a.OrderUID = b.UID and b.InvoicedDate >= @p2", Params);
            if (dTbl != null)
            {
                foreach (DataRow dRec in dTbl.Rows)
                    Sold = Sold + globals.GetDecimal(dRec["Sold"]);
           }
            else
                Sold = 0;
            
            // A third parameter is appended so @p1 and @p2 keep their meaning; @p3 is the sold
            // status. Quantities on direct invoices with that status are added, so 4 invoiced on
            // orders and 6 on invoices gives Sold 10.
            Params.Add((int)globals.tMatLinkStatus.tMatSold);
            dRSel = dbRoutines.getDataRow("Select sum(coalesce(a.Quantity, 0)) as Sold from CustEquip a, invoice i where a.ItemUID = @p1 and a.LinkStatusCode = @p3 and a.orderuid = i.uid and  i.InvoiceDate >= @p2", Params);
            if (dRSel != null)
                Sold = Sold + globals.GetDecimal(dRSel["Sold"].ToString());

            dRow["Sold"] = Sold;

            Params.Clear();
            Params.Add(dRow["UID"]);
            Params.Add((int)globals.tMatLinkStatus.tMatSold);
            // Three branches each give the latest invoice date for the item and the result is
            // sorted descending; the first row read holds the latest date, and since SQL Server
            // sorts NULL lowest, a branch with no sales cannot hide a real date.
            dRSel = dbRoutines.getDataRow(@"select MAX(s.InvoicedDate) as IDate from Service s, custequip c  where s.UID = c.orderuid and c.itemuid =@p1 and c.InvoicedQty > 0 union 
                                            select MAX(s.invoicedDate) as iDate from Install s, custequip c where s.UID = c.orderuid and c.itemuid =@p1 and c.InvoicedQty > 0 union
                                              select MAX(s.invoiceDate) as iDate from invoice s, custequip c where s.UID =c.orderuid and  c.ItemUID = @p1 and c.LinkStatusCode = @p2 order by IDate desc"
                                              , Params);
            // When no sale exists in any branch, LastSold keeps its previous value.
            if (dRSel != null && !globals.IsEmpty(dRSel["iDate"].ToString()))
                dRow["LastSold"] = dRSel["iDate"];

            // Counts only PO lines neither canceled nor received; OnOrder is ordered minus
            // received quantity, so a line of 10 with 4 received adds 6.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(a.quantity - a.ActualQty), 0) as OnOrder, coalesce(sum(a.BOQty), 0) as BackOrder from POItem a  where Canceled = 'false' and received = 'false' and a.ItemUID =  @p1", dRow["UID"]);
            if (dRSel != null)
            {
                dRow["OnOrder"] = globals.GetDecimal(dRSel["OnOrder"].ToString());
                dRow["OnBO"] = globals.GetDecimal(dRSel["BackOrder"].ToString());
            }
            else
            {
                dRow["OnOrder"] = 0;
                dRow["OnBO"] = 0;
            }
            // JITCOUNT is summed over every CustEquip row of the item, whatever its status.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(JITCount), 0) as JITCount from CustEquip where ItemUID = @p1", dRow["UID"]);
            if (dRSel != null)
                dRow["JITCOUNT"] = globals.GetDecimal(dRSel["JitCount"].ToString());
            else
                dRow["JITCOUNT"] = 0;

            Params.Clear();
            Params.Add(dRow["UID"]);
            Params.Add((int)globals.tMatLinkStatus.tMatAllocated);
            // Allocated counts only CustEquip rows with the allocated status.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(Quantity), 0) as Allocated from CustEquip where ItemUID = @p1 and LinkStatusCode = @p2", Params);
            if (dRSel != null)
                dRow["Allocated"] = globals.GetDecimal(dRSel["Allocated"].ToString());
            else
                dRow["Allocated"] = 0;
        
            // SumCost and SumRetail multiply each lot's unit cost or retail by that lot's Quantity
            // before summing, so lots bought at different costs are valued at their own prices.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(reserved), 0) as reserved, coalesce(sum(available), 0) as available, coalesce(sum(Itemcost * Quantity), 0) as sumCost, coalesce(sum(ItemRetail * quantity), 0) as sumRetail from MatDetail where ItemUID = @p1", dRow["UID"]);
            if (dRSel != null)
            {
                dRow["Reserved"] = globals.GetDecimal(dRSel["Reserved"].ToString());
                dRow["Available"] = globals.GetDecimal(dRSel["Available"].ToString());
                dRow["SumCost"] = globals.GetDecimal(dRSel["SumCost"].ToString());
                dRow["SumRetail"] = globals.GetDecimal(dRSel["SumRetail"].ToString());
            }
            else
            {
                dRow["Reserved"] = 0;
                dRow["Available"] =0;
                dRow["SumCost"] = 0;
                dRow["SumRetail"] = 0;
                dRow["Allocated"] = 0;
            }

            // Unallocated can be negative, for example 5 available and 8 allocated gives -3;
            // unlike RecalcInvenDetail, nothing at item level releases allocations.
            dRow["Unallocated"] = globals.GetDecimal(dRow["Available"].ToString()) - globals.GetDecimal(dRow["Allocated"].ToString());

            // RMAOUT is the quantity not yet returned on RMA lines that are open and not
            // cancelled; a negative total is raised to 0 just below.
            dRSel = dbRoutines.getDataRow("select coalesce(sum(quantity - ActualQty), 0) as OnRMA from RMAItem where ItemUID = @p1 and quantity <> ActualQty  and Cancelled = 'false'", dRow["UID"]);
            if (dRSel != null)
                dRow["RMAOUT"] = globals.GetDecimal(dRSel["ONRMA"].ToString());
            else
                dRow["RMAOUT"] = 0;
            if (globals.GetDecimal(dRow["RMAOUT"].ToString()) < 0)
                dRow["RMAOut"] = 0;

            // Quantity is computed after Reserved and Available were loaded from the lots, so it
            // always equals their sum on the saved row.
            dRow["Quantity"] = globals.GetDecimal(dRow["Reserved"].ToString()) + globals.GetDecimal(dRow["Available"].ToString());

            // LastOrder is the latest DateIn on any PO line of the item, whatever that line's
            // status; it keeps its old value when no line has a date.
            dRSel = dbRoutines.getDataRow("Select max(DateIn) as iDate from POItem where ItemUID = @p1", dRow["UID"]);
            if (dRSel != null && !globals.IsEmpty(dRSel["iDate"].ToString()))
                dRow["LastOrder"] = globals.GetDate(dRSel["iDate"].ToString()); 

         }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Recomputes an InvenDetail row in memory from its lots and from CustEquip rows linked to it.
    /// After summing the lots, allocations larger than Available are released through
    /// ClearAllocation and the check repeats, at most twice; then JITCOUNT, OnOrder, OnPO and
    /// Quantity are set. SetDetailTotals saves the row.
    /// </summary>
    private static void RecalcInvenDetail(DataRow dRow)
    {
        DataRow dRSel;
        bool done; 
        int iCount;
        List<object> Params = new List<object>();
 
        string mName = "Inventory.RecalcInvenDetail " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            // Reserved, Available and the two value totals come from the lots whose InvenDUID is
            // this detail; each lot's Quantity is multiplied by its own cost and retail.
            dRSel = dbRoutines.getDataRow("Select coalesce(Sum(Available), 0) as Available,  coalesce(sum(Reserved), 0) as Reserved,  coalesce(sum(quantity*ItemCost), 0) as sumcost,  coalesce(sum(quantity*itemretail), 0) as sumretail  from MatDetail  where InvenDUID =@p1 ", dRow["UID"]);
            if (dRSel != null)
            {
                dRow["RESERVED"] = globals.GetDecimal(dRSel["RESERVED"].ToString());
                dRow["AVAILABLE"] = globals.GetDecimal(dRSel["AVAILABLE"].ToString());
                dRow["SUMCOST"] = globals.GetDecimal(dRSel["SUMCOST"].ToString());
                dRow["SUMRETAIL"] = globals.GetDecimal(dRSel["SUMRETAIL"].ToString());
            }
            else
            {
                dRow["RESERVED"] = 0;
                dRow["AVAILABLE"] = 0;
                dRow["SUMCOST"] = 0;
                dRow["SUMRETAIL"] = 0;
            }

            done = true;
            iCount = 0;
            // Example: Available 5 and Allocated 8 gives Unallocated -3, so ClearAllocation is
            // asked to free 3; the second pass re-reads Allocated and stops once Unallocated is
            // not negative. After two passes the loop ends regardless, keeping the figures read in
            // the last pass.
            while (done && iCount < 2)
            {
                Params.Clear();
                Params.Add(dRow["UID"]);
                Params.Add((int)globals.tMatLinkStatus.tMatAllocated);
                dRSel = dbRoutines.getDataRow("Select coalesce(sum(Quantity), 0) as Allocated from CustEquip where InvenDUID = @p1 and LinkStatusCode = @p2", Params);
                if (dRSel != null)
                    dRow["Allocated"] = globals.GetDecimal(dRSel["Allocated"].ToString());
                else
                    dRow["Allocated"] = 0;
                dRow["Unallocated"] = globals.GetDecimal(dRow["Available"].ToString()) - globals.GetDecimal(dRow["Allocated"].ToString());
                if (globals.GetDecimal(dRow["Unallocated"].ToString()) < 0)
                    ClearAllocation(dRow["UID"].ToString(), globals.GetDecimal(dRow["Unallocated"].ToString()) * -1);
                else
                    done = false;

                iCount++;
            }

            // JITCOUNT sums every CustEquip row linked to this detail, whatever its status.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(JITCount), 0) as JITCount from CustEquip where InvenDUID = @p1", dRow["UID"]);
            if (dRSel != null)
                dRow["JITCOUNT"] = globals.GetDecimal(dRSel["JitCount"].ToString());
            else
                dRow["JITCOUNT"] = 0;

            // At detail level OnOrder is the POCount recorded on linked CustEquip rows, unlike the
            // Inventory column of the same name, which comes from PO lines.
            dRSel = dbRoutines.getDataRow("Select coalesce(sum(POCount), 0) as POCount from CustEquip where InvenDUID = @p1", dRow["UID"]);
            if (dRSel != null)
                dRow["OnOrder"] = globals.GetDecimal(dRSel["POCount"].ToString());
            else
                dRow["OnOrder"] = 0;

            Params.Clear();
            Params.Add(dRow["ItemUID"]);
            Params.Add(dRow["LocationUID"]);
            // OnPO comes from open PO lines of the same item delivered to this detail's location;
            // each line adds ordered minus received quantity.
            dRSel = dbRoutines.getDataRow("Select sum(coalesce(a.quantity, 0) - coalesce(a.ActualQty, 0)) as OnOrder from POItem a  where Canceled = 'false' and received = 'false' and a.ItemUID =  @p1 and a.LocationUID = @p2", Params);
            if (dRSel != null)
                dRow["OnPO"] = globals.GetDecimal(dRSel["OnOrder"].ToString());
            else
                dRow["OnPO"] = 0;

            if (globals.GetDecimal(dRow["Available"].ToString()) < 0)
                dRow["Available"] =  dRow["Available"];

            // As for items, Quantity is Reserved plus the Available that was just loaded from the
            // lots.
            dRow["Quantity"] = globals.GetDecimal(dRow["RESERVED"].ToString()) + globals.GetDecimal(dRow["Available"].ToString());
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Inserts a new InvenDetail for an item and returns its UID through result. The location is
    /// LocationUID when given, otherwise the default location of ZoneUID, otherwise the item's
    /// DefaultLocationUID, otherwise the global default; item name, number and description are
    /// copied from the item and all totals start at 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreateInvDetail(string ItemUID, string LocationUID, string ZoneUID, out string result)
    {
        result = "";
        DataRow dRow, dRItem;

        string mName = "Inventory.CreateInvDetail " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(LocationUID) + ", " + globals.QuotedStr(ZoneUID);
        try
        {
            // The item row supplies the default location and the descriptive columns copied below.
            dRItem = dbRoutines.getDataRow("Select * from Inventory where UID = @p1", ItemUID);

            dRow = dbRoutines.NewRec("InvenDetail", "ID");
            dRow["ITEMUID"] = ItemUID;   
            // The UID is taken from the new row before it is inserted, so callers receive the key
            // that InsertRecord will store.
            result = globals.GetString(dRow["UID"].ToString()); 
            
            // LocationUID is tested against an exact empty string while ZoneUID and the item
            // default go through IsEmpty; this chain is repeated in CreateMatDetail, so both pick
            // the same location for the same inputs.
            if (LocationUID != "")
                dRow["LOCATIONUID"] = LocationUID;
            else
                if (!globals.IsEmpty(ZoneUID))
                    dRow["LocationUID"] = dbglobals.GetDefaultLocation(ZoneUID, "");
                else if (!globals.IsEmpty(dRItem["DefaultLocationUID"].ToString()))
                    dRow["LocationUID"] = globals.GetString(dRItem["DefaultLocationUID"].ToString());
                else
                    dRow["LocationUID"] = dbglobals.GetDefaultLocation("", "");  
            dRow["Location"] = dbglobals.GetNameByUID("Location", globals.GetString(dRow["LocationUID"].ToString()));

            dRow["ITEMNAME"] = globals.GetString(dRItem["NAME"].ToString());  
            dRow["ITEMNUM"] = globals.GetString(dRItem["NUMBER"].ToString());  
            dRow["ITEMDESC"] = globals.GetString(dRItem["DESCRIPTION"].ToString());  

            dRow["SUMCOST"] = 0;
            dRow["SUMRETAIL"] = 0;
            dRow["QUANTITY"] = 0;
            dRow["RESERVED"] = 0;
            dRow["AVAILABLE"] = 0;
            dRow["Allocated"] = 0;
            dRow["Unallocated"] = 0;

            dRow["LOCATION"] = dbglobals.GetNameByUID("Location", globals.GetString(dRow["LocationUID"].ToString()));
            // Records which routine and library version wrote the row.
            dRow["EditModule"] = "CreateInvenDetail: " + globals.GetLibVersion();
 
            // The insert fires InvenDetailUpdate, which recomputes the new, still empty detail and
            // refreshes its item.
            dbRoutines.InsertRecord(dRow, "InvenDetail"); 
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Adds stock for an item to a lot: resolves the location, finds or creates the matching
    /// InvenDetail, resolves each descriptive field from the argument, the detail or the item, then
    /// either adds the quantity to an existing MatDetail that matches all resolved fields or
    /// inserts a new one, returning its UID through result. Unknown and non-inventory items leave
    /// result empty with no change. With ForceNew the search is skipped; with a serial number the
    /// search matches on the serial instead of the descriptive fields.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CreateMatDetail(string ItemUID, string ItemNum, string ItemName, string ItemDesc, string LocationUID, string VendorUID, string ConditionUID, string vPartNum, string mPartNum, string Serial, string TransUID, string Shelf, string Bin, decimal available, decimal cost, decimal retail, string dUID, bool ForceNew, string StatusUID, out string result, string ZoneUID, string Hardware, string Software)
    {
        string recSearch;
        string iLocation;
        string ConditionName, InvStatus;
        string iVendor;
        string iShelf, iBin;
        string iItemName, iItemNum, iItemDesc;
        string iNewUID = "";
        string MPartNum = "";
        string iStatusUID, iConditionUID;
        bool newRec;

        List<object> Params = new List<object>();
        result = "";

        DataRow dItem = null;
        DataRow dDetail = null;
        DataRow dMat = null;

        // newRec starts from ForceNew and is decided by the search below only when ForceNew is
        // false.
        newRec = ForceNew; 

        string mName = "Inventory.CreateMatDetail " +
        globals.QuotedStr(ItemUID) + ", " +
        globals.QuotedStr(ItemNum) + ", " +
        globals.QuotedStr(ItemName) + ", " +
        globals.QuotedStr(ItemDesc) + ", " +
        globals.QuotedStr(LocationUID) + ", " +
        globals.QuotedStr(VendorUID) + ", " +
        globals.QuotedStr(ConditionUID) + ", " +
        globals.QuotedStr(vPartNum) + ", " +
        globals.QuotedStr(mPartNum) + ", " +
        globals.QuotedStr(Serial) + ", " +
        globals.QuotedStr(TransUID) + ", " +
        globals.QuotedStr(Shelf) + ", " +
        globals.QuotedStr(Bin) + ", " +
        available.ToString() + ", " +
        cost.ToString() + ", " +
        retail.ToString() + ", " +
        globals.QuotedStr(dUID) + ", " +
        globals.QuotedStr(ForceNew.ToString()) + ", " +
        globals.QuotedStr(StatusUID) + ", " +
        globals.QuotedStr(ZoneUID) + ", " +
        globals.QuotedStr(Hardware) + ", " +
        globals.QuotedStr(Software);
        try
        {
            dItem = dbRoutines.getDataByUID("Inventory", ItemUID);

            // An unknown item or one flagged NonInventory ends here with an empty result and no
            // rows touched.
            if (dItem == null || globals.GetBoolean(dItem["NonInventory"].ToString()))
            {
                result = "";
                return;
            }

            // Same location chain as CreateInvDetail: argument, then zone default, then the item's
            // default, then the global default.
            if (LocationUID != "")
                iLocation = LocationUID;
            else
                if (!globals.IsEmpty(ZoneUID))
                    iLocation = dbglobals.GetDefaultLocation(ZoneUID, "");
                else if (!globals.IsEmpty(dItem["DEFAULTLOCATIONUID"].ToString()))
                    iLocation = globals.GetString(dItem["DEFAULTLOCATIONUID"].ToString());
                else
                    iLocation = dbglobals.GetDefaultLocation("", "");


            //first find a matching detail record and use its locationUID if needed
            if (dUID != "")
                dDetail = dbRoutines.getDataByUID("InvenDetail", dUID);
            // A dUID that points at no detail falls back to the item-and-location search, as does
            // an empty dUID.
            if (dUID == "" || dDetail == null)
            {
                Params.Add(ItemUID);
                Params.Add(iLocation);
                dDetail = dbRoutines.getDataRow("Select * from InvenDetail where ItemUID = @p1 and LocationUID = @p2", Params);
            }

            //if found then use its UID
            if (dDetail != null)
                iNewUID = globals.GetString(dDetail["UID"].ToString());
            else //Create a new InvenDetail record and use its UID
            {
                // CreateInvDetail receives the raw LocationUID and ZoneUID, so it runs the same
                // location chain as above and arrives at iLocation for the new detail.
                CreateInvDetail(ItemUID, LocationUID, ZoneUID, out iNewUID);
                dDetail = dbRoutines.getDataByUID("InvenDetail", iNewUID);
            }

            //Set the data for the new record (MatDetail)
            if (ItemName != "")
                iItemName = ItemName;
            else if (!globals.IsEmpty(dDetail["ITEMNAME"].ToString()))
                iItemName = globals.GetString(dDetail["ITEMNAME"].ToString());
            else
                iItemName = globals.GetString(dItem["NAME"].ToString());

            // Name, number and description each come from the argument when given, else from the
            // detail, else from the item.
            if (ItemNum != "")
                iItemNum = ItemNum;
            else if (!globals.IsEmpty(dDetail["ITEMNUM"].ToString()))
                iItemNum = globals.GetString(dDetail["ITEMNUM"].ToString());
            else
                iItemNum = globals.GetString(dItem["NUMBER"].ToString());
 
            if (ItemDesc != "")
                iItemDesc = ItemDesc;
            else if (!globals.IsEmpty(dDetail["ITEMDESC"].ToString()))
                iItemDesc = globals.GetString(dDetail["ITEMDESC"].ToString());
            else
                iItemDesc = globals.GetString(dItem["DESCRIPTION"].ToString());


            // Vendor, condition, shelf, bin and status skip the detail and fall back straight from
            // the argument to the item's value.
            if (VendorUID != "")
                iVendor = VendorUID;
            else
                iVendor = globals.GetString(dItem["VENDORUID"].ToString());

            if (ConditionUID != "")
                iConditionUID = ConditionUID;
            else
                iConditionUID = globals.GetString(dItem["InvConditionUID"].ToString());

            // The condition text is looked up from the resolved UID so the lot stores both.
            ConditionName = dbglobals.GetNameByUID("InvenCondition", iConditionUID);


            if (Shelf != "")
                iShelf = Shelf;
            else
                iShelf = globals.GetString(dItem["SHELF"].ToString());

            if (Bin != "")
                iBin = Bin;
            else
                 iBin = globals.GetString(dItem["BIN"].ToString());

            // Unlike the others, the manufacturer part number stays empty when neither the
            // argument nor the item has one.
            if (mPartNum != "")
                MPartNum = mPartNum;
            else if (!globals.IsEmpty(dItem["MPARTNUM"].ToString()))
                MPartNum = globals.GetString(dItem["MPARTNUM"].ToString());



            if (StatusUID != "")
                iStatusUID = StatusUID;
            else
                iStatusUID = globals.GetString(dItem["InvStatusUID"].ToString());

            // Status text looked up from the resolved status UID, stored on the lot next to it.
            InvStatus = dbglobals.GetNameByUID("InvenStatus", iStatusUID);  

        
 
            Params.Clear();
            Params.Add(ItemUID);
            Params.Add(iLocation);
            Params.Add(cost);
            Params.Add(retail);

            // Base criteria shared by every search: item, location, unit cost and unit retail,
            // with coalesce so a null column matches an empty string or 0. A lot bought at a
            // different cost or priced at a different retail never absorbs this quantity.
            recSearch = "coalesce(ItemUID, '') = @p1 and coalesce(LocationUID, '') = @p2  and coalesce(ItemCost, 0) = @p3 and coalesce(ItemRetail, 0) = @p4";

            // A serial number identifies a lot on its own, so none of the descriptive fields are
            // added to the search.
            if (Serial != "")
            {
                Params.Add(Serial);
                // Each placeholder is numbered from the list length right after its value is
                // added, so names and values stay in step: after the four base values the serial
                // becomes @p5.
                recSearch = recSearch + " and coalesce(SerialNumber, '') = @p" + Params.Count.ToString();
            }
            else
            {
                // Each non-empty resolved field adds one equality test, and an empty field leaves
                // that column unconstrained; with only a condition and a vendor resolved, they
                // become @p5 and @p6.
                if (iConditionUID != "")
                {
                    Params.Add(iConditionUID);
                    recSearch = recSearch + " and coalesce(InvConditionUID, '') = @p" + Params.Count.ToString();
                }
                if (iStatusUID != "")
                {
                    Params.Add(iStatusUID);
                    recSearch = recSearch + " and coalesce(InvStatusUID, '') = @p" + Params.Count.ToString();
                }
                if (iVendor != "")
                {
                    Params.Add(iVendor);
                    recSearch = recSearch + " and coalesce(VendorUID, '') = @p" + Params.Count.ToString();
                }
                if (iNewUID != "")
                {
                    Params.Add(iNewUID);
                    recSearch = recSearch + " and coalesce(InvenDUID, '') = @p" + Params.Count.ToString();
                }
                if (iShelf != "")
                {
                    Params.Add(iShelf);
                    recSearch = recSearch + " and coalesce(Shelf, '') = @p" + Params.Count.ToString();
                }
                if (iBin != "")
                {
                    Params.Add(iBin);
                    recSearch = recSearch + " and coalesce(Bin, '') = @p" + Params.Count.ToString();
                }
                if (iItemName != "")
                {
                    Params.Add(iItemName);
                    recSearch = recSearch + " and coalesce(ItemName, '') = @p" + Params.Count.ToString();
                }
                if (iItemDesc != "")
                {
                    Params.Add(iItemDesc);
                    recSearch = recSearch + " and coalesce(ItemDesc, '') = @p" + Params.Count.ToString();
                }
                if (iItemNum != "")
                {
                    Params.Add(iItemNum);
                    recSearch = recSearch + " and coalesce(ItemNum, '') = @p" + Params.Count.ToString();
                }
                if (vPartNum != "")
                {
                    Params.Add(vPartNum);
                    recSearch = recSearch + " and coalesce(VPartNum, '') = @p" + Params.Count.ToString();
                }
                if (MPartNum != "")
                {
                    Params.Add(MPartNum);
                    recSearch = recSearch + " and coalesce(mPartNum, '') = @p" + Params.Count.ToString();
                }

                // Without a serial, only lots with no serial number match, so serial-tracked lots
                // never absorb untracked stock.
                recSearch = recSearch + " and (coalesce(len(serialNumber), 0) = 0)";
  
            }
            if (!ForceNew)
            {
                // The first matching lot, if any, is reused and receives the new quantity.
                dMat = dbRoutines.getDataRow("Select * from MatDetail where " + recSearch, Params);
                if (dMat != null)
                    newRec = false;
                else
                    newRec = true;
            }

            if (newRec)
            {
                // A new lot is filled from the item row and then from the detail row, so for
                // shared columns the detail's value wins.
                dMat = dbRoutines.NewRec("MatDetail", "MD");
                dbRoutines.CopyRec(dItem, dMat);
                dbRoutines.CopyRec(dDetail, dMat);
                // Reset to 0 so the addition below leaves the new lot holding exactly the
                // requested amount.
                dMat["available"] = 0;
                dMat["DATEADDED"] = System.DateTime.Now.Date;
                dMat["ITEMUID"] = ItemUID;
                dMat["INVENDUID"] = iNewUID;
            }

            // From here on both a reused and a new lot are overwritten with the resolved values.
            dMat["InvCondition"] = ConditionName;
            dMat["InvConditionUID"] = iConditionUID;

            dMat["InvStatus"] = InvStatus;
            dMat["InvStatusUID"] = iStatusUID;

            dMat["SERIALNUMBER"] = Serial;
            dMat["ITEMCOST"] = cost;
            dMat["ITEMRETAIL"] = retail;
            dMat["ITEMNAME"] = iItemName;
            dMat["ITEMNUM"] = iItemNum;
            dMat["ITEMDESC"] = iItemDesc;
            dMat["VENDORUID"] = iVendor;
            dMat["LOCATIONUID"] = iLocation;
            dMat["TRANSUID"] = TransUID;
            // Quantities accumulate: a matched lot with 3 available receiving 2 ends with 5, while
            // a new lot ends with 2.
            dMat["AVAILABLE"] = globals.GetDecimal(dMat["AVAILABLE"].ToString()) + available;
            dMat["VPARTNUM"] = vPartNum;
            dMat["MPARTNUM"] = MPartNum;
            dMat["Bin"] = iBin;
            dMat["Shelf"] = iShelf;
            dMat["HWVersion"] = Hardware;
            dMat["SWVersion"] = Software;
            dMat["EditModule"] = "AddMatDetail: " + globals.GetLibVersion();
            // result is set before the write; if the write fails the catch block empties it again
            // before rethrowing.
            result = dMat["UID"].ToString();
            // A reused lot is updated through the column list shown and a new one inserted; either
            // write fires MatDetailUpdate, which computes Reserved and Quantity and refreshes the
            // detail and item.
            if (newRec == false)
                dbRoutines.UpdateTable(dMat, "MatDetail", "UID;DATEADDED;ITEMUID;INVENDUID;SERIALNUMBER;ITEMCOST;ITEMRETAIL;ITEMNAME;ITEMNUM;ITEMDESC;VENDORUID;LOCATIONUID;TRANSUID;AVAILABLE;VPARTNUM;MPARTNUM;EditModule;InvCondition;InvConditionUID;InvStatus;InvStatusUID;Shelf;Bin;hwversion;swVersion");
            else
                dbRoutines.InsertRecord(dMat, "MatDetail"); 
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            result = "";
            throw excep;    
        }
    }

    /// <summary>
    /// Writes one InvenTrans row describing a stock movement. It copies the item's current stored
    /// totals, takes the location from the item's default, then the detail, then the linked row,
    /// records qty, action type and texts, and inserts the row. doLink and doMat only appear in the
    /// log name. A missing item still produces a row with zero totals.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddTrans(string ItemUID, string OrderUID, long OrderNumber, decimal qty, int iAction, string LinkStatus, string TransProc, bool doLink, bool doMat, string dUID, string LinkUID)
    {
        DataRow dTrans = null;
        DataRow dItem = null;
        DataRow dDetail = null;
        DataRow dLink = null;

        string mName = "Inventory.AddTrans " +
        globals.QuotedStr(ItemUID) + ", " +
        globals.QuotedStr(OrderUID) + ", " +
        OrderNumber.ToString() + ", " +
        qty.ToString() + ", " +
        iAction.ToString() + ", " +
        globals.QuotedStr(LinkStatus) + ", " +
        globals.QuotedStr(TransProc) + ", " +
        globals.QuotedStr(doLink.ToString()) + ", " +
        globals.QuotedStr(doMat.ToString()) + ", " +
        globals.QuotedStr(dUID) + ", " +
        globals.QuotedStr(LinkUID);

        try
        {  
            //get item data
            dItem = dbRoutines.getDataByUID("Inventory", ItemUID);
            //get detail data
            if (dUID != "")
                dDetail = dbRoutines.getDataByUID("InvenDetail", dUID);
            
            //Begin creating a new record
            dTrans = dbRoutines.NewRec("InvenTrans", "IT");

            //Dates
            dTrans["TRANSDATE"] = DateTime.Now;
            // A new transaction row starts with an edit count of 0.
            dTrans["EDITCOUNT"] = 0;

            //Read Item Data
            if (dItem != null)
            {
                dTrans["ITEMUID"] = globals.GetString(dItem["UID"].ToString());
                dTrans["ITEMNAME"] = globals.GetString(dItem["NAME"].ToString());
                dTrans["ITEMNUM"] = globals.GetString(dItem["NUMBER"].ToString());
                // The location set here is the lowest-priority source; a detail and then a linked
                // row override it below.
                dTrans["LOCATIONUID"] = globals.GetString(dItem["DEFAULTLOCATIONUID"].ToString());
                // The totals copied are whatever the Inventory row holds at the moment of logging;
                // they are not recalculated here.
                dTrans["Quantity"] = globals.GetDecimal(dItem["Quantity"].ToString());
                dTrans["Available"] = globals.GetDecimal(dItem["Available"].ToString());
                dTrans["Reserved"] = globals.GetDecimal(dItem["Reserved"].ToString());
                dTrans["OnOrder"] = globals.GetDecimal(dItem["OnOrder"].ToString());
                dTrans["Sold"] = globals.GetDecimal(dItem["Sold"].ToString());
                dTrans["BO"] = globals.GetDecimal(dItem["OnBO"].ToString());
                dTrans["RMAOut"] = globals.GetDecimal(dItem["RMAOut"].ToString());
                dTrans["JitCount"] = globals.GetDecimal(dItem["JitCount"].ToString());
                dTrans["Allocated"] = globals.GetDecimal(dItem["allocated"].ToString());
                dTrans["UnAllocated"] = globals.GetDecimal(dItem["Unallocated"].ToString());
                
            }
            else
            {
                dTrans["Quantity"] = 0;
                dTrans["Available"] = 0;
                dTrans["Reserved"] = 0;
                dTrans["OnOrder"] = 0;
                dTrans["Sold"] = 0;
                dTrans["BO"] = 0;
                dTrans["RMAOut"] = 0;
                dTrans["JitCount"] = 0;
                dTrans["Allocated"] = 0;
                dTrans["UnAllocated"] = 0;
            }
            // The readable text for the action code is stored next to the numeric code.
            dTrans["TransString"] = globals.TransTypeToStr(iAction);
            //Read detail data
            if (dDetail != null)
            {
                dTrans["INVENDUID"] = globals.GetString(dDetail["UID"].ToString());
                dTrans["LOCATIONUID"] = globals.GetString(dDetail["LOCATIONUID"].ToString());
            }
            //Read mat or custequip data


            if (LinkUID != "")
            {
                // LinkUID is tried first as a CustEquip UID, which also supplies the lot UID
                // through MATDETAILUID, and only when no such row exists as a MatDetail UID.
                dLink = dbRoutines.getDataByUID("CustEquip", LinkUID);
                if (dLink != null)
                {
                    dTrans["CusteqUID"] = globals.GetString(dLink["UID"].ToString());
                    dTrans["LOCATIONUID"] = globals.GetString(dLink["LOCATIONUID"].ToString());
                    dTrans["SERIALNUMBER"] = globals.GetString(dLink["SERIALNUMBER"].ToString());
                    dTrans["MATDETAILUID"] = globals.GetString(dLink["MATDETAILUID"].ToString());   
                }
                else
                {
                    dLink = dbRoutines.getDataByUID("MatDetail", LinkUID);
                    if (dLink != null)
                    {
                        dTrans["MATDETAILUID"] = globals.GetString(dLink["UID"].ToString());   
                        dTrans["LOCATIONUID"] = globals.GetString(dLink["LOCATIONUID"].ToString());
                        dTrans["SERIALNUMBER"] = globals.GetString(dLink["SERIALNUMBER"].ToString());
                    }
                }
            }

            // The location name is resolved from whichever LocationUID was set last.
            dTrans["LOCATION"] = dbglobals.GetNameByUID("Location", globals.GetString(dTrans["LocationUID"].ToString()));
            //misc
            dTrans["TRANSQTY"] = qty; 
            dTrans["TRANSPROC"] = TransProc;
            dTrans["ORDERUID"] = OrderUID;
            dTrans["ORDERNUMBER"] = OrderNumber;
            dTrans["TRANSTYPE"] = iAction;
            dTrans["TRANSSTATUS"] = LinkStatus;
            
            //save the trans
            dbRoutines.InsertRecord(dTrans, "InvenTrans"); 
          }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Same as AddTrans, with one addition: when editWho is the UID of an smpUser row, that UID and
    /// the user's UserName are stored as the editor of the transaction. An unknown editWho leaves
    /// both columns unset.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddInvTrans(string ItemUID, string OrderUID, long OrderNumber, decimal qty, int iAction, string LinkStatus, string TransProc, bool doLink, bool doMat, string dUID, string LinkUID, string editWho)
    {
        DataRow dTrans = null;
        DataRow dItem = null;
        DataRow dDetail = null;
        DataRow dLink = null;
        DataRow dUser = null;

        string mName = "Inventory.AddInvTrans " +
        globals.QuotedStr(ItemUID) + ", " +
        globals.QuotedStr(OrderUID) + ", " +
        OrderNumber.ToString() + ", " +
        qty.ToString() + ", " +
        iAction.ToString() + ", " +
        globals.QuotedStr(LinkStatus) + ", " +
        globals.QuotedStr(TransProc) + ", " +
        globals.QuotedStr(doLink.ToString()) + ", " +
        globals.QuotedStr(doMat.ToString()) + ", " +
        globals.QuotedStr(dUID) + ", " +
        globals.QuotedStr(LinkUID) + ", " +
        globals.QuotedStr(editWho);

        try
        {  
            //get item data
            dItem = dbRoutines.getDataByUID("Inventory", ItemUID);
            //get detail data
            if (dUID != "")
                dDetail = dbRoutines.getDataByUID("InvenDetail", dUID);
            
            //Begin creating a new record
            dTrans = dbRoutines.NewRec("InvenTrans", "IT");

            //Dates
            dTrans["TRANSDATE"] = DateTime.Now;
            dTrans["EDITCOUNT"] = 0;

            //Read Item Data
            if (dItem != null)
            {
                dTrans["ITEMUID"] = globals.GetString(dItem["UID"].ToString());
                dTrans["ITEMNAME"] = globals.GetString(dItem["NAME"].ToString());
                dTrans["ITEMNUM"] = globals.GetString(dItem["NUMBER"].ToString());
                dTrans["LOCATIONUID"] = globals.GetString(dItem["DEFAULTLOCATIONUID"].ToString());
                dTrans["Quantity"] = globals.GetDecimal(dItem["Quantity"].ToString());
                dTrans["Available"] = globals.GetDecimal(dItem["Available"].ToString());
                dTrans["Reserved"] = globals.GetDecimal(dItem["Reserved"].ToString());
                dTrans["OnOrder"] = globals.GetDecimal(dItem["OnOrder"].ToString());
                dTrans["Sold"] = globals.GetDecimal(dItem["Sold"].ToString());
                dTrans["BO"] = globals.GetDecimal(dItem["OnBO"].ToString());
                dTrans["RMAOut"] = globals.GetDecimal(dItem["RMAOut"].ToString());
                dTrans["JitCount"] = globals.GetDecimal(dItem["JitCount"].ToString());
                dTrans["Allocated"] = globals.GetDecimal(dItem["allocated"].ToString());
                dTrans["UnAllocated"] = globals.GetDecimal(dItem["Unallocated"].ToString());
                
            }
            else
            {
                dTrans["Quantity"] = 0;
                dTrans["Available"] = 0;
                dTrans["Reserved"] = 0;
                dTrans["OnOrder"] = 0;
                dTrans["Sold"] = 0;
                dTrans["BO"] = 0;
                dTrans["RMAOut"] = 0;
                dTrans["JitCount"] = 0;
                dTrans["Allocated"] = 0;
                dTrans["UnAllocated"] = 0;
            }
            dTrans["TransString"] = globals.TransTypeToStr(iAction);
            //Read detail data
            if (dDetail != null)
            {
                dTrans["INVENDUID"] = globals.GetString(dDetail["UID"].ToString());
                dTrans["LOCATIONUID"] = globals.GetString(dDetail["LOCATIONUID"].ToString());
            }
            //Read mat or custequip data


            if (LinkUID != "")
            {
                dLink = dbRoutines.getDataByUID("CustEquip", LinkUID);
                if (dLink != null)
                {
                    dTrans["CusteqUID"] = globals.GetString(dLink["UID"].ToString());
                    dTrans["LOCATIONUID"] = globals.GetString(dLink["LOCATIONUID"].ToString());
                    dTrans["SERIALNUMBER"] = globals.GetString(dLink["SERIALNUMBER"].ToString());
                    dTrans["MATDETAILUID"] = globals.GetString(dLink["MATDETAILUID"].ToString());   
                }
                else
                {
                    dLink = dbRoutines.getDataByUID("MatDetail", LinkUID);
                    if (dLink != null)
                    {
                        dTrans["MATDETAILUID"] = globals.GetString(dLink["UID"].ToString());   
                        dTrans["LOCATIONUID"] = globals.GetString(dLink["LOCATIONUID"].ToString());
                        dTrans["SERIALNUMBER"] = globals.GetString(dLink["SERIALNUMBER"].ToString());
                    }
                }
            }

            dTrans["LOCATION"] = dbglobals.GetNameByUID("Location", globals.GetString(dTrans["LocationUID"].ToString()));
            //misc
            dTrans["TRANSQTY"] = qty; 
            dTrans["TRANSPROC"] = TransProc;
            dTrans["ORDERUID"] = OrderUID;
            dTrans["ORDERNUMBER"] = OrderNumber;
            dTrans["TRANSTYPE"] = iAction;
            dTrans["TRANSSTATUS"] = LinkStatus;

            // Looked up after all other columns are filled, so a missing user only skips the two
            // editor columns.
            dUser = dbRoutines.getDataByUID("smpUser", editWho);
            if (dUser != null)
            {
                dTrans["EditUID"] = editWho;
                dTrans["WhoEdit"] = dUser["UserName"];
            }

            //save the trans
            dbRoutines.InsertRecord(dTrans, "InvenTrans"); 
          }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Sets up to five retail prices from the item's cost, each as Cost times (1 + markup / 100)
    /// when its USEMARKUP flag is on; a cost of 20 with a markup of 25 gives 25. Disabled levels
    /// keep their current value, and nothing is saved here.
    /// </summary>
    private static void CalcInventoryMarkup(DataRow dRow)
    {
        decimal Cost;    

        string mName = "Inventory.CalcInventoryMarkup " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            Cost = globals.GetDecimal(dRow["COST"].ToString());

            if (globals.GetBoolean(dRow["USEMARKUP1"].ToString()))
                dRow["RETAIL1"] = Cost * (1 + (globals.GetDecimal(dRow["MARKUP1"].ToString()) / 100));

            if (globals.GetBoolean(dRow["USEMARKUP2"].ToString()))
                dRow["RETAIL2"] = Cost * (1 + (globals.GetDecimal(dRow["MARKUP2"].ToString()) / 100));

            if (globals.GetBoolean(dRow["USEMARKUP3"].ToString()))
                dRow["RETAIL3"] = Cost * (1 + (globals.GetDecimal(dRow["MARKUP3"].ToString()) / 100));

            if (globals.GetBoolean(dRow["USEMARKUP4"].ToString()))
                dRow["RETAIL4"] = Cost * (1 + (globals.GetDecimal(dRow["MARKUP4"].ToString()) / 100));

            if (globals.GetBoolean(dRow["USEMARKUP5"].ToString()))
                dRow["RETAIL5"] = Cost * (1 + (globals.GetDecimal(dRow["MARKUP5"].ToString()) / 100));
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Receives stock for an item: stamps LastReceived when the quantity is not zero, replaces the
    /// cost when updateCost is set and the item does not forbid it, recomputes the markup prices
    /// when AUTOMARKUP is on, and saves these columns. For an inventory item with CreateDetail it
    /// also adds the quantity to a lot through CreateMatDetail and logs the receipt; result holds
    /// that lot's UID or stays empty.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void AddToInventory(string aUID, string aSerial, string aLocation, string OrderUID, long OrderNumber, decimal aQuantity, decimal aCost, int iAction, string dUID, bool CreateDetail, string ConditionUID, string vendorUID, string shelf, string bin, string vPartNum, string mPartNum, string StatusUID, out string result, string ZoneUID, bool updateCost)
    {
        bool addedSerial;
        DataRow dRow = null;

        result = "";
        string mName = "Inventory.AddToInventory " +
        globals.QuotedStr(aUID) + ", " +
        globals.QuotedStr(aSerial) + ", " +
        globals.QuotedStr(aLocation) + ", " +
        globals.QuotedStr(OrderUID) + ", " +
        OrderNumber.ToString() + ", " +
        aQuantity.ToString() + ", " +
        aCost.ToString() + ", " +
        iAction.ToString() + ", " +
        globals.QuotedStr(dUID) + ", "+
        globals.QuotedStr(CreateDetail.ToString()) + ", " +
        globals.QuotedStr(ConditionUID) + ", " +
        globals.QuotedStr(vendorUID) + ", " +
        globals.QuotedStr(shelf) + ", " +
        globals.QuotedStr(bin) + ", " +
        globals.QuotedStr(vPartNum) + ", " +
        globals.QuotedStr(mPartNum) + ", " +
        globals.QuotedStr(StatusUID) + ", " +
        globals.QuotedStr(ZoneUID) + ", " +
        globals.QuotedStr(updateCost.ToString());

        try
        {  
            dRow = dbRoutines.getDataByUID("Inventory", aUID);


            if (aQuantity != 0)
            {
                // Stamped with today's date only for a real receipt; a zero-quantity call leaves
                // LastReceived alone.
                dRow["LASTRECEIVED"] = DateTime.Now.Date;
                dRow["LastReceived"] = globals.GetDate(dRow["LastReceived"].ToString());
            }

            // NoCostUpdate on the item overrides updateCost.
            if (updateCost && !globals.GetBoolean(dRow["NoCostUpdate"].ToString()))
                dRow["COST"] = aCost;

            // Runs after the cost update so the retail prices follow the new cost.
            if (globals.GetBoolean(dRow["AUTOMARKUP"].ToString()))
                CalcInventoryMarkup(dRow);

            // All seven columns are written whether or not they changed.
            dbRoutines.UpdateTable(dRow, "Inventory", "LastReceived;Cost;Retail1;Retail2;Retail3;Retail4;Retail5");

            //Are we sending a serial number
            addedSerial = false;
            // A serial number is passed to CreateMatDetail as ForceNew, so each serialized receipt
            // becomes a lot of its own.
            if (aSerial !="")
                addedSerial = true;

            //do we need to create a detail from it
            if (CreateDetail && !globals.GetBoolean(dRow["NonInventory"].ToString()))
            {
                // Retail for the lot is RETAIL1 as it stands after the markup step, so a new cost
                // with AUTOMARKUP also moves the lot's retail; since lot matching compares cost
                // and retail, a price change starts a new lot.
                CreateMatDetail(aUID, "", "", "", aLocation, vendorUID, ConditionUID, vPartNum, mPartNum, aSerial, OrderUID, shelf, bin, aQuantity, aCost, globals.GetDecimal(dRow["RETAIL1"].ToString()), dUID, addedSerial, StatusUID, out result, ZoneUID, "", "");           
                // The lot UID is passed as LinkUID, so AddTrans takes the lot's location and
                // serial; the empty dUID leaves the detail step out.
                AddTrans(aUID, OrderUID, OrderNumber, aQuantity, iAction, "", "Create Mat Detail", false, true, "", result);
            }
        }     
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Subtracts aQuantity from one lot's Available, where aUID is a MatDetail UID, and logs the
    /// removal as a reconciliation with the lot's detail and the lot itself. Unlike
    /// DepleteInventory, the amount is not compared with Available first. An unknown UID changes
    /// nothing.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void RemoveFromInventory(string aUID, decimal aQuantity, int iAction)
    {
        DataRow dMatDetail;
        List<Object> PUIDs = new List<object>();

        string mName = "Inventory.UpdateInventoryCodes " + globals.QuotedStr(aUID) + ", " + aQuantity.ToString() + ", " + iAction.ToString(); 
        try
        { 
            dMatDetail = dbRoutines.getDataByUID("MatDetail", aUID);
            if (dMatDetail != null)
            {
                PUIDs.Add(aQuantity);
                PUIDs.Add(aUID);

                // The subtraction happens in SQL against the stored value, and the update fires
                // MatDetailUpdate, which recomputes the lot and its detail.
                dbRoutines.execQuery("Update MatDetail set Available = Available - @p1  where UID = @p2", PUIDs);          
            
                // The quantity is logged as passed, positive; the lot's item and detail are read
                // from the row fetched before the update.
                AddTrans(globals.GetString(dMatDetail["ItemUID"].ToString()), "", 0, aQuantity, iAction, "Reconciliation", "Removed from Inventory", false, true, globals.GetString(dMatDetail["INVENDUID"].ToString()), aUID);
            }
        }  
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Refreshes the name columns of an Inventory row from their UID columns and returns the list
    /// of columns it set, each followed by ";". Six names are filled through UpdateCodeValues from
    /// three index-aligned lists of code column, UID column and source table; TaxGroupName and
    /// FullClassName are set directly. The result is
    /// "SMPSystem;ItemGroup;Vendor;DefaultLocation;CountCycle;Class;TaxGroupName;FullClassName;".
    /// </summary>
    private static string UpdateInventoryCodes(DataRow dRow)
    {
        string retStr;
        string del = "";

        List<string> Codes = new List<string>();
        List<string> ID = new List<string>();
        List<string> TName = new List<string>();

        string mName = "Inventory.UpdateInventoryCodes " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            Codes.Add("SMPSystem");
            ID.Add("SMPSystemUID");
            TName.Add("SMPSystem");

            Codes.Add("ItemGroup");
            ID.Add("GroupUID");
            TName.Add("InvenGroup");

            Codes.Add("Vendor");
            ID.Add("VendorUID");
            TName.Add("Vendor");

            Codes.Add("DefaultLocation");
            ID.Add("DefaultLocationUID");
            TName.Add("Location");

            Codes.Add("CountCycle");
            ID.Add("CountCycleUID");
            TName.Add("InvFreqs");

            Codes.Add("Class");
            ID.Add("ClassUID");
            TName.Add("Classes");

            // This loop must stay before the two later additions: Codes gains two more entries but
            // ID and TName do not, so running it afterwards would index past their end.
            for (int iItem = 0; iItem < Codes.Count; iItem++)
                dbglobals.UpdateCodeValues(dRow, Codes[iItem], ID[iItem], TName[iItem]);

            Codes.Add("TaxGroupName");
            retStr = dbglobals.GetNameByUID("TaxGroup", globals.GetString(dRow["TaxGroupUID"].ToString()));
            // TaxGroupUID may refer to a TaxGroup or to a tax code, so an empty name from the
            // first table triggers a lookup in TaxCodes.
            if (retStr == "")
                retStr = dbglobals.GetNameByUID("TaxCodes", globals.GetString(dRow["TaxGroupUID"].ToString()));
            dRow["TaxGroupName"] = retStr;

            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            Codes.Add("FullClassName");

            retStr = "";

            // Joins the names with ";" and adds a final ";" so SetTotals can append GetFList
            // directly.
            for (int iItem = 0; iItem < Codes.Count; iItem++)
            {
                retStr = retStr + del + Codes[iItem];
                del = ";";
            }
            retStr = retStr + ";";

            return retStr;
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }   
    }
    /// <summary>
    /// Refreshes the Location name of an InvenDetail row from LocationUID and returns "Location;",
    /// using the same three-list pattern as UpdateInventoryCodes.
    /// </summary>
    private static string UpdateDetailCodes(DataRow dRow)
    {
        string retStr;
        string del = "";

        List<string> Codes = new List<string>();
        List<string> ID = new List<string>();
        List<string> TName = new List<string>();

        string mName = "Inventory.UpdateDetailCodes " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {     
            Codes.Add("Location");
            ID.Add("LocationUID");
            TName.Add("Location");
               
            for (int iItem = 0; iItem < Codes.Count; iItem++)
                dbglobals.UpdateCodeValues(dRow, Codes[iItem], ID[iItem], TName[iItem]);

             retStr = "";

            for (int iItem = 0; iItem < Codes.Count; iItem++)
            {
                retStr = retStr + del + Codes[iItem];
                del = ";";
            }
            retStr = retStr + ";";

            return retStr;
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }   
    }
    /// <summary>
    /// Refreshes VendorName, Zone and SMPSystem on a VendItem row from their UID columns and
    /// returns "VendorName;Zone;SMPSystem;", which VendItemUpdate trims before saving.
    /// </summary>
    private static string UpdateVICodes(DataRow dRow)
    {
        string retStr;
        string del = "";

        List<string> Codes = new List<string>();
        List<string> ID = new List<string>();
        List<string> TName = new List<string>();

        string mName = "Inventory.UpdateVICodes " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {     
            Codes.Add("VendorName");
            ID.Add("VendorUID");
            TName.Add("Vendor");

            Codes.Add("Zone");
            ID.Add("ZoneUID");
            TName.Add("Zones");

            Codes.Add("SMPSystem");
            ID.Add("SMPSystemUID");
            TName.Add("SMPSystem");

            for (int iItem = 0; iItem < Codes.Count; iItem++)
                dbglobals.UpdateCodeValues(dRow, Codes[iItem], ID[iItem], TName[iItem]);

             retStr = "";

            for (int iItem = 0; iItem < Codes.Count; iItem++)
            {
                retStr = retStr + del + Codes[iItem];
                del = ";";
            }
            retStr = retStr + ";";

            return retStr;
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }   
    }

    /// <summary>
    /// Removes one InvenDetail, given by aUID, together with all its lots, and logs the stock that
    /// disappeared. Nothing happens when the detail does not exist.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void DeleteFromInventory(string aUID, string TransProc)
    {
        decimal toRemove;
        DataRow dTemp;

        string mName = "Inventory.DeleteFromInventory " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(TransProc);
        try
        {  
            dTemp = dbRoutines.getDataRow("Select ItemUID, Available from InvenDetail where UID = @p1", aUID);
            if (dTemp != null)
            {
                // Read before any delete: a detail with 12 available is logged as -12.
                toRemove = globals.GetDecimal(dTemp["AVAILABLE"].ToString()) * -1;

                // Lots go first; their delete fires MatDetailUpdate while the detail still exists,
                // then the detail itself is deleted, which fires InvenDetailUpdate and refreshes
                // the item.
                dbRoutines.execQuery("Delete from MatDetail where InvenDUID = @p1", aUID);
                dbRoutines.execQuery("Delete from InvenDetail where UID = @p1", aUID);

                // aUID is passed as the detail UID even though that row has just been deleted.
                AddTrans(globals.GetString(dTemp["ItemUID"].ToString()), "", 0, toRemove, (int)globals.tTransType.ttDeleteFromInventory, TransProc, "Delete From Inventory", false, false, aUID, "");
            }


        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Returns a CustEquip line to stock at tLocation as a lot, keeping its serial, vendor,
    /// condition, status, zone, cost and retail. The quantity is QUANTITY minus JITCOUNT minus
    /// POCOUNT, so 10 - 3 - 2 puts 5 back. result holds the lot UID, or stays empty when the
    /// CustEquip row or its item is missing; the CustEquip row itself is not changed here.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void TransferDeliveredIn(string tLocation, string CustEQUID, out string result)
    {
        DataRow dCustEQ;
        DataRow dItem = null;
        result = "";

        string mName = "Inventory.TransferDeliveredIn " + globals.QuotedStr(tLocation) + ", " + globals.QuotedStr(CustEQUID);
        try
        {
          dCustEQ = dbRoutines.getDataByUID("CustEQUIP", CustEQUID);
          if (dCustEQ != null)
            dItem = dbRoutines.getDataByUID("Inventory", dCustEQ["ITEMUID"].ToString());
          
          if (dItem != null)
          {
            CreateMatDetail(globals.GetString(dCustEQ["ITEMUID"].ToString()), "", "", "", tLocation, globals.GetString(dCustEQ["VENDORUID"].ToString()), globals.GetString(dCustEQ["InvConditionUID"].ToString()), "", "", globals.GetString(dCustEQ["SERIALNUMBER"].ToString()), "", "", "", (globals.GetDecimal(dCustEQ["QUANTITY"].ToString())) - globals.GetDecimal(dCustEQ["JITCOUNT"].ToString()) - globals.GetDecimal(dCustEQ["POCOUNT"].ToString()), globals.GetDecimal(dCustEQ["ITEMCOST"].ToString()), globals.GetDecimal(dCustEQ["ITEMRETAIL"].ToString()), "", false, globals.GetString(dCustEQ["InvStatusUID"].ToString()), out result, dCustEQ["ZoneUID"].ToString(), "", "");
          }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Rebuilds every InvenDetail and MatDetail from CustEquip rows with issued, sold or invoiced
    /// status while the triggers of the four tables are disabled, then recomputes detail and item
    /// totals and logs one recalculation per item. All existing details, lots and transactions are
    /// deleted first, so the lots that result hold only what this rebuild derives.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void RecreateInventory()
    {
        //add variable declarations
        string DUID, iItemNum, iItemName, iItemDesc;
        string iMPartNum, iVenPartNum, iShelf, iBin;
        decimal cost, retail;
        globals.tMatLinkStatus nStatus;
        decimal sold, UPQty;
        string result;
       
        DataRow dItem = null;
        DataSet dNewMat = null;
        DataRow dNMat = null;
        DataRow dNSvc = null;

        DataRow dInDetail = null;
        DataSet dNewDetail = null;
        DataRow dNDetail = null;

        DataRow dReserved;

        List<object> Params = new List<object>();

        string mName = "Inventory.RecreateInventory ";
        try
        {
            //go through custequip joining with service, install and invoice, filter orders with linkstatuscode 1, 5 or 6
            dbRoutines.ExecQuery("Disable Trigger all on Inventory");
            // With triggers off, the bulk deletes and the many inserts below do not cascade per
            // row; they are switched back on in stages at the end.
            dbRoutines.ExecQuery("Disable Trigger all on InvenDetail");
            dbRoutines.ExecQuery("Disable Trigger all on MatDetail");
            dbRoutines.ExecQuery("Disable Trigger all on CustEQuip");

            // Clears all details, lots and the whole transaction log before rebuilding.
            dbRoutines.ExecQuery("Delete from InvenDetail");
            dbRoutines.ExecQuery("Delete from MatDetail");
            dbRoutines.ExecQuery("Delete from InvenTrans");
            // Rows with LinkStatusCode 13 are set to code 9 with JitCount equal to their Quantity,
            // before the selection below runs.
            dbRoutines.ExecQuery("update custequip set linkstatuscode = 9, linkStatus = 'Has Jit', jitCount = quantity where linkstatuscode = 13");

            // The selection below keeps only CustEquip rows in one of these three statuses.
            Params.Add((int)globals.tMatLinkStatus.tMatIssued);
            Params.Add((int)globals.tMatLinkStatus.tMatSold);
            Params.Add((int)globals.tMatLinkStatus.tMatInvoiced);

            
            // Only rows that carry both an item and an order-material UID can be rebuilt.
            dNewMat = dbRoutines.getDataSet("Select * from CustEquip where coalesce(Len(ItemUID), 0) > 0 and coalesce(len(MatUID), 0) > 0 and  ((Linkstatuscode = @p1) or  (Linkstatuscode = @p2) or  (Linkstatuscode = @p3))", Params);
            foreach (DataRow dMat in dNewMat.Tables["Table"].Rows)
            {
                //loop through the records
                iItemName = "";
                iItemNum = "";
                iItemDesc = "";
                retail = 0;
                sold = 0;
                UPQty = 0;
                nStatus = (globals.tMatLinkStatus)globals.GetInt(dMat["LINKSTATUSCODE"].ToString());
                iMPartNum = "";
                iVenPartNum = "";
                iShelf = "";
                iBin = "";
                cost = 0;

                // A row is skipped when its item, its order-material row or its order cannot be
                // found.
                dItem = dbRoutines.getDataByUID("Inventory", dMat["ItemUID"].ToString());
                if (dItem == null) // item must be a service and skip
                    continue;
                dNMat = dbRoutines.getDataByUID("OrderMat", dMat["MATUID"].ToString());
                if (dNMat == null)
                    continue;

                iItemName = dNMat["ITEMNAME"].ToString();
                iItemNum = dNMat["ITEMNUM"].ToString();
                iItemDesc = dNMat["ITEMDESC"].ToString();
                retail = globals.GetDecimal(dNMat["RETAIL"].ToString());

                // The order is looked up in Service, then Invoice, then Install.
                dNSvc = dbRoutines.getDataByUID("Service", dMat["ORDERUID"].ToString());
                if (dNSvc == null)
                    dNSvc = dbRoutines.getDataByUID("Invoice", dMat["ORDERUID"].ToString());
                if (dNSvc == null)
                    dNSvc = dbRoutines.getDataByUID("Install", dMat["ORDERUID"].ToString());

                if (dNSvc == null)
                    continue;
                  
                // A PO line tied to this CustEquip row supplies part numbers, cost, shelf and bin;
                // without one they come from the CustEquip row, which gives no vendor part number.
                dNMat = dbRoutines.getDataRow("Select * from POItem where CustEQUID = @p1", dMat["UID"]);
                if (dNMat != null)
                {
                    iMPartNum = dNMat["MPARTNUM"].ToString(); 
                    iVenPartNum = dNMat["VPARTNUM"].ToString(); 
                    cost = globals.GetDecimal(dNMat["ITEMCOST"].ToString());
                    iShelf = dNMat["SHELF"].ToString();
                    iBin = dNMat["BIN"].ToString();
                }
                else
                {
                    iMPartNum = dMat["MPARTNUM"].ToString();
                    cost = globals.GetDecimal(dMat["ITEMCOST"].ToString());
                    iShelf = dMat["SHELF"].ToString();
                    iBin = dMat["BIN"].ToString();
                    cost = globals.GetDecimal(dMat["ITEMCOST"].ToString());

                }

                // For sold or invoiced rows, the quantity counted as sold is Quantity minus
                // JITCOUNT and POCOUNT, so 10 - (2 + 1) adds 7 to the item's Sold.
                if (nStatus == globals.tMatLinkStatus.tMatInvoiced || nStatus == globals.tMatLinkStatus.tMatSold)
                    sold = globals.GetDecimal(dMat["QUANTITY"].ToString()) - (globals.GetDecimal(dMat["JITCOUNT"].ToString()) + globals.GetDecimal(dMat["POCOUNT"].ToString()));
  
 
                //Get the InvenDetail for this item & location (create if needed)
                Params.Clear();
                Params.Add(dMat["ITEMUID"]);
                Params.Add(dMat["LOCATIONUID"]);
 
                // The detail for the row's item and location is reused or created.
                dInDetail = dbRoutines.getDataRow("Select * from InvenDetail where ItemUID = @p1  and LocationUID = @p2", Params);
                if (dInDetail == null)
                    CreateInvDetail(dMat["ITEMUID"].ToString(), dMat["LOCATIONUID"].ToString(), dMat["ZoneUID"].ToString(), out DUID);                
                else 
                    DUID = dInDetail["UID"].ToString();
 
 

                //Create a MatDetail record unless there is already one there
                dNDetail = null;
                // Starts from the row's recorded lot UID; since all lots were deleted, it is found
                // only when an earlier row in this loop already created a lot under that UID.
                result = dMat["MatDetailUID"].ToString();
                if (!globals.IsEmpty(dMat["MatDetailUID"].ToString()))
                    dNDetail = dbRoutines.getDataByUID("MatDetail", dMat["MatDetailUID"].ToString());

                if (dNDetail == null)
                {
                    // UPQty is 0, so lots are created or matched without adding stock; they exist
                    // to carry the links whose reserved quantity is computed below.
                    CreateMatDetail(dMat["ITEMUID"].ToString(), iItemNum, iItemName, iItemDesc, dMat["LOCATIONUID"].ToString(), dMat["VENDORUID"].ToString(), "", iVenPartNum, iMPartNum, dMat["SERIALNUMBER"].ToString(), dMat["ORDERUID"].ToString(), iShelf, iBin, UPQty, cost, retail, DUID, false, "", out result, "", "", "");
                    // The new lot's UID is replaced with the UID the CustEquip row already
                    // records, so existing links resolve without touching CustEquip.
                    if (!globals.IsEmpty(dMat["MatDetailUID"].ToString()))
                    {
                        Params.Clear();
                        Params.Add(dMat["MatDetailUID"]);
                        Params.Add(result);
                        dbRoutines.execQuery("update matdetail set uid = @p1 where uid = @p2", Params);
                        result = dMat["MATDETAILUID"].ToString();
                    }
                }
 

                Params.Clear();
                Params.Add((int)globals.tMatLinkStatus.tMatIssued);
                Params.Add(result);

                // Reserved is the quantity of CustEquip rows with the issued status linked to this
                // lot.
                dReserved = dbRoutines.getDataRow("Select coalesce(sum(Quantity), 0) as Reserved from CustEquip where LinkStatusCode =  @p1 and MatDetailUID = @p2", Params);                
                dNDetail = dbRoutines.getDataByUID("MatDetail", result);
                if (dReserved != null)
                    dNDetail["Reserved"] = globals.GetDecimal(dReserved["Reserved"].ToString());
                else
                    dNDetail["Reserved"] = 0;

                if (globals.GetDecimal(dNDetail["Available"].ToString()) < 0)
                    dNDetail["Available"] = dNDetail["Available"];

                // Quantity is Available plus Reserved, done here by hand because the MatDetail
                // trigger is disabled.
                dNDetail["QUANTITY"] = globals.GetDecimal(dNDetail["AVAILABLE"].ToString()) + globals.GetDecimal(dNDetail["RESERVED"].ToString());

                dNDetail["Location"] = dbglobals.GetNameByUID("Location", dNDetail["LocationUID"].ToString());
                dNDetail["InvStatus"] = dbglobals.GetNameByUID("InvenStatus", dNDetail["InvStatusUID"].ToString()); 
                dNDetail["InvCondition"] = dbglobals.GetNameByUID("InvenCondition", dNDetail["InvConditionUID"].ToString());

                // Same columns the MatDetail trigger would have saved.
                dbRoutines.UpdateTable(dNDetail, "MatDetail", "Quantity;Reserved;available;Location;invStatus;invCondition;InvenDUID");

                if (sold != 0)
                {
                    dItem["SOLD"] = globals.GetDecimal(dItem["SOLD"].ToString()) + sold;
                    dbRoutines.UpdateTable(dItem, "Inventory", "Sold");
                }
            }
            //go through InvenDetail recalculating quantities

            dNewDetail = dbRoutines.GetDataSet("Select * from InvenDetail");
            // doMaster is false so details do not refresh items one by one; the item loop below
            // does that once per item.
            foreach (DataRow dDetail in dNewDetail.Tables["Table"].Rows)
                SetDetailTotals(dDetail, null, false, false);        

            // The Inventory trigger is re-enabled before items are updated, while the detail and
            // lot triggers stay off until the end.
            dbRoutines.ExecQuery("Enable Trigger all on Inventory");
            //Go through Inventory  and recalculate the quantities
            dNewDetail = dbRoutines.GetDataSet("Select * from Inventory");
            foreach (DataRow dDetail in dNewDetail.Tables["Table"].Rows)
            {
                // Each item is stamped with today as its last adjustment before its totals are
                // recomputed.
                dDetail["LASTADJUSTMENT"] = DateTime.Now.Date;
                dDetail["LastAdjustment"] = globals.GetDate(dDetail["LastAdjustment"].ToString());

                dbRoutines.UpdateTable(dDetail, "Inventory", "LastAdjustment");  
                // Recomputes the item from the rebuilt details and lots and saves it.
                SetTotals(dDetail);

                AddTrans(dDetail["UID"].ToString(), "", -10, 0, (int)globals.tTransType.ttDetailRecalced, "", "Details recreated", false, false, "", "");
            }
            // Remaining triggers are enabled only after all rebuilding writes are done.
            dbRoutines.ExecQuery("Enable Trigger all on InvenDetail");
            dbRoutines.ExecQuery("Enable Trigger all on MatDetail");
            dbRoutines.ExecQuery("Enable Trigger all on CustEQuip");
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }

    }
    /// <summary>
    /// Sets result when the item's stored Available is below qty: 3 available and qty 5 gives true.
    /// A missing item gives false.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure] 
    public static void CheckForJit(string ItemUID, decimal qty, out bool result)
    {
        DataRow dRow = null;

        string mName = "Inventory.CheckForJit " + globals.QuotedStr(ItemUID) + ", " + qty.ToString();
        try
        {
            dRow = dbRoutines.getDataRow("Select Available from Inventory where UID = @p1", ItemUID);
            
            result = false;
            if (dRow != null)
                result = globals.GetDecimal(dRow["Available"].ToString()) < qty; 
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Finds CustEquip rows with LinkStatusCode 1 whose MatDetailUID matches no lot, ensures a
    /// detail exists for each row's item and location, creates a zero-quantity lot with the row's
    /// descriptive fields and cost, and points the row at it. A null MatDetailUID is not selected,
    /// because NOT IN yields unknown for null.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure] 
    public static void RecreateMissing()
    {
        DataSet dData = null;
        DataRow dDetail = null;
        List<Object> Params = new List<object>();
        string DUID, newMatUID;

        string mName = "Inventory.RecreateMissing ";
        try
        {
            dData = dbRoutines.GetDataSet("select * from custequip where linkstatuscode = 1 and matDetailUID not in (select UID from matdetail)");
            foreach (DataRow dRow in dData.Tables["Table"].Rows)
            {
                Params.Clear();
                Params.Add(dRow["ITEMUID"]);
                Params.Add(dRow["LOCATIONUID"]);
                // The detail found or created is passed to CreateMatDetail so the lot lands under
                // it.
                dDetail = dbRoutines.getDataRow("Select * from InvenDetail where ItemUID = @p1 and LocationUID = @p2", Params);
                if (dDetail == null)
                    CreateInvDetail(dRow["ITEMUID"].ToString(), dRow["LOCATIONUID"].ToString(), dRow["ZoneUID"].ToString(), out DUID);     
                else 
                    DUID = dDetail["UID"].ToString();
 
                // Quantity 0 and ForceNew false: a matching existing lot may be reused instead of
                // a new one being created.
                CreateMatDetail(dRow["ITEMUID"].ToString(), dRow["ItemNum"].ToString(), dRow["ItemName"].ToString(), dRow["ItemDesc"].ToString(), dRow["LOCATIONUID"].ToString(), dRow["VENDORUID"].ToString(), "", "", "", dRow["SERIALNUMBER"].ToString(), dRow["ORDERUID"].ToString(), dRow["Shelf"].ToString(), dRow["Bin"].ToString(), 0, globals.GetDecimal(dRow["itemCost"].ToString()), globals.GetDecimal(dRow["itemRetail"].ToString()), DUID, false, "", out newMatUID, dRow["ZoneUID"].ToString(), "", "");

                // The row is relinked to whichever lot CreateMatDetail returned.
                dRow["MATDETAILUID"] = newMatUID;
                dbRoutines.UpdateTable(dRow, "CustEquip", "MatDetailUID");
            }
        }    
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

   /// <summary>
   /// Moves a lot holding reserved stock, or part of it, to tLocation and relinks the CustEquip
   /// rows listed in aList. When the lot's Quantity exceeds fQty, the moved part is split off into
   /// a lot at tLocation; otherwise the whole lot moves. result is the resulting lot UID, or "-1"
   /// when MatDUID is not found.
   /// </summary>
   [Microsoft.SqlServer.Server.SqlProcedure] 
    public static void TransferReserved(string fLocation, string tLocation, decimal fQty, string MatDUID, string OrderUID, long OrderNumber, out string result, string aList)
    {     
        result = "-1";
        string newMatDUID;
        DataRow dMatDetail = null;
        DataRow dDetail = null;
        // aList holds CustEquip UIDs separated by ";"; an empty string gives one empty entry,
        // which matches only a row whose UID is empty.
        string[] oList = aList.Split(';');
        List<string> cList = new List<string>();
        List<Object> Params = new List<object>();
        string nDUID = "";

        string mName = "Inventory.TransferReserved " +
            globals.QuotedStr(fLocation) + ", " +
            globals.QuotedStr(tLocation) + ", " +
            fQty.ToString() + ", " +
            globals.QuotedStr(MatDUID) + ", " +
            globals.QuotedStr(OrderUID) + ", " +
            OrderNumber.ToString() + ", " +
            globals.QuotedStr(aList);
        try
        {
            //The MatDetail item is allocated and needs to be changed location, 
            //Need to see if there is an invenDetail for iItem and iLocation
            //If not create one
            //Need to see what allocations are assigned to the mat detail item.  This should match the vlause passed in (reserved), of it is higher, we need the funcation
            //that splits the mat detail:  

            dMatDetail = dbRoutines.getDataByUID("MatDetail", MatDUID);
            if (dMatDetail != null)
            {
                Params.Add(dMatDetail["ItemUID"]);
                Params.Add(tLocation);
                // Ensures a detail exists for the item at the target location before any lot is
                // moved.
                dDetail = dbRoutines.getDataRow("Select UID from InvenDetail where ItemUID = @p1 and LocationUID = @p2", Params);
                if (dDetail == null)
                    CreateInvDetail(dMatDetail["ItemUID"].ToString(), tLocation, "", out nDUID);
                else
                    nDUID = dDetail["UID"].ToString();

                // Split only when the lot holds more than is moved: with Quantity 10 and fQty 4, 4
                // are taken off the source's Available and a lot of 4 is built at tLocation; with
                // fQty 10 the whole lot is relocated.
                if (globals.GetDecimal(dMatDetail["QUANTITY"].ToString()) > fQty)
                {
                    // TransferReservedOut negates the amount, so the logged quantity is negative.
                    TransferReservedOut(fLocation, fQty, dMatDetail, OrderUID, OrderNumber, (int)globals.tTransType.ttRemoveStock);
                    // The source is reduced before the split, as in TransferInventory, so the moved
                    // links' quantity is not counted in both places.
                    dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) - fQty;
                    dbRoutines.UpdateTable(dMatDetail, "MatDetail", "Available");
                    // SplitMatDetail goes through CreateMatDetail, so the moved part may be merged
                    // into a matching lot already at tLocation instead of a new one.
                    SplitMatDetail(MatDUID, tLocation, fQty, out newMatDUID);
                }
                else
                    newMatDUID = dMatDetail["UID"].ToString();

                // After a split the row is reloaded as the new lot so the fields set below apply
                // to it.
                if (MatDUID != newMatDUID)
                    dMatDetail = dbRoutines.getDataByUID("MatDetail", newMatDUID);

                // The detail and location are set explicitly in both cases.
                dMatDetail["InvenDUID"] = nDUID;
                dMatDetail["LocationUID"] = tLocation;
                dbRoutines.UpdateTable(dMatDetail, "MatDetail", "InvenDUID;LocationUID");

                foreach (string dUID in oList)
                {
                    Params.Clear();
                    Params.Add(newMatDUID);
                    Params.Add(tLocation);
                    Params.Add(dUID);
                    // Each listed link is moved to the resulting lot and the target location.
                    dbRoutines.execQuery("Update CustEQuip Set MatDetailUID = @p1, LocationUID = @p2 where UID = @p3", Params);
                }

                // Recalculating both lots moves Reserved with the links: the target gains them and
                // the source loses them.
                CalcMatDetail(newMatDUID, "", false);
                if (newMatDUID != MatDUID)
                    CalcMatDetail(MatDUID, "", false);

                // A split is logged as "Transfer Reserved In" and a whole-lot move as "Location
                // Changed"; both use the issued status text.
                if (MatDUID != newMatDUID)
                    AddTrans(dMatDetail["ItemUID"].ToString(), OrderUID, OrderNumber, fQty, (int)globals.tTransType.ttAddStock, globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatIssued), "Transfer Reserved In", false, true, nDUID, dMatDetail["UID"].ToString());
                else
                    AddTrans(dMatDetail["ItemUID"].ToString(), OrderUID, OrderNumber, fQty, (int)globals.tTransType.ttAddStock, globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatIssued), "Location Changed", false, true, nDUID, dMatDetail["UID"].ToString());

                // The resulting lot is recalculated once more after the transaction is logged.
                CalcMatDetail(newMatDUID, "", true);
                
                result = newMatDUID;
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Only writes a transaction: the movement of cReserved units out of the lot, against the lot's
    /// own detail and the lot itself. No stock changes here, a zero amount writes nothing, and
    /// fLocation only appears in the log name.
    /// </summary>
    private static void TransferReservedOut(string fLocation, decimal cReserved, DataRow dMatDetail, string OrderUID, long OrderNumber, int iAction)
    {
        string InvDetailUID, iStatus;

        string mName = "Inventory.TransferReservedOut " +
            globals.QuotedStr(fLocation) + ", " +
            cReserved.ToString() + ", " +
            globals.QuotedStr(dMatDetail["UID"].ToString()) + ", " +
            globals.QuotedStr(OrderUID) + ", " +
            OrderNumber.ToString() + ", " + 
            iAction.ToString() ;
        try
        {
            // The status text stored on the transaction is always that of the issued status.
            iStatus = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatIssued);
            if (dMatDetail != null)
            {
                //We can actually do a couple ways, from the mat detail recoird or using the invfetail referenced by the mat detail
                //we want the invDetail            
                InvDetailUID = dMatDetail["INVENDUID"].ToString();
                if (cReserved != 0)
                    AddTrans(globals.GetString(dMatDetail["ItemUID"].ToString()), OrderUID, OrderNumber, cReserved * -1, iAction, iStatus, "Transfer Reserved Out", true, true, InvDetailUID, dMatDetail["UID"].ToString());
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Relinks a lot to the InvenDetail of its item at tLocation, forces recalculation of the lot,
    /// its new detail and, when different, its old detail, and logs the reserved and available
    /// amounts as two separate transactions. When no detail exists, tLocation is passed in the
    /// ZoneUID position with an empty LocationUID, so the new detail takes the default location of
    /// that value.
    /// </summary>
    private static void TransferReservedIn(string tLocation, decimal cReserved, decimal cAvailable, string  MatDUID, string OrderUID, long OrderNumber, int iAction, string aList)
    {
        string DUID, iStatus, OriDUID;
        string[] oList = aList.Split(';');
        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();
        //We can actually do a couple ways, from the mat detail recoird or using the invfetail referenced by the mat detail
        //we want the invDetail

        DataRow dMatDetail = null;
        DataRow dDetail = null;

        string mName = "Inventory.TransferReservedIn " +
        globals.QuotedStr(tLocation) + ", " +
        cReserved.ToString() + ", " +
        globals.QuotedStr(MatDUID) + ", " +
        globals.QuotedStr(OrderUID) + ", " +
        OrderNumber.ToString() + ", " + 
        iAction.ToString() + ", " +
        globals.QuotedStr(aList);

        try 
        {
            iStatus = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatIssued);
            dMatDetail = dbRoutines.getDataByUID("MatDetail", MatDUID);
            if (dMatDetail != null)
            {
                // The detail the lot belongs to before the move, kept so it can be recalculated
                // afterwards.
                OriDUID = dMatDetail["INVENDUID"].ToString();

                PUIDs.Add(dMatDetail["ItemUID"]);
                PUIDs.Add(tLocation);

                dDetail = dbRoutines.getDataRow("Select * from InvenDetail where itemUID = @p1 and LocationUID = @p2", PUIDs);
                if (dDetail == null)
                    CreateInvDetail(globals.GetString(dMatDetail["ITEMUID"].ToString()), "", tLocation, out DUID);
                else
                     DUID = globals.GetString(dDetail["UID"].ToString());


                // The lot is moved in memory and saved before the recalculations below run.
                dMatDetail["INVENDUID"] = DUID;
                dMatDetail["LOCATIONUID"] = tLocation;
                dbRoutines.UpdateTable(dMatDetail, "MatDetail", "InvenDUID;LocationUID");

                // Updates that set UID to itself fire the triggers in order: the lot, then the new
                // detail, then the old one when it differs.
                dbRoutines.execQuery("Update matDetail set UID = UID where UID = @p1", MatDUID);
                dbRoutines.execQuery("Update InvenDetail set UID = UID where UID = @p1", DUID);
                if (OriDUID != DUID)
                    dbRoutines.execQuery("Update InvenDetail set UID = UID where UID = @p1", OriDUID);

                // A zero amount writes no transaction; the two amounts are logged independently.
                if (cReserved != 0)
                    AddTrans(globals.GetString(dMatDetail["ItemUID"].ToString()), OrderUID, OrderNumber, cReserved, iAction, iStatus, "Transfer Reserved In", false, true, globals.GetString(dMatDetail["INVENDUID"].ToString()), MatDUID);
                if (cAvailable != 0)
                    AddTrans(globals.GetString(dMatDetail["ItemUID"].ToString()), OrderUID, OrderNumber, cAvailable, iAction, iStatus, "Transfer Available in", true, true, globals.GetString(dMatDetail["INVENDUID"].ToString()), MatDUID);
            }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Takes fQty from one lot's Available only when the lot has at least that much, then logs the
    /// removal with a positive quantity against the lot's detail. With 5 available, 3 leaves 2 and
    /// is logged; 6 changes nothing and logs nothing.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void DepleteInventory(decimal fQty, string OrderUID, string MatDUID)
    {
        string InvDetailUID;
        DataRow dDetail = null;

        string mName = "Inventory.DepleteInventory " + fQty.ToString() + ", " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(MatDUID);
        try
        {
            dDetail = dbRoutines.getDataByUID("MatDetail", MatDUID);
            if (dDetail != null)
            {
                InvDetailUID = globals.GetString(dDetail["INVENDUID"].ToString());

                if (fQty <= globals.GetDecimal(dDetail["AVAILABLE"].ToString()))
                {
                    // Writing Available fires MatDetailUpdate, which recomputes Quantity and the
                    // detail and item totals.
                    dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) - fQty;
                    dbRoutines.UpdateTable(dDetail, "MatDetail", "Available");
                    AddTrans(globals.GetString(dDetail["ItemUID"].ToString()), OrderUID, 0, fQty, (int)globals.tTransType.ttRemoveStock, "", "Depleted inventory", false, true, InvDetailUID, MatDUID);
                }
             }
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Moves fQty of a lot to tLocation, tShelf and tBin. When fQty equals the lot's whole
    /// Quantity, the lot is relocated as it is; otherwise its Available drops by fQty and
    /// CreateMatDetail adds the amount to a lot at the target. Both paths log a removal and an
    /// addition. DidIt is true once either path completes, and Status collects a ";"-separated
    /// trace of the steps reached.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void TransferInventory(string tLocation, string tShelf, string tBin, decimal fQty, string MatDUID, string OrderUID, out bool DidIt, out string Status)
    {
        string InvDetailUID, TgtInvDetailUID;
        DataRow dDetail = null;
        DataRow TgtDetail = null;
        string newMatDUID;
        List<Object> Params = new List<object>();
        DidIt = false;

        //We can actually do a couple ways, from the mat detail recoird or using the invfetail referenced by the mat detail
        newMatDUID = "";
        Status = "get data";

        string mName = "Inventory.TransferInventory " + globals.QuotedStr(tLocation) + ", " + globals.QuotedStr(tShelf) + ", " + globals.QuotedStr(tBin) + ", " + fQty.ToString() + ", " + globals.QuotedStr(MatDUID) + ", " + globals.QuotedStr(OrderUID);
        try 
        {
            dDetail = dbRoutines.getDataByUID("MatDetail", MatDUID);  
            if (dDetail != null)
            {
                Status = Status + ";data got";
                InvDetailUID = globals.GetString(dDetail["INVENDUID"].ToString());
                Status = Status + ";get detail";
                Params.Add(dDetail["ItemUID"]);
                Params.Add(tLocation);
                // The target detail for the item at tLocation is reused or created.
                TgtDetail = dbRoutines.getDataRow("Select * from InvenDetail where itemUID = @p1 and LocationUID = @p2", Params);
                Status = Status + ";data got";
                if (TgtDetail != null)
                {
                    TgtInvDetailUID = globals.GetString(TgtDetail["UID"].ToString());
                    Status = Status + ";Detail Found; UID = " + TgtInvDetailUID;
                }
                else
                {
                    CreateInvDetail(globals.GetString(dDetail["ITEMUID"].ToString()), tLocation, "", out TgtInvDetailUID);
                    Status = Status + ";Detail created, UID = " + TgtInvDetailUID;
                }

                Status = Status + ";check quantity";

                // Compared with QUANTITY, which includes reserved units, so a lot with
                // reservations takes the split path unless fQty covers its whole Quantity.
                if (fQty == globals.GetDecimal(dDetail["QUANTITY"].ToString()))
                {
                    Status = Status + ";quantity checked, add trans1";
                    // The removal is logged against the old detail before the lot is moved, and
                    // the addition against the target detail afterwards.
                    AddTrans(globals.GetString(dDetail["ItemUID"].ToString()), OrderUID, 0, fQty, (int)globals.tTransType.ttRemoveStock, "", "Transfer inventory", false, true, InvDetailUID, MatDUID);

                    dDetail["LOCATIONUID"] = tLocation;
                    dDetail["SHELF"] = tShelf;
                    dDetail["BIN"] = tBin;
                    dDetail["INVENDUID"] = TgtInvDetailUID;
                    Status = Status + ";Trans1 added, update matdet";

                    // The update fires MatDetailUpdate, which queues both the old and the new
                    // detail for recalculation.
                    dbRoutines.UpdateTable(dDetail, "MatDetail", "LocationUID;Shelf;Bin;InvenDUID");
                    Status = Status + ";matdet updated, add trans2";
                    AddTrans(globals.GetString(dDetail["ItemUID"].ToString()), OrderUID, 0, fQty, (int)globals.tTransType.ttAddStock, "", "Transfer inventory", false, true, TgtInvDetailUID, MatDUID);
                    Status = Status + ";trans2 added, ";
                    DidIt = true;
                    Status = Status + ";result = true";

                }
                else
                {
                    Status = Status + ";splitting available";
                    // Reducing the source first keeps the moved units from being counted in both
                    // lots once the target lot exists.
                    dDetail["AVAILABLE"] = globals.GetDecimal(dDetail["AVAILABLE"].ToString()) - fQty;
                    dbRoutines.UpdateTable(dDetail, "MatDetail", "Available");
                    Status = Status + ";available split, add trans1";
                    AddTrans(globals.GetString(dDetail["ItemUID"].ToString()), "", 0, fQty, (int)globals.tTransType.ttRemoveStock, "", "Transfer inventory", false, true, InvDetailUID, MatDUID);
                    Status = Status + ";create matdetail";
                    // Copies the source lot's descriptive fields, part numbers, serial, cost,
                    // retail and versions, with the target detail as dUID, so the units join a
                    // matching lot at the target or start a new one.
                    CreateMatDetail(globals.GetString(dDetail["ITEMUID"].ToString()), globals.GetString(dDetail["ITEMNUM"].ToString()), globals.GetString(dDetail["ITEMNAME"].ToString()), globals.GetString(dDetail["ITEMDESC"].ToString()), tLocation, globals.GetString(dDetail["VENDORUID"].ToString()), globals.GetString(dDetail["InvCONDITIONUID"].ToString()), globals.GetString(dDetail["VPARTNUM"].ToString()), globals.GetString(dDetail["MPARTNUM"].ToString()), globals.GetString(dDetail["SERIALNUMBER"].ToString()), "", tShelf, tBin, fQty, globals.GetDecimal(dDetail["ITEMCOST"].ToString()), globals.GetDecimal(dDetail["ITEMRETAIL"].ToString()), TgtInvDetailUID, false, globals.GetString(dDetail["invStatusUID"].ToString()), out newMatDUID, "", globals.GetString(dDetail["HWVersion"].ToString()), globals.GetString(dDetail["SWVersion"].ToString()));
                    if (newMatDUID == "")
                        Status = Status + ";blank matdetail";
                    else
                        Status = Status + ";newmatuid =" + newMatDUID;

                    Status = Status + ";matdetail added, add trans2";
                    AddTrans(globals.GetString(dDetail["ItemUID"].ToString()), OrderUID, 0, fQty, (int)globals.tTransType.ttAddStock, "", "Transfer inventory", false, true, TgtInvDetailUID, newMatDUID);
                    Status = Status + ";result = true";

                    DidIt = true;
                 }
            }
            else
            {
                Status = "Mat Detail not found";
            }
        
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    
    /// <summary>
    /// Builds or tops up a lot at NewLocation holding NewReserved units, copying item, number,
    /// name, description, vendor, condition, serial, status, cost and retail from the source lot.
    /// Part numbers, shelf and bin are passed empty, so the vendor part number stays empty and the
    /// others fall back to the item's values. The source lot is not changed here; result is the lot
    /// UID.
    /// </summary>
    public static void SplitMatDetail(string MatDUID, string NewLocation, decimal NewReserved, out string result)
    {
        DataRow dDetail;

        string mName = "Inventory.SplitMatDetail " + globals.QuotedStr(MatDUID) + ", " + globals.QuotedStr(NewLocation) + ", " + NewReserved.ToString();
        try
        {
            dDetail = dbRoutines.getDataByUID("MatDetail", MatDUID);

            CreateMatDetail(globals.GetString(dDetail["ITEMUID"].ToString()), dDetail["ITEMNUM"].ToString(), dDetail["ItemName"].ToString(), dDetail["ITEMDESC"].ToString(), NewLocation, globals.GetString(dDetail["VENDORUID"].ToString()), globals.GetString(dDetail["InvConditionUID"].ToString()), "", "", globals.GetString(dDetail["SERIALNUMBER"].ToString()), "", "", "", NewReserved, globals.GetDecimal(dDetail["ITEMCOST"].ToString()), globals.GetDecimal(dDetail["ITEMRETAIL"].ToString()), "", false, globals.GetString(dDetail["InvStatusUID"].ToString()), out result, "", "", "");
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }   
    }
    /// <summary>
    /// Turns allocated CustEquip rows of one InvenDetail into jit rows, largest quantity first,
    /// until at least aCount units are freed. With aCount 3 and allocations of 5 and 2, only the 5
    /// row changes. The check follows each change, so at least one row is converted whenever one
    /// exists.
    /// </summary>
    public static void ClearAllocation(string iUID, decimal aCount)
    {
        DataSet dsAllocated = null;
        DataRow dCust = null;
        string mSel;

        decimal Remove = aCount;
        List<object> Params = new List<object>();

        string mName = "Inventory.ClearAllocation " + globals.QuotedStr(iUID) + ", " + aCount.ToString();
        try
        {
            Params.Add(iUID);
            Params.Add((int)globals.tMatLinkStatus.tMatAllocated); 
            // Sorting by quantity descending frees the required amount with as few rows as
            // possible.
            mSel = @"Select UID, Quantity from CustEquip where InvenDUID = @p1 and LinkStatusCode = @p2 order by quantity desc";
            dsAllocated = dbRoutines.getDataSet(mSel, Params);
            if (dsAllocated != null)
            {
                foreach (DataRow dRec in dsAllocated.Tables["Table"].Rows)
                {
                   dCust = dbRoutines.getDataByUID("CustEQuip", dRec["UID"].ToString());
                    
                   dCust["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatJit;
                   dCust["LinkStatus"] = "Has Jit Items";
                   // JitCount becomes the row's full Quantity, since none of it is now allocated.
                   dCust["JitCount"] = dCust["Quantity"];
                   dbRoutines.UpdateTable(dCust, "CustEquip", "LinkStatusCode;LinkStatus;JitCount");

                   // Remaining amount to free; with 3 to free and a row of 5 it becomes -2 and the
                   // loop stops.
                   Remove = Remove - globals.GetDecimal(dCust["Quantity"].ToString());
                   if (Remove <= 0)
                     break;
                } 
            }           
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Creates or updates today's InvenSnap row for an item, when InvenDetailUID is empty, or for
    /// one detail. It stores the passed quantities and costs, then adds figures it queries itself:
    /// open RMAs, CustEquip totals for link codes 9, 13 and 2, cost of goods since the start of the
    /// counting year, and open PO quantity and value. Inserts when no row exists for today,
    /// otherwise rewrites the whole row.
    /// </summary>
    public static void AddSnapShot(string ItemUID, string InvenDetailUID, decimal qty, decimal avail, decimal reserved, decimal cost, decimal sumCost, decimal sumRetail)
    {
        DataRow dRow = null;
        List<string> Params = new List<string>();

        DataRow dRec = null;
        DataRow dInven = null;
        DataRow dDef = null;
        bool RollY = false;
        bool isNew = false;
        DateTime FYear;
        int nYear, nMonth, nDay, pMonth, pDay;
        DateTime PFYear;
        List<Object> PUIDs = new List<object>();

        string mName = "Inventory.AddSnapShot " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(InvenDetailUID) + ", " +  qty.ToString() + ", " + avail.ToString() + ", " + reserved.ToString() + ", " + cost.ToString() + ", " + sumCost.ToString() + ", " + sumRetail.ToString();
        try
        {
            // A detail snapshot is keyed by detail and date; an item snapshot by item and date
            // among rows with no detail, so the two kinds never overwrite each other.
            if (InvenDetailUID != "")
            {
                PUIDs.Add(InvenDetailUID);
                PUIDs.Add(System.DateTime.Now.Date);
                dRow = dbRoutines.getDataRow("Select * from InvenSnap where InvenDetailUID = @p1 and SnapShotDate = @p2", PUIDs);
            }
            else
            {
                PUIDs.Add(ItemUID);
                PUIDs.Add(System.DateTime.Now.Date);
                dRow = dbRoutines.getDataRow("Select * from InvenSnap where coalesce(len(InvenDetailUID), 0) = 0 and ItemUID = @p1 and SnapShotDate = @p2", PUIDs);
            }
            // A new snapshot row is dated today, the date used in the lookup above.
            if (dRow == null)
            {
                dRow = dbRoutines.NewRec("InvenSnap", "IS");
                dRow["SnapShotDate"] = System.DateTime.Now.Date;
                isNew = true;
            }

 
            // Same counting-year rule as RecalcInventory; here the start date is used only for
            // cost of goods.
            FYear = new DateTime(DateTime.Now.Year, 1, 1);
            dDef = dbRoutines.GetDataRow("Select RollYTD, FiscalYear from Defaults");
            RollY = globals.GetBoolean(dDef["RollYTD"].ToString());
            if (RollY)
            {
                nYear = System.DateTime.Now.Year;
                nMonth = System.DateTime.Now.Month;
                nDay = System.DateTime.Now.Day;
                PFYear = globals.GetDate(dDef["FiscalYear"].ToString());
                pMonth = PFYear.Month;
                pDay = PFYear.Day;
                FYear = new DateTime(nYear, pMonth, pDay);
                if (FYear > System.DateTime.Now.Date)
                    FYear = new DateTime(nYear - 1, pMonth, pDay);
            }

            dRow["ItemUID"] = ItemUID;
            dRow["InvenDetailUID"] = InvenDetailUID;
            dRow["Quantity"] = qty;
            dRow["Available"] = avail;
            dRow["Reserved"] = reserved;
            // Money values are stored through FormatCurrency.
            dRow["Cost"] = globals.FormatCurrency(cost);
            dRow["SumCost"] = globals.FormatCurrency(sumCost);
            dRow["SumRetail"] = globals.FormatCurrency(sumRetail);

            // The list is reused: the next four queries all take a single @p1, the detail UID or
            // the item UID.
            PUIDs.Clear();

            //We used to only look for records that were marked as jit (linkstatusCode 9) but that has changed. 
            //now we are checking for current RMAs by only looking for rma's that are still around

            if (InvenDetailUID != "")
            {
                // The detail row is kept for its LocationUID, needed by the PO query at the end.
                dInven = dbRoutines.getDataByUID("InvenDetail", InvenDetailUID);
                PUIDs.Add(InvenDetailUID);
                Params.Add("select coalesce(sum(r.quantity - r.actualQty), 0) as RMACount, coalesce(sum((r.quantity - r.actualQty) * m.ItemCost), 0)  as RMACost");
                Params.Add("from RMAItem r, matdetail m");
                Params.Add("where r.stockuid = m.uid");
                Params.Add("and r.Cancelled = 'false'");
                Params.Add("and m.InvenDUID = @p1");
            }
            else
            {
                PUIDs.Add(ItemUID);
                Params.Add("select coalesce(sum(r.quantity - r.actualQty), 0) as RMACount, coalesce(sum((r.quantity - r.actualQty) * m.ItemCost), 0)  as RMACost");
                Params.Add("from RMAItem r, matdetail m");
                Params.Add("where r.stockuid = m.uid");
                Params.Add("and r.Cancelled = 'false'");
                Params.Add("and r.ItemUID = @p1");
            }


            // RMA quantity still outstanding and its value at the lot's unit cost, for lots under
            // this detail or for the whole item.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["OnRMA"] = dRec["RMACount"];
                dRow["RMACost"] = globals.FormatCurrency(globals.GetDecimal(dRec["RMACost"].ToString()));
            }

            Params.Clear();
            if (InvenDetailUID != "")
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 9");
                Params.Add("and (coalesce(e.InvenDUID, '') = @p1)");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 9");
                Params.Add(" and e.ItemUID = @p1");
            }

            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                // Rows with LinkStatusCode 9 feed JitCount and InvoicedJit.
                dRow["JitCount"] = dRec["JItCount"];
                dRow["InvoicedJit"] = dRec["iCount"];
            }

            Params.Clear();
            if (InvenDetailUID != "")
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 13");
                Params.Add("and (coalesce(e.InvenDUID, '') = @p1)");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 13");
                Params.Add(" and e.ItemUID = @p1");
            }

            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                // Rows with LinkStatusCode 13 feed Allocated and InvoicedAllocated.
                dRow["Allocated"] = dRec["JItCount"];
                dRow["InvoicedAllocated"] = dRec["iCount"];
            }

            Params.Clear();
            if (InvenDetailUID != "")
            {
                // Rows with LinkStatusCode 2 feed Delivered; their value uses the linked lot's
                // ItemCost when the row has a lot, otherwise the row's own ItemCost.
                Params.Add("select coalesce(sum(e.quantity) , 0) as dCount, coalesce(sum(e.Quantity * coalesce(m.ItemCost, e.ItemCost)), 0) as dCost");
                Params.Add("from CustEquip e left outer join matdetail m on e.MatDetailUID = m.UID");
                Params.Add("where e.LinkStatusCode = 2");
                Params.Add("and coalesce(e.InvenDUID, '') = @p1");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as dCount, coalesce(sum(e.Quantity * coalesce(m.ItemCost, e.ItemCost)), 0) as dCost");
                Params.Add("from CustEquip e left outer join matdetail m on e.matdetailuid = m.UID");
                Params.Add("where e.LinkStatusCode = 2");
                Params.Add(" and e.ItemUID = @p1");
            }


            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["Delivered"] = dRec["dCount"];
                dRow["DeliveredCost"] = globals.FormatCurrency(globals.GetDecimal(dRec["dCost"].ToString()));
            }

            Params.Clear();
            PUIDs.Clear();
            // The helpers write SoldYTD and Cogs directly into dRow.
            if (InvenDetailUID != "")
                calcCOGSForDetail(FYear, InvenDetailUID, dRow);
            else
                calcCogsForItem(FYear, ItemUID, dRow);


            Params.Clear();
            PUIDs.Clear();
            if (InvenDetailUID != "")
            {
                if (dInven != null)
                {
                    // A detail snapshot counts PO lines for the item delivered to the detail's
                    // location; an item snapshot counts all of the item's lines.
                    PUIDs.Add(dInven["LocationUID"]);
                    PUIDs.Add(ItemUID);

                    Params.Add("select coalesce(sum(e.quantity - e.ActualQty), 0) as POCount, coalesce(sum((e.Quantity-e.actualQty) * e.itemCost), 0) as poCost");
                    Params.Add(" from poItem e");
                    Params.Add("where");
                    Params.Add("e.canceled = 'false'");
                    Params.Add("and (e.Quantity > e.ActualQty)");
                    Params.Add(" and coalesce(e.LocationUID, '') = @p1");
                    Params.Add(" and coalesce(e.ItemUID, '') = @p2");
                }
            }
            else
            {
                PUIDs.Add(ItemUID);

                Params.Add("select coalesce(sum(e.quantity - e.ActualQty), 0) as POCount, coalesce(sum((e.Quantity-e.actualQty) * e.itemCost), 0) as poCost");
                Params.Add(" from poItem e");
                Params.Add("where");
                Params.Add("e.canceled = 'false'");
                Params.Add("and (e.Quantity > e.ActualQty)");
                Params.Add(" and coalesce(e.ItemUID, '') = @p1");
            }
            // Only lines not canceled and not fully received count; quantity and value are the
            // unreceived part, valued at the line's item cost.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["POCount"] = dRec["poCount"];
                dRow["POCost"] = globals.FormatCurrency(globals.GetDecimal(dRec["POCost"].ToString()));
            }

            // Stamped on every save, new or updated.
            dRow["EditDateTime"] = System.DateTime.Now;
            // UpdateFullRec writes all columns of an existing snapshot, so every figure is
            // replaced.
            if (isNew)
                dbRoutines.InsertRecord(dRow, "invenSnap");
            else
                dbRoutines.UpdateFullRec(dRow, "InvenSnap");  
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Sums quantity sold and its cost for one detail from fYear on, into SoldYTD and Cogs of the
    /// snapshot row. The QBCogs default picks the method: off counts invoiced quantities through
    /// orderinvlink plus direct invoice lines; on counts invoiced service and install orders with
    /// invoice type 7 plus direct invoices other than types 7 and 8.
    /// </summary>
    private static void calcCOGSForDetail(DateTime fYear, string iDetailUID, DataRow dSnap)
    {
        DataRow dUse = dbRoutines.GetDataRow("Select QBCogs from defaults");
        bool sType = globals.GetBoolean(dUse["QBCogs"].ToString());

        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();
        decimal cCount;
        decimal cCost;
        DataTable dTbl = null;
        DataRow dData = null;

        string mName = "Inventory.calcCogsForDetail " + globals.QuotedStr(fYear.ToString()) + ", " + globals.QuotedStr(iDetailUID) + ", " + globals.QuotedStr(dSnap["UID"].ToString());
        try
        {

            if (!sType)
            {
                // @p1 is the start date and @p2 the detail UID; both queries of each method use
                // them in the same positions, so the list is built once.
                PUIDs.Add(fYear);
                PUIDs.Add(iDetailUID);

                Params.Add(@"select coalesce(sum(e.InvoicedQty), 0) as iCount, coalesce(sum(e.InvoicedQty * e.ItemCost), 0) as iCost");
                Params.Add(@" from CustEquip e, orderinvlink l");
                Params.Add(@"where");
                Params.Add(@"l.duid = e.matuid");
                Params.Add(@"and l.invoiceddate >= @p1");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p2)");
                // Invoiced CustEquip quantities linked through orderinvlink on or after the start
                // date, valued at each row's ItemCost.
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }

                Params.Clear();
                Params.Add("select coalesce(sum(e.Quantity), 0) as iCount, coalesce(sum(e.Quantity * e.ItemCost), 0) as iCost");
                Params.Add(" from CustEquip e, invoice i");
                Params.Add("where");
                Params.Add("e.orderuid = i.uid and i.InvoiceDate >= @p1 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add("and (coalesce(e.InvenDUID, '') = @p2)");
                // Direct invoice lines add their full Quantity at their ItemCost.
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }

            }
            else
            {
                PUIDs.Add(fYear);
                PUIDs.Add(iDetailUID);
 
                Params.Add(@"select sum(coalesce(e.InvoicedQty, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, 0)) as iCost");
                Params.Add(@" from CustEquip e, service s, invoice i");
                Params.Add(@"where s.invoicetypeCode = 7 and s.invoiceuid = i.uid and i.invoiceDate >= @p1");
                Params.Add(@"and s.UID = e.orderuid");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p2)");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(e.InvoicedQty, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, 0)) as iCost");
                Params.Add(@" from CustEquip e, install s, invoice i");
                Params.Add(@"where s.invoicetypeCode = 7 and s.invoiceuid = i.uid and i.invoiceDate >= @p1");
                Params.Add(@"and s.UID = e.orderuid");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p2)");
                // Two one-row results, for service and install orders invoiced through a type 7
                // invoice, added up by the loop.
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }


                Params.Clear();
                // The ordermat outer join falls back to the order line's quantity and total cost
                // when no CustEquip value exists, but the InvenDUID filter on the joined row keeps
                // only lines with a CustEquip row under this detail.
                Params.Add(@"select sum(coalesce(e.InvoicedQty, a.quantity, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, a.TotalCost, 0)) as iCost");
                Params.Add(@" from ordermat a left outer join CustEquip e on a.uid = e.matuid, invoice i");
                Params.Add(@"where");
                Params.Add(@"a.orderuid = i.uid and i.InvoiceDate >= @p1 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p2)");
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }
            }

            // The same two columns are written whichever method ran.
            dSnap["SoldYTD"] = cCount;
            dSnap["Cogs"] = globals.FormatCurrency(cCost);
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    /// <summary>
    /// Item-level counterpart of calcCOGSForDetail, reading order lines by ItemUID so stock not
    /// tied to a detail is included. With QBCogs off it adds invoiced install and service lines
    /// through orderinvlink and direct invoice lines dated by DateIn; with it on it uses invoice
    /// dates as the detail version does.
    /// </summary>
    private static void calcCogsForItem(DateTime fYear, string itemUID, DataRow dSnap)
    {
        DataRow dUse = dbRoutines.GetDataRow("Select QBCogs from defaults");
        bool sType = globals.GetBoolean(dUse["QBCogs"].ToString());

        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();
        decimal cCount;
        decimal cCost;
        DataTable dTbl = null;
        DataRow dData = null;

        string mName = "Inventory.calcCogsForItem " + globals.QuotedStr(fYear.ToString()) + ", " + globals.QuotedStr(itemUID) + ", " + globals.QuotedStr(dSnap["UID"].ToString());
        try
        {

            // @p1 is the start date and @p2 the item UID for every query below.
            PUIDs.Add(fYear);
            PUIDs.Add(itemUID);

            cCount = 0;
            cCost = 0;
            if (!sType)
            {
                Params.Add(@"select sum(coalesce(e.invoicedQty, a.quantity, 0)) as icount, sum(coalesce(e.invoicedQty * e.ItemCost, a.totalCost, 0)) as iCost");
                Params.Add(@"from install s, ordermat a left outer join custequip e on e.matuid = a.uid, orderinvlink l");
                Params.Add(@"where");
                // The cast drops the time of day, so any invoice on the start date counts.
                Params.Add(@"cast(l.InvoicedDate as Date) >= @p1");
                Params.Add(@"and l.dUID = a.UID ");
                Params.Add(@"and l.orderuid = s.UID");
                Params.Add(@"and s.invoiceTypeCode = 7");
                // Only install and service orders of invoice type 7 that already carry an invoice
                // UID count.
                Params.Add(@"and coalesce(len(s.Invoiceuid), 0) > 0");
                Params.Add(@"and a.itemuid = @p2");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(e.invoicedQty, a.quantity, 0)) as icount, sum(coalesce(e.invoicedQty * e.ItemCost, a.totalCost, 0)) as iCost");
                Params.Add(@"from service s, ordermat a left outer join custequip e on e.matuid = a.uid, orderinvlink l");
                Params.Add(@"where cast(l.InvoicedDate as Date) >= @p1");
                Params.Add(@"and l.dUID = a.UID");
                Params.Add(@"and l.orderuid = s.UID");
                Params.Add(@"and s.invoiceTypeCode = 7");
                Params.Add(@"and coalesce(len(s.Invoiceuid), 0) > 0");
                Params.Add(@"and a.itemuid = @p2");
                Params.Add(@"union all");
                // The third part dates direct invoice lines by their DateIn rather than by an
                // invoice date.
                Params.Add(@"select sum(a.Quantity) as icount, sum(a.totalCost) as iCost");
                Params.Add(@"from invoice s, ordermat a");
                Params.Add(@"where cast(a.datein as Date) >= @p1");
                Params.Add(@"and a.orderuid = s.uid");
                Params.Add(@"and s.invoiceTypeCode <> 7 and s.invoicetypecode <> 8");
                Params.Add(@"and a.itemuid = @p2");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }
            }
            else
            {
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as icount, sum(coalesce(a.totalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, service s, invoice i");
                Params.Add(@"where");
                Params.Add(@"s.invoiceuid = i.uid");
                Params.Add(@"and a.Orderuid = s.UID");
                Params.Add(@"and s.invoicetypeCode = 7 and i.invoiceDate >= @p1");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p2)");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as icount, sum(coalesce(a.totalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, install s, invoice i");
                Params.Add(@"where");
                Params.Add(@"s.invoiceuid = i.uid");
                Params.Add(@"and a.Orderuid = s.UID");
                Params.Add(@"and s.invoicetypeCode = 7 and i.invoiceDate >= @p1");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p2)");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }

                Params.Clear();
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as iCount, sum(coalesce(a.TotalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, invoice i");
                Params.Add(@"where");
                Params.Add(@"a.orderuid = i.uid and i.InvoiceDate >= @p1 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p2)");
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }
            }

            // Written to the snapshot row; the caller saves it.
            dSnap["SoldYTD"] = cCount;
            dSnap["Cogs"] = globals.FormatCurrency(cCost);

        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// Same as AddSnapShot except that the row is keyed by eDate and cost of goods covers sDate
    /// through eDate. The RMA, link-status, delivery and PO figures are read as they stand now, not
    /// as of eDate.
    /// </summary>
    public static void AddRangedSnapShot(string ItemUID, string InvenDetailUID, DateTime sDate, DateTime eDate, decimal qty, decimal avail, decimal reserved, decimal cost, decimal sumCost, decimal sumRetail)
    {
        //Get the record so we can use it later for updating or adding a new one
        DataRow dRow = null;
        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();

        DataRow dRec = null;
        DataRow dInven = null;
        bool isNew = false;

        string mName = "Inventory.AddRangedSnapShot " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(InvenDetailUID) + ", " + globals.QuotedStr(sDate.ToString()) + ", " + qty.ToString() + ", " + avail.ToString() + ", " + reserved.ToString() + ", " + cost.ToString() + ", " + sumCost.ToString() + ", " + sumRetail.ToString();
        try
        {
            if (InvenDetailUID != "")
            {
                PUIDs.Add(InvenDetailUID);
                PUIDs.Add(eDate);
                // The snapshot date is eDate, so repeated calls with the same end date update one
                // row.
                dRow = dbRoutines.getDataRow("Select * from InvenSnap where InvenDetailUID = @p1 and SnapShotDate = @p2", PUIDs);
            }
            else
            {
                PUIDs.Add(ItemUID);
                PUIDs.Add(eDate);
                dRow = dbRoutines.getDataRow("Select * from InvenSnap where coalesce(len(InvenDetailUID), 0) = 0 and ItemUID = @p1 and SnapShotDate = @p2", PUIDs);
            }
            if (dRow == null)
            {
                dRow = dbRoutines.NewRec("InvenSnap", "IS");
                dRow["SnapShotDate"] = eDate;
                isNew = true;
            }

            dRow["ItemUID"] = ItemUID;
            dRow["InvenDetailUID"] = InvenDetailUID;
            dRow["Quantity"] = qty;
            dRow["Available"] = avail;
            dRow["Reserved"] = reserved;
            dRow["Cost"] = globals.FormatCurrency(cost);
            dRow["SumCost"] = globals.FormatCurrency(sumCost);
            dRow["SumRetail"] = globals.FormatCurrency(sumRetail);

            PUIDs.Clear();

            //We used to only look for records that were marked as jit (linkstatusCode 9) but that has changed. 
            //now we are checking for current RMAs by only looking for rma's that are still around

            if (InvenDetailUID != "")
            {
                dInven = dbRoutines.getDataByUID("InvenDetail", InvenDetailUID);
                PUIDs.Add(InvenDetailUID);
                Params.Add("select coalesce(sum(r.quantity - r.actualQty), 0) as RMACount, coalesce(sum((r.quantity - r.actualQty) * m.ItemCost), 0)  as RMACost");
                Params.Add("from RMAItem r, matdetail m");
                Params.Add("where r.stockuid = m.uid");
                Params.Add("and r.Cancelled = 'false'");
                Params.Add("and m.InvenDUID = @p1");
            }
            else
            {
                PUIDs.Add(ItemUID);
                Params.Add("select coalesce(sum(r.quantity - r.actualQty), 0) as RMACount, coalesce(sum((r.quantity - r.actualQty) * m.ItemCost), 0)  as RMACost");
                Params.Add("from RMAItem r, matdetail m");
                Params.Add("where r.stockuid = m.uid");
                Params.Add("and r.Cancelled = 'false'");
                Params.Add("and r.ItemUID = @p1");
            }


            // Outstanding RMA quantity and value, with the same scoping as AddSnapShot.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["OnRMA"] = dRec["RMACount"];
                dRow["RMACost"] = globals.FormatCurrency(globals.GetDecimal(dRec["RMACost"].ToString()));
            }
            Params.Clear();

            if (InvenDetailUID != "")
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 9");
                Params.Add("and (coalesce(e.InvenDUID, '') = @p1)");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 9");
                Params.Add(" and e.ItemUID = @p1");
            }

            // Current totals for LinkStatusCode 9, without a date filter.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["JitCount"] = dRec["JItCount"];
                dRow["InvoicedJit"] = dRec["iCount"];
            }

            Params.Clear();
            if (InvenDetailUID != "")
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 13");
                Params.Add("and (coalesce(e.InvenDUID, '') = @p1)");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as JitCount, coalesce(sum(e.InvoicedQty),0) as iCount");
                Params.Add("from CustEquip e");
                Params.Add("where e.LinkStatusCode = 13");
                Params.Add(" and e.ItemUID = @p1");
            }

            // Current totals for LinkStatusCode 13, without a date filter.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);        
            if (dRec != null)
            {
                dRow["Allocated"] = dRec["JItCount"];
                dRow["InvoicedAllocated"] = dRec["iCount"];
            }

            Params.Clear();
            if (InvenDetailUID != "")
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as dCount, coalesce(sum(e.Quantity * coalesce(m.ItemCost, e.ItemCost)), 0) as dCost");
                Params.Add("from CustEquip e left outer join matdetail m on e.MatDetailUID = m.UID");
                Params.Add("where e.LinkStatusCode = 2");
                Params.Add("and coalesce(e.InvenDUID, '') = @p1");
            }
            else
            {
                Params.Add("select coalesce(sum(e.quantity) , 0) as dCount, coalesce(sum(e.Quantity * coalesce(m.ItemCost, e.ItemCost)), 0) as dCost");
                Params.Add("from CustEquip e left outer join matdetail m on e.matdetailuid = m.UID");
                Params.Add("where e.LinkStatusCode = 2");
                Params.Add(" and e.ItemUID = @p1");
            }

            // Current delivered quantity and value for LinkStatusCode 2.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["Delivered"] = dRec["dCount"];
                dRow["DeliveredCost"] = globals.FormatCurrency(globals.GetDecimal(dRec["dCost"].ToString()));
            }

            Params.Clear();
            PUIDs.Clear();

            // The ranged helpers replace the year-to-date ones here; their results still land in
            // SoldYTD and Cogs.
            if (InvenDetailUID != "")
                calcRangedCOGSForDetail(sDate, eDate, InvenDetailUID, dRow);
            else
                calcRangedCogsForItem(sDate, eDate, ItemUID, dRow);

            Params.Clear();
            PUIDs.Clear();
            if (InvenDetailUID != "")
            {
                if (dInven != null)
                {
                    PUIDs.Add(dInven["LocationUID"]);
                    PUIDs.Add(ItemUID);

                    Params.Add("select coalesce(sum(e.quantity - e.ActualQty), 0) as POCount, coalesce(sum((e.Quantity-e.actualQty) * e.itemCost), 0) as poCost");
                    Params.Add(" from poItem e");
                    Params.Add("where");
                    Params.Add("e.canceled = 'false'");
                    Params.Add("and (e.Quantity > e.ActualQty)");
                    Params.Add(" and coalesce(e.LocationUID, '') = @p1");
                    Params.Add(" and coalesce(e.ItemUID, '') = @p2");
                }
            }
            else
            {
                PUIDs.Add(ItemUID);

                Params.Add("select coalesce(sum(e.quantity - e.ActualQty), 0) as POCount, coalesce(sum((e.Quantity-e.actualQty) * e.itemCost), 0) as poCost");
                Params.Add(" from poItem e");
                Params.Add("where");
                Params.Add("e.canceled = 'false'");
                Params.Add("and (e.Quantity > e.ActualQty)");
                Params.Add(" and coalesce(e.ItemUID, '') = @p1");
            }
            // Open PO quantity and value as they stand now.
            dRec = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
            if (dRec != null)
            {
                dRow["POCount"] = dRec["poCount"];
                dRow["POCost"] = globals.FormatCurrency(globals.GetDecimal(dRec["POCost"].ToString()));
            }

            dRow["EditDateTime"] = System.DateTime.Now;       
            // Inserted when no row exists for eDate, otherwise fully rewritten.
            if (isNew)
                dbRoutines.InsertRecord(dRow, "invenSnap");
            else
                dbRoutines.UpdateFullRec(dRow, "InvenSnap");  
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    private static void calcRangedCOGSForDetail(DateTime sDate, DateTime eDate, string iDetailUID, DataRow dSnap)
    {
        DataRow dUse = dbRoutines.GetDataRow("Select QBCogs from defaults");
        bool sType = globals.GetBoolean(dUse["QBCogs"].ToString());

        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();
        decimal cCount;
        decimal cCost;
        DataTable dTbl = null;
        DataRow dData = null;

        string mName = "Inventory.AddRangedCogsForDetail " + globals.QuotedStr(sDate.ToString()) + ", " + globals.QuotedStr(eDate.ToString()) + ", " + globals.QuotedStr(iDetailUID) + ", " + globals.QuotedStr(dSnap["UID"].ToString());
        try
        {

            if (!sType)
            {
                PUIDs.Add(sDate);
                PUIDs.Add(eDate);
                PUIDs.Add(iDetailUID);

                Params.Add(@"select coalesce(sum(e.InvoicedQty), 0) as iCount, coalesce(sum(e.InvoicedQty * e.ItemCost), 0) as iCost");
                Params.Add(@" from CustEquip e, orderinvlink l");
                Params.Add(@"where");
                Params.Add(@"l.duid = e.matuid");
                Params.Add(@"and l.invoiceddate >= @p1");
                // Comparisons are on the full date and time values, so a time part on eDate
                // decides how much of the last day counts.
                Params.Add(@"and l.invoicedDate <= @p2");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p3)");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }

                Params.Clear();
                Params.Add(@"select coalesce(sum(e.Quantity), 0) as iCount, coalesce(sum(e.Quantity * e.ItemCost), 0) as iCost");
                Params.Add(@" from CustEquip e, invoice i");
                Params.Add(@"where");
                Params.Add(@"e.orderuid = i.uid and i.InvoiceDate >= @p1 and i.invoiceDate <= @p2 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p3)");
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }

            }
            else
            {
                PUIDs.Add(sDate);
                PUIDs.Add(eDate);
                PUIDs.Add(iDetailUID);
 
                Params.Add(@"select sum(coalesce(e.InvoicedQty, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, 0)) as iCost");
                Params.Add(@" from CustEquip e, service s, invoice i");
                Params.Add(@"where s.invoicetypeCode = 7 and s.invoiceuid = i.uid and i.invoiceDate >= @p1 and i.invoiceDate <= @p2");
                Params.Add(@"and s.UID = e.orderuid");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p3)");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(e.InvoicedQty, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, 0)) as iCost");
                Params.Add(@" from CustEquip e, install s, invoice i");
                Params.Add(@"where s.invoicetypeCode = 7 and s.invoiceuid = i.uid and i.invoiceDate >= @p1 and i.invoiceDate <= @p2");
                Params.Add(@"and s.UID = e.orderuid");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p3)");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }


                Params.Clear();
                // As in calcCOGSForDetail, the order-line fallback applies only to lines that
                // still have a CustEquip row under this detail.
                Params.Add(@"select sum(coalesce(e.InvoicedQty, a.quantity, 0)) as iCount, sum(coalesce(e.InvoicedQty * e.ItemCost, a.TotalCost, 0)) as iCost");
                Params.Add(@" from ordermat a left outer join CustEquip e on a.uid = e.matuid, invoice i");
                Params.Add(@"where");
                Params.Add(@"a.orderuid = i.uid and i.InvoiceDate >= @p1 and i.invoiceDate <= @p2 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add(@"and (coalesce(e.InvenDUID, '') = @p3)");
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }
            }

            dSnap["SoldYTD"] = cCount;
            dSnap["Cogs"] = globals.FormatCurrency(cCost);
        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
    private static void calcRangedCogsForItem(DateTime sDate, DateTime eDate, string itemUID, DataRow dSnap)
    {
        DataRow dUse = dbRoutines.GetDataRow("Select QBCogs from defaults");
        bool sType = globals.GetBoolean(dUse["QBCogs"].ToString());

        List<string> Params = new List<string>();
        List<Object> PUIDs = new List<object>();
        decimal cCount;
        decimal cCost;
        DataTable dTbl = null;
        DataRow dData = null;

        string mName = "Inventory.AddRangedCogsForItem " + globals.QuotedStr(sDate.ToString()) + ", " + globals.QuotedStr(eDate.ToString()) + ", " + globals.QuotedStr(itemUID) + ", " + globals.QuotedStr(dSnap["UID"].ToString());
        try
        {

            PUIDs.Add(sDate);
            PUIDs.Add(eDate);
            PUIDs.Add(itemUID);

            cCount = 0;
            cCost = 0;
            if (!sType)
            {
                Params.Add(@"select sum(coalesce(e.invoicedQty, a.quantity, 0)) as icount, sum(coalesce(e.invoicedQty * e.ItemCost, a.totalCost, 0)) as iCost");
                Params.Add(@"from install s, ordermat a left outer join custequip e on e.matuid = a.uid, orderinvlink l");
                Params.Add(@"where");
                Params.Add(@"cast(l.InvoicedDate as Date) >= @p1");
                Params.Add(@"and cast(l.InvoicedDate as Date) <= @p2");
                Params.Add(@"and l.dUID = a.UID ");
                Params.Add(@"and l.orderuid = s.UID");
                Params.Add(@"and s.invoiceTypeCode = 7");
                Params.Add(@"and coalesce(len(s.Invoiceuid), 0) > 0");
                Params.Add(@"and a.itemuid = @p3");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(e.invoicedQty, a.quantity, 0)) as icount, sum(coalesce(e.invoicedQty * e.ItemCost, a.totalCost, 0)) as iCost");
                Params.Add(@"from service s, ordermat a left outer join custequip e on e.matuid = a.uid, orderinvlink l");
                Params.Add(@"where cast(l.InvoicedDate as Date) >= @p1");
                Params.Add(@"and cast(l.invoicedDate as Date) <= @p2");
                Params.Add(@"and l.dUID = a.UID");
                Params.Add(@"and l.orderuid = s.UID");
                Params.Add(@"and s.invoiceTypeCode = 7");
                Params.Add(@"and coalesce(len(s.Invoiceuid), 0) > 0");
                Params.Add(@"and a.itemuid = @p3");
                Params.Add(@"union all");
                Params.Add(@"select sum(a.Quantity) as icount, sum(a.totalCost) as iCost");
                Params.Add(@"from invoice s, ordermat a");
                Params.Add(@"where cast(a.datein as Date) >= @p1");
                Params.Add(@"and cast(a.DateIn as Date) <= @p2");
                Params.Add(@"and a.orderuid = s.uid");
                Params.Add(@"and s.invoiceTypeCode <> 7 and s.invoicetypecode <> 8");
                Params.Add(@"and a.itemuid = @p3");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }
            }
            else
            {
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as icount, sum(coalesce(a.totalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, service s, invoice i");
                Params.Add(@"where");
                Params.Add(@"s.invoiceuid = i.uid");
                Params.Add(@"and a.Orderuid = s.UID");
                Params.Add(@"and s.invoicetypeCode = 7 and i.invoiceDate >= @p1 and i.invoiceDate <= @p2");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p3)");
                Params.Add(@"union all");
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as icount, sum(coalesce(a.totalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, install s, invoice i");
                Params.Add(@"where");
                Params.Add(@"s.invoiceuid = i.uid");
                Params.Add(@"and a.Orderuid = s.UID");
                Params.Add(@"and s.invoicetypeCode = 7 and i.invoiceDate >= @p1 and i.invoiceDate <= @p2");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p3)");
                dTbl = dbRoutines.getDataTable(globals.ListToString(Params), PUIDs);
                cCount = 0;
                cCost = 0;
                if (dTbl != null)
                {
                    foreach (DataRow dRec in dTbl.Rows)
                    {
                        cCount = cCount + globals.GetDecimal(dRec["iCount"].ToString());
                        cCost = cCost + globals.GetDecimal(dRec["iCost"].ToString());
                    }
                }

                Params.Clear();
                Params.Add(@"select sum(coalesce(a.quantity, 0)) as iCount, sum(coalesce(a.TotalCost, 0)) as iCost");
                Params.Add(@" from ordermat a, invoice i");
                Params.Add(@"where");
                Params.Add(@"a.orderuid = i.uid and i.InvoiceDate >= @p1 and i.invoiceDate <= @p2 and invoiceTypeCode <> 7 and invoiceTypeCode <> 8");
                Params.Add(@"and (coalesce(a.ItemUID, '') = @p3)");
                dData = dbRoutines.getDataRow(globals.ListToString(Params), PUIDs);
                if (dData != null)
                {
                    cCount = cCount + globals.GetDecimal(dData["iCount"].ToString());
                    cCost = cCost + globals.GetDecimal(dData["iCost"].ToString());
                }
            }

            // The range total still goes into SoldYTD, the column the year-to-date helpers use.
            dSnap["SoldYTD"] = cCount;
            dSnap["Cogs"] = globals.FormatCurrency(cCost);

        }
        catch (Exception excep)
        {
            dbglobals.writeELog(mName, excep.Message, excep);
            throw excep;
        }
    }
}
