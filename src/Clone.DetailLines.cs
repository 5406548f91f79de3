/*
 * Clones order detail data for orders, proposals, invoices and recurring billing, in the database
 * and in DataRows. It copies tech rows into a scratch table, gives them new keys and rewires the
 * detail references. It also builds proposal and recurring link tables, scales order money fields
 * by a percentage, and copies material and package lines onto invoices or orders, cloning
 * equipment links and placing holds through MatLink.ApplyHold. The SQL methods build their
 * statements as string lists, join them with globals.ListToString and run them with
 * dbRoutines.ExecQuery; the row methods edit DataRows and save them with dbRoutines.InsertRecord.
 * Each method builds a location string from its arguments, logs any exception with it through
 * dbglobals.writeELog and rethrows it.
 */
using System;
using System.Data;

public partial class Clone
{

    /// <summary>
    /// Copies the tech rows linked from fromDetail into a new table named tempName and gives each
    /// clone a new UID, keeping the source UID in oldUID. It then stamps order, customer and edit
    /// fields, remaps OrderDetailUID, optionally rescales hours or counts from IncludeCount, and
    /// finally points fromDetail.DetailUID at the clones. fromDetail must have UID, OldUID,
    /// DetailUID and IncludeCount columns. tempName must not exist yet, because the first step is
    /// SELECT ... INTO, which creates it.
    /// </summary>
    private static void CloneaDetail(string tempName, string fromDetail, string fromTech, string OrderUID, 
                                     string OrderNumber, string CustUID, string CustName, bool IsLabor, 
                                     bool isProposal, bool calcLabor, bool isRO, bool isRI)
    {
        System.Collections.Generic.List<string> sql = new System.Collections.Generic.List<string>();
        // Argument list for the error log, written as a call with each value quoted.
        string location = "Clones.CloneADetail " + globals.QuotedStr(tempName) + ", " +
                                              globals.QuotedStr(fromDetail) + ", " +
                                              globals.QuotedStr(fromTech) + ", " +
                                              globals.QuotedStr(OrderUID) + ", " + 
                                              globals.QuotedStr(OrderNumber) + ", " +
                                              globals.QuotedStr(CustUID) + ", " +
                                              globals.QuotedStr(CustName) + ", " +
                                              globals.QuotedStr(IsLabor.ToString()) + ", " +
                                              globals.QuotedStr(isProposal.ToString()) + ", " +
                                              globals.QuotedStr(calcLabor.ToString()) + ", " +
                                              globals.QuotedStr(isRO.ToString()) + ", " +
                                              globals.QuotedStr(isRI.ToString());
        try
        {
            // SELECT INTO creates tempName from the joined tech rows. oldUID keeps each source
            // UID, so later steps can match clones to their originals after UID is replaced.
            sql.Add("Select b.*, b.UID as oldUID");
            sql.Add("Into " + tempName);
            sql.Add("From " + fromDetail + " a, " + fromTech + " b");
            sql.Add("Where a.DetailUID = b.UID");
            dbRoutines.ExecQuery(globals.ListToString(sql));
            sql.Clear();
            // Each clone gets a fresh UID from the database function. It is moved to the target
            // order and customer, and its edit tracking is reset to count 0.
            sql.Add("Update " + tempName);
            sql.Add("Set UID = dbo.GetUID('CD')");
            sql.Add(", OrderUID = " + globals.QuotedStr(OrderUID));
            // OrderNumber is spliced in unquoted, so it must be a numeric literal. When isRO or
            // isRI is set, the copied OrderNumber is left as it was.
            if (!isRO & !isRI) sql.Add(", OrderNumber = " + OrderNumber);
            sql.Add(", CustName = " + globals.QuotedStr(CustName));
            sql.Add(", CustUID = " + globals.QuotedStr(CustUID));
            sql.Add(", EditDateTime = " + globals.QuotedStr(globals.DateTimeToStr(DateTime.Now)));
            sql.Add(", EditCount = 0");
            sql.Add(", EditModule = " + globals.QuotedStr("Clone Detail: " + globals.GetLibVersion()));
            dbRoutines.ExecQuery(globals.ListToString(sql));
            sql.Clear();
            // Clones still carry the old detail UID in OrderDetailUID; matching it against
            // fromDetail.OldUID puts the detail's current UID in its place. This must run before
            // the calcLabor updates, which join on a.OrderDetailUID = b.UID.
            sql.Add("Update a");
            sql.Add("Set a.OrderDetailUID = b.UID");
            sql.Add("from " + tempName + " a, " + fromDetail + " b");
            sql.Add("where a.OrderDetailUID = b.OldUID");
            dbRoutines.ExecQuery(globals.ListToString(sql));
            if (calcLabor)
            {
                if (IsLabor)
                {
                    sql.Clear();
                    sql.Add("Update a");
                    // Each factor is IncludeCount divided by the current value, so the row ends up
                    // at the included amount. With no BillHours, ScheduledHours becomes
                    // IncludeCount: 4 * (2/4) = 2.
                    sql.Add("Set a.scheduledhours = cast((a.ScheduledHours * (b.IncludeCount/a.ScheduledHours)) as numeric(15,4))");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID and a.ScheduledHours > 0 and a.BillHours = 0;");
                    // With BillHours present, ScheduledHours moves by the same ratio as BillHours:
                    // Scheduled 6, Bill 3 and IncludeCount 2 give 6 * (2/3) = 4. Both scheduled
                    // updates must run before the BillHours update below, because they divide by
                    // the old BillHours.
                    sql.Add("Update a");
                    sql.Add("Set a.scheduledhours = cast((a.ScheduledHours * (b.IncludeCount/a.BillHours)) as numeric(15,4))");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID and a.ScheduledHours > 0 and a.BillHours > 0;");
                    // BillHours then becomes IncludeCount, for example 3 * (2/3) = 2. The > 0
                    // filters skip rows with zero hours and keep every divisor above zero.
                    sql.Add("Update a");
                    sql.Add("Set a.BillHours = cast((a.BillHours * (b.IncludeCount/a.BillHours)) as numeric(15,4))");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID and a.BillHours > 0;");
                    // PrepaidHours is set to IncludeCount in the same way, but only when it is
                    // positive.
                    sql.Add("Update a");
                    sql.Add("set a.PrepaidHours = cast((a.PrepaidHours * (b.IncludeCount/a.PrepaidHours)) as numeric(15, 4))");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID and a.PrepaidHours > 0");
                    // The four statements go to the server as one batch, separated by semicolons.
                    dbRoutines.ExecQuery(globals.ListToString(sql));
                }
                else
                {
                    // Non-labor clones take IncludeCount as their quantity directly. A positive
                    // PrepaidCount is brought to IncludeCount by the same ratio, for example 5 *
                    // (3/5) = 3.
                    sql.Clear();
                    sql.Add("Update a");
                    sql.Add("Set a.Quantity = b.IncludeCount");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID;");
                    sql.Add("Update a");
                    sql.Add("set a.PrepaidCount = cast((a.PrepaidCount * (b.IncludeCount/a.PrepaidCount)) as numeric(15, 4))");
                    sql.Add("from " + tempName + " a, " + fromDetail + " b");
                    sql.Add("where a.OrderDetailUID = b.UID and a.PrepaidCount > 0");
                    dbRoutines.ExecQuery(globals.ListToString(sql));
                }
            }
            // Last step: the detail rows are repointed from the source tech rows to their clones,
            // matched through OldUID. It must come after the first SELECT, which still needs the
            // old DetailUID to find the source rows.
            sql.Clear();
            sql.Add("Update a");
            sql.Add("Set a.DetailUID = b.UID");
            // Only recalculated labor clones copy their TotalCharge back into the detail's
            // TotalPrice.
            if (IsLabor && calcLabor) sql.Add(", a.TotalPrice = b.TotalCharge");
            sql.Add("from " + fromDetail + " a, " + tempName + " b");
            sql.Add("where a.DetailUID = b.OldUID");
            dbRoutines.ExecQuery(globals.ListToString(sql));
        }
        catch (Exception e)
        {
            // Logs the argument list with the error and rethrows it; statements already run are
            // not undone here.
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Writes one link row tying a proposal to an order for each row of fromODetail, optionally
    /// joined to fromDetail and filtered by where; quantity comes from IncludeCount and amount from
    /// IncTotal. When first is true the statement is SELECT INTO, which creates iLinkName.
    /// Otherwise it is INSERT INTO ... SELECT into the existing table, so the first call for a link
    /// table must pass first = true and later calls false.
    /// </summary>
    private static void CreatePropLink(string iLinkName, string fromODetail, string fromDetail, string where, 
                                       bool first, string OrderUID, string OrderNumber, DataRow dProposal)
    {
        System.Collections.Generic.List<string> sql = new System.Collections.Generic.List<string>();
        DataRow dDefaults;
        string location = "Clones.CreatPropLink " + globals.QuotedStr(iLinkName) + ", " + 
                                                    globals.QuotedStr(fromODetail) + ", " +
                                                    globals.QuotedStr(fromDetail) + ", " +
                                                    globals.QuotedStr(where) + ", " + 
                                                    globals.QuotedStr(first.ToString()) + ", " +
                                                    globals.QuotedStr(OrderUID) + ", " +
                                                    globals.QuotedStr(OrderNumber) + ", " +
                                                    globals.QuotedStr(dProposal["UID"].ToString());
        try
        {
            // The LocationID stamped on every link row is read from the Defaults table once per
            // call.
            dDefaults = dbRoutines.GetDataRow("Select LocationID from Defaults");
            sql.Clear();
            // The INSERT prefix goes before SELECT, while the INTO clause for the first call goes
            // after the column list, further down.
            if (!first) sql.Add("Insert into " + iLinkName);
            sql.Add("Select dbo.GetUID('CD') as UID,");
            // ProposalNumber is spliced in unquoted, so the proposal's OrderNumber must be
            // numeric.
            sql.Add(dProposal["OrderNumber"].ToString() + " as ProposalNumber,");
            sql.Add(globals.QuotedStr(dProposal["UID"].ToString()) + " as ProposalUID,");
            // An empty OrderNumber produces 0, so the column always gets a number.
            if (OrderNumber != "") sql.Add(OrderNumber + " as OrderNumber,"); else sql.Add("0 as OrderNumber,");
            sql.Add(globals.QuotedStr(OrderUID) + " as OrderUID,");
            sql.Add("a.IncludeCount as OrderQty, a.IncTotal as OrderAmt, a.OldUID as DetailUID, ");
            // Without fromDetail there is no alias b, so dUID falls back to the fromODetail row's
            // own UID.
            if (fromDetail == "") sql.Add("a.UID as dUID,"); else sql.Add("b.UID as dUID,");
            sql.Add(globals.QuotedStr(globals.DateToStr(DateTime.Now)) + " as OrderDate,");
            sql.Add(globals.QuotedStr(globals.DateTimeToStr(DateTime.Now)) + " as EditDateTime, ");
            sql.Add(" 0 as EditCount, ");
            sql.Add(globals.QuotedStr(dDefaults["LocationID"].ToString()) + " as LocationID,");
            sql.Add(globals.QuotedStr("Clone Detail: " + globals.GetLibVersion()) + " as EditModule");
            if (first) sql.Add("into " + iLinkName);
            sql.Add("from " + fromODetail + " a");
            if (fromDetail != "") sql.Add(", " + fromDetail + " b");
            // where is appended as raw SQL and must include its own Where keyword. It can refer to
            // alias b when fromDetail is given.
            if (where != "") sql.Add(where);
            // One statement produces the link rows for every matching source row at once.
            dbRoutines.ExecQuery(globals.ListToString(sql));
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Creates iLinkName as a table linking an invoice to a recurring order, using SELECT INTO, so
    /// the table must not already exist. The recurring row's UID fills OrderUID, DetailUID and dUID
    /// alike. The invoiced quantity is 0 and the amount is the recurring TOTAL.
    /// </summary>
    private static void CreateRecurLink(string iLinkName, DataRow dInvoice, DataRow dRecurring)
    {
        System.Collections.Generic.List<string> sql = new System.Collections.Generic.List<string>();
        DataRow dDefaults = null;
        string location = "Clones.CreatRecurLink " + globals.QuotedStr(iLinkName) + ", " + 
                                                     globals.QuotedStr(dInvoice["UID"].ToString()) + ", " +
                                                     globals.QuotedStr(dRecurring["UID"].ToString());
        try
        {
            dDefaults = dbRoutines.GetDataRow("Select LocationID from Defaults");
            sql.Add("Select ");
            sql.Add("dbo.GetUID('RI')  as UID, ");
            sql.Add(globals.QuotedStr(globals.DateToStr(DateTime.Now)) + " as InvoicedDate, ");
            sql.Add(globals.QuotedStr(dInvoice["UID"].ToString()) + " as InvoiceUID,");
            // InvoiceNumber and TOTAL are spliced in unquoted and must be numeric. An empty
            // ORDERNUMBER is written as 0.
            sql.Add(dInvoice["INVOICENUMBER"].ToString() + " as InvoiceNumber,");
            if (!globals.IsEmpty(dRecurring["ORDERNUMBER"].ToString()))
                sql.Add(dRecurring["ORDERNUMBER"].ToString() + " as OrderNumber,");
            else
                sql.Add("0 as OrderNumber,");
            sql.Add(globals.QuotedStr(dRecurring["UID"].ToString()) + " as OrderUID,");
            sql.Add("0 as InvoicedQty, " + dRecurring["TOTAL"].ToString() + " as InvoicedAmt,");
            sql.Add(globals.QuotedStr(dRecurring["UID"].ToString()) + " as DetailUID,");
            sql.Add(globals.QuotedStr(dRecurring["UID"].ToString()) + " as dUID,");
            sql.Add(globals.QuotedStr(globals.DateTimeToStr(DateTime.Now)) + " as EditDateTime, ");
            sql.Add(" 0 as EditCount, ");
            sql.Add(globals.QuotedStr(dDefaults["LocationID"].ToString()) + " as LocationID,");
            sql.Add(globals.QuotedStr("Clone Detail: " + globals.GetLibVersion()) + " as EditModule");
            sql.Add("into " + iLinkName);
            // The SELECT has no FROM clause, so the new table holds exactly one row.
            dbRoutines.ExecQuery(globals.ListToString(sql));
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Sets each listed money field on tTable to the matching fTable value times aPct; for example,
    /// Freight 200 with aPct 0.25 writes 50. The change is made in memory only and nothing is saved
    /// here. The prepaid fields are scaled only when isInvoice is true, and columns not listed are
    /// left unchanged.
    /// </summary>
    private static void CalcOrderFields(DataRow fTable, DataRow tTable, decimal aPct, bool isInvoice)
    {
        string location = "Clones.CalcOrderFields " + globals.QuotedStr(fTable["UID"].ToString()) + ", " +
                                                      globals.QuotedStr(tTable["UID"].ToString()) + ", " +
                                                      aPct.ToString() + ", " +
                                                      globals.QuotedStr(isInvoice.ToString());
        try
        {
            CalcOrderField(fTable, tTable, aPct, "Freight");
            CalcOrderField(fTable, tTable, aPct, "OtherCharges");
            CalcOrderField(fTable, tTable, aPct, "Premium");
            CalcOrderField(fTable, tTable, aPct, "LaborMarkup");
            CalcOrderField(fTable, tTable, aPct, "MaterialMarkup");
            CalcOrderField(fTable, tTable, aPct, "ServiceMarkup");
            CalcOrderField(fTable, tTable, aPct, "LaborDiscount");
            CalcOrderField(fTable, tTable, aPct, "MaterialDiscount");
            CalcOrderField(fTable, tTable, aPct, "ServiceDiscount");
            CalcOrderField(fTable, tTable, aPct, "DiscountAmt");
            CalcOrderField(fTable, tTable, aPct, "CostOther");
            CalcOrderField(fTable, tTable, aPct, "CostFreight");
            CalcOrderField(fTable, tTable, aPct, "CostDiscount");
            CalcOrderField(fTable, tTable, aPct, "ProfitOther");
            CalcOrderField(fTable, tTable, aPct, "ProfitFreight");
            CalcOrderField(fTable, tTable, aPct, "ProfitDiscount");
            CalcOrderField(fTable, tTable, aPct, "TotalItemDiscount");
            CalcOrderField(fTable, tTable, aPct, "TotalOrderDiscount");
            CalcOrderField(fTable, tTable, aPct, "TotalPartnerDiscount");
            if (isInvoice)
            {
                CalcOrderField(fTable, tTable, aPct, "PrepaidHours");
                CalcOrderField(fTable, tTable, aPct, "PrepaidItems");
                CalcOrderField(fTable, tTable, aPct, "PrepaidTaxable");
                CalcOrderField(fTable, tTable, aPct, "PrepaidNoTax");
                CalcOrderField(fTable, tTable, aPct, "PrepaidUsed");
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Reads the source field as text, parses it with globals.GetDecimal and multiplies it by aPct.
    /// Both rows must have a column named aField; otherwise the DataRow indexer throws and the
    /// error is logged.
    /// </summary>
    private static void CalcOrderField(DataRow fTable, DataRow tTable, decimal aPct, string aField)
    {
        string location = "Clones.CalcOrderField " + globals.QuotedStr(fTable["UID"].ToString()) + ", " +
                                                     globals.QuotedStr(tTable["UID"].ToString()) + ", " +
                                                     aPct.ToString() + ", " +
                                                     globals.QuotedStr(aField);
        try
        {
            tTable[aField] = globals.GetDecimal(fTable[aField].ToString()) * aPct;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Copies a material row onto an invoice as a new OrderMat record, then clones each included
    /// equipment link of the original material onto that invoice. dMat is changed in place: its UID
    /// is replaced with a new CL UID, returned in result, and its order, quantity and customer
    /// fields are taken from dInvoice and dSelected.
    /// </summary>
    private static void AddMatItemToInvoice(DataRow dMat, DataRow dSelected, string tMatLink, DataRow dDetail, DataRow dInvoice, DataRow dFrom, globals.tMatLinkStatus Status, out string result)
    {
        DataSet dsEq = null;
        DataRow dEquip = null;
        string matUID, matUID2;
        
        DataRow d = null;
        
        // The original UID must be saved before the swap, because it is the key used to find the
        // material's link rows below.
        matUID = dMat["UID"].ToString();
        dMat["UID"] = globals.GetUID("CL");
        result = dMat["UID"].ToString();

        // Built after the swap, so the log shows the new UID.
        string location = "Clones.AddMatItemToInvoice " + globals.QuotedStr(dMat["UID"].ToString()) + ", " +
                                                          globals.QuotedStr(dSelected["UID"].ToString()) + ", " +
                                                          globals.QuotedStr(tMatLink) + ", " +
                                                          globals.QuotedStr(dDetail["UID"].ToString()) + ", " +
                                                          globals.QuotedStr(dInvoice["UID"].ToString()) + ", " +
                                                          globals.QuotedStr(dFrom["UID"].ToString()) + ", " +
                                                          globals.QuotedStr(Status.ToString());
        try
        {
            dMat["OrderUID"] = dInvoice["UID"].ToString();
            dMat["OrderNumber"] = dInvoice["InvoiceNumber"].ToString();
            // The quantity comes from the selected row's INCLUDECOUNT, not from the material
            // itself.
            dMat["QUANTITY"] = globals.GetDecimal(dSelected["INCLUDECOUNT"].ToString());
            dMat["CustUID"] = dInvoice["CUSTUID"].ToString();
            dMat["CustName"] = dInvoice["CustName"].ToString();
            dbRoutines.InsertRecord(dMat, "OrderMat");

            // Only link rows that are included and have a positive incCount are cloned; the
            // original material UID is passed as parameter @p1.
            dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " Where Include = 'true' and incCount > 0 and MatUID = @p1", matUID);
            if (dsEq != null)
            {
                foreach (DataRow q in dsEq.Tables["Table"].Rows)
                {
                    // Each link row's UID names a CustEquip record. That record is loaded, given a
                    // new IL UID and inserted as an invoice copy; the loaded record is not updated
                    // here. matUID is reused here to hold the source equipment UID.
                    dEquip = dbRoutines.getDataByUID("CustEquip", q["UID"].ToString());
                    matUID = dEquip["UID"].ToString();
                    dEquip["UID"] = globals.GetUID("IL");
                    matUID2 = dEquip["UID"].ToString();
                    dEquip["DATEADDED"] = DateTime.Now.Date;
                    dEquip["ORDERNUMBER"] = dInvoice["InvoiceNumber"].ToString();
                    dEquip["MATUID"] = dMat["UID"].ToString();
                    dEquip["QUANTITY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                    dEquip["INVOICEDQTY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                    dEquip["ORDERUID"] = dInvoice["UID"].ToString();
                    dEquip["MATDETAILUID"] = "";
                    // The copy gets the tMatPInvoice status, and its JIT and purchase-order fields
                    // are cleared.
                    dEquip["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatPInvoice;
                    dEquip["LINKSTATUS"] = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatPInvoice);
                    dEquip["IsEquipment"] = false;
                    dEquip["LINKSTATUSDATE"] = DateTime.Now.Date;
                    dEquip["JITCOUNT"] = 0;
                    dEquip["POSTATUSCODE"] = 0;
                    dEquip["POSTATUS"] = null;
                    dEquip["POSTATUSDATE"] = DBNull.Value;
                    dEquip["INVOICEUID"] = dInvoice["UID"].ToString();
                    dEquip["CustUID"] = dInvoice["CustUID"].ToString();
                    dEquip["CustName"] = dInvoice["CustName"].ToString();
                    // Inserted before the matLinkD row, which copies its values.
                    dbRoutines.InsertRecord(dEquip, "CustEQuip");
                    // A matLinkD row records the pairing: MATLINKUID is the source equipment UID,
                    // IMATLINKUID is the copy, and the invoiced count is included.
                    d = dbRoutines.NewRec("matLinkD", "MD");
                    dbRoutines.CopyRec(dEquip, d);
                    d["MATLINKUID"] = matUID;
                    d["IMATLINKUID"] = matUID2;
                    d["MATLINKSTATUS"] = globals.GetInt(dEquip["LINKSTATUSCODE"].ToString());
                    d["INVOICEDQTY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                    dbRoutines.InsertRecord(d, "MatLinkD");
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Fills tData from the master and source rows, saves it to tTable, then places holds for qty
    /// on the new material. Linked source rows in tMatLink can account for part or all of qty.
    /// Whatever remains is held with no link, as a JIT hold when the material has ForceJit.
    /// Packages skip the link rows, so their whole qty is held in the final step.
    /// </summary>
    private static void AddMatItemToOrder(DataRow aMaster, DataRow fData, DataRow tData, string tTable, string tMatLink, globals.tMatLinkStatus nStatus, decimal qty, bool isProposal, string ZoneUID)
    {
        decimal LinkedQty, toLink;
        string MatLinkUID, matUID, matUID2;
        bool r;
        string s;
        
        DataSet dsEq = null;
        DataRow dEquip = null;
        DataRow d = null;
        
        string location = "Clones.AddMatItemToOrder " + globals.QuotedStr(aMaster["UID"].ToString()) + ", " +
                                                        globals.QuotedStr(fData["UID"].ToString()) + ", " +
                                                        globals.QuotedStr(tData["UID"].ToString()) + ", " +
                                                        globals.QuotedStr(tTable) + ", " +
                                                        globals.QuotedStr(tMatLink) + ", " +
                                                        globals.QuotedStr(nStatus.ToString()) + ", " +
                                                        qty.ToString() + ", " +
                                                        globals.QuotedStr(isProposal.ToString()) + ", " +
                                                        globals.QuotedStr(ZoneUID);

        try
        {
            // MatLinkUID starts as the source material UID, which is the key for the link query,
            // and is reused for each link row. matUID is the target UID, captured before the
            // copies so that the row can be reloaded by it.
            MatLinkUID = fData["UID"].ToString();
            matUID = tData["UID"].ToString();
            dbRoutines.CopyRec(aMaster, tData);
            dbRoutines.CopyRec(fData, tData);
            // Sold and pending-invoice statuses belong to an invoice, so these use the master's
            // InvoiceNumber; other statuses use its OrderNumber.
            if (nStatus == globals.tMatLinkStatus.tMatSold || nStatus == globals.tMatLinkStatus.tMatPInvoice)
                tData["OrderNumber"] = aMaster["InvoiceNumber"];
            else
                tData["OrderNumber"] = aMaster["OrderNumber"];
            tData["ORDERUID"] = aMaster["UID"];
            tData["CustUID"] = aMaster["CustUID"];
            tData["CustName"] = aMaster["CustName"];
            // Detail, equipment and serial number links are blanked, so the new line starts
            // unattached.
            tData["OrderDetailUID"] = "";
            tData["CUSTEQUID"] = "";
            tData["CustEQItem"] = "";
            tData["Serialnumber"] = "";
            tData["DateIn"] = DateTime.Now.Date;
            tData["QUANTITY"] = qty;
            dbRoutines.InsertRecord(tData, tTable);
            // Reloaded from tTable so that IsPackage and ForceJit are read as stored.
            tData = dbRoutines.getDataByUID(tTable, matUID);

            toLink = qty;
            LinkedQty = 0;

            if (!globals.GetBoolean(tData["IsPackage"].ToString()))
            {
                if (tMatLink != "")
                {
                    // Proposals select link rows by a positive qty; other documents select them by
                    // the Include flag.
                    if (!isProposal)
                        dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " where Include = 'true' and matUID = @p1", MatLinkUID);
                    else
                        dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " where qty > 0 and matUID = @p1", MatLinkUID);
                    if (dsEq != null)
                    {
                        foreach (DataRow q in dsEq.Tables["Table"].Rows)
                        {
                            // For allocate and sold, each link row's amount (QTY for proposals,
                            // IncCount otherwise) is added to LinkedQty and held as an allocation
                            // against that row's MatDUID.
                            if (nStatus == globals.tMatLinkStatus.tMatAllocate || nStatus == globals.tMatLinkStatus.tMatSold)
                            {
                                if (isProposal)
                                {
                                    LinkedQty += globals.GetDecimal(q["QTY"].ToString());
                                    MatLinkUID = q["MatDUID"].ToString();
                                    MatLink.ApplyHold(globals.GetDecimal(q["qty"].ToString()), (int)globals.tMatLinkStatus.tMatAllocate, MatLinkUID, false, matUID, out r, out s, "", ZoneUID, 0);
                                }
                                else
                                {
                                    LinkedQty += globals.GetDecimal(q["IncCount"].ToString());
                                    MatLinkUID = q["MatDUID"].ToString();
                                    MatLink.ApplyHold(globals.GetDecimal(q["IncCount"].ToString()), (int)globals.tMatLinkStatus.tMatAllocate, MatLinkUID, false, matUID, out r, out s, "", ZoneUID, 0);
                                }
                            }
                            else if (nStatus == globals.tMatLinkStatus.tMatPInvoice)
                            {
                                // For a pending invoice, each link row's equipment record is
                                // cloned onto the new material and paired in matLinkD, as in
                                // AddMatItemToInvoice. The record is first overwritten from tData,
                                // so it carries the target line's values before the fields below
                                // are set.
                                dEquip = dbRoutines.getDataByUID("CustEquip", q["UID"].ToString());
                                MatLinkUID = dEquip["UID"].ToString();
                                dbRoutines.CopyRec(tData, dEquip);
                                dEquip["UID"] = globals.GetUID("IL");
                                matUID2 = dEquip["UID"].ToString();
                                dEquip["DATEADDED"] = DateTime.Now.Date;
                                dEquip["MATUID"] = tData["UID"].ToString();
                                dEquip["QUANTITY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                                dEquip["INVOICEDQTY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                                dEquip["MATDETAILUID"] = "";
                                dEquip["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatPInvoice;
                                dEquip["LINKSTATUS"] = globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatPInvoice);
                                dEquip["IsEquipment"] = false;
                                dEquip["LINKSTATUSDATE"] = DateTime.Now.Date;
                                dEquip["JITCOUNT"] = 0;
                                dEquip["POSTATUSCODE"] = 0;
                                dEquip["POSTATUS"] = null;
                                dEquip["POSTATUSDATE"] = DBNull.Value;
                                dEquip["INVOICEUID"] = aMaster["UID"].ToString();
                                dbRoutines.InsertRecord(dEquip, "CustEQuip");
                                d = dbRoutines.NewRec("matLinkD", "MD");
                                dbRoutines.CopyRec(dEquip, d);
                                d["MATLINKUID"] = MatLinkUID;
                                d["IMATLINKUID"] = matUID2;
                                d["MATLINKSTATUS"] = globals.GetInt(dEquip["LINKSTATUSCODE"].ToString());
                                d["INVOICEDQTY"] = globals.GetDecimal(q["INCCOUNT"].ToString());
                                dbRoutines.InsertRecord(d, "MatLinkD");
                                // Setting LinkedQty to qty means the pending-invoice path leaves
                                // nothing for the final hold, however many link rows it finds.
                                LinkedQty = qty;
                            }

                        }
                    }
                    // Example: qty 10 with link rows of 3 and 4 gives LinkedQty 7 and toLink 3.
                    // With any other status, or with no rows, LinkedQty stays 0 and all of qty is
                    // held below. If the links exceed qty, toLink is negative and no hold is
                    // placed.
                    toLink = qty - LinkedQty;
                }
            }
            if (toLink > 0)
            {
                // The remainder is held with an empty link UID: as an allocation normally, or with
                // the JIT status when ForceJit is set.
                if (!globals.GetBoolean( tData["ForceJit"].ToString()))
                    MatLink.ApplyHold(toLink, (int)globals.tMatLinkStatus.tMatAllocate, "", false, matUID, out r, out s, "", ZoneUID, 0);
                else
                    MatLink.ApplyHold(toLink, (int)globals.tMatLinkStatus.tMatHasJit, "", false, matUID, out r, out s, "", ZoneUID, 0);
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Copies a package row onto an invoice as an Orderpack record under detail dUID. Each included
    /// equipment link of the original package is cloned onto the invoice with the tMatInvoiced
    /// status. As with materials, dMat gets a new CL UID in place, returned in result. Unlike
    /// AddMatItemToInvoice, there is no incCount filter and no matLinkD rows are written.
    /// </summary>
    private static void AddPackItemToInvoice(DataRow dMat, string tMatLink, DataRow dDetail, DataRow dInvoice, DataRow dFrom, globals.tMatLinkStatus Status, string dUID, out string result)
    {
        // The original package UID is saved before the swap so that it can be used to query the
        // link rows.
        string packUID = dMat["UID"].ToString();
        dMat["UID"] = globals.GetUID("CL");
        result = dMat["UID"].ToString();

        DataSet dsEq;
        DataRow dEquip;

        string location = "Clones.AddPackItemToInvoice " + globals.QuotedStr(dMat["UID"].ToString()) + ", " +
                                                            globals.QuotedStr(tMatLink) + ", " +
                                                            globals.QuotedStr(dDetail["UID"].ToString()) + ", " +
                                                            globals.QuotedStr(dInvoice["UID"].ToString()) + ", " +
                                                            globals.QuotedStr(dFrom["UID"].ToString()) + ", " +
                                                            globals.QuotedStr(Status.ToString()) + ", " +
                                                            globals.QuotedStr(dUID);

        try
        {
            dMat["OrderUID"] = dInvoice["UID"].ToString();
            dMat["PackDetail"] = dUID;
            dMat["OrderNumber"] = dInvoice["InvoiceNumber"].ToString();
            dbRoutines.InsertRecord(dMat, "Orderpack");

            if (tMatLink != "")
            {
                dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " Where Include = 'true' and MatUID = @p1", packUID);
                if (dsEq != null)
                {
                    foreach (DataRow dr in dsEq.Tables["Table"].Rows)
                    {
                        dEquip = dbRoutines.getDataByUID("CustEquip", dr["UID"].ToString());
                        dEquip["UID"] = globals.GetUID("IL");
                        dEquip["DATEADDED"] = DateTime.Now.Date;
                        dEquip["ORDERNUMBER"] = dInvoice["InvoiceNumber"];
                        // Equipment copies point at detail dUID through MATUID and at the new
                        // package record through PACKUID.
                        dEquip["MATUID"] = dUID;
                        dEquip["PACKUID"] = dMat["UID"].ToString();
                        dEquip["QUANTITY"] = globals.GetDecimal(dr["IncCount"].ToString());
                        dEquip["INVOICEDQTY"] = globals.GetDecimal(dr["IncCount"].ToString());
                        dEquip["ORDERUID"] = dInvoice["UID"].ToString();
                        dEquip["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatInvoiced;
                        dEquip["LINKSTATUS"] =  globals.LinkStatusToStr((int)globals.tMatLinkStatus.tMatInvoiced);
                        dEquip["LINKSTATUSDATE"] = DateTime.Now.Date;
                        dEquip["JITCOUNT"] = 0;
                        dEquip["POSTATUSCODE"] = 0;
                        dEquip["POSTATUS"] =  null;
                        dEquip["POSTATUSDATE"] = DBNull.Value;
                        dEquip["INVOICEUID"] = dInvoice["UID"].ToString();
                        dbRoutines.InsertRecord(dEquip, "CustEquip");
                    }
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }                                      
                                      

    /// <summary>
    /// Saves dMat under a new CL UID, returned in result, as a package line in tTable for the given
    /// order and customer, then holds qty for it. Each linked row in tMatLink is held against its
    /// MatDUID, as an allocation or as JIT depending on the package's ForceJit flag. Any remainder
    /// is held with no link UID. These holds pass true as ApplyHold's fourth argument along with
    /// the new UID, where AddMatItemToOrder passes false and the target material UID.
    /// </summary>
    private static void AddPackItemToOrder(System.Data.DataRow dMat, string tTable, string tMatLink, string OrderUID, string aNum, decimal qty, 
                                           string CustUID, string CustName, globals.tMatLinkStatus Status, bool isProposal,
                                           out string result, string ZoneUID)
    {
    
        decimal LinkedQty, toLink;
        string MatLinkUID, matUID;
        bool r;
        string s;
        DataSet dsEq = null;

        // The original UID is kept as the key for the link query after the swap.
        matUID = dMat["UID"].ToString();
        dMat["UID"] = globals.GetUID("CL");
        result = dMat["UID"].ToString();

        string location = "Clones.AddPackItemToInvoice " + globals.QuotedStr(dMat["UID"].ToString()) + ", " + 
                                                          globals.QuotedStr(tMatLink) + ", " + 
                                                          globals.QuotedStr(OrderUID) + ", " +
                                                          globals.QuotedStr(aNum) + ", " + 
                                                          qty.ToString() + ", " + 
                                                          globals.QuotedStr(CustUID) + ", " + 
                                                          globals.QuotedStr(CustName) + ", " + 
                                                          globals.QuotedStr(Status.ToString()) + ", " + 
                                                          globals.QuotedStr(isProposal.ToString()) + ", " + 
                                                          globals.QuotedStr(ZoneUID);
        try
        {
            dMat["OrderUID"] = OrderUID;
            dMat["OrderNumber"] = aNum;
            dMat["QUANTITY"] = qty;
            dMat["CustUID"] =CustUID;
            dMat["CustName"] = CustName;
            // Saved before any hold is placed, so every hold refers to a stored line.
            dbRoutines.InsertRecord(dMat, tTable);
        
            toLink = qty;
            LinkedQty = 0;

            if (tMatLink != "")
            {
                if (!isProposal)
                    dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " where Include = 'true' and matUID = @p1", matUID);
                else
                    dsEq = dbRoutines.getDataSet("Select * from " + tMatLink + " where qty > 0 and matUID = @p1", matUID);
                if (dsEq != null)
                {
                    foreach (DataRow q in dsEq.Tables["Table"].Rows)
                    {
                        // Proposals use QTY, and other documents use IncCount, both to filter link
                        // rows and as the amount held.
                        if (isProposal)
                        {
                            LinkedQty += globals.GetDecimal(q["QTY"].ToString());
                            MatLinkUID = q["MatDUID"].ToString();
                            if (!globals.GetBoolean(dMat["ForceJit"].ToString())) 
                                MatLink.ApplyHold(globals.GetDecimal(q["qty"].ToString()), (int)globals.tMatLinkStatus.tMatAllocate, MatLinkUID, true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
                            else
                                MatLink.ApplyHold(globals.GetDecimal(q["qty"].ToString()), (int)globals.tMatLinkStatus.tMatHasJit, MatLinkUID, true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
                        }
                        else
                        {
                            LinkedQty += globals.GetDecimal(q["IncCount"].ToString());
                            MatLinkUID = q["MatDUID"].ToString();
                            if (!globals.GetBoolean(dMat["ForceJit"].ToString())) 
                                MatLink.ApplyHold(globals.GetDecimal(q["IncCount"].ToString()), (int)globals.tMatLinkStatus.tMatAllocate, MatLinkUID, true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
                            else
                                MatLink.ApplyHold(globals.GetDecimal(q["IncCount"].ToString()), (int)globals.tMatLinkStatus.tMatHasJit, MatLinkUID, true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
                        }
                    }
                }
                // Example: qty 5 with linked rows of 2 and 2 leaves toLink 1 for the final hold.
                // With an empty tMatLink, every unit is held there.
                toLink = qty - LinkedQty;
            }

            if (toLink > 0)
            {
                if (!globals.GetBoolean(dMat["ForceJit"].ToString()))
                    MatLink.ApplyHold(toLink, (int)globals.tMatLinkStatus.tMatAllocate, "", true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
                else
                    MatLink.ApplyHold(toLink, (int)globals.tMatLinkStatus.tMatHasJit, "", true, dMat["UID"].ToString(), out r, out s, "", ZoneUID, 0);
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(location, e.Message, e);
            throw e;
        }
    }
}
