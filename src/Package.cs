/*
 * Keeps package totals and package-derived order lines consistent from SQL Server CLR code. Two
 * triggers react to data changes. Deleting a package removes its PackItem rows and custom values.
 * Any PackItem change touches the parent package row, so the Package trigger recomputes sumCost
 * and sumRetail through udpatePackageTotals and getPackageTotals. AddMatPackItems and
 * ReserveMatPackItems expand an ordered package into child order rows: each PackItem becomes a
 * task, a service, or a material break-out built by AddOrderMatItem and held through MatLink. Each
 * method but CheckTableName records its arguments in sProc, logs any error with them and rethrows
 * it.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class Package
{
    /// <summary>
    /// Registered for update and delete on Package. On delete, the package's children are removed.
    /// On update, totals are refreshed, but only for packages whose Generate flag is set.
    /// </summary>
    [SqlTrigger(Name="PackageUpdate",Target="Package",Event="FOR UPDATE, DELETE")]
    public static void PackageUpdate()
    {
      string dTable = "package";
      // Identifies the call in the error log; the trailing space separates it from the message
      // text.
      string sProc = "Package.packageUpdate ";
      try {
          if (SqlContext.TriggerContext.TriggerAction == TriggerAction.Delete) {
              // The deleted set can be null, so the loop is guarded; each listed UID is then
              // fetched again as a full deleted row through GetDeletedRow.
              DataSet dDataSet = dbRoutines.GetDeletedDataSet(dTable);
              if (dDataSet != null)
                  foreach (DataRow eTemp in dDataSet.Tables["Table"].Rows) {
                      DataRow dRow = dbRoutines.GetDeletedRow(eTemp["UID"].ToString(), dTable);
                      // PackItem rows are removed by their PackUID, so every item of the deleted
                      // package goes, however many there are.
                      string pCmd = "Delete from PackItem where PackUID = @p1";
                      dbRoutines.execQuery(pCmd,dRow["UID"]);
                      // Custom values stored for the package under the packages sub-module are
                      // cleared with the same UID.
                      dbglobals.DeleteCustoms(globals.tSubModule.tsPackages, dRow["UID"].ToString());
                  }
          }
          else if (SqlContext.TriggerContext.TriggerAction == TriggerAction.Update || SqlContext.TriggerContext.TriggerAction == TriggerAction.Insert) {
              DataSet dData = dbRoutines.GetInsertedDataSet(dTable);
              // Each inserted or updated package row is re-read by UID so that its Generate flag
              // can be tested.
              foreach (DataRow eRow in dData.Tables["Table"].Rows) {
                  DataRow dRow = dbRoutines.GetInsertedRow(eRow["UID"].ToString(), dTable);
                  // Only generated packages get their sums recalculated; other packages keep the
                  // totals they hold.
                  if (globals.GetBoolean(dRow["Generate"].ToString()))
                      udpatePackageTotals(dRow["UID"].ToString());
              }
          }
      }
      catch (Exception eError) {
          // The error is logged with sProc and then rethrown, so it still reaches the statement
          // that fired the trigger.
          dbglobals.writeELog(sProc, eError.Message, eError);
          throw eError;
      }
    }

    /// <summary>
    /// Registered for insert, update and delete on PackItem. A change to any item propagates to its
    /// parent package so that the package totals can be rebuilt.
    /// </summary>
    [SqlTrigger(Name="PackItemUpdate",Target="PackItem",Event="FOR INSERT, UPDATE, DELETE")]
    public static void PackItemUpdate()
    {
      string dTable = "PackItem";
      string sProc = "Package.packItemUpdate ";
      try {
          if (SqlContext.TriggerContext.TriggerAction == TriggerAction.Delete) {
              DataSet dDataSet = dbRoutines.GetDeletedDataSet(dTable);
              if (dDataSet != null)
                  foreach (DataRow eTemp in dDataSet.Tables["Table"].Rows) {
                      DataRow dRow = dbRoutines.GetDeletedRow(eTemp["UID"].ToString(), dTable);
                      // Setting UID to itself changes no data but is an UPDATE on package, which
                      // fires the PackageUpdate trigger for the parent. That trigger decides from
                      // Generate whether to recompute.
                      dbRoutines.execQuery("update package set UID = UID where UID = @p1", dRow["PackUID"]);
                  }
          }
          else if (SqlContext.TriggerContext.TriggerAction == TriggerAction.Update || SqlContext.TriggerContext.TriggerAction == TriggerAction.Insert) {
              DataSet dData = dbRoutines.GetInsertedDataSet(dTable);
              foreach (DataRow eRow in dData.Tables["Table"].Rows) {
                  DataRow dRow = dbRoutines.GetInsertedRow(eRow["UID"].ToString(), dTable);
                  // Here the Generate test sits in the WHERE clause, so only generated parents are
                  // touched and fire PackageUpdate.
                  dbRoutines.execQuery("update package set UID = UID where generate = 'true' and UID = @p1", dRow["PackUID"]);
              }
          }
      }
      catch (Exception eError) {
          dbglobals.writeELog(sProc, eError.Message, eError);
          throw eError;
      }
    }

    /// <summary>
    /// Sums the cost and retail of a package's items, each multiplied by its quantity. Both out
    /// values stay 0 when the package UID is not found. Example: items (qty 2, cost 5, retail 8)
    /// and (qty 1, cost 10, retail 15) give cost 20 and, for a generated package, price 31.
    /// </summary>
    public static void getPackageTotals(string aUID, out decimal cost, out decimal price, string pLevel)
    {
        DataRow dItem = null;
        DataSet pItems = null;
        decimal tCost = 0;
        decimal tPrice = 0;
        DataRow iItem = null;
        DataRow sItem = null;
        DataRow vItem = null;
        cost = 0;
        price = 0;
        // Built before the try so the log entry names the package and price level even when the
        // first query fails.
        string sProc = "Package.getPackageTotals " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(pLevel);
        try {
            dItem = dbRoutines.getDataByUID("Package",aUID);
            if (dItem != null) {
                pItems = dbRoutines.getDataSet("Select * from packitem where packuid = @p1",aUID);
                foreach (DataRow eTemp in pItems.Tables["Table"].Rows) {
                    {
                        // The item source is chosen in order: a non-empty vitemUID reads vendItem;
                        // otherwise a non-labor item reads inventory; labor reads serviceItem.
                        if (!globals.IsEmpty(eTemp["vitemUID"].ToString())) {
                            vItem = dbRoutines.getDataRow("Select cost, retail from vendItem where UID = @p1", eTemp["VItemUID"]);
                            if (vItem != null) {
                                // GetCurrency reads the stored price and GetDecimal the PackItem
                                // quantity. A missing vendor row adds nothing rather than failing.
                                tCost = tCost + (globals.GetCurrency(vItem["COST"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                                tPrice = tPrice + (globals.GetCurrency(vItem["Retail"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                            }
                        }
                        else if (!globals.GetBoolean(eTemp["ISLABOR"].ToString())) {
                            // Inventory keeps its list price in Retail1, unlike vendItem and
                            // serviceItem, which use Retail.
                            iItem = dbRoutines.getDataRow("Select Cost, Retail1 from inventory where UID = @p1", eTemp["ItemUID"]);
                            if (iItem != null) {
                                tCost = tCost + (globals.GetCurrency(iItem["COST"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                                tPrice = tPrice + (globals.GetCurrency(iItem["Retail1"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                            }
                        } else {
                            sItem = dbRoutines.getDataRow("Select Cost, Retail from serviceItem where UID = @p1", eTemp["ItemUID"]);
                            if (sItem != null) {
                                tCost = tCost + (globals.GetCurrency(sItem["COST"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                                tPrice = tPrice + (globals.GetCurrency(sItem["Retail"].ToString()) * globals.GetDecimal(eTemp["QUANTITY"].ToString()));
                            }
                        }
                    }
                }
                // Cost is always the summed item cost; only price depends on the Generate flag.
                cost = tCost;
                if (globals.GetBoolean(dItem["Generate"]))
                    price = tPrice;
                else {
                    // A blank or "0" level maps to level 1. The column name is built from the
                    // level, so level "3" reads Retail3 and the default reads Retail1.
                    if (pLevel == "" || pLevel == "0")
                        pLevel = "1";
                    price = globals.GetDecimal(dItem["Retail" + pLevel]);
                }
            }
        }
        catch (Exception eError) {
        dbglobals.writeELog(sProc, eError.Message, eError);
        throw eError;
        }
    }

    /// <summary>
    /// Recomputes and stores a package's sumCost and sumRetail, and refreshes its class names from
    /// the Classes table by ClassUID.
    /// </summary>
    [SqlProcedure]
    static void udpatePackageTotals(string aUID)
    {
      decimal Cost = 0;
      decimal Price = 0;
      string sProc = "Package.updatePackageTotals " + globals.QuotedStr(aUID);
      try {
        // Only the columns written back are selected, plus UID and ClassUID, which are needed to
        // locate the row and look up the class names.
        DataRow Temp = dbRoutines.getDataRow("Select UID, sumCost, sumRetail, Class, classUID, FullClassName from package where uid = @p1",aUID);
        // An empty level is passed, which getPackageTotals maps to Retail1 for non-generated
        // packages. Packages reached through the trigger are generated, so they get the summed
        // retail.
        getPackageTotals(aUID,out Cost, out Price, "");
        Temp["sumCost"] = Cost;
        Temp["sumRetail"] = Price;
        Temp["FullClassName"] = dbglobals.GetFullNameByUID("Classes",globals.GetString(Temp["ClassUID"]));
        Temp["Class"] = dbglobals.GetNameByUID("Classes",globals.GetString(Temp["ClassUID"]));
        // The semicolon list limits the update to these four columns.
        dbRoutines.UpdateTable(Temp,"Package", "sumCost;sumRetail;fullClassName;Class");
      }
      catch (Exception eError) {
        dbglobals.writeELog(sProc, eError.Message, eError);
        throw eError;
      }
    }

    /// <summary>
    /// Expands a package line of an order into child rows. Each task or labor PackItem is always
    /// added. Material PackItems are broken out only when DoUpdate is true. result becomes true
    /// only when both the order row and its package are found.
    /// </summary>
    [SqlProcedure]
    public static void AddMatPackItems(string oTable, string pTable, string sTable, string tTable, string dTable, decimal pQty, bool DoUpdate, bool IsProposal, bool IsInvoice, string dUID, out bool result, bool DoMatView, string mvTableName, string ZoneUID, decimal iCount)
    {
        string PackDetail;
        bool doBreak, asGroup, packCost;
        DataRow oRow = null;
        DataSet pItems;
        DataRow tRow = null;
        long dRecUID = 0;
        DataRow dRow = null;
        string sProc = "Package.AddMatPackItems " + globals.QuotedStr(oTable) + ", " +
            globals.QuotedStr(pTable) + ", " + globals.QuotedStr(sTable) + ", " +
            globals.QuotedStr(tTable) + ", " + globals.QuotedStr(dTable) + ", " + pQty.ToString() + ", " +
            globals.QuotedStr(DoUpdate.ToString()) + ", " + globals.QuotedStr(IsProposal.ToString()) + ", " +
            globals.QuotedStr(IsInvoice.ToString()) + ", " + globals.QuotedStr(dUID) + ", " +
            globals.QuotedStr(DoMatView.ToString()) + ", " + globals.QuotedStr(mvTableName) + ", " +
            globals.QuotedStr(ZoneUID) + ", " + iCount.ToString();
        try {
            // dUID selects the order line in oTable. Its OrderDetailUID links to the detail row in
            // dTable, and its ItemUID is the package UID.
            oRow = dbRoutines.getDataByUID(oTable,dUID);
            result = false;
            if (oRow != null) {
                // dTable is a table name placed into the SQL text, so it passes CheckTableName
                // first. Only the UID value goes in as a parameter.
                dRow = dbRoutines.getDataRow("Select RecUID from " + CheckTableName(dTable) + " where UID = @p1",oRow["OrderDetailUID"]);
                // The parent detail row's RecUID becomes dParentRecUID on every child row created
                // below.
                dRecUID = globals.GetLongInt(dRow["RecUID"].ToString());
                asGroup = globals.GetBoolean(oRow["AsGroup"].ToString());
                doBreak = globals.GetBoolean(oRow["ISBREAKOUT"].ToString());
                packCost = globals.GetBoolean(oRow["CostAsPackage"].ToString());
                tRow = dbRoutines.getDataByUID("Package",globals.GetString(oRow["ItemUID"].ToString()));
                if (tRow != null) {
                    PackDetail = oRow["UID"].ToString();
                    pItems = dbRoutines.getDataSet("Select * from PackItem where PackUID = @p1",tRow["UID"]);
                    foreach (DataRow qRow in pItems.Tables["Table"].Rows) {
                        // IsTask is tested before isLabor, so a PackItem flagged as both becomes a
                        // labor task in tTable.
                        if (globals.GetBoolean(qRow["IsTask"].ToString()))
                            AddPackLabor(tTable, oRow, qRow, asGroup, dRecUID, packCost);
                        else if (globals.GetBoolean(qRow["isLabor"].ToString()))
                            AddPackService(sTable, oRow, qRow, asGroup, dRecUID, packCost);
                        else {
                            if (DoUpdate)
                                ProcessMatBreak(oTable, oRow, DoUpdate, IsProposal, IsInvoice, qRow, ZoneUID,dRecUID, iCount);
                        }
                    }
                    // When the package is not charged as a group, the parent detail row becomes a
                    // subtotal line. Both branches leave it visible in print.
                    if (!asGroup)
                        dbRoutines.execQuery("Update " + CheckTableName(dTable) + " set isSubTotal = 'true', printhide = 'false' where UID = @p1",oRow["OrderDetailUID"]);
                    else
                        dbRoutines.execQuery("Update " + CheckTableName(dTable) + " set isSubTotal = 'false', printhide = 'false' where UID = @p1",oRow["OrderDetailUID"]);
                    result = true;
                }
            }
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Same expansion as AddMatPackItems, but materials go through ReserveMatBreak, which takes
    /// locationUID. An empty locationUID falls back to the zone's default location for each item.
    /// </summary>
    [SqlProcedure]
    public static void ReserveMatPackItems(string oTable, string pTable, string sTable, string tTable, string dTable, decimal pQty, bool DoUpdate, bool IsProposal, bool IsInvoice, string dUID, out bool result, bool DoMatView, string mvTableName, string ZoneUID, decimal iCount, string locationUID)
    {
        string PackDetail;
        bool doBreak, asGroup, packCost;
        DataRow oRow = null;
        DataSet pItems;
        DataRow tRow = null;
        long dRecUID = 0;
        DataRow dRow = null;
        string sProc = "Package.ReserveMatPackItems " + globals.QuotedStr(oTable) + ", " +
            globals.QuotedStr(pTable) + ", " + globals.QuotedStr(sTable) + ", " +
            globals.QuotedStr(tTable) + ", " + globals.QuotedStr(dTable) + ", " + pQty.ToString() + ", " +
            globals.QuotedStr(DoUpdate.ToString()) + ", " + globals.QuotedStr(IsProposal.ToString()) + ", " +
            globals.QuotedStr(IsInvoice.ToString()) + ", " + globals.QuotedStr(dUID) + ", " +
            globals.QuotedStr(DoMatView.ToString()) + ", " + globals.QuotedStr(mvTableName) + ", " +
            globals.QuotedStr(ZoneUID) + ", " + iCount.ToString() + ", " + globals.QuotedStr(locationUID);
        try {
            oRow = dbRoutines.getDataByUID(oTable,dUID);
            result = false;
            if (oRow != null) {
                // The table name is checked before it is concatenated into the query, as in
                // AddMatPackItems.
                dRow = dbRoutines.getDataRow("Select RecUID from " + CheckTableName(dTable) + " where UID = @p1",oRow["OrderDetailUID"]);
                dRecUID = globals.GetLongInt(dRow["RecUID"].ToString());
                asGroup = globals.GetBoolean(oRow["AsGroup"].ToString());
                doBreak = globals.GetBoolean(oRow["ISBREAKOUT"].ToString());
                packCost = globals.GetBoolean(oRow["CostAsPackage"].ToString());
                tRow = dbRoutines.getDataByUID("Package",globals.GetString(oRow["ItemUID"].ToString()));
                if (tRow != null) {
                    PackDetail = oRow["UID"].ToString();
                    pItems = dbRoutines.getDataSet("Select * from PackItem where PackUID = @p1",tRow["UID"]);
                    foreach (DataRow qRow in pItems.Tables["Table"].Rows) {
                        if (globals.GetBoolean(qRow["IsTask"].ToString()))
                            AddPackLabor(tTable, oRow, qRow, asGroup, dRecUID, packCost);
                        else if (globals.GetBoolean(qRow["isLabor"].ToString()))
                            AddPackService(sTable, oRow, qRow, asGroup, dRecUID, packCost);
                        else {
                            // Task and labor items are added regardless of DoUpdate; only material
                            // reservations are skipped when it is false.
                            if (DoUpdate)
                                ReserveMatBreak(oTable, oRow, DoUpdate, IsProposal, IsInvoice, qRow, ZoneUID, dRecUID, iCount, locationUID);
                        }
                    }
                    if (!asGroup)
                        dbRoutines.execQuery("Update " + CheckTableName(dTable) + " set isSubTotal = 'true', printhide = 'false' where UID = @p1",oRow["OrderDetailUID"]);
                    else
                        dbRoutines.execQuery("Update " + CheckTableName(dTable) + " set isSubTotal = 'false', printhide = 'false' where UID = @p1",oRow["OrderDetailUID"]);
                    result = true;
                }
            }
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }	
	
    /// <summary>
    /// Adds one service row to sTable for a labor PackItem, linked to the order line in dOTable and
    /// its parent detail row. PackCharge zeroes Retail and packCost zeroes Cost.
    /// </summary>
    static void AddPackService(string sTable, DataRow dOTable, DataRow dPackItem, bool PackCharge, long dRecUID, bool packCost)
    {
        DataRow nRow = null;
        string sProc = "Package.AddPackService " + globals.QuotedStr(sTable) + ", " + globals.QuotedStr(dOTable["UID"].ToString()) + 
            ", " + globals.QuotedStr(dPackItem["UID"].ToString()) + ", " + globals.QuotedStr(PackCharge.ToString()) + ", " + 
            dRecUID.ToString() + ", " + globals.QuotedStr(packCost.ToString());
        try {
            // A new record is created in sTable with prefix "OS". The order line's fields are
            // copied in, then the service is set so that InitRec fills defaults from it.
            nRow = dbRoutines.NewRec(sTable,"OS");
            dbRoutines.CopyRec(dOTable,nRow);
            nRow["ServiceUID"] = dPackItem["ItemUID"].ToString();
            OrderService.InitRec(nRow);
            // The links and overrides come after InitRec, so these values are the ones inserted.
            nRow["dParentUID"] = dOTable["OrderDetailUID"].ToString();
            nRow["dParentRecUID"] = dRecUID;
            nRow["MatUID"] = dOTable["UID"].ToString();
            if (PackCharge)
                nRow["Retail"] = 0;
            if (packCost)
                nRow["Cost"] = 0;
            // The copied OrderDetailUID is cleared; the child points to the detail row through
            // dParentUID instead.
            nRow["OrderDetailUID"] = "";
            // Quantity scales by the ordered package quantity, e.g. 1.5 per package × 4 packages =
            // 6.
            nRow["Quantity"] = globals.GetDecimal(dPackItem["QUANTITY"].ToString()) * globals.GetDecimal(dOTable["Quantity"].ToString());
            dbRoutines.InsertRecord(nRow,sTable);
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Adds one task row to tTable for a task PackItem. It follows the same pattern as
    /// AddPackService, but zeroes LaborRate and LaborCost and sets ScheduledHours.
    /// </summary>
    static void AddPackLabor(string tTable, DataRow dOTable, DataRow dPackItem, bool PackCharge, long dRecUID, bool packCost)
    {
        DataRow nRow = null;
        DataRow cRow = null;
        string sProc = "Package.AddPackLabor " + globals.QuotedStr(tTable) + ", " + globals.QuotedStr(dOTable["UID"].ToString()) + 
            ", " + globals.QuotedStr(dPackItem["UID"].ToString()) + ", " + globals.QuotedStr(PackCharge.ToString()) + ", " + 
            dRecUID.ToString() + ", " + globals.QuotedStr(packCost.ToString());
        try {
            // The customer row is passed to OrderTask.InitRec along with the new record.
            cRow = dbRoutines.getDataByUID("Cust", dOTable["CustUID"].ToString());
            nRow = dbRoutines.NewRec(tTable,"OT");
            dbRoutines.CopyRec(dOTable,nRow);
            nRow["ServiceItemUID"] = dPackItem["ItemUID"].ToString();
            OrderTask.InitRec(nRow, cRow);
            nRow["dParentUID"] = dOTable["OrderDetailUID"].ToString();
            nRow["dParentRecUID"] = dRecUID;
            nRow["MatUID"] = dOTable["UID"].ToString();
            if (PackCharge)
                nRow["LaborRate"] = 0;
            if (packCost)
                nRow["LaborCost"] = 0;
            nRow["OrderDetailUID"] = "";
            // Hours scale by the order quantity: 2 hours per package × 3 packages gives 6
            // scheduled hours.
            nRow["ScheduledHours"] = globals.GetDecimal(dPackItem["QUANTITY"].ToString()) * globals.GetDecimal(dOTable["Quantity"].ToString());
            dbRoutines.InsertRecord(nRow,tTable);
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Adds a pack item row to pTable through AddMatPackItem, then places a hold for inventory
    /// items outside proposals when doUpdate is true. The hold's fourth argument is true here,
    /// where the break-out methods pass false.
    /// </summary>
    static void ProcessMatNonBreak(string oTable, string pTable, string PackUID, decimal pQuant, bool doUpdate, bool IsProposal, bool IsInvoice, DataRow tblPackItems, bool doMatView, string mvTableName, string ZoneUID, decimal iCount)
    {
        bool Held;
        decimal PullQty;
        string LocationUID, LinkUID;
        DataRow pRow = null;
        decimal invCount = 0;
        string sProc = "Package.ProcessMatNonBreak " + globals.QuotedStr(oTable) + ", " +
            globals.QuotedStr(pTable) + ", " + globals.QuotedStr(PackUID) + ", " +
            pQuant.ToString() +", " + globals.QuotedStr(doUpdate.ToString()) + ", " + 
            globals.QuotedStr(IsProposal.ToString()) + ", " + globals.QuotedStr(IsInvoice.ToString()) + ", " + 
            globals.QuotedStr(tblPackItems["UID"].ToString()) + ", " + globals.QuotedStr(doMatView.ToString()) + ", " + 
            globals.QuotedStr(mvTableName) + ", " + globals.QuotedStr(ZoneUID) + ", " + iCount.ToString();
        try {
            pRow = AddMatPackItem(oTable, pTable, PackUID, pQuant, tblPackItems, doMatView, mvTableName, iCount, invCount );
            if (pRow != null) {
                // Labor items, items not set to update inventory, and proposals all stop here with
                // the row added but no hold.
                if (globals.GetBoolean(tblPackItems["ISLABOR"].ToString()) ||
                    !globals.GetBoolean(tblPackItems["UPDATEINVENTORY"].ToString())) return;
                if (IsProposal) return;
                PullQty = globals.GetDecimal(pRow["QUANTITY"].ToString());
                LocationUID = dbglobals.GetDefaultLocation(ZoneUID,tblPackItems["ItemUID"].ToString());
                // MANUALPULL selects the hold type: JOR when items are not pulled manually, HMP
                // when they are.
                if (!globals.GetBoolean(tblPackItems["MANUALPULL"].ToString())) {
                    if (doUpdate)
                        MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.JOR, "", true, pRow["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
                }
                else {
                    if (doUpdate)
                        MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.HMP, "", true, pRow["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
                }
            }
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Breaks one material PackItem out into an order material row in oTable and reserves it. An
    /// explicit locationUID is used as given; an empty one falls back to the zone's default
    /// location.
    /// </summary>
    static void ReserveMatBreak(string oTable, DataRow dMTable, bool doUpdate, bool IsProposal, bool IsInvoice, DataRow dPackItems, string ZoneUID, long dRecUID, decimal iCount, string locationUID)
    {
        bool Held;
        decimal PullQty;
        DataRow Temp = null;
        string LocationUID, LinkUID;
        decimal invCount;
        string sProc = "Package.ReserveMatBreak " + globals.QuotedStr(oTable) + ", " + globals.QuotedStr(dMTable["UID"].ToString()) + ", " +
            globals.QuotedStr(doUpdate.ToString()) + ", " + globals.QuotedStr(IsProposal.ToString()) + ", " + globals.QuotedStr(IsInvoice.ToString())  + ", " + 
            globals.QuotedStr(dPackItems["UID"].ToString()) + ", " + dRecUID.ToString() + ", " + globals.QuotedStr(ZoneUID) + ", " + iCount.ToString() + ", " +  
            globals.QuotedStr(locationUID);
        try {
            decimal aQty = globals.GetDecimal(dMTable["Quantity"].ToString());
            if (locationUID == "")
                LocationUID = dbglobals.GetDefaultLocation(ZoneUID,dPackItems["ItemUID"].ToString());
            else
                LocationUID = locationUID;
            // PullQty is per-package quantity × order quantity. invCount multiplies that by
            // iCount. Example: 2 per package, 3 ordered, iCount 4 gives PullQty 6 and invCount 24.
            PullQty = globals.GetDecimal(dPackItems["QUANTITY"].ToString()) * aQty;
            invCount = globals.GetDecimal(dPackItems["Quantity"].ToString()) * aQty * iCount;
            // Callers reach this only when doUpdate is true, so AddOrderMatItem builds a row
            // unless the order line is not found. The row is returned unsaved and inserted below.
            Temp = AddOrderMatItem(oTable, dMTable["UID"].ToString(), aQty, doUpdate, dPackItems, ZoneUID, globals.GetBoolean(dMTable["AsGroup"].ToString()), globals.GetBoolean(dMTable["CostASPackage"].ToString()));
            Temp["PackDetail"] = dMTable["UID"];
            // These zeroing steps repeat those done in AddOrderMatItem, so Retail and Cost stay 0
            // after PackDetail and the parent links are set.
            if (globals.GetBoolean(dMTable["AsGroup"].ToString()))
                Temp["Retail"] = 0;
            if (globals.GetBoolean(dMTable["CostAsPackage"].ToString()))
                Temp["Cost"] = 0;
            Temp["dParentUID"] = dMTable["OrderDetailUID"].ToString();
            Temp["dParentRecUID"] = dRecUID;
            // The row is inserted before the early returns, so labor, non-inventory and proposal
            // items still get an order line; only the hold is skipped.
            dbRoutines.InsertRecord(Temp,oTable);
            if (globals.GetBoolean(dPackItems["ISLABOR"].ToString()) ||
                !globals.GetBoolean(dPackItems["UPDATEINVENTORY"].ToString())) return;
            if (IsProposal) return;
            if (doUpdate) {
                if (!globals.GetBoolean(dPackItems["MANUALPULL"].ToString()))
                {
                    // The hold is tied to the new row's UID and to the chosen location, with
                    // PullQty and invCount from above.
                    MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.JOR, "", false, Temp["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
				}
                else
                    MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.HMP, "", false, Temp["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
            }
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Same break-out as ReserveMatBreak, but the hold location is always the zone's default
    /// location for the item.
    /// </summary>
    static void ProcessMatBreak(string oTable, DataRow dMTable, bool doUpdate, bool IsProposal, bool IsInvoice, DataRow dPackItems, string ZoneUID,long dRecUID, decimal iCount)
    {
        bool Held;
        decimal PullQty;
        DataRow Temp = null;
        string LocationUID, LinkUID;
        decimal invCount;
        string sProc = "Package.ProcessMatBreak " + globals.QuotedStr(oTable) + ", " + globals.QuotedStr(dMTable["UID"].ToString()) + ", " +
            globals.QuotedStr(doUpdate.ToString()) + ", " + globals.QuotedStr(IsProposal.ToString()) + ", " + globals.QuotedStr(IsInvoice.ToString())  + ", " + 
            globals.QuotedStr(dPackItems["UID"].ToString()) + ", " + dRecUID.ToString() + ", " + globals.QuotedStr(ZoneUID) + ", " + iCount.ToString();
        try {
            // aQty is the ordered package quantity on the order line; it scales both the pull
            // quantity and the inventory count.
            decimal aQty = globals.GetDecimal(dMTable["Quantity"].ToString());
            LocationUID = dbglobals.GetDefaultLocation(ZoneUID,dPackItems["ItemUID"].ToString());
            PullQty = globals.GetDecimal(dPackItems["QUANTITY"].ToString()) * aQty;
            invCount = globals.GetDecimal(dPackItems["Quantity"].ToString()) * aQty * iCount;
            Temp = AddOrderMatItem(oTable, dMTable["UID"].ToString(), aQty, doUpdate, dPackItems, ZoneUID, globals.GetBoolean(dMTable["AsGroup"].ToString()), globals.GetBoolean(dMTable["CostASPackage"].ToString()));
            Temp["PackDetail"] = dMTable["UID"];
            if (globals.GetBoolean(dMTable["AsGroup"].ToString()))
                Temp["Retail"] = 0;
            if (globals.GetBoolean(dMTable["CostAsPackage"].ToString()))
                Temp["Cost"] = 0;
            Temp["dParentUID"] = dMTable["OrderDetailUID"].ToString();
            Temp["dParentRecUID"] = dRecUID;
            // Inserted before the labor, inventory and proposal checks, so the break-out row
            // exists even when no hold follows.
            dbRoutines.InsertRecord(Temp,oTable);
            if (globals.GetBoolean(dPackItems["ISLABOR"].ToString()) ||
                !globals.GetBoolean(dPackItems["UPDATEINVENTORY"].ToString())) return;
            if (IsProposal) return;
            if (doUpdate) {
                if (!globals.GetBoolean(dPackItems["MANUALPULL"].ToString())) {
                    if (doUpdate)
                        MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.JOR, "", false, Temp["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
				}
                else {
                    if (doUpdate)
                        MatLink.ApplyHold(PullQty, (int)MatLink.HoldType.HMP, "", false, Temp["UID"].ToString(), out Held, out LinkUID, LocationUID, ZoneUID, invCount);
                }
            }
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }

    /// <summary>
    /// Builds and inserts one pTable row from the order line PackUID in oTable and a PackItem. It
    /// returns the inserted row, or null when the order line is not found.
    /// </summary>
    static DataRow AddMatPackItem(string oTable, string pTable, string PackUID, decimal pQuant, DataRow dPackItems, bool doMatView, string mvTableName, decimal iCount, decimal invCount)
    {
        decimal qty;
        DataRow Temp = null, pRow = null, vRecord = null;
        string sProc = "Package.AddMatPackItem " + globals.QuotedStr(oTable) + ", " + globals.QuotedStr(pTable) + ", " + 
            globals.QuotedStr(PackUID) + ", " + pQuant.ToString() + ", " + globals.QuotedStr(dPackItems["UID"].ToString()) + ", " +
            globals.QuotedStr(doMatView.ToString()) + ", " + globals.QuotedStr(mvTableName) + ", " + iCount.ToString() + ", " + invCount.ToString();
        try {
            pRow = dbRoutines.getDataByUID(oTable,PackUID);
            if (pRow != null) {
                // Quantity is PackItem quantity × pQuant, e.g. 2 × 5 = 10.
                qty = globals.GetDecimal(dPackItems["QUANTITY"].ToString()) * pQuant;
                invCount = globals.GetDecimal(dPackItems["Quantity"].ToString()) * pQuant * iCount;
                // The order line is copied in first and the PackItem second. Quantity,
                // description, package links and prices are then set explicitly.
                Temp = dbRoutines.NewRec(pTable, "OP");
                dbRoutines.CopyRec(pRow, Temp);
                dbRoutines.CopyRec(dPackItems,Temp);
                Temp["SERVICEITEM"] = globals.GetBoolean(dPackItems["ISLABOR"].ToString());
                Temp["PackageUID"] = globals.GetString(dPackItems["PACKUID"].ToString());
                Temp["PackDetail"] = PackUID;
                Temp["Quantity"] = qty;
                Temp["ItemDesc"] = globals.GetString(dPackItems["DESCRIPTION"].ToString());
                if (globals.GetBoolean(dPackItems["ISLABOR"].ToString())) {
                    // Labor items take Cost and Retail from ServiceItem. Other items take them
                    // from Inventory, whose list price is Retail1. When the source row is not
                    // found, the copied values are kept.
                    vRecord = dbRoutines.getDataByUID("ServiceItem", globals.GetString(dPackItems["ITEMUID"].ToString()));
                    if (vRecord != null) {
                        Temp["Cost"] = vRecord["Cost"];
                        Temp["Retail"] = vRecord["Retail"];
                    }
                }
                else {
                    vRecord = dbRoutines.getDataByUID("Inventory", globals.GetString(dPackItems["ITEMUID"].ToString()));
                    if (vRecord != null) {
                        Temp["Cost"] = vRecord["Cost"];
                        Temp["Retail"] = vRecord["Retail1"];
                        // ForceJit is the inverse of MANUALPULL.
                        Temp["ForceJit"] = !globals.GetBoolean(dPackItems["MANUALPULL"].ToString());
                    }
                }
                dbRoutines.InsertRecord(Temp, pTable);
            }
            return Temp;
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
        }
    }
		
    /// <summary>
    /// Builds, but does not insert, an order material row in oTable from the order line PackDetail
    /// and a PackItem. It returns null when DoUpdate is false or the order line is not found.
    /// Callers add the parent links and insert the row.
    /// </summary>
    static DataRow AddOrderMatItem(string oTable, string PackDetail, decimal pQuant, bool DoUpdate, DataRow dPackItem, string ZoneUID, bool PackCharge, bool packCost)
    {
        decimal qty;
        DataRow pRow = null, Temp = null;
        string sProc = "Package.AddOrderMatItems " + globals.QuotedStr(oTable) + ", " + globals.QuotedStr(PackDetail) + ", " + 
            pQuant.ToString() + ", " + globals.QuotedStr(DoUpdate.ToString())  + ", " + globals.QuotedStr(dPackItem["UID"].ToString()) + ", " + 
            globals.QuotedStr(ZoneUID) + ", " + globals.QuotedStr(PackCharge.ToString()) + ", " + globals.QuotedStr(packCost.ToString());
        try {
            pRow = dbRoutines.getDataByUID(oTable, PackDetail);
            if (pRow != null) {
                if (DoUpdate) {
                    // Quantity is PackItem quantity × pQuant, e.g. 2 × 3 = 6.
                    qty = globals.GetDecimal(dPackItem["QUANTITY"].ToString()) * pQuant;
                    Temp = dbRoutines.NewRec(oTable, "OM");
                    dbRoutines.CopyRec(pRow,Temp);
                    dbRoutines.CopyRec(dPackItem,Temp);
                    Temp["ServiceItem"] = globals.GetBoolean(dPackItem["ISLABOR"].ToString());
                    // Only non-service rows are filled from inventory. This runs before the
                    // break-out fields and quantity are set.
                    if (!globals.GetBoolean(Temp["SERVICEITEM"].ToString()))
                        OrderMat.InitMatFromInventory(Temp);
                    // Values are recalculated by CalcMatValues only when the package is not
                    // charged as a group. A grouped row keeps its copied values and then has
                    // Retail set to 0.
                    if (!PackCharge) {
                        Temp["PackDetail"] = PackDetail;
                        Temp["IsPackage"] = false;
                        Temp["IsBreakOut"] = true;
                        Temp["Quantity"] = qty;
                        Temp["ItemDesc"] = globals.GetString(dPackItem["DESCRIPTION"].ToString());
                        OrderMat.CalcMatValues(Temp);
                    }
                    else {
                        Temp["IsPackage"] = false;
                        Temp["IsBreakOut"] = true;
                        Temp["PackDetail"] = PackDetail;
                        Temp["Quantity"] = qty;
                        Temp["ItemDesc"] = globals.GetString(dPackItem["DESCRIPTION"].ToString());
                    }
                    if (PackCharge)
                        Temp["Retail"] = 0;
                    if (packCost)
                        Temp["Cost"] = 0;
                }
            }
            return Temp;
        }
        catch (Exception eError) {
            dbglobals.writeELog(sProc, eError.Message, eError);
            throw eError;
		}
    }

    /// <summary>
    /// Returns the table name unchanged if every character is a letter, digit, underscore, dot or
    /// square bracket; otherwise it throws ArgumentException. Callers concatenate the result into
    /// SQL text, where a table name cannot be a parameter. Example: "dbo.[OrderDetail]" passes;
    /// "Detail; x" fails on the semicolon and space. Null is treated as an empty name.
    /// </summary>
    static string CheckTableName(string aName)
    {
        if (aName == null)
            aName = "";
        foreach (char c in aName)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '[' && c != ']')
                throw new ArgumentException("Invalid table name: " + aName);
        return aName;
    }
}

/// <summary>
/// A plain data holder for a task entry, with public fields only. Text fields default to empty
/// strings, Publish to false and isEvent to true. Start and end times are held as strings.
/// </summary>
public class OTItem
{
    public string orderTaskUID = "";
    public bool Publish = false;
    public string Tech = "";
    public string TechEmail = "";
    public string StartDateTime = "";
    public string EndDateTime = "";
    public string Subject = "";
    public string Summary = "";
    public string Location = "";
	public bool isEvent = true;
};
