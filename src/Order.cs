/*
 * Keeps Service and Install order rows and their child tables in step with each change, and offers
 * procedures that void, close or recalculate one order by UID. The Service and Install triggers do
 * the same work per affected row. On delete they remove the order's child rows and refresh what
 * the order was linked to. On insert or update they reconcile prepaid hours and call SetTotals.
 * They also sync equipment link status and queue emails. SetTotals runs RecalcOrder,
 * UpdateOrderStatus, UpdateDueDate and UpdateCodes on the in-memory row. It then writes back the
 * column list that UpdateCodes returns joined to GetFList, and refreshes invoice, project,
 * maintenance and customer LastService. Each method logs failures through dbglobals.writeELog and
 * rethrows.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Server;

/// <summary>
/// Static trigger and procedure entry points for order tables, with helpers that fill calculated,
/// status, code and due-date columns on a DataRow before it is written back.
/// </summary>
public class Order
{
    public Order()
    {
    }

	/// <summary>
	/// Returns the semicolon-separated column names that SetTotals appends after the UpdateCodes
	/// list as the columns to write. Every calculated total, address and discount column that
	/// RecalcOrder and its helpers fill must be named here to be saved. The string has no leading
	/// separator because the UpdateCodes result already ends with ";".
	/// </summary>
	public static string GetFList()
    {
		// The same list is passed for Service rows and for Install rows, so each name here is used
		// for either table.
		return "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;" +
		"Materials;CostMaterials;MatNoTax;MatTaxable;Labor;CostLabor;LaborTaxable;LaborNoTax;Service;CostService;ServiceTaxable;ServiceNoTax;" +
		"TaxSubTotal;NonTaxSubTotal;SubTotal;DiscountAmt;" +
		"CostSalesTax;ProfitSalesTax;CostDiscount;CostSubTotal;CostTotal;ProfitLabor;ProfitMaterials;ProfitOther;ProfitFreight;" +
		"profitService;profitDiscount;ProfitSubTotal;ProfitTotal;SalesTax;Total;ExciseTax;" +
		"PrepaidItems;PrePaidHours;PrePaidTaxable;PrePaidNoTax;PrepaidUsed;" +
		"FixedLaborPrice;FixedLaborProfit;FixedMatPrice;FixedMatProfit;FixedServicePrice;FixedServiceProfit;FixedSubTotal;" +
		"FixedTaxTotal;FixedTotal;FixedTotalProfit;FixedMarkupPct;FixedProfitPct;" +
		"InvoiceTotalRate;InvoicedTotal;Invoiced;InvoiceStatusCode;" +
		"AddressBlock;phone;fPhone;fFax;Fax;FCell;Cell;FPager;Pager;" +
        "BillAddressBlock;fBillphone;billPhone;FBillFax;BillFax;" +
        "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;" +
        "CustName;Address1;Address2;City;St;Zip;"+
        "BillName;BillAddress1;BillAddress2;BillCity;BillSt;BillZip;"+
        "MailName;MailAddress1;MailAddress2;MailCity;MailSt;MailZip;MailAddressBlock;"+
        "FMailPhone;MailPhone;BillingUID;"+
        "TotalTechcommission;TotalSalesCommission;"+
        "LockTax;TotalItemDiscount;TotalOrderDiscount;MaterialDiscount;LaborDiscount;ServiceDiscount;TotalPartnerDiscount;"+
        "PDTotal;qbExportSubBills;OrderStatusUID;DateTimeDue;ProfitPercent";
	}


    /// <summary>
    /// Trigger on Service for insert, update and delete; it handles every row the statement
    /// touched, passing IsService true to SetTotals and the email helpers.
    /// </summary>
    [SqlTrigger(Name = "ServiceUpdate", Target = "Service", Event = "FOR INSERT, UPDATE, DELETE")]
	public static void ServiceUpdate()
	{
		DataSet dInserted, dDeletedSet;
		DataRow dRow, dDeleted, dRow3;
		string tblName = "Service";
		decimal PrepaidHours;
        System.Collections.Generic.List<object> plist = new System.Collections.Generic.List<object>(); ;
		// Set once any affected order has a task with scheduled hours. After the loop it causes a
		// single SetTechSave call for the whole statement rather than one per row, and once true
		// it skips further checks.
		bool DoSetTech = false;
		dRow = null;

		// The trigger context tells which action fired, and so which branch runs and whether
		// pre-images exist.
		SqlTriggerContext ttx = SqlContext.TriggerContext;
		string errLoc = "Order.ServiceUodate ";
		try
		{
			if (ttx.TriggerAction == TriggerAction.Delete)
			{
				// Rows of the deleted pseudo-table come back in a DataSet whose table is named
				// "Table"; only their UIDs are used to fetch the full deleted rows.
				dDeletedSet = dbRoutines.GetDeletedDataSet(tblName);
				foreach (DataRow dd in dDeletedSet.Tables["Table"].Rows)
				{
					dRow = dbRoutines.GetDeletedRow(dd["UID"].ToString(), tblName);
					if (!DoSetTech)
					{
						// This check must run before OrderTask rows are deleted below; afterwards
						// the query would find no scheduled task and DoSetTech would stay false.
						dRow3 = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
						DoSetTech = (dRow3 != null);
					}
					// Each child table keyed by OrderUID is cleared for the deleted order, one
					// statement per table.
					dbRoutines.execQuery("Delete from OrderTax where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from OrderTask where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from OrderMat where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from CustEquip where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from MatLinkD where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from OrderServices where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from OrderDetail where OrderUID = @p1", dRow["UID"]);
					dbRoutines.execQuery("Delete from Repair where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderAssets where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderInvLink where OrderUID = @p1", dRow["UID"]);
					// Removes this order's custom-field rows for the service submodule.
					dbglobals.DeleteCustoms(globals.tSubModule.tsService, dRow["UID"].ToString());
					// IsDeleted true skips recalculation and writing the order back, since it no
					// longer exists. KeepIt true still refreshes the invoice, project and
					// maintenance totals the deleted row pointed to, and the customer's
					// LastService.
					SetTotals(dRow, null, true, true, true);
					if (dbglobals.doEmail())
					{
						FSEvents.AddTaskEmail(dRow, true, true);
						// FCPOS emails are sent only when the FCPOSEMAIL setting is exactly the
						// string "1".
						if (dbglobals.GetValueSetting("FCPOSEMAIL").Equals("1")) FSEvents.AddFCPOSEmail(dRow, true, true);
					}
				}
			}
			else if (ttx.TriggerAction == TriggerAction.Update || ttx.TriggerAction == TriggerAction.Insert)
			{
				// The inserted pseudo-table holds the new images for both insert and update.
				dInserted = dbRoutines.GetInsertedDataSet(tblName);
				foreach (DataRow dr in dInserted.Tables["Table"].Rows)
				{
					dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), tblName);
					// A new order starts unlocked, so RecalcOrder and UpdateCodes compute tax
					// fresh. The value reaches the table when SetTotals writes it, because LockTax
					// is in GetFList.
					if (ttx.TriggerAction == TriggerAction.Insert) dRow["LockTax"] = false;
					// Pre-update image of the same order; the null checks below treat its absence
					// as a new order.
					dDeleted = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tblName);
					// Prepaid hours applied to the order are cleared when the customer or billing
					// account changes, or when the invoice type moves into or out of prepaid. For
					// example, an update from prepaid to another type has differing codes with the
					// old one prepaid, so it clears; a change between two non-prepaid types does
					// not.
					if (dDeleted != null &&
						(dRow["BillingUID"].ToString() != dDeleted["BillingUID"].ToString() || dRow["CustUID"].ToString() != dDeleted["CustUID"].ToString() ||
						(globals.GetInt(dRow["InvoiceTypeCode"].ToString()) != globals.GetInt(dDeleted["InvoiceTypeCode"].ToString()) &&
						(globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid || globals.GetInt(dDeleted["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid))))
						CustHour.clearOrderPrepaids(dRow["UID"].ToString());
					else if (ttx.TriggerAction == TriggerAction.Insert && globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid)
					{
						// A new prepaid order draws on the customer's prepaid balance for its
						// billing account, and only when that balance is above zero.
						CustHour.getPrepaidHours(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), out PrepaidHours);
						if (PrepaidHours > 0) CustHour.applyOrderPrepaids(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), dRow["UID"].ToString());
					}
					// When the invoice, project or maintenance link changes, SetTotals is called
					// with IsDeleted true. IsDeleted true skips the order recalculation but still
					// refreshes the linked totals: the old row's links, so the invoice, project or
					// maintenance left drops this order, then the new row's links.
					if (dDeleted != null &&
						(dRow["InvoiceUID"].ToString() != dDeleted["InvoiceUID"].ToString() || dRow["ProjectUID"].ToString() != dDeleted["ProjectUID"].ToString() ||
						dRow["MaintUID"].ToString() != dDeleted["MaintUID"].ToString())) { SetTotals(dDeleted, null, true, true, true); SetTotals(dRow, dDeleted, true, true, true); }
					else SetTotals(dRow, dDeleted, true, false, true);
					// Runs after SetTotals, so this statement's recalculation still used the old
					// LockTax. Once an order is both closed and invoiced, later recalculations
					// keep its tax as it stands.
					if (ttx.TriggerAction == TriggerAction.Update)
					{
						if (globals.GetBoolean(dRow["Closed"].ToString()) && globals.GetBoolean(dRow["Invoiced"].ToString()))
						{
							dRow["LockTax"] = true;
							// Writes the row back with only LockTax as the column list.
							dbRoutines.UpdateTable(dRow, tblName, "LockTax");
						}
					}
					// For a till-done order that now has an invoice, reserved equipment lines
					// become completed with InvoicedQty equal to Quantity. The next block is the
					// reverse case; the two are exclusive because one needs InvoiceUID set and the
					// other needs it empty.
					if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiTillDone && !globals.IsEmpty(dRow["InvoiceUID"].ToString()))
					{
                        // The shared parameter list is cleared and refilled so its order matches
                        // @p1, @p2 and @p3 in the query.
                        plist.Clear();
                        plist.Add((int)globals.tLinkstatus.tlCompleted);
                        plist.Add(dRow["UID"]);
                        plist.Add((int)globals.tLinkstatus.tlReserved);
						dbRoutines.execQuery("Update CustEQuip set InvoicedQty = Quantity, LinkStatusCode = @p1 where OrderUID = @p2 and LinkStatusCode = @p3", plist);
					}
                    // A till-done order with no invoice moves completed equipment back to reserved
                    // and zeroes InvoicedQty, undoing the block above when the invoice link is
                    // removed.
                    if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiTillDone && globals.IsEmpty(dRow["InvoiceUID"].ToString()))
					{
						plist.Clear();
                        plist.Add((int)globals.tLinkstatus.tlReserved);
						plist.Add(dRow["UID"]);
                        plist.Add((int)globals.tLinkstatus.tlCompleted);
						dbRoutines.execQuery("Update CustEQuip set InvoicedQty = 0, LinkStatusCode = @p1 where OrderUID = @p2 and LinkStatusCode = @p3", plist);
					}
					if (dbglobals.doEmail())
					{
                        Issue.EmailTicketStatusChange(dRow, dDeleted, true);  
						FSEvents.AddTaskEmail(dRow, true, false);
                        // A status email goes out for a new order, a changed OrderStatusUID, or a
                        // changed ServReq where both images have that column. DataRow column
                        // lookups by name ignore case, so the differing spellings refer to one
                        // column.
                        if (dDeleted == null || !dRow["OrderStatusUID"].Equals(dDeleted["OrderStatusUID"]) ||
                          (dRow.Table.Columns.IndexOf("SERVREQ") > -1 && dDeleted.Table.Columns.IndexOf("SERVREQ") > -1 &&
                          !string.Equals(globals.GetString(dRow["ServReq"].ToString()), globals.GetString(dDeleted["servReq"].ToString())))) FSEvents.AddOrderStatusEmail(dRow, dDeleted, true);
						if (dbglobals.GetValueSetting("FCPOSEMAIL").Equals("1")) FSEvents.AddFCPOSEmail(dRow, true, false);
					}
					// The scheduled-task check is repeated only for new orders or when a field
					// listed here changed, and only until one order has matched.
					if (!DoSetTech &&
						(dDeleted == null || !globals.CompFields(dRow, dDeleted, "BillingUID") || !globals.CompFields(dRow, dDeleted, "CustUID") ||
						!globals.CompFields(dRow, dDeleted, "BillingStatUID") || !globals.CompFields(dRow, dDeleted, "Closed") ||
						!globals.CompFields(dRow, dDeleted, "Invoiced") || !globals.CompFields(dRow, dDeleted, "OrderStatusUID")))
					{
						dRow3 = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
						DoSetTech = (dRow3 != null);
					}
				}
			}
			// Runs once after every row has been handled, and only if some affected order had
			// scheduled task hours.
			if (DoSetTech) dbglobals.SetTechSave();
		}
		catch (Exception ex)
		{
			// The error is logged with errLoc and rethrown, so the triggering statement fails
			// instead of leaving partial child changes unreported.
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}


    /// <summary>
    /// Trigger on Install with the same steps as ServiceUpdate. It passes IsService false to
    /// SetTotals and the email helpers, and the install submodule when deleting custom fields.
    /// </summary>
    [SqlTrigger(Name = "InstallUpdate", Target = "Install", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void InstallUpdate()
    {
        DataSet dInserted, dDeletedSet;
        DataRow dRow, dDeleted, dRow3;
        string tblName = "Install";
        decimal PrepaidHours;
        System.Collections.Generic.List<object> plist = new System.Collections.Generic.List<object>(); ;
		bool DoSetTech = false;
		dRow = null;

        SqlTriggerContext ttx = SqlContext.TriggerContext;
        string errLoc = "Order.InstallUodate ";
        try
        {
            if (ttx.TriggerAction == TriggerAction.Delete)
            {
                dDeletedSet = dbRoutines.GetDeletedDataSet(tblName);
                foreach (DataRow dd in dDeletedSet.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetDeletedRow(dd["UID"].ToString(), tblName);
					if (!DoSetTech)
					{
						// As in the service trigger, the scheduled-task check must come before
						// OrderTask rows for the order are deleted.
						dRow3 = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
						DoSetTech = (dRow3 != null);
					}
                    dbRoutines.execQuery("Delete from OrderTax where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderTask where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderMat where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from CustEquip where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from MatLinkD where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderServices where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderDetail where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from Repair where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderAssets where OrderUID = @p1", dRow["UID"]);
                    dbRoutines.execQuery("Delete from OrderInvLink where OrderUID = @p1", dRow["UID"]);
                    dbglobals.DeleteCustoms(globals.tSubModule.tsInstall, dRow["UID"].ToString());
                    // The deleted install row only refreshes its linked invoice, project and
                    // maintenance totals and LastService; it is not recalculated.
                    SetTotals(dRow, null, false, true, true);
                    if (dbglobals.doEmail())
                    {
                        FSEvents.AddTaskEmail(dRow, false, true);
                        if (dbglobals.GetValueSetting("FCPOSEMAIL").Equals("1")) FSEvents.AddFCPOSEmail(dRow, false, true);
                    }
                }
            }
            else if (ttx.TriggerAction == TriggerAction.Update || ttx.TriggerAction == TriggerAction.Insert)
            {
                dInserted = dbRoutines.GetInsertedDataSet(tblName);
                foreach (DataRow dr in dInserted.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), tblName);
                    dDeleted = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tblName);
					// A new order starts with LockTax false so its tax is computed; SetTotals
					// persists the value through GetFList.
					if (ttx.TriggerAction == TriggerAction.Insert) dRow["LockTax"] = false;
					if (dDeleted != null &&
						(dRow["BillingUID"].ToString() != dDeleted["BillingUID"].ToString() || dRow["CustUID"].ToString() != dDeleted["CustUID"].ToString() ||
						(globals.GetInt(dRow["InvoiceTypeCode"].ToString()) != globals.GetInt(dDeleted["InvoiceTypeCode"].ToString()) &&
						(globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid || globals.GetInt(dDeleted["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid))))
						CustHour.clearOrderPrepaids(dRow["UID"].ToString());
					else if (ttx.TriggerAction == TriggerAction.Insert && globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiPrepaid)
					{
						CustHour.getPrepaidHours(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), out PrepaidHours);
						if (PrepaidHours > 0) CustHour.applyOrderPrepaids(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), dRow["UID"].ToString());
					}
					// When the invoice, project or maintenance link changes, the old image is
					// refreshed first so the previous parent drops this order, then the new image
					// is recalculated and saved.
					if (dDeleted != null &&
						(dRow["InvoiceUID"].ToString() != dDeleted["InvoiceUID"].ToString() || dRow["ProjectUID"].ToString() != dDeleted["ProjectUID"].ToString() ||
						dRow["MaintUID"].ToString() != dDeleted["MaintUID"].ToString())) { SetTotals(dDeleted, null, false, true, true); SetTotals(dRow, dDeleted, false, true, true); }
					else SetTotals(dRow, dDeleted, false, false, true);
					if (ttx.TriggerAction == TriggerAction.Update)
					{
						if (globals.GetBoolean(dRow["Closed"].ToString()) && globals.GetBoolean(dRow["Invoiced"].ToString()))
						{
							dRow["LockTax"] = true;
							// Only the LockTax column is passed when the closed and invoiced order
							// is written back.
							dbRoutines.UpdateTable(dRow, tblName, "LockTax");
						}
					}
					if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiTillDone && !globals.IsEmpty(dRow["InvoiceUID"].ToString()))
					{
                        plist.Clear();
                        plist.Add((int)globals.tLinkstatus.tlCompleted);
                        plist.Add(dRow["UID"]);
                        plist.Add((int)globals.tLinkstatus.tlReserved);
						// Reserved equipment on a till-done order with an invoice is marked
						// completed and fully invoiced.
						dbRoutines.execQuery("Update CustEQuip set InvoicedQty = Quantity, LinkStatusCode = @p1 where OrderUID = @p2 and LinkStatusCode = @p3", plist);
					}
                    if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiTillDone && globals.IsEmpty(dRow["InvoiceUID"].ToString()))
					{
						plist.Clear();
                        plist.Add((int)globals.tLinkstatus.tlReserved);
						plist.Add(dRow["UID"]);
                        plist.Add((int)globals.tLinkstatus.tlCompleted);
						// Without an invoice, completed equipment returns to reserved with nothing
						// invoiced.
						dbRoutines.execQuery("Update CustEQuip set InvoicedQty = 0, LinkStatusCode = @p1 where OrderUID = @p2 and LinkStatusCode = @p3", plist);
					}
					if (dbglobals.doEmail())
					{
                        Issue.EmailTicketStatusChange(dRow, dDeleted, false);
                        FSEvents.AddTaskEmail(dRow, false, false);
                        if (dDeleted == null || !dRow["OrderStatusUID"].Equals(dDeleted["OrderStatusUID"]) ||
                          (dRow.Table.Columns.IndexOf("SERVREQ") > -1 && dDeleted.Table.Columns.IndexOf("SERVREQ") > -1 &&
                          !string.Equals(globals.GetString(dRow["ServReq"].ToString()), globals.GetString(dDeleted["servReq"].ToString())))) FSEvents.AddOrderStatusEmail(dRow, dDeleted, false);
						if (dbglobals.GetValueSetting("FCPOSEMAIL").Equals("1")) FSEvents.AddFCPOSEmail(dRow, false, false);
					}
					if (!DoSetTech &&
						(dDeleted == null || !globals.CompFields(dRow, dDeleted, "BillingUID") || !globals.CompFields(dRow, dDeleted, "CustUID") ||
						!globals.CompFields(dRow, dDeleted, "BillingStatUID") || !globals.CompFields(dRow, dDeleted, "Closed") ||
						!globals.CompFields(dRow, dDeleted, "Invoiced") || !globals.CompFields(dRow, dDeleted, "OrderStatusUID")))
					{
						dRow3 = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
						DoSetTech = (dRow3 != null);
					}
                }
            }
			// Runs a single tech save for the statement once any order with scheduled task hours
			// was seen.
			if (DoSetTech) dbglobals.SetTechSave();
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Trigger on RoOrder. On delete it removes the order's roMat, roTask, roServices and roRepair
    /// rows. On insert or update it stores the earliest roDetail nextDate in NextGeneration.
    /// </summary>
    [SqlTrigger(Name = "ROUpdate", Target = "RoOrder", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ROUpdate()
    {
        DataSet dInserted, dDeleted;
        DataRow dRow=null;
        DataRow dRow2;
        string tblName = "ROOrder";

        SqlTriggerContext ttx = SqlContext.TriggerContext;
        string errLoc = "Orders.ROUpdate ";
        try
        {
            if (ttx.TriggerAction == TriggerAction.Delete)
            {
                dDeleted = dbRoutines.GetDeletedDataSet(tblName);
                if (dDeleted != null)
                {
                    foreach (DataRow dd in dDeleted.Tables["Table"].Rows)
                    {
                        dbRoutines.execQuery("delete from roMat where orderuid = @p1", dd["UID"]);
                        dbRoutines.execQuery("delete from roTask where orderuid = @p1", dd["UID"]);
                        dbRoutines.execQuery("delete from roServices where orderuid = @p1", dd["UID"]);
                        dbRoutines.execQuery("delete from roRepair where orderuid = @p1", dd["UID"]);
                    }
                }
            }
            else if (ttx.TriggerAction == TriggerAction.Update || ttx.TriggerAction == TriggerAction.Insert)
            {
                dInserted = dbRoutines.GetInsertedDataSet(tblName);
                if (dInserted != null)
                {
                    foreach (DataRow dr in dInserted.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), tblName);
						// MIN without GROUP BY returns one row even when the order has no roDetail
						// rows; its nDate is then NULL and is copied into NextGeneration as is.
						dRow2 = dbRoutines.getDataRow("Select min(nextDate) as nDate from roDetail where orderuid = @p1", dRow["UID"]);
                        if (dRow2 != null)
                        {
							dRow["NextGeneration"] = dRow2["nDate"];
							// Writes back only NextGeneration.
							dbRoutines.UpdateTable(dRow, "ROOrder", "NextGeneration");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


/// <summary>
/// Voids the order with this UID, found in Service first and then Install. It returns without
/// change when neither table has the UID or the order is already invoiced. Otherwise it zeroes
/// child quantities and hours, removes packs, repairs and assets, then closes the order as voided
/// with zero totals.
/// </summary>
[SqlProcedure]
	public static void VoidOrder(string UID)
	{
		DataRow dRow = null;
		bool IsService = false;
		System.Collections.Generic.List<object> params1 = new System.Collections.Generic.List<object>(); 
		string errLoc = "Order.VoidOrder " + globals.QuotedStr(UID);

		try
		{
			dRow = dbRoutines.getDataByUID("Service", UID);
			// If Service has no match, Install is tried; IsService is set only when the Service
			// lookup succeeded and selects the table written at the end.
			if (dRow == null) dRow = dbRoutines.getDataByUID("Install", UID); else IsService = true;
			if (dRow == null || globals.GetBoolean(dRow["Invoiced"].ToString())) return;
			// Tasks keep their rows but lose fixed pricing and all hours, and are locked.
			dbRoutines.execQuery("Update orderTask set isFixed = 'false', ScheduledHours = 0, BillHours= 0, prepaidhours = 0, islocked = 'true' where orderuid = @p1", UID);
			dbRoutines.execQuery("Update orderServices set isFixed = 'false', quantity = 0, prepaidCount = 0 where orderuid = @p1", UID);
			dbRoutines.execQuery("Update orderMat set isFixed = 'false', quantity = 0 where orderuid = @p1", UID);
			dbRoutines.execQuery("Update CustEquip set quantity = 0 where orderuid = @p1", UID);
            dbRoutines.execQuery("Delete from orderPack where orderuid = @p1", UID);
			dbRoutines.execQuery("Delete from repair where orderuid = @p1", UID);
			dbRoutines.execQuery("Delete from orderAssets where orderuid = @p1", UID);
			dRow["Closed"] = true;
			dRow["DateTimeClosed"] = DateTime.Now;
			// Both the billing status UID and its display name are set to the literal "Voided".
			dRow["BillingStatUID"] = "Voided";
			dRow["BillingStat"] = "Voided";
			// Zeroes the totals on the in-memory row; they are saved by the full-record update
			// that follows.
			ResetTotals(dRow);
			if (IsService) dbRoutines.UpdateFullRec(dRow, "Service"); else dbRoutines.UpdateFullRec(dRow, "Install");
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}


	/// <summary>
	/// Sets every total, cost, profit, discount and charge column on the row to zero in memory
	/// only; the caller must save the row. Column names are case-insensitive on the DataRow, so
	/// upper- and mixed-case names address the same columns.
	/// </summary>
	private static void ResetTotals(DataRow dRow)
    {
        string errLoc = "Order.ResetTotals " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            dRow["SALESTAX"] = 0;
            dRow["EXCISETAX"] = 0;
            dRow["PREPAIDUSED"] = 0;
            dRow["MATERIALS"] = 0;
            dRow["MATNOTAX"] = 0;
            dRow["MATTAXABLE"] = 0;
            dRow["LABORTAXABLE"] = 0;
            dRow["LABORNOTAX"] = 0;
            dRow["SERVICE"] = 0;
            dRow["SERVICENOTAX"] = 0;
            dRow["SERVICETAXABLE"] = 0;
            dRow["TAXSUBTOTAL"] = 0;
            dRow["NONTAXSUBTOTAL"] = 0;
            dRow["LABOR"] = 0;
            dRow["TOTAL"] = 0;
            dRow["SUBTOTAL"] = 0;
            dRow["COSTLABOR"] = 0;
            dRow["COSTSERVICE"] = 0;
            dRow["COSTMATERIALS"] = 0;
            dRow["COSTOTHER"] = 0;
            dRow["COSTSALESTAX"] = 0;
            dRow["COSTSUBTOTAL"] = 0;
            dRow["COSTTOTAL"] = 0;
            dRow["COSTFREIGHT"] = 0;
            dRow["COSTDISCOUNT"] = 0;
            dRow["PROFITLABOR"] = 0;
            dRow["PROFITMATERIALS"] = 0;
            dRow["PROFITSERVICE"] = 0;
            dRow["PROFITOTHER"] = 0;
            dRow["PROFITSALESTAX"] = 0;
            dRow["PROFITSUBTOTAL"] = 0;
            dRow["PROFITTOTAL"] = 0;
            dRow["PROFITFREIGHT"] = 0;
            dRow["PROFITDISCOUNT"] = 0;
            dRow["PREPAIDTAXABLE"] = 0;
            dRow["PREPAIDNOTAX"] = 0;
            dRow["SERVICETAXABLE"] = 0;
            dRow["SERVICENOTAX"] = 0;
            dRow["TotalSalesCommission"] = 0;
            dRow["TotalTechCommission"] = 0;
            dRow["TotalItemDiscount"] = 0;
            dRow["TotalOrderDiscount"] = 0;
            dRow["MaterialDiscount"] = 0;
            dRow["LaborDiscount"] = 0;
            dRow["ServiceDiscount"] = 0;
            dRow["TotalPartnerDiscount"] = 0;
			dRow["TripCharge"] = 0;
			dRow["Freight"] = 0;
			dRow["OtherCharges"] = 0;
			dRow["DiscountRate"] = 0;
			dRow["Premium"] = 0;
			dRow["DiscountAmt"] = 0;
			dRow["TotalItemDiscount"] = 0;
			dRow["TotalOrderDiscount"] = 0;
			dRow["TotalPartnerDiscount"] = 0;
		}
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Looks up the UID in Service, then Install, and writes the row back to its table with UID as
    /// the column list. result is true when a row was found and written, false when neither table
    /// has the UID.
    /// </summary>
    [SqlProcedure]
    public static void CalcOrderTotals(string UID, out bool result)
    {
        DataRow dRow = null;
        result = false;
        bool IsService;
        string errLoc = "Order.CalcOrderTotals " + globals.QuotedStr(UID);

        try
        {
            dRow = dbRoutines.getDataByUID("Service", UID);
            if (dRow == null)
            {
                IsService = false;
                dRow = dbRoutines.getDataByUID("Install", UID);
            }
            else IsService = true;
            if (dRow != null)
            {
				if (IsService) dbRoutines.UpdateTable(dRow, "Service", "UID"); else dbRoutines.UpdateTable(dRow, "Install", "UID");
                result = true;
            }
            else result = false;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Recalculates and saves an order row, then refreshes the records it links to. IsDeleted true
    /// skips the recalculation and save, leaving only the link refresh. KeepIt false skips saving
    /// and the link refresh, so only the in-memory row changes. dDeleted is the pre-update image or
    /// null for a new or deleted order.
    /// </summary>
    public static void SetTotals(DataRow dRow, DataRow dDeleted, bool IsService, bool IsDeleted, bool KeepIt)
	{
		bool Found;
		string Changes;
		// The defaults row supplies the trackOrderStatus flag read when the status changes.
		DataRow dTemp = dbRoutines.GetDataRow("Select trackOrderStatus from defaults");
        System.Collections.Generic.List<object> params1 = new System.Collections.Generic.List<object>(); ;
		string errLoc = "Order.SetTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(IsService.ToString()) +
			", " + globals.QuotedStr(IsDeleted.ToString()) + ", " + globals.QuotedStr(KeepIt.ToString());

		try
		{
			if (!IsDeleted)
			{
				// Totals are computed first, then status and due date. UpdateCodes runs after
				// UpdateOrderStatus because OrderStatusUID is among the UID fields it reads, so
				// the status chosen there is already in place.
				RecalcOrder(dRow);
				UpdateOrderStatus(dRow, dDeleted);
				UpdateDueDate(dRow, dDeleted);
				// Changes holds the semicolon-terminated names of the columns UpdateCodes filled,
				// which are saved alongside GetFList.
				Changes = UpdateCodes(dRow, IsService);
				dbglobals.FormatAddresses(dRow, false);
                // An order with no billing account bills the customer itself; BillingUID is in
                // GetFList, so this default is saved.
                if (globals.IsEmpty(dRow["BillingUID"].ToString())) dRow["BillingUID"] = dRow["CustUID"].ToString();
				if (KeepIt)
				{
					// Status history is recorded only when tracking is enabled in defaults, a
					// pre-image exists and OrderStatusUID differs from it.
					if (dDeleted != null && dRow != null && globals.GetBoolean(dTemp["trackOrderStatus"]) && !dDeleted["OrderStatusUID"].Equals(dRow["OrderStatusUID"]))
						trackOrderStatus(dRow, dDeleted, IsService);
					if (IsService) dbRoutines.UpdateTable(dRow, "Service", Changes + GetFList()); else dbRoutines.UpdateTable(dRow, "Install", Changes + GetFList());
				}
			}
			// Runs for deleted rows too, so the parents of a removed or relinked order are
			// recalculated without it.
			if (KeepIt)
			{
				// The invoice is recalculated only for till-done orders that are invoiced and
				// linked to an invoice.
				if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tiiTillDone &&
					globals.GetBoolean(dRow["Invoiced"].ToString()) && !globals.IsEmpty(dRow["InvoiceUID"].ToString()))
					Invoice.CalcInvoiceTotals(dRow["InvoiceUID"].ToString(), out Found);
				if (!globals.IsEmpty(dRow["ProjectUID"].ToString()))
					Project.CalcProjectTotals(dRow["ProjectUID"].ToString(), out Found);
                if (!globals.IsEmpty(dRow["MaintUID"].ToString())) Customer.RecalcMaint(dRow["MaintUID"].ToString());
                // LastService is touched only when DateTimeIn is set and is new or changed. The
                // SQL moves it forward only, so a customer whose LastService is already later than
                // this DateTimeIn keeps it.
                if (!globals.IsEmpty(dRow["CustUID"].ToString()) && !globals.IsEmpty(dRow["DateTimeIn"].ToString()) &&
					(dDeleted == null || !dRow["DateTimeIn"].Equals(dDeleted["DateTimeIn"])))
                {
                    params1.Add(dRow["DateTimeIn"]);
                    params1.Add(dRow["CustUID"]);
                    dbRoutines.execQuery("Update cust set LastService = @p1  where UID = @p2 and (LastService is null or LastService < @p1)", params1);
                }
			}
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}
	

	/// <summary>
	/// Fills DateTimeDue from the order's SLA category, and only when DateTimeDue is empty and the
	/// category's DueType is above zero. With positive Hours it counts working hours inside a daily
	/// window that starts at the defaults StartTime and lasts dHPD hours; otherwise it adds DueDays
	/// and DueTime to DateTimeIn.
	/// </summary>
	private static void UpdateDueDate(DataRow dNew, DataRow dOld)
	{
		DateTime DueDate, startOfDay;
		double dHPD, allDueHours;
		DateTime dStartTime, dnStart, dnEnd, dTime;
		TimeSpan tTime;
		DataRow dRow = null;
		string errLoc = "Order.UpdateDueDate " + globals.QuotedStr(dNew["UID"].ToString());

		try
		{
			// With no defaults row the due date is left as it is.
			DataRow dTemp = dbRoutines.GetDataRow("Select StartTime, dHPD from defaults");
			if (dTemp == null) return;
			dStartTime = globals.GetTime(dTemp["StartTime"].ToString());
			startOfDay = DateTime.Now.Date;
			dHPD = globals.GetDouble(dTemp["dHPD"].ToString());
			// A missing or non-positive hours-per-day falls back to 8; with zero the day loop
			// below would never end.
			if (dHPD <= 0) dHPD = 8;
			// The window is first built on today's date. If DateTimeIn falls on an earlier day, it
			// is less than this start and is moved up to today's window start below.
			dnStart = startOfDay;
			dnStart = dnStart.AddHours(dStartTime.Hour);
			dnStart = dnStart.AddMinutes(dStartTime.Minute);
			dnEnd = dnStart;
			dnEnd = dnEnd.AddHours(dHPD);
			if (globals.isNullDate(dNew["DateTimeDue"].ToString()))
			{
				dRow = dbRoutines.getDataByUID("SLACategory", dNew["SLACatUID"].ToString());
				if (dRow != null && globals.GetInt(dRow["DueType"].ToString()) > 0)
				{
					if (globals.GetDouble(dRow["Hours"].ToString()) > 0)
					{
						DueDate = globals.GetDateTime(dNew["DateTimeIn"].ToString());
						allDueHours = globals.GetDouble(dRow["Hours"].ToString());
						// An arrival after today's window end rebuilds the window on DateTimeIn's
						// own day.
						if (DueDate > dnEnd)
						{
							startOfDay = new DateTime();
							startOfDay = DueDate.Date;
							dnStart = startOfDay;
							dnStart = dnStart.AddHours(dStartTime.Hour);
							dnStart = dnStart.AddMinutes(dStartTime.Minute);
							dnEnd = dnStart;
							dnEnd = dnEnd.AddHours(dHPD);
						}
						if (DueDate < dnStart) DueDate = dnStart;
						// Whole working days are peeled off while more than one day remains; the
						// strict comparison keeps exactly dHPD hours on the same day. Example:
						// start 08:00, dHPD 8, Hours 20, arrival 15:00. The loop adds two days
						// leaving 4 hours, giving 19:00, three hours past the 16:00 end. The spill
						// block then lands on the next day at 11:00.
						while (allDueHours > dHPD)
						{
							DueDate = DueDate.AddDays(1);
							dnEnd = dnEnd.AddDays(1);
							dnStart = dnStart.AddDays(1);
							allDueHours -= dHPD;
						}
						DueDate = DueDate.AddMinutes(allDueHours * 60);
						// Overflow past the window end carries into the next day's start. Only the
						// hours and minutes of the overflow are used, which cannot exceed one day
						// here.
						if (DueDate > dnEnd)
						{
							tTime = DueDate.Subtract(dnEnd);
							dnStart = dnStart.AddDays(1);
							dnStart = dnStart.AddHours(tTime.Hours);
							dnStart = dnStart.AddMinutes(tTime.Minutes);
							DueDate = dnStart;
						}
						dNew["DateTimeDue"] = DueDate;
					}
					else
					{
						// Calendar mode: DueDays are added to DateTimeIn's date and then DueTime's
						// hour and minute.
						DueDate = globals.GetDate(dNew["DateTimeIn"].ToString());
						DueDate = DueDate.AddDays(globals.GetInt(dRow["DueDays"].ToString()));
						dTime = globals.GetTime(dRow["DueTime"].ToString());
						DueDate = DueDate.AddHours(dTime.Hour);
						DueDate = DueDate.AddMinutes(dTime.Minute);
						dNew["DateTimeDue"] = DueDate;
					}
				}
			}
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}


	/// <summary>
	/// Chooses OrderStatusUID from OrderStatus defaults. A new order with no status gets the
	/// defaultNew status. On update, closing takes the defaultClose status and invoicing takes the
	/// defaultInvoice status. Both update checks run, so an update that closes and invoices at once
	/// ends with the invoice status. When no default row matches, the status is left unchanged.
	/// </summary>
	private static void UpdateOrderStatus(DataRow dNew, DataRow dOld)
	{
		DataRow dRow = null;
		string errLoc = "Order.UpdateOrderStatus " + globals.QuotedStr(dNew["UID"].ToString());

		try
		{
			if (dOld == null && globals.IsEmpty(globals.GetString(dNew["OrderStatusUID"].ToString())))
			{
				dRow = dbRoutines.GetDataRow("Select UID from OrderStatus where defaultNew = 'true'");
				if (dRow != null) dNew["OrderStatusUID"] = dRow["UID"];
			}
			else if (dNew != null && dOld != null)
            {
                // Fires only on the transition to closed, not on every save of an already-closed
                // order.
                if (globals.GetBoolean(dNew["Closed"].ToString()) && !dNew["Closed"].Equals(dOld["Closed"]))
				{
					dRow = dbRoutines.GetDataRow("Select UID from OrderStatus where defaultClose = 'true'");
					if (dRow != null) dNew["OrderStatusUID"] = dRow["UID"];
				}
                if (globals.GetBoolean(dNew["Invoiced"].ToString()) && !dNew["Invoiced"].Equals(dOld["Invoiced"]))
				{
					dRow = dbRoutines.GetDataRow("Select UID from OrderStatus where defaultInvoice = 'true'");
					if (dRow != null) dNew["OrderStatusUID"] = dRow["UID"];
				} 
			}
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}


	/// <summary>
	/// Fills display-name columns from their UID columns, assigns the order and reference numbers
	/// when missing, resets tax rates unless locked, and sets the bill-export flag. It returns the
	/// names of the columns it filled, semicolon-joined with a trailing ";" so GetFList can follow
	/// directly.
	/// </summary>
	private static string UpdateCodes(DataRow dRow, bool isService)
	{
		string ret;
		string sep = "";
		DataRow dRow2 = null;
		System.Collections.Generic.List<string> uNames = new System.Collections.Generic.List<string>();
		System.Collections.Generic.List<string> uFields = new System.Collections.Generic.List<string>();
		System.Collections.Generic.List<string> fields = new System.Collections.Generic.List<string>();
		string errLoc = "Order.UpdateCodes " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(isService.ToString());

		try
		{
			// Three parallel lists: the display column, its UID column and the lookup table. The
			// same index ties one entry of each together for UpdateCodeValues.
			uNames.Add("RequestedBy");
			uFields.Add("RequestedByUID");
			fields.Add("CustCont");
			uNames.Add("SalesPerson");
			uFields.Add("SalesPersonUID");
			fields.Add("SMPUser");
			uNames.Add("TakenBy");
			uFields.Add("TakenByUID");
			fields.Add("SMPUser");
			uNames.Add("ClosedBy");
			uFields.Add("ClosedByUID");
			fields.Add("SMPUser");
			uNames.Add("Terms");
			uFields.Add("TermUID");
			fields.Add("Terms");
			uNames.Add("BillingStat");
			uFields.Add("BillingStatUID");
			fields.Add("BillStat");
			uNames.Add("ServiceCode");
			uFields.Add("ServiceCodeUID");
			fields.Add("Code");
			uNames.Add("OrderStatus");
			uFields.Add("OrderStatusUID");
			fields.Add("OrderStatus");
			uNames.Add("Zone");
			uFields.Add("ZoneUID");
			fields.Add("Zones");
			uNames.Add("SLACategory");
			uFields.Add("SLACatUID");
			fields.Add("SLACategory");
			uNames.Add("FixedLaborItem");
			uFields.Add("FixedLaborItemUID");
			fields.Add("ServiceItem");
			uNames.Add("FixedMatItem");
			uFields.Add("FixedMatItemUID");
			fields.Add("Inventory");
			uNames.Add("FixedServiceItem");
			uFields.Add("FixedServiceItemUID");
			fields.Add("ServiceItem");
			uNames.Add("Contact");
			uFields.Add("ContactUID");
			fields.Add("CustCont");
            uNames.Add("Class");
            uFields.Add("ClassUID");
            fields.Add("Classes");
            uNames.Add("PriceBook");
            uFields.Add("PriceBookUID");
            fields.Add("PriceBook");
            uNames.Add("CertCode");
            uFields.Add("CertCodeUID");
            fields.Add("CertCode");
            for (int i = 0; i < uNames.Count; i++)
				dbglobals.UpdateCodeValues(dRow, uNames[i], uFields[i], fields[i]);
            // From here uNames only collects names for the returned column list; these columns are
            // filled directly below rather than by the loop above.
            uNames.Add("TaxGroup");
			ret = dbglobals.GetNameByUID("TaxGroup", dRow["TaxGroupUID"].ToString());
            // A tax group UID missing from TaxGroup is looked up in TaxCodes; the assigned-to and
            // tech lookups likewise fall back from users to vendors.
            if (ret == "") ret = dbglobals.GetNameByUID("TaxCodes", dRow["TaxGroupUID"].ToString());
			dRow["TaxGroup"] = ret;
            uNames.Add("AssignedTo");
			ret = dbglobals.GetNameByUID("SMPUser", dRow["AssignedToUID"].ToString());
            if (ret == "") ret = dbglobals.GetNameByUID("Vendor", dRow["AssignedToUID"].ToString());
			dRow["AssignedTo"] = ret;
            uNames.Add("Tech1");
			ret = dbglobals.GetNameByUID("SMPUser", dRow["Tech1UID"].ToString());
            if (ret == "") ret = dbglobals.GetNameByUID("Vendor", dRow["Tech1UID"].ToString());
			dRow["Tech1"] = ret;
            uNames.Add("Tech2");
			ret = dbglobals.GetNameByUID("SMPUser", dRow["Tech2UID"].ToString());
            if (ret == "") ret = dbglobals.GetNameByUID("Vendor", dRow["Tech2UID"].ToString());
			dRow["Tech2"] = ret;
            uNames.Add("InvoiceType");
			dRow["InvoiceType"] = globals.InvTypeToStr((globals.tInvType)globals.GetInt(dRow["InvoiceTypeCode"].ToString()));
            uNames.Add("InvoiceStatus");
			dRow["InvoiceStatus"] = globals.InvoiceStateToStr(globals.GetInt(dRow["InvoiceStatusCode"].ToString()));
            // An empty or zero order number takes the next number from the Service or Install
            // sequence, and only then is OrderNumber added to the saved columns.
            if (globals.IsEmpty(dRow["ORDERNUMBER"].ToString()) || globals.GetLongInt(dRow["ORDERNUMBER"].ToString()) == 0)
			{
				if (isService) dRow["ORDERNUMBER"] = nextNum.getNextNum((int)globals.tNumMaster.tnService);
				else dRow["ORDERNUMBER"] = nextNum.getNextNum((int)globals.tNumMaster.tnInstall);
				uNames.Add("OrderNumber");
			}
			// An empty reference number copies the order number, prefixed with "S " for service or
			// "W " for install when markRefNum is set; order 1234 becomes "S 1234" for a service
			// order.
			if (globals.IsEmpty(globals.GetString(dRow["REFNUM"].ToString())))
			{
				dRow2 = dbRoutines.GetDataRow("Select markRefNum from defaults");
				if (globals.GetBoolean(dRow2["markRefNum"]))
				{
					if (isService) dRow["REFNUM"] = "S " + globals.GetString(dRow["ORDERNUMBER"].ToString());
					else dRow["REFNUM"] = "W " + globals.GetString(dRow["ORDERNUMBER"].ToString());
				}
				else dRow["REFNUM"] = globals.GetString(dRow["ORDERNUMBER"].ToString());
                uNames.Add("REfnum");
			}
			// Tax rates are refreshed from current settings only while the order is not
			// tax-locked.
			if (!globals.GetBoolean(dRow["LockTax"].ToString())) dbglobals.ResetTaxRates(dRow);
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            uNames.Add("FullClassName");
			ret = "";
			// Joins the names with ";" between them, e.g.
			// "RequestedBy;SalesPerson;...;FullClassName".
			for (int i = 0; i < uNames.Count; i++)
			{
				ret = ret + sep + uNames[i];
				sep = ";";
			}

            // A closed order not yet flagged or exported gets qbExportSubBills set when both
            // export settings are on. This runs after the list is built, but qbExportSubBills is
            // in GetFList, so it is still saved.
            if (globals.GetBoolean(dRow["Closed"].ToString()) && !globals.GetBoolean(dRow["qbExportSubBills"].ToString()) && !globals.GetBoolean(dRow["qbBillExported"].ToString()))
            {
                dRow2 = dbRoutines.GetDataRow("Select ExportOrderBills from SMPLinkSetup");
                if (dRow2 != null && globals.GetBoolean(dRow2["ExportOrderBills"].ToString()))
                {
                    dRow2 = dbRoutines.GetDataRow("Select dExportBillsOnClose from defaults");
                    if (dRow2 != null && globals.GetBoolean(dRow2["dExportBillsOnClose"].ToString()))
                        dRow["qbExportSubBills"] = true;
                }
            }
			ret = ret + ";";
			return ret;
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
    }


    /// <summary>
    /// Recalculates an order's totals, tax, profit and invoice state on the in-memory row from its
    /// OrderMat, OrderTask, OrderServices and OrderTax rows. It does not save the row itself.
    /// </summary>
    public static void RecalcOrder(DataRow dRow)
	{
		DataRow dMat = null;

        DataRow dLinkSetup = null;
        bool HasMaterials;
        string CountryCode;

        string errLoc = "Order.RecalcOrder " + globals.QuotedStr(dRow["UID"].ToString());

		try
		{
            dLinkSetup = dbRoutines.GetDataRow("Select CountryCode from smplinksetup");
            // Without a link-setup row the country is taken as "US", which selects the US tax path
            // below.
            if (dLinkSetup != null) CountryCode = dLinkSetup["CountryCode"].ToString(); else CountryCode = "US";
			dMat = dbRoutines.getDataRow("Select * from OrderMat where OrderUID = @p1", dRow["UID"]);
			// HasMaterials is true when at least one OrderMat row exists for the order.
			if (dMat == null) HasMaterials = false; else HasMaterials = true;
			dbglobals.CalcItemTotals(dRow, "OrderMat");
			dbglobals.CalcLaborTotals(dRow, "OrderTask", "OrderServices", true, HasMaterials);
			dbglobals.CalcSubTotal(dRow, true, HasMaterials);
            dbglobals.CalcCommissions(dRow, "ordermat", "ordertask", "orderservices");
			dbglobals.CalcDiscount(dRow);
            dbglobals.GetPartnerDiscount(dRow, "OrderMat", "OrderServices", "OrderTask");
			// A tax-locked order keeps its stored SalesTax.
			if (!globals.GetBoolean(dRow["LockTax"].ToString()))
			{
				// Fixed-price orders take their fixed tax total as sales tax.
				if (globals.GetInt(dRow["InvoiceTypeCode"]) == (int)globals.tInvType.tiiFixed) dRow["SalesTax"] = dRow["FixedTaxTotal"];
			    else
				{
					if (CountryCode != "US") dRow["SALESTAX"] = dbglobals.CalcCATaxBreakOuts(dRow, "OrderMat", "OrderTask", "OrderServices",
                        "OrderPack", "OrderTax", true, (int)globals.tCanadaTaxCodes.tcctcMixed);
					else dRow["SALESTAX"] = dbglobals.CalcTaxBreakOuts(dRow, "OrderTax", globals.GetDecimal(dRow["discountAmt"].ToString()), 0, 
                        true, false, HasMaterials);
                    // Whichever breakout ran, SalesTax is then replaced by the sum of the order's
                    // OrderTax rows, formatted as currency.
                    dRow["SalesTax"] = globals.FormatCurrency(dbglobals.GetTaxTotal("OrderTax", dRow["UID"].ToString()));
                }
			}
			// Tax-exempt orders zero their OrderTax rows as well as the tax columns, so later
			// totals from OrderTax agree.
			if (!globals.GetBoolean(dRow["LockTax"].ToString()) && globals.GetBoolean(dRow["TaxExempt"].ToString()))
			{
				dbRoutines.execQuery("Update ordertax set taxtotal = 0 where orderuid = @p1", dRow["UID"]);
                dRow["SalesTax"] = 0;
                dRow["FixedTaxTotal"] = 0;
                dRow["EXCISETAX"] = 0;
            }
			// PDTotal = SubTotal + SalesTax + ExciseTax - TotalOrderDiscount, and Total = PDTotal
			// - TotalPartnerDiscount. For example, 100 + 8 + 0 - 10 gives 98, and a partner
			// discount of 5 leaves 93.
			dRow["PDTOTAL"] = globals.FormatCurrency(globals.GetDecimal(dRow["SUBTOTAL"].ToString()) + 
                globals.GetDecimal(dRow["SALESTAX"].ToString()) + globals.GetDecimal(dRow["EXCISETAX"].ToString()) -
                globals.GetDecimal(dRow["TotalOrderDiscount"].ToString()));
            dRow["Total"] = globals.FormatCurrency(globals.GetDecimal(dRow["PDTotal"].ToString()) - globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()));
			dbglobals.CalcProfitLoss(dRow);
            // Profit percent is left unchanged when SubTotal is zero, which avoids division by
            // zero; otherwise a profit of 25 on 100 gives 25.
            if (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) != 0)
            {
                dRow["PROFITPERCENT"] = globals.GetDecimal(dRow["PROFITTOTAL"].ToString()) / globals.GetDecimal(dRow["SUBTOTAL"].ToString()) * 100;
            }
            dbglobals.CalcInvoiceState(dRow, false);
		}
		catch (Exception ex)
		{
			dbglobals.writeELog(errLoc, ex.Message, ex);
			throw ex;
		}
	}


	/// <summary>
	/// Removes an order's child rows and recalculates every invoice the order is linked to through
	/// OrderInvLink.
	/// </summary>
	private static void DeleteOrder(DataRow dRow)
    {
        DataSet dSet = null;
        bool Found;
        string errLoc = "Order.DeleteOrder " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
			dbRoutines.execQuery("Delete from OrderMat where OrderUID = @p1", dRow["UID"]);
			dbRoutines.execQuery("Delete from OrderTask where Orderuid = @p1", dRow["UID"]);
			dbRoutines.execQuery("Delete from OrderServices where OrderUID = @p1", dRow["UID"]);
			dbRoutines.execQuery("Delete from OrderTax where OrderUID = @p1", dRow["UID"]);
			dbRoutines.execQuery("Delete from OrderAssets where OrderUID = @p1", dRow["UID"]);
			dbRoutines.execQuery("Delete from ServiceSub where ServiceUID = @p1", dRow["UID"]);
			// The linked invoices are read before the OrderInvLink rows are deleted; after the
			// delete this query would find nothing.
			dSet = dbRoutines.getDataSet("select distinct InvoiceUID from OrderInvLink where OrderUID = @p1", dRow["UID"]);
			if (dSet != null && dSet.Tables != null)
			{
				foreach (DataRow dr in dSet.Tables["Table"].Rows)
					Invoice.CalcInvoiceTotals(dr["InvoiceUID"].ToString(), out Found);
			}
			dbRoutines.execQuery("Delete from  OrderInvLink where OrderUID = @p1", dRow["UID"]);
		}
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


	/// <summary>
	/// Closes one order by UID on behalf of closedBy. When AutoDeliver is on, or there is no
	/// defaults row, non-serialized stock equipment waiting for delivery is first marked delivered.
	/// Delivered equipment then returns to reserved, open tasks are locked, and the Service or
	/// Install row is marked closed with the default close status, unless it already is closed.
	/// </summary>
	[SqlProcedure]
	public static void AutoCloseOrder(string aUID, string closedBy)
    {
        bool isService;
        System.Collections.Generic.List<string> SQL = new System.Collections.Generic.List<string>();
        DataRow dRow = null;
        DataRow dLink = null;
        DataRow dDefaults = null;
        DataRow dStatus;
		System.Collections.Generic.List<object> params1 = new System.Collections.Generic.List<object>(); ;
		string errLoc = "Order.AutoCloseOrder " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(closedBy);

        try
        {
            dDefaults = dbRoutines.GetDataRow("Select AutoDeliver from Defaults");
            // A missing defaults row counts as AutoDeliver on.
            if (dDefaults == null || globals.GetBoolean(dDefaults["AutoDeliver"].ToString()))
            {
                SQL.Clear();
                params1.Add((int)globals.tLinkstatus.tlToDeliver);
                params1.Add(aUID);
                SQL.Add("Select a.UID from CustEquip a, inventory I where a.LinkStatusCode = @p1");
                SQL.Add("and a.OrderUID = @p2");
                SQL.Add("and a.ItemUID = i.uid and I.Serialized = 'false' and i.NonInventory = 'false'");
				dLink = dbRoutines.getDataRow(globals.ListToString(SQL), params1);
				// The update changes every matching row at once; the loop re-selects and ends when
				// no to-deliver, non-serialized, stocked line remains for the order.
				while (dLink != null)
                {
                    SQL.Clear();
                    params1.Clear();
					params1.Add((int)globals.tLinkstatus.tlDelivered);
					params1.Add((int)globals.tLinkstatus.tlToDeliver);
					params1.Add(aUID);
					SQL.Add("Update a");
                    SQL.Add("Set a.LinkStatusCode = @p1");
                    SQL.Add("From custequip a, inventory i");
                    SQL.Add("Where a.linkStatusCode = @p2");
                    SQL.Add("and a.OrderUID = @p3");
                    SQL.Add("and a.ItemUID = i.UID and i.Serialized = 'false' and i.NonInventory = 'false'");
					dbRoutines.execQuery(globals.ListToString(SQL), params1);
					SQL.Clear();
					params1.Clear();
					params1.Add((int)globals.tLinkstatus.tlToDeliver);
					params1.Add(aUID);
					SQL.Add("Select a.UID from CustEquip a, inventory i where a.LinkStatusCode = @p1");
                    SQL.Add("and a.OrderUID = @p2");
                    SQL.Add("and a.ItemUID = i.uid and i.Serialized = 'false' and i.NonInventory = 'false'");
					dLink = dbRoutines.getDataRow(globals.ListToString(SQL), params1);
                }
            }
            // Includes lines just moved to delivered above, so auto-delivered equipment ends
            // reserved.
            params1.Clear();
			params1.Add((int)globals.tLinkstatus.tlReserved);
			params1.Add((int)globals.tLinkstatus.tlDelivered);
			params1.Add(aUID);
			SQL.Clear();
            SQL.Add("Update custEquip");
            SQL.Add("Set LinkStatusCode = @p1");
            SQL.Add("Where ");
            SQL.Add("linkStatusCode = @p2");
            SQL.Add("and OrderUID = @p3");
			dbRoutines.execQuery(globals.ListToString(SQL), params1);
			SQL.Clear();
            SQL.Add("Update orderTask");
            SQL.Add("Set isLocked = 'true'");
            SQL.Add("where OrderUID = @p1");
            SQL.Add(" and isLocked = 'false'");
			dbRoutines.execQuery(globals.ListToString(SQL), aUID);
			SQL.Clear();
			SQL.Add("Update orderAssets");
			SQL.Add("Set isLocked = 'true'");
			SQL.Add(" and isLocked = 'false'");
			SQL.Add("where OrderUID = @p1" + globals.QuotedStr(aUID));
			// The order is treated as an Install order whenever no Service row has this UID.
			isService = dbRoutines.FindRec("Service", aUID);
            if (isService)
            {
                dRow = dbRoutines.getDataRow("Select UID, OrderStatusUID, OrderStatus, Closed, ClosedByUID, DateTimeClosed from Service where UID = @p1", aUID);
                if (dRow != null && !globals.GetBoolean(dRow["Closed"].ToString()))
                {
					dRow["Closed"] = true;
					dRow["ClosedByUID"] = closedBy;
					dRow["DateTimeClosed"] = DateTime.Now;
					// The close status is the OrderStatus row with defaultClose true; without one
					// the current status is kept.
					dStatus = dbRoutines.getDataRow("Select UID, Name from OrderStatus where defaultClose = @p1", true);
                    if (dStatus != null)
                    {
                        dRow["OrderStatusUID"] = dStatus["UID"];
                        dRow["OrderStatus"] = dStatus["Name"];
                    }
					// Only the status and closing columns are written.
					dbRoutines.UpdateTable(dRow, "Service", "orderStatusUID;OrderStatus;closed;closedByUID;DateTimeClosed");
                }
            }
                
            else
            {
                dRow = dbRoutines.getDataRow("Select UID, OrderStatusUID, OrderStatus, Closed, ClosedByUID, DateTimeClosed from Install where UID = @p1", aUID);
                if (dRow != null && !globals.GetBoolean(dRow["Closed"].ToString()))
                {
                    dRow["Closed"] = true;
                    dRow["ClosedByUID"] = closedBy;
                    dRow["DateTimeClosed"] = DateTime.Now;
					dStatus = dbRoutines.getDataRow("Select UID, Name from OrderStatus where defaultClose = @p1", true);
                    if (dStatus != null)
                    {
                        dRow["OrderStatusUID"] = dStatus["UID"];
                        dRow["OrderStatus"] = dStatus["Name"];
                    }
					dbRoutines.UpdateTable(dRow, "Install", "orderStatusUID;OrderStatus;closed;closedByUID;DateTimeClosed");
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw ex;
        }
    }


	/// <summary>
	/// Records an order-status transition in the order's custom tables: cService or cInstall, with
	/// cServiced or cInstalld as the detail table. It upserts one header row per order and adds one
	/// detail row per change, storing the old and new status names, the time and the editing user's
	/// name. It returns without writing when the header custom table does not exist, and skips the
	/// detail row when the detail table does not exist.
	/// </summary>
	private static void trackOrderStatus(DataRow dNew, DataRow dOld, bool isService)
    {
        DataRow dCustom, dRow = null;
        bool isNew = false;
        // The editing user comes from EditUID; when no user matches, STDWho is left unset.
        DataRow dUser = dbRoutines.getDataRow("Select Name from smpUser where uid = @p1", dNew["EditUID"]);
        string tableName;
        DataRow dTemp;
        string oldStatus = "";
        string newStatus = "";

        if (isService && dbglobals.CustomExists(globals.tSubModule.tsService, false))
			tableName = "cService";
		else if (!isService && dbglobals.CustomExists(globals.tSubModule.tsInstall, false))
			tableName = "cInstall";
		else
			return;
        // Status names default to empty strings when a status UID has no OrderStatus row.
        dTemp = dbRoutines.getDataRow("Select Name from orderstatus where uid = @p1", dOld["OrderStatusUID"]);
        if (dTemp != null) oldStatus = dTemp["Name"].ToString();
        dTemp = dbRoutines.getDataRow("Select Name from orderstatus where uid = @p1", dNew["OrderStatusUID"]);
        if (dTemp != null) newStatus = dTemp["Name"].ToString();

        // The header row keyed by MasterUID is created when the order has none; otherwise it is
        // overwritten with the latest change.
        dCustom = dbRoutines.getDataRow("Select * from " + tableName + " where masteruid = @p1", dNew["UID"]);
        if (dCustom == null)
        {
            isNew = true;
            dCustom = dbRoutines.NewRec(tableName, "OC");
            dCustom["MasterUID"] = dNew["UID"];
        }
        if (dCustom != null)
        {
            // Each STD column is written only if the custom table defines it.
            if (dCustom.Table.Columns.Contains("STDFromStatus")) dCustom["STDFromStatus"] = oldStatus;
            if (dCustom.Table.Columns.Contains("STDToStatus")) dCustom["STDToStatus"] = newStatus;
            if (dCustom.Table.Columns.Contains("STDDate")) dCustom["STDDate"] = DateTime.Now;
            if (dCustom.Table.Columns.Contains("STDWho") && dUser != null) dCustom["STDWho"] = dUser["Name"];
        }
        if (isNew) dbRoutines.InsertRecord(dCustom, tableName); else dbRoutines.UpdateFullRec(dCustom, tableName);
		if (isService && dbglobals.CustomExists(globals.tSubModule.tsService, true))
			tableName = "cServiced";
		else if (!isService && dbglobals.CustomExists(globals.tSubModule.tsInstall, true))
			tableName = "cInstalld";
		else
			return;
		// A new detail row is added for every tracked change, so the detail table keeps the full
		// history.
		dRow = dbRoutines.NewRec(tableName, "OC");
		dRow["MasterUID"] = dNew["UID"];
        if (dRow.Table.Columns.Contains("STDFromStatus")) dRow["STDFromStatus"] = oldStatus;
        if (dRow.Table.Columns.Contains("STDToStatus")) dRow["STDToStatus"] = newStatus;
        if (dRow.Table.Columns.Contains("STDDate")) dRow["STDDate"] = DateTime.Now;
        if (dRow.Table.Columns.Contains("STDWho") && dUser != null) dRow["STDWho"] = dUser["Name"];
        dbRoutines.InsertRecord(dRow, tableName);
    }
}
