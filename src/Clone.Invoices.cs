/*
 * Turns proposals, orders and recurring templates into invoice data. CloneProposalDetailsToInvoice
 * copies the included lines of a proposal into order detail, task, service and material rows for
 * an invoice that already exists. It then repoints parent and material references through a table
 * that maps old UIDs to new ones. AddOrderToCombined attaches a service or install order to an
 * existing combined invoice, and CreateQuickCombinedInvoice builds or refreshes that invoice from
 * an order and its customer; both run an optional ValidateOrder check, advance CustEquip link
 * statuses, and then call FillOrderSelectTable and ProcessOrderInvoiced with one shared pair of
 * generated table names. CreateInvoiceFromRecurring builds an invoice from a recurring record and
 * moves that record's schedule forward.
 */
using System;
using System.Collections.Generic;
using System.Data;

public partial class Clone {
  /// <summary>
  /// tDetailSelect and the generated names are joined into SQL text as table names, and only source
  /// rows with Include = 'true' are used. The out result is set only to 0, or to -100 when dInvoice
  /// is null. Any other failure is logged and rethrown rather than reported through result.
  /// </summary>
  private static void CloneProposalDetailsToInvoice(String tDetailSelect, string tMatLinkName, out int result, System.Data.DataRow dProposal, System.Data.DataRow dInvoice) {
    string ItemUID, tempTable, tTaskName, whereClause, IdTranslationTable, tPOLink;
    System.Data.DataSet dsDetails;
    System.Data.DataSet dsSubs;
    System.Data.DataRow dOrderLink = null;
    string tOldUID = "";
    // The proposal UID is kept here because it is the @p1 key used when the UID translation table
    // is built from propdetail and propMat.
    tOldUID = dProposal["UID"].ToString();

    bool pUselink;
    System.Data.DataRow dItem = null;
    System.Data.DataRow dOld = null;
    System.Data.DataRow dNew = null;
    DataTable dtDetail = null;

    result = 0;

    // A null invoice returns -100 before any scratch table is created or any row is written.
    if (dInvoice == null) {
      result = -100;
      return;
    }
    // The argument string is built before the try block so the catch can log the exact call that
    // failed.
    String LogParams = "Clones.CopyProposalDetailsToInvoice " + globals.QuotedStr(tDetailSelect) + ", " + globals.QuotedStr(tMatLinkName) + ", " + globals.QuotedStr(dProposal["UID"].ToString()) + ", " + globals.QuotedStr(dInvoice["UID"].ToString());
    try {

      // These generated names are used as table names in later SQL. tempTable holds the cloned
      // detail lines, tTaskName and tServiceName hold the task and service copies, and tPOLink
      // collects link rows until BatchDump writes them.
      tempTable = globals.GetUID("#td");
      tTaskName = globals.GetUID("#pt");
      tPOLink = globals.GetUID("#pi");
      string tServiceName = globals.GetUID("#ps");
      whereClause = "Where Include = 'true'";
      // The cloned rows keep an OldUID column that points back to the source line. The lookups at
      // the translation update and inside the detail loop depend on that column.
      CloneOrderDetails(tDetailSelect, tempTable, whereClause, dInvoice["UID"].ToString(), true, null);

      // The invoice bills the included quantity, not the quoted one. For example, a line quoted at
      // 10 with IncludeCount 4 leaves tempTable with ItemQuantity 4.
      dbRoutines.ExecQuery("update " + tempTable + " Set ItemQuantity = IncludeCount");

      // Each sub row gets a fresh "PS" UID and the invoice UID as ServiceUID before it is inserted
      // into ServiceSub, so the copy never reuses the proposal row's key.
      dsSubs = dbRoutines.getDataSet("Select * from PropSubs where ServiceUID = @p1", dProposal["UID"]);

      if (dsSubs != null) {
        foreach (DataRow dr in dsSubs.Tables[0].Rows) {
          dr["UID"] = globals.GetUID("PS");
          dr["ServiceUID"] = globals.GetString(dInvoice["UID"].ToString());
          dbRoutines.InsertRecord(dr, "ServiceSub");
        }
      }

      // The link rows are gathered into tPOLink across three calls and written once by
      // BatchDump. The order matters: each CreatePropLink after the first joins on the link table
      // produced by the preceding CloneaDetail.
      CreatePropLink(tPOLink, tempTable, "", "where ItemTypeCode = 0", true, dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dProposal);
      // The task and service clones differ only in their first flag: true for proptask and false
      // for propServices.
      CloneaDetail(tTaskName, tempTable, "proptask", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), true, false, true, false, false);
      CreatePropLink(tPOLink, tempTable, tTaskName, "where a.UID = b.OrderDetailUID", false, dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dProposal);
      CloneaDetail(tServiceName, tempTable, "propServices", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), false, false, true, false, false);
      CreatePropLink(tPOLink, tempTable, tServiceName, "where a.UID = b.OrderDetailUID", false, dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dProposal);

      // All link rows gathered by the three CreatePropLink calls are written to PropOrderLink in
      // this single step.
      dbRoutines.BatchDump(tPOLink, "PropOrderLink");

      // The source lines are re-read in sequence order, so the order rows below are inserted in
      // the proposal's line order.
      dsDetails = dbRoutines.GetDataSet("Select * from " + tDetailSelect + " where Include = 'true' order by sequence");
      IdTranslationTable = globals.GetUID("#ID");
      // The translation table holds one row per propdetail line and one per propMat line of the
      // source proposal. Material rows carry empty OldRecUID and OldParentUID because only detail
      // lines have parents.
      dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into "
      + IdTranslationTable + " from propdetail where OrderUID = @p1 union "
      + "Select '' as OldRecUID, UID as OldUID, '' as OldParentUID, UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from propMat where OrderUID = @p1", tOldUID);

      // The New columns are cleared so that a row left unmatched keeps an empty NewUID. The length
      // check on NewParentUID in the parent update then skips it.
      dbRoutines.ExecQuery("Update " + IdTranslationTable + " set NewUID = '', NewParentUID ='', newRecUID = 0");
      // Detail lines get their new UID from tempTable here. Material rows get theirs inside the
      // loop, once AddMatItemToOrder has created them.
      dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " + IdTranslationTable + " a, " + tempTable + " b where a.OldUID = b.OldUID");

      if (dsDetails != null) {
        foreach (DataRow dr in dsDetails.Tables[0].Rows) {

          // A source line with no cloned row in tempTable is skipped entirely, so it produces no
          // order rows and no translation update.
          dOld = dbRoutines.getDataRow("Select * from " + tempTable + " where oldUID = @p1", dr["UID"]);
          if (dOld != null) {
            // Material, customer equipment and sub equipment lines get no OrderDetail here.
            // AddMatItemToOrder creates their detail, which is why ORDERDETAILUID is read back
            // after the material is added.
            if ((globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itMatItem) &&
                (globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itCustEQItem) &&
                (globals.GetInt(dr["itemTypeCode"].ToString()) != (int)globals.tItemType.itSubEQItem)) {
              // create the order detail record.
              dNew = dbRoutines.NewRec("OrderDetail", "CO");
              cloneRecord(dInvoice, dOld, dNew, "", true);
              dbRoutines.InsertRecord(dNew, "OrderDetail");
            }

            if ((globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itTaskItem) || (globals.GetInt(dr["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupLabor)) {
              // If the task link row is missing, dItem is null and cloneRecord receives null.
              dItem = dbRoutines.getDataRow("select * from " + tTaskName + " where oldUID = @p1", dr["DetailUID"]);
              dNew = dbRoutines.NewRec("OrderTask", "CO");
              cloneRecord(dInvoice, dItem, dNew, "CustName", true);
              // Labor totals are computed on the new task before it is inserted, with "ordermat"
              // passed as the material table.
              OrderTask.CalcLaborRecordTotals(dNew, false, "ordermat");
              // The proposal task's existing taskDetail rows are rewritten in place to belong to
              // the new order task. Only MasterUID, TaskUID and OrderNumber are written back.
              dtDetail = dbRoutines.getDataTable("Select * from taskDetail where taskUID = @p1", dr["DetailUID"]);
              if (dtDetail != null) {
                foreach (DataRow drTask in dtDetail.Rows) {
                  drTask["MasterUID"] = dNew["OrderUID"];
                  drTask["OrderNumber"] = dNew["OrderNumber"];
                  drTask["TaskUID"] = dNew["UID"];
                  dbRoutines.UpdateTable(drTask, "taskDetail", "masterUID;TaskUID;OrderNumber");
                }
              }

              // Prepaid hours are applied before the insert, using the invoice's customer and
              // billing UIDs, so the inserted task already carries the result.
              CustHour.applyPrepaidHours(dNew, true, dInvoice["CustUID"].ToString(), dInvoice["BillingUID"].ToString());
              dbRoutines.InsertRecord(dNew, "OrderTask");

            } else if ((globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itSvcItem) || (globals.GetInt(dr["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupSvcItem)) {
              // Services are found by DetailUID in the service copy table built by the second
              // CloneaDetail call.
              dItem = dbRoutines.getDataRow("select * from " + tServiceName + " where oldUID = @p1", dr["DetailUID"]);
              dNew = dbRoutines.NewRec("OrderServices", "CO");
              cloneRecord(dInvoice, dItem, dNew, "CustName", true);
              dbRoutines.InsertRecord(dNew, "Orderservices");


            } else if ((globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itMatItem) || (globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itCustEQItem) || (globals.GetInt(dr["itemTypeCode"].ToString()) == (int)globals.tItemType.itSubEQItem)) {
              // Materials are read straight from PropMat, not from a scratch table. If no row is
              // found, the line is skipped and its translation rows keep an empty NewUID.
              dItem = dbRoutines.getDataByUID("PropMat", dr["DetailUID"].ToString());
              if (dItem != null) {
                dNew = dbRoutines.NewRec("OrderMat", "PC");
                // The material is added with sold status, the line's IncludeCount as quantity, and
                // the proposal's zone.
                AddMatItemToOrder(dInvoice, dItem, dNew, "OrderMat", tMatLinkName, globals.tMatLinkStatus.tMatSold, globals.GetDecimal(dr["IncludeCount"].ToString()), true, dProposal["ZoneUID"].ToString());

                // The row is re-read from OrderMat so that ORDERDETAILUID and the package flags
                // are the values that were actually stored.
                dNew = dbRoutines.getDataByUID("orderMat", dNew["UID"].ToString());
                ItemUID = dNew["ORDERDETAILUID"].ToString();
                // A link row is written only when the material got an order detail. It is inserted
                // directly because BatchDump has already run.
                if (ItemUID != "") {
                  dOrderLink = dbRoutines.NewRec("PropOrderLink", "PL");
                  dOrderLink["ORDERUID"] = dInvoice["UID"].ToString();
                  dOrderLink["ORDERNUMBER"] = globals.GetLongInt(dInvoice["INVOICENUMBER"].ToString());
                  dOrderLink["ORDERDATE"] = DateTime.Now.Date;
                  dOrderLink["ORDERQTY"] = globals.GetDecimal(dr["INCLUDECOUNT"].ToString());
                  dOrderLink["ORDERAMT"] = globals.GetDecimal(dr["INCTOTAL"].ToString());
                  dOrderLink["ProposalUID"] = dProposal["UID"].ToString();
                  dOrderLink["ProposalNumber"] = dProposal["ORDERNUMBER"];
                  dOrderLink["DetailUID"] = dr["UID"].ToString();
                  dOrderLink["dUID"] = ItemUID;

                  dbRoutines.InsertRecord(dOrderLink, "PropOrderLink");
                }
                // Only a package that is not broken out has its component items added, keyed to
                // the material's order detail UID.
                if (globals.GetBoolean(dNew["ISPACKAGE"].ToString()) && !globals.GetBoolean(dNew["ISBREAKOUT"].ToString())) {
                  Package.AddMatPackItems("OrderMat", "OrderPack", "OrderServices", "OrderTask", "OrderDetail",
                  globals.GetDecimal(dr["IncludeCount"].ToString()), true, false, true, ItemUID, out pUselink, false, "", globals.GetString(dInvoice["ZoneUID"].ToString()), 0m);
                }

                // Two mappings are recorded. The proposal line maps to the material's new order
                // detail, and the PropMat row maps to the new OrderMat UID, which the MatUID and
                // PackDetail rewrites below rely on.
                dbRoutines.execQuery("Update " + IdTranslationTable + "  set NewUID = " + globals.QuotedStr(dNew["OrderDetailUID"].ToString()) + " where OldUID = @p1", dr["UID"]);
                dbRoutines.execQuery("Update " + IdTranslationTable + "  set NewUID = " + globals.QuotedStr(dNew["UID"].ToString()) + " where OldUID = @p1", dItem["UID"]);


              }
            }
          }
        }
      }

      // This must run after the loop so that material NewUIDs exist. For example, if line A has
      // OldParentUID P, and P's row has NewUID X, then A's NewParentUID becomes X.
      dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " + IdTranslationTable + " a, " + IdTranslationTable + " b where a.OldParentUID = b.OldUID");

      // Services and tasks on this invoice that still point at proposal material UIDs are
      // repointed to the new material rows. OrderMat.PackDetail is repointed the same way.
      dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderServices a, " + IdTranslationTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
      dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderTask a, " + IdTranslationTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1 ", dInvoice["UID"]);
      dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from OrderMat a, " + IdTranslationTable + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);

      // Each new detail row gets its ParentUID and ParentRecUID from the new parent row. Rows with
      // an empty NewParentUID, or whose parent row does not exist, are left unchanged.
      dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from Orderdetail a, orderdetail b, " + IdTranslationTable + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
      // These three updates copy PrintHide, Description and LineNumber from the proposal line only
      // where they differ. LineNumber is also filled in where it is null.
      dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, propdetail b, " + IdTranslationTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
      dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, propdetail b, " + IdTranslationTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
      dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, propdetail b, " + IdTranslationTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and (a.LineNumber is null or a.LineNumber <> b.LineNumber)");

      // This sets UID to its own value for the invoice's type 9 detail rows, so no column value
      // changes.
      dbRoutines.execQuery("update orderDetail set UID = UID where orderUID = @p1 and ItemTypeCode = 9", dInvoice["UID"]);
    } catch (Exception ex) {
      // The failure is logged with the call arguments and rethrown. Unlike the public methods, no
      // cleanFailed call is made here.
      dbglobals.writeELog(LogParams, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Attaches an order to a combined invoice. result is true only when validation passes and the
  /// service or install order row is found; otherwise nothing past the validation query runs.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void AddOrderToCombined(string InvoiceUID, string OrderUID, bool IsService, string UserUID, out bool result, long iNumber) {
    string UIDTable, tmpTableName;
    System.Data.DataRow dOrderRow;
    System.Data.DataRow dInvoice = null;
    System.Data.DataRow dDoIt = null;
    List<string> lstCmdt = new List<string>();
    List<object> lstParams = new List<object>();
    result = false;

    string logParams = "Clones.AddOrderToCombined " + globals.QuotedStr(InvoiceUID) + ", " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(IsService.ToString()) + ", " + globals.QuotedStr(UserUID) + ", " + iNumber.ToString();
    try {

      lstParams.Clear();
      lstParams.Add(OrderUID);
      lstParams.Add(IsService);
      lstParams.Add(UserUID);
      // The batch calls ValidateOrder only if that object exists, and otherwise treats the order
      // as valid. A missing row or a false DoIt leaves result false.
      lstCmdt.Add(" Declare @DoIt as bit");
      lstCmdt.Add(" IF OBJECT_ID ('ValidateOrder') IS NOT NULL");
      lstCmdt.Add(" exec dbo.ValidateOrder @p1, @p2, @p3, @DoIt output");
      lstCmdt.Add(" Else");
      lstCmdt.Add(" Set @DoIt = 'true'");
      lstCmdt.Add(" select @DoIt as DoIt");
      result = false;
      dDoIt = dbRoutines.getDataRow(globals.ListToString(lstCmdt), lstParams);


      if ((dDoIt != null) && globals.GetBoolean(dDoIt["DoIt"].ToString())) {
        UIDTable = globals.GetUID("#DS");
        tmpTableName = globals.GetUID("#ML");
        // The order is auto-closed before its equipment statuses are advanced.
        Order.AutoCloseOrder(OrderUID, UserUID);

        // The two updates run in sequence, so a row at status 1 moves to 2 and then to 5 in the
        // same call, with InvoicedQty set to Quantity. GetHashCode on the enums gives their
        // numeric values for the third update, which syncs InvoicedQty on every row except
        // Illogical and Killed ones.
        dbRoutines.execQuery("update CustEquip Set LinkStatusCode = 2 where LinkStatusCode = 1 and OrderUID = @p1", OrderUID);
        dbRoutines.execQuery("update CustEquip Set LinkStatusCode = 5, InvoicedQty = Quantity where LinkStatusCode = 2 and OrderUID = @p1", OrderUID);
        dbRoutines.execQuery("update CustEquip Set InvoicedQty = Quantity  where LinkStatusCode <> " + globals.tEqStatus.Illogical.GetHashCode().ToString() + " and linkStatusCode <> " + globals.tEqStatus.Killed.GetHashCode().ToString() + " and InvoicedQty <> Quantity and OrderUID = @p1", OrderUID);


        if (IsService) dOrderRow = dbRoutines.getDataByUID("Service", OrderUID);
        else dOrderRow = dbRoutines.getDataByUID("Install", OrderUID);

        if (dOrderRow != null) {
          // If the invoice is marked Voided, it takes the order's billing status, which takes it
          // out of the voided state.
          dInvoice = dbRoutines.getDataRow("Select UID, BillingStatusUID from Invoice where UID = @p1", InvoiceUID);
          if (dInvoice["BillingStatusUID"].Equals("Voided")) {
            dInvoice["BillingStatusUID"] = dOrderRow["BillingStatUID"];
            dbRoutines.UpdateTable(dInvoice, "Invoice", "BillingStatusUID");
          }

          // The order is stamped with the invoice UID and the combined invoice type. Only those
          // two columns are written.
          dOrderRow["INVOICEUID"] = InvoiceUID;
          dOrderRow["INVOICETYPECODE"] = globals.tInvoiceTypes.Combined.GetHashCode();
          if (IsService) dbRoutines.UpdateTable(dOrderRow, "Service", "InvoiceUID;InvoiceTypeCode");
          else dbRoutines.UpdateTable(dOrderRow, "Install", "InvoiceUID;InvoiceTypeCode");

          // Both calls share UIDTable and tmpTableName: the first fills them for this order and
          // the second consumes them, so they must run in this order.
          FillOrderSelectTable(100, false, true, UIDTable, tmpTableName, false, OrderUID);
          ProcessOrderInvoiced(true, false, UIDTable, tmpTableName, InvoiceUID, dOrderRow["UID"].ToString(), IsService, iNumber);
          result = true;
        } else result = false;
      } else result = false;

    } catch (Exception ex) {
      dbglobals.writeELog(logParams, ex.Message, ex);
      // cleanFailed gets the order and invoice UIDs before the exception is rethrown.
      cleanFailed(OrderUID, InvoiceUID);
      throw ex;
    }
  }
  /// <summary>
  /// Builds a new combined invoice for an order, or refreshes the one the order already points to,
  /// and returns its UID in result.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void CreateQuickCombinedInvoice(string UID, bool IsFinal, bool IsService, string UserUID, out string result) {
    bool isUpdate = false;
    string UIDTable, tmpTable;

    System.Data.DataRow dCust = null;
    System.Data.DataRow dOrder = null;
    System.Data.DataRow dDefaults = null;
    System.Data.DataRow dInvoice = null;
    System.Data.DataRow dInvSetup = null;
    System.Data.DataRow dDoIt = null;
    List<string> lstCmdt = new List<string>();
    List<object> lstParams = new List<object>();

    // result is "-1" if a failure occurs before the try block, "" while validation or lookups
    // fail, and the invoice UID once the record has been assembled.
    result = "-1";

    String logParams = "Clones.CreateQuickCombinediNvoice " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(IsFinal.ToString()) + ", " + globals.QuotedStr(IsService.ToString()) + ", " + globals.QuotedStr(UserUID);
    try {
      lstParams.Clear();
      lstParams.Add(UID);
      lstParams.Add(IsService);
      lstParams.Add(UserUID);
      lstCmdt.Add(" Declare @DoIt as bit");
      lstCmdt.Add(" IF OBJECT_ID ('ValidateOrder') IS NOT NULL");
      lstCmdt.Add(" exec dbo.ValidateOrder @p1, @p2,@p3, @DoIt output");
      lstCmdt.Add(" Else");
      lstCmdt.Add(" Set @DoIt = 'true'");
      lstCmdt.Add(" select @DoIt as DoIt");
      result = "";

      dDoIt = dbRoutines.getDataRow(globals.ListToString(lstCmdt), lstParams);
      if ((dDoIt != null) && globals.GetBoolean(dDoIt["DoIt"].ToString())) {
        UIDTable = globals.GetUID("#DS");
        tmpTable = globals.GetUID("#ML");

        if (IsService)
          dOrder = dbRoutines.getDataByUID("Service", UID);
        else
          dOrder = dbRoutines.getDataByUID("Install", UID);

        if (dOrder != null) {
          if (!globals.IsEmpty(dOrder["CustUID"].ToString()))
            dCust = dbRoutines.getDataByUID("Cust", globals.GetString(dOrder["CustUID"].ToString()));

          dDefaults = dbRoutines.GetDataRow("Select dexportinvPO, dExportInvoice, dExportBill, defPrint, defEmail from defaults");

          // The invoice is found by the order's InvoiceUID, then by its InvoiceNumber, and
          // otherwise created new. isUpdate marks an existing record so it is updated rather than
          // inserted.
          if (!globals.IsEmpty(dOrder["INVOICEUID"].ToString()))
            dInvoice = dbRoutines.getDataByUID("Invoice", dOrder["InvoiceUID"].ToString());

          if ((dInvoice == null) && (globals.GetLongInt(dOrder["InvoiceNumber"].ToString()) != 0))
            dInvoice = dbRoutines.getDataRow("Select * from invoice where InvoiceNumber = @p1", dOrder["InvoiceNumber"]);

          if (dInvoice == null)
            dInvoice = dbRoutines.NewRec("Invoice", "IN");
          else
            isUpdate = true;

          // The copies are layered, so later ones win: customer fields first, then the order's
          // fields, then the customer's mailing address, then the separate billing customer's
          // fields.
          if (dCust != null) {
            dInvoice["CUSTUID"] = globals.GetString(dCust["UID"].ToString());
            dInvoice["CUSTNAME"] = globals.GetString(dCust["NAME"].ToString());
            dbRoutines.CopyRec(dCust, dInvoice, false, true);
            dInvoice["ACCOUNTID"] = globals.GetString(dCust["IACCOUNTID"].ToString());
            dInvoice["ACCOUNTNAME"] = globals.GetString(dCust["IACCOUNTNAME"].ToString());
          }

          dbRoutines.CopyRec(dOrder, dInvoice);

          // The mailing address replaces the invoice address only when the customer's flag is set
          // and the address block is not empty.
          if (dCust != null)
            if (globals.GetBoolean(dCust["MAILADDINVOICE"].ToString()) && !globals.IsEmpty(dCust["MAILADDRESSBLOCK"].ToString())) {
              dInvoice["ADDRESS1"] = globals.GetString(dCust["MAILADDRESS1"].ToString());
              dInvoice["ADDRESS2"] = globals.GetString(dCust["MAILADDRESS2"].ToString());
              dInvoice["CITY"] = globals.GetString(dCust["MAILCITY"].ToString());
              dInvoice["ST"] = globals.GetString(dCust["MAILST"].ToString());
              dInvoice["ZIP"] = globals.GetString(dCust["MAILZIP"].ToString());
              dInvoice["PHONE"] = globals.GetString(dCust["MAILPHONE"].ToString());
            }

          dInvoice["ToBePrinted"] = dDefaults["DefPrint"];
          dInvoice["ToBeEmailed"] = dDefaults["DefEmail"];

          // dCust is reused for the billing customer, but only when that customer differs from the
          // order's customer.
          if (!globals.IsEmpty(dInvoice["BILLINGUID"].ToString()) && (dInvoice["BillingUID"].ToString() != dInvoice["CustUID"].ToString())) {
            dCust = dbRoutines.getDataRow("Select BillName, BillAddress1, BillAddress2, BillCity, BillSt, BillZip, BillContact, BillPhone, BillFax, "
                + "BillingEmail, custID, BillCountry, fBillPhone, FBillFax, BillContactUID from Cust Where UID = @p1", dInvoice["BillingUID"]);
            if (dCust != null)
              dbRoutines.CopyRec(dCust, dInvoice);
          }

          dInvoice["SERVREQ"] = null;
          dInvoice["SERVPERF"] = null;
          // A new invoice number is taken only when the order has none. Otherwise the copied
          // number is kept.
          if (globals.GetLongInt(dOrder["InvoiceNumber"].ToString()) == 0)
            dInvoice["InvoiceNumber"] = nextNum.getNextNum(nextNum.tNextNums.invnum);

          if (globals.IsEmpty(dInvoice["INVOICEDATE"].ToString()))
            dInvoice["INVOICEDATE"] = DateTime.Now.Date;

          dInvoice["ISFROMORDER"] = true;

          dInvoice["QBPOEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVPO"].ToString());
          dInvoice["QBEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
          dInvSetup = dbRoutines.GetDataRow("Select exportorderbills from smplinksetup");
          // qbBillExport comes from the defaults only when the setup row exists and
          // ExportOrderBills is off.
          if (dInvSetup != null)
            if (!globals.GetBoolean(dInvSetup["ExportOrderBills"].ToString()))
              dInvoice["qbBillExport"] = globals.GetBoolean(dDefaults["dExportBill"].ToString());

          dInvoice["BILLINGSTATUSUID"] = globals.GetString(dOrder["BILLINGSTATUID"].ToString());
          dInvoice["BILLINGSTATUS"] = globals.GetString(dOrder["BILLINGSTAT"].ToString());
          dInvoice["INVOICETYPECODE"] = globals.tInvoiceTypes.Combined.GetHashCode();

          // A NonBillable invoice gets a zero balance; every other status takes the order total.
          if (globals.GetString(dInvoice["BILLINGSTATUSUID"].ToString()) == "NonBillable")
            dInvoice["BALANCE"] = 0;
          else
            dInvoice["BALANCE"] = globals.GetDecimal(dOrder["TOTAL"].ToString());

          // These are the same equipment transitions as in AddOrderToCombined (on hold to
          // delivered, then delivered to invoiced, then quantity sync), written with enum
          // parameters instead of literals.
          lstParams.Clear();
          lstParams.Add((int)globals.tMatLinkStatus.tMatDelivered);
          lstParams.Add((int)globals.tMatLinkStatus.tMatOnHold);
          lstParams.Add(UID);
          dbRoutines.execQuery("update CustEquip Set LinkStatusCode = @p1 where LinkStatusCode = @p2 and OrderUID = @p3", lstParams);
          lstParams.Clear();
          lstParams.Add((int)globals.tMatLinkStatus.tMatInvoiced);
          lstParams.Add((int)globals.tMatLinkStatus.tMatDelivered);
          lstParams.Add(UID);
          dbRoutines.execQuery("update CustEquip Set LinkStatusCode = @p1, InvoicedQty = Quantity where LinkStatusCode = @p2 and OrderUID = @p3", lstParams);
          lstParams.Clear();
          lstParams.Add((int)globals.tEqStatus.Illogical);
          lstParams.Add((int)globals.tEqStatus.Killed);
          lstParams.Add(UID);
          dbRoutines.execQuery("update CustEquip Set InvoicedQty = Quantity  where (LinkStatusCode <> @p1) and (linkStatusCode <> @p2) and (InvoicedQty <> Quantity) and OrderUID = @p3", lstParams);

          // result is set before totals and custom fields, so a failure after this point passes
          // the invoice UID to cleanFailed.
          result = dInvoice["UID"].ToString();
          Invoice.SetTotals(dInvoice, false);
          // A new custom record is created only for a new invoice. Custom values are then copied
          // from the service or install module, depending on IsService.
          if (!isUpdate)
            dbglobals.newCustom(globals.tSubModule.tsInvoices, dInvoice);
          if (IsService)
            dbglobals.CopyCustoms(globals.tSubModule.tsService, globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
          else
            dbglobals.CopyCustoms(globals.tSubModule.tsInstall, globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
          // Insert the invoice record.
          if (!isUpdate) dbRoutines.InsertRecord(dInvoice, "Invoice"); else dbRoutines.UpdateFullRec(dInvoice, "Invoice");

          // These calls follow the same fill-then-process order as in AddOrderToCombined, using
          // this invoice's number.
          FillOrderSelectTable(100, false, true, UIDTable, tmpTable, false, UID);

          ProcessOrderInvoiced(true, false, UIDTable, tmpTable, dInvoice["UID"].ToString(), dOrder["UID"].ToString(), IsService, globals.GetLongInt(dInvoice["InvoiceNumber"].ToString()));
        }
      }


    } catch (Exception ex) {
      dbglobals.writeELog(logParams, ex.Message, ex);
      cleanFailed(UID, result);
      throw ex;
    }
  }



  /// <summary>
  /// Creates one invoice from a recurring template and moves the template's schedule forward.
  /// result stays empty if the template is missing or no invoice is made.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void CreateInvoiceFromRecurring(string aUID, out string result) {
    bool DoIt;
    int nSel;
    System.DateTime aDate;
    System.Data.DataRow dRecur = null;

    System.Data.DataRow dInvoice = null;
    string nInvoiceUID = "";
    result = "";

    string logParams = "Clones.CreateInvoiceFromRecurring " + globals.QuotedStr(aUID);

    try {
      DoIt = false;
      dRecur = dbRoutines.getDataByUID("Recurring", aUID);
      if (dRecur != null) {

        // The invoice is built only when DoIt comes back false.
        CopyRecurringToInvoice(dRecur, out dInvoice, out DoIt);
        if (DoIt == false) {

          nInvoiceUID = dInvoice["UID"].ToString();

          // The inner handler knows the new invoice UID for cleanFailed. Its exception also
          // reaches the outer handler, so such a failure is logged twice.
          try {
            CloneRecurDetailsToInvoice(dRecur, dInvoice, out nSel);
            Invoice.SetTotals(dInvoice, false);
            dbglobals.newCustom(globals.tSubModule.tsInvoices, dInvoice);
            dbglobals.CopyCustoms(globals.tSubModule.tsRecurring, globals.tSubModule.tsInvoices, dRecur["UID"].ToString(), dInvoice["UID"].ToString());
            dbRoutines.InsertRecord(dInvoice, "Invoice");
            result = dInvoice["UID"].ToString();
            // For example, if the next date after the current NEXTINVOICEDATE falls after ENDDATE,
            // the template is closed and NEXTINVOICEDATE is left as it was; otherwise it advances
            // to that date.
            aDate = globals.RecurNextDate(globals.GetDate(dRecur["NEXTINVOICEDATE"].ToString()), dRecur["FREQUENCY"].ToString());
            dRecur["LASTGENERATED"] = DateTime.Now.Date;
            if (!globals.IsEmpty(dRecur["ENDDATE"].ToString()) && (globals.GetDate(dRecur["ENDDATE"].ToString()) < aDate))
              dRecur["CLOSED"] = true;
            else
              dRecur["NEXTINVOICEDATE"] = aDate;
            // Only NextInvoiceDate, LastGenerated and Closed are written back to the template.
            dbRoutines.UpdateTable(dRecur, "Recurring", "NextInvoiceDate;Lastgenerated;Closed");
          } catch (Exception exInner) {
            dbglobals.writeELog(logParams, exInner.Message, exInner);
            cleanFailed(aUID, nInvoiceUID);
            throw exInner;
          }
        }
      }
    } catch (Exception ex) {
      dbglobals.writeELog(logParams, ex.Message, ex);
      throw ex;
    }
  }
}
