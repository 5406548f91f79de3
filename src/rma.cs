/*
 * Keeps the RMA and RMAItem tables consistent with stock, inventory history and billing, as SQL
 * CLR triggers and stored procedures that share no in-memory state and talk to the database only
 * through dbRoutines and dbglobals. The RMAItemUpdate trigger adjusts MatDetail availability,
 * writes InvenTrans rows and the Received flag for each changed line. After all lines are handled,
 * it touches each parent RMA with a no-op update so the RMAUpdate trigger rebuilds that header's
 * derived columns and TotalRepair. The procedures receive stock against a line, reverse a removal,
 * log a transaction, or turn a line's credit amount into an invoice credit or a customer deposit.
 * Every method logs a failure with its own context string and rethrows it, so the calling SQL
 * statement fails.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SqlServer.Server;

/// <summary>
/// Static entry points only. Data passes between the methods as DataRow objects or UID strings that
/// are read again from the database.
/// </summary>
public class RMA
{
    /// <summary>
    /// Runs once per statement, however many RMA rows it touches. Each affected UID is read back as
    /// a full row before it is handled.
    /// </summary>
    [SqlTrigger(Name = "RMAUpdate", Target = "RMA", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RMAUpdate() {

        DataSet dChanges, dDeleted;
        DataRow drEach;
        string tableName = "RMA";

        List<string> values = new List<string>();
        string errInfo = "RMA.RMAUpdate ";
        
        try
        {
            // One firing carries one action, so at most one of the two branches below runs.
            SqlTriggerContext tContext = SqlContext.TriggerContext;
            if (tContext.TriggerAction == TriggerAction.Delete)
            {
                // A null result means there are no deleted rows to walk, and the delete branch
                // does nothing.
                dDeleted = dbRoutines.GetDeletedDataSet(tableName);
                if(dDeleted != null)
                    foreach (DataRow dRow in dDeleted.Tables["Table"].Rows)
                    {
                        // The deleted data is used only for its UID list; the full row comes from
                        // GetDeletedRow.
                        drEach = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tableName);
                        // The child lines go first. With nested triggers enabled, this DELETE runs
                        // RMAItemUpdate for those lines, which restores their unreceived stock
                        // before the header's customs are removed.
                        dbRoutines.execQuery("Delete from RMAItem where rmaUID = @p1", drEach["UID"]);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsRMA, drEach["UID"].ToString());
                    }
            }
            if (tContext.TriggerAction == TriggerAction.Update || tContext.TriggerAction == TriggerAction.Insert)
            {
                // Covers both inserts and updates, including the self-assigning update that
                // CalcRMATotals issues to force a recalculation.
                dChanges = dbRoutines.GetInsertedDataSet(tableName);
                foreach (DataRow dRow in dChanges.Tables["Table"].Rows)
                {
                    drEach = dbRoutines.GetInsertedRow(dRow["UID"].ToString(), tableName);
                    // Each row's derived columns and repair total are recalculated and written
                    // back one row at a time.
                    SetRMATotals(drEach);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged with the method prefix, then rethrown so the triggering
            // statement fails instead of leaving half-applied changes unnoticed.
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Handles every inserted, updated or deleted line, collecting distinct inventory item and RMA
    /// UIDs. Totals are then recalculated once per item and once per parent after the loop, not
    /// once per line.
    /// </summary>
    [SqlTrigger(Name = "RMAItemUpdate", Target = "RMAItem", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RMAItemUpdate()
    {

        DataSet dChanges, dDeleted;
        DataRow drEach, drOld;

        string tableName = "RMAItem";
        // Distinct inventory item UIDs whose stock totals must be recomputed.
        List<string> iUID = new List<string>();
        List<string> dsUID = new List<string>();
        // Distinct parent RMA UIDs whose header must be recalculated.
        List<string> rUID = new List<string>();
        // Receives CalcInventoryTotals' out value, which nothing reads afterwards.
        bool iTrans;

        SqlTriggerContext tContext = SqlContext.TriggerContext;
        string errInfo = "RMA.RMAItemUpdate ";
        
        try
        {

            if (tContext.TriggerAction == TriggerAction.Delete)
            {
                dDeleted = dbRoutines.GetDeletedDataSet(tableName);
                if(dDeleted != null)
                    foreach (DataRow dRow in dDeleted.Tables["Table"].Rows)
                    {
                        drEach = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tableName);
                        // A line tied to customer equipment only releases that equipment:
                        // outforrma is cleared and linkstatusCode is put back from oldStatusCode.
                        // Such lines never adjust MatDetail here.
                        if (!globals.IsEmpty(drEach["CustEQUID"].ToString()))
                        {
                            dbRoutines.execQuery("Update custequip set outforrma = 'false', linkstatusCode = oldStatusCode where UID = @p1",
                                drEach["CustEQUID"]);
                        }
                        else
                            ApplyRMAChange(drEach, null, true);
                        // The Contains check keeps each parent once when several deleted lines
                        // share it. For example, three lines of one RMA add a single UID.
                        if (!globals.IsEmpty(drEach["RMAUID"].ToString()) && !rUID.Contains(globals.GetString(drEach["RMAUID"].ToString())))
                            rUID.Add(globals.GetString(drEach["RMAUID"].ToString()));
                        if (!globals.IsEmpty(drEach["ItemUID"].ToString()) && !iUID.Contains(drEach["ItemUID"].ToString()))
                            iUID.Add(globals.GetString(drEach["ItemUID"].ToString()));
                    }
            }
            if (tContext.TriggerAction == TriggerAction.Update || tContext.TriggerAction == TriggerAction.Insert)
            {
                dChanges = dbRoutines.GetInsertedDataSet(tableName);
                foreach (DataRow dRow in dChanges.Tables["Table"].Rows)
                {
                    drEach = dbRoutines.GetInsertedRow(dRow["UID"].ToString(), tableName);
                    // ApplyRMAChange reads a null dOld as a brand-new line and uses the full
                    // quantities as the differences.
                    drOld = dbRoutines.GetDeletedRow(drEach["UID"].ToString(), tableName);
                    ApplyRMAChange(drEach, drOld, false);
                    // Received tracks whether ActualQty has reached Quantity. Quantity 5 with
                    // ActualQty 5 gives true, and with ActualQty 3 gives false, so lowering
                    // ActualQty clears the flag again.
                    if (globals.GetDecimal(drEach["QUANTITY"].ToString()) <= globals.GetDecimal(drEach["ActualQty"].ToString()))
                        drEach["RECEIVED"] = true;
                    else
                        drEach["Received"] = false;
                    // Only the Received column is written back, so the stock changes made above
                    // are not overwritten.
                    dbRoutines.UpdateTable(drEach, "RMAItem", "Received");
                    if (!globals.IsEmpty(drEach["RMAUID"].ToString()) && !rUID.Contains(globals.GetString(drEach["RMAUID"].ToString())))
                        rUID.Add(globals.GetString(drEach["RMAUID"].ToString()));
                    if (!globals.IsEmpty(drEach["ItemUID"].ToString()) && !iUID.Contains(drEach["ItemUID"].ToString()))
                        iUID.Add(globals.GetString(drEach["ItemUID"].ToString()));
                }
            }
            
            // Inventory totals are recomputed after all MatDetail changes for this statement are
            // in place.
            for (int i = 0; i <= iUID.Count - 1; i++ )
                Inventory.CalcInventoryTotals(iUID[i], out iTrans);
            // Runs last so the header sums the line costs as they stand after this statement.
            for (int i = 0; i <= rUID.Count - 1; i++)
                CalcRMATotals(rUID[i]);

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// The self-assignment changes no data, but FOR UPDATE still fires RMAUpdate for the row. That
    /// trigger then runs SetRMATotals, so nothing is recalculated here if nested triggers are off.
    /// </summary>
    static void CalcRMATotals(string aUID)
    {

        string errInfo = "RMA.CalcRMATotals " + globals.QuotedStr(aUID);

        try
        {
            //just update the RMA and let the trigger do its work
            dbRoutines.execQuery("update rma set uid = uid where uid = @p1", aUID);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    
    }

    /// <summary>
    /// Fills the derived columns first and saves them together with TotalRepair. CalcRMATotal then
    /// reads the RMA again and rewrites TotalRepair only if the summed line costs differ.
    /// </summary>
    static void SetRMATotals(DataRow dRow)
    {

        string fields;
        string errInfo = "RMA.SetRMATotals " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            fields = UpdateRMACodes(dRow);
            // UpdateRMACodes returns a list that ends in a separator, so appending TotalRepair
            // yields "...;FullClassName;TotalRepair".
            dbRoutines.UpdateTable(dRow, "RMA", fields + "TotalRepair");
            CalcRMATotal(dRow["UID"].ToString());
        }
        catch(Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
        
    }

    /// <summary>
    /// Fills derived columns on the row and returns the written column names joined by ";" with a
    /// trailing ";". nField serves first as the name-column half of the code lookups and then as
    /// the list of changed columns.
    /// </summary>
    static string UpdateRMACodes(DataRow dRow)
    {

        string fields, sep = "";
        List<string> nField = new List<string>();
        List<string> cField = new List<string>();
        List<string> lStr = new List<string>();
        string errInfo = "RMA.UpdateRMACodes " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            //fill in the "name" fields for the codes

            nField.Add("vName");
            // cField and lStr stay index-aligned with nField. Entry i pairs a name column with its
            // code column and lookup table, for example vName, VendorUID and Vendor.
            cField.Add("VendorUID");
            lStr.Add("Vendor");

            nField.Add("ShipMethod");
            cField.Add("ShipMethodUID");
            lStr.Add("ShipMeth");

            nField.Add("TakenBy");
            cField.Add("TakenByUID");
            lStr.Add("SMPUser");

            nField.Add("CustName");
            cField.Add("CustUID");
            lStr.Add("Cust");
            
            nField.Add("Class");
            cField.Add("ClassUID");
            lStr.Add("Classes");

            // Runs while all three lists hold exactly five entries. Later additions go to nField
            // only, so moving this loop below them would run past the end of cField and lStr.
            for (int i = 0; i < nField.Count; i++)
                dbglobals.UpdateCodeValues(dRow, nField[i], cField[i], lStr[i]);

            //generate an RMA number
            if (globals.IsEmpty(dRow["RMANUMBER"].ToString()) || globals.GetLongInt(dRow["RMANUMBER"].ToString()) == 0)
            {
                // The column is added to the write list only when a number was generated here.
                dRow["RMANUMBER"] = nextNum.getNextNum((int)globals.tNumTypes.ntRMA);
                nField.Add("RMANumber");
            }

            //the refnum is the rma number, by default
            if (globals.IsEmpty(globals.GetString(dRow["REFNUM"].ToString())))
            {
                // Runs after numbering, so a newly generated RMA number also becomes the default
                // reference number.
                dRow["REFNUM"] = globals.GetString(dRow["RMANUMBER"].ToString());
                nField.Add("Refnum");
            }
            
            //make an address block
            dRow["SHIPADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["SHIPNAME"].ToString()),
                                                            globals.GetString(dRow["SHIPADDRESS1"].ToString()),
                                                            globals.GetString(dRow["SHIPADDRESS2"].ToString()),
                                                            globals.GetString(dRow["SHIPCITY"].ToString()),
                                                            globals.GetString(dRow["SHIPST"].ToString()),
                                                            globals.GetString(dRow["SHIPZIP"].ToString()),
                                                            "");
            nField.Add("SHIPADDRESSBLOCK");

            dRow["SHIPFROMADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["SHIPFROMNAME"].ToString()),
                                                globals.GetString(dRow["SHIPFROMADDRESS1"].ToString()),
                                                globals.GetString(dRow["SHIPFROMADDRESS2"].ToString()),
                                                globals.GetString(dRow["SHIPFROMCITY"].ToString()),
                                                globals.GetString(dRow["SHIPFROMST"].ToString()),
                                                globals.GetString(dRow["SHIPFROMZIP"].ToString()),
                                                "");
            nField.Add("SHIPFROMADDRESSBLOCK");

            //save numeric versions of the phone and fax fields
	        dRow["FSHIPPHONE"] = globals.FormatPhone(globals.GetString(dRow["FSHIPPHONE"].ToString()));
            dRow["FSHIPFAX"] = globals.FormatPhone(globals.GetString(dRow["FSHIPFAX"].ToString()));
            dRow["FSHIPFROMPHONE"] = globals.FormatPhone(globals.GetString(dRow["FSHIPFROMPHONE"].ToString()));
            dRow["FSHIPFROMFAX"] = globals.FormatPhone(globals.GetString(dRow["FSHIPFROMFAX"].ToString()));
            dRow["SHIPPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPPHONE"].ToString()));
            dRow["SHIPFAX"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPFAX"].ToString()));
            dRow["SHIPFROMPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPFROMPHONE"].ToString()));
            dRow["SHIPFROMFAX"] = globals.UnformatPhone(globals.GetString(dRow["FSHIPFROMFAX"].ToString()));
	        nField.Add("FShipPhone");
            nField.Add("FShipFromPhone");
            nField.Add("FShipFax");
            nField.Add("FShipFromFax");
            nField.Add("Shipphone");
            nField.Add("ShipFromPhone");
            nField.Add("ShipFromFax");
            nField.Add("ShipFax");

            // FullClassName is looked up by ClassUID in Classes on every save, so it follows class
            // renames.
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            nField.Add("FullClassName");

            //set up a string with the list of fields
            fields = "";
            // Joins with ";" only between entries, then adds one at the end. For example, vName
            // and ShipMethod give "vName;ShipMethod;".
            for (int i = 0; i < nField.Count; i++)
            {
                fields = fields + sep + nField[i];
                sep = ";";
            }
            fields += ";";
            return fields;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
            
        }
    }

    /// <summary>
    /// Receives aQuantity against one RMA line. The stock record is chosen by the RMA type,
    /// ActualQty and Received are advanced, and the receipt is recorded as an RMA link plus an
    /// inventory transaction. An unknown line UID does nothing.
    /// </summary>
    [SqlProcedure]
    public static void ReceiveRMAItem(string aUID, string aSerial, string LocationUID, string cUID, string sUID, string SourceUID, decimal aQuantity)
    {
        string StockUID;
        DataRow dItem = null;
        DataRow dRMA = null;
        DataRow dCustEquip = null;

        string errInfo = "RMA.ReceiveRMAItem " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(aSerial) + ", " + globals.QuotedStr(LocationUID)
                            + ", " + globals.QuotedStr(cUID) + ", " + globals.QuotedStr(sUID) + ", " + globals.QuotedStr(SourceUID) + ", "
                            + aQuantity.ToString();

        try
        {
            dItem = dbRoutines.getDataByUID("RMAItem", aUID);
            if (dItem != null)
            {
                dRMA = dbRoutines.getDataByUID("RMA", dItem["RMAUID"].ToString());
                // A missing RMA header, or RMATYPE 1, goes to the customer-equipment branch.
                if (dRMA != null && globals.GetInt(dRMA["RMATYPE"].ToString()) != 1)
                {
                    // Returned goods get a new MatDetail record, and other lines keep their
                    // existing StockUID. CreateDetailFromItem returns "" for non-inventory items,
                    // and that empty value is then carried into the link.
                    if (globals.GetBoolean(dItem["isReturn"].ToString()))
                        StockUID = CreateDetailFromItem(dItem, aSerial, LocationUID, sUID, cUID, aQuantity);
                    else
                        StockUID = globals.GetString(dItem["StockUID"].ToString());
                }
                else
                {
                    dCustEquip = dbRoutines.getDataByUID("CustEquip", dItem["CustEQUID"].ToString());
                    // The stock record is the equipment's MatDetailUID. If no CustEquip row
                    // exists, this line throws and the exception goes to the catch below.
                    StockUID = dCustEquip["MatDetailUID"].ToString();
                }
                // Receipts accumulate. With 2 already received and 3 more arriving, ActualQty
                // becomes 5, and with QUANTITY 5 the line is marked received. This path only ever
                // sets Received and never clears it.
                dItem["ActualQty"] = globals.GetDecimal(dItem["ActualQty"].ToString()) + aQuantity;
                if (globals.GetDecimal(dItem["QUANTITY"].ToString()) <= globals.GetDecimal(dItem["ActualQty"].ToString()))
                    dItem["RECEIVED"] = true;
                dbRoutines.UpdateTable(dItem, "RMAItem", "ActualQty;Received");
                // The stock record is passed as CreditUID with credit number 0. AddRMALink uses it
                // as the MatDetailUID of the transaction it writes.
                AddRMALink(dItem["RMAUID"].ToString(), dItem["UID"].ToString(), SourceUID, StockUID, dItem["ItemUID"].ToString(),
                    "Added to inventory", globals.GetLongInt(dItem["RMANUMBER"].ToString()), 
                    globals.GetLongInt(dItem["ORDERNUM"].ToString()), 0, aQuantity, aSerial,
                    globals.tInvAction.iRMAReceive, globals.GetString(dItem["OrderMatUID"].ToString()));
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Inserts one RMALink row, then writes an inventory transaction built from that new link row.
    /// The link's ITEMUID selects the inventory snapshot, and its SERIALNUMBER and other same-named
    /// columns feed the transaction.
    /// </summary>
    public static void AddRMALink(string RMAUID, string RMAItemUID, string SourceUID, string CreditUID, string ItemUID, string DestType,
        long RMANumber, long SourceNumber, long CreditNumber, decimal qty, string SerialNumber, globals.tInvAction iAction, string matuid)
    {

        DataRow dNew = null;

        string errInfo = "RMA.AddRMALink " + globals.QuotedStr(RMAUID) + ", " + globals.QuotedStr(RMAItemUID)
                    + ", " + globals.QuotedStr(SourceUID) + ", " + globals.QuotedStr(CreditUID) + ", " + globals.QuotedStr(ItemUID)
                    + ", " + globals.QuotedStr(DestType) + ", " + RMANumber.ToString() + ", " + SourceNumber.ToString() + ", "
                    + CreditNumber.ToString() + ", " + qty.ToString() + ", " + globals.QuotedStr(SerialNumber) + ", " +
                    ((int)iAction).ToString() + ", " + globals.QuotedStr(matuid);

        try
        {
            // NewRec is given the table and the "RL" prefix, and the row is filled before
            // InsertRecord stores it.
            dNew = dbRoutines.NewRec("RMALink", "RL");
            dNew["RMAUID"] = RMAUID;
            dNew["RMAITEMUID"] = RMAItemUID;
            dNew["SOURCEUID"] = SourceUID;
            dNew["CREDITUID"] = CreditUID;
            dNew["ITEMUID"] = ItemUID;
            dNew["RMANUMBER"] = RMANumber;
            dNew["SOURCENUMBER"] = SourceNumber;
            dNew["CREDITNUMBER"] = CreditNumber;
            dNew["QTY"] = qty;
            dNew["DESTTYPE"] = DestType;
            dNew["MatUID"] = matuid;
            dNew["SERIALNUMBER"] = SerialNumber;
            dbRoutines.InsertRecord(dNew, "rmaLink");

            //write a transaction record
            AddRMATrans(dNew, qty, iAction, CreditUID);

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// TotalRepair is written only when the summed repair cost differs from its stored value. With
    /// no items, coalesce makes the sum 0.
    /// </summary>
    public static void CalcRMATotal(string aUID)
    {
        decimal rAmt;
        DataRow dRow = null;
        DataRow dRMA = null;
        string errInfo = "RMA.CalcRMATotal " + globals.QuotedStr(aUID);
        try
        {
            dRMA = dbRoutines.getDataByUID("RMA", aUID);
            // An unknown RMA UID leaves everything unchanged.
            if (dRMA != null)
            {
                // Sums every line's repair cost. For example, lines costing 10 and 15.5 give 25.5,
                // and a stored TotalRepair of 25.5 causes no write.
                dRow = dbRoutines.getDataRow("Select coalesce(sum(CostOfRepair), 0) as tCost from RMAItem where RMAUID = @p1",
                                            aUID);

                if (dRow != null)
                {
                    rAmt = globals.GetDecimal(dRow["tCost"].ToString());
                    if (rAmt != globals.GetDecimal(dRMA["TotalRepair"].ToString()))
                    {
                        dRMA["TotalRepair"] = rAmt;
                        dbRoutines.UpdateTable(dRMA, "RMA", "TotalRepair");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }       

    }

    /// <summary>
    /// Dispatches on Status cast to tInvAction. Only iReverseRMARemove has a case, so any other
    /// value, or an unknown line UID, returns without changes.
    /// </summary>
    [SqlProcedure]
    public static void ApplyRMAStatus(string RMAItemUID, int Status)
    {
        globals.tInvAction iStat;
        DataRow dItem;
        List<object> oList = new List<object>();
        string errInfo = "RMA.ApplyRMAStatus " + globals.QuotedStr(RMAItemUID) + ", " + Status.ToString();
        try
        {
            dItem = dbRoutines.getDataByUID("RMAItem", RMAItemUID);
            if (dItem == null) return;
            
            iStat = (globals.tInvAction)Status;
            switch (iStat)
            {
                case globals.tInvAction.iReverseRMARemove:
                    // The received quantity goes back onto the stock record's Available. It is
                    // formatted with the invariant culture so the SQL text always uses a period:
                    // 2.5 becomes "2.5", never "2,5".
                    dbRoutines.execQuery("update matdetail set available = available + "
                                        + globals.GetDecimal(dItem["ActualQTY"].ToString()).ToString(CultureInfo.InvariantCulture) + " where UID = @p1", 
                                        dItem["StockUID"]);
                    // Both source and credit point at the same stock record. The link's
                    // transaction therefore records the reversal against that MatDetail with the
                    // line's actual quantity.
                    AddRMALink(dItem["RMAUID"].ToString(), dItem["UID"].ToString(), dItem["StockUID"].ToString(), dItem["StockUID"].ToString(), dItem["ItemUID"].ToString(),
                    "Reversed Removal", globals.GetLongInt(dItem["RMANUMBER"].ToString()), globals.GetLongInt(dItem["ORDERNUM"].ToString()), 0, globals.GetDecimal(dItem["actualQty"].ToString()),
                    dItem["SerialNumber"].ToString(), iStat, globals.GetString(dItem["OrderMatUID"].ToString()));
                    break;

            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
        
    }

    /// <summary>
    /// Builds one InvenTrans row from an inventory snapshot plus the columns of the given source
    /// row, which is either an RMA line or an RMA link. The row is stamped with the action,
    /// quantity and stock record passed in.
    /// </summary>
    static void AddRMATrans(DataRow dRMAItem, decimal aQty, globals.tInvAction iAction, string DestUID)
    {
        DataRow dInventory = null;
        DataRow dTrans = null;
        string errInfo = "RMA.ApplyRMAStatus " + globals.QuotedStr(dRMAItem["UID"].ToString()) + ", " + aQty.ToString() + ", "
                        + ((int)iAction).ToString() + ", " + globals.QuotedStr(DestUID);
        try
        {
            // The source row's ItemUID selects the Inventory row. When none is found, the count
            // columns are zeroed instead of copied.
            dInventory = dbRoutines.getDataByUID("Inventory", dRMAItem["ItemUID"].ToString());
            dTrans = dbRoutines.NewRec("InvenTrans", "IT");
            dTrans["TRANSDATE"] = DateTime.Now;
            dTrans["EDITCOUNT"] = 0;
            if (dInventory != null)
            {
                dTrans["ITEMUID"] = globals.GetString(dInventory["UID"].ToString());
                dTrans["ITEMNAME"] = globals.GetString(dInventory["NAME"].ToString());
                dTrans["ITEMNUM"] = globals.GetString(dInventory["NUMBER"].ToString());
                dbRoutines.CopyRec(dInventory, dTrans);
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
            // The source row is copied after the inventory snapshot.
            dbRoutines.CopyRec(dRMAItem, dTrans);
            if (dInventory != null)
            {
                // Set again after the source-row copy, so these two always carry the inventory's
                // values whenever an inventory row exists.
                dTrans["Quantity"] = dInventory["Quantity"];
                dTrans["JitCount"] = dInventory["JitCount"];
            }
            // TransQty is the quantity passed in, not any quantity column of the source row.
            // TransString is the text form of the same action code.
            dTrans["TRANSTYPE"] = iAction;
            dTrans["MatDetailUID"] = DestUID;
            dTrans["SerialNumber"] = dRMAItem["SerialNumber"].ToString();
            dTrans["TransString"] = globals.TransTypeToStr((int)iAction);
            dTrans["TransQty"] = aQty;
            dTrans["TRANSPROC"] = "RMA Update";

            dbRoutines.InsertRecord(dTrans, "InvenTrans");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Writes only an inventory transaction for the line, with an empty stock reference, and
    /// changes no quantities. iAction is cast straight to tInvAction.
    /// </summary>
    [SqlProcedure]
    public static void UpdateRMAItem(string aUID, decimal cQuant, int iAction)
    {
        DataRow dItem = null;
        string errInfo = "RMA.ApplyRMAStatus " + globals.QuotedStr(aUID) + ", " + cQuant.ToString() + ", " + iAction.ToString();
        try
        {
            dItem = dbRoutines.getDataByUID("RMAItem", aUID);
            AddRMATrans(dItem, cQuant, (globals.tInvAction)iAction, "");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Creates a MatDetail stock record for a returned line and logs an RMA-receive transaction
    /// against it. It returns the new UID, or "" when the line has no ItemUID, the item is missing,
    /// or the item is marked NonInventory.
    /// </summary>
    static string CreateDetailFromItem(DataRow dItem, string aSerial, string aLocation, string sUID, string cUID, decimal aQty)
    {
        bool isTracked;
	    string aNewUID = "";

        // Any serial other than the empty string marks the new stock as tracked, and that includes
        // a null serial.
        isTracked = aSerial != "";
        DataRow dData, dDetail;
        string errInfo = "RMA.CreateDetailFromItem " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + globals.QuotedStr(aSerial) + ", " + globals.QuotedStr(aLocation)
                        + ", " + globals.QuotedStr(sUID) + ", " + globals.QuotedStr(cUID) + ", " + aQty.ToString();
        try
        {
            if (!globals.IsEmpty(dItem["ItemUID"].ToString()))
            {
                dData = dbRoutines.getDataRow("Select Retail1, NonInventory from Inventory where UID = @p1", dItem["ItemUID"]);
                if (dData != null && !globals.GetBoolean(dData["NonInventory"].ToString()))
                {
                    // The new record takes its location, vendor, serial, shelf and bin from the
                    // arguments and the line. The RMA UID is passed where a source reference goes,
                    // and aNewUID comes back through the out parameter.
                    Inventory.CreateMatDetail(dItem["ItemUID"].ToString(), dItem["ItemNum"].ToString(), dItem["ItemName"].ToString(), dItem["ItemDesc"].ToString(),
                        aLocation, dItem["VendorUID"].ToString(), cUID, dItem["vPartNum"].ToString(), dItem["mPartNum"].ToString(), aSerial, dItem["RMAUID"].ToString(),
                        dItem["Shelf"].ToString(), dItem["bin"].ToString(), aQty, 0, 0, "", isTracked, sUID, out aNewUID, "", "", "");
                    dDetail = dbRoutines.getDataByUID("matDetail", aNewUID);
                    // The transaction is written only if the new MatDetail can be read back, and
                    // it uses that record's INVENDUID.
                    if(dDetail != null)
                        Inventory.AddTrans(dItem["ItemUID"].ToString(), dItem["RMAUID"].ToString(), globals.GetLongInt(dItem["RMANUMBER"].ToString()), 
                                aQty, (int)globals.tInvAction.iRMAReceive, "", "RMA Receive", false, true, dDetail["INVENDUID"].ToString(), aNewUID);
                }

            }
            return aNewUID;
        }

        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adjusts MatDetail.Available for a stock line on insert, update or delete, and logs the
    /// matching transaction on insert or update. Lines flagged CustEQ count as type 1 and are
    /// skipped on insert and update.
    /// </summary>
    static void ApplyRMAChange(DataRow dNew, DataRow dOld, bool isDeleted)
    {

        decimal qdif, rqdif;
        string uUID, CustUID = "";
        DataRow dRMA = null;
        DataRow dDetail = null;
        int rType;
        decimal tAmt;

        string errInfo = "RMA.ApplyRMAChange " + globals.QuotedStr(dNew["UID"].ToString()) + ", " + globals.QuotedStr(isDeleted.ToString());

        try
        {
            dRMA = dbRoutines.getDataByUID("RMA", dNew["RMAUID"].ToString());
            if (dRMA == null)
                CustUID = "";
            else
                CustUID = dRMA["CustUID"].ToString();

            if (globals.GetBoolean(dNew["CustEQ"].ToString()))
                rType = 1;
            else
                rType = 2;

            uUID = dbglobals.GetUIDByFieldName("SMPUser", dNew["WhoEdit"].ToString(), "userName");

            if (!isDeleted)
            {
                if (dOld != null)
                {
                    // Differences between old and new row. For example, ActualQty 1→3 gives qdif
                    // 2, and Quantity 4→4 gives rqdif 0.
                    qdif = globals.GetDecimal(dNew["ActualQty"].ToString()) - globals.GetDecimal(dOld["ActualQty"].ToString());
                    rqdif = globals.GetDecimal(dNew["Quantity"].ToString()) - globals.GetDecimal(dOld["Quantity"].ToString());
                }
                else
                {
                    // A new line counts its full quantities as the change.
                    qdif = globals.GetDecimal(dNew["ActualQty"].ToString());
                    rqdif = globals.GetDecimal(dNew["Quantity"].ToString());
                }
                if (rType != 1)
                {
                    dDetail = dbRoutines.getDataByUID("MatDetail", dNew["StockUID"].ToString());
                    if (dDetail != null)
                    {
                        tAmt = globals.GetDecimal(dDetail["Available"].ToString());
                        // Raising the requested quantity takes stock out, and receiving puts it
                        // back unless the line is a planned removal or a return. For example,
                        // Available 10 on a new line of Quantity 4 and ActualQty 0 gives 6, and
                        // later receiving all 4 gives 10 again.
                        tAmt -= rqdif;
                        if (!globals.GetBoolean(dNew["PRemoval"].ToString()) && !globals.GetBoolean(dNew["IsReturn"].ToString()))
                            tAmt += qdif;
                        
                        // Clamped at zero. For example, Available 2 with rqdif 5 would be -3 and
                        // is stored as 0.
                        if (tAmt < 0)
                            tAmt = 0;
                        dDetail["Available"] = tAmt;
                        dbRoutines.UpdateTable(dDetail, "MatDetail", "Available");
                        // A new line logs the quantity sent out as an RMA-out transaction. Later
                        // edits log only increases in received quantity.
                        if (dOld == null)
                            AddRMATrans(dNew, rqdif, globals.tInvAction.iRMAOut, dNew["StockUID"].ToString());
                        else if(qdif > 0)
                        {    
                            // Only increases in ActualQty are logged on edits. PRemoval picks
                            // iRMAReceive, and its absence picks iRMARemoved.
                            if(!globals.GetBoolean(dNew["PRemoval"].ToString()))
                                AddRMATrans(dNew, qdif, globals.tInvAction.iRMARemoved, dNew["StockUID"].ToString());
                            else
                                AddRMATrans(dNew, qdif, globals.tInvAction.iRMAReceive, dNew["StockUID"].ToString());
                        }
                    
                    }
                }
                
            }
            else
            {
                // Deletion runs for any line type whose stock record exists.
                dDetail = dbRoutines.getDataByUID("MatDetail", dNew["StockUID"].ToString());
                if (dDetail != null)
                {
                    // On delete, Available is raised by the part of the line not yet received.
                    tAmt = globals.GetDecimal(dDetail["Available"].ToString());
                    // Only the unreceived part returns. For example, Quantity 4 with ActualQty 1
                    // adds 3, so Available 10 becomes 13. There is no clamp and no transaction
                    // here.
                    rqdif = globals.GetDecimal(dNew["QUANTITY"].ToString()) - globals.GetDecimal(dNew["ActualQty"].ToString());
                    dDetail["Available"] = tAmt + rqdif;
                    dbRoutines.UpdateTable(dDetail, "MatDetail", "Available");
                }            
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Acts only when the line's CreditAmount is above zero. The Invoice flag takes precedence over
    /// the Credit flag, and with neither set nothing happens. The line's EditUID is used as the
    /// posting user.
    /// </summary>
    [SqlProcedure]
    public static void DoRMACredit(string aUID)
    {
        DataRow dItem = null;
        DataRow dEquip = null;
        string CustUID = "";
        string errInfo = "RMA.DoRMACredit " + globals.QuotedStr(aUID);

        try
        {
            dItem = dbRoutines.getDataByUID("RMAItem", aUID);
            // The customer comes from the linked equipment. With no equipment, CustUID stays "",
            // which later stops the new-invoice and deposit paths.
            dEquip = dbRoutines.getDataByUID("CustEquip", dItem["CustEQUID"].ToString());
            if(dEquip != null)
                CustUID = dEquip["CustUID"].ToString();
            if (globals.GetDecimal(dItem["CreditAmount"].ToString()) > 0)
            {
                if (globals.GetBoolean(dItem["Invoice"].ToString()))
                    CreateRMAInvoice(dItem, dItem["EditUID"].ToString(), CustUID,  globals.GetDecimal(dItem["Quantity"].ToString()));
                else
                    if (globals.GetBoolean(dItem["Credit"].ToString()))
                        CreditCustomer(dItem, CustUID, dItem["EditUID"].ToString());
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Either credits the line's existing invoice with a payment, or builds a new credit invoice
    /// for the customer with copies of the order material and equipment rows. If neither an invoice
    /// nor a customer is found, nothing is written.
    /// </summary>
    static void CreateRMAInvoice(DataRow dItem, string uUID, string CustUID, decimal aQty)
    {

        DataRow dInv = null;
        DataRow dDef = null;
        DataRow dCustEquip = null;
        DataRow dMat = null;
        DataRow dRow = null;
        string PackageUID = "", iUID, nUID, tUID;
        decimal amt, invAmt;
        long iNum, nNum;

        string errInfo = "RMA.DoRMAInvoice" + globals.QuotedStr(dItem["UID"].ToString()) + ", " + globals.QuotedStr(uUID) + ", " +
            globals.QuotedStr(CustUID) + ", " + aQty.ToString();
        try
        {
            dInv = dbRoutines.getDataByUID("Invoice", dItem["InvoiceUID"].ToString());
            dDef = dbRoutines.GetDataRow("Select CreditBeforeTax, dExportInvoice from defaults");
            dCustEquip = dbRoutines.getDataByUID("CustEquip", dItem["CustEQUID"].ToString());
            if (dCustEquip != null)
            {
                // CustUID is replaced by the equipment's customer, and the equipment's order
                // material is fetched for the tax check and the copy below.
                CustUID = dCustEquip["CustUID"].ToString();
                dMat = dbRoutines.getDataByUID("OrderMat", dCustEquip["MatUID"].ToString());
                PackageUID = globals.GetString(dCustEquip["MatUID"].ToString());
            }

            // Without a defaults row, the method returns before anything is written.
            if (dDef == null) return;
            amt = globals.GetDecimal(dItem["CreditAmount"].ToString());
            if (!globals.IsEmpty(dItem["INVOICEUID"].ToString()) && dInv != null)
            {
                //add payment and payDetail records
                iUID = dInv["UID"].ToString();
                iNum = globals.GetLongInt(dInv["INVOICENUMBER"].ToString());
                // Tax is added unless defaults credit before tax or the material is non-taxable.
                // For example, an amount of 100 at a combined rate of 0.07 becomes 107.
                if (globals.GetBoolean(dDef["CREDITBEFORETAX"].ToString()) ||
                    (dMat != null && globals.GetBoolean(dMat["NONTAXABLE"].ToString())))
                    invAmt = amt;
                else
                {
                    tUID = dInv["TaxGroupUID"].ToString();
                    invAmt = amt + CalcTaxAmount(amt, tUID);
                }
                CreateCreditPayment(dInv, invAmt, true, uUID);
                // The credited invoice's number is stored on the line as its CreditNumber.
                dItem["CreditNumber"] = iNum;
                dbRoutines.UpdateTable(dItem, "RMAItem", "CreditNumber");
                AddRMALink(dItem["RMAUID"].ToString(), dItem["UID"].ToString(), iUID, "", dItem["ITEMUID"].ToString(), "Invoice Credited",
                    globals.GetLongInt(dItem["RMANUMBER"].ToString()),iNum, 0, globals.GetDecimal(dItem["Quantity"].ToString()), dItem["SerialNumber"].ToString(), 
                    globals.tInvAction.iItemReturn, PackageUID); 
            }
            else if (CustUID != "")
            {
                dRow = dbRoutines.getDataByUID("Cust", CustUID);
                // The new invoice gets an "RM" UID and customer data, then the next invoice
                // number. That number is also stored on the line as CreditNumber.
                dInv = dbRoutines.NewRec("Invoice", "RM");
                Invoice.InitInvoiceFromCust(dInv, dRow);
                nNum = nextNum.getNextNum((int)globals.tNumTypes.ntInvoice);
                dInv["INVOICENUMBER"] = nNum;
                nUID = dInv["UID"].ToString();
                dItem["CreditNumber"] = nNum;

                dInv["PROJECTUID"] = "";
                dInv["ISFIXED"] = false;

                dInv["INVOICETYPECODE"] = globals.tInvType.tCredit;

                dInv["DEPOSITUID"] = "";

                dInv["INVOICEDATE"] = DateTime.Now;

                dInv["QBEXPORTED"] = false;
                dInv["INVOICEID"] = "";
                dInv["qbExport"] = dDef["dExportInvoice"];


                //calculate counts and totals as if an invoice
                Invoice.RecalcInvoice(dInv);

                //insert invoice
                dbRoutines.InsertRecord(dInv, "Invoice");

                //insert orderMat record
                if (dMat != null)
                {
                    // Giving the fetched row a new UID and order fields makes it a new OrderMat
                    // row on the credit invoice. PackageUID follows the copy so the equipment and
                    // the link point at it.
                    dMat["UID"] = globals.GetUID("RM");
                    PackageUID = dMat["UID"].ToString();
                    dMat["DateIn"] = DateTime.Now.Date;
                    dMat["ISFIXED"] = dInv["ISFIXED"];
                    dMat["ORDERUID"] = dInv["UID"].ToString();
                    dMat["ORDERNUMBER"] = dInv["INVOICENUMBER"];
                    dMat["QUANTITY"] = aQty;
                    // Retail is per unit. For example, 90 over a quantity of 3 gives 30. A
                    // quantity of 0 throws on the division, and the exception goes to the catch
                    // below.
                    if (aQty.Equals((decimal)1))
                        dMat["Retail"] = amt;
                    else
                        dMat["Retail"] = amt / aQty;

                    dbRoutines.InsertRecord(dMat, "OrderMat");
                }

                //insert custequip record
                if (dCustEquip != null)
                {
                    // The equipment is copied the same way, as an RMA-credit link to the new
                    // invoice with nothing invoiced yet. When no material copy was made,
                    // PackageUID still holds the original MatUID.
                    dCustEquip["UID"] = globals.GetUID("RM");
                    dCustEquip["MatUID"] = PackageUID;
                    dCustEquip["ORDERUID"] = dInv["UID"].ToString();
                    dCustEquip["ORDERNUMBER"] = dInv["INVOICENUMBER"];
                    dCustEquip["QUANTITY"] = aQty;
                    dCustEquip["PACKUID"] = "";
                    dCustEquip["INVOICEDQTY"] = 0;
                    dCustEquip["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatRMACredit;
                    dbRoutines.InsertRecord(dCustEquip, "CustEquip");
                }

                //update rma item record
                dbRoutines.UpdateTable(dItem, "RMAItem", "CreditNumber");
                // Here the new invoice is the credit side. The source is "" and the source number
                // is 0.
                AddRMALink(dItem["RMAUID"].ToString(), dItem["UID"].ToString(), "", nUID, dItem["ITEMUID"].ToString(), "Created Invoice",
                    globals.GetLongInt(dItem["RMANUMBER"].ToString()), 0, nNum, globals.GetDecimal(dItem["Quantity"].ToString()), dItem["SerialNumber"].ToString(), 
                    globals.tInvAction.iItemReturn, PackageUID); 

                //add payment record
                CreateCreditPayment(dInv, amt, false, uUID);

            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the tax on iTotal. The cRate is used when positive, otherwise the eRate, and the
    /// other three rates take no part. For example, 100 at cRate 0 and eRate 0.05 gives 5.
    /// </summary>
    static decimal CalcTaxAmount(decimal iTotal, string taxCode)
    {
        decimal cRate = 0;
        decimal sRate = 0;
        decimal oRate = 0;
        decimal eRate = 0;
        decimal iRate = 0;
        decimal aTax = 0;
        string errInfo = "RMA.CalcTaxAmount" + iTotal.ToString() + ", " + globals.QuotedStr(taxCode);
        try
        {
            dbglobals.GetTotalTaxRates(taxCode, out sRate, out cRate, out oRate, out eRate, out iRate);
            if (cRate > 0)
                aTax = iTotal * cRate;
            else
                aTax = iTotal * eRate;
            return aTax;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Inserts a Payment copied from the invoice and then a PayDetail that applies the full iTotal
    /// to that invoice. Pay type 3 with QBEXPORT false marks a credit against an existing invoice,
    /// and type 8 is used otherwise. An unknown user UID throws when PostedBy is set.
    /// </summary>
    static void CreateCreditPayment(DataRow dInvoice, decimal iTotal, bool asCredit, string uUID)
    {
        DataRow dPayment = null;
        DataRow dPayDetail = null;
        DataRow dUser = null;
        string errInfo = "RMA.CreateCreditPayment " + globals.QuotedStr(dInvoice["UID"].ToString()) + ", " + iTotal.ToString() + ", " +
            globals.QuotedStr(asCredit.ToString()) + ", " + globals.QuotedStr(uUID);
        try
        {
            dUser = dbRoutines.getDataByUID("SMPUser", uUID);
            dPayment = dbRoutines.NewRec("Payment", "RM");
            dbRoutines.CopyRec(dInvoice, dPayment, false);
            dPayment["CREDIT"] = true;
            dPayment["PAYMENTAMOUNT"] = iTotal;
            dPayment["BALANCE"] = 0;
            if (asCredit)
            {
                dPayment["PAYTYPEID"] = 3;
                dPayment["QBEXPORT"] = false;
            }
            else
                dPayment["PAYTYPEID"] = 8;
            dPayment["PAYMETHODUID"] = dbglobals.GetUIDByName("payMethod", "Refund");
            dPayment["PAYMETHOD"] = "Item Return";
            dbRoutines.InsertRecord(dPayment, "Payment");
            dPayDetail = dbRoutines.NewRec("PayDetail", "RM");
            // Whatever the two CopyRec calls transfer, the assignments after them run last, so
            // those assignments decide their columns.
            dbRoutines.CopyRec(dPayment, dPayDetail);
            dPayDetail["PAYMENTUID"] = dPayment["UID"];
            dPayDetail["PAYMENTAMOUNT"] = dPayment["PAYMENTAMOUNT"];
            dPayDetail["PAYMENTBALANCE"] = dPayment["BALANCE"];
            dbRoutines.CopyRec(dInvoice, dPayDetail);
            // Sales tax and excise tax are combined into one figure.
            dPayDetail["INVSALESTAX"] = globals.GetDecimal(dInvoice["SALESTAX"].ToString()) + globals.GetDecimal(dInvoice["EXCISETAX"].ToString());
            dPayDetail["DateIn"] = DateTime.Now.Date;
            dPayDetail["INVOICEUID"] = dInvoice["UID"];
            dPayDetail["INVOICETOTAL"] = dInvoice["TOTAL"];
            dPayDetail["INVOICEBALANCE"] = dInvoice["BALANCE"];
            // Payable is the total minus what is already covered. For example, 200 - (50 + 25)
            // gives 125.
            dPayDetail["INVPAYABLE"] = globals.GetDecimal(dInvoice["TOTAL"].ToString()) -
                (globals.GetDecimal(dInvoice["DEPOSIT"].ToString()) + globals.GetDecimal(dInvoice["PREPAIDUSED"].ToString()));
            dPayDetail["APPLIEDAMT"] = iTotal;
            dPayDetail["CREDIT"] = true;
            dPayDetail["POSTEDBY"] = dUser["NAME"];
            dPayDetail["POSTEDBYUID"] = uUID;
            dPayDetail["APPLIED"] = true;
            dPayDetail["ISDISTRIBUTED"] = true;

            dbRoutines.InsertRecord(dPayDetail, "payDetail");


        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Records the line's CreditAmount as a new Deposit for the customer and adds the same amount
    /// to the customer's DepositOnAccount. For example, 40 plus 25 gives 65. Nothing happens for an
    /// unknown customer, and an unknown user throws at PostedBy.
    /// </summary>
    static void CreditCustomer(DataRow dItem, string CustUID, string uUID)
    {
        DataRow dDeposit = null;
        DataRow dRow = null;
        DataRow dUser = null;
        string errInfo = "RMA.CreditCustomer " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(uUID);
        try
        {
            dUser = dbRoutines.getDataByUID("SMPUser", uUID);
            dRow = dbRoutines.getDataByUID("Cust", CustUID);
            if (dRow != null)
            {
                dDeposit = dbRoutines.NewRec("Deposit", "RM");
                dDeposit["CustUID"] = CustUID;
                dDeposit["CustName"] = dRow["Name"].ToString();
                // CustUID and CustName are set before this call, so any same-named column it
                // transfers replaces them.
                dbRoutines.CopyRec(dRow, dDeposit, false);
                dDeposit["DatePaid"] = DateTime.Now.Date;
                dDeposit["Amount"] = dItem["CreditAmount"];
                dDeposit["Notes"] = "RMA Credit";
                dDeposit["PostedByUID"] = uUID;
                dDeposit["PostedBy"] = dUser["UserName"].ToString();
                dbRoutines.InsertRecord(dDeposit, "Deposit");
                // The balance is raised in the same call as the deposit insert, so both reflect
                // the same amount.
                dRow["DepositOnAccount"] = globals.GetDecimal(dRow["DepositOnAccount"].ToString()) + globals.GetDecimal(dItem["CreditAmount"].ToString());
                dbRoutines.UpdateTable(dRow, "Cust", "DepositOnAccount");
            }

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errInfo, ex.Message, ex);
            throw ex;
        }
    }
};
