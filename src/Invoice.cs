/*
 * Keeps invoices, payments, recurring billing rows and their link tables consistent inside SQL
 * Server, using CLR triggers and stored procedures. Each trigger reads its table's inserted or
 * deleted rows through dbRoutines, then either deletes dependent rows or recomputes derived
 * columns and writes them back. Saving an invoice runs SetTotals, then RecalcInvoice (line totals,
 * late fees, payments through AddPayments, taxes, totals and balance), then UpdateCodes; the row
 * is saved and customer, project and maintenance totals are refreshed. Recurring rows follow a
 * parallel path through RecalcRecurring and UpdateRecurCodes. RollBackInvoice handles voiding, and
 * the three pDetail procedures stage one payment's details in a named work table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

/// <summary>
/// Holds only static members and no fields. Triggers are bound to their tables by the SqlTrigger
/// attributes, and the SqlProcedure methods are exposed as procedures. The helpers share state only
/// through the DataRow passed to them, which they change in place before a caller saves it.
/// </summary>
public class Invoice
{

    /// <summary>
    /// Semicolon-separated column list that SetTotals appends to the names returned by UpdateCodes
    /// when it saves an invoice. The list ends with GetTotalsList, so any field added to the totals
    /// list is also saved for invoices.
    /// </summary>
    private static string GetInvoiceFList()
    {
        return "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;" 
                 + "REFUNDS;Payments;Balance;Deposit;DepositUID;CreditAmt;" 
                 + "AddressBlock;phone;fPhone;fFax;Fax;FCell;Cell;FPager;Pager;" 
                 + "BillAddressBlock;fBillphone;billPhone;FBillFax;BillFax;"  
                 + "MailAddressBlock;FMailPhone;MailPhone;" 
                 + "BillingUID;CustName;Address1;Address2;City;St;Zip;LateFees;" 
                 + "BillName;BillAddress1;BillAddress2;BillCity;BillSt;BillZip;"
                 + "MailName;MailAddress1;MailAddress2;MailCity;MailSt;MailZip;" 
                 + "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;LockTax;ProfitPercent;qbExport;" 
                 + GetTotalsList();
    }

    /// <summary>
    /// Column list for saving Recurring rows, appended in RecalcRecurring after the names
    /// UpdateRecurCodes returns. It spells out its totals fields itself instead of calling
    /// GetTotalsList, so a new totals column must be added here separately before recurring rows
    /// save it.
    /// </summary>
    private static string GetRecurringFList()
    {
        return "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;" 
                 + "MATERIALS;MATNOTAX;MATTAXABLE;LABORTAXABLE;LABORNOTAX;" 
                 + "SERVICE;SERVICENOTAX;SERVICETAXABLE;TAXSUBTOTAL;NONTAXSUBTOTAL;" 
                 + "LABOR;SALESTAX;EXCISETAX;TOTAL;SUBTOTAL;COSTLABOR;COSTSERVICE;" 
                 + "COSTMATERIALS;COSTOTHER;COSTSALESTAX;COSTSUBTOTAL;COSTTOTAL;" 
                 + "COSTFREIGHT;COSTDISCOUNT;PROFITLABOR;PROFITMATERIALS;PROFITSERVICE;" 
                 + "PROFITOTHER;PROFITSALESTAX;PROFITSUBTOTAL;PROFITTOTAL;PROFITFREIGHT;" 
                 + "PROFITDISCOUNT;AddressBlock;phone;fPhone;fFax;Fax;FCell;Cell;FPager;" 
                 + "Pager;BillAddressBlock;fBillphone;billPhone;FBillFax;BillFax;" +
                "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;ProfitPercent;" 
                 + "MailAddressBlock;FMailPhone;MailPhone;BillingUID;totalTechCommission;" 
                 + "TotalSalesCommission;TotalItemDiscount;TotalOrderDiscount;" 
                 + "MaterialDiscount;LaborDiscount;ServiceDiscount;" 
                 + "TotalPartnerDiscount;PDTotal";
    }

    /// <summary>
    /// Totals fields shared by GetInvoiceFList for saving, ResetTotals for zeroing, and
    /// CalcCombined with BuildTotalQuery for summing child orders. BuildTotalQuery sums each name
    /// from both Service and Install, so every entry has to be a column in those tables as well as
    /// in Invoice. The string has no trailing separator, so Split(';') yields no empty entry.
    /// </summary>
    private static string GetTotalsList()
    {
        return "PrepaidUsed;Materials;CostMaterials;MatNoTax;MatTaxable;" 
                 + "TripCharge;Labor;CostLabor;LaborTaxable;LaborNoTax;" 
                 + "Service;CostService;ServiceTaxable;ServiceNoTax;TaxSubTotal;" 
                 + "NonTaxSubTotal;SubTotal;DiscountAmt;CostSalesTax;ProfitSalesTax;" 
                 + "CostDiscount;CostSubTotal;CostTotal;ProfitLabor;ProfitMaterials;" 
                 + "ProfitOther;ProfitFreight;profitService;profitDiscount;ProfitSubTotal;" 
                 + "ProfitTotal;PrepaidItems;PrePaidHours;PrePaidTaxable;PrePaidNoTax;" 
                 + "FixedServiceProfit;FixedSubTotal;FixedTaxTotal;FixedTotal;" 
                 + "FixedTotalProfit;SalesTax;Total;ExciseTax;Premium;" 
                 + "OtherCharges;Freight;FixedLaborPrice;FixedLaborProfit;" 
                 + "FixedMatPrice;FixedMatProfit;FixedServicePrice;" 
                 + "FixedMarkupPct;FixedProfitPct;totaltechcommission;"
                 + "totalsalescommission;TotalItemDiscount;"
                 + "TotalOrderDiscount;MaterialDiscount;LaborDiscount;ServiceDiscount;"
                 + "TotalPartnerDiscount;PDTotal";
    }

    /// <summary>
    /// Fires once per insert, update or delete statement on Invoice and handles each affected row
    /// in turn. The isSchedule flag is shared across all rows of the statement, so the
    /// scheduled-hours lookup stops once one invoice with scheduled task hours has been found.
    /// </summary>
    [SqlTrigger(Name = "InvoiceUpdate",Target = "Invoice", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void InvoiceUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow, dCheckRow, dTaskRow;
        string tTable = "invoice";
        decimal pAmount;
        bool result;
        bool isSchedule = false;

        dCheckRow = null;

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.InvoiceUpdate ";

        try {
            // On delete, each removed invoice's InvoiceID and GLID are queued through addQBDelete
            // when non-empty, and then its dependent tax, task, material, equipment, link, detail,
            // repair and asset rows are deleted by the invoice UID.
            if (context.TriggerAction == TriggerAction.Delete) {
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null) {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                        dRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        if (!isSchedule) {
                            // The check for scheduled task hours runs per deleted invoice only
                            // until one matches. After that isSchedule stays true and the query is
                            // skipped for the remaining rows.
                            dTaskRow = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
                            isSchedule = (dTaskRow != null);
                        }
                        if (!globals.IsEmpty(dRow["InvoiceID"].ToString()))
                            dbglobals.addQBDelete((int)globals.tSubModule.tsInvoices, dRow["InvoiceID"].ToString());
                        if (!globals.IsEmpty(dRow["GLID"].ToString()))
                            dbglobals.addQBDelete((int)globals.tSubModule.tsInvoices, dRow["GLID"].ToString());
                        dbRoutines.execQuery("Delete from OrderTax where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderTask where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderMat where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from CustEQuip where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from MatLinkD where InvoiceUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderServices where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderDetail where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from Repair where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderAssets where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from InvoiceD where InvoiceUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderTax where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from OrderInvLink where InvoiceUID = @p1", dRow["UID"]);
                        // Service and Install rows that pointed to the deleted invoice are
                        // detached: Invoiced becomes false, the invoice key and date are cleared
                        // and InvoiceNumber becomes 0.
                        dbRoutines.execQuery("Update Service set Invoiced = 'false', InvoiceUID = null, InvoicedDate = null, InvoiceNumber = 0 where InvoiceUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Update Install set Invoiced = 'false', InvoiceUID = null, InvoicedDate = null, InvoiceNumber = 0 where InvoiceUID = @p1", dRow["UID"]);
                        // With IsDeleted true, SetTotals skips recalculating and saving the row.
                        // It only refreshes the billing customer's balance and any linked project
                        // or maintenance totals, using the keys held in the deleted image.
                        SetTotals(dRow, true);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsInvoices, dRow["UID"].ToString());

                    }   // end foreach
                }
            } else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert)) {
                // Insert and update share this branch. For an update, the inserted image is the
                // new version and GetDeletedRow below gives the prior one; the code treats a null
                // prior row as a newly inserted invoice.
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                    dRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    // New invoices start unlocked, so RecalcInvoice computes their tax on the
                    // first pass. LockTax is set to true only further down, once an updated
                    // invoice is closed.
                    if (context.TriggerAction == TriggerAction.Insert)
                        dRow["LockTax"] = false;
                    dCheckRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tTable);
                    // Rollback runs only on the transition into Voided: either a new invoice
                    // inserted as Voided, or an update whose prior BillingStatusUID was different.
                    // An update that leaves a voided invoice voided does not roll it back again.
                    if ((dRow["BillingStatusUID"].ToString().Equals("Voided")) && ((dCheckRow == null) || ((dCheckRow != null) && (!dRow["BillingStatusUID"].Equals(dCheckRow["BillingStatusUID"]))))) {
                        RollBackInvoice(dRow["UID"].ToString(), false, out result);
                    } else if ((dCheckRow != null) && ((dRow["BillingUID"].ToString() != dCheckRow["BillingUID"].ToString()) || (dRow["CustUID"].ToString() != dCheckRow["CustUID"].ToString()))) {
                        CustHour.clearOrderPrepaids(dRow["UID"].ToString());
                    } else if ((context.TriggerAction == TriggerAction.Insert) && globals.GetInt(dRow["InvoiceTypeCode"].ToString()) != (int)globals.tInvType.tCombined) {
                        CustHour.getPrepaidHours(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), out pAmount);
                        if (pAmount > 0)
                            CustHour.applyOrderPrepaids(dRow["CustUID"].ToString(), dRow["BillingUID"].ToString(), dRow["UID"].ToString());
                    }
                    // SetTotals recalculates and saves the invoice with LockTax as it currently
                    // stands on dRow. The lock below is applied afterwards, so it affects only
                    // later recalculations; RecalcInvoice and UpdateCodes both skip tax work when
                    // LockTax is true.
                    SetTotals(dRow, false);
                    if (context.TriggerAction == TriggerAction.Update) {
                        // Closed was set by UpdateCodes inside SetTotals to BALANCE == 0, so on
                        // update an invoice with a zero balance becomes tax-locked here. Only the
                        // LockTax column is written back.
                        if (globals.GetBoolean(dRow["Closed"].ToString())) {
                            dRow["LockTax"] = true;
                            dbRoutines.UpdateTable(dRow, tTable, "LockTax");
                        }
                    }
                    if ((dCheckRow != null) && ((dRow["BillingUID"].ToString() != dCheckRow["BillingUID"].ToString()) || (dRow["CustUID"].ToString() != dCheckRow["CustUID"].ToString())))
                        CustHour.clearOrderPrepaids(dRow["UID"].ToString());
                    // When the invoice moves to another billing party, project or maintenance
                    // record, SetTotals runs on the previous image with IsDeleted true. This
                    // refreshes the old customer balance and the old project and maintenance
                    // totals without recalculating or saving that image.
                    if ((dCheckRow != null) && ((dRow["BillingUID"].ToString() != dCheckRow["BillingUID"].ToString()) || (dRow["ProjectUID"].ToString() != dCheckRow["ProjectUID"].ToString()) || (dRow["MaintUID"].ToString() != dCheckRow["MaintUID"].ToString())))
                        SetTotals(dCheckRow, true);
                    // This schedule check is narrower than the one on delete. It covers only
                    // invoices not created from an order, and only when the invoice is new or its
                    // BillingUID, CustUID, BillingStatusUID or Closed value changed.
                    if (!isSchedule) {
                        if (!(globals.GetBoolean(dRow["IsFromOrder"].ToString())) && ((dCheckRow == null) || ((dCheckRow != null) && ((!globals.CompFields(dRow, dCheckRow, "BillingUID")) || 
                            (!globals.CompFields(dRow, dCheckRow, "CustUID")) || (!globals.CompFields(dRow, dCheckRow, "BillingStatusUID")) || (!globals.CompFields(dRow, dCheckRow, "Closed")))))) {
                            dTaskRow = dbRoutines.getDataRow("Select top (1) UID from Ordertask where ScheduledHours > 0 and orderUID = @p1", dRow["UID"]);
                            isSchedule = (dTaskRow != null);
                        }
                    }
                }
            }
            // SetTechSave is called at most once per statement, after all rows, and only if some
            // processed invoice had a task with ScheduledHours above zero.
            if (isSchedule) 
                dbglobals.SetTechSave();
        } catch (Exception ex) {
            // Errors are logged through writeELog, tagged with the method name, and then rethrown
            // so the statement that fired the trigger fails. The outer try block of each of the
            // other methods below that has one follows the same log-and-rethrow pattern.
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Keeps OrderDetail.invoicedCount and the invoicedTotal of Service or Install equal to sums
    /// over OrderInvLink. Links that carry a DetailUID are summed by InvoicedQty per detail line;
    /// links without one are summed by InvoicedAmt per order.
    /// </summary>
    [SqlTrigger(Name = "OrderInvUpdate", Target = "OrderInvLink", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void OrderInvUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow, dCheckRow, dOldRow;
        string tTable = "OrderInvLink";
        List<object> aList = new List<object>();

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.OrderInvUpdate ";

        try
        {
            if (context.TriggerAction == TriggerAction.Delete)
            {
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null)
                {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        // A deleted link that carries a GLID has it queued through addQBDelete
                        // before the counts are recomputed.
                        if (!globals.IsEmpty(dRow["GLID"].ToString()))
                            dbglobals.addQBDelete((int)globals.tSubModule.tsInvoices, dRow["GLID"].ToString());

                        if (!globals.IsEmpty(dRow["DetailUID"]))
                        {
                            aList.Clear();
                            aList.Add(dRow["DetailUID"]);
                            aList.Add(dRow["UID"]);
                            // The deleted link is left out of the sum by its UID. For example,
                            // with links of quantity 3 and 2 on one detail, deleting the 2 gives
                            // iCount 3. The >= condition then lowers an invoicedCount of 5 to 3,
                            // while a count already below the remaining sum is left unchanged.
                            dCheckRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedQty), 0) as iCount from orderinvlink where detailuid = @p1 and UID <> @p2", aList);
                            aList.Clear();
                            aList.Add(dRow["DetailUID"]);
                            aList.Add(dCheckRow["iCount"]);
                            dbRoutines.execQuery("update orderdetail set invoicedCount = @p2 where invoicedCount >= @p2 and uid = @p1", aList);
                        }
                        else
                        {
                            aList.Clear();
                            aList.Add(dRow["OrderUID"]);
                            aList.Add(dRow["UID"]);
                            // Amount links are summed per order, again without the deleted link.
                            // The same total goes to Service and to Install for that UID, so
                            // whichever table has a row with that UID is updated, and on delete
                            // the total is only ever lowered.
                            dCheckRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedAmt), 0) as iTotal from orderInvlink where orderuid = @p1 and UID <> @p2", aList);
                            aList.Clear();
                            aList.Add(dRow["OrderUID"]);
                            aList.Add(dCheckRow["iTotal"]);
                            dbRoutines.execQuery("update service set invoicedTotal = @p2 where invoicedTotal >= @p2 and uid = @p1", aList);
                            dbRoutines.execQuery("update install set invoicedTotal = @p2 where invoicedTotal >= @p2 and uid = @p1", aList);
                        }
                    }
                }
            }
            else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert))
            {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    if (!globals.IsEmpty(dRow["DetailUID"]))
                    {
                        aList.Clear();
                        aList.Add(dRow["DetailUID"]);
                        // On insert or update, the full sum including this link is written
                        // whenever it differs from the stored count, so the count can rise or
                        // fall. When one statement changes several links on the same detail, the
                        // sum is recomputed for each row and every write stores the same total.
                        dCheckRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedQty), 0) as iCount from orderinvlink where detailuid = @p1", aList);
                        aList.Clear();
                        aList.Add(dRow["DetailUID"]);
                        aList.Add(dCheckRow["iCount"]);
                        dbRoutines.execQuery("update orderdetail set invoicedCount = @p2 where invoicedCount <> @p2 and uid = @p1", aList);
                    }
                    else
                    {
                        aList.Clear();
                        aList.Add(dRow["OrderUID"]);
                        dCheckRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedAmt), 0) as iTotal from orderInvlink where orderuid = @p1", aList);
                        aList.Clear();
                        aList.Add(dRow["OrderUID"]);
                        aList.Add(dCheckRow["iTotal"]);
                        // Unlike the delete path, these updates set invoicedTotal without
                        // comparing it to the current value, so the stored total follows the link
                        // sum in both directions.
                        dbRoutines.execQuery("update service set invoicedTotal = @p2 where uid = @p1", aList);
                        dbRoutines.execQuery("update install set invoicedTotal = @p2 where uid = @p1", aList);
                    }
                    // The invoice's doCogs flag is raised only when a link that has an InvoiceUID
                    // carries doCogs true and is either new or had doCogs changed. The query only
                    // moves the flag from false to true and never resets it.
                    if (!globals.IsEmpty(dRow["InvoiceUID"]) && (globals.GetBoolean(dRow["doCogs"])))
                    {
                        dOldRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), tTable);
                        if ((dOldRow == null) || ((dOldRow != null) && (!dRow["doCogs"].Equals(dOldRow["doCogs"]))))
                            dbRoutines.execQuery("update invoice set docogs = 'true' where doCogs = 'false' and uid = @p1",  dRow["InvoiceUID"]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Works like OrderInvUpdate, but for proposal-to-order links. OrderQty is summed per proposal
    /// detail into propdetail.convertedCount, and OrderAmt is summed per proposal into
    /// proposal.invoicedTotal. On delete the values are only lowered; on insert and update they are
    /// set to the full sum.
    /// </summary>
    [SqlTrigger(Name = "PropOrderUpdate", Target = "PropOrderLink", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PropOrderUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow, dCheckRow;
        string tTable = "propOrderLink";
        List<object> aList = new List<object>();

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.PropOrderUpdate ";

        try {
            if (context.TriggerAction == TriggerAction.Delete){
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null)
                {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows)
                    {
                        dCheckRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        if (!globals.IsEmpty(dCheckRow["DetailUID"]))
                        {
                            aList.Clear();
                            aList.Add(dCheckRow["DetailUID"]);
                            aList.Add(dCheckRow["UID"]);
                            // As with order links, the deleted row is excluded by UID. For
                            // example, links with OrderQty 4 and 1 on one detail, after deleting
                            // the 1, give iCount 4, and a convertedCount of 5 becomes 4.
                            dRow = dbRoutines.getDataRow("Select coalesce(sum(OrderQty), 0) as iCount from PropOrderlink where detailuid = @p1 and UID <> @p2", aList);
                            aList.Clear();
                            aList.Add(dCheckRow["DetailUID"]);
                            aList.Add(dRow["iCount"]);
                            dbRoutines.execQuery("update propdetail set convertedCount = @p2 where convertedcount >= @p2 and uid = @p1", aList);
                        }
                        else
                        {
                            aList.Clear();
                            aList.Add(dCheckRow["ProposalUID"]);
                            aList.Add(dCheckRow["UID"]);
                            dRow = dbRoutines.getDataRow("Select coalesce(sum(OrderAmt), 0) as iTotal from PropOrderlink where proposaluid = @p1 and UID <> @p2", aList);
                            aList.Clear();
                            aList.Add(dCheckRow["ProposalUID"]);
                            aList.Add(dRow["iTotal"]);
                            dbRoutines.execQuery("update proposal set invoicedTotal = @p2 where invoicedTotal >= @p2 and uid = @p1", aList);
                        }
                    }
                }
            } else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert)) {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                    dCheckRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    if (!globals.IsEmpty(dCheckRow["DetailUID"].ToString()))
                    {
                        aList.Clear();
                        aList.Add(dCheckRow["DetailUID"]);
                        dRow = dbRoutines.getDataRow("Select coalesce(sum(OrderQty), 0) as iCount from PropOrderlink where detailuid = @p1", aList);
                        aList.Clear();
                        aList.Add(dCheckRow["DetailUID"]);
                        aList.Add(dRow["iCount"]);
                        // The detail count is written only when it differs from the new sum, while
                        // the proposal total below is written unconditionally.
                        dbRoutines.execQuery("update propdetail set convertedCount = @p2 where convertedCount <> @p2 and uid = @p1", aList);
                    }
                    else
                    {
                        aList.Clear();
                        aList.Add(dCheckRow["ProposalUID"]);
                        dRow = dbRoutines.getDataRow("Select coalesce(sum(OrderAmt), 0) as iTotal from PropOrderlink where proposaluid = @p1", aList);
                        aList.Clear();
                        aList.Add(dCheckRow["ProposalUID"]);
                        aList.Add(dRow["iTotal"]);
                        dbRoutines.execQuery("update proposal set invoicedTotal = @p2 where uid = @p1", aList);
                    }
                }
            }
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Deleting a Recurring row removes its task, material, service and detail rows and its custom
    /// data. Inserting or updating one recalculates it through RecalcRecurring, which saves the
    /// derived columns back to the same table.
    /// </summary>
    [SqlTrigger(Name = "RecurUpdate", Target = "Recurring", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RecurUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow;
        string tTable = "Recurring";

        dRow = null;

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.RecurUpdate ";

        try {
            if (context.TriggerAction == TriggerAction.Delete){
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null) {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                        dRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        // Dependent rows are matched on OrderUID, which holds the Recurring row's
                        // UID in these tables.
                        dbRoutines.execQuery("Delete from RecurTask where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from RecurMat where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from RecurServices where OrderUID = @p1", dRow["UID"]);
                        dbRoutines.execQuery("Delete from RecurDetail where OrderUID = @p1", dRow["UID"]);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsRecurring, dRow["UID"].ToString());
                    }
                }
            } else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert)) {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                    dRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    // RecalcRecurring works on the inserted image and writes the recalculated
                    // columns back with one UpdateTable call per row.
                    RecalcRecurring(dRow);
                }
            }
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Fires for changes to payDetail rows. On delete it refreshes each affected invoice and
    /// payment. On insert or update it derives the applied sales tax and the invoice's ending
    /// balance for each detail, stamps DatePaid on the invoice, and then refreshes each payment.
    /// </summary>
    [SqlTrigger(Name = "PayDetailUpdate", Target = "payDetail", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PayDetailUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow;
        string tTable = "payDetail";
        bool result;
        decimal fAmount;
        List<string> iList = new List<string>();
        List<string> pList = new List<string>();
        List<object> dList = new List<object>();

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.PayDetailUpdate ";

        try
        {
            if (context.TriggerAction == TriggerAction.Delete)
            {
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null)
                {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows)
                    {
                        dRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        // iList and pList make sure each distinct invoice and payment is
                        // recalculated only once per delete statement, however many of the deleted
                        // details share it.
                        if (!iList.Contains(globals.GetString(dRow["InvoiceUID"].ToString())))
                        {
                            iList.Add(globals.GetString(dRow["InvoiceUID"].ToString()));
                            CalcInvoiceTotals(globals.GetString(dRow["InvoiceUID"].ToString()), out result);
                        }
                        if (!pList.Contains(globals.GetString(dRow["PaymentUID"].ToString())))
                        {
                            pList.Add(globals.GetString(dRow["PaymentUID"].ToString()));
                            CalcPaymentTotals(globals.GetString(dRow["PaymentUID"].ToString()), out result);
                        }
                    }
                }
            }
            else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert))
            {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    // The applied sales tax is the invoice's tax scaled by the share of the
                    // payable amount this detail covers. For example, APPLIEDAMT 50 against
                    // INVPAYABLE 200 gives fAmount 0.25, and INVSALESTAX 16 then gives
                    // SALESTAXAPPLIED 4. If any of the three guard values is zero or negative, the
                    // result is 0, and the guard also avoids dividing by zero.
                    if ((globals.GetDecimal(dRow["INVOICETOTAL"].ToString()) > 0) && (globals.GetDecimal(dRow["INVSALESTAX"].ToString()) > 0) && (globals.GetDecimal(dRow["INVPAYABLE"].ToString()) > 0))
                    {
                        fAmount = globals.GetDecimal(dRow["APPLIEDAMT"].ToString()) / globals.GetDecimal(dRow["INVPAYABLE"].ToString());
                        dRow["SALESTAXAPPLIED"] = globals.GetDecimal(dRow["INVSALESTAX"].ToString()) * fAmount;
                    }
                    else
                        dRow["SALESTAXAPPLIED"] = 0;
                    // Ending balance is the invoice balance before this detail minus the amount
                    // applied. For example, an INVOICEBALANCE of 120 with 50 applied gives 70, and
                    // applying more than the balance gives a negative value that RecalcPayment
                    // treats as an overpayment.
                    dRow["INVENDBALANCE"] = globals.GetDecimal(dRow["INVOICEBALANCE"].ToString()) - globals.GetDecimal(dRow["APPLIEDAMT"].ToString());
                    // Only the two derived columns are passed back to UpdateTable.
                    dbRoutines.UpdateTable(dRow, tTable, "salestaxapplied;invendBalance");
                    if (!iList.Contains(globals.GetString(dRow["InvoiceUID"].ToString())))
                        iList.Add(globals.GetString(dRow["InvoiceUID"].ToString()));
                    if (!pList.Contains(globals.GetString(dRow["PaymentUID"].ToString())))
                        pList.Add(globals.GetString(dRow["PaymentUID"].ToString()));
                    // DatePaid on the invoice is set to this detail's DateIn without any
                    // condition. When one statement carries several details for the same invoice,
                    // the last row processed decides the stored date.
                    dList.Clear();
                    dList.Add(dRow["DateIn"]);
                    dList.Add(dRow["InvoiceUID"]);
                    dbRoutines.execQuery("Update Invoice set DatePaid = @p1  where UID = @p2", dList);
                }
                // Payment totals are refreshed once per distinct payment and only after all rows
                // have been written, so each call runs after every detail of the statement has
                // been updated.
                foreach (string tUID in pList)
                    CalcPaymentTotals(tUID, out result);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Deleting a payment removes its PayDetail rows and its custom data. Inserting or updating one
    /// fills in PayType from PayTypeID and then recomputes the payment's balance and flags.
    /// </summary>
    [SqlTrigger(Name = "PaymentUpdate", Target = "payment", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PaymentUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow, dCheckRow;
        string tTable = "payment";
        List<string> iList = new List<string>();
        List<string> pList = new List<string>();

        dCheckRow = null;

        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.PaymentUpdate ";

        try
        {
            if (context.TriggerAction == TriggerAction.Delete)
            {
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null) {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                        dCheckRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        dbRoutines.execQuery("Delete from PayDetail where PaymentUID = @p1", dCheckRow["UID"]);
                        dbglobals.DeleteCustoms(globals.tSubModule.tsPayments, dCheckRow["UID"].ToString());
                    }
                }
            } else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert)) {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                    dCheckRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    // PayType text is taken from PayTypeID.
                    dCheckRow["PAYTYPE"] = globals.PayTypeToString(globals.GetInt(dCheckRow["PayTypeID"].ToString()));
                    dbRoutines.UpdateTable(dCheckRow, tTable, "PayType");
                    // RecalcPayment re-reads the Payment row by UID instead of using dCheckRow,
                    // and saves only its own four columns.
                    RecalcPayment(dCheckRow["UID"].ToString());
                }
            }
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Keeps custequip.invoicedQty equal to the sum of InvoicedQty across matLinkD rows that share
    /// a MatLinkUID, which holds the custequip UID. The delete path leaves the deleted row out of
    /// the sum by UID.
    /// </summary>
    [SqlTrigger(Name = "matLinkDUpdate", Target = "MatLinkD", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void matLinkDUpdate()
    {
        DataSet tDataSet, dDataSet;
        DataRow dRow;
        string tTable = "matLinkD";
        List<string> iList = new List<string>();
        List<string> pList = new List<string>();
        List<object> dList = new List<object>();
        dRow = null;
        DataRow dCheckRow;
        
        SqlTriggerContext context = SqlContext.TriggerContext;
        string aErrorSource = "Invoice.MatLinkDUpdate ";

        try
        {
            if (context.TriggerAction == TriggerAction.Delete)
            {
                dDataSet = dbRoutines.GetDeletedDataSet(tTable);
                if (dDataSet != null) {
                    foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                        dCheckRow = dbRoutines.GetDeletedRow(aRow["UID"].ToString(), tTable);
                        dList.Clear();
                        dList.Add(dCheckRow["MatLinkUID"]);
                        dList.Add(dCheckRow["UID"]);
                        dRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedQty), 0) as iCount from matLInkD where matLinkuid = @p1 and UID <> @p2", dList);
                        dList.Clear();
                        dList.Add(dCheckRow["MatlInkUID"]);
                        dList.Add(dRow["iCount"]);
                        // Unlike the order and proposal triggers, the delete path here writes
                        // whenever the value differs, so the quantity can move in either
                        // direction.
                        dbRoutines.execQuery("update custequip set invoicedQty = @p2 where invoicedQty <> @p2 and uid = @p1", dList);
                    }
                }
            } else if ((context.TriggerAction == TriggerAction.Update) || (context.TriggerAction == TriggerAction.Insert)) {
                dDataSet = dbRoutines.GetInsertedDataSet(tTable);
                foreach (DataRow aRow in dDataSet.Tables["Table"].Rows) {
                    dCheckRow = dbRoutines.GetInsertedRow(aRow["UID"].ToString(), tTable);
                    dList.Add(dCheckRow["MatLinkUID"]);
                    dList.Add(dCheckRow["UID"]);
                    // The sum query receives MatLinkUID as its single parameter. dList is then
                    // cleared and rebuilt as the equipment key and the sum, which become @p1 and
                    // @p2 for the update.
                    dRow = dbRoutines.getDataRow("Select coalesce(sum(InvoicedQty), 0) as iCount from matLInkD where matLinkuid = @p1", dCheckRow["MatLinkUID"]);
                    dList.Clear();
                    dList.Add(dCheckRow["MatLInkUID"]);
                    dList.Add(dRow["iCount"]);
                    dbRoutines.execQuery("update custequip set invoicedQty = @p2 where invoicedQty <> @p2 and uid = @p1", dList);
                }
            }
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Recomputes a payment's Balance, IsDistributed, OverPayment and qbExport from its PayDetail
    /// rows and saves only those four columns. A UID with no Payment row is ignored.
    /// </summary>
    static void RecalcPayment(string UID)
    {
        DataRow dRow = null;
        DataRow dCheckRow = null;
        DataRow dCheckRow_2 = null;
        string aErrorSource = "Invoice.RecalcPayment " + globals.QuotedStr(UID);

        try {
            dRow = dbRoutines.getDataByUID("Payment", UID);
            if (dRow != null) {
                // Applied counts every non-credit detail, plus credit details whose paytypeid is
                // not 6. The coalesce turns a payment with no details into 0.
                dCheckRow = dbRoutines.getDataRow("Select Coalesce(sum(AppliedAmt), 0) as Applied from PayDetail where ((Credit = 'false') or (Credit = 'true' and paytypeid <> 6)) and  paymentUID = @p1", UID);
                // Balance is the unapplied remainder, floored at zero. For example, a
                // PaymentAmount of 100 with 130 applied gives -30, which is stored as 0, so the
                // payment counts as fully distributed.
                dRow["Balance"] = globals.GetDecimal(dRow["PaymentAmount"].ToString()) - globals.GetDecimal(dCheckRow["Applied"].ToString());
                if (globals.GetDecimal(dRow["BALANCE"].ToString()) < 0)
                    dRow["BALANCE"] = 0;
                dRow["ISDISTRIBUTED"] = (globals.GetDecimal(dRow["BALANCE"].ToString()) == 0);
                // OverPayment is true when any detail of this payment left its invoice with a
                // negative InvEndBalance, the value PayDetailUpdate computes. Otherwise it is
                // reset to false on every recalculation.
                dCheckRow_2 = dbRoutines.getDataRow("Select top(1) UID from paydetail where invendbalance < 0 and paymentuid = @p1", dRow["UID"]);
                if ((dCheckRow_2 != null) && (dCheckRow_2.Table.Rows.Count > 0))
                    dRow["OverPayment"] = true;
                else
                    dRow["Overpayment"] = false;
                // Export is switched off for credits, overpayments and negative payment amounts.
                // This method only ever clears qbExport, so a payment already marked not to export
                // stays that way.
                if ((globals.GetBoolean(dRow["CREDIT"])) || (globals.GetBoolean(dRow["Overpayment"])) || (globals.GetCurrency(dRow["PaymentAmount"]) < 0))
                    dRow["QBEXPORT"] = false;
                // Only while export is still enabled does a further query look for any detail with
                // a negative applied amount, and finding one clears the flag as well.
                if (globals.GetBoolean(dRow["qbExport"])) {
                    dCheckRow_2 = dbRoutines.getDataRow("Select top(1) UID from paydetail where appliedAmt < 0 and paymentuid = @p1", dRow["UID"]);
                    if ((dCheckRow_2 != null) && (dCheckRow_2.Table.Rows.Count > 0))
                        dRow["QBEXPORT"] = false;
                }
                dbRoutines.UpdateTable(dRow, "Payment", "Balance;IsDistributed;qbexport;overpayment");
            }
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Loads the Invoice row and writes back only its UID column, so the stored data is unchanged.
    /// Any recalculation comes from what that update sets off, which for Invoice includes the
    /// InvoiceUpdate trigger declared above. result is true when the row exists and false
    /// otherwise.
    /// </summary>
    [SqlProcedure]
    public static void CalcInvoiceTotals(string UID, out bool result)
    {
        DataRow dRow = null;
        result = false;

        string aErrorSource = "Invoice.RecalcInvoiceTotals " + globals.QuotedStr(UID);

        try {
            dRow = dbRoutines.getDataByUID("Invoice", UID);
            if (dRow != null)
            {
                dbRoutines.UpdateTable(dRow, "Invoice", "UID");
                result = true;
            }
            else
                result = false;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Same write-back pattern for Payment, whose trigger in this class is PaymentUpdate.
    /// PayDetailUpdate calls it once for each distinct payment it touched.
    /// </summary>
    public static void CalcPaymentTotals(string UID, out bool result)
    {
        DataRow dRow = null;
        result = false;

        string aErrorSource = "Invoice.RecalcPaymentTotals " + globals.QuotedStr(UID);

        try {
            dRow = dbRoutines.getDataByUID("Payment", UID);
            if (dRow != null)
            {
                dbRoutines.UpdateTable(dRow, "Payment", "UID");
                result = true;
            }
            else 
                result = false;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Same write-back pattern for Recurring, whose update goes through RecurUpdate and so through
    /// RecalcRecurring. result reports whether the row was found.
    /// </summary>
    [SqlProcedure]
    public static void CalcRecurringTotals(string UID, out bool result)
    {
        DataRow dRow = null;
        result = false;

        string aErrorSource = "Invoice.RecalcRecurringTotals " + globals.QuotedStr(UID);

        try{
            dRow = dbRoutines.getDataByUID("Recurring", UID);
            if (dRow != null)
            {
                dbRoutines.UpdateTable(dRow, "Recurring", "UID");
                result = true;
            }
            else 
                result = false;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Recomputes a Recurring row's totals, taxes, profit and lookup names in place on dRow, then
    /// saves them in one UpdateTable call. It follows the same step order as RecalcInvoice, but has
    /// no payments, late fees or balance.
    /// </summary>
    static void RecalcRecurring(DataRow dRow)
    {
        DataRow dCheckRow;
        DataRow dCheckRow_2;
        string iTable, tTable, rTable, sTable, pTable;
        string fill;
        bool DoCheckRows = false;
        string aErrorSource = "Invoice.RecalcRecurring " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            //get defaults
            dCheckRow_2 = dbRoutines.GetDataRow("Select * from smplinksetup");
            dCheckRow = dbRoutines.GetDataRow("Select * from Defaults");
             string iCountryCode;
            // With no smplinksetup row the country defaults to US, which selects CalcTaxBreakOuts
            // over CalcCATaxBreakOuts below.
            if (dCheckRow_2 != null)
                iCountryCode = dCheckRow_2["CountryCode"].ToString();
            else
                iCountryCode = "US";
            iTable = "RecurMat";
            rTable = "RecurTask";
            sTable = "RecurServices";
            pTable = "RecurPack";
            tTable = "";
            // Only whether a RecurMat row exists is used here; its contents are ignored.
            dCheckRow_2 = dbRoutines.getDataRow("Select * from " + iTable + " where OrderUID = @p1", dRow["UID"]);

            // DoCheckRows is true when there is at least one RecurMat row, as in RecalcInvoice.
            DoCheckRows = (dCheckRow_2 != null);
            // The calculation steps run in a fixed order on the same dRow, each one reading and
            // writing its fields in place. The tax step comes after the discount steps, so the US
            // branch can pass the DiscountAmt they leave on the row.
            dbglobals.CalcItemTotals(dRow, iTable);
            dbglobals.CalcLaborTotals(dRow, rTable, sTable, false, DoCheckRows);
            dbglobals.CalcSubTotal(dRow, false, DoCheckRows);
            dbglobals.CalcDiscount(dRow);
            dbglobals.GetPartnerDiscount(dRow, "RecurMat", "RecurServices", "RecurTask");
            dbglobals.CalcCommissions(dRow, "RecurMat", "RecurTask", "RecurServices");
            // A fixed-price recurring row takes FixedTaxTotal as its sales tax. Otherwise, non-US
            // setups call CalcCATaxBreakOuts with the recurring detail tables and an empty tax
            // table name, and US setups call CalcTaxBreakOuts with DiscountAmt and DoCheckRows.
            if (globals.GetInt(dRow["InvoiceTypeCode"]) == (int)globals.tInvType.tFixed)
                dRow["SalesTax"] = dRow["FixedTaxTotal"];
            else if (iCountryCode != "US")
                dRow["SALESTAX"] = globals.FormatCurrency(dbglobals.CalcCATaxBreakOuts(dRow, iTable, rTable, sTable, pTable, tTable, false, 1));
            else
                dRow["SALESTAX"] = globals.FormatCurrency(dbglobals.CalcTaxBreakOuts(dRow, tTable, globals.GetDecimal(dRow["DiscountAmt"].ToString()), 0, false, false, DoCheckRows));

            // Tax exemption is applied after the tax step and zeroes sales, fixed and excise tax,
            // whichever branch set them.
            if (globals.GetBoolean(dRow["TaxExempt"].ToString())) {
                dRow["SalesTax"] = 0;
                dRow["FixedTaxTotal"] = 0;
                dRow["EXCISETAX"] = 0;
            }
            // Charges from recurHours, summed as quantity times rate, are added to both Service
            // and SubTotal after sales tax has been set. For example, 2 hours at 45 plus 1 at 30
            // adds 120. A sum over no rows still returns one row holding NULL, so this branch also
            // runs in that case, with an empty PTotal string.
            dCheckRow_2 = dbRoutines.getDataRow("Select sum(quantity * rate) as pTotal from recurHours where recurringuid = @p1", dRow["UID"].ToString());
            if (dCheckRow_2 != null){
                dRow["Service"] = globals.GetCurrency(dRow["Service"].ToString()) + globals.GetCurrency(dCheckRow_2["PTotal"].ToString());
                dRow["SubTotal"] = globals.GetCurrency(dRow["SubTotal"].ToString()) + globals.GetCurrency(dCheckRow_2["PTotal"].ToString());
            }
            // The pre-discount total is SUBTOTAL 800 + SALESTAX 64 + EXCISETAX 0 -
            // TotalOrderDiscount 40 = 824. Subtracting a TotalPartnerDiscount of 24 on the next
            // line gives a Total of 800.
            dRow["PDTOTAL"] = globals.FormatCurrency((globals.GetDecimal(dRow["SUBTOTAL"].ToString())) + (globals.GetDecimal(dRow["SALESTAX"].ToString())) + (globals.GetDecimal(dRow["EXCISETAX"].ToString())) - (globals.GetDecimal(dRow["TotalOrderDiscount"].ToString())));
            dRow["Total"] = globals.FormatCurrency(globals.GetDecimal(dRow["PDTotal"].ToString()) - globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()));
            dbglobals.CalcProfitLoss(dRow);
            dbglobals.FormatAddresses(dRow, false);
            if (globals.IsEmpty(dRow["BillingUID"].ToString()))
                dRow["BillingUID"] = dRow["CustUID"].ToString();
            // UpdateRecurCodes has to run before the save because it fills the lookup name columns
            // and also returns their names. Its list is placed in front of GetRecurringFList, so a
            // single UpdateTable call writes both sets of columns.
            fill = UpdateRecurCodes(dRow);
            // Profit percent is profit over subtotal times 100. For example, PROFITTOTAL 200 on
            // SUBTOTAL 800 gives 25. A zero subtotal skips the division and keeps the previously
            // stored value.
            if (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) != 0)
                dRow["PROFITPERCENT"] = globals.GetDecimal(dRow["PROFITTOTAL"].ToString()) / globals.GetDecimal(dRow["SUBTOTAL"].ToString()) * 100;
            dbRoutines.UpdateTable(dRow, "Recurring", fill + GetRecurringFList());
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Fills name columns from their UID columns through three lists (field, key column, source
    /// table) kept in step by index. It returns the names of every column it touched as a
    /// semicolon-separated list ending in ';'.
    /// </summary>
    static string UpdateRecurCodes(DataRow dRow)
    {
        string fill;
        string sep = "";
        List<string> fList = new List<string>();
        List<string> tList = new List<string>();
        List<string> tTable = new List<string>();
        string aErrorSource = "Invoice.UpdateRecurCodes " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            fList.Add("SalesPerson");
            tList.Add("SalesPersonUID");
            tTable.Add("SMPUser");
            fList.Add("Terms");
            tList.Add("TermUID");
            tTable.Add("Terms");
            fList.Add("SLACategory");
            tList.Add("SLACatUID");
            tTable.Add("SLACategory");
            fList.Add("FixedLaborItem");
            tList.Add("FixedLaborItemUID");
            tTable.Add("ServiceItem");
            fList.Add("FixedMatItem");
            tList.Add("FixedMatItemUID");
            tTable.Add("Inventory");
            fList.Add("FixedServiceItem");
            tList.Add("FixedServiceItemUID");
            tTable.Add("ServiceItem");
            // CustName is refreshed only when CustUID is set, so a row without a customer keeps
            // its stored name.
            if (!(globals.IsEmpty(dRow["CustUID"].ToString()))) {
                fList.Add("CustName");
                tList.Add("CustUID");
                tTable.Add("Cust");
            }
            fList.Add("Contact");
            tList.Add("ContactUID");
            tTable.Add("CustCont");
            fList.Add("Class");
            tList.Add("ClassUID");
            tTable.Add("Classes");
            fList.Add("PriceBook");
            tList.Add("PriceBookUID");
            tTable.Add("PriceBook");
            fList.Add("CertCode");
            tList.Add("CertCodeUID");
            tTable.Add("CertCode");
            fList.Add("ServiceCode");
            tList.Add("ServiceCodeUID");
            tTable.Add("Code");
            // Only the entries added so far go through UpdateCodeValues. TaxGroup and the later
            // names are appended to fList after this loop and filled by hand below, which is why
            // tList and tTable stop growing here.
            for (int i = 0; i < fList.Count; i++)
                dbglobals.UpdateCodeValues(dRow, fList[i], tList[i], tTable[i]);
            fList.Add("TaxGroup");
            // TaxGroupUID may point at a TaxGroup or a TaxCodes row. TaxGroup is tried first, and
            // TaxCodes is used when that lookup returns an empty name.
            fill = dbglobals.GetNameByUID("TaxGroup", dRow["TaxGroupUID"].ToString());
            if (fill == "")
                fill = dbglobals.GetNameByUID("TaxCodes", dRow["TaxGroupUID"].ToString());
            dRow["TaxGroup"] = fill;
            fList.Add("InvoiceTypeCode");
            // Recurring rows are set to the recurring invoice type on every save, whatever
            // InvoiceTypeCode held before.
            dRow["InvoiceTypeCode"] = (int)globals.tInvType.tRecurring;
            fList.Add("InvoiceType");
            dRow["InvoiceType"] = globals.InvTypeToStr(globals.tInvType.tRecurring);
            // Tax rates are reset unless LockTax is set. Any rate columns this changes are saved
            // because GetRecurringFList lists them.
            if (!(globals.GetBoolean(dRow["LockTax"].ToString())))
                dbglobals.ResetTaxRates(dRow);
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            fList.Add("FullClassName");
            fill = "";        

            // Joins fList with ';' and adds a trailing ';'. The result starts
            // "SalesPerson;Terms;SLACategory;" and ends
            // "TaxGroup;InvoiceTypeCode;InvoiceType;FullClassName;", so GetRecurringFList can be
            // appended directly.
            for (int i = 0; i < fList.Count; i++) {
                fill = fill + sep + fList[i];
                sep = ";";
            }
            fill += ";";
            return fill;
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }
   
    /// <summary>
    /// Entry point for saving an invoice's derived values. With IsDeleted false it recalculates
    /// through RecalcInvoice, refreshes names through UpdateCodes, formats addresses and saves the
    /// row. In both modes it then refreshes the billing customer's balance and any linked project
    /// and maintenance totals.
    /// </summary>
    public static void SetTotals(DataRow dRow, bool IsDeleted)
    {
        string fill;
        bool result;
        globals.tInvType iType;
        decimal orderTotal;
        string aErrorSource = "Invoice.SetTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(IsDeleted.ToString());

        try
        {
            if (!IsDeleted) {
                orderTotal = globals.GetCurrency(dRow["Total"].ToString());
                // RecalcInvoice only changes dRow in place; the save happens below, once
                // UpdateCodes has run.
                RecalcInvoice(dRow);
            }
            iType = (globals.tInvType)globals.GetInt(dRow["InvoiceTypeCode"].ToString());
            if (!IsDeleted) {
                // UpdateCodes runs after RecalcInvoice because it derives CLOSED and, for voided
                // or non-billable invoices, the zero BALANCE from values the recalculation has
                // just set.
                fill = UpdateCodes(dRow);
                dbglobals.FormatAddresses(dRow, false);
                // When there is no separate billing party, the billing key falls back to the
                // invoice's customer, as in RecalcRecurring.
                if (globals.IsEmpty(dRow["BillingUID"].ToString()))
                    dRow["BillingUID"] = dRow["CustUID"].ToString();
                // The saved columns are the names UpdateCodes returned, followed by
                // GetInvoiceFList, which carries the address, tax-rate, payment and totals fields.
                dbRoutines.UpdateTable(dRow, "Invoice", fill + GetInvoiceFList());
            }
            // The customer balance is refreshed after the save. It uses BillingUID as it now
            // stands on the row, which on the non-deleted path already includes the fallback to
            // CustUID.
            Customer.CalcCustBalance(dRow["BillingUID"].ToString(), out result);
            if (!globals.IsEmpty(dRow["ProjectUID"].ToString()))
                Project.CalcProjectTotals(dRow["ProjectUID"].ToString(), out result);
            if (!globals.IsEmpty(dRow["MaintUID"].ToString()))
                Customer.RecalcMaint(dRow["MaintUID"].ToString());
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Fills an invoice's lookup name columns, assigns an invoice number and reference when
    /// missing, derives balance overrides, Closed, DueDate and DatePaid, and resets tax rates. It
    /// returns the names of the columns it set, as a semicolon list ending in ';', for SetTotals to
    /// save.
    /// </summary>
    static string UpdateCodes(DataRow dRow)
    {
        string fill;
        DataRow dCustRow = null;
        string sep = "";
        DataRow dCheckRow;
        List<string> fList = new List<string>();
        List<string> tList = new List<string>();
        List<string> tTable = new List<string>();
        string aErrorSource = "Invoice.UpdateCodes " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            fList.Add("RequestedBy");
            tList.Add("RequestedByUID");
            tTable.Add("CustCont");
            fList.Add("SalesPerson");
            tList.Add("SalesPersonUID");
            tTable.Add("SMPUser");
            fList.Add("Terms");
            tList.Add("TermUID");
            tTable.Add("Terms");
            fList.Add("BillingStatus");
            tList.Add("BillingStatusUID");
            tTable.Add("BillStat");
            fList.Add("SLACategory");
            tList.Add("SLACatUID");
            tTable.Add("SLACategory");
            fList.Add("FixedLaborItem");
            tList.Add("FixedLaborItemUID");
            tTable.Add("ServiceItem");
            fList.Add("FixedMatItem");
            tList.Add("FixedMatItemUID");
            tTable.Add("Inventory");
            fList.Add("FixedServiceItem");
            tList.Add("FixedServiceItemUID");
            tTable.Add("ServiceItem");
            fList.Add("Contact");
            tList.Add("ContactUID");
            tTable.Add("CustCont");
            fList.Add("Class");
            tList.Add("ClassUID");
            tTable.Add("Classes");
            fList.Add("PriceBook");
            tList.Add("PriceBookUID");
            tTable.Add("PriceBook");
            fList.Add("CertCode");
            tList.Add("CertCodeUID");
            tTable.Add("CertCode");
            fList.Add("ServiceCode");
            tList.Add("ServiceCodeUID");
            tTable.Add("Code");
            // Only the thirteen entries added above are resolved by UpdateCodeValues; every name
            // appended below is set directly on dRow.
            for (int i = 0; i < fList.Count; i++)
                dbglobals.UpdateCodeValues(dRow, fList[i], tList[i], tTable[i]);
            fList.Add("TaxGroup");
            fill = dbglobals.GetNameByUID("TaxGroup", dRow["TaxGroupUID"].ToString());
            if (fill == "")
                fill = dbglobals.GetNameByUID("TaxCodes", dRow["TaxGroupUID"].ToString());
            dRow["TaxGroup"] = fill;
            fList.Add("AssignedTo");
            // AssignedToUID, Tech1UID and Tech2UID may each refer to a user or to a vendor. The
            // user table is tried first, and Vendor is used when it returns an empty name.
            fill = dbglobals.GetNameByUID("SMPUser", dRow["AssignedToUID"].ToString());
            if (fill == "")
                fill = dbglobals.GetNameByUID("Vendor", dRow["AssignedToUID"].ToString());
            dRow["AssignedTo"] = fill;
            fList.Add("Tech1");
            fill = dbglobals.GetNameByUID("SMPUSER", dRow["Tech1UID"].ToString());
            if (fill == "")
                fill = dbglobals.GetNameByUID("Vendor", dRow["Tech1UID"].ToString());
            dRow["Tech1"] = fill;
            fList.Add("Tech2");
            fill = dbglobals.GetNameByUID("SMPuser", dRow["Tech2UID"].ToString());
            if (fill == "")
                fill = dbglobals.GetNameByUID("Vendor", dRow["Tech2UID"].ToString());
            dRow["Tech2"] = fill;
            fList.Add("InvoiceType");
            dRow["InvoiceType"] = globals.InvTypeToStr((globals.tInvType)globals.GetInt(dRow["InvoiceTypeCode"].ToString()));
            // A number is drawn from nextNum only when INVOICENUMBER is empty or zero, and only
            // then is the column added to the save list, so an existing number is not replaced
            // here.
            if ((globals.IsEmpty(dRow["INVOICENUMBER"].ToString())) || (globals.GetLongInt(dRow["INVOICENUMBER"].ToString()) == 0))
            {
                dRow["INVOICENUMBER"] = nextNum.getNextNum((int)globals.tNumTypes.ntInvoice);
                fList.Add("InvoiceNumber");
            }
            // REFNUM is filled after the numbering step, so a new invoice gets its freshly drawn
            // number as its reference when none was given.
            if (globals.IsEmpty(globals.GetString(dRow["REFNUM"].ToString())))
            {
                dRow["REFNUM"] = globals.GetString(dRow["INVOICENUMBER"].ToString());
                fList.Add("Refnum");
            }
            // Voided invoices, invoices of the non-billable type and invoices with NonBillable
            // status are saved with a zero balance. BillingStatusUID is compared with the literal
            // strings Voided and NonBillable here, as it is in RecalcInvoice.
            if (globals.GetString(dRow["BILLINGSTATUSUID"].ToString()) == "Voided" || globals.GetInt(dRow["INVOICETYPECODE"].ToString()) == (int)globals.tInvType.tNonBillable || globals.GetString(dRow["BILLINGSTATUSUID"].ToString()) == "NonBillable") {
                fList.Add("Balance");
                dRow["BALANCE"] = 0;
            }
            fList.Add("Closed");
            // Closed is derived from the balance on every save: a balance of 0 closes the invoice,
            // and any other value, including a negative one, reopens it. InvoiceUpdate then
            // tax-locks invoices that are closed.
            dRow["CLOSED"] = (globals.GetDecimal(dRow["BALANCE"].ToString()) == 0);
            // DueDate is InvoiceDate plus the term's NETDays, so a 30-day term gives a due date 30
            // days after the invoice date. With no matching Terms row, DueDate is neither changed
            // nor saved.
            dCheckRow = dbRoutines.getDataByUID("Terms", globals.GetString(dRow["TermUID"].ToString()));
            if (dCheckRow != null)
            {
                fList.Add("DueDate");
                dRow["DUEDATE"] = globals.GetDate(dRow["INVOICEDATE"].ToString()).AddDays( globals.GetInt(dCheckRow["NETDays"].ToString()));
            }
            if (!(globals.GetBoolean(dRow["LockTax"].ToString())))
                dbglobals.ResetTaxRates(dRow);
            // DatePaid is filled from the latest PayDetail DateIn only while it is empty. A max
            // over no rows still returns one row holding NULL, so in that case dCheckRow is not
            // null and payDate is DBNull.
            dCheckRow = dbRoutines.getDataRow("Select max(DateIn) as payDate from payDetail where invoiceuid = @p1", dRow["UID"]);
            if ((globals.IsEmpty(dRow["DatePaid"].ToString())) && (dCheckRow != null))
            {
                dRow["DatePaid"] = dCheckRow["payDate"];
                fList.Add("DatePaid");
            }
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            fList.Add("FullClassName");
            fill = "";        

            for (int i = 0; i < fList.Count; i++) {
                fill = fill + sep + fList[i];
                sep = ";";
            }
            fill += ";";
            return fill;
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }
   
    /// <summary>
    /// Recomputes an invoice's totals, taxes, balance and profit percent in place on dRow, without
    /// saving; SetTotals saves afterwards. Ordinary invoices total their own OrderMat, OrderTask
    /// and OrderServices lines. Combined invoices sum their Service and Install orders through
    /// CalcCombined and take tax from those orders' OrderTax rows.
    /// </summary>
    public static void RecalcInvoice(DataRow dRow)
    {
        DataRow dCheckRow, dCheckRow_2, dItemRow;
        string iTable, tTable, rTable, sTable, pTable;
        bool DoCheckRows = false;
        globals.tInvType iType;
        string iCountryCode;
        string aErrorSource = "Invoice.RecalcInvoice " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            dCheckRow_2 = dbRoutines.GetDataRow("Select * from smplinksetup");
            dCheckRow = dbRoutines.GetDataRow("Select * from Defaults");
            if (dCheckRow_2 != null)
                iCountryCode = dCheckRow_2["CountryCode"].ToString();
            else
                iCountryCode = "US";
            iTable = "OrderMat";
            rTable = "OrderTask";
            tTable = "OrderTax";
            sTable = "orderServices";
            pTable = "orderPack";
            iType = (globals.tInvType)globals.GetInt(dRow["InvoiceTypeCode"].ToString());
            // Invoices of type tQBInvoice skip the whole calculation and keep their stored totals.
            if (!(iType == globals.tInvType.tQBInvoice))
            {
                #region "Processing"
                if (!(iType == globals.tInvType.tCombined))
                {
                    // DoCheckRows records only whether the invoice has at least one OrderMat row,
                    // and it is passed to the labor, subtotal and US tax steps.
                    dItemRow = dbRoutines.getDataRow("Select * from " + iTable + " where OrderUID = @p1", dRow["UID"]);
                    if (dItemRow == null)
                        DoCheckRows = false;
                    else
                        DoCheckRows = true;
                    dbglobals.CalcItemTotals(dRow, iTable);
                    dbglobals.CalcLaborTotals(dRow, rTable, sTable, true, DoCheckRows);
                    dbglobals.CalcSubTotal(dRow, true, DoCheckRows);
                    dbglobals.CalcCommissions(dRow, "Ordermat", "OrderTask", "OrderServices");
                }
                else
                    CalcCombined(dRow);
                // Late fees from InvoiceD are summed onto the invoice. For example, fees of 15 and
                // 10 give LateFees 25, which is added to TaxSubTotal when Defaults.TaxLateFees is
                // true and to NonTaxSubTotal otherwise. The coalesce makes the query return a row
                // even with no InvoiceD rows, so in that case 0 is added.
                dCheckRow_2 = dbRoutines.getDataRow("Select coalesce(sum(LateFeeAmount), 0) as LateFees from InvoiceD where InvoiceUID = @p1", dRow["UID"]);
                if (dCheckRow_2 != null) {
                    dRow["LateFees"] = globals.GetDecimal(dCheckRow_2["LateFees"].ToString());
                    if (globals.GetBoolean(dCheckRow["TaxLateFees"].ToString()))
                        dRow["TaxSubTotal"] = globals.GetDecimal(dRow["TaxSubTotal"].ToString()) + globals.GetDecimal(dCheckRow_2["LateFees"].ToString());
                    else
                        dRow["nonTaxSubTotal"] = globals.GetDecimal(dRow["NonTaxSubTotal"].ToString()) + globals.GetDecimal(dCheckRow_2["LateFees"].ToString());
                }
                // AddPayments runs before the tax step because the US branch passes CreditAmt,
                // which AddPayments sets, into CalcTaxBreakOuts. The totals below also subtract
                // the CreditAmt and Refunds it produces.
                AddPayments(dRow);
                if (!(iType == globals.tInvType.tCombined)) {
                    // Outside the US, the discount and partner discount are applied first and a
                    // negative TaxSubTotal is raised to 0 before tax is computed. With LockTax
                    // set, the existing SALESTAX is kept.
                    if (iCountryCode != "US") {
                        dbglobals.CalcDiscount(dRow);
                        dbglobals.GetPartnerDiscount(dRow, "OrderMat", "OrderServices", "OrderTask");
                        if (globals.GetDecimal(dRow["TaxSubTotal"].ToString()) < 0)
                            dRow["TaxSubTotal"] = 0;
                        if (!(globals.GetBoolean(dRow["LockTax"].ToString()))) {
                            if (globals.GetInt(dRow["InvoiceTypeCode"]) == (int)globals.tInvType.tFixed)
                                dRow["SalesTax"] = dRow["FixedTaxTotal"];
                            else
                                dRow["SALESTAX"] = globals.FormatCurrency(dbglobals.CalcCATaxBreakOuts(dRow, iTable, rTable, sTable, pTable, tTable, true, 3));
                        }
                    } else {
                        if (!(globals.GetBoolean(dRow["LockTax"].ToString())))
                            dRow["SALESTAX"] = globals.FormatCurrency(dbglobals.CalcTaxBreakOuts(dRow, tTable, globals.GetDecimal(dRow["discountAmt"].ToString()), globals.GetDecimal(dRow["Creditamt"].ToString()), true, true, DoCheckRows));
                    }
                } else {
                    // Combined invoices rebuild their own OrderTax rows from the child orders' tax
                    // rows. When a credit applies and the subtotal is non-zero, DiscountSalesTax
                    // then reduces those rows.
                    dRow["SALESTAX"] = SummarizeOrderTaxes(dRow);
                    if ((globals.GetDecimal(dRow["CREDITAMT"].ToString()) != 0) && (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) != 0))
                        DiscountSalesTax(dRow);
                }
                if (!(iType == globals.tInvType.tQBInvoice)) {
                    // This assignment replaces the SALESTAX set by the branches above. Fixed
                    // invoices use FixedTaxTotal, and every other type uses the total of its
                    // OrderTax rows from GetTaxTotal, so the stored sales tax follows OrderTax.
                    if (globals.GetInt(dRow["InvoiceTypeCode"]) == (int)globals.tInvType.tFixed)
                        dRow["SalesTax"] = dRow["FixedTaxTotal"];
                    else
                        dRow["SalesTax"] = globals.FormatCurrency(dbglobals.GetTaxTotal("OrderTax", dRow["UID"].ToString()));
                    // For tax-exempt, unlocked invoices other than combined ones, the OrderTax
                    // rows are zeroed in the table as well as on the row, so a later GetTaxTotal
                    // also returns zero.
                    if ((!(globals.GetBoolean(dRow["LockTax"].ToString()))) && (iType != globals.tInvType.tCombined) && (globals.GetBoolean(dRow["TaxExempt"].ToString()))) {
                        dbRoutines.execQuery("Update ordertax set taxtotal = 0 where orderuid = @p1", dRow["UID"]);
                        dRow["SalesTax"] = 0;
                        dRow["FixedTaxTotal"] = 0;
                        dRow["EXCISETAX"] = 0;
                    }
                }
                // Pre-partner-discount total, for example: SUBTOTAL 500 + SALESTAX 40 + EXCISETAX
                // 0 + LATEFEES 10 - (CREDITAMT 20 + TotalOrderDiscount 30 + REFUNDS 0) = 500. A
                // TotalPartnerDiscount of 25 on the next line then gives a Total of 475.
                dRow["PDTotal"] = globals.FormatCurrency(globals.GetDecimal(dRow["SUBTOTAL"].ToString()) + globals.GetDecimal(dRow["SALESTAX"].ToString()) + globals.GetDecimal(dRow["EXCISETAX"].ToString()) + globals.GetDecimal(dRow["LATEFEES"].ToString()) - (globals.GetDecimal(dRow["CREDITAMT"].ToString()) + globals.GetDecimal(dRow["TotalOrderDiscount"].ToString()) + globals.GetDecimal(dRow["REFUNDS"].ToString())));
                dRow["Total"] = globals.FormatCurrency(globals.GetDecimal(dRow["PDTotal"].ToString()) - globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()));
                if (!(iType == globals.tInvType.tCombined))
                    dbglobals.CalcProfitLoss(dRow);
                // Balance is Total minus payments, deposit and prepaid amounts used. Continuing
                // the example, 475 - (100 + 50 + 0) = 325. Voided and non-billable invoices are
                // then forced to 0.
                dRow["BALANCE"] = globals.FormatCurrency(globals.GetDecimal(dRow["TOTAL"].ToString()) - (globals.GetDecimal(dRow["PAYMENTS"].ToString()) + globals.GetDecimal(dRow["DEPOSIT"].ToString()) + globals.GetDecimal(dRow["PREPAIDUSED"].ToString())));
                if (dRow["BILLINGSTATUSUID"].ToString() == "Voided")
                    dRow["BALANCE"] = 0;
                else if (iType == globals.tInvType.tNonBillable || dRow["BILLINGSTATUSUID"].ToString() == "NonBillable")
                    dRow["BALANCE"] = 0;
                // Profit percent is profit over subtotal times 100; PROFITTOTAL 150 on SUBTOTAL
                // 500 gives 30. A zero subtotal leaves the stored value unchanged.
                if (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) != 0)
                    dRow["PROFITPERCENT"] = globals.GetDecimal(dRow["PROFITTOTAL"].ToString()) / globals.GetDecimal(dRow["SUBTOTAL"].ToString()) * 100;
                #endregion
            }
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Zeroes every totals field from GetTotalsList, plus DISCOUNTRATE and the charge and discount
    /// fields named here. CalcCombined calls it before summing child orders, and RollBackInvoice
    /// calls it before saving a voided invoice.
    /// </summary>
    static void ResetTotals(DataRow dRow)
    {
        string tTable;
        string[] rFields;
        string aErrorSource = "Invoice.ResetTotals " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            tTable = GetTotalsList();
            rFields = tTable.Split(';');
            if (!(globals.GetBoolean(dRow["LockTax"].ToString()))){
                dRow["SALESTAX"] = 0;
                dRow["EXCISETAX"] = 0;
            }
            dRow["TRIPCHARGE"] = 0;
            dRow["FREIGHT"] = 0;
            dRow["OTHERCHARGES"] = 0;
            dRow["DISCOUNTRATE"] = 0;
            dRow["PREMIUM"] = 0;
            dRow["DISCOUNTAMT"] = 0;
            dRow["TotalItemDiscount"] = 0;
            dRow["TotalOrderDiscount"] = 0;
            dRow["TotalPartnerDiscount"] = 0;
            foreach (string tField in rFields)
                dRow[tField] = 0;
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    static void CalcCombined(DataRow dRow)
    {
        string tTable;
        string[] rFields;
        DataSet tSet = null;
        string aErrorSource = "Invoice.calcCombined " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            tTable = GetTotalsList();
            rFields = tTable.Split(';');
            ResetTotals(dRow);
            // BuildTotalQuery returns one row of sums from Service and one from Install, both
            // filtered by this invoice UID as @p1.
            tSet = dbRoutines.getDataSet(BuildTotalQuery(dRow["UID"].ToString()), dRow["UID"]);
            if (tSet != null)
            {
                dRow["TRIPCHARGE"] = 0;
                dRow["FREIGHT"] = 0;
                dRow["OTHERCHARGES"] = 0;
                dRow["DISCOUNTRATE"] = 0;
                dRow["PREMIUM"] = 0;
                dRow["DISCOUNTAMT"] = 0;
                dRow["TotalItemDiscount"] = 0;
                dRow["TotalOrderDiscount"] = 0;
                dRow["TotalPartnerDiscount"] = 0;
                // Each returned row is added field by field onto the zeroed invoice totals. For
                // example, Labor 100 from Service and 50 from Install gives 150. A null tSet
                // leaves every total at zero.
                foreach (DataRow aRow in tSet.Tables["Table"].Rows)
                {
                    foreach (string tField in rFields)
                    {
                        dRow[tField] = globals.GetDecimal(dRow[tField].ToString())  + globals.GetDecimal(aRow[tField].ToString());
                    }
                }

            }
            // SUBTOTAL is rebuilt from its parts instead of using the summed SubTotal. For
            // example, Labor 150 + Materials 200 + Service 0 + TripCharge 25 + OtherCharges 0 +
            // Freight 10 = 385.
            dRow["SUBTOTAL"] = globals.GetDecimal(dRow["LABOR"].ToString()) + globals.GetDecimal(dRow["MATERIALS"].ToString()) + globals.GetDecimal(dRow["SERVICE"].ToString()) + globals.GetDecimal(dRow["TRIPCHARGE"].ToString()) + globals.GetDecimal(dRow["OTHERCHARGES"].ToString()) + globals.GetDecimal(dRow["FREIGHT"].ToString());
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Builds one summing SELECT per source table over every totals field and joins them with
    /// UNION ALL, so two equal sums are both counted.
    /// </summary>
    static string BuildTotalQuery(string UID)
    {
        string tTable;
        string[] rFields;
        string fComma = "";
        string tQuery;
        string fList = "";
        string aErrorSource = "Invoice.BuildTotalQuery " + globals.QuotedStr(UID);

        try
        {
            tTable = GetTotalsList();
            rFields = tTable.Split(';');
            // Each field becomes an aliased sum, for example "coalesce(sum(PrepaidUsed), 0) as
            // PrepaidUsed, coalesce(sum(Materials), 0) as Materials". The alias keeps the column
            // name, so CalcCombined can read each sum back by the same field name.
            foreach (string tField in rFields) {
                fList = fList + fComma + "coalesce(sum(" + tField + "), 0) as " + tField;
                fComma = ", ";
            }
            // Both SELECTs use the same column list, which UNION ALL requires, and the same @p1.
            // CalcCombined supplies the invoice UID once as that parameter.
            tQuery = " Select " + fList + " from Service where InvoiceUID = @p1";
            tQuery = tQuery + " union all ";
            tQuery = tQuery + " Select " + fList + " from Install where InvoiceUID = @p1";
            return tQuery;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Splits an invoice's applied payment details into Deposit, Refunds, Payments and CreditAmt on
    /// dRow. All four are zeroed first, so each call reflects only the current PayDetail rows.
    /// </summary>
    static void AddPayments(DataRow dRow)
    {
        DataSet dCheckSet;
        decimal fAmount;
        globals.tPayType pType;
        string aErrorSource = "Invoice.AddPayments " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            // Applied amounts are grouped per payment, pay type and credit flag, so each row of
            // the result is one payment's total contribution to this invoice.
            dCheckSet = dbRoutines.getDataSet("Select PaymentUID, PayTypeID, Credit, coalesce(sum(AppliedAmt), 0) as Applied from PayDetail where InvoiceUID = @p1 group by PaymentUID, PayTypeID, Credit", dRow["UID"]);
            dRow["Deposit"] = 0;
            dRow["DepositUID"] = "";
            dRow["Refunds"] = 0;
            dRow["Payments"] = 0;
            dRow["CreditAmt"] = 0;
            if (dCheckSet != null) {
                foreach (DataRow aRow in dCheckSet.Tables["TABLE"].Rows) {
                    pType = (globals.tPayType)globals.GetInt(aRow["PayTypeID"].ToString());
                    fAmount = globals.GetDecimal(aRow["Applied"].ToString());
                    // The pay type is checked before the Credit flag, so deposits and refunds are
                    // classified by type even when they are marked as credit. A deposit group
                    // replaces Deposit and DepositUID instead of adding to them, so with several
                    // deposit groups the last one read is kept.
                    if (pType == globals.tPayType.ptDeposit) {
                        dRow["Deposit"] = fAmount;
                        dRow["DepositUID"] = aRow["PaymentUID"].ToString();
                    } else if ((pType == globals.tPayType.ptRefund) || (pType == globals.tPayType.ptRMARefund))
                        dRow["Refunds"] = globals.GetDecimal(dRow["Refunds"].ToString()) + fAmount;
                    else if (!(globals.GetBoolean(aRow["Credit"].ToString())))
                        dRow["Payments"] = globals.GetDecimal(dRow["Payments"].ToString()) + fAmount;
                    else if (pType == globals.tPayType.ptReverseCredit)
                        dRow["CreditAmt"] = globals.GetDecimal(dRow["CreditAmt"].ToString()) - fAmount;
                    else
                        dRow["CreditAmt"] = globals.GetDecimal(dRow["CreditAmt"].ToString()) + fAmount;
                }
            }
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Rebuilds a combined invoice's OrderTax rows by grouping the OrderTax rows of the Service and
    /// Install orders invoiced to it, and returns the total tax for the non-exempt groups.
    /// </summary>
    static decimal SummarizeOrderTaxes(DataRow dRow)
    {
        DataSet dCheckSet;
        decimal fTaxRate = 0;
        List<string> iList = new List<string>();
        string aErrorSource = "Invoice.SummarizeOrderTaxes " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            // The invoice's own OrderTax rows are deleted first, so each call rebuilds them from
            // scratch instead of adding to earlier results.
            dbRoutines.execQuery("Delete from ordertax where OrderUID = @p1", dRow["UID"]);
            iList.Add("Select TaxUID, TaxCode, coalesce(TaxRate, 0) as TaxRate, ");
            iList.Add("Coalesce(sum(TaxedAmount), 0) as tAmount, ");
            iList.Add("Coalesce(sum(taxTotal), 0) as tTotal, 'false' as isExempt");
            iList.Add(" from OrderTax ");
            iList.Add(" where OrderUID in ");
            iList.Add(" (Select UID from Service ");
            iList.Add(" where InvoiceUID = @p1 and Invoiced = 'true' and Coalesce(TaxExempt, 'false') = 'false')");
            iList.Add(" or OrderUID in ");
            iList.Add(" (Select UID from Install ");
            iList.Add(" where InvoiceUID = @p1 and Invoiced = 'true' and coalesce(TaxExempt, 'false') = 'false')");
            // The two halves split the child orders by their TaxExempt flag, where NULL counts as
            // not exempt. UNION merges rows identical in every column, and the isExempt literal
            // keeps a tax code that appears in both halves as two separate rows.
            iList.Add(" group by TaxUID, taxCode, TaxRate");
            iList.Add("union");
            iList.Add("Select TaxUID, TaxCode, coalesce(TaxRate, 0) as TaxRate, ");
            iList.Add("Coalesce(sum(TaxedAmount), 0) as tAmount, ");
            iList.Add("Coalesce(sum(taxTotal), 0) as tTotal, 'true' as isExempt");
            iList.Add(" from OrderTax ");
            iList.Add(" where OrderUID in ");
            iList.Add(" (Select UID from Service ");
            iList.Add(" where InvoiceUID = @p1 and Invoiced = 'true' and Coalesce(TaxExempt, 'false') = 'true')");
            iList.Add(" or OrderUID in ");
            iList.Add(" (Select UID from Install ");
            iList.Add(" where InvoiceUID = @p1 and Invoiced = 'true' and coalesce(TaxExempt, 'false') = 'true')");
            iList.Add(" group by TaxUID, taxCode, TaxRate");
            dCheckSet = dbRoutines.getDataSet(globals.ListToString(iList), dRow["UID"]);
            if (dCheckSet != null) {
                foreach (DataRow aRow in dCheckSet.Tables["table"].Rows) {
                    if (!(globals.GetBoolean(aRow["isExempt"].ToString()))) {
                        // Tax for each non-exempt group is rate over 100 times the taxed amount; a
                        // rate of 8 on 250 gives 20, which is written to OrderTax and added to the
                        // return value. Exempt groups are written with their taxed amount but a
                        // tax of 0, and are not added.
                        dbglobals.WriteTaxTable("OrderTax", dRow["UID"].ToString(), aRow["TAXUID"].ToString(), aRow["TAXCODE"].ToString(),
                            globals.GetDecimal(aRow["TAXRATE"].ToString()), globals.GetDecimal(aRow["TAMOUNT"].ToString()), globals.GetDecimal(aRow["TAXRATE"].ToString()) / 100 * globals.GetDecimal(aRow["TAMOUNT"].ToString()));
                        fTaxRate = fTaxRate + globals.GetDecimal(aRow["TAXRATE"].ToString()) / 100 * globals.GetDecimal(aRow["TAMOUNT"].ToString());
                    } else
                        dbglobals.WriteTaxTable("OrderTax", dRow["UID"].ToString(), aRow["TAXUID"].ToString(), aRow["TAXCODE"].ToString(),
                            globals.GetDecimal(aRow["TAXRATE"].ToString()), globals.GetDecimal(aRow["TAMOUNT"].ToString()), 0);
                }
            }
            return fTaxRate;
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    static void DiscountSalesTax(DataRow dRow)
    {
        string billAddTax;
        decimal billTax, tRatio, billTotal, fAmount;
        DataRow dCheckRow,dSetupRow;
        DataSet tSet;
        string iCountryCode;
        string aErrorSource = "Invoice.DiscountSalesTax " + globals.QuotedStr(dRow["UID"].ToString());

        try {
            dSetupRow = dbRoutines.GetDataRow("Select CountryCode from smplinksetup");
            dCheckRow = dbRoutines.GetDataRow("Select CreditBeforeTax from Defaults");
            if (dSetupRow != null)
                iCountryCode = dSetupRow["CountryCode"].ToString();
            else
                iCountryCode = "US";
            billAddTax = Customer.GetBillableTaxGroup(dRow["CustUID"].ToString());
            // Three early returns leave OrderTax unchanged: a US setup without CreditBeforeTax, a
            // customer with no billable tax group and no CreditBeforeTax, or a zero subtotal.
            // Because the zero-subtotal check is here, the US branch below does not divide by
            // zero.
            if ((iCountryCode == "US") && !(globals.GetBoolean(dCheckRow["CREDITBEFORETAX"].ToString())))
                return;
            else if (billAddTax == "" && !(globals.GetBoolean(dCheckRow["CREDITBEFORETAX"].ToString())))
                return;
            else if (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) == 0)
                return;
            tRatio = 0;
            // billTax is the invoice's current total from OrderTax, before any row is reduced.
            billTax = dbglobals.GetTaxTotal("OrderTax", dRow["UID"].ToString());
            if (iCountryCode != "US") {
                billAddTax = Customer.GetBillableTaxGroup(dRow["CUSTUID"].ToString());
                // Outside the US, billTotal is the tax the billable tax group charges on the
                // credit amount alone.
                billTotal = dbglobals.CalcItemTaxes(billAddTax, globals.GetDecimal(dRow["CREDITAMT"].ToString()), false, dRow["UID"].ToString(), "");
                tSet = dbRoutines.getDataSet("Select * from OrderTax where OrderUID = @p1", dRow["UID"]);
                if (tSet != null) {
                    foreach (DataRow aRow in tSet.Tables["table"].Rows) {
                        // Outside the US, a row is recomputed only when it has a taxed amount and
                        // both billTotal and billTax are non-zero, and only if its share of the
                        // tax, tRatio, is exactly 1, meaning this row holds all of the invoice's
                        // tax. In that case the credit is taken off its taxed amount and its tax
                        // is recomputed through CalcItemTaxes.
                        if ((globals.GetDecimal(aRow["TAXEDAMOUNT"].ToString()) != 0) && (billTotal != 0) && (billTax != 0)) {
                            tRatio = (globals.GetDecimal(aRow["TAXTOTAL"].ToString()) / billTax);
                            if (tRatio == 1) {
                                billTotal = dbglobals.CalcItemTaxes(aRow["TAXUID"].ToString(), globals.GetDecimal(aRow["TAXEDAMOUNT"].ToString()) - globals.GetDecimal(dRow["CREDITAMT"].ToString()) * tRatio, false, dRow["UID"].ToString(), "");
                                aRow["TaxedAmount"] = globals.GetDecimal(aRow["TaxedAmount"].ToString()) - (globals.GetDecimal(dRow["CREDITAMT"].ToString()) * tRatio);
                                aRow["TaxTotal"] = billTotal;
                                dbRoutines.UpdateTable(aRow, "OrderTax", "TaxedAmount;TaxTotal");
                            }
                        } else {
                            // Rows that fail the guard are reduced using whatever tRatio earlier
                            // rows left behind. tRatio starts at 0, so with no earlier qualifying
                            // row both subtractions are zero.
                            aRow["TaxedAmount"] = globals.GetDecimal(aRow["TaxedAmount"].ToString()) - globals.GetDecimal(dRow["CREDITAMT"].ToString()) * tRatio;
                            aRow["TaxTotal"] = globals.GetDecimal(aRow["TaxTotal"].ToString()) - (billTotal * tRatio);
                            dbRoutines.UpdateTable(aRow, "OrderTax", "TaxedAmount;TaxTotal");
                        }
                    }
                }
            } else {
                tSet = dbRoutines.getDataSet("Select * from OrderTax where OrderUID = @p1", dRow["UID"]);
                if (tSet != null) {
                    foreach (DataRow aRow in tSet.Tables["table"].Rows) {
                        if ((globals.GetDecimal(aRow["TAXEDAMOUNT"].ToString()) != 0) && (billTax != 0)) {
                            // For the US, each row loses its share of the credit in proportion to
                            // its taxed amount. For example, a credit of 20 on a subtotal of 200
                            // with a row of 100 removes 10 from the row.
                            fAmount = globals.GetDecimal(dRow["CreditAmt"].ToString()) * (globals.GetDecimal(aRow["TaxedAmount"].ToString()) / globals.GetDecimal(dRow["SUBTOTAL"].ToString()));
                            aRow["TaxedAmount"] = globals.GetDecimal(aRow["TaxedAmount"].ToString()) - fAmount;
                            // The row's tax is recomputed from its reduced taxed amount at its own
                            // rate. Continuing the example above, 100 - 10 = 90 at a rate of 8
                            // gives 7.2.
                            aRow["TaxTotal"] = globals.GetDecimal(aRow["TaxedAmount"].ToString()) * globals.GetDecimal(aRow["TaxRate"].ToString()) / 100;
                            dbRoutines.UpdateTable(aRow, "OrderTax", "TaxedAmount;TaxTotal");
                        }
                    }
                }
            }
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }
    
    /// <summary>
    /// Prepares a new invoice row from a customer row. The customer columns are copied first, and
    /// then the customer key, name and account fields are set explicitly.
    /// </summary>
    public static void InitInvoiceFromCust(DataRow dInvoice, DataRow dCust)
    {
        string aErrorSource = "Invoice.InitInvoiceFromCust " + globals.QuotedStr(dInvoice["UID"].ToString()) + ", " + globals.QuotedStr(dCust["UID"].ToString());

        try {
            // CopyRec runs first, so the assignments after it take precedence over whatever it
            // copied into the same columns.
            dbRoutines.CopyRec(dCust, dInvoice, false, true);
            dInvoice["CUSTUID"] = dCust["UID"].ToString();
            dInvoice["CUSTNAME"] = dCust["NAME"].ToString();
            dInvoice["ACCOUNTID"] = dCust["IACCOUNTID"].ToString();
            dInvoice["ACCOUNTNAME"] = dCust["IACCOUNTNAME"].ToString();
            // When the customer asks for the mailing address on invoices and has a non-empty
            // mailing block, the address lines, city, state, zip and phone are taken from the
            // mailing fields. Other address fields keep the copied values.
            if ((globals.GetBoolean(dCust["MAILADDINVOICE"].ToString())) && (!globals.IsEmpty(dCust["MAILADDRESSBLOCK"].ToString()))) {
                dInvoice["ADDRESS1"] = dCust["MAILADDRESS1"].ToString();
                dInvoice["ADDRESS2"] = dCust["MAILADDRESS2"].ToString();
                dInvoice["CITY"] = dCust["MAILCITY"].ToString();
                dInvoice["ST"] = dCust["MAILST"].ToString();
                dInvoice["ZIP"] = dCust["MAILZIP"].ToString();
                dInvoice["PHONE"] = dCust["MAILPHONE"].ToString();
            }
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Rejects any name containing a character outside letters, digits, _ # @ $ . [ and ], such as
    /// a space, semicolon or quote, before the name is concatenated into SQL text. A null or empty
    /// name is not rejected here.
    /// </summary>
    static void CheckTableName(string tTemp)
    {
        if (!string.IsNullOrEmpty(tTemp) && !Regex.IsMatch(tTemp, @"^[A-Za-z0-9_#@$.\[\]]+$"))
            throw new ArgumentException("Invalid table name", "tTemp");
    }

    /// <summary>
    /// Creates the named work table that FillpDetailTable and ProcesspDetailTable operate on. It
    /// has PayDetail's columns plus an identity RecUID and the IsNew, IsModified and IsDeleted
    /// flags. Any existing table of that name is dropped first, so the procedure can be called
    /// again to start over.
    /// </summary>
    [SqlProcedure]
    public static void BuildpDetailTable(string tTemp)
    {
        List<string> iList = new List<string>();
        string aErrorSource = "Invoice.BuildpDetailTable " + globals.QuotedStr(tTemp);
        
        try
        {
            CheckTableName(tTemp);
            dbRoutines.DropTempTable(tTemp);
            iList.Add("Create Table " + tTemp);
            iList.Add("(");
            iList.Add("RecUID bigint IDENTITY, ");
            iList.Add("UID varchar(20),");
            iList.Add("InvoiceUID varchar(20),");
            iList.Add("PaymentUID varchar(20),");
            iList.Add("AccountNumber varchar(20),");
            iList.Add("CustUID varchar(20),");
            iList.Add("SalesPerson varchar(40),");
            iList.Add("SalesPersonUID varchar (20),");
            iList.Add("DateIn datetime,");
            iList.Add("PaymentAmount money,");
            iList.Add("PaymentBalance money,");
            iList.Add("CustName varchar(80),");
            iList.Add("InvoiceNumber bigint,");
            iList.Add("InvoiceDate datetime,");
            iList.Add("InvoiceTotal money,");
            iList.Add("InvoiceBalance money,");
            iList.Add("PayType varchar(20),");
            iList.Add("CheckNumber varchar(20),");
            iList.Add("CreditCardType varchar(40),");
            iList.Add("CCTypeUID varchar(20),");
            iList.Add("CardExp varchar(10),");
            iList.Add("PostedBy varchar(40),");
            iList.Add("PostedByUID varchar(20),");
            iList.Add("Credit bit,");
            iList.Add("AppliedAmt money,");
            iList.Add("Applied bit,");
            iList.Add("TaxGroup varchar(45),");
            iList.Add("TaxGroupUID varchar(20),");
            iList.Add("SalesTaxApplied money,");
            iList.Add("InvPayable money,");
            iList.Add("InvSalesTax money,");
            iList.Add("PayTypeID int,");
            iList.Add("PayMethodUID varchar(20),");
            iList.Add("PayMethod varchar(20),");
            iList.Add("IsDistributed bit,");
            iList.Add("InvEndBalance money,");
            iList.Add("WhoEdit varchar(20),");
            iList.Add("EditDateTime datetime,");
            iList.Add("EditCount int,");
            iList.Add("EditModule varchar(30),");
            iList.Add("LocationID varchar(10),");
            iList.Add("EditUID varchar(20),");
            iList.Add("IsNew bit,");
            iList.Add("IsModified bit,");
            iList.Add("IsDeleted bit");
            iList.Add(")");
            dbRoutines.ExecQuery(globals.ListToString(iList));
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Replaces the work table's contents with every PayDetail row of one payment. The column lists
    /// must match the table built by BuildpDetailTable.
    /// </summary>
    [SqlProcedure]
    public static void FillpDetailTable(string tTemp, string pUID)
    {
        List<string> iList = new List<string>();
        string aErrorSource = "Invoice.FillpDetailTable " + globals.QuotedStr(tTemp) + ", " + globals.QuotedStr(pUID);

        try {
            CheckTableName(tTemp);
            // Rows left from an earlier fill are deleted first, so the table holds only the
            // details of the requested payment.
            dbRoutines.ExecQuery("Delete from " + tTemp);
            iList.Add("INSERT INTO " + tTemp);
            iList.Add("(UID,InvoiceUID, PaymentUID, AccountNumber,CustUID,SalesPerson, SalesPersonUID, DateIn, PaymentAmount, PaymentBalance,");
            iList.Add("CustName,InvoiceNumber, InvoiceDate, InvoiceTotal, InvoiceBalance, PayType, CheckNumber, CreditCardType, CCTypeUID, ");
            iList.Add("CardExp, PostedBy, PostedByUID, Credit, AppliedAmt, Applied,TaxGroup, TaxGroupUID, SalesTaxApplied, InvPayable, ");
            iList.Add("InvSalesTax, PayTypeID,PayMethodUID, PayMethod, IsDistributed, InvEndBalance, WhoEdit, EditDateTime, EditCount, ");
            iList.Add("EditModule, LocationID, EditUID, isNew, isModified, isDeleted)");
            iList.Add("Select ");
            iList.Add("UID,InvoiceUID, PaymentUID, AccountNumber,CustUID,SalesPerson, SalesPersonUID, DateIn, PaymentAmount, PaymentBalance,");
            iList.Add("CustName,InvoiceNumber, InvoiceDate, InvoiceTotal, InvoiceBalance, PayType, CheckNumber, CreditCardType, CCTypeUID, ");
            iList.Add("CardExp, PostedBy, PostedByUID, Credit, AppliedAmt, Applied,TaxGroup, TaxGroupUID, SalesTaxApplied, InvPayable, ");
            iList.Add("InvSalesTax, PayTypeID,PayMethodUID, PayMethod, IsDistributed, InvEndBalance, WhoEdit, EditDateTime, EditCount, ");
            // The three flag columns start as false. ProcesspDetailTable later acts only on rows
            // whose flags are set, together with Applied.
            iList.Add("EditModule, LocationID, EditUID, 'false', 'false', 'false'");
            iList.Add("from paydetail where paymentUID = @p1");
            dbRoutines.execQuery(globals.ListToString(iList), pUID);
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Applies the flagged rows of a work table back to PayDetail. New applied rows are inserted,
    /// deleted rows are removed, modified applied rows are copied over, and modified rows that are
    /// no longer applied are removed. Rows with no flag set are left alone.
    /// </summary>
    [SqlProcedure]
    public static void ProcesspDetailTable(string tTemp)
    {
        DataSet iSet = null;
        DataRow dRow = null;
        string aErrorSource = "Invoice.ProcesspDetailTable " + globals.QuotedStr(tTemp);

        try
        {
            CheckTableName(tTemp);
            iSet = dbRoutines.GetDataSet("Select * from " + tTemp);
            foreach (DataRow aRow in iSet.Tables["Table"].Rows)
            {
                // The existing PayDetail row is looked up before the branches for use by the
                // delete cases. It is null when the staged UID has no PayDetail row, and in that
                // case the delete branches do nothing.
                dRow = dbRoutines.getDataByUID("PayDetail", aRow["UID"].ToString());
                // IsNew is checked first, and only together with Applied. A new row that is not
                // applied therefore falls through to the isDeleted and isModified checks.
                if ((globals.GetBoolean(aRow["IsNew"].ToString())) && (globals.GetBoolean(aRow["Applied"].ToString())))
                {
                    // A new record with its own UID, created through NewRec with the "pd"
                    // argument, receives the staged values through CopyRecFully and is marked as
                    // distributed before insertion.
                    dRow = dbRoutines.NewRec("PayDetail", "pd");
                    dbRoutines.CopyRecFully(aRow, dRow);
                    dRow["IsDistributed"] = true;
                    dbRoutines.InsertRecord(dRow, "PayDetail");
                }
                else if (globals.GetBoolean(aRow["isDeleted"].ToString()))
                {
                    if (dRow != null)
                    {
                        dbRoutines.execQuery("Delete from PayDetail where UID = @p1", dRow["UID"]);
                    }
                }
                else if (globals.GetBoolean(aRow["isModified"].ToString()))
                {
                    if (globals.GetBoolean(aRow["Applied"].ToString()))
                    {
                        // The PayDetail row is fetched again here, then copied over from the
                        // staged row, marked as distributed, and written with UpdateFullRec.
                        dRow = dbRoutines.getDataByUID("PayDetail", aRow["UID"].ToString());
                        if (dRow != null)
                        {
                            dbRoutines.CopyRec(aRow, dRow);
                            dRow["IsDistributed"] = true;
                            dbRoutines.UpdateFullRec(dRow, "PayDetail");
                        }
                    }
                    else
                    {
                        if (dRow != null)
                        {
                            dbRoutines.execQuery("Delete from PayDetail where UID = @p1", dRow["UID"]);
                        }
                    }
                }
            }   
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Voids an invoice. It unwinds order links, or for combined invoices the child orders, zeroes
    /// the invoice's line quantities, deletes packs, repairs, assets and InvoiceD rows, and saves
    /// the invoice as closed, voided, unlocked and not exported, with its totals reset. A missing
    /// invoice returns with result false.
    /// </summary>
    [SqlProcedure]
    public static void RollBackInvoice(string aUID, bool deleteIt, out bool result)
    {
        DataRow dRow;
        int count = 0;
        result = false;
        string aErrorSource = "Invoice.RollBackInvoice " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(deleteIt.ToString());

        try {
            dRow = dbRoutines.getDataByUID("Invoice", aUID);
            if (dRow == null)
                return;
            // Combined invoices release their Service and Install orders through ClearCombined.
            // The other invoice types unwind links only when they were created from an order.
            if (globals.GetInt(dRow["INVOICETYPECODE"].ToString()) == (int)globals.tInvType.tCombined) {
                count = ClearCombined(aUID);
                result = (count == 0);
            } else {
                if (globals.GetBoolean(dRow["ISFROMORDER"].ToString())) {
                    // Links from orders to this invoice keep their rows but lose their invoiced
                    // quantity and amount, and doCogs is set to true. Material links to this
                    // invoice also drop their invoiced quantity.
                    dbRoutines.execQuery("update orderinvlink set invoicedqty = 0, invoicedamt = 0, doCogs = 'true' where invoiceuid = @p1", aUID);
                    dbRoutines.execQuery("update matlinkd set invoicedqty = 0 where invoiceuid = @p1", aUID);
                    result = ReverseInvoicedDetails(aUID);
                }
            }
            // The invoice's own lines are emptied but kept: tasks lose their hours and are locked,
            // services and materials drop to quantity 0, and equipment quantities are zeroed.
            dbRoutines.execQuery("Update orderTask set isFixed = 'false', ScheduledHours = 0, BillHours= 0, prepaidhours = 0, islocked = 'true' where orderuid = @p1", aUID);
            dbRoutines.execQuery("Update orderServices set isFixed = 'false', quantity = 0, prepaidCount = 0 where orderuid = @p1", aUID);
            dbRoutines.execQuery("Update orderMat set isFixed = 'false', quantity = 0 where orderuid = @p1", aUID);
            dbRoutines.execQuery("Update CustEquip set quantity = 0 where orderuid = @p1", aUID);
            dbRoutines.execQuery("Delete from orderPack where orderuid = @p1", aUID);
            dbRoutines.execQuery("Delete from repair where orderuid = @p1", aUID);
            dbRoutines.execQuery("Delete from orderAssets where orderuid = @p1", aUID);
            dbRoutines.execQuery("Delete from InvoiceD where InvoiceUID = @p1", aUID);
            // The invoice is marked closed and voided on the row before the save. If the save
            // fires InvoiceUpdate, both images already show Voided, so its rollback branch is not
            // taken again.
            dRow["Closed"] = true;
            dRow["BillingStatusUID"] = "Voided";
            dRow["BillingStatus"] = "Voided";
            dRow["LockTax"] = false;
            dRow["qbExport"] = false;
            // ResetTotals runs after the flags are set and before UpdateFullRec, so the voided
            // invoice is saved with zeroed totals and LockTax false.
            ResetTotals(dRow);
            dbRoutines.UpdateFullRec(dRow, "Invoice");
            result = true;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }
    
    /// <summary>
    /// Releases the Service and Install orders of a combined invoice. Each order is reversed, and
    /// then every order pointing at the invoice is detached and marked not invoiced. It returns the
    /// counter result, which starts at 0.
    /// </summary>
    static int ClearCombined(string aUID)
    {
        int result = 0;
        DataSet iSet;
        List<string> iList = new List<string>();
        string aErrorSource = "Invoice.ClearCombined " + globals.QuotedStr(aUID);

        try {
            iSet = dbRoutines.getDataSet("Select * from Install where InvoiceUID = @p1", aUID);
            foreach (DataRow aRow in iSet.Tables["Table"].Rows) {
                // If reversing any order throws, the method returns at once. The orders that come
                // after it, and the detaching updates below, are then skipped.
                try {
                    ReverseOrderInvoice(aRow["UID"].ToString());
                } catch (Exception) {
                    return result;
                }
            }
            iSet = dbRoutines.getDataSet("Select * from Service where InvoiceUID = @p1", aUID);
            foreach (DataRow aRow in iSet.Tables["Table"].Rows) {
                try {
                    ReverseOrderInvoice(aRow["UID"].ToString());
                } catch (Exception) {
                    return result;
                }
            }
            // Both tables are detached in the same way: InvoiceUID is cleared, the invoiced flags
            // and totals are zeroed, tax is unlocked and the status becomes 'Not Invoiced'.
            iList.Add("Update Service");
            iList.Add("Set InvoiceUID = null, Invoiced = 'false', InvoicedTotal = 0, LockTax = 'false', InvoiceTotalRate = 0, InvoiceStatus = 'Not Invoiced', InvoiceStatusCode = 0");
            iList.Add("where InvoiceUID = @p1");
            dbRoutines.execQuery(globals.ListToString(iList), aUID);
            iList.Clear();
            iList.Add("Update Install");
            iList.Add("Set InvoiceUID = null, Invoiced = 'false', InvoicedTotal = 0, LockTax = 'false', InvoiceTotalRate = 0, InvoiceStatus = 'Not Invoiced', InvoiceStatusCode = 0");
            iList.Add("where InvoiceUID = @p1");
            dbRoutines.execQuery(globals.ListToString(iList), aUID);
            return result;
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Undoes the invoicing of one order: equipment quantities are zeroed, the order's OrderInvLink
    /// rows are deleted and every OrderDetail line is set back to the not-invoiced state.
    /// </summary>
    static void ReverseOrderInvoice(string aUID)
    {
        List<string> iList = new List<string>();
        List<object> pList = new List<object>();
        string aErrorSource = "Invoice.ReverseOrderInvoice " + globals.QuotedStr(aUID);

        try {
            // pList supplies @p1 to @p3 in order: the order UID, the not-invoiced state code and
            // its text from InvoiceStateToStr.
            pList.Add(aUID);
            pList.Add((int)globals.tInvState.tInvNot);
            pList.Add(globals.InvoiceStateToStr((int)globals.tInvState.tInvNot));
            // Equipment with link status code 5 also has its status restored from oldStatusCode.
            // All other equipment of the order only has its invoiced quantity zeroed.
            dbRoutines.execQuery("Update custequip set invoicedqty = 0, linkStatuscode = oldStatusCode where linkStatuscode = 5 and OrderUID = @p1", aUID);
            dbRoutines.execQuery("Update custequip set invoicedqty = 0 where linkStatuscode <> 5 and  OrderUID = @p1", aUID);
            dbRoutines.execQuery("Delete from OrderInvLink where OrderUID = @p1", aUID);
            iList.Add("Update OrderDetail");
            iList.Add("Set InvoicedCount = 0, InvoiceStateCode = @p2, InvoiceState = @p3");
            iList.Add("where OrderUID =@p1");
            dbRoutines.execQuery(globals.ListToString(iList), pList);
        }catch(Exception ex){
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw(ex);
        }
    }

    /// <summary>
    /// Resets the link status of equipment invoiced through this invoice's material links. It
    /// always returns true unless an exception is thrown.
    /// </summary>
    static bool ReverseInvoicedDetails(string aUID)
    {
        string tUID;
        bool result = false;
        List<string> iList = new List<string>();
        List<object> pList = new List<object>();
        DataRow iRow;
        string aErrorSource = "Invoice.ReverseInvoiceDetails " + globals.QuotedStr(aUID);

        try {
            // Only whether the invoice has at least one order link matters here. With none, no
            // equipment status changes, and the result is still true.
            iRow = dbRoutines.getDataRow("Select distinct OrderUID from OrderInvLink where InvoiceUID = @p1", aUID);
            if (iRow != null) {
                tUID = iRow["ORDERUID"].ToString();
                // Equipment rows with LinkStatusCode 5 that are joined to a matlinkd row of this
                // invoice move to status code 2.
                dbRoutines.execQuery("update a set a.linkstatuscode = 2 from custequip a, matlinkd b where a.LinkStatusCode = 5 and a.UID = b.MatlinkUID and b.Invoiceuid = @p1", aUID);
            }
            result = true;
            return result;
        } catch (Exception ex) {
            dbglobals.writeELog(aErrorSource, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Settles one invoice's outstanding balance with a new balancing payment and a single detail
    /// that applies the whole balance. Nothing is created when the invoice is missing or its
    /// balance is zero.
    /// </summary>
    [SqlProcedure]
    public static void CreateBalancingPayment(string iUID, string UserUID, bool doExport)
    {
        DataRow iRow = dbRoutines.getDataByUID("Invoice", iUID);
        if ((iRow == null) || (globals.GetCurrency(iRow["Balance"]) == 0))
            return;
        DataRow dRow = dbRoutines.NewRec("Payment", "BP");
        DataRow dCheckRow = dbRoutines.NewRec("payDetail", "BP");
        DataRow dUserRow = dbRoutines.getDataRow("Select name from smpuser where uid = @p1", UserUID);
        DataRow dPayMethodRow = dbRoutines.getDataRow("Select UID, Name from paymethod where UID = @p1", "Balancing");
        DataRow dSetupRow = dbRoutines.GetDataRow("Select BalancingIAccount, BalancingDAccount from smpLinkSetup");
        DataRow dAccountRow = null;
        // The payment is seeded from the invoice row, and its pay type, method, date, poster and
        // accounts are then overwritten with balancing values.
        dbRoutines.CopyRec(iRow, dRow);
        dRow["PayTypeID"] = (int)globals.tPayType.ptBalancing;
        dRow["PayType"] = "Balancing";
        dRow["PaymethodUID"] = "Balancing";
        if (dPayMethodRow != null)
            dRow["Paymethod"] = dPayMethodRow["Name"];
        else
            dRow["Paymethod"] = "Balancing";
        // DateIn uses only the date part of the server's current time.
        dRow["DateIn"] = DateTime.Now.Date;
        dRow["PostedByUID"] = UserUID;
        // Each setup account is copied onto the payment only when its AccountID is found in
        // Accounts, so an unknown account leaves the copied values in place.
        if (dSetupRow != null) {
            dAccountRow = dbRoutines.getDataRow("Select Name from Accounts where AccountID = @p1", dSetupRow["BalancingIAccount"]);
            if (dAccountRow != null) {
                dRow["PAccountID"] = dSetupRow["BalancingIAccount"];
                dRow["PAccountName"] = dAccountRow["Name"];
            }
            dAccountRow = dbRoutines.getDataRow("Select Name from Accounts where AccountID = @p1", dSetupRow["BalancingDAccount"]);
            if (dAccountRow != null) {
                dRow["DAccountID"] = dSetupRow["BalancingDAccount"];
                dRow["DAccountName"] = dAccountRow["Name"];
            }
        }
        if (dUserRow != null)
            dRow["PostedBy"] = dUserRow["Name"];
        // The payment amount equals the invoice balance and nothing is left unapplied. Export is
        // requested only for a positive balance; a negative balance always leaves QBExport false,
        // whatever doExport says.
        dRow["PaymentAmount"] = iRow["Balance"];
        dRow["QBExport"] = false;
        dRow["QBExported"] = false;
        dRow["Balance"] = 0;
        if (globals.GetFloat(iRow["Balance"]) > 0)
            dRow["QBExport"] = doExport;
        dbRoutines.CopyRec(iRow, dCheckRow);
        // The detail is seeded from the invoice and then from the new payment. Where both copies
        // write a column, the payment's value is the one left.
        dbRoutines.CopyRec(dRow, dCheckRow);
        dCheckRow["InvoiceUID"] = iRow["UID"];
        dCheckRow["PaymentAmount"] = iRow["Balance"];
        dCheckRow["PaymentBalance"] = iRow["Balance"];
        dCheckRow["Paymentuid"] = dRow["UID"];
        dCheckRow["InvoiceTotal"] = iRow["Total"];
        dCheckRow["InvoiceBalance"] = iRow["Balance"];
        dCheckRow["AppliedAmt"] = iRow["Balance"];
        dCheckRow["Applied"] = true;
        dCheckRow["InvPayable"] = iRow["Balance"];
        dCheckRow["InvSalesTax"] = globals.GetFloat(iRow["SalesTax"]) + globals.GetFloat(iRow["ExciseTax"]);
        // InvPayable is written twice in this method, and this later value is the one that
        // remains: Total minus Deposit and PrepaidUsed. For example, a Total of 500 with a Deposit
        // of 100 and nothing prepaid gives 400.
        dCheckRow["InvPayable"] = globals.GetFloat(iRow["Total"]) - (globals.GetFloat(iRow["Deposit"]) + globals.GetFloat(iRow["PrepaidUsed"]));
        dCheckRow["InvEndBalance"] = 0;
        dCheckRow["Balancing"] = true;
        dCheckRow["SalesPersonUID"] = iRow["SalesPersonUID"];
        dCheckRow["SalesPerson"] = iRow["SalesPerson"];
        // The detail is inserted before the payment row it refers to.
        dbRoutines.InsertRecord(dCheckRow, "paydetail");
        dbRoutines.InsertRecord(dRow, "payment");
    }

    /// <summary>
    /// Creates one balancing payment covering several invoices, listed as semicolon-separated UIDs
    /// in iUID. It uses the existing payment pUID as a template, adds one fully applied detail per
    /// invoice, and returns the new payment's UID in result. If pUID does not exist, nothing is
    /// created and result stays empty.
    /// </summary>
    [SqlProcedure]
    public static void CreateBatchBalancingPayment([SqlFacet(MaxSize = -1)] string iUID, string UserUID, string pUID, out string result, bool doExport)
    {
        string[] tempArray = iUID.Split(';');
        result = "";
        DataRow iRow;
        List<object> vList = new List<object>();
        List<string> wList = new List<string>();
        DataRow pRow = dbRoutines.getDataByUID("Payment", pUID);
        if (pRow == null) return;
        DataRow dRow = null;
        DataRow nRow = dbRoutines.NewRec("Payment", "BP");
        DataRow dUserRow = dbRoutines.getDataRow("Select name from smpuser where uid = @p1", UserUID);
        DataRow dPayMethodRow = dbRoutines.getDataRow("Select UID, Name from paymethod where UID = @p1", "Balancing");
        DataRow dSetupRow = dbRoutines.GetDataRow("Select BalancingIAccount, BalancingDAccount from smpLinkSetup");
        DataRow dAccountRow = null;
        DataRow dBalanceRow = null;
        string sep = "";
        // The new payment is seeded from the template payment. Its balancing fields are then
        // overwritten and CheckNumber is cleared.
        dbRoutines.CopyRec(pRow, nRow);
        nRow["PayTypeID"] = (int)globals.tPayType.ptBalancing;
        nRow["PayType"] = "Balancing";
        nRow["PaymethodUID"] = "Balancing";
        if (dPayMethodRow != null) nRow["Paymethod"] = dPayMethodRow["Name"]; else nRow["Paymethod"] = "Balancing";
        nRow["DateIn"] = DateTime.Now.Date;
        nRow["PostedByUID"] = UserUID;
        nRow["CheckNumber"] = "";
        if (dSetupRow != null) {
            dAccountRow = dbRoutines.getDataRow("Select Name from Accounts where AccountID = @p1", dSetupRow["BalancingIAccount"]);
            if (dAccountRow != null) {
                nRow["PAccountID"] = dSetupRow["BalancingIAccount"];
                nRow["PAccountName"] = dAccountRow["Name"];
            }
            dAccountRow = dbRoutines.getDataRow("Select Name from Accounts where AccountID = @p1", dSetupRow["BalancingDAccount"]);
            if (dAccountRow != null) {
                nRow["DAccountID"] = dSetupRow["BalancingDAccount"];
                nRow["DAccountName"] = dAccountRow["Name"];
            }
        }
        if (dUserRow != null)
            nRow["PostedBy"] = dUserRow["Name"];
        nRow["QBExport"] = false;
        nRow["QBExported"] = false;
        wList.Add("Select sum(balance) as balance");
        wList.Add("From invoice");
        wList.Add("Where");
        // Each UID becomes its own numbered parameter. For "A;B;C" the filter reads "(UID = @p1)
        // or (UID = @p2) or (UID = @p3)", with vList supplying the values in the same order.
        foreach (String aString in tempArray) {
            vList.Add(aString);
            wList.Add(sep + " (UID = @p" + vList.Count + ")");
            sep = " or ";
        }
        // The payment amount, and the balance stored on the payment, are the sum of the listed
        // invoices' balances. If no row comes back, the values copied from the template stay.
        dBalanceRow = dbRoutines.getDataRow(globals.ListToString(wList), vList);
        if (dBalanceRow != null) {
            nRow["PaymentAmount"] = dBalanceRow["Balance"];
            nRow["Balance"] = dBalanceRow["balance"];
        }
        // Export is requested only when the total is positive.
        if (globals.GetFloat(nRow["PaymentAmount"]) > 0)
            nRow["QBExport"] = doExport;
        // Unlike the single-invoice version, the payment is inserted before its details.
        dbRoutines.InsertRecord(nRow, "payment");
       
        // The running balance shows what remains after each invoice is applied. For example, a
        // payment of 300 over balances of 100, 150 and 50 gives PaymentBalance values of 200, 50
        // and 0, in the order the UIDs were listed.
        decimal balance = globals.GetDecimal(nRow["PaymentAmount"]);
        foreach (String aString in tempArray) {
            iRow = dbRoutines.getDataByUID("Invoice", aString);
            
            dRow = dbRoutines.NewRec("payDetail", "BP");
            dbRoutines.CopyRec(iRow, dRow);
            // Each detail is seeded from its invoice and then from the new payment, and the
            // invoice-specific fields are then set explicitly, as in CreateBalancingPayment.
            dbRoutines.CopyRec(nRow, dRow);
            dRow["InvoiceUID"] = iRow["UID"];
            dRow["PaymentAmount"] = iRow["Balance"];
            balance = balance - globals.GetDecimal(iRow["Balance"]);
            dRow["PaymentBalance"] = balance;
            dRow["Paymentuid"] = nRow["UID"];
            dRow["InvoiceTotal"] = iRow["Total"];
            dRow["InvoiceBalance"] = iRow["Balance"];
            dRow["AppliedAmt"] = iRow["Balance"];
            dRow["Applied"] = true;
            dRow["InvPayable"] = iRow["Balance"];
            dRow["InvSalesTax"] = globals.GetFloat(iRow["SalesTax"]) + globals.GetFloat(iRow["ExciseTax"]);
            // As in CreateBalancingPayment, this later assignment decides InvPayable: Total minus
            // Deposit and PrepaidUsed.
            dRow["InvPayable"] = globals.GetFloat(iRow["Total"]) - (globals.GetFloat(iRow["Deposit"]) + globals.GetFloat(iRow["PrepaidUsed"]));
            dRow["InvEndBalance"] = 0;
            dRow["Balancing"] = true;
            dRow["SalesPersonUID"] = iRow["SalesPersonUID"];
            dRow["SalesPerson"] = iRow["SalesPerson"];
            dbRoutines.InsertRecord(dRow, "paydetail");

        }
        // The new payment's UID is returned only after every detail has been inserted.
        result = nRow["UID"].ToString();
    }
}
