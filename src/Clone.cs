/*
 * Converts a proposal into a service order, an install order or an invoice, and an order into an
 * invoice, as SQL CLR stored procedures. Each Convert entry point first runs an optional
 * validation procedure (ValidateProposal or ValidateOrder) and goes on only when it returns a true
 * DoIt flag. It then fills uniquely named temp tables with the selected detail lines and material
 * links and passes their names to a Create method. The Create method builds the new header row,
 * clones the details, sets totals and custom fields, and inserts the header. On the proposal paths
 * it then adds each included line's count to the proposal's ConvertedCount and writes the new UID
 * back to the proposal. The new record's UID is returned through the out parameter result, which
 * stays empty when nothing is created.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;

public partial class Clone
{
    /// <summary>
    /// Converts a proposal into a service order when isService is true, otherwise into an install
    /// order. iPct is a percentage on a 0 to 100 scale, because CreateOrderFromProposal divides it
    /// by 100. oNum of 0 asks for the next order or install number; any other value is used as the
    /// order number. isFinal is only passed on to FillPropSelectTable.
    /// </summary>
    [SqlProcedure]
    public static void ConvertProposalToOrder(string pUID, bool isService, bool isFinal, string UserUID, long oNum, decimal iPct, out string result)
    {
        // Names of the temp tables that hold the selected proposal lines and the material links;
        // both are filled here and then read by CreateOrderFromProposal.
        string tDetailName;
        string tMatLinkName;
        DataRow dRow = null;
        List<string> sqlText = new List<string>();
        List<Object> sqlParams = new List<Object>();
        
        result = "";
        // The call arguments are captured before any work so that the error log can show exactly
        // how the procedure was invoked.
        string aLog = "Clones.ConvertProposalToOrder " + globals.QuotedStr(pUID) 
            + ", " + globals.QuotedStr(isService.ToString()) 
            + ", " + globals.QuotedStr(isFinal.ToString())
            + ", " + globals.QuotedStr(UserUID)
            + ", " + oNum.ToString();
        try
        {
            // The list order gives the @p1 (proposal UID) and @p2 (user UID) placeholders used in
            // the batch below.
            sqlParams.Clear();
            sqlParams.Add(pUID);
            sqlParams.Add(UserUID);
            // The OBJECT_ID test makes validation optional. When no ValidateProposal object exists
            // the flag is simply set true; otherwise that procedure decides through its output
            // bit. The final select returns the flag as a single row with a DoIt column.
            sqlText.Add(" Declare @DoIt as bit");
            sqlText.Add(" IF OBJECT_ID ('ValidateProposal') IS NOT NULL");
            sqlText.Add(" exec dbo.ValidateProposal @p1,@p2, @DoIt output");
            sqlText.Add(" Else");
            sqlText.Add(" Set @DoIt = 'true'");
            sqlText.Add(" select @DoIt as DoIt");
            dRow = dbRoutines.getDataRow(globals.ListToString(sqlText), sqlParams);
            // A missing row or a false flag skips the conversion without raising an error, so
            // result comes back empty.
            if (dRow != null && globals.GetBoolean(dRow["DoIt"].ToString()))
            {
                // The "##" prefix makes these global temp tables in SQL Server, which are visible
                // to other connections. The invoice paths use "#" local temp tables instead.
                tDetailName = globals.GetUID("##td");
                tMatLinkName = globals.GetUID("##tp");

                // The selection tables must be filled before CreateOrderFromProposal runs, because
                // it reads the included lines from them.
                FillPropSelectTable(iPct, true, tDetailName, tMatLinkName, isFinal, pUID);
                CreateOrderFromProposal(pUID, isService, iPct, tDetailName, tMatLinkName, UserUID, oNum, out result);
            }
        }
        catch (Exception ex)
        {
            // Logs the captured arguments and the message, then rethrows so that the error reaches
            // the SQL caller.
            dbglobals.writeELog(aLog,ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Follows the same validate, select and create sequence as ConvertProposalToOrder but produces
    /// an invoice. Note that UserUID comes before isFinal in this signature. UserUID is used only
    /// for validation and logging.
    /// </summary>
    [SqlProcedure]
    public static void ConvertProposalToInvoice(string pUID, string UserUID, bool isFinal, long oNum, decimal iPct, out string result)
    {
        string tDetailName;
        string tMatLinkName;
        DataRow dRow = null;
        List<string> sqlText = new List<string>();
        List<Object> sqlParams = new List<Object>();

        sqlParams.Clear();
        sqlParams.Add(pUID);
        sqlParams.Add(UserUID);
        // Same optional-validation batch as the order conversion: if ValidateProposal is absent,
        // the conversion is allowed.
        sqlText.Add(" Declare @DoIt as bit");
        sqlText.Add(" IF OBJECT_ID ('ValidateProposal') IS NOT NULL");
        sqlText.Add(" exec dbo.ValidateProposal @p1, @p2, @DoIt output");
        sqlText.Add(" Else");
        sqlText.Add(" Set @DoIt = 'true'");
        sqlText.Add(" select @DoIt as DoIt");

        result = "";
        string aLog = "Clones.ConvertProposalToInvoice " + globals.QuotedStr(pUID)
            + ", " + globals.QuotedStr(isFinal.ToString())
            + ", " + globals.QuotedStr(UserUID)
            + ", " + oNum.ToString()
            + ", " + iPct.ToString();
        try
        {
            dRow = dbRoutines.getDataRow(globals.ListToString(sqlText), sqlParams);
            if (dRow != null && globals.GetBoolean(dRow["DoIt"].ToString()))
            {
                // The single "#" gives session-local temp tables here, unlike the "##" names used
                // on the proposal-to-order path.
                tDetailName = globals.GetUID("#td");
                tMatLinkName = globals.GetUID("#tp");
                FillPropSelectTable(iPct, true, tDetailName, tMatLinkName, isFinal, pUID);
                CreateInvoiceFromProposal(pUID, iPct, tDetailName, tMatLinkName, oNum, out result);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Invoices a service order (isService true, reading the Service table) or an install order
    /// (reading the Install table). After the invoice is created, the order is closed automatically
    /// when its InvoiceTotalRate is at least 100 and the AutoClose default is on. For example, a
    /// rate of 100 closes the order and a rate of 99.5 leaves it open.
    /// </summary>
    [SqlProcedure]
    public static void ConvertOrderToInvoice(string pUID, bool isService, bool isFinal, long oNum, decimal iPct, string UserUID, out string result)
    {
        string tDetailName;
        string tMatLinkName;
        DataRow dRow = null;
        // The defaults row is read once up front but is only consulted after the invoice has been
        // created.
        DataRow dDef = dbRoutines.GetDataRow("Select autoclose from defaults");
        DataRow dOrder = null;
        List<string> sqlText = new List<string>();
        List<Object> sqlParams = new List<Object>();

        // Parameters map in order to @p1 (order UID), @p2 (isService) and @p3 (user UID) of
        // ValidateOrder.
        sqlParams.Clear();
        sqlParams.Add(pUID);
        sqlParams.Add(isService);
        sqlParams.Add(UserUID);
        sqlText.Add(" Declare @DoIt as bit");
        sqlText.Add(" IF OBJECT_ID ('ValidateOrder') IS NOT NULL");
        sqlText.Add(" exec dbo.ValidateOrder @p1, @p2,@p3, @DoIt output");
        sqlText.Add(" Else");
        sqlText.Add(" Set @DoIt = 'true'");
        sqlText.Add(" select @DoIt as DoIt");

        result = "";
        string aLog = "Clones.ConvertOrderToInvoice " + globals.QuotedStr(pUID)
            + ", " + globals.QuotedStr(isService.ToString())
            + ", " + globals.QuotedStr(isFinal.ToString())
            + ", " + iPct.ToString()
            + ", " + globals.QuotedStr(UserUID)
            + ", " + oNum.ToString();
        try
        {
            dRow = dbRoutines.getDataRow(globals.ListToString(sqlText), sqlParams);
            if (dRow != null && globals.GetBoolean(dRow["DoIt"].ToString()))
            {
                tDetailName = globals.GetUID("#td");
                tMatLinkName = globals.GetUID("#tm");
                // Builds the selection tables from the order's lines; CreateInvoiceFromOrder then
                // reads them by name.
                FillOrderSelectTable(iPct, true, true, tDetailName, tMatLinkName, isFinal, pUID);
                CreateInvoiceFromOrder(pUID, iPct, isService, tDetailName, tMatLinkName, oNum, out result);
                // The order row is read after the invoice is created, so the InvoiceTotalRate
                // tested next is the value stored at that point.
                if (isService)
                    dOrder = dbRoutines.getDataByUID("Service", pUID);
                else
                    dOrder = dbRoutines.getDataByUID("Install", pUID);
                if (globals.GetDecimal(dOrder["InvoiceTotalRate"]) >= 100 && globals.GetBoolean(dDef["AutoClose"]))
                    Order.AutoCloseOrder(pUID, UserUID);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a service or install order from a proposal, using selection tables the caller has
    /// already filled. There are two try levels. The inner catch runs cleanFailed with the proposal
    /// and new order UIDs, clears result and rethrows. Finishing work on the proposal (converted
    /// counts, subtotals, temp table drop, ProgressUID) happens only when result is non-empty.
    /// </summary>
    [SqlProcedure]
    public static void CreateOrderFromProposal(String aUID, Boolean IsService, decimal iPct, string tDetailName, string tMatLinkName, string UserUID, long aNum, out string result)
    {
        Boolean fError = false;
        int fNewQty;
        DataRow dProposal = null;
        DataRow dOrder = null;
        DataRow dDef = null;
        List<string> sqlText = new List<string>();
        string rCretUID;
        List<Object> sqlParams = new List<Object>();

        rCretUID = "";
        result = "";
        string aLog = "Clones.CreateOrderFromProposal " + globals.QuotedStr(aUID) 
            + ", " + globals.QuotedStr(IsService.ToString()) 
            + ", " + iPct.ToString()
            + ", " + globals.QuotedStr(tDetailName)
            + ", " + globals.QuotedStr(tMatLinkName)
            + ", " + globals.QuotedStr(UserUID)
            + ", " + aNum.ToString();

        try
        {
            // DiscountBeforeTax is read together with the proposal because the discount rate
            // chosen below depends on it.
            dProposal = dbRoutines.getDataByUID("Proposal", aUID);
            dDef = dbRoutines.GetDataRow("Select DiscountBeforeTax from Defaults");
            // With no proposal row nothing is created, result stays empty, and the finishing block
            // below is skipped as well.
            if (dProposal != null)
            {
                // CreateROFromProposal runs on the same selection tables before the order header
                // is built.
                CreateROFromProposal(aUID, tDetailName, tMatLinkName, true, out rCretUID);
                CopyProposalToOrder(dProposal, IsService, UserUID, aNum, out fError, out dOrder);
                if (!fError && dOrder != null)
                {
                    try
                    {
                        // result is set before the remaining steps so that, if any of them throws,
                        // the inner catch can hand the new order UID to cleanFailed.
                        result = globals.GetString(dOrder["UID"].ToString());
                        // Fixed-fee orders skip CalcOrderFields. For other orders the percentage
                        // becomes a fraction, e.g. 50 becomes 0.5.
                        if (globals.GetInt(dOrder["INVOICETYPECODE"].ToString()) != (int)globals.InvoiceTypes.tFixedFeeInv)
                            CalcOrderFields(dProposal, dOrder, iPct / 100, false);
                        // An explicit proposal discount rate wins and sets USEDISCOUNTRATE.
                        // Otherwise, when DiscountBeforeTax is on and the subtotal is non-zero,
                        // the rate is DISCOUNTAMT / SUBTOTAL, e.g. 50 / 1000 = 0.05; the non-zero
                        // test prevents a division by zero. In every other case the rate is 0.
                        if (globals.GetDecimal(dProposal["DISCOUNTRATE"].ToString()) > 0)
                        {
                            dOrder["DISCOUNTRATE"] = globals.GetDecimal(dProposal["DISCOUNTRATE"].ToString());
                            dOrder["USEDISCOUNTRATE"] = true;
                        }
                        else if (globals.GetBoolean(dDef["DISCOUNTBEFORETAX"].ToString()) && globals.GetDecimal(dProposal["SUBTOTAL"].ToString()) != 0)
                            dOrder["DISCOUNTRATE"] = (globals.GetDecimal(dProposal["DISCOUNTAMT"].ToString()) / globals.GetDecimal(dProposal["SUBTOTAL"].ToString()));
                        else
                            dOrder["DISCOUNTRATE"] = 0;
                        // An unset type code (0) defaults to a sales order.
                        if (globals.GetInt(dOrder["INVOICETYPECODE"].ToString()) == 0)
                            dOrder["INVOICETYPECODE"] = (int)iTypes.itSalesOrder;
                        // Creates the order's detail, task, service and material rows from the
                        // included proposal lines.
                        CloneProposalDetailsToOrder(tDetailName, tMatLinkName, IsService, out fNewQty, dProposal, dOrder);
                        // For fixed-fee orders these updates run after the cloning, so they mark
                        // every task, material and service row just inserted for the new order as
                        // fixed.
                        if (globals.GetInt(dOrder["INVOICETYPECODE"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
                        {
                            dOrder["ISFIXED"] = true;
                            dbRoutines.execQuery("Update OrderTask Set isFixed = 'true' where OrderUID = @p1", result);
                            dbRoutines.execQuery("Update OrderMat Set isFixed = 'true' where OrderUID = @p1", result);
                            dbRoutines.execQuery("Update OrderServices Set isFixed = 'true' where OrderUID = @p1", result);
                        }
                        // Totals are computed on the in-memory header after its detail rows exist,
                        // and before the header is inserted.
                        Order.SetTotals(dOrder, null, IsService, false, false);
                        // A custom-field record is created for the target module, then the
                        // proposal's custom values are copied onto the new order UID.
                        if (IsService)
                        { 
                            dbglobals.newCustom(globals.tSubModule.tsService, dOrder);
                            dbglobals.CopyCustoms(globals.tSubModule.tsProposals, globals.tSubModule.tsService, dProposal["UID"].ToString(), dOrder["UID"].ToString());
                        }
                        else
                        {
                            dbglobals.newCustom(globals.tSubModule.tsInstall, dOrder);
                            dbglobals.CopyCustoms(globals.tSubModule.tsProposals, globals.tSubModule.tsInstall, dProposal["UID"].ToString(), dOrder["UID"].ToString());
                        }
                        // Documents attached to the proposal are moved to the new order. The
                        // parameters are @p1 customer UID, @p2 new order UID and @p3 proposal UID.
                        sqlParams.Clear();
                        sqlParams.Add(dOrder["CUSTUID"]);
                        sqlParams.Add(result);
                        sqlParams.Add(aUID);
                        dbRoutines.execQuery("Update CustDocs Set CustUID = @p1, RecordUID = @p2 where RecordUID = @p3", sqlParams);
                        // The header row is inserted last, after its details, totals and custom
                        // fields are in place.
                        if (IsService)
                            dbRoutines.InsertRecord(dOrder, "Service");
                        else
                            dbRoutines.InsertRecord(dOrder, "Install");
                    }
                    catch (Exception ex)
                    {
                        dbglobals.writeELog(aLog, ex.Message, ex);
                        // cleanFailed receives the proposal UID and the partially created order
                        // UID. result is then cleared so that the finishing block is skipped.
                        cleanFailed(dProposal["UID"].ToString(), result);
                        result = "";
                        throw ex;
                    }
                }
            }
            // For every included, non-subtotal proposal line other than item type 9, IncludeCount
            // is added to ConvertedCount. Coalesce treats null as 0, e.g. null + 3 = 3, and a
            // later conversion of 2 makes it 5.
            if (result != "")
            {
                sqlText.Clear();
                sqlText.Add("Update a");
                sqlText.Add("Set a.ConvertedCount = Coalesce(a.ConvertedCount, 0) + b.IncludeCount");
                // The temp table name is spliced into the SQL text because SQL Server does not
                // accept a table name as a parameter.
                sqlText.Add("from PropDetail a, " + tDetailName + " b");
                sqlText.Add("where a.IsSubTotal = 'false' and a.ItemTypeCode <> 9 and a.UID = b.UID and b.Include = 'true';");
                dbRoutines.ExecQuery(globals.ListToString(sqlText));
                // Proposal subtotals are recomputed after the converted counts change.
                dbglobals.SubtotalDetails("PropDetail", dProposal["UID"].ToString());
                dbRoutines.DropTempTable(tDetailName);
                dbRoutines.DropTempTable(tMatLinkName);

                // The proposal is pointed at the new order and marked with its kind. Only
                // ProgressUID and OrderType are named in the column list for the update.
                dProposal["PROGRESSUID"] = result;
                if (IsService)
                    dProposal["ORDERTYPE"] = (int)globals.tPropType.tPropService;
                else
                    dProposal["ORDERTYPE"] = (int)globals.tPropType.tPropInstall;

                dbRoutines.UpdateTable(dProposal, "Proposal", "ProgressUID;OrderType");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Builds the order header in memory without inserting it; CreateOrderFromProposal inserts it
    /// later. fError stays true, and dOrder stays null, unless a proposal row is given and every
    /// field is set.
    /// </summary>
    private static void CopyProposalToOrder(DataRow dProposal, Boolean IsService, string UserUID, long aNum, out Boolean fError, out DataRow dOrder)
    {
        DataRow dUser = null;
        DataRow dDef = dbRoutines.GetDataRow("Select orderPriority from defaults");
        string aLog = "Clones.CopyProposalToOrder " + globals.QuotedStr(dProposal["UID"].ToString())
            + ", " + globals.QuotedStr(IsService.ToString())
            + ", " + globals.QuotedStr(UserUID)
            + ", " + aNum.ToString();
        try
        {
            dOrder = null;
            fError = true;
            if (dProposal != null)
            {
                // A proposal's customer that is currently inactive is reactivated before the order
                // is created for it.
                if (!globals.IsEmpty(globals.GetString(dProposal["CustUID"].ToString())))
                    dbRoutines.execQuery("update cust set isactive = 'true' where isactive = 'false' and UID = @p1", dProposal["CustUID"]);
                dOrder = dbRoutines.NewRec("Service", "CL");
                dUser = dbRoutines.getDataByUID("SMPUSER", UserUID);

                // The proposal's values are copied first, so the assignments that follow override
                // copied fields such as OrderNumber, CLOSED and the dates.
                dbRoutines.CopyRec(dProposal, dOrder, true);
                // An aNum of 0 draws the next number from the Order sequence for service orders or
                // from the Install sequence for install orders.
                if (aNum == 0)
                {
                    if (IsService)
                        dOrder["OrderNumber"] = nextNum.getNextNum((int)NextNumTypes.Order);
                    else
                        dOrder["OrderNumber"] = nextNum.getNextNum((int)NextNumTypes.Install);
                }
                else
                    dOrder["OrderNumber"] = aNum;
                // When the user row is not found, TAKENBY and TAKENBYUID keep whatever the copy
                // put there.
                if (dUser != null)
                {
                    dOrder["TAKENBY"] = globals.GetString(dUser["NAME"].ToString());
                    dOrder["TAKENBYUID"] = globals.GetString(dUser["UID"].ToString());
                }
                dOrder["DATETIMEIN"] = DateTime.Now;
                dOrder["CUSTNAME"] = globals.GetString(dProposal["NAME"].ToString());
                dOrder["INVOICEDTOTAL"] = 0;
                // The proposal's own ORDERNUMBER is kept as ProposalNumber, because OrderNumber
                // now holds the new order's number.
                dOrder["ProposalNumber"] = globals.GetLongInt(dProposal["ORDERNUMBER"].ToString());
                dOrder["ProposalUID"] = globals.GetString(dProposal["UID"].ToString());
                dOrder["CLOSED"] = false;
                // The due date comes from the proposal's EndDate, and the closed timestamp is
                // cleared for the new open order.
                dOrder["DateTimeDue"] = dProposal["EndDate"];
                if (dDef != null)
                    dOrder["Priority"] = globals.GetInt(dDef["OrderPriority"].ToString());
                dOrder["DateTimeClosed"] = DBNull.Value;
                // The lead technician is set last, after all other header fields have been filled.
                dbglobals.SetLeadTech(dOrder);
                fError = false;
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates an invoice from a proposal, mirroring CreateOrderFromProposal. Differences: there is
    /// no service or install choice and no default invoice type. Custom fields go to the invoice
    /// module, and totals use Invoice.SetTotals. The proposal's OrderType becomes the invoice type.
    /// Failure handling and the finishing block work the same way.
    /// </summary>
    [SqlProcedure]
    public static void CreateInvoiceFromProposal(String aUID, decimal iPct, string tDetailName, string tMatLinkName, long aNum, out string result)
    {
        Boolean fError = false;
        int fNewQty;
        string rCretUID;
        DataRow dProposal = null;
        DataRow dInvoice = null;
        DataRow dDef = null;
        List<string> sqlText = new List<string>();
        List<Object> sqlParams = new List<Object>();

        result = "";
        rCretUID = "";
        string aLog = "Clones.CreateInvoiceFromProposal " + globals.QuotedStr(aUID)
            + ", " + iPct.ToString()
            + ", " + globals.QuotedStr(tDetailName)
            + ", " + globals.QuotedStr(tMatLinkName)
            + ", " + aNum.ToString();
        try
        {
            dProposal = dbRoutines.getDataByUID("Proposal", aUID);
            dDef = dbRoutines.GetDataRow("Select DiscountBeforeTax from Defaults");
            if (dProposal != null)
            {
                CreateROFromProposal(aUID, tDetailName, tMatLinkName, true, out rCretUID);
                CopyProposalToInvoice(dProposal, aNum, out fError, out dInvoice);
                // Only fError is tested here; CopyProposalToInvoice clears it only after it has
                // built dInvoice.
                if (!fError)
                {
                    try
                    {
                        result = globals.GetString(dInvoice["UID"].ToString());
                        if (globals.GetInt(dInvoice["INVOICETYPECODE"].ToString()) != (int)globals.InvoiceTypes.tFixedFeeInv)
                            CalcOrderFields(dProposal, dInvoice, iPct / 100, false);
                        // Same discount rule as for orders: the explicit rate wins, then
                        // DISCOUNTAMT / SUBTOTAL when DiscountBeforeTax is on and the subtotal is
                        // non-zero, otherwise 0.
                        if (globals.GetDecimal(dProposal["DISCOUNTRATE"].ToString()) > 0)
                        {
                            dInvoice["DISCOUNTRATE"] = globals.GetDecimal(dProposal["DISCOUNTRATE"].ToString());
                            dInvoice["USEDISCOUNTRATE"] = true;
                        }
                        else if (globals.GetBoolean(dDef["DISCOUNTBEFORETAX"].ToString()) && globals.GetDecimal(dProposal["SUBTOTAL"].ToString()) != 0)
                            dInvoice["DISCOUNTRATE"] = (globals.GetDecimal(dProposal["DISCOUNTAMT"].ToString()) / globals.GetDecimal(dProposal["SUBTOTAL"].ToString()));
                        else
                            dInvoice["DISCOUNTRATE"] = 0;
                        CloneProposalDetailsToInvoice(tDetailName, tMatLinkName, out fNewQty, dProposal, dInvoice);
                        if (globals.GetInt(dInvoice["INVOICETYPECODE"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
                        {
                            dInvoice["ISFIXED"] = true;
                            // These updates key the task, material and service tables by the
                            // invoice UID, used as OrderUID.
                            dbRoutines.execQuery("Update OrderTask Set isFixed = 'true' where OrderUID = @p1", result);
                            dbRoutines.execQuery("Update OrderMat Set isFixed = 'true' where OrderUID = @p1", result);
                            dbRoutines.execQuery("Update OrderServices Set isFixed = 'true' where OrderUID = @p1", result);
                        }
                        Invoice.SetTotals(dInvoice, false);
                        dbglobals.newCustom(globals.tSubModule.tsInvoices, dInvoice);
                        dbglobals.CopyCustoms(globals.tSubModule.tsProposals, globals.tSubModule.tsInvoices, dProposal["UID"].ToString(), dInvoice["UID"].ToString());
                        sqlParams.Clear();
                        sqlParams.Add(dInvoice["CUSTUID"]);
                        sqlParams.Add(result);
                        sqlParams.Add(aUID);
                        dbRoutines.execQuery("Update CustDocs Set CustUID = @p1, RecordUID = @p2 where RecordUID = @p3", sqlParams);
                        dbRoutines.InsertRecord(dInvoice, "Invoice");
                    }
                    catch (Exception ex)
                    {
                        dbglobals.writeELog(aLog, ex.Message, ex);
                        cleanFailed(dProposal["UID"].ToString(), result);
                        result = "";
                        throw ex;
                    }
                }
            }
            // Runs only after a successful insert: converted counts are added, subtotals are
            // recomputed, the temp tables are dropped, and the proposal is linked to the invoice.
            if (result != "")
            {
                sqlText.Clear();
                sqlText.Add("Update a");
                sqlText.Add("Set a.ConvertedCount = Coalesce(a.ConvertedCount, 0) + b.IncludeCount");
                sqlText.Add("from PropDetail a, " + tDetailName + " b");
                sqlText.Add("where a.IsSubTotal = 'false' and a.ItemTypeCode <> 9 and a.UID = b.UID and b.Include = 'true';");
                dbRoutines.ExecQuery(globals.ListToString(sqlText));
                dbglobals.SubtotalDetails("PropDetail", dProposal["UID"].ToString());
                dbRoutines.DropTempTable(tDetailName);
                dbRoutines.DropTempTable(tMatLinkName);

                dProposal["PROGRESSUID"] = result;
                dProposal["ORDERTYPE"] = (int)globals.tPropType.tPropInvoice;

                dbRoutines.UpdateTable(dProposal, "Proposal", "ProgressUID;OrderType");
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Builds the invoice header in memory from the proposal and the export, print and email
    /// defaults. Inserting it is left to CreateInvoiceFromProposal. fError is cleared only once
    /// every field has been set.
    /// </summary>
    private static void CopyProposalToInvoice(DataRow dProposal, long aNum, out Boolean fError, out DataRow dInvoice)
    {
        DataRow dDef = null;
        DataRow dAccntBill = null;
        string aLog = "Clones.CopyProposalToInvoice " + globals.QuotedStr(dProposal["UID"].ToString())
            + ", " + aNum.ToString();
        try
        {
            // Every flag copied onto the invoice below comes from this single defaults row.
            dDef = dbRoutines.GetDataRow("Select dExportInvoice, defPrint, defEmail, dExportBill, dExportInvPO from Defaults");
            dInvoice = null;
            fError = true;
            if (dProposal != null)
            {
                if (!globals.IsEmpty(globals.GetString(dProposal["CustUID"].ToString())))
                    dbRoutines.execQuery("update cust set isactive = 'true' where isactive = 'false' and UID = @p1", dProposal["CustUID"]);
                dInvoice = dbRoutines.NewRec("Invoice", "CL");
                dbRoutines.CopyRec(dProposal, dInvoice, true);
                // The account number is taken from the billing customer when BillingUID is set,
                // otherwise from the proposal's customer. If neither is set, nothing is copied.
                if (!globals.IsEmpty(dProposal["BillingUID"]))
                    dAccntBill = dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dProposal["BillingUID"]);
                else if (!globals.IsEmpty(dProposal["CustUID"]))
                    dAccntBill = dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dProposal["CustUID"]);
                if (dAccntBill != null)
                    dbRoutines.CopyRec(dAccntBill, dInvoice);
                // A non-zero aNum is used as the invoice number; 0 draws the next invoice number.
                if (aNum != 0)
                    dInvoice["InvoiceNumber"] = aNum;
                else
                    dInvoice["InvoiceNumber"] = nextNum.getNextNum((int)globals.NextType.tInvoice);
                dInvoice["QBEXPORT"] = globals.GetBoolean(dDef["DEXPORTINVOICE"].ToString());
                dInvoice["CLOSED"] = false;
                // Only the date part is stored, so the invoice date carries no time of day.
                dInvoice["INVOICEDATE"] = DateTime.Now.Date;
                dInvoice["CUSTNAME"] = globals.GetString(dProposal["NAME"].ToString());
                dInvoice["ISFROMORDER"] = false;
                dInvoice["ProposalNumber"] = globals.GetLongInt(dProposal["ORDERNUMBER"].ToString());
                dInvoice["ProposalUID"] = globals.GetString(dProposal["UID"].ToString());
                dInvoice["ToBePrinted"] = dDef["DefPrint"];
                dInvoice["ToBeEmailed"] = dDef["DefEmail"];
                dInvoice["qbBillExport"] = globals.GetBoolean(dDef["dExportBill"].ToString());
                dInvoice["QBPOEXPORT"] = globals.GetBoolean(dDef["DEXPORTINVPO"].ToString());
                dInvoice["QBEXPORT"] = globals.GetBoolean(dDef["DEXPORTINVOICE"].ToString());
                dbRoutines.execQuery("update cust set isactive = 'true' where isactive = 'false' and UID = @p1", dInvoice["CustUID"]);
                fError = false;
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(aLog, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Copies the included proposal lines onto an existing order: detail rows, tasks, services,
    /// materials (with package items), subscriptions and proposal-to-order link rows. It then
    /// rebuilds parent and material references through an old-to-new UID map held in a temp table.
    /// result is -100 when dOrder is null and 0 otherwise.
    /// </summary>
    private static void CloneProposalDetailsToOrder(string tDetailSelect, string tMatLinkName, Boolean isService, out int result, DataRow dProposal, DataRow dOrder)
    {
        string tDetailName;
        string tTaskName;
        string tServiceName;
        string tPOLink;
        string whereClause;
        string tIDLink;
        DataSet dsPSubs = null;
        DataSet dsPDetail = null;
        DataRow dMat = null;
        DataRow dDetail = null;
        DataRow dItem = null;
        DataRow dNewRec = null;
        DataRow dPMat = null;
        DataTable dtTaskDetail = null;
        string propUID = "";

        // The proposal UID is read before the dOrder check, so dProposal must not be null.
        propUID = dProposal["UID"].ToString();
        result = 0;
        if (dOrder == null)
        {
            // With no order to attach to, nothing is cloned and the negative code is the only
            // signal.
            result = -100;
        }
        else
        {
            string aLog = "Clones.CloneProposalDetailsToOrder " + globals.QuotedStr(tDetailSelect)
                + ", " + globals.QuotedStr(tMatLinkName)
                + ", " + globals.QuotedStr(isService.ToString())
                + ", " + globals.QuotedStr(dProposal["UID"].ToString())
                + ", " + globals.QuotedStr(dOrder["UID"].ToString());
            try
            {
                // Each call gets its own "##" global temp tables for the cloned details, tasks,
                // services and link rows.
                tDetailName = globals.GetUID("##td");
                tTaskName = globals.GetUID("##pt");
                tServiceName = globals.GetUID("##ps");
                tPOLink = globals.GetUID("##pi");
                whereClause = "Where Include = 'true'";

                // Copies the rows marked Include from the selection table into tDetailName. Each
                // copied row keeps an OldUID column that the lookups below match on.
                CloneOrderDetails(tDetailSelect, tDetailName, whereClause, dOrder["UID"].ToString(), true, null);
                // Quantities become the selected count, e.g. a line of 10 with IncludeCount 4 is
                // carried over as 4.
                dbRoutines.ExecQuery("update " + tDetailName + " Set ItemQuantity = IncludeCount");

                // Subscriptions keyed to the proposal UID get a fresh "PS" UID and the order UID,
                // then are inserted as ServiceSub rows.
                dsPSubs = dbRoutines.getDataSet("Select * from PropSubs where ServiceUID = @p1", dProposal["UID"]);
                if (dsPSubs != null)
                {
                    foreach (DataRow dr in dsPSubs.Tables["Table"].Rows)
                    {
                        dr["UID"] = globals.GetUID("PS");
                        dr["ServiceUID"] = globals.GetString(dOrder["UID"].ToString());
                        dbRoutines.InsertRecord(dr, "ServiceSub");
                    }
                }
                // Link rows are gathered in tPOLink in three passes (type-0 detail lines, then
                // tasks, then services) and written to PropOrderLink in one BatchDump. The task
                // and service temp tables must exist before their pass, because those passes join
                // on OrderDetailUID.
                CreatePropLink(tPOLink, tDetailName, "", "where ItemTypeCode = 0", true, dOrder["UID"].ToString(), dOrder["ORDERNUMBER"].ToString(), dProposal);
                CloneaDetail(tTaskName, tDetailName, "proptask", dOrder["UID"].ToString(), dOrder["ORDERNUMBER"].ToString(), dOrder["CUSTUID"].ToString()
                    , dOrder["CUSTNAME"].ToString(), true, false, true, false, false);
                CreatePropLink(tPOLink, tDetailName, tTaskName, "where a.UID = b.OrderDetailUID", false, dOrder["UID"].ToString(), dOrder["ORDERNUMBER"].ToString(), dProposal);
                CloneaDetail(tServiceName, tDetailName, "propServices", dOrder["UID"].ToString(), dOrder["ORDERNUMBER"].ToString(), dOrder["CUSTUID"].ToString()
                    , dOrder["CUSTNAME"].ToString(), false, false, true, false, false);
                CreatePropLink(tPOLink, tDetailName, tServiceName, "where a.UID = b.OrderDetailUID", false, dOrder["UID"].ToString(), dOrder["ORDERNUMBER"].ToString(), dProposal);
                dbRoutines.BatchDump(tPOLink, "PropOrderLink");
                // Proposal lines are walked in sequence order, so new order rows are created in
                // the proposal's order.
                dsPDetail = dbRoutines.getDataSet("Select * from propdetail where orderuid = @p1 order by sequence", propUID);
                tIDLink = globals.GetUID("##ID");
                // The UID map has one row per proposal detail and per proposal material. Materials
                // get an empty old parent. The new columns start as copies of the old ones only
                // because of the SELECT INTO.
                dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID " +
                        " into " + tIDLink + " from propdetail where OrderUID = @p1 " +
                        " union " +
                        "Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, UID as NewUID,  '' as newParentUID, RecUID  as newRecUID " +
                        " from propMat where OrderUID = @p1", propUID);
                // All new values are blanked, so any row that never receives a mapping ends with
                // an empty NewUID and NewParentUID.
                dbRoutines.ExecQuery("Update " + tIDLink + " set NewUID = '', NewParentUID ='', newRecUID = 0");
                // Detail rows are mapped to their clone UIDs by matching OldUID in the cloned
                // detail table.
                dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " + tIDLink + " a, " + tDetailName + " b where a.OldUID = b.OldUID");
                if (dsPDetail != null)
                {
                    foreach (DataRow dr in dsPDetail.Tables["Table"].Rows)
                    {
                        // A proposal line with no cloned row was not included, and is skipped.
                        dDetail = dbRoutines.getDataRow("Select * from " + tDetailName + " where oldUID = @p1", dr["UID"]);
                        if (dDetail != null)
                        {
                            // Non-material lines get an OrderDetail row here. Material lines get
                            // theirs from AddMatItemToOrder, whose UID is read back further down.
                            if (globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itMatItem && globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itCustEQItem
                                && globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itSubEQItem)
                            {
                                dNewRec = dbRoutines.NewRec("OrderDetail", "CO");
                                cloneRecord(dOrder, dDetail, dNewRec, "", true);
                                dbRoutines.InsertRecord(dNewRec, "OrderDetail");
                            }
                            if (globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itTaskItem
                                || globals.GetInt(dr["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupLabor)
                            {
                                // The cloned task is found by the proposal line's DetailUID. Its
                                // taskDetail rows are re-pointed at the new task, order and order
                                // number before the labor totals and prepaid hours are applied and
                                // the task is inserted.
                                dItem = dbRoutines.getDataRow("select * from " + tTaskName + " where oldUID = @p1", dr["DetailUID"]);
                                dNewRec = dbRoutines.NewRec("OrderTask", "CO");
                                cloneRecord(dOrder, dItem, dNewRec, "CustName", true);
                                dtTaskDetail = dbRoutines.getDataTable("Select * from taskDetail where taskUID = @p1", dr["DetailUID"]);
                                if (dtTaskDetail != null)
                                {
                                    foreach (DataRow drTask in dtTaskDetail.Rows)
                                    {
                                        drTask["MasterUID"] = dNewRec["OrderUID"];
                                        drTask["OrderNumber"] = dNewRec["OrderNumber"];
                                        drTask["TaskUID"] = dNewRec["UID"];
                                        dbRoutines.UpdateTable(drTask, "taskDetail", "masterUID;TaskUID;OrderNumber");
                                    }
                                }
                                OrderTask.CalcLaborRecordTotals(dNewRec, false, "OrderMat");
                                CustHour.applyPrepaidHours(dNewRec, true, dOrder["CustUID"].ToString(), dOrder["BillingUID"].ToString());
                                dbRoutines.InsertRecord(dNewRec, "OrderTask");
                            }
                            else if (globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itSvcItem
                                || globals.GetInt(dr["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupSvcItem)
                            {
                                // Service lines take their clone from the service temp table and
                                // are inserted as OrderServices rows.
                                dItem = dbRoutines.getDataRow("select * from " + tServiceName + " where oldUID = @p1", dr["DetailUID"]);
                                dNewRec = dbRoutines.NewRec("OrderServices", "CO");
                                cloneRecord(dOrder, dItem, dNewRec, "CustName", true);
                                dbRoutines.InsertRecord(dNewRec, "Orderservices");
                            }
                            else if (globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itMatItem
                                || globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itCustEQItem
                                 || globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itSubEQItem)
                            {
                                // Materials are read straight from PropMat, not from a temp table.
                                // They are added as allocated, with the line's IncludeCount as the
                                // quantity.
                                dItem = dbRoutines.getDataByUID("PropMat", dr["DetailUID"].ToString());
                                if (dItem != null)
                                {
                                    dMat = dbRoutines.NewRec("OrderMat", "PC");
                                    String tUID = dMat["UID"].ToString();
                                    AddMatItemToOrder(dOrder, dItem, dMat, "OrderMat", tMatLinkName, globals.tMatLinkStatus.tMatAllocate,
                                                    globals.GetDecimal(dDetail["IncludeCount"].ToString()), true, dProposal["ZoneUID"].ToString());
                                    // The material row is re-read to get the OrderDetailUID that
                                    // AddMatItemToOrder assigned.
                                    dMat = dbRoutines.getDataByUID("orderMat", dMat["UID"].ToString());
                                    tUID = dMat["OrderDetailUID"].ToString();
                                    // A link row is written only when the material received an
                                    // order detail line. It records the quantity and amount from
                                    // the selected proposal line.
                                    if (tUID != "")
                                    {
                                        dPMat = dbRoutines.NewRec("PropOrderLink", "PL");
                                        dPMat["ORDERUID"] = dOrder["UID"].ToString();
                                        dPMat["ORDERNUMBER"] = globals.GetLongInt(dOrder["ORDERNUMBER"].ToString());
                                        dPMat["ORDERDATE"] = DateTime.Now.Date;
                                        dPMat["ORDERQTY"] = globals.GetDecimal(dDetail["INCLUDECOUNT"].ToString());
                                        dPMat["ORDERAMT"] = globals.GetDecimal(dDetail["INCTOTAL"].ToString());
                                        dPMat["ProposalUID"] = dProposal["UID"].ToString();
                                        dPMat["ProposalNumber"] = dProposal["ORDERNUMBER"];
                                        dPMat["DetailUID"] = dr["UID"].ToString();
                                        dPMat["dUID"] = tUID;
                                        dbRoutines.InsertRecord(dPMat, "PropOrderLink");
                                    }
                                    // A package that is not broken out gets its component items
                                    // added, scaled by the included count.
                                    if (globals.GetBoolean(dMat["ISPACKAGE"].ToString()) &&
                                            !globals.GetBoolean(dMat["ISBREAKOUT"].ToString()))
                                    {
                                        Package.AddMatPackItems("OrderMat", "OrderPack", "OrderServices", "OrderTask", "OrderDetail", globals.GetDecimal(dDetail["IncludeCount"].ToString()),
                                                                true, false, false, tUID, out _, false, "", globals.GetString(dOrder["ZoneUID"].ToString()), 0);
                                    }
                                    // Records the new detail UID for the proposal line and the new
                                    // material UID for the PropMat row, so that the parent and
                                    // reference remaps below can find them.
                                    dbRoutines.execQuery("Update " + tIDLink + "  set NewUID = " + globals.QuotedStr(dMat["OrderDetailUID"].ToString()) + " where OldUID = @p1", dr["UID"]);
                                    dbRoutines.execQuery("Update " + tIDLink + "  set NewUID = " + globals.QuotedStr(dMat["UID"].ToString()) + " where OldUID = @p1", dItem["UID"]);
                                }
                            }
                        }
                    }
                }
                // Each row's new parent is the new UID of the row whose old UID was its old
                // parent. For example, if proposal line B had parent A, and A became A2 and B
                // became B2, then B2's parent becomes A2.
                dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID "
                  + "from " + tIDLink + " a, " + tIDLink + " b where a.OldParentUID = b.OldUID");
                // Parent UID and RecUID are written onto the order details. Rows whose
                // NewParentUID is empty are left untouched because of the length test.
                dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderDetail a, orderDetail b, " + tIDLink + " c " +
                                        "where a.UID = c.NewUID " +
                                        "and b.UID = c.NewParentUID " +
                                        "and coalesce(len(c.NewParentUID), 0) > 0");
                // Services and tasks of this order that pointed at a proposal material or detail
                // UID are re-pointed at the matching new UID.
                dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderServices a, " + tIDLink + " b   " +
                                 "Where a.matUID =  b.oldUID and a.OrderUID = @p1", dOrder["UID"].ToString());
                dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderTask  a, " + tIDLink + " b   " +
                                 "Where a.matUID =  b.oldUID and a.OrderUID = @p1", dOrder["UID"].ToString());
                dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from orderMat a, " + tIDLink + " b   " +
                                 "Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dOrder["UID"].ToString());
                // PrintHide, Description and LineNumber are copied from the proposal lines only
                // where they differ, or, for LineNumber, where the order value is null.
                dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, propdetail b, " + tIDLink + " c " +
                                    "where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
                dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, propdetail b, " + tIDLink + " c " +
                                    "where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
                dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, propdetail b, " + tIDLink + " c " +
                                    "where a.UID = c.NewUID and b.UID = c.OldUID and (a.LineNumber is null or a.LineNumber <> b.LineNumber)");
                // This sets UID to itself, so no value changes. Its only effect is an UPDATE being
                // performed on this order's item-type-9 detail rows.
                dbRoutines.execQuery("update orderdetail set UID = UID where orderUID = @p1 and ItemTypeCode = 9", dOrder["UID"]);
            }
            catch (Exception ex)
            {
                dbglobals.writeELog(aLog, ex.Message, ex);
                throw ex;
            }
        }
    }

}
