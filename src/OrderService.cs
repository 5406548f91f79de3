using System;
using System.Data;

/// <summary>
/// Service lines of orders, proposals, repeating orders and recurring invoices (OrderServices,
/// PropServices, ROServices, RecurServices).
/// </summary>
public class OrderService
{
    #region Order Service public static - Called from Service, Install, Clone and Package routines
    /// <summary>
    /// Fills a new service line from its service item (ServiceUID): name, invoice text, cost,
    /// retail and tax flag. A line without a quantity gets 1; a quantity already set is kept. When
    /// the line carries a price book that prices the item, its price and tax flag replace the
    /// item's, and the commission and discount settings come from the price book; otherwise they
    /// are zero.
    /// </summary>
    public static void InitRec(DataRow dRow)
    {
        DataRow dItem = null;
        decimal tRate;
        bool nontax = false;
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
            if (globals.GetDecimal(dRow["Quantity"].ToString()) == 0) dRow["Quantity"] = 1;

            dItem = dbRoutines.getDataByUID("ServiceItem", dRow["ServiceUID"].ToString());
            if (dItem != null)
            {
                dRow["ServiceName"] = globals.GetString(dItem["Name"].ToString());
                dRow["InvoiceDesc"] = globals.GetString(dItem["Description"].ToString());
                dRow["Cost"] = globals.GetDecimal(dItem["Cost"].ToString());
                dRow["Retail"] = globals.GetDecimal(dItem["Retail"].ToString());
                nontax = globals.GetBoolean(dItem["nonTaxable"]);
                dRow["NonTaxable"] = nontax;

                if (!globals.IsEmpty(dRow["PriceBookUID"].ToString()))
                {
                    dbglobals.CalcRetailPrice(dRow["PriceBookUID"].ToString(), dRow["ServiceUID"].ToString(), "", out tRate, out nontax, globals.GetDecimal(dRow["Cost"].ToString()), false, out found, out _commissionRate, out _com, out _commissions, out _SalesCommissionRate, out _salcom, out _salescommissions, out _itemDiscountRate, out _idiscount, out _partnerDiscountRate, out _pdiscount);
                    if (found)
                    {
                        dRow["Retail"] = tRate;
                        dRow["NonTaxable"] = nontax;
                    }
                }
            }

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
    #endregion Order Service public static - Called from Service, Install, Clone and Package routines
}
