using System;
using System.Data;
using System.Collections.Generic;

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
}
