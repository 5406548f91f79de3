/*
 * Builds temporary selection tables from which part of an order or proposal can be picked for
 * billing, and records an order as invoiced from such a table. FillOrderSelectTable and
 * FillPropSelectTable each drop and recreate a detail table and a link table named by the caller.
 * They fill these with one SELECT INTO and a chain of UPDATE statements, and send the whole chain
 * as a single batch together with the order UID. ProcessOrderInvoiced reads the order detail
 * table's UID, Include, IncludeCount, IncTotal and DetailUID columns and adds the included counts
 * to OrderDetail.InvoicedCount. It then writes OrderInvLink rows, marks the Service or Install
 * record invoiced and drops the table. Caller-supplied table names are bracketed by QuoteTableName
 * wherever these methods splice them into SQL text, and each of the three procedures logs failures
 * through dbglobals.writeELog before rethrowing.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.Server;

  
public partial class Clone
{

        
#pragma warning disable 1591
        /// <summary>
        /// Marks one Service or Install record as invoiced from a selection table built by
        /// FillOrderSelectTable; isService picks which table oUID is looked up in. When isCombined
        /// is false, or the selection has no included rows with a positive count, one summary
        /// OrderInvLink row is written. Otherwise one link per included row is written, but only
        /// when doLinks is false. tMatLinkName appears only in the logged text.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure]
        private static void ProcessOrderInvoiced(bool isCombined, 
                                                 bool doLinks, 
                                                 string tDetailName, 
                                                 string tMatLinkName, 
                                                 string iUID, 
                                                 string oUID, 
                                                 bool isService, 
                                                 long iNumber)
        {
            decimal iAmt;
            string tmp1;
            List<string> qry = new List<string>();
            DataRow dr = null;
            DataSet ds = null;
            DataRow nLink = null;
            DataRow DORec = null;
            DataRow defaultStatus = null;

            // Text logged with any error, listing the call's arguments so a failing call can be
            // identified.
            string module = "Clones.ProcessOrderInvoiced " + globals.QuotedStr(isCombined.ToString()) + ", " + globals.QuotedStr(doLinks.ToString()) + ", " + globals.QuotedStr(tDetailName) + ", " + globals.QuotedStr(tMatLinkName) + ", " + ", " + globals.QuotedStr(iUID) + ", " + globals.QuotedStr(oUID) + ", " + globals.QuotedStr(isService.ToString()) + ", " + iNumber.ToString();
            try
            {
                // DORec supplies the order UID for the OrderDetail batch, and is later updated in
                // memory and written back.
                if (isService)
                {
                    DORec = dbRoutines.getDataByUID("Service", oUID);
                }
                else
                {
                    DORec = dbRoutines.getDataByUID("Install", oUID);
                }

                tmp1 = globals.GetUID("#tmp");
                string detailTable = QuoteTableName(tDetailName);

                qry.Clear();
                // Adds the selected count of each included row onto OrderDetail.InvoicedCount,
                // reading a NULL InvoicedCount as 0 in the sum. Example: InvoicedCount 2 and
                // IncludeCount 3 gives 5. Rows with IsSubTotal true or ItemTypeCode 9 are never
                // touched.
                qry.Add("Update a");
                qry.Add("Set a.InvoicedCount = Coalesce(a.InvoicedCount, 0) + b.IncludeCount");
                qry.Add("from OrderDetail a, " + detailTable + " b");
                qry.Add("where a.IsSubTotal = 'false' and a.ItemTypeCode <> 9 and a.UID = b.UID" + " and a.invoicedCount <> Coalesce(a.InvoicedCount, 0) + b.IncludeCount and b.Include = 'true';");
                // The InvoicedCount update is run before the list is cleared.
                dbRoutines.execQuery(globals.ListToString(qry), DORec["UID"].ToString());
                qry.Clear();
                // Runs after the InvoicedCount batch, so it works on the updated OrderDetail rows
                // of this order.
                dbglobals.SubtotalDetails("OrderDetail", DORec["UID"].ToString());
                qry.Clear();

                dr = dbRoutines.GetDataRow("Select sum(IncTotal) as iTotal " + "From " + detailTable);
                iAmt = globals.GetDecimal(dr["itotal"].ToString());
                if (isCombined)
                {
                    // ds stays null when isCombined is false, which sends control to the single
                    // summary link below.
                    ds = dbRoutines.GetDataSet("Select * from " + detailTable + "  where IncludeCount > 0 and include = 'true'");
                }

                // Three outcomes. If ds is null or has no rows, one summary link is written. If it
                // has rows and doLinks is false, one link is written per row. If it has rows and
                // doLinks is true, no link is written here.
                if ((ds == null) || ((ds != null) && (ds.Tables != null) && (ds.Tables["Table"] != null) && (ds.Tables["Table"].Rows.Count == 0)))
                {
                    // The summary link carries quantity 0 and bills the whole order TOTAL rather
                    // than a sum of the selected rows.
                    nLink = dbRoutines.NewRec("OrderInvLink", "OI");
                    nLink["INVOICEDDATE"] = DateTime.Now.Date;
                    nLink["INVOICEUID"] = iUID;
                    nLink["INVOICENUMBER"] = iNumber;
                    nLink["ORDERUID"] = DORec["UID"].ToString();
                    nLink["ORDERNUMBER"] = globals.GetLongInt(DORec["ORDERNUMBER"].ToString());
                    nLink["INVOICEDQTY"] = 0;
                    nLink["INVOICEDAMT"] = globals.GetDecimal(DORec["TOTAL"].ToString());
                    dbRoutines.InsertRecord(nLink, "OrderInvLink");
                }
                else if (!doLinks)
                {
                    // Each included row becomes its own link carrying that row's IncludeCount and
                    // IncTotal. DETAILUID gets the selection row's UID, which is the OrderDetail
                    // UID, while dUID gets that row's DetailUID column.
                    foreach (DataRow tr in ds.Tables["Table"].Rows)
                    {
                        nLink = dbRoutines.NewRec("OrderInvLink", "OI");
                        nLink["INVOICEDDATE"] = DateTime.Now.Date;
                        nLink["INVOICEUID"] = iUID;
                        nLink["INVOICENUMBER"] = iNumber;
                        nLink["ORDERUID"] = DORec["UID"].ToString();
                        nLink["ORDERNUMBER"] = globals.GetLongInt(DORec["ORDERNUMBER"].ToString());
                        nLink["INVOICEDQTY"] = globals.GetDecimal(tr["INCLUDECOUNT"].ToString());
                        nLink["INVOICEDAMT"] = globals.GetDecimal(tr["INCTOTAL"].ToString());
                        nLink["DETAILUID"] = tr["UID"].ToString();
                        nLink["dUID"] = tr["DETAILUID"].ToString();
                        dbRoutines.InsertRecord(nLink, "OrderInvLink");
                    }
                }

                // If no OrderStatus row has defaultInvoice set and the lookup gives null, the
                // order keeps its current status.
                defaultStatus = dbRoutines.GetDataRow("Select UID from OrderStatus where defaultInvoice = 'true'");
                if (defaultStatus != null)
                {
                    DORec["OrderStatusUID"] = defaultStatus["UID"];
                }

                // These fields are set in memory; only the columns named in the UpdateTable call
                // below are written back.
                DORec["INVOICED"] = true;
                DORec["INVOICEUID"] = iUID;
                DORec["INVOICENUMBER"] = iNumber;
                DORec["INVOICEDDATE"] = DateTime.Now.Date;
                if (isService)
                    dbRoutines.UpdateTable(DORec, "Service", "OrderStatusUID;Invoiced;InvoiceUID;InvoiceNumber;Invoiceddate");
                else
                    dbRoutines.UpdateTable(DORec, "Install", "OrderStatusUID;Invoiced;InvoiceUID;InvoiceNumber;Invoiceddate");

                // The selection table is dropped here, so it cannot be used again after this call
                // unless it is rebuilt.
                dbRoutines.DropTempTable(tDetailName);
                dbRoutines.DropTempTable(tmp1);
            }
            catch (Exception ex)
            {
                // The error is logged with the module text and then rethrown, so the caller still
                // sees the failure.
                dbglobals.writeELog(module, ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds tDetailName from the order's OrderDetail rows, and tMatLinkName from linked
        /// CustEquip rows when includeLinks is set, proposing an IncludeCount for each row from
        /// iPct. iPct is a percentage: 50 proposes half of each line's hours or quantity, and 100
        /// proposes whatever is still uninvoiced. IsFinal also proposes everything remaining.
        /// autoSelect decides whether rows start ticked with totals or all start unticked.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure]
        public static void FillOrderSelectTable(decimal iPct, bool includeLinks, bool autoSelect, string tDetailName, 
                                                  string tMatLinkName, bool IsFinal, string OrderUID)
        {
           decimal pct;
           List<string> qry = new List<string>();
           string module = "Clones.FillOrderSelectTable " + iPct.ToString() + ", " + globals.QuotedStr(includeLinks.ToString()) + ", " + globals.QuotedStr(autoSelect.ToString()) + ", " + globals.QuotedStr(tDetailName) + ", " + globals.QuotedStr(tMatLinkName) + ", " + ", " + globals.QuotedStr(IsFinal.ToString()) + ", " + globals.QuotedStr(OrderUID);

            
           try
            {
                // Example: iPct 25 gives pct 0.25. The value is written into the SQL with
                // InvariantCulture, so the decimal separator is always a period.
                pct = iPct / 100;

                // Both tables are dropped first because SELECT INTO fails if the target table
                // already exists.
                dbRoutines.DropTempTable(tDetailName);
                dbRoutines.DropTempTable(tMatLinkName);

                string detailTable = QuoteTableName(tDetailName);
                string matLinkTable = QuoteTableName(tMatLinkName);

                qry.Clear();
                // Copies the order's detail rows with the working columns zeroed: Include,
                // IncludeCount, Available, IncTotal, ItemsSelected and ItemPrice. A NULL
                // InvoicedCount becomes 0, so the subtractions below yield numbers. Rows whose
                // InvoiceStateCode is other than NULL, 0 or 1 are left out unless they are
                // subtotals or of type 0 or 9.
                qry.Add("select UID, OrderUID, ItemTypeCode, ItemType, ItemGroup, Sequence, DetailUID, ItemName, ItemText, ");
                qry.Add("ItemDate, ItemQuantity,");
                qry.Add("TotalPrice, Coalesce(cast(InvoicedCount as numeric(15,4)), 0) as InvoicedCount, cast(0 as bit) as Include, cast(0.0 as numeric(15,4)) as IncludeCount, ");
                qry.Add("cast(0.0  as numeric(15,4)) as Available,");
                qry.Add("cast(0.0 as numeric(15,4)) as IncTotal, cast(0.0 as numeric(15,4)) as ItemsSelected");
                qry.Add(", cast(0.0 as numeric(15, 4)) as ItemPrice, WhoEdit, EditModule, EditCount, EditDateTime");
                qry.Add(", ParentRecUID, IsSubTotal");
                qry.Add("into " + detailTable);
                qry.Add("from OrderDetail");
                qry.Add("where (InvoiceStateCode is null or InvoiceStateCode = 0 or InvoiceStateCode = 1 or ItemTypeCode = 0 or ItemTypeCode = 9 or isSubTotal = 'true')");
                // @p1 refers to the value sent with the batch, OrderUID.
                qry.Add("and orderuid = @p1");

                qry.Add("order by pSortIndex, sequence;");

                // Task lines with billable hours use BillHours, and Available is what is left
                // after earlier invoices. With pct 1 the proposal equals Available; otherwise it
                // is a share of the full hours. Example: BillHours 8, InvoicedCount 3 and pct 0.5
                // give Available 5 and IncludeCount 4.
                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.BillHours - a.InvoicedCount) as numeric(15,4))");
                if (pct.Equals(1))
                    qry.Add(", a.IncludeCount = cast((b.BillHours - a.InvoicedCount) as numeric(15,4)), Include = 'true'");
                else
                    qry.Add(", a.IncludeCount = cast((b.BillHours * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.LaborRate");
                qry.Add("from " + detailTable + " a, orderTask b");
                qry.Add("where a.DetailUID = b.UID and b.BillHours <> 0;");

                // Task lines with BillHours 0 fall back to ScheduledHours. The two WHERE tests
                // split the task rows, so each row is set only once.
                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.ScheduledHours - a.InvoicedCount) as numeric(15,4))");
                if (pct.Equals(1))
                    qry.Add(", a.IncludeCount = cast((b.ScheduledHours - a.InvoicedCount) as numeric(15,4)), Include = 'true'");
                else
                    qry.Add(", a.IncludeCount = cast((b.ScheduledHours * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.LaborRate");
                qry.Add("from " + detailTable + " a, orderTask b");
                qry.Add("where a.DetailUID = b.UID and b.BillHours = 0;");

                // Material and service lines use Quantity and take their price from Retail.
                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.Quantity - a.InvoicedCount) as numeric(15,4)), ");
                if (pct.Equals(1))
                    qry.Add("a.IncludeCount = cast((b.Quantity - a.InvoicedCount) as numeric(15,4)), Include = 'true'");
                else
                    qry.Add("a.IncludeCount = cast((b.Quantity * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.Retail");
                qry.Add("from " + detailTable + " a, orderMat b");
                qry.Add("where a.DetailUID = b.UID;");

                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.Quantity - a.InvoicedCount) as numeric(15,4)),");
                if (pct.Equals(1))
                    qry.Add("a.IncludeCount = cast((b.Quantity - a.InvoicedCount) as numeric(15,4)), Include = 'true'");
                else
                    qry.Add("a.IncludeCount = cast((b.Quantity * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.Retail");
                qry.Add("from " + detailTable + " a, orderServices b");
                qry.Add("where a.DetailUID = b.UID;");

                // For a final invoice or 100 percent, every row is ticked with its full Available.
                // This includes rows that no join above matched, whose Available stays 0.
                if (IsFinal || pct.Equals(1))
                    qry.Add("Update " + detailTable + " set include = 'true', IncludeCount = Available;");

                // Caps each proposal at what is left. Example: with Available 5, pct 0.75 of 8
                // hours proposes 6, which is cut to 5.
                qry.Add("Update " + detailTable);
                qry.Add("Set IncludeCount = Available");
                qry.Add("Where IncludeCount > Available;");

                //include links if needed
                if (includeLinks)
                {
                    // Each link's IncCount is the detail's capped IncludeCount scaled by the
                    // link's share of the line. Example: link Quantity 2 on a line of ItemQuantity
                    // 4 with IncludeCount 2 gives 1. qty and StartCount are what the link has not
                    // yet invoiced.
                    qry.Add("Select a.UID, a.LocationUID, b.DetailUID, a.ItemUID, a.MatDetailUID, ");
                    qry.Add("cast((a.Quantity - a.InvoicedQty) as numeric(15,4)) as qty,");
                    qry.Add("cast(((a.Quantity / b.ItemQuantity) * b.IncludeCount) as numeric(15,4)) as IncCount, ");
                    qry.Add("cast(((a.Quantity - a.InvoicedQty)) as numeric(15,4)) as StartCount, a.SerialNumber,");
                    qry.Add("a.JitCount, a.ItemName, a.ItemNum, a.MatUID, a.ItemDesc, a.PackUID, cast(1 as bit) as Include");
                    qry.Add("into " + matLinkTable);
                    qry.Add("from CustEquip a, " + detailTable + " b");
                    qry.Add("where a.MatUID = b.DetailUID and");
                    qry.Add("coalesce(len(b.Detailuid), 0) > 0 and");
                    qry.Add("(a.LinkStatusCode = 1 or a.LinkStatusCode = 2 or a.LinkStatusCode = 9 or a.LinkStatusCode = 10 or LinkStatusCode = 13)");

                    // A final or full invoice takes each link's whole remaining qty.
                    if (IsFinal || pct.Equals(1))
                        qry.Add("Update " + matLinkTable + " set include = 'true', IncCount = qty;");

                    // A detail line whose link would move nothing is unticked and its count
                    // zeroed, so the detail and its links stay in step.
                    qry.Add("Update a");
                    qry.Add("set a.Include = 'false', a.IncludeCount = 0");
                    qry.Add("from " + detailTable + " a, " + matLinkTable + " b");
                    qry.Add("where b.incCount = 0 and a.UID = b.DetailUID;");
                }

                if (autoSelect)
                {
                    // Totals use the ItemPrice set from LaborRate or Retail. Rows with
                    // ItemQuantity 0 are zeroed by the third statement.
                    qry.Add("Update " + detailTable);
                    qry.Add("Set incTotal  = cast((includeCount * ItemPrice) as numeric(15,4))");
                    qry.Add("where Itemquantity <> 0;");

                    //select all that are >0 and all subtotals and notices  0,9 
                    qry.Add("Update " + detailTable);
                    qry.Add("Set Include = 'true'");
                    qry.Add("where IncludeCount <> 0 or ItemTypeCode = 0 or ItemTypeCode = 9;");

                    qry.Add("Update " + detailTable);
                    qry.Add("Set IncTotal = 0");
                    qry.Add("Where ItemQuantity = 0;");
                }
                else
                {
                    // Without autoSelect the proposed counts are kept, but nothing starts ticked
                    // and no totals are shown.
                    qry.Add("Update " + detailTable);
                    qry.Add("Set include = 'false', IncTotal = 0;");
                    // matLinkTable is only created when includeLinks is set.
                    if (includeLinks)
                    {
                        qry.Add("Update " + matLinkTable);
                        qry.Add("Set include = 'false', IncCount = 0;");
                    }
                }
                //punt any left
                qry.Add("Update " + detailTable);
                // Rows with nothing to include are unticked, except text lines and type 9, which
                // can stay ticked with a zero count.
                qry.Add("set Include = 0");
                qry.Add("where includeCount = 0 and itemTypeCode <> " + ((int)globals.tODItemType.tODText).ToString() + " and itemTypeCode <> 9");

                // All statements run as one batch in list order. Each UPDATE reads columns set by
                // earlier ones, so reordering them changes the results.
                dbRoutines.execQuery(globals.ListToString(qry), OrderUID);
            }
            catch (Exception ex)
            { 
                dbglobals.writeELog(module, ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Does for a proposal what FillOrderSelectTable does for an order. It uses PropDetail,
        /// PropTask, PropMat, PropServices and ConvertedCount in place of the order tables and
        /// InvoicedCount. The pack link table is always built, from PropPack rows that update
        /// inventory. There is no separate full-percent formula: the proposal is quantity times pct
        /// until a final or 100 percent run overwrites it with Available.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure]
        public static void FillPropSelectTable(decimal iPct, bool AutoSelect, string tDetailName, 
                                                string tPropLinkName, bool isFinal, string UID)
        {
            List<string> qry = new List<string>();

            decimal pct = iPct / 100;

            string module = "Clones.FillPropSelectTable " + iPct.ToString() + ", " + globals.QuotedStr(AutoSelect.ToString()) + ", " + globals.QuotedStr(tDetailName) + ", " + globals.QuotedStr(tPropLinkName) + ", " + ", " + globals.QuotedStr(isFinal.ToString()) + ", " + globals.QuotedStr(UID);
              
            try
            {
                dbRoutines.DropTempTable(tDetailName);
                dbRoutines.DropTempTable(tPropLinkName);

                string detailTable = QuoteTableName(tDetailName);
                string propLinkTable = QuoteTableName(tPropLinkName);

                qry.Add("select UID, OrderUID, ItemTypeCode, ItemType, ItemGroup, Sequence, DetailUID, ItemName, ItemText, ");
                qry.Add("ItemDate, ItemQuantity,");
                qry.Add("TotalPrice, coalesce(cast(ConvertedCount as numeric(15,4)), 0) as ConvertedCount, cast(0 as bit) as Include, cast(0.0 as numeric(15,4)) as IncludeCount, ");
                qry.Add("cast(0.0  as numeric(15,4)) as Available,");
                qry.Add("cast(0.0 as numeric(15,4)) as IncTotal, cast(0.0 as numeric(15,4)) as ItemsSelected");
                qry.Add(", cast(0.0 as numeric(15, 4)) as ItemPrice, WhoEdit, EditModule, EditCount, EditDateTime");
                qry.Add(", ParentRecUID, isSubTotal");
                qry.Add("into " + detailTable);
                qry.Add("from PropDetail");
                // Rows whose ConvertedStateCode is other than NULL, 0, 4 or 5 are left out unless
                // they are subtotals or of type 0 or 9.
                qry.Add("where (ConvertedStateCode is null or convertedStateCode = 0 or ConvertedStateCode = 4 or ConvertedStateCode = 5 or IsSubTotal = 'true' or ItemTypeCode = 9 or ItemTypeCode = 0)");
                qry.Add("and orderuid = @p1");
                qry.Add("order by pSortIndex,sequence;");

                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.BillHours - a.ConvertedCount) as numeric(15,4)),");
                qry.Add("a.IncludeCount = cast((b.BillHours * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.LaborRate");
                qry.Add("from " + detailTable + " a, PropTask b");
                qry.Add("where a.DetailUID = b.UID and b.BillHours <> 0;");

                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.ScheduledHours - a.ConvertedCount) as numeric(15,4)),");
                qry.Add("a.IncludeCount = cast((b.ScheduledHours * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.LaborRate");
                qry.Add("from " + detailTable + " a, PropTask b");
                qry.Add("where a.DetailUID = b.UID and b.BillHours = 0;");

                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.Quantity - a.ConvertedCount) as numeric(15,4)), ");
                qry.Add("a.IncludeCount = cast((b.Quantity * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.Retail");
                qry.Add("from " + detailTable + " a, PropMat b");
                qry.Add("where a.DetailUID = b.UID;");

                qry.Add("Update a");
                qry.Add("Set a.Available = cast((b.Quantity - a.ConvertedCount) as numeric(15,4)),");
                qry.Add("a.IncludeCount = cast((b.Quantity * " + pct.ToString(CultureInfo.InvariantCulture) + ") as numeric(15,4)), Include = 'true'");
                qry.Add(", a.ItemPrice = b.Retail");
                qry.Add("from " + detailTable + " a, PropServices b");
                qry.Add("where a.DetailUID = b.UID;");

                // Builds one link per inventory-updating pack item of a copied line, with a fresh
                // UID from dbo.GetUID and blank placeholders for location, serial number and JIT
                // count. Its Qty is computed from IncludeCount before the caps and selection
                // below, so it is recomputed at the end of the batch.
                qry.Add("Select dbo.GetUID('ts') as UID,");
                qry.Add("cast(' ' as char(20)) as LocationUID, b.DetailUID,");
                qry.Add("a.ItemUID, cast(' ' as char(20)) as MatDUID,");
                qry.Add("cast(((a.Quantity/b.ItemQuantity) * b.IncludeCount) as numeric(15,4)) as Qty,");
                qry.Add("cast(((a.Quantity/b.ItemQuantity) * b.IncludeCount) as numeric(15,4)) as StartCount,");
                qry.Add("cast(' ' as char(45)) as SerialNumber,");
                qry.Add("cast(0.0 as numeric(15,4)) as JitCount,");
                qry.Add("a.ItemName, a.ItemNum, a.UID as MatUID, a.ItemDesc");
                qry.Add("into " + propLinkTable);
                qry.Add("from PropPack a, " + detailTable + " b");
                qry.Add("where a.PackDetail = b.DetailUID and a.UpdateInventory = 'true';");

                // Unlike the order version, this does not tick the rows; Include is set by the
                // steps below.
                if (isFinal || pct.Equals(1))
                    qry.Add("Update " + detailTable + " set IncludeCount = Available;");
                qry.Add("Update " + detailTable);
                qry.Add("Set IncludeCount = Available");
                qry.Add("where IncludeCount > available;");

                if (AutoSelect)
                {
                    // AutoSelect proposes the full remaining Available for every row, whatever
                    // iPct was. Totals use the line's own unit price. Example: TotalPrice 100,
                    // ItemQuantity 4 and IncludeCount 2 give IncTotal 50.
                    qry.Add("Update " + detailTable + " set IncludeCount = Available;");
                    qry.Add("Update " + detailTable);
                    qry.Add("Set incTotal  = cast((includeCount * (TotalPrice/ItemQuantity)) as numeric(15,4))");
                    qry.Add("where Itemquantity <> 0;");

                    //select all that are >0 and all subtotals and notices  0,9
                    qry.Add("Update " + detailTable);
                    qry.Add("Set Include = 'true'");
                    qry.Add("where IncludeCount <> 0 or ItemTypeCode = 0 or ItemTypeCode = 9;");

                    qry.Add("Update " + detailTable);
                    qry.Add("Set IncTotal = 0");
                    qry.Add("Where ItemQuantity = 0;");

                }
                else
                {
                    //select nothing!
                    qry.Add("Update " + detailTable);
                    qry.Add("Set include = 'false', IncTotal = 0;");
                }
                // Recomputes each pack link from the final IncludeCount, now that the caps and
                // AutoSelect have settled it. Example: pack Quantity 3 per ItemQuantity 1 with
                // IncludeCount 2 gives Qty and StartCount 6.
                qry.Add("Update a");
                qry.Add("Set a.Qty = cast(((c.Quantity/b.ItemQuantity) * b.IncludeCount) as numeric(15,4)),");
                qry.Add("a.StartCount = cast(((c.Quantity/b.ItemQuantity) * b.IncludeCount) as numeric(15,4))");
                qry.Add("from " + propLinkTable + " a, " + detailTable + " b, PropPack c");
                qry.Add("where a.MatUID = c.UID and a.DetailUID = b.DetailUID;");
                //punt any left
                qry.Add("Update " + detailTable);
                qry.Add("set Include = 0");
                qry.Add("where includeCount = 0 and ItemTypeCode <> 9 and itemTypeCode <> " + ((int)globals.tODItemType.tODText).ToString());


                // UID is the value @p1 refers to in the first statement.
                dbRoutines.execQuery(globals.ListToString(qry), UID);
            }
             
            catch (Exception ex)
            {
                dbglobals.writeELog(module, ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Brackets each dot-separated part so it is read as one identifier inside SQL text,
        /// doubling any ']' so it cannot end the bracket early. Example: dbo.#sel becomes
        /// [dbo].[#sel], and a]b becomes [a]]b]. Empty parts stay empty, so db..t becomes
        /// [db]..[t]. A null name throws from Split.
        /// </summary>
        private static string QuoteTableName(string name)
        {
            return string.Join(".", name.Split('.').Select(p => p.Length == 0 ? p : "[" + p.Replace("]", "]]") + "]"));
        }
#pragma warning restore 1591
}
