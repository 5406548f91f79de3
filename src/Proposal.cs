/*
 * Keeps Proposal rows and what depends on them up to date. The ProposalUpdate trigger sends each
 * inserted or updated proposal through SetTotals, which recalculates prices, discounts, tax,
 * commission and profit in RecalcProposal, fills lookup names, numbers and tax rates in
 * UpdateCodes, formats addresses, writes the row back and then recalculates its project. Changes
 * also recalculate the maintenance record through Customer.RecalcMaint, and on update an old
 * project or maintenance record that the proposal left is recalculated too. On delete, the
 * proposal's detail, tax, document, sub and link rows are removed, and its project and maintenance
 * record are recalculated.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using static dbRoutines;
using static globals;
using static dbglobals;

public class Proposal
{

    /// <summary>
    /// The columns SetTotals writes back after the names collected by UpdateCodes; it covers
    /// totals, fixed-price figures, invoice state and name, address and phone fields.
    /// </summary>
    public static string GetFList()
    {
        return "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;Materials;CostMaterials;MatNoTax;MatTaxable;Labor;CostLabor;LaborTaxable;LaborNoTax;Service;CostService;ServiceTaxable;ServiceNoTax;TaxSubTotal;NonTaxSubTotal;SubTotal;DiscountAmt;CostSalesTax;ProfitSalesTax;CostDiscount;CostSubTotal;CostTotal;ProfitLabor;ProfitMaterials;ProfitOther;ProfitFreight;profitService;profitDiscount;ProfitSubTotal;ProfitTotal;SalesTax;Total;ExciseTax;CommissionAmt;ProfitPercent;FixedLaborPrice;FixedLaborProfit;FixedMatPrice;FixedMatProfit;FixedServicePrice;FixedServiceProfit;FixedSubTotal;FixedTaxTotal;FixedTotal;FixedTotalProfit;FixedMarkupPct;FixedProfitPct;InvoiceTotalRate;InvoicedTotal;Converted;ConvertedStatusCode;ConvertedStatus;AddressBlock;phone;fPhone;fFax;Fax;FCell;Cell;FPager;Pager;BillAddressBlock;fBillphone;billPhone;FBillFax;BillFax;LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;Name;Address1;Address2;City;St;Zip;BillName;BillAddress1;BillAddress2;BillCity;BillSt;BillZip;MailName;MailAddress1;MailAddress2;MailCity;MailSt;MailZip;MailAddressBlock;FMailPhone;MailPhone;BillingUID;TotalSalesCommission;TotalTechCommission;LockTax;TotalItemDiscount;TotalOrderDiscount;MaterialDiscount;LaborDiscount;ServiceDiscount;TotalPartnerDiscount;PDTotal";
    }

    [Microsoft.SqlServer.Server.SqlTrigger(Name = "ProposalUpdate", Target = "Proposal", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ProposalUpdate() {
    
        DataSet mds = null;
        DataSet dds = null;
        DataRow mRow;
        DataRow dRow;

        string s_Table_Name = "proposal";
        bool OK;
        // TaskExists decides whether SetTechSave runs at the end: insert and update always set it,
        // while delete sets it only when a deleted proposal has tasks with scheduled hours.
        bool TaskExists = false;
        string c_ErrBase = "Proposal.ProposalUpdate ";

        try
        {
            SqlTriggerContext tcInfo = SqlContext.TriggerContext;

            if (tcInfo.TriggerAction == TriggerAction.Delete)
            {
                dds = GetDeletedDataSet(s_Table_Name);

                if (dds != null)
                {

                    foreach (DataRow dsRow in dds.Tables["Table"].Rows)
                    {

                        mRow = GetDeletedRow(dsRow["UID"].ToString(), s_Table_Name);

                        // Once one deleted proposal is found with scheduled task hours the lookup
                        // is skipped for the rest of the batch.
                        if (TaskExists == false)
                        {

                            // This check runs before the child rows are deleted below.
                            mds = getDataSet("Select UID from proptask where ScheduledHours > 0 and orderUID = @p1", mRow["UID"]);
                            TaskExists = mds.Tables["Table"].Rows.Count > 0;
                        }
                        // PropSubs is keyed by ServiceUID rather than OrderUID, and CustDocs by
                        // RecordUID, but each is matched against the proposal UID.
                        execQuery("Delete from PropDetail where OrderUID =  @p1", mRow["UID"]);
                        execQuery("Delete from PropTax where OrderUID =  @p1", mRow["UID"]);
                        execQuery("Delete from CustDocs where RecordUID =  @p1", mRow["UID"]);
                        execQuery("Delete from PropSubs where ServiceUID =  @p1", mRow["UID"]);
                        execQuery("Delete from PropOrderLink where ProposalUID =  @p1", mRow["UID"]);

                        DeleteCustoms(globals.tSubModule.tsProposals, mRow["UID"].ToString());

                        // Both the project and the maintenance record are recalculated so that
                        // they no longer count the deleted proposal.
                        if (!IsEmpty(mRow["ProjectUID"].ToString()))
                            Project.CalcProjectTotals(mRow["ProjectUID"].ToString(), out OK);


                        if (!IsEmpty(mRow["MaintUID"].ToString()))
                        {
                            Customer.RecalcMaint(mRow["MaintUID"].ToString());
                        }
                    }
                }
            }
            else if (tcInfo.TriggerAction == TriggerAction.Update || tcInfo.TriggerAction == TriggerAction.Insert)
            {
                TaskExists = true;
                mds = GetInsertedDataSet(s_Table_Name);

                foreach (DataRow dsRow in mds.Tables["Table"].Rows)
                {

                    mRow = GetInsertedRow(dsRow["UID"].ToString(), s_Table_Name);

                    // SetTotals also recalculates the proposal's current project, so only the
                    // maintenance record is handled here.
                    SetTotals(mRow);

                    if (!IsEmpty(mRow["MaintUID"].ToString()))
                    {
                        Customer.RecalcMaint(mRow["MaintUID"].ToString());
                    }
                    // On update the proposal may have moved to another maintenance record or
                    // project; the old one is recalculated as well, so both sides stay correct.
                    if (tcInfo.TriggerAction == TriggerAction.Update)
                    {

                        // The null check covers the case where no old row is found; a
                        // recalculation runs only when the old value was set and differs from the
                        // new one.
                        dRow = GetDeletedRow(mRow["UID"].ToString(), s_Table_Name);
                        if (dRow != null && !IsEmpty(dRow["MaintUID"].ToString()))
                            if (!CompFields(mRow, dRow, "MaintUID"))
                                Customer.RecalcMaint(dRow["MaintUID"].ToString());
                        if (dRow != null && !IsEmpty(dRow["ProjectUID"].ToString()))
                            if (!CompFields(mRow, dRow, "ProjectUID"))
                                Project.CalcProjectTotals(dRow["ProjectUID"].ToString(), out OK);
                    }
                }
            }
            // Runs once after the whole batch, not once for each row.
            if (TaskExists)
                dbglobals.SetTechSave();

        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcProposalTotals(string UID, out bool result)
    {
        DataRow dRow;

        string c_ErrBase = "Proposal.CalcProposalTotals " + QuotedStr(UID);

        try
        {
            // result is false when no proposal has this UID; otherwise the stored row is passed to
            // UpdateTable with only "UID" in the field list, and the totals are recalculated in
            // ProposalUpdate on insert or update.
            dRow = getDataByUID("Proposal", UID);

            if (dRow != null)
            {

                UpdateTable(dRow, "Proposal", "UID");
                result = true;
            }
            else
                result = false;
        }

        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// The order matters: totals, then names and rates, then addresses, then the write. The project
    /// recalculation comes last because BuildTotalQuery reads the proposal's totals from the table,
    /// so they must be stored first.
    /// </summary>
    static void SetTotals(DataRow dRow)
    {
        bool OK;
        string c_List;

        string c_ErrBase = "Proposal.CalcProposalTotals " + QuotedStr(dRow["UID"].ToString());

        try
        {
            RecalcProposal(dRow);

            c_List = UpdateCodes(dRow);

            FormatAddresses(dRow, true);

            // A proposal with no billing record is billed to its customer.
            if (IsEmpty(dRow["BillingUID"].ToString()))
                dRow["BillingUID"] = dRow["CustUID"].ToString();

            UpdateTable(dRow, "Proposal", c_List + GetFList());

            if (!IsEmpty(dRow["ProjectUID"].ToString()))
                Project.CalcProjectTotals(dRow["ProjectUID"].ToString(), out OK);
        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Computes every derived amount on dRow in place; the only database change made here is
    /// zeroing PropTax totals for a tax-exempt proposal.
    /// </summary>
    public static void RecalcProposal(DataRow dRow)
    {
        DataRow cRow;
        DataRow dData;
        DataRow dCountry;
        bool matFound;
        string c_CountryCode;

        string c_ErrBase = "Proposal.recalcProposal " + QuotedStr(dRow["UID"].ToString());

        try
        {

            dCountry = GetDataRow("Select CountryCode from smplinksetup");

            dData = GetDataRow("select comProfit from defaults");
            
            // With no row in smplinksetup the country defaults to "US", which selects the US tax
            // path below.
            if (dCountry != null)
                c_CountryCode =  dCountry["CountryCode"].ToString();

            else
                c_CountryCode = "US";
            
            // matFound records whether the proposal has any PropMat rows, and the labor, subtotal and US
            // tax steps receive it.
            cRow = dbRoutines.getDataRow("Select * from PropMat where OrderUID = @p1", dRow["UID"]);
            
            if (cRow == null)
                matFound = false;
            else
                matFound = true;

            // Each step reads fields that the earlier steps have set, so items, labor, subtotal,
            // discounts and commissions are computed in this order before tax.
            dbglobals.CalcItemTotals(dRow, "PropMat");

            dbglobals.CalcLaborTotals(dRow, "PropTask", "PropServices", false, matFound);

            dbglobals.CalcSubTotal(dRow, false, matFound);

            dbglobals.CalcDiscount(dRow);

            dbglobals.GetPartnerDiscount(dRow, "PropMat", "PropServices", "PropTask");

            dbglobals.CalcCommissions(dRow, "propmat", "proptask", "propservices");

            // With LockTax set, the stored sales tax is kept. For a fixed-price invoice type the
            // fixed tax total is used; otherwise the country picks the breakout routine.
            if (!globals.GetBoolean(dRow["LockTax"].ToString()))
            {

                if (globals.GetInt(dRow["InvoiceTypeCode"]) == (int)tInvType.tFixed)
                    dRow["SalesTax"] = dRow["FixedTaxTotal"];
                else
                {

                    if (c_CountryCode != "US")
                        dRow["SALESTAX"] = dbglobals.CalcCATaxBreakOuts(dRow, "PropMat", "PropTask", "PropServices", "PropPack", "PropTax", true, 1);
                    else
                        dRow["SALESTAX"] = dbglobals.CalcTaxBreakOuts(dRow, "PropTax", globals.GetDecimal(dRow["DiscountAmt"].ToString()), 0, true, false, matFound);
                       

                    // The SALESTAX value from the breakout call is replaced right after by the
                    // total read back from PropTax for this proposal.
                    dRow["SalesTax"] = globals.FormatCurrency(dbglobals.GetTaxTotal("PropTax", dRow["UID"].ToString()));

                }
            }
            // Tax exemption is applied after the tax step and even when LockTax is set, clearing
            // the PropTax totals and all three tax fields.
            if (globals.GetBoolean(dRow["TaxExempt"].ToString()))
            {
                dbRoutines.execQuery("Update proptax set taxtotal = 0 where orderuid = @p1", dRow["UID"]);
                dRow["SalesTax"] = 0;
                dRow["FixedTaxTotal"] = 0;
                dRow["EXCISETAX"] = 0;
            }

            // Example: subtotal 1000, sales tax 80, excise 5 and order discount 50 give PDTOTAL
            // 1035; a partner discount of 35 then leaves Total at 1000.
            dRow["PDTOTAL"] = globals.FormatCurrency(globals.GetDecimal(dRow["SUBTOTAL"].ToString()) + globals.GetDecimal(dRow["SALESTAX"].ToString())
            + globals.GetDecimal(dRow["EXCISETAX"].ToString()) - globals.GetDecimal(dRow["TotalOrderDiscount"].ToString()));

            dRow["Total"] = globals.FormatCurrency(globals.GetDecimal(dRow["PDTotal"].ToString())
            - globals.GetDecimal(dRow["TotalPartnerDiscount"].ToString()));


            dbglobals.CalcProfitLoss(dRow);

            // The comProfit default picks the base: with it, profit 200 at a rate of 5 gives a
            // commission of 10; without it the same rate applies to Total. The rate is a percent,
            // hence the factor .01.
            if (globals.GetBoolean(dData["COMPROFIT"].ToString()))
                dRow["COMMISSIONAMT"] = globals.FormatCurrency(globals.GetDecimal(dRow["PROFITTOTAL"].ToString()) * Convert.ToDecimal(globals.GetDouble(dRow["COMMISSIONRATE"].ToString()) * .01));
            else
                dRow["COMMISSIONAMT"] = globals.FormatCurrency(globals.GetDecimal(dRow["TOTAL"].ToString()) * Convert.ToDecimal(globals.GetDouble(dRow["COMMISSIONRATE"].ToString()) * .01));

            // Example: profit 200 on subtotal 1000 gives 20. With a zero subtotal the field is
            // left as it was, which avoids a division by zero.
            if (globals.GetDecimal(dRow["SUBTOTAL"].ToString()) != 0)
                dRow["PROFITPERCENT"] = (globals.GetDecimal(dRow["PROFITTOTAL"].ToString()) / globals.GetDecimal(dRow["SUBTOTAL"].ToString())) * 100;

            dbglobals.CalcInvoiceState(dRow, true);
        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Fills display names, numbers and tax rates on dRow and returns the names of the fields it
    /// changed, joined by ";", for SetTotals to write.
    /// </summary>
    static string UpdateCodes(DataRow dRow)
    {
        string c_List;
        string Lead = "";
        DataRow uRow = null;
        List<string> Lookup = new List<string>();
        List<string> Lookup1 = new List<string>();
        List<string> Lookup2 = new List<string>();

        string c_ErrBase = "Proposal.UpdateCodes " + QuotedStr(dRow["UID"].ToString());

        try
        {
            Lookup.Add("SalesPerson");
            Lookup1.Add("SalesPersonUID");
            Lookup2.Add("SMPUser");

            Lookup.Add("TakenBy");
            Lookup1.Add("TakenByUID");
            Lookup2.Add("SMPUser");

            Lookup.Add("ClosedBy");
            Lookup1.Add("ClosedByUID");
            Lookup2.Add("SMPUser");

            Lookup.Add("Terms");
            Lookup1.Add("TermUID");
            Lookup2.Add("Terms");

            Lookup.Add("ApprovedBy");
            Lookup1.Add("ApprovedByUID");
            Lookup2.Add("SMPUser");

            Lookup.Add("BidCode");
            Lookup1.Add("BidCodeUID");
            Lookup2.Add("BidCodes");

            Lookup.Add("Zone");
            Lookup1.Add("ZoneUID");
            Lookup2.Add("Zones");

            Lookup.Add("SLACategory");
            Lookup1.Add("SLACatUID");
            Lookup2.Add("SLACategory");

            Lookup.Add("FixedLaborItem");
            Lookup1.Add("FixedLaborItemUID");
            Lookup2.Add("ServiceItem");

            Lookup.Add("FixedMatItem");
            Lookup1.Add("FixedMatItemUID");
            Lookup2.Add("Inventory");

            Lookup.Add("FixedServiceItem");
            Lookup1.Add("FixedServiceItemUID");
            Lookup2.Add("ServiceItem");

            Lookup.Add("CertCode");
            Lookup1.Add("CertCodeUID");
            Lookup2.Add("CertCode");

            Lookup.Add("ServiceCode");
            Lookup1.Add("ServiceCodeUID");
            Lookup2.Add("Code");

            Lookup.Add("Class");
            Lookup1.Add("ClassUID");
            Lookup2.Add("Classes");




            // Only the fourteen triples added above are resolved here; the names added to Lookup
            // later are there only to join the returned field list.
            for (int i = 0; i < Lookup.Count; i++)
                UpdateCodeValues(dRow, Lookup[i], Lookup1[i], Lookup2[i]);



            Lookup.Add("RequestedBy");
            c_List = GetNameByUID("CustCont", dRow["RequestedByUID"].ToString());
            dRow["RequestedBy"] = c_List;


            Lookup.Add("TaxGroup");
            // A TaxGroupUID can refer to either a tax group or a single tax code, so an empty name
            // from TaxGroup falls back to TaxCodes.
            c_List = GetNameByUID("TaxGroup", dRow["TaxGroupUID"].ToString());
            if (c_List == "")
                c_List = GetNameByUID("TaxCodes", dRow["TaxGroupUID"].ToString());



            dRow["TaxGroup"] = c_List;


            Lookup.Add("AssignedTo");
            // AssignedToUID can name a user or a vendor, and the vendor lookup is used when no
            // user name is found.
            c_List = GetNameByUID("SMPUser", dRow["AssignedToUID"].ToString());
            if (c_List == "")
                c_List = GetNameByUID("Vendor", dRow["AssignedToUID"].ToString());
            dRow["AssignedTo"] = c_List;


            // A proposal with no invoice type but a nonzero invoice total rate is given type 1.
            if (GetInt(dRow["INVOICETYPECODE"].ToString()) == 0)
                if (GetDouble(dRow["INVOICETOTALRATE"].ToString()) != 0)
                {
                    dRow["INVOICETYPECODE"] = 1;
                    Lookup.Add("InvoiceTypeCode");
                }

            // Invoice state is derived here so that ConvertedStatusCode is current before its text
            // is filled below.
            CalcInvoiceState(dRow, true);



            Lookup.Add("InvoiceType");
            dRow["InvoiceType"] = globals.InvTypeToStr((tInvType)GetInt(dRow["InvoiceTypeCode"].ToString()));


            Lookup.Add("ConvertedStatus");
            dRow["ConvertedStatus"] = InvoiceStateToStr(GetInt(dRow["ConvertedStatusCode"].ToString()));


            // A proposal with an empty or zero order number takes the next proposal number.
            if (IsEmpty(dRow["ORDERNUMBER"].ToString()) || (GetLongInt(dRow["ORDERNUMBER"].ToString()) == 0))
            {
                dRow["ORDERNUMBER"] = nextNum.getNextNum((int)tNumTypes.ntProposal);
                Lookup.Add("OrderNumber");
            }


            // Example: with markRefNum set, order number 1234 gives the reference "P 1234";
            // otherwise the reference is "1234". An existing reference is kept.
            if (IsEmpty(GetString(dRow["REFNUM"].ToString())))
            {
                uRow = GetDataRow("Select markRefNum from defaults");
                if (GetBoolean(uRow["markRefNum"]))
                    dRow["REFNUM"] = ("P " + GetString(dRow["ORDERNUMBER"].ToString()));
                else
                    dRow["REFNUM"] = GetString(dRow["ORDERNUMBER"].ToString());

                Lookup.Add("REfnum");
            }


            dRow["FullClassName"] = GetFullNameByUID("Classes", GetString(dRow["ClassUID"]));


            Lookup.Add("FullClassName");


            /// If we have locked the tax, don't reset the rates

            if (!globals.GetBoolean(dRow["LockTax"].ToString()))
                ResetTaxRates(dRow);

            c_List = "";

            // The list ends with ";" so that SetTotals can append GetFList directly.
            for (int i = 0; i < Lookup.Count; i++)
            {
                c_List = c_List + Lead + Lookup[i];
                Lead = ";";
            }
            c_List = c_List + ";";
            return c_List;

        }

        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }



}
