using System;
using System.Data;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;

/// <summary>
/// Service lines of orders, invoices, proposals and recurring orders (OrderServices,
/// PropServices, ROServices and RecurServices share the same service columns).
/// </summary>
public class OrderService
{
    /// <summary>
    /// Fills a new service line from its service item (ServiceUID): name, cost, retail and the
    /// taxable flag, and a quantity of 1 when the line has none yet. A price book on the line
    /// replaces the retail and taxable flag when it has an entry for the item. Callers set their
    /// own quantity, parent links and price overrides after this.
    /// </summary>
    public static void InitRec(DataRow dRow)
    {
        DataRow dItem = null;
        decimal tRetail;
        bool nontax;
        bool found;
        decimal _com = 0, _salcom = 0;
        bool _commissions = false;
        bool _salescommissions = false;
        decimal _idiscount = 0, _pdiscount = 0;
        decimal _commissionRate = 0, _SalesCommissionRate = 0;
        decimal _itemDiscountRate = 0, _partnerDiscountRate = 0;

        string sMsg = "OrderService.InitRec " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            dItem = dbRoutines.getDataByUID("ServiceItem", dRow["ServiceUID"].ToString());
            if (dItem == null) return;
            dRow["ServiceName"] = globals.GetString(dItem["Name"].ToString());
            if (globals.GetDecimal(dRow["Quantity"].ToString()) == 0) dRow["Quantity"] = 1;
            dRow["Cost"] = globals.GetDecimal(dItem["Cost"].ToString());
            dRow["Retail"] = globals.GetDecimal(dItem["Retail"].ToString());
            nontax = globals.GetBoolean(dItem["nonTaxable"].ToString());
            if (dRow.Table.Columns.Contains("PriceBookUID") && !globals.IsEmpty(dRow["PriceBookUID"].ToString()))
            {
                dbglobals.CalcRetailPrice(dRow["PriceBookUID"].ToString(), dRow["ServiceUID"].ToString(), "", out tRetail, out nontax, globals.GetDecimal(dRow["Cost"].ToString()), false, out found, out _commissionRate, out _com, out _commissions, out _SalesCommissionRate, out _salcom, out _salescommissions, out _itemDiscountRate, out _idiscount, out _partnerDiscountRate, out _pdiscount);
                if (found)
                    dRow["Retail"] = tRetail;
                else
                    nontax = globals.GetBoolean(dItem["nonTaxable"].ToString());
            }
            dRow["NonTaxable"] = nontax;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sMsg, ex.Message, ex);
            throw ex;
        }
    }

    [SqlTrigger(Name = "OrderServicesTableUpdate", Target = "OrderServices", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void OrderServicesTableUpdate()
    {
        List<string> uList = new List<string>();
        bool doUpdate, jResult;
        const string rName = "OrderService.OrderServicesTableUpdate ";
        try
        {
            doUpdate = ServicesTableUpdate("OrderServices", uList);
            for (int i = 0; i < uList.Count; i++)
            {
                // As OrderMat.UpdateMaster: order totals first, invoice totals when the UID is no order.
                if (doUpdate)
                {
                    Order.CalcOrderTotals(uList[i], out jResult);
                    if (!jResult) Invoice.CalcInvoiceTotals(uList[i], out jResult);
                }
                dbglobals.SubtotalDetails("OrderDetail", uList[i]);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlTrigger(Name = "PropServicesTableUpdate", Target = "PropServices", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void PropServicesTableUpdate()
    {
        List<string> uList = new List<string>();
        bool doUpdate, estimated;
        const string rName = "OrderService.PropServicesTableUpdate ";
        try
        {
            doUpdate = ServicesTableUpdate("PropServices", uList);
            for (int i = 0; i < uList.Count; i++)
            {
                if (doUpdate) Proposal.CalcProposalTotals(uList[i], out estimated);
                dbglobals.SubtotalDetails("PropDetail", uList[i]);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlTrigger(Name = "RecurServicesTableUpdate", Target = "RecurServices", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void RecurServicesTableUpdate()
    {
        List<string> uList = new List<string>();
        bool doUpdate, depositUpdate;
        const string rName = "OrderService.RecurServicesTableUpdate ";
        try
        {
            doUpdate = ServicesTableUpdate("RecurServices", uList);
            for (int i = 0; i < uList.Count; i++)
            {
                if (doUpdate) Invoice.CalcRecurringTotals(uList[i], out depositUpdate);
                dbglobals.SubtotalDetails("RecurDetail", uList[i]);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlTrigger(Name = "ROServicesTableUpdate", Target = "ROServices", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ROServicesTableUpdate()
    {
        List<string> uList = new List<string>();
        const string rName = "OrderService.ROServicesTableUpdate ";
        try
        {
            // As ROMat: repair orders refresh only their detail subtotals, never document totals.
            ServicesTableUpdate("ROServices", uList);
            for (int i = 0; i < uList.Count; i++)
                dbglobals.SubtotalDetails("RODetail", uList[i]);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// The body shared by the four service-line triggers. A deleted line loses its detail line; an
    /// inserted or updated line gets its totals and detail line through SetTotals. Each touched
    /// parent is added to uList once. The result tells whether any line's money totals, tax flag or
    /// prepaid count changed, so the parents need their totals recalculated.
    /// </summary>
    private static bool ServicesTableUpdate(string pTable, List<string> uList)
    {
        DataSet uSet;
        DataRow dRow, oDRow;
        bool doUpdate = false;
        string dTable = "OrderDetail";
        SqlTriggerContext triggContext = SqlContext.TriggerContext;
        string rName = "OrderService.ServicesTableUpdate " + globals.QuotedStr(pTable);
        try
        {
            if (pTable == "PropServices") dTable = "PropDetail";
            else if (pTable == "RecurServices") dTable = "RecurDetail";
            else if (pTable == "ROServices") dTable = "RODetail";
            if (triggContext.TriggerAction == TriggerAction.Delete)
            {
                uSet = dbRoutines.GetDeletedDataSet(pTable);
                if (uSet != null)
                {
                    foreach (DataRow tRow in uSet.Tables["Table"].Rows)
                    {
                        oDRow = dbRoutines.GetDeletedRow(tRow["UID"].ToString(), pTable);
                        dbRoutines.execQuery("Delete from " + dTable + " where DetailUID = @p1", oDRow["UID"]);
                        if (!doUpdate) doUpdate = (globals.GetDecimal(oDRow["TotalRetail"].ToString()) != 0
                                                || globals.GetDecimal(oDRow["TotalCost"].ToString()) != 0
                                                || globals.GetDecimal(oDRow["PrepaidCount"].ToString()) != 0);
                        if (uList.IndexOf(oDRow["OrderUID"].ToString()) == -1) uList.Add(oDRow["OrderUID"].ToString());
                    }
                }
            }
            else if (triggContext.TriggerAction == TriggerAction.Update || triggContext.TriggerAction == TriggerAction.Insert)
            {
                uSet = dbRoutines.GetInsertedDataSet(pTable);
                foreach (DataRow tRow in uSet.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.GetInsertedRow(tRow["UID"].ToString(), pTable);
                    SetTotals(dRow, pTable, dTable);
                    oDRow = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), pTable);
                    if (oDRow != null)
                    {
                        if (!doUpdate) doUpdate = !(globals.GetDecimal(oDRow["TotalRetail"].ToString()) == globals.GetDecimal(dRow["TotalRetail"].ToString())
                                                    && globals.GetDecimal(oDRow["TotalCost"].ToString()) == globals.GetDecimal(dRow["TotalCost"].ToString())
                                                    && globals.GetDecimal(oDRow["TotalDiscount"].ToString()) == globals.GetDecimal(dRow["TotalDiscount"].ToString())
                                                    && globals.GetDecimal(oDRow["PrepaidCount"].ToString()) == globals.GetDecimal(dRow["PrepaidCount"].ToString())
                                                    && oDRow["OrderUID"].ToString() == dRow["OrderUID"].ToString())
                                                    || globals.GetBoolean(oDRow["NonTaxable"].ToString()) != globals.GetBoolean(dRow["NonTaxable"].ToString());
                        // A line moved to another parent takes its amount out of the old one.
                        if (uList.IndexOf(oDRow["OrderUID"].ToString()) == -1) uList.Add(oDRow["OrderUID"].ToString());
                    }
                    else if (!doUpdate) doUpdate = (globals.GetDecimal(dRow["TotalRetail"].ToString()) != 0
                                                 || globals.GetDecimal(dRow["TotalCost"].ToString()) != 0
                                                 || globals.GetDecimal(dRow["PrepaidCount"].ToString()) != 0);
                    if (uList.IndexOf(dRow["OrderUID"].ToString()) == -1) uList.Add(dRow["OrderUID"].ToString());
                }
            }
            return doUpdate;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// As OrderMat.SetTotals: the line's totals are computed, the full row is written, the detail
    /// line is built from the saved values (a package service when MatUID is set) and the detail
    /// line's ids are written back onto the line.
    /// </summary>
    private static void SetTotals(DataRow dRow, string TableName, string dTable)
    {
        string detailUID;
        bool isTaxed;
        DataRow oDRow = null;
        globals.tODItemType rType = globals.tODItemType.tODService;
        string rName = "OrderService.SetTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(TableName);
        try
        {
            GetServiceRecordTotals(dRow, TableName.Replace("Services", "Mat"));
            dbRoutines.UpdateFullRec(dRow, TableName);
            if (!globals.IsEmpty(dRow["MatUID"].ToString())) rType = globals.tODItemType.tODPackService;
            detailUID = OrderDetail.UpdateDetailRecord(dTable, dRow, (int)rType, out isTaxed, TableName == "ROServices");
            oDRow = dbRoutines.getDataByUID(dTable, detailUID);
            if (oDRow != null)
            {
                dRow["OrderDetailUID"] = oDRow["UID"];
                dRow["dParentUID"] = oDRow["ParentUID"];
                dRow["dParentRecUID"] = oDRow["ParentRecUID"];
                dbRoutines.UpdateTable(dRow, TableName, "OrderDetailUID;dParentUID;dParentRecUID");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// TotalRetail is Retail × Quantity unless the line is fixed price; it is 0 when the line's SLA
    /// category does not charge services or the line belongs to a grouped package (the package
    /// carries the price). TotalCost is Cost × Quantity, 0 under a cost-as-package package. The
    /// package is the line's MatUID in mTable, as OrderTask reads it for labor.
    /// </summary>
    private static void GetServiceRecordTotals(DataRow dRow, string mTable)
    {
        bool sChargeIt, pGroup = false, pCost = false;
        DataRow wiRec = null;
        string rName = "OrderService.GetServiceRecordTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(mTable);
        try
        {
            if (!globals.IsEmpty(dRow["MatUID"].ToString()))
            {
                wiRec = dbRoutines.getDataRow("Select CostAsPackage, asGroup from " + mTable + " where UID = @p1", dRow["MatUID"].ToString());
                if (wiRec != null)
                {
                    pCost = globals.GetBoolean(wiRec["CostAsPackage"].ToString());
                    pGroup = globals.GetBoolean(wiRec["AsGroup"].ToString());
                }
            }
            sChargeIt = dbglobals.SLAChargeIt(dRow["SLACatUID"].ToString(), (int)globals.tChargeType.tCTService);
            if (!globals.GetBoolean(dRow["IsFixed"].ToString()))
            {
                if (!sChargeIt || pGroup) dRow["TotalRetail"] = 0;
                else dRow["TotalRetail"] = globals.FormatCurrency(globals.GetDecimal(dRow["Retail"].ToString()) * globals.GetDecimal(dRow["Quantity"].ToString()));
            }
            if (pCost) dRow["TotalCost"] = 0;
            else dRow["TotalCost"] = globals.FormatCurrency(globals.GetDecimal(dRow["Cost"].ToString()) * globals.GetDecimal(dRow["Quantity"].ToString()));
            dRow["TotalProfit"] = globals.GetDecimal(dRow["TotalRetail"].ToString()) - globals.GetDecimal(dRow["TotalCost"].ToString());
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(rName, ex.Message, ex);
            throw ex;
        }
    }
}
