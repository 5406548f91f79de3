/*
 * Holds SQL Server CLR procedures that rewrite stored data into new table layouts. They turn
 * equipment rows into equipment links, technician time rows into task and detail lines with
 * rebuilt document totals, custom-field defaults into layout headers and fill tables, saved views
 * into database views, and customer prepaid hours into one balance row each. Process1014 hands
 * each technician row to ConvertLaborRec, which calls AddLaborRec once per hour type, and
 * AddLaborRec picks one Copy*Fields helper to fill rate and hour columns. DoCustomConvert builds
 * layout rows through AddCFLayout, and the Fill*Custom procedures write columns named by the same
 * cleaned labels. Every method except TryGetDataSet logs a failure with its name and arguments and
 * rethrows it.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;

/// <summary>
/// Holds only static members and no fields, so calls share no state except the database rows each
/// step writes for the next one to read.
/// </summary>
public class Conversions
{

  /// <summary>
  /// Turns each CustEQ row into MatLink rows. An equipment row with no link is copied whole; one
  /// with links has each link refreshed from it and its child records moved onto that link.
  /// Afterwards MatLink is passed to BatchDump with custEQuip, and both MatLink and CustEQ are
  /// emptied.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void Process1119()
  {
    decimal bal;
    decimal newBal;
    DataSet dsEQ = null;
    DataRow drEQ = null;
    DataSet ds = null;
    // Parameter list reused for every child-table update; it's cleared per link so @p1, @p2 and
    // @p3 map to the link UID, the equipment UID and the serial number, in that order.
    List<object> p = new List<object>();
    string methodName = "Conversions.Process1119 ";
    try
    {
      // Triggers stay off for the whole run so the bulk rewrites fire no table logic; the catch
      // block turns them back on before rethrowing.
      dbRoutines.DisableAllTriggers();
      dsEQ = dbRoutines.GetDataSet("Select * from CustEQ");
      if (dsEQ != null)
      {
        foreach (DataRow dr in dsEQ.Tables["Table"].Rows)
        {
          // Matches links that point at this equipment or share its UID, so a link created with
          // the equipment's own UID, as the branch below does, is found as well.
          ds = dbRoutines.getDataSet("Select * from MatLink where CustEQUID = @p1 or UID = @p1", dr["UID"]);
          if (ds.Tables["Table"].Rows.Count == 0)
          {
            // No link exists, so the equipment row becomes a link of its own and keeps the
            // equipment UID.
            drEQ = dbRoutines.NewRec("MatLink", "CV");
            dbRoutines.CopyRec(dr, drEQ);
            drEQ["UID"] = dr["UID"].ToString();
            drEQ["isEquipment"] = true;
            drEQ["DateAdded"] = dr["AddDate"];
            dbRoutines.InsertRecord(drEQ, "MatLink");
          }
          else
          {
            // bal totals the quantities already held by this equipment's links and decides below
            // whether part of the equipment quantity is still unlinked.
            bal = 0;
            foreach (DataRow targ in ds.Tables["Table"].Rows)
            {
              bal += globals.GetDecimal(targ["Quantity"].ToString());
              // Kept apart because CopyRec below may overwrite Quantity with the equipment's
              // value; it's written back so each link keeps its own quantity.
              newBal = globals.GetDecimal(targ["Quantity"].ToString());
              p.Clear();
              p.Add(targ["UID"]);
              p.Add(dr["UID"]);
              p.Add(targ["SERIALNUMBER"]);
              // Each of the seven updates moves the rows of one child table that point at the
              // equipment and carry this link's serial number onto the link's UID; rows with other
              // serial numbers stay on the equipment UID until another link claims them.
              dbRoutines.execQuery("Update Repair set CustEQUID =@p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update OrderServices set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update PropServices set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update RecurServices set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update ROServices set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update PMEQ set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              dbRoutines.execQuery("Update RMAItem set CustEQUID = @p1 where CustEQUID = @p2 and SerialNumber = @p3", p);
              // Refreshes the link from the equipment row, then sets the flag and the link's own
              // quantity again before all columns are saved.
              dbRoutines.CopyRec(dr, targ);
              targ["isEquipment"] = true;
              targ["Quantity"] = newBal;
              dbRoutines.UpdateFullRec(targ, "MatLink");
            }
            // Any quantity not covered by links becomes one extra row that keeps the equipment
            // UID unless a link already holds it. For example, quantity 5 with links holding 3
            // gives a new row of 2.
            if (bal < globals.GetDecimal(dr["Quantity"].ToString()))
            {
              drEQ = dbRoutines.NewRec("MatLink", "CV");
              dbRoutines.CopyRec(dr, drEQ);
              if (dbRoutines.getDataByUID("MatLink", dr["UID"].ToString()) == null)
                drEQ["UID"] = dr["UID"].ToString();
              drEQ["DateAdded"] = dr["AddDate"];
              drEQ["isEquipment"] = true;
              drEQ["Quantity"] = globals.GetDecimal(dr["Quantity"].ToString()) - bal;
              dbRoutines.InsertRecord(drEQ, "MatLink");
            }
          }
        }
      }
      // These run after the loop, once every link exists: PO and RMA items with no equipment
      // reference take their MatLinkUID, and every inventory transaction is set from MatLinkUID
      // whether or not it already had a value.
      dbRoutines.ExecQuery("Update POItem set CustEQUID = MatLinkUID where CustEQUID is null");
      dbRoutines.ExecQuery("Update InvenTrans set CustEQUID = MatLinkUID");
      dbRoutines.ExecQuery("Update RMAItem set CustEQUID = MatLinkUID where CustEQUID is null");
      // Fills a link's customer from its order, trying service, invoice and install in turn.
      // coalesce(len(...), 0) = 0 treats null and empty alike, so a customer set by an earlier
      // statement is not overwritten by a later one.
      dbRoutines.ExecQuery("Update a set a.CustUID = b.Custuid, a.custName = b.CustName from MatLink a, service b where a.OrderUID = b.UID and coalesce(len(a.CustUID), 0) = 0");
      dbRoutines.ExecQuery("Update a set a.CustUID = b.Custuid, a.custName = b.CustName from MatLink a, invoice b where a.OrderUID = b.UID and coalesce(len(a.CustUID), 0) = 0");
      dbRoutines.ExecQuery("Update a set a.CustUID = b.Custuid, a.custName = b.CustName from MatLink a, Install b where a.OrderUID = b.UID and coalesce(len(a.CustUID), 0) = 0");
      // Passes MatLink and custEQuip to BatchDump before the deletes below; deleting first would
      // leave it no MatLink rows to read.
      dbRoutines.BatchDump("MatLink", "custEQuip");
      // Sets each equipment row's Location text from the location it references; rows whose
      // LocationUID matches no location keep their value.
      dbRoutines.ExecQuery("Update a set a.Location = b.Name from CustEquip a, location b where a.LocationUID = b.UID");
      // Both source tables are emptied, so a second run finds no CustEQ rows and skips the loop,
      // though the statements after it still run.
      dbRoutines.ExecQuery("delete from matlink");
      dbRoutines.ExecQuery("delete from CustEQ");
      dbRoutines.EnableAllTriggers();
    }
    catch (Exception e)
    {
      // Triggers are turned back on here as on the success path, after the error is logged and
      // before it is rethrown.
      dbglobals.writeELog(methodName, e.Message, e);
      dbRoutines.EnableAllTriggers();
      throw e;
    }
  }

  /// <summary>
  /// Rebuilds task and detail lines from the PropTech, OrderTech, ROTech and RecurTech rows, then
  /// recomputes labor and service totals on each parent document from the rebuilt lines. Each area
  /// first deletes lines made by an earlier run, so a rerun rebuilds them rather than adding
  /// duplicates.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void Process1014() //convert WO Tech Dialog to Tasks and Travel etc...
  {
    // p collects SQL text lines that ListToString joins into one batch; it's cleared before each
    // new batch.
    List<string> p = new List<string>();
    DataSet ds = null;
    DataRow dr = null;
    Boolean deLabor;
    string methodName = "Conversions.Process1014 ";
    try
    {
      dbRoutines.DisableAllTriggers();
      // Only the deLabor column of the first Defaults row is read. It's passed to every
      // ConvertLaborRec call and reaches AddLaborRec and the Copy*Fields helpers, where it keeps
      // expected hours from becoming billed hours on orders.
      dr = dbRoutines.GetDataRow("Select delabor from Defaults");
      deLabor = globals.GetBoolean(dr["deLabor"].ToString());
      // Clears tasks from an earlier conversion: those whose UID equals a PropTech row, since the
      // first hour type reuses that UID, and unedited rows whose UID starts with CV. Without this,
      // AddLaborRec would find the old task and give the new one a fresh UID.
      dbRoutines.ExecQuery("Delete from PropTask where UID in (select UID from propTech) or (UID like 'CV%' and editdatetime is null)");
      // Removes labor detail lines (ItemTypeCode 1) tied to neither a tech row nor a surviving
      // task. Details of the deleted tasks go too, while details keyed by a tech UID stay for
      // AddLaborRec to reuse.
      dbRoutines.ExecQuery("Delete from PropDetail where ItemTypeCode = 1 and DetailUID not in (Select UID from PropTech) and DetailUID not in (select UID from PropTask)");
      ds = dbRoutines.GetDataSet("Select * from PropTech");
      foreach (DataRow drWT in ds.Tables["Table"].Rows) // this includes travel, chargeable hours, weekend and rates
      {
        // false means not an order, but proposal tasks still get prepaid and link handling,
        // because ConvertLaborRec tests the task table name for proptask.
        ConvertLaborRec(false, drWT, "PropDetail", "PropTask", deLabor); // call the convert line item macro
      }
      // now do Orders
      dbRoutines.ExecQuery("Delete from OrderTask where UID in (select UID from OrderTech) or (UID like 'CV%' and editdatetime is null)");
      dbRoutines.ExecQuery("Delete from OrderDetail where ItemTypeCode = 1 and DetailUID not in (Select UID from OrderTech) and DetailUID not in (Select UID from OrderTask)");

      // With TechTime on, only order tech rows edited after their qbmodified time, or never
      // stamped, are marked for export; otherwise export is turned off for all of them. This runs
      // before the rows are read below, so the conversion sees the new flag.
      dr = dbRoutines.GetDataRow("Select TechTime from Smplinksetup");
      if (dr != null && globals.GetBoolean(dr["TechTime"].ToString()))
        dbRoutines.ExecQuery("Update orderTech set qbexport = 'true' where editdatetime > qbmodified or qbmodified is null");
      else
        dbRoutines.ExecQuery("update orderTech set qbexport = 'false'");
      ds = dbRoutines.GetDataSet("Select * from OrderTech");
      foreach (DataRow drWT in ds.Tables["Table"].Rows) // this includes travel, chargeable hours, weekend and rates
      {
        // The only area passed true, which makes ConvertLaborRec read prepaid hours and invoice
        // links and lets the Copy*Fields helpers apply deLabor.
        ConvertLaborRec(true, drWT, "OrderDetail", "OrderTask", deLabor); // call the convert line item macro
      }
      //now do RO's
      dbRoutines.ExecQuery("Delete from ROTask where UID in (select UID from ROTech) or (UID like 'CV%' and editdatetime is null)");
      dbRoutines.ExecQuery("Delete from RODetail where ItemTypeCode = 1 and DetailUID not in (Select UID from ROTech) and DetailUID not in (Select UID from roTask)");
      ds = dbRoutines.GetDataSet("Select * from ROTech");
      foreach (DataRow drWT in ds.Tables["Table"].Rows) // this includes travel, chargeable hours, weekend and rates
      {
        // RO and recurring rows get no prepaid hours, invoice count or link UID from
        // ConvertLaborRec, so their tasks skip the prepaid and link steps in AddLaborRec.
        ConvertLaborRec(false, drWT, "RODetail", "ROTask", deLabor); // call the convert line item macro
      }
      // Now do recurring
      dbRoutines.ExecQuery("Delete from RecurTask where UID in (select UID from RecurTech) or (UID like 'CV%' and editdatetime is null)");
      dbRoutines.ExecQuery("Delete from RecurDetail where ItemTypeCode = 1 and DetailUID not in (Select UID from RecurTech) and DetailUID not in (select UID from RecurTask)");
      ds = dbRoutines.GetDataSet("Select * from RecurTech");
      foreach (DataRow drWT in ds.Tables["Table"].Rows)
      {
        ConvertLaborRec(false, drWT, "RecurDetail", "RecurTask", deLabor); // call the convert line item macro
      }
      // Now fix the totals on proposals-
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum into ##tTaxable from PropTask where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum into ##tNonTaxable from PropTask where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum, coalesce(sum(TotalCost), 0) as laborCost into ##tTotals from PropTask group by OrderUID");
      p.Clear();
      // Zeroing comes first because the updates below touch only proposals that have task rows, so
      // a proposal whose tasks are all gone would otherwise keep its earlier labor totals.
      p.Add("Update proposal set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      // Three updates go as one batch: the taxable sum, the non-taxable sum, then the overall
      // charge and cost, each joined on proposal UID = OrderUID.
      p.Add("update a");
      p.Add("Set a.LaborTaxable = b.bSum");
      p.Add("From proposal a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.LaborNoTax = b.bSum");
      p.Add("From proposal a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Labor = b.bSum, a.Costlabor = b.LaborCost");
      p.Add("From proposal a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      // Same three-table pattern over PropServices, summing TotalRetail; prepaid counts are
      // gathered but only bSum and ServiceCost are written to proposals.
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum into ##tTaxable from PropServices where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum into ##tNonTaxable from PropServices where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum, coalesce(sum(TotalCost), 0) as ServiceCost into ##tTotals from PropServices group by OrderUID");
      p.Clear();
      p.Add("update a");
      p.Add("Set a.ServiceTaxable = b.bSum");
      p.Add("From proposal a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.ServiceNoTax = b.bSum");
      p.Add("From proposal a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Service = b.bSum, a.CostService = b.ServiceCost");
      p.Add("From proposal a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      // Now fix the totals on service, install, invoice
      p.Add("Update service set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0, prepaidtaxable = 0, prepaidnotax = 0, prepaidhours = 0");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("Update install set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0, prepaidtaxable = 0, prepaidnotax = 0, prepaidhours = 0");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("Update invoice set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0, prepaidtaxable = 0, prepaidnotax = 0, prepaidhours = 0 where invoicetypecode <> 7");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      // OrderTask rows are grouped by OrderUID, which is matched against Service, Install and
      // Invoice UIDs alike, so each sum lands on whichever of those tables holds that UID.
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum into ##tTaxable from OrderTask where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum into ##tNonTaxable from OrderTask where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum, coalesce(sum(TotalCost), 0) as laborCost into ##tTotals from OrderTask group by OrderUID");
      p.Clear();
      p.Add("update a");
      // The labor pass sets PrepaidTaxable and PrepaidNoTax outright from prepaid hours; the
      // OrderServices pass below adds prepaid counts on top, so it has to run after this one.
      p.Add("Set a.LaborTaxable = b.bSum, a.PrepaidTaxable = b.psum");
      p.Add("From  Service a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.LaborNoTax = b.bSum, a.PrepaidNoTax = b.pSum");
      p.Add("From service a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Labor = b.bSum, a.Costlabor = b.LaborCost, a.PrepaidHours = b.pSum");
      p.Add("From Service a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("update a");
      p.Add("Set a.LaborTaxable = b.bSum, a.PrepaidTaxable = b.pSum");
      p.Add("From Install a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.LaborNoTax = b.bSum, a.PrepaidNoTax = b.pSum");
      p.Add("From Install a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Labor = b.bSum, a.Costlabor = b.LaborCost, a.PrepaidHours = b.pSum");
      p.Add("From Install a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("update a");
      p.Add("Set a.LaborTaxable = b.bSum, a.PrepaidTaxable = b.pSum");
      p.Add("From Invoice a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.LaborNoTax = b.bSum, a.PrepaidNoTax = b.pSum");
      p.Add("From Invoice a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Labor = b.bSum, a.Costlabor = b.LaborCost, a.PrepaidHours = b.pSum");
      p.Add("From Invoice a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      // Now the same for non labor items
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, Coalesce(sum(PrepaidCount), 0) as pSum into ##tTaxable from OrderServices where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum into ##tNonTaxable from OrderServices where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum, coalesce(sum(TotalCost), 0) as ServiceCost into ##tTotals from OrderServices group by OrderUID");
      p.Clear();
      p.Add("update a");
      p.Add("Set a.ServiceTaxable = b.bSum, a.PrepaidTaxable = a.PrepaidTaxable + b.pSum");
      p.Add("From Service a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.ServiceNoTax = b.bSum, a.prepaidNoTax = a.PrepaidNoTax + b.pSum");
      p.Add("From service a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Service = b.bSum, a.CostService = b.ServiceCost, a.PrepaidItems = b.pSum");
      p.Add("From Service a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("update a");
      p.Add("Set a.ServiceTaxable = b.bSum, a.PrepaidTaxable = a.PrepaidTaxable + b.pSum");
      p.Add("From Install a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.ServiceNoTax = b.bSum, a.prepaidNoTax = a.PrepaidNoTax + b.pSum");
      p.Add("From Install a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Service = b.bSum, a.CostService = b.ServiceCost, a.PrepaidItems = b.pSum");
      p.Add("From Install a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      p.Add("update a");
      p.Add("Set a.ServiceTaxable = b.bSum, a.PrepaidTaxable = a.PrepaidTaxable + b.pSum");
      p.Add("From Invoice a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.ServiceNoTax = b.bSum, a.prepaidNoTax = a.PrepaidNoTax + b.pSum");
      p.Add("From Invoice a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Service = b.bSum, a.CostService = b.ServiceCost, a.PrepaidItems = b.pSum");
      p.Add("From Invoice a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      //do the same for recurring
      p.Clear();
      // Recurring documents get the same labor pattern as proposals, with no prepaid columns
      // written.
      p.Add("Update recurring set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum into ##tTaxable from RecurTask where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum into ##tNonTaxable from RecurTask where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalCharge), 0) as bSum, coalesce(sum(prepaidHours), 0) as pSum, coalesce(sum(TotalCost), 0) as laborCost into ##tTotals from RecurTask group by OrderUID");
      p.Clear();
      p.Add("update a");
      p.Add("Set a.LaborTaxable = b.bSum");
      p.Add("From Recurring a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.LaborNoTax = b.bSum");
      p.Add("From Recurring a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Labor = b.bSum, a.Costlabor = b.LaborCost");
      p.Add("From Recurring a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      // Clears labor on recurring rows whose UID has no task total. It reads ##tTotals, so it must
      // run before the drop below.
      p.Add("Update recurring set labor = 0, costlabor=0, labortaxable = 0, labornotax = 0 where UID not in (select orderuid from ##tTotals)");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.DropTempTable("##tTaxable");
      dbRoutines.DropTempTable("##tNonTaxable");
      dbRoutines.DropTempTable("##tTotals");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum into ##tTaxable from RecurServices where NonTaxable = 'false' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum into ##tNonTaxable from RecurServices where NonTaxable = 'true' group by OrderUID");
      dbRoutines.ExecQuery("Select OrderUID, coalesce(sum(TotalRetail), 0) as bSum, coalesce(sum(prepaidCount), 0) as pSum, coalesce(sum(TotalCost), 0) as ServiceCost into ##tTotals from RecurServices group by OrderUID");
      p.Clear();
      p.Add("update a");
      p.Add("Set a.ServiceTaxable = b.bSum");
      p.Add("From Recurring a, ##Ttaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.ServiceNoTax = b.bSum");
      p.Add("From Recurring a, ##TNontaxable b");
      p.Add("where a.UID = b.OrderUID;");
      p.Add("update a");
      p.Add("Set a.Service = b.bSum, a.CostService = b.ServiceCost");
      p.Add("From Recurring a, ##tTotals b");
      p.Add("where a.UID = b.OrderUID");
      dbRoutines.ExecQuery(globals.ListToString(p));
      // ##duid gathers the UIDs of every order material, task and service line; UNION also drops
      // duplicates.
      dbRoutines.DropTempTable("##duid");
      p.Clear();
      p.Add("select uid");
      p.Add("into ##duid");
      p.Add("from ordermat");
      p.Add("union");
      p.Add("select uid from ordertask");
      p.Add("union");
      p.Add("select uid from orderservices");
      dbRoutines.ExecQuery(globals.ListToString(p));
      p.Clear();
      // Removes invoice links that have a nonzero invoiced quantity, an ordernumber other than -2,
      // and a dUID that matches no line in ##duid, so only links to lines that still exist remain
      // among those.
      p.Add("delete from orderinvlink where ordernumber <> -2 and invoicedqty <> 0");
      p.Add("and (duid not in (select UID from ##dUID))");
      dbRoutines.ExecQuery(globals.ListToString(p));
      dbRoutines.EnableAllTriggers();
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      dbRoutines.EnableAllTriggers();
      throw ex;
    }
  }

  /// <summary>
  /// Splits one technician row into up to five task rows, one per hour type. For orders it reads
  /// prepaid hours and the invoiced quantity from OrderInvLink, or the detail's InvoicedCount when
  /// no link exists; for proposals it reads the same from PropOrderLink or ConvertedCount. Both
  /// values are passed by ref to every AddLaborRec call, so earlier types use them up first.
  /// </summary>
  private static void ConvertLaborRec(Boolean isOrder, DataRow dLabor, string dTableName, string tTableName, Boolean deLabor)
  {
    Boolean bState;
    Boolean tState;
    Boolean wState;
    Boolean cState;
    Boolean otState;
    DataRow dRow = null; //orderInvLink, proportionLink, ro
    DataRow dRow2 = null; // Recur Serv
    decimal prepaid = 0;
    decimal invoiceCount = 0;
    string iUID = "";
    long iNum = 0;
    // methodName carries the arguments so that a logged failure shows which tech row and task
    // table it came from.
    string methodName = "Conversions.ConvertLaborRec " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      if (isOrder)
      {
        prepaid = globals.GetFloat(dLabor["PrepaidHours"].ToString());
        dRow = dbRoutines.getDataRow("Select InvoicedQty, InvoiceUID, InvoiceNumber from OrderInvLink where dUID = @p1", dLabor["UID"]);
        // With no link row only the count is known. iUID stays empty, so AddLaborRec can cap
        // billed hours by the count but writes no invoice link.
        if (dRow == null)
        {
          dRow2 = dbRoutines.getDataRow("Select InvoicedCount from OrderDetail where DetailUID = @p1", dLabor["UID"]);
          if (dRow2 != null)
            invoiceCount = globals.GetFloat(dRow2["InvoicedCount"].ToString());
        }
        else
        {
          invoiceCount = globals.GetFloat(dRow["InvoicedQty"].ToString());
          iUID = dRow["InvoiceUID"].ToString();
          iNum = globals.GetLongInt(dRow["InvoiceNumber"].ToString());
        }
      }
      else
      {
        // ToLower makes the table-name test case-blind. RO and recurring calls fail it and leave
        // prepaid and invoiceCount at 0 and iUID empty.
        if (tTableName.ToLower() == "proptask")
        {
          prepaid = globals.GetFloat(dLabor["PrepaidHours"].ToString());
          dRow = dbRoutines.getDataRow("Select OrderQty, OrderUID, OrderNumber from PropOrderLink where dUID = @p1", dLabor["UID"]);
          if (dRow == null)
          {
            dRow2 = dbRoutines.getDataRow("Select ConvertedCount from PropDetail where DetailUID = @p1", dLabor["UID"]);
            if (dRow2 != null)
              invoiceCount = globals.GetFloat(dRow2["ConvertedCount"].ToString());
          }
          else
          {
            invoiceCount = globals.GetFloat(dRow["OrderQty"].ToString());
            iUID = dRow["OrderUID"].ToString();
            iNum = globals.GetLongInt(dRow["OrderNumber"].ToString());
          }
        }
      }
      // First pass: each type with actual hours above 0 becomes a task marked actual, in the order
      // labor, travel, weekend, overtime, custom (codes 1 to 5).
      bState = globals.GetDecimal(dLabor["ActualLabor"].ToString()) > 0;
      tState = globals.GetDecimal(dLabor["ActualTravel"].ToString()) > 0;
      wState = globals.GetDecimal(dLabor["ActualWeekend"].ToString()) > 0;
      otState = globals.GetDecimal(dLabor["ActualOvertime"].ToString()) > 0;
      cState = globals.GetDecimal(dLabor["ActualCustom"].ToString()) > 0;
      if (bState)
        AddLaborRec(1, isOrder, dLabor, dTableName, tTableName, deLabor, true, ref prepaid, ref invoiceCount, iUID, iNum);
      if (tState)
        AddLaborRec(2, isOrder, dLabor, dTableName, tTableName, deLabor, true, ref prepaid, ref invoiceCount, iUID, iNum);
      if (wState)
        AddLaborRec(3, isOrder, dLabor, dTableName, tTableName, deLabor, true, ref prepaid, ref invoiceCount, iUID, iNum);
      if (otState)
        AddLaborRec(4, isOrder, dLabor, dTableName, tTableName, deLabor, true, ref prepaid, ref invoiceCount, iUID, iNum);
      if (cState)
        AddLaborRec(5, isOrder, dLabor, dTableName, tTableName, deLabor, true, ref prepaid, ref invoiceCount, iUID, iNum);
      // Second pass: types with no actual hours but some expected hours become tasks marked not
      // actual, so each type gives at most one task. For example, actual labor 3 and expected
      // travel 2 with no actual travel give a labor task, then a travel task, and the labor task
      // draws on prepaid hours first.
      bState = globals.GetDecimal(dLabor["ActualLabor"].ToString()) == 0 && globals.GetDecimal(dLabor["ExpectedLabor"].ToString()) > 0;
      tState = globals.GetDecimal(dLabor["ActualTravel"].ToString()) == 0 && globals.GetDecimal(dLabor["ExpectedTravel"].ToString()) > 0;
      wState = globals.GetDecimal(dLabor["ActualWeekend"].ToString()) == 0 && globals.GetDecimal(dLabor["ExpectedWeekend"].ToString()) > 0;
      otState = globals.GetDecimal(dLabor["ActualOvertime"].ToString()) == 0 && globals.GetDecimal(dLabor["ExpectedOverTime"].ToString()) > 0;
      cState = globals.GetDecimal(dLabor["ActualCustom"].ToString()) == 0 && globals.GetDecimal(dLabor["ExpectedCustom"].ToString()) > 0;
      if (bState)
        AddLaborRec(1, isOrder, dLabor, dTableName, tTableName, deLabor, false, ref prepaid, ref invoiceCount, iUID, iNum);
      if (tState)
        AddLaborRec(2, isOrder, dLabor, dTableName, tTableName, deLabor, false, ref prepaid, ref invoiceCount, iUID, iNum);
      if (wState)
        AddLaborRec(3, isOrder, dLabor, dTableName, tTableName, deLabor, false, ref prepaid, ref invoiceCount, iUID, iNum);
      if (otState)
        AddLaborRec(4, isOrder, dLabor, dTableName, tTableName, deLabor, false, ref prepaid, ref invoiceCount, iUID, iNum);
      if (cState)
        AddLaborRec(5, isOrder, dLabor, dTableName, tTableName, deLabor, false, ref prepaid, ref invoiceCount, iUID, iNum);
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// Builds one task row of type rType from the tech row and makes or reuses its detail line. It
  /// applies prepaid hours and the invoiced count, both shared with the caller by ref, writes an
  /// invoice or order link when one is known, and saves the detail and then the task.
  /// </summary>
  private static void AddLaborRec(int rType, Boolean isOrder, DataRow dLabor, string dTableName, string tTableName, Boolean deLabor, Boolean isActual, ref decimal prepaid, ref decimal iCount, string iUID, long iNum)
  {
    //dLabor = the WO or RO dWOTech row
    //dWTConvert (T) = the new WOTech row
    //dWOTechDetail (D) = the new Detail Row
    string iCode = "";
    DataRow dWTConvert = null; //the new wotechrec
    DataRow dWOTechDetail = null; //the detail rec
    DataRow dOrderTaskLink = null; //the orderTaskLink rec
    string methodName = "Conversions.AddLaborRec " + rType.ToString() + ", " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dTableName) + ", " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(deLabor.ToString()) + ", " + globals.QuotedStr(isActual.ToString()) + ", " + prepaid.ToString() + ", " + iCount.ToString() + ", " + globals.QuotedStr(iUID) + ", " + iNum.ToString();
    try
    {
      // The first type saved for a tech row takes the tech row's UID (an empty UID keeps the one
      // from NewRec). Once that task is in the table, later types for the same row find it here
      // and get a new UID instead.
      dWTConvert = dbRoutines.getDataByUID(tTableName, dLabor["UID"].ToString());
      if (dWTConvert == null)
      {
        iCode = dLabor["UID"].ToString();
        dWTConvert = dbRoutines.NewRec(tTableName, "CV");
        if (iCode != "")
          dWTConvert["UID"] = iCode;
      }
      else
        dWTConvert = dbRoutines.NewRec(tTableName, "CV");
      // Detail lines are keyed by detailuid equal to the task UID, so a task that kept the tech
      // UID can pick up a detail left by the cleanup in Process1014, while a task with a new UID
      // gets a new detail unless one already carries that UID.
      dWOTechDetail = dbRoutines.getDataRow("Select * from " + dTableName + " where detailuid = @p1", dWTConvert["UID"]);
      // CopyRec runs after the detail lookup and before the type-specific fields, so the
      // Copy*Fields helper and the steps below override what it copied.
      dbRoutines.CopyRec(dLabor, dWTConvert);
      if (dWOTechDetail == null)
      {
        dWOTechDetail = dbRoutines.NewRec(dTableName, "CV");
        dbRoutines.CopyRec(dLabor, dWOTechDetail);
        dWOTechDetail["detailUID"] = dWTConvert["UID"].ToString();
        // Task and detail point at each other: the detail's detailUID holds the task UID, and the
        // task's OrderDetailUID holds the detail UID.
        dWTConvert["OrderDetailUID"] = dWOTechDetail["UID"].ToString();
        // Saved now, so that SetTotals below finds this line by its DetailUID and builds no other.
        dbRoutines.InsertRecord(dWOTechDetail, dTableName);
      }
      // PrepaidHours starts at 0 and the tax code starts as the labor tax code; CopyTravelFields
      // replaces the tax code with the travel one, and the other types keep it.
      dWTConvert["PrepaidHours"] = 0;
      dWTConvert["TaxCodeUID"] = dLabor["LaborTaxCodeUID"].ToString();
      dWTConvert["TaxCode"] = dLabor["LaborTaxCode"].ToString();
      // Code 5 and any value outside 1 to 4 go to CopyCFields.
      switch (rType)
      {
        case 1: CopyLaborFields(isOrder, dLabor, dWTConvert, deLabor); break;
        case 2: CopyTravelFields(isOrder, dLabor, dWTConvert, deLabor); break;
        case 3: CopyWFields(isOrder, dLabor, dWTConvert, deLabor); break;
        case 4: CopyOTFields(isOrder, dLabor, dWTConvert, deLabor); break;
        default: CopyCFields(isOrder, dLabor, dWTConvert, deLabor); break;
      }
      // Caps billed hours by the invoiced count when deLabor is off. For example, a count of 3
      // with 5 scheduled hours bills 3, and a count of 8 bills the full 5.
      if (!isActual && iCount > 0)//We need to convert the user's expected to actual because WO's can ship w/o any actuals
      {
        if (!deLabor)
        {
          if(iCount >= globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()))
            dWTConvert["BillHours"] = globals.GetFloat(dWTConvert["ScheduledHours"].ToString());
          else
            dWTConvert["BillHours"] = iCount;
        }
      }
      // Prepaid hours are drawn down in task order. For example, with 4 prepaid, a task billing 3
      // gets 3 prepaid and leaves 1; the next task billing 2 gets the last 1, and prepaid drops to
      // 0.
      if (prepaid > 0 && globals.GetDecimal(dWTConvert["BillHours"].ToString()) > 0)
      {
        if (prepaid >= globals.GetDecimal(dWTConvert["BillHours"].ToString()))
        {
          dWTConvert["PrepaidHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
          prepaid -= globals.GetFloat(dWTConvert["BillHours"].ToString());
        }
        else
        {
          dWTConvert["PrepaidHours"] = prepaid;
          prepaid = 0;
        }
      }
      // Link work needs a count left, a non-empty iUID (set only when ConvertLaborRec found a link
      // row), and either billed hours or an expected-only task.
      if(iCount > 0 && iUID != "" && (globals.GetDecimal(dWTConvert["BillHours"].ToString()) > 0 || !isActual))
      {
        if (isOrder)
        {
          // The count is used up by billed hours, else by scheduled hours, else whatever remains
          // is taken whole. For example, with a count of 5, a task billing 3 takes 3 and leaves 2;
          // a next task billing 4 with 4 scheduled takes the last 2.
          if (globals.GetDecimal(dWTConvert["BillHours"].ToString()) > 0 && iCount >= globals.GetDecimal(dWTConvert["BillHours"].ToString()))
          {
            dWOTechDetail["InvoicedCount"] = dWTConvert["BillHours"];
            iCount -= globals.GetDecimal(dWTConvert["BillHours"].ToString());
          }
          else
            if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) > 0 && iCount >= globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()))
            {
              dWOTechDetail["InvoicedCount"] = globals.GetDecimal(dWTConvert["ScheduledHours"].ToString());
              iCount -= globals.GetDecimal(dWTConvert["ScheduledHours"].ToString());
            }
            else
            {
              dWOTechDetail["InvoicedCount"] = iCount;
              iCount = 0;
            }
          // A link is looked up by the detail UID; when none exists a new one is filled from the
          // task and points at the invoice found by ConvertLaborRec.
          if (globals.GetDecimal(dWOTechDetail["InvoicedCount"].ToString()) > 0)
          {
            dOrderTaskLink = dbRoutines.getDataRow("Select * from orderInvLink where detailUID = @p1", dWOTechDetail["UID"]);
            if (dOrderTaskLink == null)
            {
              dOrderTaskLink = dbRoutines.NewRec("OrderInvLink", "CV");
              dOrderTaskLink["OrderUID"] = dWTConvert["OrderUID"];
              dOrderTaskLink["InvoiceUID"] = iUID;
              dOrderTaskLink["InvoiceNumber"] = iNum;
              dOrderTaskLink["dUID"] = dWTConvert["UID"];
              dOrderTaskLink["OrderNumber"] = dWTConvert["OrderNumber"];
            }
            dOrderTaskLink["DetailUID"] = dWOTechDetail["UID"];
            dOrderTaskLink["InvoicedQty"] = globals.GetFloat(dWOTechDetail["InvoicedCount"].ToString());
            // The invoiced amount is the count times LaborRate, passed through FormatCurrency; for
            // example, 2 hours at 50 give 100.
            dOrderTaskLink["InvoicedAmt"] = globals.FormatCurrency(globals.GetDecimal(dWOTechDetail["InvoicedCount"].ToString()) * globals.GetDecimal(dWTConvert["LaborRate"].ToString()));
            // A link whose dUID equals the tech row's own UID is written with only DetailUID,
            // InvoicedQty and InvoicedAmt; any other link is inserted as a new row.
            if (dOrderTaskLink["dUID"].ToString() == dLabor["UID"].ToString())
              dbRoutines.UpdateTable(dOrderTaskLink, "OrderInvLink", "DetailUID;InvoicedQty;InvoicedAmt");
            else
              dbRoutines.InsertRecord(dOrderTaskLink, "OrderInvLink");
          }
        }
        else
        {
          // The proposal branch mirrors the order branch, filling ConvertedCount and a
          // PropOrderLink to the order, with ProposalUID taken from the task's OrderUID.
          if (globals.GetDecimal(dWTConvert["BillHours"].ToString()) > 0 && iCount >= globals.GetDecimal(dWTConvert["BillHours"].ToString()))
          {
            dWOTechDetail["ConvertedCount"] = dWTConvert["BillHours"];
            iCount -= globals.GetDecimal(dWTConvert["BillHours"].ToString());
          }
          else
            if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) > 0 && iCount >= globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()))
            {
              dWOTechDetail["ConvertedCount"] = globals.GetDecimal(dWTConvert["ScheduledHours"].ToString());
              iCount -= globals.GetDecimal(dWTConvert["ScheduledHours"].ToString());
            }
            else
            {
              dWOTechDetail["ConvertedCount"] = iCount;
              iCount = 0;
            }
          if (globals.GetDecimal(dWOTechDetail["ConvertedCount"].ToString()) > 0)
          {
            dOrderTaskLink = dbRoutines.getDataRow("Select * from PropOrderLink where detailUID = @p1", dWOTechDetail["UID"]);
            if (dOrderTaskLink == null)
            {
              dOrderTaskLink = dbRoutines.NewRec("PropOrderLink", "CV");
              dOrderTaskLink["ProposalUID"] = dWTConvert["OrderUID"];
              dOrderTaskLink["OrderUID"] = iUID;
              dOrderTaskLink["OrderNumber"] = iNum;
              dOrderTaskLink["dUID"] = dWTConvert["UID"];
              dOrderTaskLink["ProposalNumber"] = dWTConvert["OrderNumber"];
            }
            dOrderTaskLink["DetailUID"] = dWOTechDetail["UID"];
            dOrderTaskLink["OrderQty"] = globals.GetFloat(dWOTechDetail["ConvertedCount"].ToString());
            dOrderTaskLink["OrderAmt"] = globals.FormatCurrency(globals.GetDecimal(dWOTechDetail["ConvertedCount"].ToString()) * globals.GetDecimal(dWTConvert["LaborRate"].ToString()));
            if(dOrderTaskLink["dUID"].ToString() == dLabor["UID"].ToString())
              dbRoutines.UpdateTable(dOrderTaskLink, "PropOrderLink", "DetailUID;OrderQty;OrderAmt");
            else
              dbRoutines.InsertRecord(dOrderTaskLink, "PropOrderLink");
          }
        }
      }
      // Called with the task row and its table name; the last argument is true only for rotask.
      // TotalCharge and TotalProfit are read from the task after this call.
      OrderTask.SetTotals(dWTConvert, null, tTableName, isOrder, tTableName.ToLower()=="rotask");
      // CopyRec carries the task's values onto the detail, so the fields set after it hold the
      // detail's own display values.
      dbRoutines.CopyRec(dWTConvert, dWOTechDetail);
      // ITEMTEXT is the short date, the word Start and the short start time.
      dWOTechDetail["ITEMTEXT"] = globals.GetDate(dWTConvert["DATEIN"].ToString()).ToShortDateString() + " Start " + globals.GetTime(dWTConvert["TIMESTART"].ToString()).ToShortTimeString();
      dWOTechDetail["ITEMNAME"] = dWTConvert["TECH"].ToString();
      // Quantity is the billed hours, falling back to scheduled hours when nothing is billed.
      dWOTechDetail["ITEMQUANTITY"] = globals.GetFloat(dWTConvert["BILLHOURS"].ToString());
      if (globals.GetDecimal(dWTConvert["BillHours"].ToString()) == 0)
        dWOTechDetail["ItemQuantity"] = globals.GetFloat(dWTConvert["ScheduledHours"].ToString());
      dWOTechDetail["TOTALPRICE"] = globals.GetCurrency(dWTConvert["TotalCharge"].ToString());
      dWOTechDetail["TOTALPROFIT"] = globals.GetCurrency(dWTConvert["TotalProfit"].ToString());
      // Every detail is in the table by now: a reused one, or a new one saved above.
      dbRoutines.UpdateFullRec(dWOTechDetail, dTableName);
      // The task is inserted last, after its detail is saved; the next AddLaborRec call for the
      // same tech row relies on finding it by UID.
      dbRoutines.InsertRecord(dWTConvert, tTableName);
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Fills hours for the plain labor type; rate and cost are not set here, so whatever the task row
  /// already holds stays. BillHours is the actual labor, or else the expected labor unless deLabor
  /// is on for an order.
  /// </summary>
  private static void CopyLaborFields(Boolean isOrder, DataRow dLabor, DataRow dWTConvert, Boolean deLabor)
  {
    DataRow dRow;
    string methodName = "Conversions.CopyLaborFields " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dWTConvert["UID"].ToString()) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      dWTConvert["ScheduledHours"] = globals.GetFloat(dLabor["ExpectedLabor"].ToString());
      // For example, with actual 0 and expected 2, an order with deLabor on leaves BillHours
      // untouched; every other case sets it to 2.
      if (globals.GetDecimal(dLabor["ActualLabor"].ToString()) > 0)
        dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualLabor"].ToString());
      else
        if (!deLabor || !isOrder)
          dWTConvert["BillHours"] = globals.GetFloat(dLabor["ExpectedLabor"].ToString());
      // A type with actual hours but no expected hours gets ScheduledHours equal to the billed
      // hours; for example, 0 expected and 3 actual give 3.
      if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) == 0)
        dWTConvert["ScheduledHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
      // A service item is linked only when the item ID matches a ServiceItem row; otherwise
      // ServiceItemUID and ServiceItem keep their values.
      if (!globals.IsEmpty(dLabor["LaborItemID"].ToString()))
      {
        dRow = dbRoutines.getDataRow("Select UID from ServiceItem where ServiceID = @p1", dLabor["LaborItemID"]);
        if (dRow != null)
        {
          dWTConvert["ServiceItemUID"] = dRow["UID"].ToString();
          dWTConvert["ServiceItem"] = dLabor["LaborItem"].ToString();
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Same hour rules as CopyLaborFields, plus the travel rate, cost, taxability and tax code, and
  /// the travel item in place of the labor item.
  /// </summary>
  private static void CopyTravelFields(Boolean isOrder, DataRow dLabor, DataRow dWTConvert, Boolean deLabor)
  {
    DataRow dRow;
    string methodName = "Conversions.CopyTravelFields " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dWTConvert["UID"].ToString()) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      dWTConvert["LaborRate"] = globals.GetCurrency(dLabor["TravelRate"].ToString());
      dWTConvert["LaborCost"] = globals.GetCurrency(dLabor["TravelCost"].ToString());
      dWTConvert["ScheduledHours"] = globals.GetFloat(dLabor["ExpectedTravel"].ToString());
      dWTConvert["NonTaxable"] = globals.GetBoolean(dLabor["TravelNonTaxable"].ToString());
      dWTConvert["TaxCodeUID"] = dLabor["TravelTaxCodeUID"].ToString();
      dWTConvert["TaxCode"] = dLabor["TravelTaxCode"].ToString();
      if (globals.GetDecimal(dLabor["ActualTravel"].ToString()) > 0)
        dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualTravel"].ToString());
      else
        if (!deLabor || !isOrder)
          dWTConvert["BillHours"] = globals.GetFloat(dLabor["ExpectedTravel"].ToString());
      if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) == 0)
        dWTConvert["ScheduledHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
      if (!globals.IsEmpty(dLabor["TravelItemID"].ToString()))
      {
        dRow = dbRoutines.getDataRow("Select UID from ServiceItem where ServiceID = @p1", dLabor["TravelItemID"]);
        if (dRow != null)
        {
          dWTConvert["ServiceItemUID"] = dRow["UID"].ToString();
          dWTConvert["ServiceItem"] = dLabor["TravelItem"].ToString();
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Overtime takes OTRate and OvertimeCost, stores QBOverTime on orders only, and links the labor
  /// item rather than an item of its own.
  /// </summary>
  private static void CopyOTFields(Boolean isOrder, DataRow dLabor, DataRow dWTConvert, Boolean deLabor)
  {
    DataRow dRow;
    string methodName = "Conversions.CopyOTFields " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dWTConvert["UID"].ToString()) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      dWTConvert["LaborRate"] = globals.GetCurrency(dLabor["OTRate"].ToString());
      dWTConvert["LaborCost"] = globals.GetCurrency(dLabor["OvertimeCost"].ToString());
      dWTConvert["ScheduledHours"] = globals.GetFloat(dLabor["ExpectedOverTime"].ToString());
      if (isOrder)
        dWTConvert["QBlabor"] = dLabor["QBOverTime"].ToString();
      if (globals.GetDecimal(dLabor["ActualOverTime"].ToString()) > 0)
        dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualOverTime"].ToString());
      else
        if (!deLabor || !isOrder)
          dWTConvert["BillHours"] = globals.GetFloat(dLabor["ExpectedOverTime"].ToString());
      if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) == 0)
        dWTConvert["ScheduledHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
      if (!globals.IsEmpty(dLabor["LaborItemID"].ToString()))
      {
        dRow = dbRoutines.getDataRow("Select UID from ServiceItem where ServiceID = @p1", dLabor["LaborItemID"]);
        if (dRow != null)
        {
          dWTConvert["ServiceItemUID"] = dRow["UID"].ToString();
          dWTConvert["ServiceItem"] = dLabor["LaborItem"].ToString();
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Weekend follows the overtime pattern with the weekend columns and QBWeekend.
  /// </summary>
  private static void CopyWFields(Boolean isOrder, DataRow dLabor, DataRow dWTConvert, Boolean deLabor)
  {
    DataRow dRow;
    string methodName = "Conversions.CopyWFields " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dWTConvert["UID"].ToString()) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      dWTConvert["LaborRate"] = globals.GetCurrency(dLabor["WeekendRate"].ToString());
      dWTConvert["LaborCost"] = globals.GetCurrency(dLabor["WeekendCost"].ToString());
      dWTConvert["ScheduledHours"] = globals.GetFloat(dLabor["ExpectedWeekend"].ToString());
      if (isOrder)
        dWTConvert["QBlabor"] = dLabor["QBWeekend"].ToString();
      if (globals.GetDecimal(dLabor["ActualWeekend"].ToString()) > 0)
        dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualWeekend"].ToString());
      else
        if (!deLabor || !isOrder)
          dWTConvert["BillHours"] = globals.GetFloat(dLabor["ExpectedWeekend"].ToString());
      if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) == 0)
        dWTConvert["ScheduledHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
      if (!globals.IsEmpty(dLabor["LaborItemID"].ToString()))
      {
        dRow = dbRoutines.getDataRow("Select UID from ServiceItem where ServiceID = @p1", dLabor["LaborItemID"].ToString());
        if (dRow != null)
        {
          dWTConvert["ServiceItemUID"] = dRow["UID"].ToString();
          dWTConvert["ServiceItem"] = dLabor["LaborItem"].ToString();
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Custom follows the overtime pattern with the custom columns and QBCustom.
  /// </summary>
  private static void CopyCFields(Boolean isOrder, DataRow dLabor, DataRow dWTConvert, Boolean deLabor)
  {
    DataRow dRow;
    string methodName = "Conversions.CopyCFields " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(dWTConvert["UID"].ToString()) + ", " + globals.QuotedStr(deLabor.ToString());
    try
    {
      dWTConvert["LaborRate"] = globals.GetCurrency(dLabor["CustomRate"].ToString());
      dWTConvert["LaborCost"] = globals.GetCurrency(dLabor["CustomCost"].ToString());
      dWTConvert["ScheduledHours"] = globals.GetFloat(dLabor["ExpectedCustom"].ToString());
      dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualCustom"].ToString());
      if (isOrder)
        dWTConvert["QBlabor"] = dLabor["QBCustom"].ToString();
      if (globals.GetDecimal(dLabor["ActualCustom"].ToString()) > 0)
        dWTConvert["BillHours"] = globals.GetFloat(dLabor["ActualCustom"].ToString());
      else
        if (!deLabor || !isOrder)
          dWTConvert["BillHours"] = globals.GetFloat(dLabor["ExpectedCustom"].ToString());
      if (globals.GetDecimal(dWTConvert["ScheduledHours"].ToString()) == 0)
        dWTConvert["ScheduledHours"] = globals.GetFloat(dWTConvert["BillHours"].ToString());
      if (!globals.IsEmpty(dLabor["LaborItemID"].ToString()))
      {
        dRow = dbRoutines.getDataRow("Select UID from ServiceItem where ServiceID = @p1", dLabor["LaborItemID"]);
        if (dRow != null)
        {
          dWTConvert["ServiceItemUID"] = dRow["UID"].ToString();
          dWTConvert["ServiceItem"] = dLabor["LaborItem"].ToString();
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// Creates custom-field headers, layout fields and their placements for the Customer, Sales,
  /// Contracts, Equip. Dialog, service and install modules from CustCustomLayout and CustDefaults,
  /// then drops the source tables. The layout field names match the columns the Fill*Custom
  /// procedures write.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void DoCustomConvert()
  {
    DataRow crow = null;
    DataSet cl = null;
    DataRow layout = null;
    DataRow defs = null;
    Boolean isStd = false;
    string headerUID = "";
    int rw = 0;
    int n = 0;
    int y = 0;
    string methodName = "Conversions.DoCustomConvert ";
    try
    {
      // A Custom tab header is made only when CustCustomLayout has rows; each row then becomes a
      // detail-style field numbered by column.
      cl = dbRoutines.GetDataSet("Select * from CustCustomLayout");
      if (cl.Tables["Table"].Rows.Count > 0)
      {
        crow = dbRoutines.NewRec("cfHeader", "cv");
        crow["ModuleID"] = (int)globals.tSubModule.tsCustomer;
        crow["TabName"] = "Custom";
        crow["ModuleName"] = "Customer";
        crow["AsDetail"] = true;
        crow["FormCode"] = "";
        crow["AdminAccess"] = false;
        crow["TabNo"] = 0;
        dbRoutines.InsertRecord(crow, "cfHeader");
        headerUID = crow["UID"].ToString();
      }
      foreach (DataRow dr in cl.Tables["Table"].Rows)
      {
        crow = dbRoutines.NewRec("cfLayout", "cv");
        crow["ModuleID"] = (int)globals.tSubModule.tsCustomer;
        dbRoutines.CopyRec(dr, crow);
        crow["AsDetail"] = true;
        crow["IsRequired"] = false;
        crow["AccessLevel"] = 0;
        dbRoutines.InsertRecord(crow, "cfLayout");
        n++;
        layout = dbRoutines.NewRec("cfDetail", "cv");
        layout["HeaderUID"] = headerUID;
        layout["FieldUID"] = crow["UID"];
        // col counts 1, 2, 3 and so on in row order; these fields get no position values.
        layout["col"] = n;
        dbRoutines.InsertRecord(layout, "cfDetail");
      }
      // Only the first CustDefaults row is read; any non-empty Label1 to Label40 puts label fields
      // on the Standard tabs.
      defs = dbRoutines.GetDataRow("Select * from CustDefaults");
      for (rw = 1; rw <= 40; rw++)
      {
        if (defs["Label" + rw.ToString()].ToString().Length > 0)
        {
          isStd = true;
          break;
        }
      }

      // The Standard customer tab is always made; n and y reset so its fields start at the top
      // left.
      n = 0;
      y = 0;
      crow = dbRoutines.NewRec("cfHeader", "cv");
      crow["ModuleID"] = (int)globals.tSubModule.tsCustomer;
      crow["TabName"] = "Standard";
      crow["AsDetail"] = false;
      crow["FormCode"] = "";
      crow["AdminAccess"] = false;
      crow["TabNo"] = 0;
      crow["ModuleName"] = "Customer";
      dbRoutines.InsertRecord(crow, "cfHeader");
      headerUID = crow["UID"].ToString();
      if (isStd)
      {
        for (rw = 1; rw <= 40; rw++)
        {
          if (defs["Label" + rw.ToString()].ToString().Length > 0)
            AddCFLayout((int)globals.tSubModule.tsCustomer, globals.CleanString(defs["Label" + rw.ToString()].ToString()), 1, 40, ref n, "", headerUID, ref y);
        }
      }
      // Six fixed fields follow the labels on the customer tab.
      AddCFLayout((int)globals.tSubModule.tsCustomer, "Software", 1, 40, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsCustomer, "InstallDate", 9, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsCustomer, "SellingPrice", 7, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsCustomer, "BusinessHours", 1, 20, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsCustomer, "Source", 1, 40, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsCustomer, "Revenue", 7, 0, ref n, "", headerUID, ref y);

      // Start with sales...
      n = 0;
      y = 0;
      rw = 0;
      crow = dbRoutines.NewRec("cfHeader", "cv");
      crow["ModuleID"] = (int)globals.tSubModule.tsLeads;
      crow["TabName"] = "Standard";
      crow["AsDetail"] = false;
      crow["FormCode"] = "";
      crow["AdminAccess"] = false;
      crow["TabNo"] = 0;
      crow["ModuleName"] = "Sales";
      dbRoutines.InsertRecord(crow, "cfHeader");
      headerUID = crow["UID"].ToString();
      if (isStd)
      {
        for (rw = 1; rw <= 40; rw++)
        {
          if (defs["Label" + rw.ToString()].ToString().Length > 0)
            AddCFLayout((int)globals.tSubModule.tsLeads, globals.CleanString(defs["Label" + rw.ToString()].ToString()), 1, 40, ref n, "", headerUID, ref y);
        }
      }
      AddCFLayout((int)globals.tSubModule.tsLeads, "Source", 1, 40, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsLeads, "Revenue", 7, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsLeads, "County", 1, 30, ref n, "", headerUID, ref y);
      // Territory and LeadStatus pass a table name, so AddCFLayout reads that table's Name column
      // into a pick list; those tables are dropped only at the end.
      AddCFLayout((int)globals.tSubModule.tsLeads, "Territory", 100, 40, ref n, "Territories", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsLeads, "LeadStatus", 100, 40, ref n, "LeadStatus", headerUID, ref y);

      // The Contracts and Equip. Dialog tabs are made only when one of their three labels is set.
      isStd = false;
      for (rw = 1; rw <= 3; rw++)
      {
        if (defs["ContractLabel" + rw.ToString()].ToString().Length > 0)
        {
          isStd = true;
          break;
        }
      }
      if (isStd)
      {
        n = 0;
        y = 0;
        rw = 0;
        crow = dbRoutines.NewRec("cfHeader", "cv");
        crow["ModuleID"] = (int)globals.tSubModule.tsMaintenance;
        crow["TabName"] = "Standard";
        crow["AsDetail"] = false;
        crow["FormCode"] = "";
        crow["AdminAccess"] = false;
        crow["TabNo"] = 0;
        crow["ModuleName"] = "Contracts";
        dbRoutines.InsertRecord(crow, "cfHeader");
        headerUID = crow["UID"].ToString();
        if (isStd)
        {
          for (rw = 1; rw <= 3; rw++)
          {
            if (defs["ContractLabel" + rw.ToString()].ToString().Length > 0)
              AddCFLayout((int)globals.tSubModule.tsMaintenance, globals.CleanString(defs["ContractLabel" + rw.ToString()].ToString()), 1, 40, ref n, "", headerUID, ref y);
          }
        }
      }
      isStd = false;
      for (rw = 1; rw <= 3; rw++)
      {
        if (defs["CustEQLabel" + rw.ToString()].ToString().Length > 0)
        {
          isStd = true;
          break;
        }
      }
      if (isStd)
      {
        n = 0;
        y = 0;
        rw = 0;
        crow = dbRoutines.NewRec("cfHeader", "cv");
        crow["ModuleID"] = (int)globals.tSubModule.tsCustEQ;
        crow["TabName"] = "Standard";
        crow["AsDetail"] = false;
        crow["FormCode"] = "";
        crow["AdminAccess"] = false;
        crow["TabNo"] = 0;
        crow["ModuleName"] = "Equip. Dialog";
        dbRoutines.InsertRecord(crow, "cfHeader");
        headerUID = crow["UID"].ToString();
        if (isStd)
        {
          for (rw = 1; rw <= 3; rw++)
          {
            if (defs["CustEQLabel" + rw.ToString()].ToString().Length > 0)
              AddCFLayout((int)globals.tSubModule.tsCustEQ, globals.CleanString(defs["CustEQLabel" + rw.ToString()].ToString()), 1, 40, ref n, "", headerUID, ref y);
          }
        }
      }
      n = 0;
      y = 0;
      rw = 0;
      crow = dbRoutines.NewRec("cfHeader", "cv");
      crow["ModuleID"] = (int)globals.tSubModule.tsService;
      crow["TabName"] = "Standard";
      crow["AsDetail"] = false;
      crow["FormCode"] = "";
      crow["AdminAccess"] = false;
      crow["TabNo"] = 0;
      // The service and install headers take ModuleName from CustomModToString and get the same
      // four fields.
      crow["ModuleName"] = globals.CustomModToString(globals.tSubModule.tsService);
      dbRoutines.InsertRecord(crow, "cfHeader");
      headerUID = crow["UID"].ToString();
      AddCFLayout((int)globals.tSubModule.tsService, "DispatchDateTime", 11, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsService, "WorkOrderStatusDate", 11, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsService, "IsDownloadedByTechnician", 5, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsService, "DateDownloaded", 11, 0, ref n, "", headerUID, ref y);
      
      n = 0;
      y = 0;
      rw = 0;
      crow = dbRoutines.NewRec("cfHeader", "cv");
      crow["ModuleID"] = (int)globals.tSubModule.tsInstall;
      crow["TabName"] = "Standard";
      crow["AsDetail"] = false;
      crow["FormCode"] = "";
      crow["AdminAccess"] = false;
      crow["TabNo"] = 0;
      crow["ModuleName"] = globals.CustomModToString(globals.tSubModule.tsInstall);
      dbRoutines.InsertRecord(crow, "cfHeader");
      headerUID = crow["UID"].ToString();
      AddCFLayout((int)globals.tSubModule.tsInstall, "DispatchDateTime", 11, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsInstall, "WorkOrderStatusDate", 11, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsInstall, "IsDownloadedByTechnician", 5, 0, ref n, "", headerUID, ref y);
      AddCFLayout((int)globals.tSubModule.tsInstall, "DateDownloaded", 11, 0, ref n, "", headerUID, ref y);
     
      // The drops run last because AddCFLayout read Territories and LeadStatus above.
      dbRoutines.DropTable("cInstalllayout");
      dbRoutines.DropTable("cInstallTable");
      dbRoutines.DropTable("cInvlayout");
      dbRoutines.DropTable("cInvTable");
      dbRoutines.DropTable("cProplayout");
      dbRoutines.DropTable("cPropTable");
      dbRoutines.DropTable("cServicelayout");
      dbRoutines.DropTable("cServiceTable");
      dbRoutines.DropTable("Territories");
      dbRoutines.DropTable("LeadStatus");
      // now the tables are dropped and gone.
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// Adds one Standard-tab field: a cfLayout row, and a cfDetail row placing it in a grid of five
  /// per row, 186 wide and 36 apart. n and y are the caller's row and column, passed by ref so they
  /// carry across the calls for one header.
  /// </summary>
  private static void AddCFLayout(int ModuleID, string fName, int aType, int len, ref int n, string pTable, string dUID, ref int y)
  {
    DataRow crow = null;
    DataRow layout = null;
    DataSet pTDs = null;
    string p = "";
    List<string> lst = new List<string>();
    string methodName = "Conversions.AddCFLayout " + ModuleID.ToString() + ", " + globals.QuotedStr(fName) + ", " + aType.ToString() + ", " + len.ToString() + ", " + n.ToString() + ", " + globals.QuotedStr(pTable) + ", " + globals.QuotedStr(dUID) + ", " + y.ToString();
    try
    {
      // With a table name given, every Name value is gathered for the pick list; the query text is
      // built from pTable.
      if (pTable != "")
      {
        pTDs = dbRoutines.GetDataSet("Select Name from " + pTable);
        foreach (DataRow pr in pTDs.Tables["Table"].Rows)
          lst.Add(pr["Name"].ToString());
      }
      crow = dbRoutines.NewRec("cfLayout", "cv");
      crow["ModuleID"] = ModuleID;
      crow["FieldName"] = fName;
      crow["FieldType"] = aType;
      crow["FieldLength"] = len;
      crow["FieldDescription"] = fName;
      crow["AsDetail"] = false;
      crow["IsRequired"] = false;
      crow["AccessLevel"] = 0;
      if (pTable != "" && lst.Count > 0)
      {
        p = "";
        string delim = "";
        // Names are joined with newlines, so North, South and East become North\nSouth\nEast; an
        // empty table leaves PickList unset.
        for (int f = 0; f < lst.Count; f++)
        {
          p = p + delim + lst[f];
          delim = "\n";
        }
        crow["PickList"] = p;
      }
      dbRoutines.InsertRecord(crow, "cfLayout");
      // Wraps after the fifth field of a row. Starting from n = 0 and y = 0, fields 1 to 5 get
      // iLeft 0, 186, 372, 558 and 744 at iTop 0; field 6 sees y = 5, resets y to 0 and n to 1,
      // and lands at iLeft 0, iTop 36.
      if (y > 4)
      {
        y = 0;
        n++;
      }
      layout = dbRoutines.NewRec("cfDetail", "cv");
      layout["HeaderUID"] = dUID;
      layout["FieldUID"] = crow["UID"];
      layout["iLeft"] = y * 186;
      y++;
      layout["iTop"] = n * 36;
      layout["iHeight"] = 21;
      layout["iWidth"] = 186;
      layout["col"] = 0;
      dbRoutines.InsertRecord(layout, "cfDetail");
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// Copies customer custom values into cCustD and cCust. The cCustD insert lists one column per
  /// detail layout field; the cCust insert lists fixed columns plus one per non-empty label,
  /// matching the field names DoCustomConvert made.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillCustCustom()
  {
    List<string> sql = new List<string>();
    List<string> f = new List<string>();
    string c = "";
    DataSet ds = null;
    DataRow dr = null;
    Boolean isStd = false;
    int rw = 0;
    string methodName = "Conversions.FillCustCustom ";
    try
    {
      // Only this detail fill depends on the table named by CustTableName for customers (second
      // argument true) existing; the cCust insert below runs either way.
      if (dbRoutines.TableExists(dbglobals.CustTableName(globals.tSubModule.tsCustomer, true)))
      {
        // Column names come straight from cfLayout FieldName, so both CustCustomTable and cCustD
        // must have a column of each name.
        ds = dbRoutines.GetDataSet("Select * from cfLayout where asDetail = 'true' and ModuleID = 5");
        f.Add("Insert into cCustD(UID, CustUID, CustName, MasterUID ");
        sql.Add("Select UID, CustUID, CustName, custUID as MasterUID");
        c = ", ";
        // f and sql grow in step, so the nth inserted column is filled from the nth selected one.
        foreach (DataRow dr2 in ds.Tables["Table"].Rows)
        {
          f.Add(c + dr2["FieldName"].ToString());
          sql.Add(c + dr2["FieldName"].ToString());
        }
        f.Add(")");
        sql.Add("From CustCustomTable");
        dbRoutines.ExecQuery(globals.ListToString(f) + " " + globals.ListToString(sql));
      }

      dr = dbRoutines.GetDataRow("Select * from CustDefaults");
      for (rw = 1; rw <= 40; rw++)
      {
        if (dr["Label" + rw.ToString()].ToString().Length > 0)
        {
          isStd = true;
          break;
        }
      }
      f.Clear();
      sql.Clear();
      f.Add("Insert into cCust(UID, MasterUID, Software, InstallDate, SellingPrice, BusinessHours, Source, Revenue");
      sql.Add("Select");
      sql.Add("UID, UID, Software, InstallDate, SellingPrice, BusinessHours, Source, Revenue");
      c = ", ";
      if (isStd)
      {
        for (rw = 1; rw <= 40; rw++)
        {
          if (dr["Label" + rw.ToString()].ToString().Length > 0)
          {
            // Source column FieldN is aliased to the cleaned label; for example, if only Label2
            // and Label7 are set, Field2 and Field7 follow Revenue in that order.
            f.Add(c + globals.CleanString(dr["Label" + rw.ToString()].ToString()));
            sql.Add(c + "Field" + rw.ToString() + " as " + globals.CleanString(dr["Label" + rw.ToString()].ToString()));
          }
        }
      }
      f.Add(")");
      sql.Add("From Cust");
      dbRoutines.ExecQuery(globals.ListToString(f) + " " + globals.ListToString(sql));
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Copies five fixed lead columns from Sales into cSales, with MasterUID set to the row's own
  /// UID.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillSalesCustom()
  {
    List<string> sql = new List<string>();
    string methodName = "Conversions.FillSalesCustom ";
    try
    {
      sql.Add("Insert into cSales(UID, MasterUID, Source, Revenue, County, Territory, LeadStatus)");
      sql.Add("Select");
      sql.Add("UID, UID, Source, Revenue, County, Territory, LeadStatus");
      sql.Add("From Sales");
      dbRoutines.ExecQuery(globals.ListToString(sql));
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Copies up to three contract label columns from Maint into cMaint when that table exists;
  /// CustFieldN fills the column named by ContractLabelN, and blank labels are skipped.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillContractCustom()
  {
    List<string> sql = new List<string>();
    List<string> f = new List<string>();
    string methodName = "Conversions.FillContractCustom ";
    try
    {
      string c = "";
      DataRow dr = null;
      int rw = 0;
      // Only the first CustDefaults row is used by the label loop.
      dr = dbRoutines.GetDataRow("Select * from CustDefaults");
      if (dbRoutines.TableExists(dbglobals.CustTableName(globals.tSubModule.tsMaintenance, false)))
      {
        f.Add("Insert into cMaint(UID, MasterUID");
        sql.Add("Select");
        sql.Add("UID, UID");
        c = ", ";
        for (rw = 1; rw <= 3; rw++)
        {
          if (dr["ContractLabel" + rw.ToString()].ToString().Length > 0)
          {
            f.Add(c + globals.CleanString(dr["ContractLabel" + rw.ToString()].ToString()));
            sql.Add(c + "CustField" + rw.ToString() + " as " + globals.CleanString(dr["ContractLabel" + rw.ToString()].ToString()));
          }
        }
        f.Add(")");
        sql.Add("From Maint");
        dbRoutines.ExecQuery(globals.ListToString(f) + " " + globals.ListToString(sql));
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Same as the contract fill, for CustEQuip into cCustEq using CustEQLabel1 to CustEQLabel3.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillCustEQCustom()
  {
    List<string> sql = new List<string>();
    List<string> f = new List<string>();
    string c = "";
    DataRow dr = null;
    int rw = 0;
    string methodName = "Conversions.FillCustEQCustom ";
    try
    {
      dr = dbRoutines.GetDataRow("Select * from CustDefaults");
      if (dbRoutines.TableExists(dbglobals.CustTableName(globals.tSubModule.tsCustEQ, false)))
      {
        f.Add("Insert into cCustEq(UID, masterUID");
        sql.Clear();
        sql.Add("Select");
        sql.Add("UID, UID");
        c = ", ";
        for (rw = 1; rw <= 3; rw++)
        {
          if (dr["CustEQLabel" + rw.ToString()].ToString().Length > 0)
          {
            f.Add(c + globals.CleanString(dr["CustEQLabel" + rw.ToString()].ToString()));
            sql.Add(c + "CustField" + rw.ToString() + " as " + globals.CleanString(dr["CustEQLabel" + rw.ToString()].ToString()));
          }
        }
        f.Add(")");
        sql.Add("From CustEQuip");
        dbRoutines.ExecQuery(globals.ListToString(f) + " " + globals.ListToString(sql));
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Copies dispatch, start and end, status and download columns from service into cService when
  /// that table exists, with MasterUID set to the row's UID.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillServiceCustom()
  {
    List<string> f = new List<string>();
    string methodName = "Conversions.FillServiceCustom ";
    try
    {
      if (dbRoutines.TableExists(dbglobals.CustTableName(globals.tSubModule.tsService, false)))
      {
        f.Add("Insert into cService(UID, MasterUID, DispatchDateTime, StartDate, EndDate, WorkOrderStatusDate, IsDownloadedbyTechnician, DateDownloaded)");
        f.Add("Select");
        f.Add("UID, UID, DispatchDateTime, StartDate, EndDate, WorkOrderStatusDate, IsDownloadedbyTechnician, DateDownloaded");
        f.Add("from service");
        dbRoutines.ExecQuery(globals.ListToString(f));
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Same copy as the service fill, from Install into cInstall.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void FillInstallCustom()
  {
    List<string> f = new List<string>();
    string methodName = "Conversions.FillInstallCustom ";
    try
    {
      if (dbRoutines.TableExists(dbglobals.CustTableName(globals.tSubModule.tsInstall, false)))
      {
        f.Add("Insert into cInstall(UID, masterUID, DispatchDateTime, StartDate, EndDate, WorkOrderStatusDate, IsDownloadedbyTechnician, DateDownloaded)");
        f.Add("Select");
        f.Add("UID, UID, DispatchDateTime, StartDate, EndDate, WorkOrderStatusDate, IsDownloadedbyTechnician, DateDownloaded");
        f.Add("from Install");
        dbRoutines.ExecQuery(globals.ListToString(f));
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Sets the parent UID, parent name and full name for Inventory and ServiceItem by matching
  /// ParentID to the parent's own ID column.
  /// </summary>
  [Microsoft.SqlServer.Server.SqlProcedure]
  public static void Process708()
  {
    string methodName = "Conversions.Process708 ";
    try
    {
      // Inventory triggers are switched off inside this batch and on again at the end of the third
      // statement; a row whose ParentID equals its own InventoryID gets no parent.
      dbRoutines.ExecQuery("Disable Trigger all on Inventory;Update a set a.ParentUID = b.UID, a.ParentName = b.Name from inventory a, inventory b where a.ParentID = b.InventoryID and a.ParentID <> a.InventoryID");
      dbRoutines.ExecQuery("Update Inventory set FullName = Name where coalesce(Len(ParentUID), 0) = 0");
      // Full names go one level deep, using the parent's Name and not its FullName: parent Parts
      // and item Bolt give Parts:Bolt.
      dbRoutines.ExecQuery("Update Inventory set FullName = ParentName + ':' + Name where coalesce(Len(ParentUID), 0) > 0 and ParentUID <> UID; Enable Trigger All on Inventory;");
      // ServiceItem repeats the same three steps without touching its triggers.
      dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentName = b.Name from ServiceItem a, ServiceItem b where a.ParentID = b.ServiceID and a.ParentID <> a.ServiceID");
      dbRoutines.ExecQuery("Update ServiceItem set FullName = Name where coalesce(Len(ParentUID), 0) = 0");
      dbRoutines.ExecQuery("Update ServiceItem set FullName = ParentName + ':' + Name where coalesce(Len(ParentUID), 0) > 0 and ParentUID <> UID");
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
  /// <summary>
  /// Turns each saved query in Views into a database view and rewrites the row to select from it; a
  /// query that can't be made into a view has its row deleted from Views.
  /// </summary>
  public static void ConvertViews()
  {
    DataSet ds = null;
    DataSet dst = null;
    DataRow dr = null;
    string vName;
    string qName;
    Boolean ok;
    int qq;
    string q = "";
    string s = "";
    string[] saSplit;
    string fl = "";
    string f;
    bool isOK = false;
    List<string> sql = new List<string>();
    bool noPrimary;
    int nn = 0;
    string methodName = "Conversions.ConvertViews ";
    try
    {
      dst = dbRoutines.GetDataSet("Select * from views");
      s = "";
      foreach (DataRow dr2 in dst.Tables["Table"].Rows)
      {
        noPrimary = true;
        sql.Clear();
        q = dr2["SELECTSQL"].ToString();
        // Line breaks become spaces before the query is tried and used.
        q = q.Replace("\r\n", " ");
        fl = dr2["FieldList"].ToString();
        ds = TryGetDataSet(q);
        // A query containing ORDER BY is not made into a view, and its row is deleted; the match
        // is case-sensitive.
        if (q.Contains("ORDER BY"))
          noPrimary = false;
        else
          if (ds == null)
          {
            // When the saved query fails, a TOP 1 select of the field list from the module's table
            // tests the columns; the view itself later selects without TOP.
            q = "Select top 1 " + dr2["fieldList"].ToString() + " from " + globals.CustomModToString((globals.tSubModule)globals.GetInt(dr2["Module"].ToString()));
            ds = TryGetDataSet(q);
            f = "";
            if (ds == null)
            {
              s = dr2["fieldList"].ToString();
              // Each field is tried added to those kept so far. For A,B,C with B invalid: A works
              // and is kept, A, B fails, then A, C works, so A, C is kept.
              saSplit = s.Split(new char[] { ',' });
              s = "";
              foreach (string temp in saSplit)
              {
                fl = s + f + temp;
                q = "Select Top 1 " + fl + " from " + globals.CustomModToString((globals.tSubModule)globals.GetInt(dr2["Module"].ToString()));
                ds = TryGetDataSet(q);
                if (ds != null)
                  s = fl;
                f = ", ";
              }
              if (fl == "")
                noPrimary = false;
              else
                fl = s;
            }
            if (noPrimary)
              q = "Select " + fl + " from " + globals.CustomModToString((globals.tSubModule)globals.GetInt(dr2["Module"].ToString()));
          }
        if (noPrimary)
        {
          // Runs of two to eight underscores shrink to one over the three Replace calls; for
          // example, four become two, then one.
          vName = globals.CleanNameString(dr2["Name"].ToString());
          vName = vName.Replace("__", "_");
          vName = vName.Replace("__", "_");
          vName = vName.Replace("__", "_");
          // The first candidate is the cleaned name, an underscore and the module number; if a
          // view by that name exists, the loop tries name1, name2 and so on, without the module,
          // until INFORMATION_SCHEMA.VIEWS has no match.
          qName = vName + "_" + dr2["Module"].ToString();
          qq = 0;
          ok = true;
          while (ok)
          {
            if (qq > 0)
              qName = vName + qq.ToString();
            sql.Clear();
            sql.Add("Select * from Information_Schema.Views where Table_name = " + globals.QuotedStr(qName));
            dr = dbRoutines.GetDataRow(globals.ListToString(sql));
            if (dr == null)
              ok = false;
            else
              qq++;
          }
          nn = 0;
          isOK = false;
          // Up to three CREATE VIEW attempts, each failure appending the attempt number: X, then
          // X1, then X12.
          while (!isOK && nn < 3)
          {
            sql.Clear();
            sql.Add("Create View " + qName);
            sql.Add("As ");
            sql.Add(q);
            s = globals.ListToString(sql);
            s = s.Replace("\r\n", " ");
            isOK = dbRoutines.ExecCreateQuery(s);
            if (!isOK)
            {
              ++nn;
              qName += nn.ToString();
            }
          }
          if (isOK)
          {
            // On success the row points at the new view and keeps the kept field list; its Name
            // gains _qq only when the first candidate was taken.
            if (qq > 0)
              dr2["Name"] = vName + "_" + qq.ToString();
            dr2["sViewName"] = qName;
            dr2["SelectSQL"] = "Select * from " + qName;
            dr2["FieldList"] = fl;
            dbRoutines.UpdateTable(dr2, "Views", "Name;sViewName;SelectSQL;FieldList");
          }
          else
            dbRoutines.execQuery("delete from Views where UID = @p1", dr2["UID"]);
        }
        else
        {
          dbRoutines.execQuery("delete from Views where UID = @p1", dr2["UID"]);
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }

  /// <summary>
  /// GetDataSet throws when a query fails; ConvertViews reads a failed query as a null data set.
  /// </summary>
  private static DataSet TryGetDataSet(string q)
  {
    try
    {
      // Only SqlException becomes null; any other exception still reaches the caller.
      return dbRoutines.GetDataSet(q);
    }
    catch (SqlException)
    {
      return null;
    }
  }

  /// <summary>
  /// Collapses each customer's prepaid hour rows into one never-expiring row holding purchased
  /// minus used hours, tied to the given service item, and records its history in CustHourTrans.
  /// </summary>
  [SqlProcedure]
  public static void convertCustHour(System.String sItemUID)
  {
    DataTable dts;
    decimal purchased, used;
    DataRow dr, drt, ra;
    DataTable pdt;
    List<string> sql = new List<string>();
    List<object> p = new List<object>();
    string methodName = "Conversions.ConvertCustHour " + globals.QuotedStr(sItemUID);
    try
    {
      // Looked up once for all customers; when sItemUID matches no ServiceItem, the new rows get
      // the UID but no item name.
      DataRow drI = dbRoutines.getDataByUID("ServiceItem", sItemUID);
      // Only customers that have CustHours rows and a matching cust row are processed.
      dts = dbRoutines.GetDataTable("Select distinct a.CustUID, b.Name from custHours a, cust b where a.CustUID = b.UID");
      foreach (DataRow dr2 in dts.Rows)
      {
        ra = dbRoutines.getDataRow("Select sum(Quantity) as purchased from CustHours where custUID = @p1", dr2["CustUID"].ToString());
        purchased = globals.GetDecimal(ra["purchased"].ToString());
        ra = dbRoutines.getDataRow("Select sum(prepaidhours) as used from ordertask where custUID = @p1", dr2["CustUID"].ToString());
        used = globals.GetDecimal(ra["used"].ToString());
        // Every old row of the customer is expired and zeroed before the new row is made, so a
        // customer who has used all purchased hours ends with no live balance.
        dbRoutines.execQuery("update custhours set serviceitemuid = '', recurHourUID = '', remaining = 0, isexpired = 'true' where custUID = @p1", dr2["CustUID"].ToString());
        // For example, with 10 hours bought and tasks using 3 and 1 prepaid hours, the new row has
        // Quantity 10 and Remaining 6, with a +10 transaction ending at 6, then transactions of -3
        // and -1.
        if (purchased > used)
        {
          dr = dbRoutines.NewRec("CustHours", "CV");
          dr["CustUID"] = dr2["CustUID"];
          dr["CustName"] = dr2["Name"];
          dr["DateIn"] = DateTime.Now;
          dr["Quantity"] = purchased;
          dr["Remaining"] = purchased - used;
          dr["isExpired"] = false;
          dr["NeverExpire"] = true;
          dr["Rate"] = 0;
          dr["ServiceItemUID"] = sItemUID;
          if(drI != null)  dr["ServiceItem"] = drI["Name"];
          dr["Total"] = 0;
          drt = dbRoutines.NewRec("CustHourTrans", "CV");
          drt["CustUID"] = dr["CustUID"];
          drt["TransDate"] = DateTime.Now;
          drt["StartAmount"] = 0;
          // Transactions point at the new row's UID, which is read before that row is inserted.
          drt["PrepaidUID"] = dr["UID"];
          drt["TransAmount"] = purchased;
          drt["EndAmount"] = globals.GetDecimal(dr["Remaining"].ToString());
          drt["TransType"] = "Cust Hour conversion";
          drt["EditModule"] = "Conversion " + globals.GetLibVersion();
          dbRoutines.InsertRecord(drt, "CustHourTrans");
          dbRoutines.InsertRecord(dr, "CustHours");
          p.Clear();
          sql.Clear();
          pdt = dbRoutines.getDataTable("Select UID, PrepaidHours, DateIn, OrderUID, OrderNumber from orderTask where prepaidHours > 0 and CustUID = @p1", dr["CustUID"].ToString());
          if (pdt != null)
          {
            foreach (DataRow pr in pdt.Rows)
            {
              drt = dbRoutines.NewRec("CustHourTrans", "CV");
              drt["CustUID"] = dr["CustUID"];
              drt["TransDate"] = pr["DateIn"];
              drt["StartAmount"] = 0;
              drt["PrepaidUID"] = dr["UID"];
              // Each task's prepaid hours are logged as a negative amount along with the task and
              // its order.
              drt["TransAmount"] = globals.GetDecimal(pr["PrepaidHours"].ToString()) * -1;
              drt["OrderUID"] = pr["OrderUID"];
              drt["DetailUID"] = pr["UID"];
              drt["EndAmount"] = 0;
              drt["TransType"] = "Cust Hour conversion";
              drt["EditModule"] = "Conversion " + globals.GetLibVersion();
              dbRoutines.InsertRecord(drt, "CustHourTrans");
            }
          }
          // The CustHours insert trigger starts a new row at its full quantity, so the balance is
          // written again once the uses are logged.
          dbRoutines.UpdateTable(dr, "CustHours", "Remaining");
        }
      }
    }
    catch (Exception ex)
    {
      dbglobals.writeELog(methodName, ex.Message, ex);
      throw ex;
    }
  }
}
