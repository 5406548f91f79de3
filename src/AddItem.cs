/*
 * Adds inventory items, vendor items, packages, services, technicians, subcontractors and
 * serial-number stock rows to orders, proposals and recurring records through SQL Server CLR
 * stored procedures. addItemToOrder loads the order with dbglobals.getOrder, checks invoice type
 * and quantity, finds which table holds the item UID, and passes both rows to a builder for that
 * kind of item. Each builder picks its child table from the order's real subtype, fills a new row
 * from the order and the item, and inserts it. Order materials also place a MatLink hold, and
 * items with hours can add a labour task through addLaborHours. findTheItem and findAndAdd resolve
 * a typed search text to one UID first, and initOrder copies customer or lead data onto an order;
 * all report status through out parameters and log then rethrow unexpected exceptions.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;

/// <summary>
/// Holds only static procedures and helpers with no fields, so every call depends only on its
/// arguments and the database rows it reads.
/// </summary>
public class AddItem {
  /// <summary>
  /// The SqlProcedure attribute exposes this as a CLR stored procedure, and its out parameters
  /// become OUTPUT parameters. The checks run in a fixed order: order, invoice type, quantity, then
  /// item. The first failure sets result and eString and returns before anything is written.
  /// </summary>
  [SqlProcedure()]
  public static void addItemToOrder(String itemUID, String orderUID, String UserUID, Decimal dupX, int oType, out int result, out String eString, out String lineUID,String locationUID) {
    /////////////////////////////////////////////////////////////////////////////
    //Results
    //  0 = OK
    // -1 = Order Not Found
    // -2 = Item Not Found
    // -3 = Error Adding Inventory Item
    // -4 = Error Adding Vendor Item
    // -5 = Error Adding Package
    // -6 = Error Adding Service
    // -7 = Error Adding Tech
    // -8 = Error Adding Subcontractor
    // -9 = Error Adding Mat Detail
    // -10 = Invalid Invoice Type
    // -11 = Invalid Quantity
    /////////////////////////////////////////////////////////////////////////////
    int iType = 0; //Type of Item
    // result stays 0 unless a check or a builder fails, so a caller sees 0 only when a row was
    // inserted or the builder reported success.
    result = 0;
    globals.tSubModule oType2; //Subtype
    globals.tSubModule trueSubType;
    DataRow dOrder;
    DataRow dItem;
    String tcString;
    // Read once, before the try block, because the techCompliance flag is needed only in the tech
    // and subcontractor branches.
    DataRow dbDefaults = dbRoutines.GetDataRow("select techCompliance from defaults");
    Boolean tcResult = true;
    eString = "OK";
    lineUID = "";
    // Used only as the context text for the error log if an exception escapes.
    String fullCommand = "AddItem.AddItemToOrder " + globals.QuotedStr(itemUID) + ", " + globals.QuotedStr(orderUID) + ", " + dupX.ToString() + ", " + globals.QuotedStr(locationUID);

    try {
      // The caller's oType is only a hint. getOrder reports the subtype it actually found in
      // trueSubType, and that value, not oType2, drives everything below.
      oType2 = (globals.tSubModule)oType;
      dOrder = dbglobals.getOrder(orderUID, oType2, out trueSubType);
      // A tsDummy result means no order table held this UID.
      if(trueSubType == globals.tSubModule.tsDummy) { 
        result = -1;
        eString = "Order not found";
        return;
      }

      // Invoices of the combined, QuickBooks-invoice or credit types cannot take new lines. The
      // code is read three times from the same row, so any one match is enough to reject with -10.
      if (trueSubType == globals.tSubModule.tsInvoices && (globals.GetInt(dOrder["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tCombined || globals.GetInt(dOrder["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tQBInvoice || globals.GetInt(dOrder["InvoiceTypeCode"].ToString()) == (int)globals.tInvType.tCredit)) {
        result = -10;
        eString = "Invalid invoice type";
        return;
      }

      // Zero passes this check on purpose. Each builder turns a quantity of 0 into 1, so 0 means
      // "one" and only negative values are refused.
      if(dupX < 0) {
        result = -11;
        eString = "Invalid quantity";
        return; 
      }

      // iType comes back as 1 to 7 for the table that held the UID, or -1 with a null row, which
      // is caught just below.
      dItem = getItem(itemUID,out iType);
      if(dItem == null) { 
        result = -2;
        eString = "Item not found";
        return;
      }

      // There is no default branch. An iType outside 1 to 7 cannot get here, because getItem
      // returns null for anything it does not find.
      switch(iType) {
          case 1: //Inventory Item
            if (!addItem(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID, locationUID)) {
              result = -3;
              eString = "Error adding inventory item";
            }
            break;
          case 2: //Vendor Item
            if (!addVendItem(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID, locationUID)) {
              result = -4;
              eString = "Error adding vendor item";
            }
            break;
          case 3: //Package
            if (!addPackage(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID, locationUID)) {
              result = -5;
              eString = "Error adding package";
            }
            break;
          case 4: //Service
            if (!addService(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID)) {
              result = -6;
              eString = "Error adding service item";
            }
            break;
          case 5: //Tech
            // When the techCompliance default is on, the technician's certifications are checked
            // against the order's service code and cert code as of today before any task is added.
            if (globals.GetBoolean(dbDefaults["techCompliance"].ToString())) { 
              tcString = "";
              dbglobals.ValidateTechCerts(itemUID, dOrder["serviceCodeUID"].ToString(), dOrder["CertCodeUID"].ToString(), System.DateTime.Now.Date, out tcString); 
              // Only an empty answer, with no failed certification listed, counts as a pass. Any
              // other text is returned to the caller as the error message.
              tcResult = (tcString == "");
              if (!tcResult) { 
                eString = tcString;
                // A failed certification check reports -10 with the certification text from
                // ValidateTechCerts as eString, and tcResult stops addTech from running below.
                result = -10;
              }
            } 
            // When compliance is off, tcResult keeps its initial true and the tech is added
            // without a check.
            if (tcResult && !addTech(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID)) {
              result = -7;
              eString = "Error adding tech";
            }
            break;
          case 6: //Subcontractor
            // Subcontractors go through the same certification check as technicians, keyed by the
            // vendor UID in itemUID.
            if (globals.GetBoolean(dbDefaults["techCompliance"].ToString())) {
              tcString = "";
              dbglobals.ValidateTechCerts(itemUID, dOrder["serviceCodeUID"].ToString(), dOrder["CertCodeUID"].ToString(), System.DateTime.Now.Date, out tcString); 
              tcResult = (tcString == "");
              if (!tcResult) { 
                eString = tcString;
                result = -10;
              }
            }                                
            // Vendors are added through addTech too, so a subcontractor becomes a task row whose
            // tech UID is the vendor's UID. Only the error code and message differ from the tech
            // branch.
            if ( tcResult && !addTech(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID)) {
              result = -8;
              eString = "Error adding subcontractor";
            }
            break;
          case 7: //MatDetail
            // Serial-number rows are added with the location, so the hold placed by addMatDetail
            // can draw from the chosen location.
            if(!addMatDetail(dOrder, dItem, trueSubType, dupX, UserUID, out lineUID,locationUID)) { 
                result = -9;
                eString = "Error adding mat detail";
              }
              break;                      
      }
    } catch (Exception ex) {
      // The exception is logged with the call text and rethrown, so the SQL caller still gets the
      // error after the log entry is written.
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Counts candidates first and fetches a UID only when the total is exactly one. result is the
  /// number of matches, or -1 for an empty search, and eString carries the UID, so findAndAdd can
  /// use it directly.
  /// </summary>
  [SqlProcedure()]
  public static void findTheItem(String sString, out int result, out String eString, out int sType) {
    ///////////////////////////////////////////////////////////////////////
    //Returns
    // # = How many items found
    // 0 = None found
    // Found
    //  eString = UID of the item
    //  sType = item type
    ///////////////////////////////////////////////////////////////////////
    List<String> cString = new List<String>();
    DataTable dList = null;
    DataRow dItem = null;
    int tResult;
    // A trailing "%" makes every LIKE below a starts-with match. The one exception is empID, which
    // is compared with "=" against the search text itself (@p2) and so needs the exact text.
    String fUID = sString + "%";
    List<object> args = new List<object>();
    result = 0;
    eString = "";
    sType = 0;
    String fullCommand = "AddItem.findTheItem " + globals.QuotedStr(sString);

    try {
      // An empty search would match every row through the "%" pattern, so it is refused with -1
      // before any query runs.
      if (globals.IsEmpty(sString)) {
        result = -1;
        eString = "Empty search string";
        return;
      }
      // Builds one UNION ALL query that returns one count row per source table. Each row carries a
      // numeric sType literal, which is later cast to globals.tSubModule by findItemByType.
      cString.Add("Select count(UID) as sCount, 15 as sType");
      cString.Add("from inventory");
      cString.Add("where (name like @p1 or number like @p1 or mpartNum like @p1)");
      cString.Add("and isActive = 'true'");
      cString.Add("union all");
      // Vendor items count only when the inventory item they point to is active, which the join to
      // inventory enforces.
      cString.Add("select count(a.UID) as sCount, 56 as sType");
      cString.Add("from venditem a, inventory b");
      cString.Add("where (a.vPartNum like @p1 or a.lineNumber like @p1)");
      cString.Add("and a.itemuid = b.uid and b.isActive = 'true'");
      cString.Add("union all");
      cString.Add("select count(UID) as sCount, 16 as sType");
      cString.Add("from package");
      cString.Add("where (name like @p1 or lineNumber like @p1 or number like @p1)");
      cString.Add("and isActive = 'true'");
      cString.Add("union all");
      cString.Add("Select count(UID) as sCount, 40 as sType");
      cString.Add("from matDetail");
      // Serial rows match only while available is above zero, so stock that is fully used no
      // longer turns up in searches.
      cString.Add("where SerialNumber like @p1");
      cString.Add("and available> 0");
      cString.Add("union all");
      cString.Add("Select count(UID) as sCount, 32 as sType");
      cString.Add("from smpUser");
      // Technicians are matched on name prefix or exact employee ID, and only when they are active
      // techs not hidden on labour.
      cString.Add("where (name like @p1 or empID = @p2)");
      cString.Add("and isActive = 'true'");
      cString.Add("and isTech = 'true' and hideonlabor = 'false'");
      cString.Add("union all");
      cString.Add("Select count(UID) as sCount, 18 as sType");
      cString.Add("from vendor");
      cString.Add("where name like @p1");
      cString.Add("and isActive = 'true' and useAsTech = 'true'");
      cString.Add("union all");
      cString.Add("Select count(UID) as sCount, 17 as sType");
      cString.Add("from ServiceItem");
      cString.Add("where name like @p1");
      cString.Add("and isActive = 'true'");

      // The parameters are positional: @p1 gets the prefix pattern and @p2 the raw text.
      args.Add(fUID);
      args.Add(sString);
      dList = dbRoutines.getDataTable(globals.ListToString(cString), args);
      if (dList != null) {
        tResult = 0;
        // Adds up the counts over all tables and remembers the sType of any table that returned
        // exactly one match. Example: counts 0,1,0,0,0,0,0 give a total of 1 and the vendor-item
        // sType. Counts 1,0,0,0,1,0,0 give a total of 2, which is treated as ambiguous.
        foreach (DataRow dRow in dList.Rows) {
          tResult = tResult + globals.GetInt(dRow["sCount"].ToString());
          if (globals.GetInt(dRow["sCount"].ToString()) == 1) sType = globals.GetInt(dRow["sType"].ToString());
        }
        // A total of exactly one means a single row in a single table, so the sType kept above is
        // the right table for the second lookup.
        if (tResult == 1) {
          // findItemByType repeats that table's WHERE clause to get the actual UID. Its filters
          // must stay in step with the counting query, or the count and the fetch could disagree.
          dItem = findItemByType(sString, sType);
          result = 1;
          eString = globals.GetString(dItem["UID"].ToString());
          return;
        } else if (tResult > 1) {
          result = tResult;
          eString = "Multiple Items found";
          sType = 0;
          return;
        } else if (tResult == 0) {
          result = 0;
          eString = "No Items found";
          sType = 0;
          return;
        }
      } else {
        result = 0;
        eString = "No items found";
        sType = 0;
        return;
      }   
    } catch (Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Returns the first row matching the search text in the one table chosen by sType, using the
  /// same filters as findTheItem. A cast value with no matching case leaves the command list empty.
  /// </summary>
  private static DataRow findItemByType(String sString, int sType) {
    List<String> cString = new List<String>();
    DataRow dItem = null;
    String fUID = sString + "%";
    List<object> args = new List<object>();
    String fullCommand = "AddItem.findItemByType : parms = " + globals.QuotedStr(sString) + ", " + sType;

    try {
      // The numeric literals selected in findTheItem's count rows arrive here and are cast to the
      // enum, so each case must use the value its counting branch selects.
      switch((globals.tSubModule)sType) {
          case globals.tSubModule.tsInventory: //Inventory Item
            cString.Add("Select UID");
            cString.Add("from inventory");
            cString.Add("where (name like @p1 or number like @p1 or mpartNum like @p1)");
            cString.Add("and isActive = 'true'");
            break;
          case globals.tSubModule.tsVendItems: //Vendor Item
            cString.Add("select a.UID, 56 as sType");
            cString.Add("from venditem a, inventory b");
            cString.Add("where (a.vPartNum like @p1 or a.lineNumber like @p1)");
            cString.Add("and a.itemuid = b.uid and b.IsActive = 'true'");
            break;
          case globals.tSubModule.tsPackages: //Package
            cString.Add("select UID, 16 as sType");
            cString.Add("from package");
            cString.Add("where (name like @p1 or lineNumber like @p1 or number like @p1)");
            cString.Add("and isActive = 'true'");
            break;
          case globals.tSubModule.tsMatDetail: //MatDetail
            cString.Add("Select UID, 40 as sType");
            cString.Add("from matDetail");
            cString.Add("where SerialNumber like @p1");
            cString.Add("and available > 0");
            break;
          case globals.tSubModule.tsUserAdmin: //Tech (User)
            cString.Add("Select UID, 32 as sType");
            cString.Add("from smpUser");
            cString.Add("where (name like @p1 or empID = @p2)");
            cString.Add("and isActive = 'true' and isTech = 'true' and hideOnLabor = 'false'");
            break;
          case globals.tSubModule.tsVendors: //Subcontractors (vendors)
            cString.Add("Select UID, 18 as sType");
            cString.Add("from vendor");
            cString.Add("where name like @p1");
            cString.Add("and isActive = 'true' and useAsTech = 'true'");
            break;
          case globals.tSubModule.tsInvServices:
            cString.Add("Select UID, 17 as sType");
            cString.Add("from ServiceItem");
            cString.Add("where name like @p1");
            cString.Add("and isActive = 'true'");
            break;
      }
      // The same two positional parameters as the count query: the prefix pattern and the exact
      // text for empID.
      args.Add(fUID);
      args.Add(sString);
      dItem = dbRoutines.getDataRow(globals.ListToString(cString), args);
      return dItem;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// A barcode-style shortcut: resolve search text to a single item, then add one unit of it to the
  /// order. The result codes come from findTheItem when the search is not unique, otherwise from
  /// addItemToOrder.
  /// </summary>
  [SqlProcedure()]
  public static void findAndAdd(String sString, String orderUID, String userUID, out int result, out String eString,out String lineUID, string locationUID) {
    //Returns results of add item to order
    int iType = 0;
    result = 0;
    eString = "";
    lineUID = "";
    String fullCommand = "AddItem.findAndAdd : parms = " + globals.QuotedStr(sString) + ", " + globals.QuotedStr(orderUID) + ", " + globals.QuotedStr(userUID);
    try {
      // On success eString holds the found UID, not a message.
      findTheItem(sString, out result, out eString, out iType);
      // Anything other than exactly one match, including 0, -1 or a count above one, is returned
      // as it stands with findTheItem's message.
      if (result != 1) return;

      // The found UID in eString is passed by value as itemUID before eString is reused as an out
      // parameter, so the add sees the UID. Quantity 1 and oType 0 are fixed here, and getOrder's
      // reported subtype decides the target tables.
      addItemToOrder(eString, orderUID, userUID, 1, 0,out result, out eString, out lineUID,locationUID);
    } catch (Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// Looks the UID up in seven tables in a fixed order and stops at the first hit. A UID present in
  /// two tables is always treated as the earlier kind, for example inventory before vendor item.
  /// </summary>
  private static DataRow getItem(String itemUID, out int iType) {
    DataRow result = null;
    iType = -1;
    String fCommand = "addItem.GetItem "+globals.QuotedStr(itemUID);

    try {
      result = dbRoutines.getDataByUID("Inventory", itemUID);
      if (result != null) {
        iType = 1; //Inventory Item
        return result;
      }
      result = dbRoutines.getDataByUID("vendItem", itemUID);
      if (result != null) {
        iType = 2; //Vendor Item
        return result;
      }
      result = dbRoutines.getDataByUID("Package", itemUID);
      if (result != null) {
        iType = 3; //Package
        return result;
      }

      result = dbRoutines.getDataByUID("ServiceItem", itemUID);
      if (result != null) {
        iType = 4; //Predefined Service 
        return result;
      }

      // Users are checked before vendors, so a tech match (5) wins over a subcontractor match (6).
      result = dbRoutines.getDataByUID("SMPUser", itemUID);
      if (result != null) {
        iType = 5; //A Tech or someone that makes an hourly rate
        return result;
      }

      result = dbRoutines.getDataByUID("Vendor", itemUID);
      if (result != null) {
        iType = 6; //Subcontractor 
        return result;
      }
      // Serial-number detail rows are checked last and map to type 7, which addItemToOrder sends
      // to addMatDetail.
      result = dbRoutines.getDataByUID("MatDetail", itemUID);
      if (result != null) { 
        iType = 7; //Serial Number
        return result;
      }
    } catch (Exception ex) {
      dbglobals.writeELog(fCommand, ex.Message, ex);
      throw ex;
    }
    // Reached only when none of the seven tables has the UID. iType is still -1 here.
    return null;
  }
  /// <summary>
  /// Inserts one material row for an inventory item. When the row goes onto an install, service or
  /// invoice order it also places an allocation or just-in-time hold, and when the item has hours
  /// it can add labour. Returns false only when the insert itself fails; lineUID is the new row's
  /// UID.
  /// </summary>
  private static Boolean addItem(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID,out String lineUID, string locationUID) {
    Boolean itemResult = true;
    Decimal qty;
    String itemStrl = "";
    DataRow dItemStrl = null;
    string fLocationUID = "default";
    Boolean orderMat = false;
    string holdUID = "";
    // A quantity of 0 becomes 1, matching the caller's rule that 0 means a single unit.
    qty = dupX;
    if (qty == 0) qty = 1;
    lineUID = "";
    // fLocationUID starts as "default" and takes the caller's location when one is given. For
    // order materials an empty location is replaced later by the zone default.
    if (locationUID != "") fLocationUID = locationUID;

    Boolean result;
    string fullCommand = "addItem.AddItem " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID) + ", " + globals.QuotedStr(locationUID);

    try {
      // Reads the IgnoreLabor flag, which decides whether labour hours are added at the end.
      DataRow dDefaults = dbRoutines.GetDataRow("Select ignoreLabor, TaxMaterial from defaults");
      DataRow dCust = dbRoutines.getDataRow("Select matPriceLvl from Cust where UID = @p1", dOrder["CustUID"].ToString());
      // Maps the order subtype to its material table. Only install, service and invoice orders
      // write to OrderMat and set orderMat, which is what enables the inventory hold. Projects,
      // scheduled services and payments leave the table name empty.
      switch (oType) {
        case globals.tSubModule.tsInstall:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsService:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsInvoices:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsProposals:
          itemStrl = "PropMat";
          break;
        case globals.tSubModule.tsRecurOrder:
          itemStrl = "ROMat";
          break;
        case globals.tSubModule.tsRecurring:
          itemStrl = "RecurMat";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      // The new row is filled in layers: order columns, then item columns, then the explicit
      // assignments below. The later assignments win for the fields they set.
      dItemStrl = dbRoutines.NewRec(itemStrl, "AI");
      dbRoutines.CopyRec(dOrder, dItemStrl);
      dbRoutines.CopyRec(dItem, dItemStrl);
      // ItemUID is set from the inventory row's own UID so the material line points back at the
      // item.
      dItemStrl["ItemUID"] = dItem["UID"];
      // Uses the customer's material price level when it is a positive number, otherwise level 1.
      // Example: matPriceLvl 3 gives 3, while 0, blank or no customer row gives 1.
      if (dCust != null && globals.GetInt(dCust["MatPriceLvl"].ToString()) > 0) dItemStrl["PriceLevel"] = dCust["MatPriceLvl"];
      else dItemStrl["PriceLevel"] = 1;

      // Called after PriceLevel is set, so the initialiser sees the customer's level.
      OrderMat.InitMatFromInventory(dItemStrl);

      // OrderUID and the other fields below are set after the initialiser, so it cannot override
      // them.
      dItemStrl["OrderUID"] = dOrder["UID"];
      // Invoices store the invoice number as the line's order number.
      if (oType == globals.tSubModule.tsInvoices) dItemStrl["OrderNumber"] = dOrder["InvoiceNumber"];
      dItemStrl["Quantity"] = qty;
      dItemStrl["DateIn"] = System.DateTime.Now;
      // Proposals carry the customer name on the line. Recurring-order lines start today and
      // repeat monthly for a duration of 1.
      if (oType == globals.tSubModule.tsProposals) {
        dItemStrl["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dItemStrl["NextDate"] = System.DateTime.Now.Date;
        dItemStrl["Duration"] = 1;
        dItemStrl["Frequency"] = "Months";
        dItemStrl["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }

      try {
        dItemStrl["EditUID"] = UserUID;
        // Labour hours are the quantity times the item's hours per unit. Example: 4 units at 0.5
        // hours each give 2 hours.
        dItemStrl["TotalLaborHours"] = globals.GetDecimal(dItemStrl["Quantity"].ToString()) * globals.GetDecimal(dItemStrl["ItemHours"].ToString());
        dbRoutines.InsertRecord(dItemStrl, itemStrl);
      } catch {
        // An insert failure is turned into a false result rather than an exception, so
        // addItemToOrder reports -3 and the hold below is skipped.
        itemResult = false;
      }

      if (itemResult && orderMat) {
        // With no location from the caller, the default location for the order's zone and this
        // item is used.
        if(locationUID == "") fLocationUID = dbglobals.GetDefaultLocation(dOrder["ZoneUID"].ToString(), dItemStrl["ItemUID"].ToString());
        // Items flagged forceJit get a just-in-time hold status instead of an allocation from
        // stock. The hold's own result and UID are not used here.
        if (!globals.GetBoolean(dItemStrl["forceJit"].ToString())) { 
          MatLink.ApplyHold(globals.GetFloat(dItemStrl["Quantity"].ToString()), (int)globals.tMatLinkStatus.tMatAllocated, "", false, dItemStrl["UID"].ToString(), out result,out holdUID, fLocationUID, dOrder["ZoneUID"].ToString(), 0);
        } else { 
          MatLink.ApplyHold(globals.GetFloat(dItemStrl["Quantity"].ToString()), (int)globals.tMatLinkStatus.tMatJit, "", false, dItemStrl["UID"].ToString(), out result,out holdUID, fLocationUID, dOrder["ZoneUID"].ToString(), 0);
        } 
      }
      // Labour is added only when the item has hours per unit and the IgnoreLabor default is off.
      // It is added as one task row for the total hours.
      if (globals.GetDecimal(dItemStrl["ItemHours"].ToString()) > 0) {
        if (!globals.GetBoolean(dDefaults["IgnoreLabor"].ToString())) addLaborHours(dOrder,globals.GetDecimal(dItemStrl["TotalLaborHours"].ToString()),oType, UserUID);
      }
      lineUID = dItemStrl["UID"].ToString();
      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Works like addItem but for a vendor item: the material row records the vendor item in VItemUID
  /// and its Description as ItemDesc. It uses the same subtype mapping, price level, hold and
  /// labour rules, and the same return values.
  /// </summary>
  private static Boolean addVendItem(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID,out String lineUID,string locationUID) {
    Boolean itemResult = true;
    String itemStrl = "";
    DataRow dItemStrl = null;
    string fLocationUID = "default";
    Boolean orderMat = false;
    string holdUID = "";
    Boolean result;
    // A quantity of 0 becomes 1, as in the other builders.
    Decimal qty = dupX;
    if (qty == 0)
      qty = 1;
    lineUID = "";

    if (locationUID != "") fLocationUID = locationUID;

    string fullCommand = "addItem.AddVendItem " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID) + ", " + globals.QuotedStr(fLocationUID);

    try {
      DataRow dDefaults = dbRoutines.GetDataRow("Select ignoreLabor, TaxMaterial from defaults");
      DataRow dCust = dbRoutines.getDataRow("Select matPriceLvl from Cust where UID = @p1", dOrder["CustUID"].ToString());
      switch (oType) {
        case globals.tSubModule.tsInstall:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsService:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsInvoices:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsProposals:
          itemStrl = "PropMat";
          break;
        case globals.tSubModule.tsRecurOrder:
          itemStrl = "ROMat";
          break;
        case globals.tSubModule.tsRecurring:
          itemStrl = "RecurMat";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dItemStrl = dbRoutines.NewRec(itemStrl, "AI");
      dbRoutines.CopyRec(dOrder, dItemStrl);
      // VItemUID is set before the vendor item's columns are copied in, and ItemDesc after. The
      // vendor row's Description is what the line shows.
      dItemStrl["VItemUID"] = dItem["UID"];
      dbRoutines.CopyRec(dItem, dItemStrl);
      dItemStrl["ItemDesc"] = dItem["Description"];
      if (dCust != null && globals.GetInt(dCust["MatPriceLvl"].ToString()) > 0) dItemStrl["PriceLevel"] = dCust["MatPriceLvl"];
      else dItemStrl["PriceLevel"] = 1;

      OrderMat.InitMatFromInventory(dItemStrl);

      dItemStrl["OrderUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dItemStrl["OrderNumber"] = dOrder["InvoiceNumber"];
      dItemStrl["Quantity"] = qty;
      dItemStrl["DateIn"] = System.DateTime.Now;
      if (oType == globals.tSubModule.tsProposals) {
        dItemStrl["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dItemStrl["NextDate"] = System.DateTime.Now.Date;
        dItemStrl["Duration"] = 1;
        dItemStrl["Frequency"] = "Months";
        dItemStrl["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }

      try {
        dItemStrl["EditUID"] = UserUID;
        dItemStrl["TotalLaborHours"] = globals.GetDecimal(dItemStrl["Quantity"].ToString()) * globals.GetDecimal(dItemStrl["ItemHours"].ToString());
        // The row is initialised just before the insert. The insert failure path is the same as in
        // addItem.
        dbRoutines.Init(dItemStrl);
        dbRoutines.InsertRecord(dItemStrl, itemStrl);
      } catch {
        itemResult = false;
      }
      if (itemResult && orderMat) {
        // The default location is looked up by the line's ItemUID, which comes from the vendor
        // item's copied columns.
        if(locationUID == "") fLocationUID = dbglobals.GetDefaultLocation(dOrder["ZoneUID"].ToString(), dItemStrl["ItemUID"].ToString());
        if (!globals.GetBoolean(dItemStrl["forceJit"].ToString())) { 
          MatLink.ApplyHold(globals.GetFloat(dItemStrl["Quantity"].ToString()), (int)globals.tMatLinkStatus.tMatAllocated, "", false, dItemStrl["UID"].ToString(), out result,out holdUID, fLocationUID, dOrder["ZoneUID"].ToString(), 0);
        } else { 
          MatLink.ApplyHold(globals.GetFloat(dItemStrl["Quantity"].ToString()), (int)globals.tMatLinkStatus.tMatJit, "", false, dItemStrl["UID"].ToString(), out result,out holdUID, fLocationUID, dOrder["ZoneUID"].ToString(), 0);
        } 
      }
      if (globals.GetDecimal(dItemStrl["ItemHours"].ToString()) > 0) {
        if (!globals.GetBoolean(dDefaults["IgnoreLabor"].ToString())) addLaborHours(dOrder, globals.GetDecimal(dItemStrl["TotalLaborHours"].ToString()), oType, UserUID);
      }
      lineUID = dItemStrl["UID"].ToString();
      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Adds one task row holding a block of labour hours for the order. Used by the material builders
  /// when an item has hours. Any failure is logged and rethrown, so it reaches addItemToOrder's
  /// catch as an exception.
  /// </summary>
  private static void addLaborHours(DataRow dOrder, Decimal qty, globals.tSubModule oType, String UserUID) {
    String taskStr = "";
    DataRow dTaskStr = null;
    DataRow dDefaults = dbRoutines.GetDataRow("select * from defaults");
    // This flag is never changed, so the order's assignee check below always runs.
    Boolean takeDefaultAssignment = true;
    DataRow dCust = dbRoutines.getDataByUID("cust", dOrder["CustUID"].ToString());
    string fullCommand = "addItem.AddLaborHours " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + qty.ToString() + ", " + ((int)oType).ToString() + ", " + globals.QuotedStr(UserUID);
    try {
      // Maps the subtype to its task table the same way addTech does.
      switch (oType) {
        case globals.tSubModule.tsInstall:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsService:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsInvoices:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsProposals:
          taskStr = "Proptask";
          break;
        case globals.tSubModule.tsRecurOrder:
          taskStr = "ROTask";
          break;
        case globals.tSubModule.tsRecurring:
          taskStr = "RecurTask";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dTaskStr = dbRoutines.NewRec(taskStr, "AI");
      dbRoutines.CopyRec(dOrder, dTaskStr);
      dTaskStr["ORDERUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dTaskStr["OrderNumber"] = dOrder["InvoiceNumber"];
      dTaskStr["DATEIN"] = System.DateTime.Now;
      // The start time comes from the STARTTIME default, not the current clock.
      dTaskStr["TIMESTART"] = dDefaults["STARTTIME"];
      // The same total hours fill the scheduled, hours-per-day and dispatch fields.
      dTaskStr["ScheduledHours"] = qty;
      dTaskStr["DispatchHPD"] = qty;
      dTaskStr["DispatchHours"] = qty;
      dTaskStr["USECUSTOMRATES"] = dOrder["USECUSTRATES"];
      dTaskStr["ISLOCKED"] = false;
      // The task is first assigned to the acting user and then reassigned to the order's assignee
      // when the order has one. This replaces the TechUID set here.
      dTaskStr["TechUID"] = UserUID;
      if (takeDefaultAssignment) {
        if (!globals.IsEmpty(dOrder["ASSIGNEDTOUID"].ToString())) {
          dTaskStr["TECHUID"] = dOrder["ASSIGNEDTOUID"];
          dTaskStr["TECH"] = dOrder["ASSIGNEDTO"];
        }
      }
      // The customer-based initialiser runs after the tech and hours are set, and the proposal and
      // recurring fields are set after it.
      OrderTask.InitRec(dTaskStr, dCust);
      if (oType == globals.tSubModule.tsProposals) {
        dTaskStr["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dTaskStr["NextDate"] = System.DateTime.Now.Date;
        dTaskStr["Duration"] = 1;
        dTaskStr["Frequency"] = "Months";
        dTaskStr["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }
      dTaskStr["EditUID"] = UserUID;
      dbRoutines.Init(dTaskStr);
      dbRoutines.InsertRecord(dTaskStr, taskStr);
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Inserts a package header line and, for every subtype except recurring orders, expands the
  /// package into its materials, services, tasks and details through Package.AddMatPackItems.
  /// Returns false only when the header insert fails.
  /// </summary>
  private static Boolean addPackage(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID,out String lineUID, string locationUID) {
    Boolean itemResult = true;
    String itemStrl = "";
    DataRow dItemStrl = null;
    // Cleared only for recurring orders, which get the header line but no expanded contents.
    Boolean reservePackage = true;
    String detailStr = "";
    String packStr = "";
    String serviceStr = "";
    String taskStr = "";
    Boolean result;
    Decimal qty = dupX;
    if (qty == 0) qty = 1;
    lineUID = "";
    string fullCommand = "addItem.AddPackage " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID);

    try {
      DataRow dDefaults = dbRoutines.GetDataRow("Select TaxMaterial from defaults");
      DataRow dCust = dbRoutines.getDataRow("Select matPriceLvl from Cust where UID = @p1", dOrder["CustUID"].ToString());
      // Each subtype names five tables: header material, task, pack, service and detail. The
      // expansion writes its parts into the last four. Recurring orders set only the header table.
      switch (oType) {
        case globals.tSubModule.tsInstall:
          itemStrl = "OrderMat";
          taskStr = "OrderTask";
          packStr = "orderPack";
          serviceStr = "OrderServices";
          detailStr = "OrderDetail";
          break;
        case globals.tSubModule.tsService:
          itemStrl = "OrderMat";
          taskStr = "OrderTask";
          packStr = "orderPack";
          serviceStr = "OrderServices";
          detailStr = "OrderDetail";
          break;
        case globals.tSubModule.tsInvoices:
          itemStrl = "OrderMat";
          taskStr = "OrderTask";
          packStr = "orderPack";
          serviceStr = "OrderServices";
          detailStr = "OrderDetail";
          break;
        case globals.tSubModule.tsProposals:
          itemStrl = "PropMat";
          taskStr = "PropTask";
          packStr = "PropPack";
          serviceStr = "PropServices";
          detailStr = "PropDetail";
          break;
        case globals.tSubModule.tsRecurOrder:
          itemStrl = "ROMat";
          reservePackage = false;
          break;
        case globals.tSubModule.tsRecurring:
          itemStrl = "RecurMat";
          taskStr = "RecurTask";
          packStr = "RecurPack";
          serviceStr = "RecurServices";
          detailStr = "RecurDetail";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dItemStrl = dbRoutines.NewRec(itemStrl, "AI");
      dbRoutines.CopyRec(dOrder, dItemStrl);
      dbRoutines.CopyRec(dItem, dItemStrl);
      // Price level follows the same rule as addItem: the customer's level when positive, else 1.
      if (dCust != null && globals.GetInt(dCust["MatPriceLvl"].ToString()) > 0) dItemStrl["PriceLevel"] = dCust["MatPriceLvl"];
      else dItemStrl["PriceLevel"] = 1;
      dItemStrl["ItemUID"] = dItem["UID"];
      // Filled by the package initialiser rather than the inventory one, and before Quantity, so
      // the requested quantity is the final value.
      OrderMat.InitFromPackage(dItemStrl);
      dItemStrl["Quantity"] = qty;
      dItemStrl["OrderUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dItemStrl["OrderNumber"] = dOrder["InvoiceNumber"];
      dItemStrl["DateIn"] = System.DateTime.Now;
      // Marks the header line as broken out into package contents.
      dItemStrl["IsBreakout"] = true;

      if (oType == globals.tSubModule.tsProposals) {
        dItemStrl["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dItemStrl["NextDate"] = System.DateTime.Now.Date;
        dItemStrl["Duration"] = 1;
        dItemStrl["Frequency"] = "Months";
        dItemStrl["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }

      try {
        dItemStrl["EditUID"] = UserUID;
        dbRoutines.Init(dItemStrl);
        dbRoutines.InsertRecord(dItemStrl, itemStrl);
      } catch {
        itemResult = false;
      }
      // The expansion runs only after a successful header insert, with the header's quantity and
      // UID so the parts are tied to it. Its result flag is not checked here.
      if (itemResult && reservePackage) {
        Package.AddMatPackItems(itemStrl, packStr,serviceStr,taskStr,detailStr, globals.GetDecimal(dItemStrl["Quantity"].ToString()),true,false,false, dItemStrl["UID"].ToString(), out result,false,"", globals.GetString(dOrder["ZoneUID"].ToString()), 0);
      }
      // lineUID is the header row's UID, not the UIDs of any expanded parts.
      lineUID = dItemStrl["UID"].ToString();

      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Adds one labour task per unit of quantity for a user or vendor, each assigned to that UID with
  /// the default hours per day. lineUID returns every inserted task UID joined by ";".
  /// </summary>
  private static Boolean addTech(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID, out String lineUID) {
    Boolean itemResult = true;
    String taskStr = "";
    DataRow dTaskStr = null;
    String tString = "";
    lineUID = "";
    DataRow dDefaults = dbRoutines.GetDataRow("select * from defaults");
    DataRow dCust = dbRoutines.getDataByUID("cust", dOrder["CustUID"].ToString());
    // A quantity of 0 becomes 1, so at least one task is created.
    Decimal qty =  dupX;
    if (qty == 0) qty = 1;
    string fullCommand = "addItem.AddTech " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID);

    try {
      switch (oType) {
        case globals.tSubModule.tsInstall:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsService:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsInvoices:
          taskStr = "OrderTask";
          break;
        case globals.tSubModule.tsProposals:
          taskStr = "Proptask";
          break;
        case globals.tSubModule.tsRecurOrder:
          taskStr = "ROTask";
          break;
        case globals.tSubModule.tsRecurring:
          taskStr = "RecurTask";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dTaskStr = dbRoutines.NewRec(taskStr, "AI");
      dbRoutines.CopyRec(dOrder, dTaskStr);
      dTaskStr["ORDERUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dTaskStr["OrderNumber"] = dOrder["InvoiceNumber"];
      // DATEIN is today's date with no time, while TIMESTART uses the current date and time.
      dTaskStr["DATEIN"] = System.DateTime.Now.Date;
      dTaskStr["TIMESTART"] = System.DateTime.Now;
      // Hours come from the TechHPD default, not from the quantity, which sets the number of task
      // rows.
      dTaskStr["ScheduledHours"] = dDefaults["TechHPD"];
      dTaskStr["DispatchHPD"] = dDefaults["TechHPD"];
      dTaskStr["DispatchHours"] = dDefaults["TechHPD"];
      // Custom rates are copied from the order only for service, install and invoice orders.
      if (oType == globals.tSubModule.tsService || oType == globals.tSubModule.tsInstall || oType == globals.tSubModule.tsInvoices) dTaskStr["USECUSTOMRATES"] = dOrder["USECUSTRATES"];
      dTaskStr["ISLOCKED"] = false;
      // The added user's or vendor's UID becomes the task's tech.
      dTaskStr["TECHUID"] = dItem["UID"];
      OrderTask.InitRec(dTaskStr, dCust);
      if (oType == globals.tSubModule.tsProposals) {
        dTaskStr["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dTaskStr["NextDate"] = System.DateTime.Now.Date;
        dTaskStr["Duration"] = 1;
        dTaskStr["Frequency"] = "Months";
        dTaskStr["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }
      try {
      dTaskStr["EditUID"] = UserUID;
      // Runs while i is below the decimal quantity, so fractional amounts round up. Example: 2.5
      // gives passes 0, 1 and 2, which is three tasks.
      for (int i = 0; i < qty; i++) { 
        dbRoutines.Init(dTaskStr);
        // The UID is read after Init and before the insert. Example: three passes give "u1;u2;u3".
        lineUID = lineUID + tString + dTaskStr["UID"].ToString();
        tString = ";";
        dbRoutines.InsertRecord(dTaskStr, taskStr);
        // Each later pass reuses the same row with a fresh UID. Its DateIn is what this pass sets,
        // so for three tasks the dates are today, today and tomorrow.
        dTaskStr["UID"] = globals.GetNewUID("AI");
        dTaskStr["DateIn"] = System.DateTime.Now.Date.AddDays(i);
      }
      } catch {
        // A failure partway through leaves any tasks already inserted in place, and their UIDs
        // remain in lineUID.
        itemResult = false;
      }
      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Inserts one service line that points at the predefined service item through ServiceUID.
  /// Returns false only when the insert fails; lineUID is the new row's UID.
  /// </summary>
  private static Boolean addService(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID,out String lineUID) {
    Boolean itemResult = true;
    String serviceStr = "";
    DataRow dServiceStr = null;
    DataRow dDefaults = dbRoutines.GetDataRow("select * from defaults");
    DataRow dCust = dbRoutines.getDataByUID("cust", dOrder["CustUID"].ToString());
    lineUID = "";
    Decimal qty = dupX;
    if (qty == 0) qty = 1;
    string fullCommand = "addItem.AddService " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID);
    try {
      switch (oType) {
        case globals.tSubModule.tsInstall:
          serviceStr = "OrderServices";
          break;
        case globals.tSubModule.tsService:
          serviceStr = "OrderServices";
          break;
        case globals.tSubModule.tsInvoices:
          serviceStr = "OrderServices";
          break;
        case globals.tSubModule.tsProposals:
          serviceStr = "PropServices";
          break;
        case globals.tSubModule.tsRecurOrder:
          serviceStr = "ROServices";
          break;
        case globals.tSubModule.tsRecurring:
          serviceStr = "RecurServices";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dServiceStr = dbRoutines.NewRec(serviceStr, "AI");
      dbRoutines.CopyRec(dOrder, dServiceStr);
      dServiceStr["ORDERUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dServiceStr["OrderNumber"] = dOrder["InvoiceNumber"];
      dServiceStr["DATEIN"] = System.DateTime.Now;
      dServiceStr["ServiceUID"] = dItem["UID"];
      // The service initialiser runs after ServiceUID is set, so it can use the service record,
      // and before Quantity, so the requested quantity is kept.
      OrderService.InitRec(dServiceStr);
      dServiceStr["Quantity"] = qty;
      if (oType == globals.tSubModule.tsProposals) {
        dServiceStr["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dServiceStr["NextDate"] = System.DateTime.Now.Date;
        dServiceStr["Duration"] = 1;
        dServiceStr["Frequency"] = "Months";
        dServiceStr["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }
      try {
        dServiceStr["EditUID"] = UserUID;
        dbRoutines.Init(dServiceStr);
        dbRoutines.InsertRecord(dServiceStr, serviceStr);
      } catch {
        itemResult = false;
      }
      // lineUID is set even when the insert failed. The caller relies on the false return, not on
      // an empty UID.
      lineUID = dServiceStr["UID"].ToString();
      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Fills an existing order with customer data and default terms and export flags, then saves it.
  /// Returns -1 when no customer or lead matches and -2 when the order is missing.
  /// </summary>
  [SqlProcedure()]
  public static void initOrder(String oUID, String cUID, out int result, out String eString) {
    result = 0;
    eString = "OK";
    Boolean isLead = false;
    String orderStr = "";
    string fullCommand = "addItem.initOrder " + globals.QuotedStr(oUID) + ", " + globals.QuotedStr(cUID);

    try {
      globals.tSubModule oType = globals.tSubModule.tsDummy;
      // getOrder is called with tsDummy so it reports the order's real subtype, which picks the
      // table name and every type-specific rule below.
      DataRow dOrder = dbglobals.getOrder(oUID, globals.tSubModule.tsDummy, out oType);
      DataRow dCust = dbRoutines.getDataByUID("Cust", cUID);
      DataRow dCustDef = dbRoutines.GetDataRow("Select * from CustDefaults");
      DataRow dDef = dbRoutines.GetDataRow("Select dExportProposal, dExportInvoice, dExportBill, dExportInvPO, DefPrint, DefEmail from defaults");
      switch (oType) {
        case globals.tSubModule.tsInstall:
          orderStr = "Install";
          break;
        case globals.tSubModule.tsInvoices:
          orderStr = "Invoice";
          break;
        case globals.tSubModule.tsProposals:
          orderStr = "Proposal";
          break;
        case globals.tSubModule.tsService:
          orderStr = "Service";
          break;
        case globals.tSubModule.tsRecurOrder:
          orderStr = "ROOrder";
          break;
        case globals.tSubModule.tsRecurring:
          orderStr = "Recurring";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      // Proposals may belong to a sales lead instead of a customer, so a UID not found in Cust is
      // tried in Sales and flagged as a lead.
      if (oType == globals.tSubModule.tsProposals && dCust == null) {
        dCust = dbRoutines.getDataByUID("Sales", cUID);
        isLead = true;
      }
      // Both rows are needed. The customer check is made first, so when both are missing the
      // result is -1.
      if (dOrder != null && dCust != null) {
        dbRoutines.CopyRec(dCust, dOrder);
        dOrder["CustUID"] = dCust["UID"];
        // Non-proposal orders store the customer name in CustName. Lead proposals use the lead's
        // company as Name, and customer proposals keep the copied columns.
        if (!(oType == globals.tSubModule.tsProposals)) {
          dOrder["CustName"] = dCust["Name"];
        } else if (isLead) dOrder["Name"] = dCust["Company"];
        // Recurring orders never receive default terms. Other orders get them only when no term is
        // set yet, and the tax-exempt flag is copied only in that same case.
        if (!(oType == globals.tSubModule.tsRecurOrder)) { 
          if (globals.IsEmpty(dOrder["TERMUID"].ToString())) {
            dOrder["TERMUID"] = dCustDef["TERMUID"];
            dOrder["TERMS"] = dCustDef["TERMS"];
            dOrder["TaxExempt"] = dCust["QBNonTaxed"];          
          }
        }
        // Export and delivery flags come from the defaults: proposals get one export flag,
        // invoices get all five.
        if (oType == globals.tSubModule.tsProposals) dOrder["qbExport"] = dDef["dExportProposal"];
        if (oType == globals.tSubModule.tsInvoices) {
          dOrder["qbExport"] = dDef["dExportInvoice"];
          dOrder["QBBillExport"] = dDef["dExportBill"];
          dOrder["QBPOExport"] = dDef["DExportInvPO"];
          dOrder["ToBePrinted"] = dDef["DefPrint"];
          dOrder["ToBeEmail"] = dDef["DefEmail"];
        }
        // The order is initialised and saved as a whole record under the table named for its
        // subtype. After that, custom fields are created and copied from the customer or the lead.
        dOrder = dbRoutines.Init(dOrder);
        dbRoutines.UpdateFullRec(dOrder,orderStr);
        dbglobals.newCustom(oType, dOrder);
        if (!isLead) dbglobals.CopyCustoms(globals.tSubModule.tsCustomer, oType, dCust["UID"].ToString(), dOrder["UID"].ToString());
        else dbglobals.CopyCustoms(globals.tSubModule.tsLeads, oType, dCust["UID"].ToString(), dOrder["UID"].ToString());
      }
      else if (dCust == null) {
        eString = "Customer not found";
        result = -1;
      } else if (dOrder == null) {
        eString = "Order record not found";
        result = -2;
      }
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Adds one serial-number stock row as a material line. It follows addItem's price, subtype and
  /// labour rules, but it places an on-hold status tied to that specific detail row instead of an
  /// allocation.
  /// </summary>
  private static Boolean addMatDetail(DataRow dOrder, DataRow dItem, globals.tSubModule oType, Decimal dupX, String UserUID, out String lineUID, string locationUID) {
    Boolean itemResult = true;
    Decimal qty;
    String itemStrl = "";
    DataRow dItemStrl = null;
    string fLocationUID = "default";
    Boolean orderMat = false;
    string holdUID = "";
    qty = dupX;
    if (qty == 0) qty = 1;
    lineUID = "";

    if (locationUID != "") fLocationUID = locationUID;
    Boolean result;
    string fullCommand = "addItem.AddMatDetail " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dItem["UID"].ToString()) + ", " + ((int)oType).ToString() + ", " + dupX.ToString() + ", " + globals.QuotedStr(UserUID) + ", " + globals.QuotedStr(fLocationUID);

    try {
      DataRow dDefaults = dbRoutines.GetDataRow("Select ignoreLabor, TaxMaterial from defaults");
      DataRow dCust = dbRoutines.getDataRow("Select matPriceLvl from Cust where UID = @p1", dOrder["CustUID"].ToString());
      switch (oType) {
        case globals.tSubModule.tsInstall:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsService:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsInvoices:
          itemStrl = "OrderMat";
          orderMat = true;
          break;
        case globals.tSubModule.tsProposals:
          itemStrl = "PropMat";
          break;
        case globals.tSubModule.tsRecurOrder:
          itemStrl = "ROMat";
          break;
        case globals.tSubModule.tsRecurring:
          itemStrl = "RecurMat";
          break;
        case globals.tSubModule.tsProjects:
          break;
        case globals.tSubModule.tsScheduledService:
          break;
        case globals.tSubModule.tsPayments:
          break;
      }
      dItemStrl = dbRoutines.NewRec(itemStrl, "AI");
      dbRoutines.CopyRec(dOrder, dItemStrl);
      dbRoutines.CopyRec(dItem, dItemStrl);
      if (dCust != null && globals.GetInt(dCust["MatPriceLvl"].ToString()) > 0) dItemStrl["PriceLevel"] = dCust["MatPriceLvl"];
      else dItemStrl["PriceLevel"] = 1;

      OrderMat.InitMatFromInventory(dItemStrl);

      dItemStrl["OrderUID"] = dOrder["UID"];
      if (oType == globals.tSubModule.tsInvoices) dItemStrl["OrderNumber"] = dOrder["InvoiceNumber"];
      // Quantity is always 1 for a serial-number row, whatever the caller asked for.
      dItemStrl["Quantity"] = 1;
      dItemStrl["DateIn"] = System.DateTime.Now;
      if (oType == globals.tSubModule.tsProposals) {
        dItemStrl["CustName"] = dOrder["Name"];
      } else if (oType == globals.tSubModule.tsRecurOrder) {
        dItemStrl["NextDate"] = System.DateTime.Now.Date;
        dItemStrl["Duration"] = 1;
        dItemStrl["Frequency"] = "Months";
        dItemStrl["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
      }
      try {
        dItemStrl["EditUID"] = UserUID;
        dItemStrl["TotalLaborHours"] = globals.GetDecimal(dItemStrl["Quantity"].ToString()) * globals.GetDecimal(dItemStrl["ItemHours"].ToString());
        dbRoutines.InsertRecord(dItemStrl, itemStrl);
      } catch {
        itemResult = false;
      }
      if (itemResult && orderMat) {
        if(locationUID == "") fLocationUID = dbglobals.GetDefaultLocation(dOrder["ZoneUID"].ToString(), dItemStrl["ItemUID"].ToString());
        // The detail row's UID is passed so the hold is placed on that exact serial unit, with the
        // on-hold status, at the chosen or default location.
        MatLink.ApplyHold(globals.GetFloat(dItemStrl["Quantity"].ToString()), (int)globals.tMatLinkStatus.tMatOnHold, dItem["UID"].ToString(), false, dItemStrl["UID"].ToString(), out result,out holdUID, fLocationUID, dOrder["ZoneUID"].ToString(), 0);
      }
      // Labour uses the same rule as addItem: hours per unit above zero and IgnoreLabor off.
      // Because quantity is 1, the total equals the item's hours.
      if (globals.GetDecimal(dItemStrl["ItemHours"].ToString()) > 0) {
        if (!globals.GetBoolean(dDefaults["IgnoreLabor"].ToString())) addLaborHours(dOrder, globals.GetDecimal(dItemStrl["TotalLaborHours"].ToString()), oType, UserUID);
      }
      lineUID = dItemStrl["UID"].ToString();
      return itemResult;
    } catch (System.Exception ex) {
      dbglobals.writeELog(fullCommand, ex.Message, ex);
      throw ex;
    }
  }
};
