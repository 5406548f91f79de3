/*
 * Server-side SQL Server procedures that run a dispatch schedule through per-session temp tables.
 * The Build*Temp methods create empty temps for techs, orders, assets and labor. UpdateTechTime,
 * UpdateTechList, DoOrderQuery and FillLaborTable fill and refresh those temps from the live
 * tables. ProcessLaborChanges then writes labor rows flagged as edited back to OrderTask, PropTask
 * and OrderAssets. Throughout, the numeric rType picks the order table: 1 Service, 2 Install, 3
 * Invoice, 4 Proposal, 6 Unavailable. Every method logs a failure through dbglobals.writeELog
 * under a procName built from its arguments, then rethrows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;




/// <summary>
/// All members are static and the class holds no fields, so all state lives in the database and in
/// the temp tables whose names the caller passes in. The same temp names must therefore be passed
/// to every call in one session, and the labor temp's TechID, OrderID and AssetID only mean
/// something after the tech, order and asset temps have been filled.
/// </summary>
public class Dispatch
{


	// notes:

	// labors are either Services or Installs
	// orderAssets are either service or install
	// OrderAssets keeps a copy of the labor record, so it can bring with it information not linking in the query to orderTask (for installs or anything else)
	// laborUID in OrderAssets links back to Labor
	// an orderAsset can hold a copy of the labor it's on, or - if there is no labor on it (for install) then it can kep a coppy of the order info
	//  and a separate AssetUID, AssetName to know which asset it is for.
	
	
	// support routines:
    private static bool AddDispatchLaborToInvoice(DataRow dLabor, decimal lCost, decimal lRate)
    {
        // Creates an OrderTask for a labor temp row whose OrderUID names an Invoice, the rType 3
        // case. It returns false and writes nothing when no invoice has that UID, and true once
        // the task is inserted. It may also fill the invoice's empty AssignedToUID.
        DataRow lRec = null;
        DataRow oRec = null;
        DataRow CustRec = null;
        bool retVal = false;
        // procName is built only as context for the error log, so a failure shows the labor UID
        // and the arguments; every method below builds one the same way.
        string procName = "Dispatch.AddDispatchLaborToInvoice " + globals.QuotedStr(dLabor["UID"].ToString())
            + ", " + lCost.ToString()
            + ", " + lRate.ToString();

        try
        {
            if (dLabor != null)
            {
                oRec = dbRoutines.getDataByUID("Invoice", dLabor["OrderUID"].ToString());
                if (oRec != null)
                {
                    CustRec = dbRoutines.getDataByUID("Cust", oRec["CustUID"].ToString());
                    // The new OrderTask row is filled in layers. The invoice record is copied
                    // first and the labor row second, so wherever both supply a value the labor
                    // row's value is the one left in place.
                    lRec = dbRoutines.NewRec("OrderTask", "OT");     // turns out the OrderTask is compatable...
                    dbRoutines.CopyRec(oRec, lRec);
                    dbRoutines.CopyRec(dLabor, lRec);
                    // InitRec runs after both copies and gets the customer row, which is null here
                    // when the invoice's CustUID matches no Cust row.
                    OrderTask.InitRec(lRec, CustRec);
                    // The UID is set back to the labor row's UID after the copies and InitRec, so
                    // the temp row and its OrderTask share one key. UpdateOrderTaskFromDispatch
                    // and GetLaborRecord later find the task by this UID.
                    lRec["UID"] = dLabor["UID"].ToString();
                    lRec["ModByDispatch"] = true;
                    dbRoutines.InsertRecord(lRec, "OrderTask");
                    retVal = true;
                    // An invoice takes this task's tech only when it has no assignee yet. An
                    // existing assignment is never replaced, and only the AssignedToUID column is
                    // written back.
                    if (globals.IsEmpty(oRec["AssignedToUID"].ToString()))
                    {
                        oRec["AssignedToUID"] = lRec["TechUID"].ToString();
                        dbRoutines.UpdateTable(oRec, "Invoice", "AssignedToUID");
                    }
                }
            }
            return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Same flow as the invoice case, but IsService chooses the Service or the Install table for
    /// both the order lookup and the write-back. The Cust row is loaded only when the order has
    /// UseCustRates set and a non-empty CustUID; otherwise InitRec gets a null customer.
    /// </summary>
    private static bool AddDispatchLaborToOrder(DataRow dLabor, decimal lCost, decimal lRate, Boolean IsService)
    {
        DataRow lRec = null;
        DataRow oRec = null;
        DataRow CustRec = null;
        bool retVal = false;
        string procName = "Dispatch.AddDispatchLaborToOrder " + globals.QuotedStr(dLabor["UID"].ToString())
            + ", " + lCost.ToString()
            + ", " + lRate.ToString()
            +", " + globals.QuotedStr(IsService.ToString());

		try
        {

            if (dLabor != null)
            {
                if (IsService)
					oRec = dbRoutines.getDataByUID("Service", dLabor["OrderUID"].ToString());
				else
					oRec = dbRoutines.getDataByUID("Install", dLabor["OrderUID"].ToString());
				if (oRec != null)
				{
					if ((globals.GetBoolean(oRec["UseCustRates"].ToString()))
						&& (!globals.IsEmpty(oRec["CustUID"].ToString())))
						CustRec = dbRoutines.getDataByUID("Cust", oRec["CustUID"].ToString());
					lRec = dbRoutines.NewRec("OrderTask", "OT");     // turns out the OrderTask is compatable...
					dbRoutines.CopyRec(oRec, lRec);
					dbRoutines.CopyRec(dLabor, lRec);
					OrderTask.InitRec(lRec, CustRec);
					// The labor UID again overrides whatever the copies and InitRec left, keeping
					// the task keyed to its temp row.
					lRec["UID"] = dLabor["UID"].ToString();
					lRec["ModByDispatch"] = true;
					dbRoutines.InsertRecord(lRec, "OrderTask");
					retVal = true;
                    if (globals.IsEmpty(oRec["AssignedToUID"].ToString())) {
                        oRec["AssignedToUID"] = lRec["TechUID"].ToString();
                        // The AssignedToUID write-back has to go to the table the order was read
                        // from, so the same IsService test is repeated here.
                        if (IsService)
							dbRoutines.UpdateTable(oRec, "Service", "AssignedToUID");
						else
							dbRoutines.UpdateTable(oRec, "Install", "AssignedToUID");
                    }
				}
            }
            return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Proposal counterpart: it writes a PropTask instead of an OrderTask, although the new row
    /// still uses the OT prefix. The customer is looked up in Cust and then, if that finds nothing,
    /// in Sales under the same CustUID.
    /// </summary>
    private static bool AddDispatchLaborToProposal(DataRow dLabor, decimal lCost, decimal lRate)
    {
        DataRow lRec = null;
        DataRow oRec = null;
		DataRow CustRec = null;
        bool retVal = false;
        string procName = "Dispatch.AddDispatchLaborToProposal " + globals.QuotedStr(dLabor["UID"].ToString())
            + ", " + lCost.ToString()
            + ", " + lRate.ToString();

        try
        {
            if (dLabor != null)
            {
                oRec = dbRoutines.getDataByUID("Proposal", dLabor["OrderUID"].ToString());
                if (oRec != null)
                {
					if (!globals.IsEmpty(oRec["CustUID"].ToString()))
						CustRec = dbRoutines.getDataByUID("Cust", oRec["CustUID"].ToString());
					// When Cust has no row for this CustUID, or CustUID is empty, the same value
					// is tried against the Sales table.
					if (CustRec == null)
						CustRec = dbRoutines.getDataByUID("Sales", oRec["CustUID"].ToString());
                    lRec = dbRoutines.NewRec("PropTask", "OT");     // turns out the OrderTask is compatable...
                    dbRoutines.CopyRec(oRec, lRec);
                    dbRoutines.CopyRec(dLabor, lRec);
					// Unlike the order and invoice variants, InitRec is skipped entirely when
					// neither table has the customer, instead of being passed null.
					if (CustRec != null)
						OrderTask.InitRec(lRec, CustRec);
                    lRec["UID"] = dLabor["UID"].ToString();
                    lRec["ModByDispatch"] = true;
                    dbRoutines.InsertRecord(lRec, "PropTask");
                    retVal = true;
                    if (globals.IsEmpty(oRec["AssignedToUID"].ToString()))
                    {
                        oRec["AssignedToUID"] = lRec["TechUID"].ToString();
                        dbRoutines.UpdateTable(oRec, "Proposal", "AssignedToUID");
                    }
                }
            }
            return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Writes an edited labor row onto its existing OrderTask, found by the shared UID. It returns
    /// false when no OrderTask has that UID, and true after the update.
    /// </summary>
    private static bool UpdateOrderTaskFromDispatch(DataRow dLabor)
    {
        DataRow oRec = null;
        bool retVal = false;
        string procName = "Dispatch.UpdateOrderTaskFromDispatch " + globals.QuotedStr(dLabor["UID"].ToString());

        try
        {
            if (dLabor != null)
            {
                oRec = dbRoutines.getDataByUID("OrderTask", dLabor["UID"].ToString());
                if (oRec != null)
                {
                    // This check runs before CopyRec overwrites oRec, so it still compares the
                    // stored task with the temp row. If the row now points at a different order or
                    // customer, the task's prepaid hours are cleared first, with the old order
                    // number in the reason text.
                    if (!oRec["OrderUID"].Equals(dLabor["OrderUID"])
                        || !oRec["CustUID"].Equals(dLabor["CustUID"]))
                        CustHour.clearPrepaidHours(oRec, "Customer or Billing Company changed on order # " + oRec["OrderNumber"].ToString());
					dbRoutines.CopyRec(dLabor, oRec);
                    oRec["ModByDispatch"] = true;
					// Only the scheduling columns in this list reach the table; every other column
					// that CopyRec changed on oRec stays in memory. Publish is written here but
					// not in the PropTask version.
					dbRoutines.UpdateTable(oRec, "OrderTask", "OrderUID;TechUID;IsSub;DateIn;TimeStart;rptDays;EndDateTime;ModByDispatch;DispatchHPD;StartDateTime;ScheduledHours;Publish");
                    retVal = true;
                }
            }
            return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// PropTask version of the update: no prepaid-hours check, and Publish is not among the written
    /// columns.
    /// </summary>
    private static bool UpdatePropTaskFromDispatch(DataRow dLabor)
    {
        DataRow oRec = null;
        bool retVal = false;
        string procName = "Dispatch.UpdatePropTaskFromDispatch " + globals.QuotedStr(dLabor["UID"].ToString());

        try
        {
            if (dLabor != null)
            {
                oRec = dbRoutines.getDataByUID("PropTask", dLabor["UID"].ToString());
                if (oRec != null)
                {
                    dbRoutines.CopyRec(dLabor, oRec);
                    oRec["ModByDispatch"] = true;
                    dbRoutines.UpdateTable(oRec, "PropTask", "OrderUID;TechUID;IsSub;DateIn;TimeStart;rptDays;EndDateTime;ModByDispatch;DispatchHPD;StartDateTime;Scheduledhours");
                    retVal = true;
                }
            }
            return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }


	// this group should prepare or update the temporary tables

	[SqlProcedure]
	public static void BuildTechTimeTemp(string tTemp)
    {
        // Drops and recreates the tech temp with an identity RecUID. UpdateTechTime copies RecUID
        // into TechID only where TechID is null, so a tech keeps the same TechID for as long as
        // its row stays in the temp.
        List<string> st = new List<string>();
        string procName = "Dispatch.BuildTechTimeTable " + globals.QuotedStr(tTemp);

        try
        {
            // Dropping first makes the call repeatable, but it discards any rows already held
            // under this temp name.
            dbRoutines.DropTempTable(tTemp);
            // tTemp is joined straight into the statement text, so it must be a usable table name
            // exactly as given.
            st.Add("Create Table " + tTemp);
            st.Add("(");
            st.Add("RecUID bigInt Identity,");
            st.Add("TechUID varchar(20),");
            st.Add("TechName varchar(40),");
            st.Add("oUsed Numeric(10,4),");
            st.Add("pUsed Numeric(10,4),");
            st.Add("IsSub Bit,");
            st.Add("HrsAvail varchar(40),");
            st.Add("TechID integer,");
			st.Add("Status varchar(40),");
			st.Add("Rating integer, ");
			st.Add("cHeader varchar(150)");
			st.Add(")");
            dbRoutines.ExecQuery(globals.ListToString(st));
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

	[SqlProcedure]
	public static void BuildOrderTemp(string tTemp)
	{
		// Creates the empty order temp that DoOrderQuery fills. The column names here must match
		// DoOrderQuery's insert list, which maps CertCodeUID to CertUID, ServiceCodeUID to
		// sCodeUID and DateTimeDue to DueDate.
		List<string> st = new List<string>();
		string procName = "Dispatch.BuildOrderTemp " + globals.QuotedStr(tTemp);

		try
		{
			dbRoutines.DropTempTable(tTemp);
			st.Add("Create Table " + tTemp);
			st.Add("(");
			st.Add("RecUID bigInt Identity,");
			st.Add("UID varchar(20),");
			st.Add("OrderNumber bigint,");
			st.Add("RefNum varchar(120),");
			st.Add("CustUID varchar(20),");
			st.Add("CustName varchar(80),");
			st.Add("DateIn DateTime,");
			st.Add("ProjectUID varchar(20),");
			st.Add("rType integer,");
			st.Add("rString varchar(20),");
			st.Add("pCaption varchar(120),");
			st.Add("lCaption varchar(120),");
			st.Add("OrderID integer,");
			st.Add("CertUID varchar(20),");
			st.Add("sCodeUID varchar(20),");
			st.Add("ZoneUID varchar(20),");
			st.Add("Summary varchar(200),");
			st.Add("SLACategory varchar(40),");
			st.Add("OrderStatus varchar(40),");
			st.Add("DueDate DateTime");
			st.Add(", StartDate DateTime");
			st.Add(", EndDate DateTime");
			st.Add(", Color varchar(50) ");
			st.Add(", Zone varchar(40)");
			st.Add(")");
			dbRoutines.ExecQuery(globals.ListToString(st));
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	[SqlProcedure]
	public static void BuildAssetTemp(string tTemp)
	{
		// Unlike the other builders, this one also fills its temp: one row per Vehicle, with its
		// zone. AssetID is then copied from the identity RecUID, so on a freshly created table the
		// assets get 1, 2, 3 and so on in insertion order.
		List<string> st = new List<string>();
		string procName = "Dispatch.BuildAssetTemp " + globals.QuotedStr(tTemp);

		try
		{
			dbRoutines.DropTempTable(tTemp);
			st.Add("Create Table " + tTemp);
			st.Add("(");
			st.Add("RecUID bigInt Identity,");
			st.Add("AssetUID varchar(20),");
			st.Add("AssetName varchar(40),");
			st.Add("AssetID integer,");
			st.Add("ZoneUID varchar(20),");
			st.Add("Zone varchar(40)");
			st.Add(")");
			dbRoutines.ExecQuery(globals.ListToString(st));
			// The list is cleared before the second batch so the CREATE statement is not sent
			// again.
			st.Clear();
			st.Add("Insert into " + tTemp + "(AssetUID, AssetName, ZoneUID, Zone)");
			st.Add("select UID, AssetName, ZoneUID, Zone");
			st.Add("from Vehicle;");
			st.Add("update " + tTemp);
			st.Add("set AssetID = RecUID;");
			dbRoutines.ExecQuery(globals.ListToString(st));
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	[SqlProcedure]
    public static void BuildLaborTemp(string tTemp)
    {
        // Creates the labor temp that FillLaborTable fills and ProcessLaborChanges reads. Each row
        // is either an OrderTask or PropTask (Layer 1) or an OrderAssets row with no LaborUID
        // (Layer 2). IsNew, IsModified, AsAsset, OldOrderUID and OldRType drive the write-back,
        // while isLinked and processing decide whether FillLaborTable may delete a row.
        List<string> st = new List<string>();
        string procName = "Dispatch.BuildLaborTemp " + globals.QuotedStr(tTemp);

        try
        {
            dbRoutines.DropTempTable(tTemp);
            st.Add("Create Table " + tTemp);
            st.Add("(");
            st.Add("RecUID bigInt Identity,");

            st.Add("rType integer,");               // copied from orderasset
            st.Add("UID varchar(20),");             // copied from ordertask/proptask - It's a New GUID if Layer 1, otherwise it is from OrderAsset (same UID thorugh)
            st.Add("Orderuid varchar(20),");        // generally copied from ordertask/proptask
            st.Add("CustUID varchar(20),");         // copied from ordertask/proptask
            st.Add("TechUID varchar(20),");         // copied from ordertask/proptask
            st.Add("TimeStart DateTime,");          // copied from ordertask/proptask
            st.Add("TimeEnd DateTime,");            // copied from ordertask
            st.Add("CustName varchar(80),");        // copied from order
            st.Add("OrderNumber bigInt,");          // copied from order
			st.Add("RefNum varchar(120),");			// copied from order
			st.Add("DateIn DateTime,");             // copied from ordertask
            st.Add("TechName varchar(40),");        // copied from ordertask
            st.Add("ScheduledHours Numeric(10,4),");// copied from ordertask
            st.Add("IsService Bit,");               // copied from ordertask
            st.Add("IsSub Bit,");                   // false if signletech, true if subTech
            st.Add("StartDateTime DateTime,");      // copied from ordertask
            st.Add("EndDateTime DateTime,");        // copied from ordertask
            st.Add("Layer integer,");               // always 1 for labor, 2 for asset, unique per order.
			st.Add("OrderAssetUID varchar(20),");   // normally the UID of an orderAsset rec connected to this labor record.
			st.Add("AssetUID varchar(20),");		// copied from orderAsset
            st.Add("AssetName varchar(40),");       // copied from orderAsset
            st.Add("LaborUID varchar(20),");        // the labor rec this asset is attached to.
            st.Add("ProjectUID varchar(20),");		// copied from order
            st.Add("IsLocked Bit,");                // copied from ordertask
            st.Add("BillStatus varchar(40),");      // copied from order
            st.Add("rString varchar(40),");         // always the name of the table for this rec (service, install, invoice)
            st.Add("TechID integer,");
            st.Add("ProjectID integer,");
            st.Add("OrderID integer,");
			st.Add("AssetID integer,");
			st.Add("IsNew bit,");					// checked in dispatchTime
			st.Add("IsModified bit,");              // checked in dispatchTime
			st.Add("AsAsset bit,");					// checked in dispatchTime
			st.Add("OldOrderUID varchar(20),");		// copied from orderAsset
			st.Add("OldRType integer,");			// copied from orderAsset
			st.Add("IsClosed bit,");				// to help determine loose ends
			st.Add("Color varchar(50), ");          // copied from OrderTask
			st.Add("IsInvoice bit,");             // if its closed, is it invoiced?
            st.Add("IsApproved bit,");
			st.Add("ServReq varchar(max),");
			st.Add("AddressBlock varchar(max),");
			st.Add("Phone varchar(25),");
            st.Add("Summary varchar(200),");
			st.Add("SLACategory varchar(40),");
			st.Add("OrderStatus varchar(40),");
			st.Add("DueDate DateTime");
			// rLen is filled as the length of rSettings, or 0 when rSettings is null. rptDays,
			// DispatchHPD, DispatchHours and DispatchEndDate come from the same task or asset row.
			st.Add(",rSettings nvarchar(max)");
			st.Add(", rLen int");
			st.Add(", rptDays int");
			st.Add(", DispatchHPD numeric(10,4)");
			st.Add(", DispatchHours numeric(10,4)");
			st.Add(", DispatchEndDate DateTime");
            // publish is 'false' for every Layer 2 row. isLinked is reset and set again on each
            // FillLaborTable pass. processing is set to true while ProcessLaborChanges is handling
            // a row, and rows with it set are never deleted by the refresh.
            st.Add(", publish bit");
            st.Add(", isLinked bit");
            st.Add(", processing bit");
            st.Add(", tColor nvarchar(20)");
            // Assets holds the names of all OrderAssets rows whose LaborUID equals this row's UID,
            // each indented and joined by ListToString. It is filled at the end of FillLaborTable.
            st.Add(", Assets nvarchar(400)");
			st.Add(")");
            dbRoutines.ExecQuery(globals.ListToString(st));
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    [SqlProcedure]
    public static void UpdateTechTime(string tTemp, string aDate, string aZone, string WorkGroup)
    {
        // Refreshes the tech temp for one date. oUsed is the hours already scheduled on OrderTask
        // rows, pUsed the hours on PropTask rows of open proposals, and HrsAvail a text summary of
        // both. It also rebuilds each header label and removes techs that no longer pass the zone
        // and work group filters.
        string t1, t2, t3;
        List<string> st = new List<string>();
        List<Object> p = new List<Object>();
        string procName = "Dispatch.updateTechTime " + globals.QuotedStr(tTemp) + ", " + globals.QuotedStr(aDate) + ", " + globals.QuotedStr(aZone) + ", " + globals.QuotedStr(WorkGroup);

        try
        {
			// A missing temp is logged and rebuilt. A failed rebuild is only logged, and the
			// method goes on to run the batch either way.
			if (!dbRoutines.TempExists(tTemp))
			{
				dbglobals.writeELog( procName, "Missing TechTime temp", null);
				try
				{
					BuildTechTimeTemp(tTemp);
				}
				catch
				{
					dbglobals.writeELog(procName, "Error recreating TechTime temp", null);
				}
			}
            // aDate is always @p1. The zone becomes @p2 when it is added, and the work group takes
            // the next number from p.Count. For example, aZone 'all' with WorkGroup 'G' gives p =
            // [aDate, 'G'] and @p2 for the group; with a real zone as well, the group becomes @p3.
            p.Add(aDate);
            // t1, t2 and t3 are scratch temp names from GetUID. They are created by SELECT INTO
            // inside the batch and dropped again just before it runs.
            t1 = globals.GetUID("#m1");
            t2 = globals.GetUID("#m2");
            t3 = globals.GetUID("#m3");
            // t1 holds pUsed per tech: the sum of ScheduledHours on PropTask rows for the date
            // whose proposal is not Closed.
            st.Add("Select P.TechUID, coalesce(sum(P.ScheduledHours), 0) as pUsed, p.DateIn");
            st.Add("into " + t1);
            st.Add("from propTask P, proposal pm");
            st.Add("where p.OrderUID = pm.UID and pm.Closed = 'false' and p.Datein = @p1");
            st.Add("group by P.TechUID, P.DateIn;");
            // t2 joins staff techs from SMPUser (IsSub 0) with subcontractor vendors (IsSub 1).
            // The left join keeps techs with no OrderTask on the date, and coalesce turns their
            // missing sum into an oUsed of 0.
            st.Add("Select T.UID, T.Name, t.TechStatus, t.TechRating, coalesce(sum(W.ScheduledHours), 0) as oUsed, cast(0 as bit) as IsSub, T.City");
            st.Add("into " + t2);
            st.Add("from SMPUser T");
            st.Add("left outer join OrderTask W on T.UID = W.TechUID and W.Datein = @p1");
            st.Add("where t.IsActive = 'true' and t.IsTech = 'true' and t.HideOnLabor = 'false'");
            // Zone rule: an empty string keeps only techs with no zone, 'all' applies no filter,
            // and any other value must equal ZoneUID.
            if (aZone == "")
                st.Add("and (coalesce(len(ZoneUID), 0) = 0)");
            else if (aZone != "all")
            {
                p.Add(aZone);
                st.Add("and ZoneUID = @p2");
            }
            st.Add("group by T.UID, T.Name, t.TechStatus, T.TechRating, t.City");
            st.Add("union");
            st.Add("Select T.UID, T.Name, t.TechStatus, t.TechRating, coalesce(sum(W.ScheduledHours), 0) as oUsed,  cast(1 as bit) as IsSub, t.City");
            st.Add("from Vendor T");
            st.Add("left outer join OrderTask W on T.UID = W.TechUID and W.Datein = @p1");
            st.Add("where t.IsActive = 'true' and t.IsSub = 'true' and t.UseAsTech = 'true'");
            // The vendor half reuses @p2 without adding a second parameter, so both halves filter
            // on the same zone value.
            if (aZone == "")
                st.Add("and (coalesce(len(ZoneUID), 0) = 0)");
            else if (aZone != "all")
                st.Add("and ZoneUID = @p2");
            st.Add("group by T.UID, T.Name, t.TechStatus, t.TechRating, t.City;");
            st.Add("select T.UID, T.Name, t.TechStatus, t.TechRating, T.oUsed, p.pUsed,T.IsSub, t.City,");
            // HrsAvail is text: dHPD minus oUsed and pUsed, then ' of ', then dHPD. With dHPD 8,
            // oUsed 3 and pUsed 1.5 it shows 3.5 of 8, with the numbers formatted by the varchar
            // casts. defaults is cross-joined, so each tech row takes dHPD from it.
            st.Add("cast((d.dHPD - (coalesce(t.oUsed, 0) + coalesce(p.pUsed, 0))) as varchar) + ' of ' + cast(d.dHPD as varchar) as HrsAvail");
            st.Add("into " + t3);
            st.Add("from " + t2 + " t left outer join  " + t1 + " p on t.UID = p.Techuid, defaults d");
            // Work group rule: an empty string keeps techs that appear in no WorkDetail row, 'all'
            // keeps everyone, and any other value keeps only members of that group. The filter is
            // applied to t3, and the final delete removes temp rows missing from t3.
            if (WorkGroup == "")
                st.Add("where t.UID not in (Select distinct TechUID from WorkDetail);");
            else if (WorkGroup != "all")
            {
                p.Add(WorkGroup);
                st.Add("where t.UID in (Select Distinct techUID from workDetail where WorkGroupUID = @p" + p.Count + ");");
            }
            // Techs already in the temp are updated in place rather than reinserted, so their
            // RecUID and TechID survive the refresh; only techs not yet present are inserted.
            st.Add("update a");
            st.Add("set a.oUsed = b.OUsed, a.pUsed = b.pUsed, a.HrsAvail = b.HrsAvail");
            st.Add("from " + tTemp + " a, " + t3 + " b");
            st.Add("where a.TechUID = b.UID;");
            st.Add("insert into " + tTemp + "(TechUID, TechName, Status, Rating, oUsed, pUsed, IsSub, HrsAvail, cHeader)");
            st.Add("select b.UID, b.Name, b.TechStatus, b.TechRating, b.oUsed, b.pUsed, b.IsSub, b.HrsAvail, b.Name");
            st.Add("from " + t3 + " b");
            st.Add("where b.UID not in (select TechUID from " + tTemp + ");");
            // cHeader is rebuilt on every call, starting from TechName. ' - Status' is appended
            // when Status is non-empty, then ' (City)' when the tech's city is non-empty, giving
            // for example Name - Status (City).
            st.Add("Update " + tTemp + "  set cHeader = TechName ");
            st.Add("Update " + tTemp + "  set cHeader = cHeader + ' - ' + Status");
            st.Add("where coalesce(len(Status), 0) > 0;");
            st.Add("Update a set cHeader = cHeader + ' (' + b.City + ')'");
            st.Add("from " + tTemp + " a, " + t2 + " b");
            st.Add("where a.TechUID = b.UID and coalesce(len(b.City), 0) > 0;");
            // Techs no longer returned by t3 are removed only after the updates and inserts above.
            st.Add("Delete from " + tTemp);
            st.Add("where TechUID not in (select UID from " + t3 + ");");
            // Only rows that have no TechID yet get one, namely rows inserted by this call.
            st.Add("update " + tTemp);
            st.Add("set techID = RecUID where techID is null;");
            // Dropping the scratch names before the batch clears any tables already under them, so
            // the SELECT INTO statements can create them again.
            dbRoutines.DropTempTable(t1);
            dbRoutines.DropTempTable(t2);
            dbRoutines.DropTempTable(t3);
            dbRoutines.execQuery(globals.ListToString(st), p);

        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

	[SqlProcedure]
	public static void ProcessLaborChanges(string tTemp)
	{
		// Writes edited labor temp rows back to the permanent tables. Matching rows are read first
		// and then marked processing, so repeated calls skip them and FillLaborTable's cleanup,
		// which only removes rows with processing false, leaves them alone while they are handled.
		bool aBool;
		DataSet ds;
		string procName = "Dispatch.ProcessLaborChanges " + globals.QuotedStr(tTemp);

        try
        {
			// in tTemp, Labor temp
			ds = dbRoutines.GetDataSet("Select * from " + tTemp + " where (coalesce(IsModified, 'false') = 'true' or coalesce(isNew, 'false') = 'true') and coalesce(processing, 'false') = 'false'");
            dbRoutines.GetDataSet("Update " + tTemp + " set processing = 'true' where coalesce(processing, 'false') = 'false' and (coalesce(IsModified, 'false') = 'true' or coalesce(isNew, 'false') = 'true')");
			// Of the selected rows, only those with IsModified true are written back.
			foreach (DataRow rec in ds.Tables["Table"].Rows)
			{
				if (globals.GetBoolean(rec["ISMODIFIED"].ToString()))
				{
					// The row is updated rather than added when it is not flagged new and a task
					// or asset with its UID exists under the current rType. When OldOrderUID is
					// set, a match under OldRType also counts. Everything else goes to
					// AddLaborRec.
					if (!globals.GetBoolean(rec["ISNEW"].ToString())
						&& (FindLaborRecord(globals.GetInt(rec["RTYPE"].ToString()), rec["UID"].ToString(), "")
						|| ((!globals.IsEmpty(rec["OLDORDERUID"].ToString()) && (FindLaborRecord(globals.GetInt(rec["OLDRTYPE"].ToString()), rec["UID"].ToString(), ""))))))
						aBool = UpdateLaborRec(rec);
					else
						aBool = AddLaborRec(rec);
					// The flags are cleared only on success, and only these three columns are
					// written back to the temp. A false result leaves the row IsModified with
					// processing still true.
					if (aBool)
					{
						rec["ISMODIFIED"] = false;
						rec["ISNEW"] = false;
						rec["Processing"] = false;
						dbRoutines.UpdateTable(rec, tTemp, "IsModified;isNew;processing");
					}
				}
			}
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

	/// <summary>
	/// True when GetLaborRecord returns a row for these keys; no other use is made of the row.
	/// </summary>
	private static bool FindLaborRecord(int rType, string aUID, string OrderUID)
	{
		string procName = "Dispatch.FindLaborRecord " + rType.ToString() + ", " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr( OrderUID);

		try
		{
			return (GetLaborRecord(rType, aUID, OrderUID) != null);
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Looks up the permanent row behind a labor temp row by rType. For 1, 2, 3 and 6 it searches
	/// OrderTask and then OrderAssets, for 4 it searches PropTask only, and for any other rType it
	/// returns null. aUID is the key when non-empty, otherwise OrderUID; every caller in this class
	/// passes an empty OrderUID.
	/// </summary>
	private static DataRow GetLaborRecord(int rType, string aUID, string OrderUID)
	{
		DataRow rLabor = null;
		string procName = "Dispatch.FindLaborRecord " + rType.ToString() + ", " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(OrderUID);

		try
		{
			// rType 6 is handled like the order types because Unavailable rows come from OrderTask
			// in FillLaborTable.
			if ((rType >= 1 && rType <= 3) || rType == 6)
			{
				if (aUID != "")
				{
					rLabor = dbRoutines.getDataByUID("OrderTask", aUID);
					if (rLabor == null)
						rLabor = dbRoutines.getDataByUID("OrderAssets", aUID);
				}
				else
				{
					rLabor = dbRoutines.getDataByUID("OrderTask", OrderUID);
					if (rLabor == null)
						rLabor = dbRoutines.getDataByUID("OrderAssets", OrderUID);
				}
				return rLabor;
			}
			else if (rType == 4)
			{
				if (aUID != "")
					rLabor = dbRoutines.getDataByUID("PropTask", aUID);
				else
					rLabor = dbRoutines.getDataByUID("PropTask", OrderUID);
				return rLabor;
			}
			else
				return null;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Handles a labor row that already has a permanent counterpart. If the row has moved between a
	/// proposal and another type, the old task is deleted and the row is treated as new, so the
	/// lookup below no longer finds it and it is added under its new type.
	/// </summary>
	private static bool UpdateLaborRec(DataRow dLabor)
	{
		bool aBool = false;
		string procName = "Dispatch.UpdateLaborRecord " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			// remove orderTask or PropTask if rType has changed

			if ((dLabor["RType"].ToString() != dLabor["OldRTYPE"].ToString()) && (globals.GetInt(dLabor["OldRType"].ToString()) != 0))
			{
				if (globals.GetBoolean(dLabor["IsService"].ToString()))
				{
					if (globals.GetInt(dLabor["OldRType"].ToString()) == 4)
					{
						dLabor["IsNew"] = true;
						dbRoutines.execQuery("Delete from propTask where UID = @p1", dLabor["UID"]);
					}
					else if (globals.GetInt(dLabor["RType"].ToString()) == 4)
					{
						dLabor["IsNew"] = true;
						dbRoutines.execQuery("Delete from OrderTask where UID = @p1", dLabor["UID"]);
					}
				}
			}

			// update OrderTask or propTask

			aBool = FindLaborRecord(globals.GetInt(dLabor["RTYPE"].ToString()), dLabor["UID"].ToString(), "");
			if (aBool)
			{
				// When a target exists, a non-service row flagged new gets a new OrderAssets row.
				// Otherwise a service row first updates its task; then its OrderAssets row is
				// updated when OrderAssetUID names an existing one, or a new asset is added when
				// there is no OrderAssetUID but AssetUID is set. The asset step's result replaces
				// the task result.
				if (globals.GetBoolean(dLabor["ISNEW"].ToString()) && (!globals.GetBoolean(dLabor["ISSERVICE"].ToString())))
					aBool = AddOrderAsset(dLabor);
				else
				{
					if(globals.GetBoolean(dLabor["ISSERVICE"].ToString()))
						aBool = UpdateALaborRec(dLabor);
					if (!globals.IsEmpty(dLabor["ORDERASSETUID"].ToString()) && FindOrderAssetRecord(dLabor["ORDERASSETUID"].ToString()))
                        aBool = UpdateOrderAsset(dLabor);
					else if (globals.IsEmpty(dLabor["ORDERASSETUID"].ToString()) && !globals.IsEmpty(dLabor["ASSETUID"].ToString()))
                        aBool = AddOrderAsset(dLabor);
                }
			}
			else if (globals.GetBoolean(dLabor["ISSERVICE"].ToString()))
				aBool = AddALaborRec(dLabor);
			else
				aBool = AddOrderAsset(dLabor);

			return aBool;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Handles rows with no permanent counterpart, or flagged new. AsAsset rows become OrderAssets,
	/// and other service rows get a task. Then a row not flagged new whose OrderAssetUID exists has
	/// that asset updated, while a row that is neither service nor AsAsset gets an asset added. The
	/// result of the last step that ran is returned.
	/// </summary>
	private static bool AddLaborRec(DataRow dLabor)
	{
		bool aBool = false;
		string procName = "Dispatch.UpdateLaborRecord " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			if (globals.GetBoolean(dLabor["ASASSET"].ToString()))
				aBool = AddOrderAsset(dLabor);            
			else if (globals.GetBoolean(dLabor["ISSERVICE"].ToString()))
                aBool = AddALaborRec(dLabor);
            // This test runs after the branch above. An asset added there has already set
            // OrderAssetUID on the in-memory row, so for a row not flagged new that asset is found
            // and updated here as well.
            if (!globals.GetBoolean(dLabor["ISNEW"].ToString()) && FindOrderAssetRecord(dLabor["ORDERASSETUID"].ToString()))
				aBool = UpdateOrderAsset(dLabor);
            else if (!globals.GetBoolean(dLabor["ISSERVICE"].ToString()) && !globals.GetBoolean(dLabor["ASASSET"].ToString()))
				aBool = AddOrderAsset(dLabor);
			
            return aBool;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// True when GetOrderAssetRecord finds a row with this UID.
	/// </summary>
	private static bool FindOrderAssetRecord(string aUID)
	{
		string procName = "Dispatch.FindOrderAssetRecord " + globals.QuotedStr(aUID);

		try
		{
			return (GetOrderAssetRecord(aUID) != null);
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Returns the OrderAssets row with this UID, or null when there is none.
	/// </summary>
	private static DataRow GetOrderAssetRecord(string aUID)
	{
		DataRow rAsset = null;
		string procName = "Dispatch.GetOrderAssetRecord " + globals.QuotedStr(aUID);

		try
		{
			rAsset = dbRoutines.getDataByUID("OrderAssets", aUID);

			return rAsset;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Adds an OrderAssets row built from a labor row and returns true once it is inserted. The new
	/// asset's UID is stored in the in-memory labor row's ORDERASSETUID, so later steps in the same
	/// pass see the link; ProcessLaborChanges writes only the three flag columns back to the temp.
	/// </summary>
	private static bool AddOrderAsset(DataRow dLabor)
	{
		DataRow dAsset = null;
		string procName = "Dispatch.AddOrderAsset " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			dAsset = dbRoutines.NewRec("OrderAssets", "OA");
			dLabor["ORDERASSETUID"] = dAsset["UID"].ToString();
            CopyLaborToAsset(dLabor, dAsset);
            dbRoutines.InsertRecord(dAsset, "OrderAssets");
			return true;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

    /// <summary>
    /// Fills an OrderAssets row from a labor row. It copies the shared fields, sets TECHNAME from
    /// SMPUser or else Vendor, and uses 'unassigned' when TechUID is empty. When neither table has
    /// the tech, the copied value is left. STARTTIME is set from TIMESTART because the asset table
    /// uses its own name for that column.
    /// </summary>
    private static void CopyLaborToAsset(DataRow dLabor, DataRow dAsset)
    {
        DataRow tRec = null;
        string procName = "Dispatch.AddOrderAsset " + globals.QuotedStr(dLabor["UID"].ToString())
            + ", " + globals.QuotedStr(dAsset["UID"].ToString());

        try
        {
            dbRoutines.CopyRec(dLabor, dAsset);
            if (!globals.IsEmpty(dLabor["TECHUID"].ToString()))
            {
                tRec = dbRoutines.getDataByUID("SMPUser", dLabor["TechUID"].ToString());
                if (tRec == null)
                    tRec = dbRoutines.getDataByUID("Vendor", dLabor["TechUID"].ToString());
                if (tRec != null)
                    dAsset["TECHNAME"] = tRec["NAME"].ToString();
            }
            else
                dAsset["TECHNAME"] = "unassigned";
			// Only Layer 1 rows, which come from a task, link the asset back through LABORUID;
			// Layer 2 rows keep whatever LABORUID the copy left.
			if (globals.GetInt(dLabor["LAYER"].ToString()) == 1)
				dAsset["LABORUID"] = dLabor["UID"].ToString();
			dAsset["STARTTIME"] = dLabor["TIMESTART"];
		}
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Finds the asset through the labor row's OrderAssetUID and returns false when it is missing.
    /// Otherwise it recopies the labor row onto it and writes the whole row with UpdateFullRec.
    /// </summary>
    private static bool UpdateOrderAsset(DataRow dLabor)
    {
        DataRow dAsset = null;
        string procName = "Dispatch.UpdateOrderAsset " + globals.QuotedStr(dLabor["UID"].ToString());

        try
        {
            dAsset = dbRoutines.getDataByUID("OrderAssets", dLabor["OrderAssetUID"].ToString());
            if (dAsset == null)
                return false;
            CopyLaborToAsset(dLabor, dAsset);
            dbRoutines.UpdateFullRec(dAsset, "OrderAssets");
            return true;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }

    }

    /// <summary>
    /// Sends the row to the Add*Labor method for its rType. rType 6 or any other value adds nothing
    /// and still returns true.
    /// </summary>
    private static bool AddALaborRec(DataRow dLabor)
	{
		int rType;
		bool retVal;
		string procName = "Dispatch.AddLaborRec " + globals.QuotedStr(dLabor["UID"].ToString());

        try
        {
			rType = globals.GetInt(dLabor["RType"].ToString());
			retVal = true;
			if (rType == 1)
				retVal = AddServiceLabor(dLabor);
			else if (rType == 2)
				retVal = AddInstallLabor(dLabor);
			else if (rType == 3)
				retVal = AddInvoiceLabor(dLabor);
			else if (rType == 4)
				retVal = AddProposalLabor(dLabor);
			return retVal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

	/// <summary>
	/// For Layer 1 rows the tech is looked up in SMPUser and then in Vendor. Both rates are taken
	/// from its LABORRATE, and they are 0 for Layer 2 rows or when no tech is found. The row then
	/// goes to AddDispatchLaborToOrder with IsService true, so it becomes a Service task.
	/// </summary>
	private static bool AddServiceLabor(DataRow dLabor)
	{
		decimal TechRate, CustRate;
		bool retVal;
		string procName = "Dispatch.AddServiceLabor " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			DataRow tRec = null;

			if (globals.GetInt(dLabor["LAYER"].ToString()) == 1)
			{
				tRec = dbRoutines.getDataByUID("SMPUser", globals.QuotedStr(dLabor["TechUID"].ToString()));
				if (tRec == null)
					tRec = dbRoutines.getDataByUID("Vendor", globals.QuotedStr(dLabor["TechUID"].ToString()));
			}
			if(tRec != null)
			{
				// CustRate and TechRate are read from the same LABORRATE field, so the two values
				// passed on are equal.
				TechRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
				CustRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
			}
			else
			{
				TechRate = 0;
				CustRate = 0;
			}
			retVal = AddDispatchLaborToOrder(dLabor, CustRate, TechRate, true);

			return retVal;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Same tech and rate lookup as the service case, but IsService false sends the task to an
	/// Install order.
	/// </summary>
	private static bool AddInstallLabor(DataRow dLabor)
	{
		decimal TechRate, CustRate;
		bool retVal;
		DataRow tRec = null;
		string procName = "Dispatch.AddInstallLabor " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			if (globals.GetInt(dLabor["LAYER"].ToString()) == 1)
			{
				tRec = dbRoutines.getDataByUID("SMPUser", globals.QuotedStr(dLabor["TechUID"].ToString()));
				if (tRec == null)
					tRec = dbRoutines.getDataByUID("Vendor", globals.QuotedStr(dLabor["TechUID"].ToString()));
			}
			if (tRec != null)
			{
				TechRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
				CustRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
			}
			else
			{
				TechRate = 0;
				CustRate = 0;
			}
			retVal = AddDispatchLaborToOrder(dLabor, CustRate, TechRate, false);

			return retVal;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Same tech and rate lookup, with the task created against an Invoice through
	/// AddDispatchLaborToInvoice.
	/// </summary>
	private static bool AddInvoiceLabor(DataRow dLabor)
	{
		decimal TechRate, CustRate;
		bool retVal;
		DataRow tRec = null;
		string procName = "Dispatch.AddInvoiceLabor " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			if (globals.GetInt(dLabor["LAYER"].ToString()) == 1)
			{
				tRec = dbRoutines.getDataByUID("SMPUser", globals.QuotedStr(dLabor["TechUID"].ToString()));
				if (tRec == null)
					tRec = dbRoutines.getDataByUID("Vendor", globals.QuotedStr(dLabor["TechUID"].ToString()));
			}
			if (tRec != null)
			{
				TechRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
				CustRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
			}
			else
			{
				TechRate = 0;
				CustRate = 0;
			}
			retVal = AddDispatchLaborToInvoice(dLabor, CustRate, TechRate);

			return retVal;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// Same tech and rate lookup, with a PropTask created through AddDispatchLaborToProposal.
	/// </summary>
	private static bool AddProposalLabor(DataRow dLabor)
	{
		decimal TechRate, CustRate;
		bool retVal;
		DataRow tRec = null;
		string procName = "Dispatch.AddInvoiceLabor " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			if (globals.GetInt(dLabor["LAYER"].ToString()) == 1)
			{
				tRec = dbRoutines.getDataByUID("SMPUser", globals.QuotedStr(dLabor["TechUID"].ToString()));
				if (tRec == null)
					tRec = dbRoutines.getDataByUID("Vendor", globals.QuotedStr(dLabor["TechUID"].ToString()));
			}
			if (tRec != null)
			{
				TechRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
				CustRate = globals.GetDecimal(tRec["LABORRATE"].ToString());
			}
			else
			{
				TechRate = 0;
				CustRate = 0;
			}
			retVal = AddDispatchLaborToProposal(dLabor, CustRate, TechRate);

			return retVal;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	/// <summary>
	/// rType 4 updates the PropTask and every other rType updates the OrderTask, both found by the
	/// row's UID.
	/// </summary>
	private static bool UpdateALaborRec(DataRow dLabor)
	{
		int rType;
		bool retVal;
		string procName = "Dispatch.UpdateLaborRec " + globals.QuotedStr(dLabor["UID"].ToString());

		try
		{
			rType = globals.GetInt( dLabor["RType"].ToString());
			retVal = true;
            if (rType == 4)
                retVal = UpdatePropTaskFromDispatch(dLabor);
            else
                retVal = UpdateOrderTaskFromDispatch(dLabor);
			return retVal;
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}

	[SqlProcedure]
	public static void GetRecordType(string OrderUID, out int result)
	{
		// Finds which order table holds OrderUID. It checks Service, Install, Invoice and Proposal
		// in that order, stops at the first hit, and sets result to 1 through 4 accordingly, or
		// leaves -1 when none has it. The out parameter is how the value reaches the SQL caller.
		DataRow oRec = null;
		result = -1;
		string procName = "Dispatch.GetRecordType " + globals.QuotedStr(OrderUID);

		try
		{
			oRec = dbRoutines.getDataRow("Select UID from Service where UID = @p1", OrderUID);
			if (oRec != null)
				result = 1;
			if (oRec ==  null)
			{
				oRec = dbRoutines.getDataRow("Select UID from Install where UID = @p1", OrderUID);
			if (oRec != null )
				result = 2;
			}
			if (oRec == null)
			{
				oRec = dbRoutines.getDataRow("Select UID from Invoice where UID = @p1", OrderUID);
			if (oRec != null)
				result = 3;
			}
			if (oRec == null)
			{
				oRec = dbRoutines.getDataRow("Select UID from Proposal where UID = @p1", OrderUID);
			if (oRec != null)
				result = 4;
			}
		}
		catch (Exception e)
		{
			dbglobals.writeELog(procName, e.Message, e);
			throw e;
		}
	}



	[SqlProcedure]
	public static void FillLaborTable(string tLaborTemp, string tTechTemp, string tOrderTemp, string tAssetTemp, string zFilter, string aFilter,
		bool doAll, bool doService, bool doInstall, bool doInvoice, bool doProposal, bool iComplete, bool IsProject)
	{
		// Rebuilds the labor temp from the live tables while keeping edits that have not been
		// written back yet. It unions one query per selected order type plus the Unavailable rows,
		// which are always included. Each result row is then checked against the temp: unknown
		// rows are inserted, unmodified rows refreshed, and rows whose source is gone removed.
		// Finally it fills in IDs, order fields, tech color and the Assets list.
		string sStr, iStr, upStr, aProp, jStr;   //the sql string
        string uStr = "";
        DataTable lDS = null;
		DataRow oRec = null;
		DataRow lRec = null;
		DataTable tbl1 = null;
		DataTable tbl2 = null;
        List<string> st = new List<string>();
        List<string> pnames = new List<string>();
        List<string> snames = new System.Collections.Generic.List<string>(); 
        string procName = "Dispatch.FillLaborTable " + globals.QuotedStr(tLaborTemp) + 
			", " + globals.QuotedStr(tTechTemp) + 
			", " + globals.QuotedStr(tOrderTemp) +
			", " + globals.QuotedStr(tAssetTemp) +
			", " + globals.QuotedStr(zFilter) + 
			", " + globals.QuotedStr(aFilter) + 
			", " + globals.QuotedStr(doAll.ToString()) +
            ", " + globals.QuotedStr(doService.ToString()) + ", " + globals.QuotedStr(doInstall.ToString()) + ", " +
            globals.QuotedStr(doInvoice.ToString()) + ", " + globals.QuotedStr(doProposal.ToString()) + ", " + globals.QuotedStr(iComplete.ToString())
			+ ", " + globals.QuotedStr(IsProject.ToString())
			;

        try
        {
			// A missing temp is logged and rebuilt. Unlike UpdateTechTime, a failed rebuild is not
			// caught here, so it ends the call.
			if (!dbRoutines.TempExists(tLaborTemp))
			{
				dbglobals.writeELog(procName, "Missing Labor temp", null);
				BuildLaborTemp(tLaborTemp);
			}
            // These updates mark every row not being processed as unlinked, except rows flagged
            // new or modified, which count as linked. A row still unlinked after the loop below is
            // deleted, so pending edits survive a refresh even when the query no longer returns
            // them.
            dbRoutines.ExecQuery("Update " + tLaborTemp + " set isLinked = 'false' where processing = 'false'");
            dbRoutines.ExecQuery("Update " + tLaborTemp + " set isLinked = Isnew where isNew = 'true'");
            dbRoutines.ExecQuery("Update " + tLaborTemp + " set isLinked = IsModified where isModified = 'true'");
            // oStr is the column list for Layer 1 rows from OrderTask or PropTask, joined to the
            // OrderAssets row whose LaborUID points at the task. When no asset is linked, coalesce
            // gives '' for the asset columns.
            string oStr = " O.UID, O.OrderUID, O.CustUID, O.TechUID, O.TimeStart, O.TimeEnd, O.CustName, O.OrderNumber, "
                + " O.DateIn, O.Tech, O.ScheduledHours, cast(1 as bit) as IsService, O.IsSub, O.StartDateTime, O.EndDateTime, 1 as Layer"
                + ", O.rSettings, coalesce(len(o.rsettings), 0) as rLen "
                + ", o.rptDays as rptDays, o.DispatchHPD, o.DispatchHours ,O.DispatchEndDate "
                + ", coalesce(a.UID, '') as OrderAssetUID, coalesce(a.AssetUID, '') as AssetUID "
                + ", coalesce(a.AssetName, '') as AssetName, coalesce(a.LaborUID, '') as laborUID, o.Publish";
            // assetStr maps OrderAssets rows that have no labor onto the same shape as Layer 2.
            // StartTime and EndTime become TimeStart and TimeEnd, TotalHours becomes
            // ScheduledHours, IsService and IsSub are 0, and Publish is 'false'. Both lists must
            // keep the same column count and order so the unions line up.
            string assetStr = " O.UID, O.OrderUID, O.CustUID, O.TechUID, O.StartTime as TimeStart, O.EndTime as TimeEnd, O.CustName, O.OrderNumber"
                + ", O.DateIn, O.TechName, O.TotalHours as ScheduledHours, cast(0 as bit) as IsService, cast(0 as bit) as IsSub, "
                + " O.StartDateTime, O.EndDateTime, 2 as Layer"
                + ", O.rSettings, coalesce(len(o.rsettings), 0) as rLen"
                + ", o.rptDays as rptDays, o.DispatchHPD, o.DispatchHours,O.DispatchEndDate "
                + ", O.UID as OrderAssetUID, O.AssetUID, O.AssetName, O.LaborUID"
                + ", 'false' as Publish";
            //  service, orderAsset rows not connected to Labor

            sStr = " Select 1 as rType, " + assetStr + ", M.ProjectUID, O.IsLocked, M.BillingStat  as BillStatus, 'Service' as rString"
                + ", Coalesce(M.RefNum, '') as RefNum "
				+ ", coalesce(M.Summary, '') as Summary"
				+ ", coalesce(M.SLACategory, '') as SLACategory"
				+ ", M.OrderStatus, M.DateTimeDue as DueDate"
                + " from OrderAssets O, Service M "
                + "where O.OrderUID = M.UID and coalesce(O.LaborUID, '') = '' "
                + zFilter;
            // zFilter is appended exactly as given, so it must be empty or begin with its own '
            // and'; aFilter gets the ' and ' here. Both are raw SQL that can refer to the O and M
            // aliases, which every part defines.
            if (aFilter != "")
                sStr = sStr + " and " + aFilter;  // have to have to for both parts of the join
            sStr = sStr + " Union ";
			sStr = sStr + " Select 1 as rType, " + oStr + ", M.ProjectUID, O.IsLocked, M.BillingStat as BillStatus, 'Service' as rString"
				+ ", Coalesce(M.RefNum, '') as RefNum, coalesce(M.Summary, '') as Summary, coalesce(o.SLACategory, '') as SLACategory"
				+ ", M.OrderStatus, M.DateTimeDue as DueDate"
				+ " from OrderTask O left outer join OrderAssets A on a.LaborUID = O.UID left outer join ServiceItem S on s.UID = o.ServiceItemUID, "
                + " Service M "
                + "where O.OrderUID = M.UID and (s.Dispatch is null or s.Dispatch = 'true') "
                + zFilter;
            if (aFilter != "")
                sStr = sStr + " and " + aFilter;  // have to have to for both parts of the join
            // When iComplete is false, locked tasks are left out. Because this is appended after
            // the Union, it limits only the task half of the service part, not the asset half.
            if (!iComplete)
                sStr += " and (O.IsLocked is null or O.IsLocked = 'false')";
			// install, orderAsset rows not connected to Labor
            iStr = "Select 2 as rType, " + assetStr + ", M.ProjectUID, O.IsLocked, M.BillingStat as BillStatus, 'Install' as rString"
                + ", Coalesce(M.RefNum, '') as RefNum"
				+ ", coalesce(M.Summary, '') as Summary"
				+ ", coalesce(M.SLACategory, '') as SLACategory"
				+ ", M.OrderStatus, M.DateTimeDue as DueDate"
				+ " from OrderAssets O, Install M "
                + "where O.OrderUID = M.UID and coalesce(O.LaborUID, '') = '' " 
                + zFilter;
            if (aFilter != "")
                iStr = iStr + " and " + aFilter;  // have to have to for both parts of the join
            iStr = iStr + " Union ";
			iStr = iStr + " Select 2 as rType, " + oStr + ", M.ProjectUID, O.IsLocked, M.BillingStat as BillStatus, 'Install' as rString"
                + ", Coalesce(M.RefNum, '') as RefNum, coalesce(M.Summary, '') as Summary"
				+ ", coalesce(o.SLACategory, '') as SLACategory"
				+ ", M.OrderStatus, M.DateTimeDue as DueDate"
				+ " from OrderTask O left outer join OrderAssets a on a.LaborUID = O.UID "
                + " left outer join ServiceItem S on s.UID = o.ServiceItemUID, "
                + " Install M "
                + "where O.OrderUID = M.UID and (s.Dispatch is null or s.Dispatch = 'true') "
                + zFilter;
            if (aFilter != "")
                iStr = iStr + " and " + aFilter;  // have to have to for both parts of the join
            if (!iComplete)
                iStr += " and (O.IsLocked is null or O.IsLocked = 'false')";
            // invoices
            jStr = "Select 3 as rType, " + assetStr + ", M.ProjectUID, O.IsLocked, 'Invoiced' as BillStatus "
                + ",'Invoice' as rString "
                + ", Coalesce(M.RefNum, '') as RefNum "
				+ ", coalesce(M.Summary, '') as Summary"
				+ ", coalesce(M.SLACategory, '') as SLACategory"
				+ ", 'Invoiced' as OrderStatus, M.DueDate as DueDate"
                + " from OrderAssets O, Invoice M "
                + "where coalesce(O.LaborUID, '') = '' and O.OrderUID = M.UID and " 
                + " M.InvoiceTypeCode <> 8 "
                + " and M.IsFromOrder = 'false' and m.QBInvoice = 'false' "
                + zFilter;
            if (aFilter != "")
                jStr = jStr + " and " + aFilter;  // have to have to for both parts of the join
            jStr = jStr + " Union ";
			jStr = jStr + " Select 3 as rType, " + oStr + ", M.ProjectUID, O.IsLocked, 'Invoiced' as BillStatus, 'Invoice' as rString"
                + ", Coalesce(M.RefNum, '') as RefNum, coalesce(M.Summary, '') as Summary"
				+ ", coalesce(o.SLACategory, '') as SLACategory"
				+ ", 'Invoiced' as OrderStatus, M.DueDate as DueDate"
				+ " from OrderTask O left outer join OrderAssets a on a.LaborUID = O.UID "
                + " left outer join ServiceItem S on s.UID = o.ServiceItemUID, "
                + " Invoice M "
                + "where O.OrderUID = M.UID and (s.Dispatch is null or s.Dispatch = 'true') "
                + " and M.InvoiceTypeCode <> 8 "
                + " and M.IsFromOrder = 'false' and M.QBInvoice = 'false' "
                + zFilter;
            if (aFilter != "")
                jStr = jStr + " and " + aFilter;  // have to have to for both parts of the join
            if (!iComplete)
                jStr += " and (O.IsLocked is null or O.IsLocked = 'false')";
            // proposals
			aProp = "Select 4 as rType, " + oStr + ", M.ProjectUID, cast(0 as bit), 'Proposed' as BillStatus, 'Proposal' as rString"
                + ", Coalesce(M.RefNum, '') as RefNum "
				+ ", coalesce(M.Summary, '') as Summary"
				+ ", coalesce(o.SLACategory, '') as SLACategory"
				+ ", M.BidCode as OrderStatus, StartDate as DueDate"
				+ " from PropTask O left outer join OrderAssets a on a.LaborUID = O.UID "
                + " left outer join ServiceItem S on s.UID = o.ServiceItemUID, "
                + " Proposal M "
                + "where O.OrderUID = M.UID and (s.Dispatch is null or s.Dispatch = 'true') "
                + " and  M.Approved = 'false' and M.Closed = 'false' " + zFilter;
            if (aFilter != "")
                aProp = aProp + " and " + aFilter;  // have to have to for both parts of the join
            if (!iComplete)
                aProp += " and (O.IsLocked is null or O.IsLocked = 'false')";
            // finaly, unavailable
            upStr = "Select 6 as rType, " + oStr + ", '', O.IsLocked, 'Unavailable' as BillStatus, 'Unavailable' as rString"
                + ", '', '', coalesce(o.SLACategory, '') as SLACategory"
                + ", 'Unavailable' as OrderStatus, o.DateIn as DueDate"
                + " from OrderTask O left outer join OrderAssets a on a.LaborUID = O.UID "
                + "where Unavailable = 'true'";
            if (aFilter != "" && !IsProject)
                upStr = upStr + " and " + aFilter;
			// now compose it all together
			aFilter = aFilter.Replace("O.DateIn", "M.NextInvoiceDate");

            // uStr starts empty and becomes ' union ' after the first part added, so every later
            // part is preceded by a union and the first is not. With doInstall alone the list is
            // '', iStr, ' union ', upStr; with no flags set at all, it is just '' and upStr.
            if (doService || doAll)
            {
                pnames.Add(sStr);
                uStr = " union ";
            }
            if (doInstall || doAll)
            {
                pnames.Add(uStr);
                pnames.Add(iStr);
                uStr = " union ";
            }
            if (doInvoice || doAll)
            {
                pnames.Add(uStr);
                pnames.Add(jStr);
                uStr = " union ";
            }
            if (doProposal || doAll)
			{
                pnames.Add(uStr);
                pnames.Add(aProp);
                uStr = " union ";
			}
            pnames.Add(uStr);
            pnames.Add(upStr);
            lDS = dbRoutines.GetDataTable(globals.ListToString(pnames));
            // have to see if any of the old ones are gone, if they are, need to delete them.
            if (lDS != null)
            {
                // Each result row is matched by UID against the temp, and against OrderTask, then
                // PropTask, then OrderAssets.
                foreach (DataRow chkRow in lDS.Rows)
                {
                    lRec = dbRoutines.getDataRow("Select * from " + tLaborTemp + " where uid = @p1", chkRow["UID"]);
                    oRec = dbRoutines.getDataRow("Select * from ordertask where uid = @p1", chkRow["UID"]);
                    if (oRec == null)
                        oRec = dbRoutines.getDataRow("Select * from proptask where uid = @p1", chkRow["UID"]);
					if (oRec == null)
						oRec = dbRoutines.getDataRow("Select * from orderAssets where uid = @p1", chkRow["UID"]);
					// There are three cases. With no source row and a temp row not flagged new,
					// the temp row is deleted. With a source row but no temp row, a copy is
					// inserted as a new temp row. With both, the temp row is refreshed from the
					// query unless IsModified, so pending edits are not overwritten. Inserted and
					// refreshed rows are marked linked.
					if (oRec == null && lRec != null && !globals.GetBoolean(lRec["isNew"]))
                        dbRoutines.execQuery("delete from " + tLaborTemp + " where UID = @p1", chkRow["UID"]);
                    else if (oRec != null && lRec == null)
                    {
                        lRec = dbRoutines.NewRec(tLaborTemp, "DS");
                        dbRoutines.CopyRecFully(chkRow, lRec);
                        lRec["isLinked"] = true;
                        dbRoutines.InsertRecord(lRec, tLaborTemp);
                    }
                    else if (oRec != null && lRec != null)
                    { // update the info in case it's changed...
                        if (!globals.GetBoolean(lRec["IsModified"]))
                        {
                            dbRoutines.CopyRecFully(chkRow, lRec);
                            lRec["isLinked"] = true;
                            dbRoutines.UpdateFullRec(lRec, tLaborTemp);
                        }
                    }
				}
			}
            // Rows left unlinked were not returned this time and have no pending edit, so they are
            // removed unless processing is set.
            dbRoutines.ExecQuery("delete from " + tLaborTemp + " where islinked = 'false' and processing = 'false'");
            pnames.Clear();
            // TechID, OrderID and AssetID are copied by UID from the tech, order and asset temps,
            // so those temps need to be filled first. Rows with no match get 0 instead of null,
            // and null IsNew, IsModified and processing flags become false.
            pnames.Add("Update a");
            pnames.Add("Set a.TechID = b.TechID");
            pnames.Add("from " + tLaborTemp + " a, " + tTechTemp + " b");
            pnames.Add("where a.TechUID = b.TechUID;");
            pnames.Add("Update a");
            pnames.Add("Set a.OrderID = b.OrderID");
            pnames.Add("from " + tLaborTemp + " a, " + tOrderTemp + " b ");
            pnames.Add("where a.OrderUID = b.UID;");
            pnames.Add("Update a");
            pnames.Add("Set a.AssetID = b.AssetID");
            pnames.Add("from " + tLaborTemp + " a, " + tAssetTemp + " b");
            pnames.Add("where a.AssetUID = b.AssetUID;");
            pnames.Add("Update " + tLaborTemp);
            pnames.Add("Set IsNew = 'false' where isnew is null;");
            pnames.Add("Update " + tLaborTemp);
            pnames.Add("Set IsModified = 'false' where isModified is null;");
            pnames.Add("Update " + tLaborTemp);
            pnames.Add("Set processing = 'false' where processing is null;");
            pnames.Add("Update " + tLaborTemp + " set OrderID = 0 where orderid is null;");
            pnames.Add("Update " + tLaborTemp + " set TechID = 0 where Techid is null;");
            pnames.Add("Update " + tLaborTemp + " set AssetID = 0 where Assetid is null;");
            dbRoutines.ExecQuery(globals.ListToString(pnames));
			// Order fields are pulled per rType from the matching table. Service and Install
			// supply invoiced, Closed, address, phone, request text and the OrderStatus color.
			// Invoice rows are always IsInvoice true, and Proposal rows also set IsApproved and
			// are always IsInvoice false. Color is not set for invoice or proposal rows.
			dbRoutines.ExecQuery("update a set a.IsInvoice = b.invoiced, a.isClosed = b.Closed, a.AddressBlock = b.AddressBlock, a.Phone = b.FPhone, a.ServReq = b.ServReq, a.Color = c.Color from " 
				+ tLaborTemp + " a, Service B left outer join OrderStatus c on c.UID = b.OrderSTatusUID  where a.rType = 1 and a.OrderUID = b.UID");
			dbRoutines.ExecQuery("update a set a.IsInvoice = b.invoiced, a.isClosed = b.Closed, a.AddressBlock = b.AddressBlock, a.Phone = b.FPhone,a.ServReq = b.ServReq, a.Color = c.Color from "
				+ tLaborTemp + " a, Install B left outer join OrderStatus c on c.UID = b.OrderSTatusUID  where a.rType = 2 and a.OrderUID = b.UID");
			dbRoutines.ExecQuery("update a set a.IsInvoice = 'true', a.isClosed = b.Closed, a.AddressBlock = b.AddressBlock, a.Phone = b.FPhone, a.ServReq = b.ServReq from " 
				+ tLaborTemp + " a, Invoice B  where a.rType = 3 and a.OrderUID = b.UID");
			dbRoutines.ExecQuery("update a set a.IsApproved = b.Approved, a.IsInvoice = 'false', a.isClosed = b.Closed, a.AddressBlock = b.AddressBlock,a.Phone = b.FPhone, a.ServReq = b.ServReq from " 
				+ tLaborTemp + " a, Proposal B  where a.rType = 4 and a.OrderUID = b.UID");
            // tColor is cleared first, so rows whose tech is not in SMPUser, such as vendor techs,
            // end up with '' instead of a stale color.
            dbRoutines.ExecQuery("update " + tLaborTemp + " set tColor = ''");
            dbRoutines.ExecQuery("update a set a.tColor = t.TechColor from " + tLaborTemp + " a, smpUser t where a.TechUID = t.UID");
            // finaly, build an assets column
            tbl2 =  dbRoutines.GetDataTable("Select * from " + tLaborTemp);
            if (tbl2 != null)
            {
                foreach (DataRow rec1 in tbl2.Rows)
                {
                    tbl1 = dbRoutines.getDataTable("Select AssetName from OrderAssets where LaborUID = @p1", rec1["UID"]);
                    if (tbl1 != null)
                    {
                        snames.Clear();
                        foreach (DataRow rec2 in tbl1.Rows)
                        {
                            snames.Add("     " + rec2["AssetName"].ToString());
                        }
                        rec1["Assets"] = globals.ListToString(snames);
                        dbRoutines.UpdateTable(rec1, tLaborTemp, "Assets");
                    }
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }

    [SqlProcedure]
    public static void DoOrderQuery(string tOrderList, string zFilter, bool doAll, bool doService, bool doInstall, bool doInvoice, bool doProposal, bool doUnAssigned)
    {
        // Refreshes the order temp with open orders of the chosen types. The first selected part
        // carries a SELECT INTO a scratch temp (iTemp) and later parts are unioned onto it. The
        // order temp is then emptied, refilled from iTemp, and each row gets its OrderID from
        // RecUID.
        string pStr, iTemp;   //the sql string

        List<string> pnames = new List<string>(); // for each section
        bool doneFirst;         
        string procName = "Dispatch.DoOrderQuery " + globals.QuotedStr(tOrderList) +
            ", " + globals.QuotedStr(zFilter) +
            ", " + globals.QuotedStr(doAll.ToString()) +
            ", " + globals.QuotedStr(doService.ToString()) + ", " + globals.QuotedStr(doInstall.ToString()) + ", " +
            globals.QuotedStr(doInvoice.ToString()) + ", " + globals.QuotedStr(doProposal.ToString()) + ", " + globals.QuotedStr(doUnAssigned.ToString());


        try
        {
            pStr = "";
            iTemp = globals.GetUID("#");
            // Only the first SELECT of a union can hold the INTO clause, so doneFirst records
            // whether it has been placed.
            string indexStr = "into " + iTemp;
			doneFirst = false;

			if (!dbRoutines.TempExists(tOrderList))
				BuildOrderTemp(tOrderList);
			// Here the ' and ' prefix is added to zFilter, unlike FillLaborTable, where the caller
			// supplies it. The filter is then appended to every part and to the final insert.
			if (zFilter != "")
                zFilter = " and " + zFilter;

            if (doService || doAll)
            {
                pnames.Add("Select m.UID, m.OrderNumber,  m.CustUID, m.CustName,  M.DateTimeIn as DateIn, M.ProjectUID, 1 as rType, 'Service Order' as rString,");
                pnames.Add("'Service Order \n' + Cast(m.ORDERNUMBER as varchar(20)) + '\n' + M.CustName as pCaption,");
                pnames.Add("'Service Order ' + Cast(m.ORDERNUMBER as varchar(20)) +  ' ' +   M.CustName as lCaption");
                pnames.Add(", M.ServiceCodeUID,  M.CertCodeUID,  M.ZoneUID" );
				pnames.Add(", M.RefNum, M.Summary");
				pnames.Add(", M.SLACategory");
				pnames.Add(", M.OrderStatus, M.DateTimeDue, M.StartDate, M.EndDate, c.color, M.Zone");
                pnames.Add(indexStr);
				doneFirst = true;
				pnames.Add("from Service M left outer join OrderStatus c on c.UID = M.OrderStatusUID ");
                pnames.Add("where M.Closed = 'false'");
                // An order is kept when it has no OrderStatusUID, or when its status has
                // onDispatch true.
                pnames.Add(" and (coalesce(len(m.OrderStatusUID), 0) = 0 or c.onDispatch = 'true')");
                // With doUnAssigned, only orders with no OrderTask at all are kept; the proposal
                // part checks PropTask instead.
                if (doUnAssigned)
                    pnames.Add("and M.UID not in (select distinct orderuid from ordertask)");
                pnames.Add(zFilter);
                pStr = "union";
            }
            if (doInstall || doAll)
            {
                pnames.Add(pStr);
                pnames.Add("Select m.UID, m.OrderNumber,  m.CustUID, m.CustName,  M.DateTimeIn as DateIn, M.ProjectUID, 2 as rType, 'Install Order' as rString,");
                pnames.Add("'Install Order \n ' + Cast(m.ORDERNUMBER as varchar(20)) + '\n'  +  M.CustName as pCaption,");
                pnames.Add("'Install Order ' + Cast(m.ORDERNUMBER as varchar(20)) + ' ' +  M.CustName as lCaption");
                pnames.Add(", M.ServiceCodeUID, M.CertCodeUID,  M.ZoneUID");
				pnames.Add(", M.RefNum, M.Summary");
				pnames.Add(", M.SLACategory");
                pnames.Add(", M.OrderStatus, M.DateTimeDue, M.StartDate, M.EndDate, C.Color, m.Zone");
                if (!doneFirst)
                {
                    pnames.Add(indexStr);
					doneFirst = true;
				}
				pnames.Add("from Install M left outer join OrderStatus c on c.UID = M.OrderSTatusUID ");
                pnames.Add("where M.Closed = 'false'");
                pnames.Add(" and (coalesce(len(m.OrderStatusUID), 0) = 0 or c.onDispatch = 'true')");
                if (doUnAssigned)
                    pnames.Add("and M.UID not in (select distinct orderuid from ordertask)");
                pnames.Add(zFilter);
                pStr = "union";
            }
            if (doInvoice || doAll)
            {
                pnames.Add(pStr);
                pnames.Add("Select m.UID, m.InvoiceNumber as OrderNumber,  m.CustUID, m.CustName,  M.InvoiceDate as DateIn, m.ProjectUID, 3 as rType, 'Invoice' as rString,");
                pnames.Add("'Invoice \n ' + Cast(m.InvoiceNumber as varchar(20)) + '\n'  +  M.CustName as pCaption,");
                pnames.Add("'Invoice ' + Cast(m.InvoiceNumber as varchar(20)) + ' ' +  M.CustName as lCaption");
                pnames.Add(", M.ServiceCodeUID, M.CertCodeUID,  M.ZoneUID");
				pnames.Add(", M.RefNum, M.Summary");
				pnames.Add(", M.SLACategory");
                pnames.Add(", 'Invoiced' as OrderStatus, M.DueDate as DateTimeDue, M.StartDate, M.EndDate, '' as Color, m.Zone");
                if (!doneFirst)
                {
                    pnames.Add(indexStr);
					doneFirst = true;
				}
				pnames.Add("from Invoice M");
                // Invoices are limited by type code (not 7 or 8), by IsFromOrder and qbInvoice
                // both false, and by not being Closed.
                pnames.Add("where InvoiceTypeCode <> 8 and InvoiceTypeCode <> 7 and isfromorder = 'false' and qbInvoice = 'false' and Closed = 'false'");
                if (doUnAssigned)
                    pnames.Add("and UID not in (select distinct orderuid from ordertask)");
                pnames.Add(zFilter);
                pStr = "union";
            }
            if (doProposal || doAll)
            {
                pnames.Add(pStr);
                pnames.Add("select M.UID, M.OrderNumber, m.CustUID, M.Name as CustName, M.DateTimeIn as DateIn, m.ProjectUID, 4 as rType, 'Proposal' as rString,");
                pnames.Add("'Proposal \n ' + Cast(m.ORDERNUMBER as varchar(20)) + '\n'  +  M.Name as pCaption,");
                pnames.Add("'Proposal '  + Cast(m.ORDERNUMBER as varchar(20)) +  ' ' +   M.Name as lCaption");
                pnames.Add(", ServiceCodeUID, CertCodeUID,  M.ZoneUID" );
				pnames.Add(", RefNum, Summary");
				pnames.Add(", SLACategory");
				pnames.Add(", BidCode as OrderStatus, EndDate as DateTimeDue, StartDate, EndDate, '' as Color, m.Zone");
				// The proposal part takes the INTO clause only when it is the sole part selected.
				if (!doneFirst)
					pnames.Add(indexStr);
				pnames.Add("from Proposal M");
                pnames.Add("where Approved= 'false' and  Closed = 'false'");
                if (doUnAssigned)
                    pnames.Add("and UID not in (select distinct orderuid from proptask)");
                pnames.Add(zFilter);
                pStr = " union";
            }
            // With doAll false and no type flags set, nothing runs and the order temp is left
            // exactly as it was.
            if (pnames.Count > 0)
            {
                // The ORDER BY at the end sorts the whole union before it is stored in iTemp.
                if (pStr != "")
                    pnames.Add("Order by rstring, OrderNumber, custName");
                pnames.Add(";");
				// The order temp is emptied before the refresh, so every order is inserted again
				// and receives a new RecUID and OrderID.
				dbRoutines.ExecQuery("Delete from " + tOrderList);
				dbRoutines.ExecQuery(globals.ListToString(pnames));
                pnames.Clear();
                // The insert renames the scratch columns to the temp's names: CertCodeUID to
                // CertUID, ServiceCodeUID to sCodeUID and DateTimeDue to DueDate.
                pnames.Add("insert into " + tOrderList
                    + "(UID, OrderNumber, RefNum, CustUID, CustName, DateIn, ProjectUID, rType, rString, pCaption, lCaption, ZoneUID, CertUID, sCodeUID, Summary, SLACategory, OrderStatus, DueDate, StartDate, EndDate, Color, Zone)");
                pnames.Add("Select UID, OrderNumber, RefNum, CustUID, CustName, DateIn, ProjectUID, rType, rString, pCaption, lCaption, ZoneUID, CertCodeUID, ServiceCodeUID, Summary, SLACategory, OrderStatus, DateTimeDue, StartDate, EndDate, Color, Zone");
                pnames.Add("from " + iTemp);
                pnames.Add("where  UID not in (Select distinct UID from " + tOrderList + ")");
                pnames.Add(zFilter + ";");
                dbRoutines.ExecQuery(globals.ListToString(pnames));
                pnames.Clear();
                // now delete any that DIDN't pass the filter THIS time
                pnames.Add("delete from  " + tOrderList);
                pnames.Add("where UID not in (Select distinct UID from " + iTemp + ");");
                dbRoutines.ExecQuery(globals.ListToString(pnames));
                pnames.Clear();
				// make sure this is filled in:

				pnames.Add("Update " + tOrderList);
				// New rows take their RecUID as OrderID; FillLaborTable copies these OrderID
				// values into the labor temp.
				pnames.Add("Set OrderID = RecUID where OrderID is null;");

				dbRoutines.ExecQuery(globals.ListToString(pnames));
			}
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }
    
    [SqlProcedure]
    public static void UpdateTechList(string tTemp, string aZone, string WorkGroup)
    {
        // Rebuilds the tech temp from scratch with only UID, name and IsSub, using the same zone
        // and work group rules as UpdateTechTime, except that vendors must also have ShowDispatch
        // true. Because the temp is emptied first, each call gives every tech a new RecUID and
        // TechID.
        List<string> st = new List<string>();
        List<Object> p = new List<Object>();
        string zoneParam = "";
        string groupParam = "";
        string procName = "Dispatch.UpdateTechList " + globals.QuotedStr(tTemp) + ", " + globals.QuotedStr(aZone) + ", " + globals.QuotedStr(WorkGroup);

        try
        {
            // Parameters are added only for real filter values, and each name comes from p.Count.
            // The work group is therefore @p1 when there is no zone value and @p2 when there is;
            // for example, aZone 'Z1' with WorkGroup 'all' gives only @p1, for the zone.
            if (aZone != "" && aZone != "all")
            {
                p.Add(aZone);
                zoneParam = "@p" + p.Count;
            }
            if (WorkGroup != "" && WorkGroup != "all")
            {
                p.Add(WorkGroup);
                groupParam = "@p" + p.Count;
            }
            st.Add("Delete from " + tTemp + ";"); // clear it.
            st.Add("Insert into " + tTemp);
            st.Add("(TechUID, TechName, IsSub)");
            st.Add("Select T.UID, T.Name, 'false'");
            st.Add("from SMPUser T");
            st.Add("where t.IsActive = 'true' and t.IsTech = 'true' and t.HideOnLabor = 'false'");
            // Here a tech with no zone means a ZoneUID that is null or an empty string.
            if (aZone == "")
                st.Add("and (ZoneUID is null or ZoneUID = '')");
            else if (aZone != "all")
                st.Add("and ZoneUID = " + zoneParam);
            if (WorkGroup == "")
                st.Add("and t.UID not in (Select distinct TechUID from WorkDetail)");
            else if (WorkGroup != "all")
                st.Add("and t.UID in (Select Distinct techUID from workDetail where WorkGroupUID = " + groupParam + ")");
            st.Add("union");
            st.Add("Select T.UID, T.Name, 'true'");
            st.Add("from Vendor T");
            st.Add("where t.IsActive = 'true' and t.IsSub = 'true' and t.UseAsTech = 'true' and ShowDispatch = 'true'");
            if (aZone == "")
                st.Add("and (ZoneUID is null or ZoneUID = '')");
            else if (aZone != "all")
                st.Add("and ZoneUID = " + zoneParam);
            if (WorkGroup == "")
                st.Add("and t.UID not in (Select distinct TechUID from WorkDetail)");
            else if (WorkGroup != "all")
                st.Add("and t.UID in (Select Distinct techUID from workDetail where WorkGroupUID = " + groupParam + ")");
            st.Add(";");
            st.Add("update " + tTemp );
            st.Add("set techID = RecUID where techID is null;");
            // The vendor half reuses the same parameter names, so one value per filter serves both
            // halves of the union.
            dbRoutines.execQuery(globals.ListToString(st), p);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(procName, e.Message, e);
            throw e;
        }
    }






}
