/*
 * Generates work orders from recurring order templates and invoices from recurring billing
 * records, both exposed as SQL Server CLR stored procedures. GenerateRecurOrders reads due
 * template detail rows in customer, template and sequence order, starts one Service or Install
 * order per run of rows from the same template, copies each detail into order detail, task,
 * service or material rows, and moves each template item's next date forward through
 * SetNextRecurDate. setOrderDate and IsWeekDayAvailable shift a copied item's date onto a weekday
 * the template allows. GenerateRecurring hands each qualifying recurring record to
 * CreateInvoiceFromRecurring, round after round in date mode. Both procedures name a global
 * temporary table in rUID and insert into it the UID of each order or invoice they create.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

public partial class Clone
{
    #region GenerateRecurOrders
    /// <summary>
    /// Creates orders from recurring order templates. A blank roUID runs date mode: it picks detail
    /// rows whose NextDate is empty or on or before the search date, on templates that are not
    /// closed, starting at StartDate and stepping a day at a time up to EndDate. A non-blank roUID
    /// takes only that template's rows flagged GenerateNow and runs a single pass. result counts
    /// the orders started and rUID names the global table that lists their UIDs.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GenerateRecurOrders(DateTime StartDate, DateTime EndDate, string roUID, string UserUID, out int result, out string rUID)
    {
        // rSectionOne holds the selection condition shared by the row query and the mapping-table
        // query, so both see the same template rows in a pass.
        String rSectionOne = null;
        String roOrderUID, nRoDetailTemp, woDetailUID, orderDetail, holdUID;
        // workToDo ends the outer pass loop when true. The package and hold calls also write to
        // it, but it is reassigned after every pass, so their value does not decide whether
        // another pass runs.
        Boolean workToDo = false;
        DateTime iDate;
        List<string> list = new List<string>();
        DataSet dSet = null;
        DataRow dMaster = null;
        DataRow dOrders = null;
        DataRow dDetail = null;
        DataRow dRepair = null;
        DataRow dCust = null;
        DataRow dUser = null;
        DataRow dItemDetail = null;
        DataRow dLabor = null;
        DataRow dOrderDetail = null;
        // Read once. When a defaults row exists, its OrderPriority overrides the priority on every
        // order started here.
        DataRow dDef = dbRoutines.GetDataRow("Select OrderPriority from defaults");
        DataSet dSet1 = null;
        DataRow dItem = null;
        // asService records whether the pending order in dMaster is a Service (true) or an Install
        // order. This lets it be finished with the right totals, customs and table after the
        // current row has moved on to another template.
        Boolean asService = true;
        // parms carries the single @p1 value of rSectionOne: the search date in date mode or the
        // template UID otherwise. pValues is reused for the two-parameter mapping updates.
        List<object> parms = new List<object>();
        List<object> pValues = new List<object>();

        result = 0;
        // The name is set before anything else, so it is returned on every path. In date mode with
        // nothing due through EndDate, the method returns before this table is created.
        rUID = globals.GetUID("##RO");
        string myMethod = "Clones.GenerateRecurOrders " + globals.QuotedStr(StartDate.ToString()) + ", " + globals.QuotedStr(EndDate.ToString()) + ", " +
                          globals.QuotedStr(roUID) + ", , " + globals.QuotedStr(UserUID);
        try
        {
            // iDate is the search date in date mode. It only moves forward, one day per step.
            iDate = StartDate;

            // dUser holds the user row that fills TakenBy. It stays null for a blank UserUID or
            // an unknown user.
            if (UserUID != "") dUser = dbRoutines.getDataByUID("SMPUser", UserUID);

            // Date mode filters by next date and open templates. Template mode filters by
            // GenerateNow and the template UID. Either way the condition reads @p1 from parms.
            if (roUID == "")
            {
                parms.Add(iDate);
                rSectionOne = "(a.NextDate is null or a.NextDate <= @p1) and a.OrderUID not in (select UID from roOrder where closed = 'true')";
            }
            else
            {
                parms.Add(roUID);
                rSectionOne = "a.GenerateNow = 'true' and a.OrderUID = @p1";
            }
            // Rows are kept only when ItemTypeCode is 0 or DetailUID is non-empty, and only on
            // templates that have a customer. The sort makes each template's rows adjacent and in
            // Sequence order, which the order-change test in the pass depends on.
            list.Add("Select a.UID, a.OrderUID, a.ItemTypeCode, a.Sequence, a.DetailUID, b.custUID");
            list.Add("From roDetail a, roOrder b");
            list.Add("Where " + rSectionOne);
            list.Add("and a.OrderUID = b.UID and (a.ItemTypeCode = 0 or coalesce(len(a.DetailUID), 0) > 0)");
            list.Add("and coalesce(Len(CustUID), 0) > 0");
            list.Add("Order by CustUID, OrderUID, Sequence");
            dSet = dbRoutines.getDataSet(globals.ListToString(list), parms);
            if (roUID == "")
            {
                // When nothing is due on StartDate, the search date moves forward until a date has
                // rows or iDate reaches EndDate. Example: StartDate Monday, EndDate Thursday,
                // first rows due Wednesday: the loop queries Tuesday, then Wednesday, and stops.
                while (iDate < EndDate && dSet != null && dSet.Tables["Table"].Rows.Count == 0)
                {
                    list.Clear();
                    parms.Clear();
                    iDate = iDate.AddDays(1);
                    parms.Add(iDate);
                    rSectionOne = "(a.NextDate is null   or a.NextDate <= @p1) and a.OrderUID not in (select UID from roOrder where closed = 'true')";
                    list.Add("Select a.UID, a.OrderUID, a.ItemTypeCode, a.Sequence, a.DetailUID, b.custUID");
                    list.Add("From roDetail a, roOrder b");
                    list.Add("Where " + rSectionOne);
                    list.Add("and a.OrderUID = b.UID and (a.ItemTypeCode = 0 or coalesce(len(a.DetailUID), 0) > 0)");
                    list.Add("and coalesce(Len(CustUID), 0) > 0");
                    list.Add("Order by CustUID, OrderUID, Sequence");
                    dSet = dbRoutines.getDataSet(globals.ListToString(list), parms);
                    list.Clear();
                }
                // Nothing is due through EndDate, so the method returns with result 0. Template
                // mode has no such check: an empty result still creates the table and runs one
                // pass that starts no order.
                if (dSet == null || (dSet != null && dSet.Tables["Table"].Rows.Count == 0)) return;
            }

            // Created once, before the first pass. Every order started in any pass is listed here.
            dbRoutines.ExecQuery("Create table " + rUID + "( UID nvarchar(20))");
            roOrderUID = "";
            // Each pass handles the rows in dSet. Date mode may start further passes for later
            // dates; template mode always ends after one.
            while (!workToDo && dSet != null)
            {
                list.Clear();

                // A new local temporary table for each pass. It maps each template UID (OldUID) to
                // the UID of the row created from it (NewUID), so parent links and pack pointers
                // can be re-aimed at the copies.
                nRoDetailTemp = globals.GetUID("#ID");

                // The first half takes every roDetail row matching rSectionOne, without the
                // ItemTypeCode or DetailUID filter used by the row query. The union adds the roMat
                // rows those details point at, with an empty parent. OldParentUID keeps the
                // template parent link, which is resolved after the pass.
                list.Add("Select a.RecUID as OldRecUID, a.UID as OldUID, a.ParentUID as OldParentUID, a.UID as NewUID, a.parentUID as newParentUID, a.RecUID  as newRecUID into " + nRoDetailTemp);
                list.Add("From roDetail a, roOrder b");
                list.Add("Where " + rSectionOne);
                list.Add("and a.OrderUID = b.UID");
                list.Add("and coalesce(Len(CustUID), 0) > 0");
                list.Add("union");
                list.Add("Select c.RecUID as OldRecUID, c.UID as OldUID, '' as OldParentUID, c.UID as NewUID, '' as newParentUID, a.RecUID  as newRecUID");
                list.Add("From roDetail a, roOrder b, roMat c");
                list.Add("Where " + rSectionOne);
                list.Add("and a.OrderUID = b.UID");
                list.Add("and c.UID = a.DetailUID");
                list.Add("and coalesce(Len(b.CustUID), 0) > 0");
                dbRoutines.execQuery(globals.ListToString(list), parms);
                // All new-side columns are blanked. Only template rows whose copy is actually made
                // get a NewUID below, so blank entries match no new row in the link updates.
                dbRoutines.ExecQuery("Update " + nRoDetailTemp + " set NewUID = '', NewParentUID ='', newRecUID = 0");

                foreach (DataRow dRecurr in dSet.Tables["Table"].Rows)
                {
                    // The template order row is reloaded for every detail row. It feeds both the
                    // header copy and the weekday check in setOrderDate.
                    dOrders = dbRoutines.getDataByUID("ROOrder", dRecurr["OrderUID"].ToString());
                    woDetailUID = "";

                    // A different template begins. The pending order is finished first, then a new
                    // one is started for this template.
                    if (dRecurr["OrderUID"].ToString() != roOrderUID)
                    {
                        // dMaster is null for the first row of a pass, so there is nothing to
                        // finish then.
                        if (dMaster != null)
                        {
                            //Update pack detail pointers that where we use recursion technique for parent pack items
                            dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderServices a, " + nRoDetailTemp + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);
                            // These pointer updates run after all of this order's child rows are
                            // saved. They touch only rows of the new order, and only where the
                            // mapping table holds the old UID.
                            dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderTask a, " + nRoDetailTemp + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);
                            dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from OrderMat a, " + nRoDetailTemp +  " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);

                            // Every repair on the template is copied onto the new order, dated
                            // today. roOrderUID still holds the previous template here.
                            dSet1 = dbRoutines.getDataSet("Select * from roRepair where orderuid = @p1", roOrderUID);
                            if (dSet1 != null)
                            {
                                foreach (DataRow dr in dSet1.Tables["Table"].Rows)
                                {
                                    dRepair = dbRoutines.NewRec("Repair", "RR");
                                    // The master is copied first and the template repair second,
                                    // so repair values overwrite shared columns. OrderUID and
                                    // DateIn are then set to the new order and today.
                                    dbRoutines.CopyRec(dMaster, dRepair);
                                    dbRoutines.CopyRec(dr, dRepair);
                                    dRepair["OrderUID"] = dMaster["UID"];
                                    dRepair["DateIn"] = DateTime.Now.Date;
                                    dbRoutines.InsertRecord(dRepair, "Repair");
                                }
                            }
                            // Totals and customs are set on dMaster while it is unsaved. The
                            // header row is inserted last, after its detail rows and repairs.
                            Order.SetTotals(dMaster, null, asService, false, false);
                            if (asService)
                            {
                                // Custom fields are created for the new order, then the template's
                                // recur-order customs are copied to it. They are keyed by
                                // roOrderUID, which still names the template of this order.
                                dbglobals.newCustom(globals.tSubModule.tsService, dMaster);
                                dbglobals.CopyCustoms(globals.tSubModule.tsRecurOrder, globals.tSubModule.tsService, roOrderUID, dMaster["UID"].ToString());
                                dbRoutines.InsertRecord(dMaster, "Service");                                
                            }
                            else
                            {
                                dbglobals.newCustom(globals.tSubModule.tsInstall, dMaster);
                                dbglobals.CopyCustoms(globals.tSubModule.tsRecurOrder, globals.tSubModule.tsInstall, roOrderUID, dMaster["UID"].ToString());
                                dbRoutines.InsertRecord(dMaster, "Install");
                            }
                            // Clearing dMaster marks that no order is pending.
                            dMaster = null;
                        }
                        // AsInstall on the template picks the order kind. When false, a Service
                        // order is made (SO prefix, Order number sequence); when true, an Install
                        // order (IO prefix, Install number sequence).
                        asService = !globals.GetBoolean(dOrders["AsInstall"].ToString());
                        roOrderUID = dRecurr["OrderUID"].ToString();
                        dCust = dbRoutines.getDataByUID("Cust", dRecurr["CustUID"].ToString());
                        // result counts orders started, not detail rows. In date mode one template
                        // can yield an order in several passes.
                        result = result + 1;
                         
                        if (!globals.GetBoolean(dOrders["AsInstall"].ToString())) dMaster = dbRoutines.NewRec("Service", "SO");
                        else dMaster = dbRoutines.NewRec("Install", "IO");

                        // The new UID is listed for the caller at once, before the header row is
                        // saved.
                        dbRoutines.execQuery("Insert into " + rUID + "  select @p1", dMaster["UID"]);

                        // Customer values go in first, so the template copy that follows overrides
                        // them where both set a column.
                        if (dCust != null)
                        {
                            dbRoutines.CopyRec(dCust, dMaster);
                            dMaster["Custuid"] = dCust["UID"].ToString();  //cust copy resets
                        }

                        dbRoutines.CopyRec(dOrders, dMaster);
                        if (dDef != null) dMaster["Priority"] = globals.GetInt(dDef["OrderPriority"].ToString());
                        dbglobals.SetLeadTech(dMaster);
                        if (dCust != null) dMaster["CustName"] = dCust["Name"].ToString();
                        if (!globals.GetBoolean(dOrders["AsInstall"].ToString()))dMaster["ORDERNUMBER"] = nextNum.getNextNum((int)NextNumTypes.Order);
                        else dMaster["ORDERNUMBER"] = nextNum.getNextNum((int)NextNumTypes.Install) ;
                        dMaster["InvoiceTypeCode"] = (int)iTypes.itSalesOrder;
                        dMaster["ROUID"] = dRecurr["ORDERUID"].ToString();
                        dMaster["DateTimeIn"] = DateTime.Now ;
                        if (dUser != null)
                        {
                            dMaster["TakenByUID"] = UserUID;
                            dMaster["TakenBy"] = dUser["Name"].ToString();
                        }
                        dbRoutines.CopyRec(dRecurr, dMaster);
                    }
                    // The full template detail is reread by UID because the selection carries only
                    // a few columns. If the row is missing, it is skipped without error and its
                    // dates stay unchanged.
                    dDetail = dbRoutines.getDataByUID("RODetail", dRecurr["UID"].ToString());
                    if (dDetail != null)
                    {
                        // A kit header becomes an OrderDetail row directly. Its NextDate and
                        // LastDate are advanced on RODetail itself.
                        if (globals.GetInt(dDetail["ITEMTYPECODE"].ToString()) == (int)globals.orderDetailTypes.kitHeader) 
                        {
                            dOrderDetail = dbRoutines.NewRec("OrderDetail", "OD");
                            orderDetail = dOrderDetail["UID"].ToString();
                            dbRoutines.CopyRec(dDetail, dOrderDetail);
                            dbRoutines.CopyRec(dMaster, dOrderDetail);
                            // The date starts from the template detail's NextDate and moves
                            // forward to the first weekday the template allows.
                            dOrderDetail["ItemDate"] = setOrderDate(globals.GetDate(dDetail["NEXTDATE"].ToString()), dOrders);
                            dOrderDetail["ORDERUID"] = dMaster["UID"] ;
                            dbRoutines.InsertRecord(dOrderDetail, "OrderDetail");
                            pValues.Clear();
                            pValues.Add(orderDetail);
                            pValues.Add(dDetail["UID"]);
                            // Maps the template detail to the new OrderDetail. Child rows that
                            // named this kit as parent can then be linked to it after the pass.
                            dbRoutines.execQuery("Update " + nRoDetailTemp + " set NewUID = @p1 where oldUID = @p2", pValues); 
                            // SetNextRecurDate sets both date fields on the row. Only NextDate and
                            // LastDate are written back.
                            SetNextRecurDate(dDetail, dOrders);
                            dDetail["LASTDATE"] = DateTime.Now.Date;
                            dbRoutines.UpdateTable(dDetail, "RODetail", "NextDate;LastDate");
                        }
                        else if (globals.GetInt(dDetail["ITEMTYPECODE"].ToString()) == (int)globals.orderDetailTypes.Labor ||
                                 globals.GetInt(dDetail["ITEMTYPECODE"].ToString()) == (int)globals.orderDetailTypes.kitLabor)
                        {
                            // Labor items copy the ROTask that DetailUID points to. With no such
                            // task, nothing is created and the task's dates stay as they are.
                            dLabor = dbRoutines.getDataByUID("ROTask", dDetail["DetailUID"].ToString());
                            if (dLabor != null)
                            {
                                dOrderDetail = dbRoutines.NewRec("OrderTask", "OT");
                                orderDetail = dOrderDetail["UID"].ToString();
                                dbRoutines.CopyRec(dLabor, dOrderDetail);
                                dbRoutines.CopyRec(dMaster, dOrderDetail);
                                dOrderDetail["DATEIN"] = setOrderDate(globals.GetDate(dLabor["NEXTDATE"].ToString()), dOrders);
                                dOrderDetail["ORDERUID"] = dMaster["UID"];
                                if (!globals.IsEmpty(dLabor["TechUID"].ToString())) dItem = dbRoutines.getDataByUID("SMPUser", dLabor["TechUID"].ToString());
                                else dItem = null;
                                // Pricing is regenerated only when the task asks for it and its
                                // tech is found. The customer's rate is used when the customer
                                // exists and the copied row has UseCustRates set; otherwise the
                                // tech's rate applies. LaborCost always comes from the tech.
                                if (globals.GetBoolean(dLabor["GENERATEPRICE"].ToString()) && dItem != null)
                                {
                                    if (dCust == null || !globals.GetBoolean (dOrderDetail["UseCustRates"].ToString())) dOrderDetail["LABORRATE"] = globals.GetDecimal(dItem["LaborRate"].ToString());
                                    else dOrderDetail["LABORRATE"] = globals.GetDecimal(dCust["LABORRATE"].ToString());
                                    dOrderDetail["LaborCost"] = globals.GetDecimal(dItem["LaborCost"].ToString());
                                }
                                dbRoutines.InsertRecord(dOrderDetail, "OrderTask");
                                // The task is reread after insert to read its OrderDetailUID. When
                                // that names an OrderDetail row, the row takes the template's
                                // Sequence and ItemGroup.
                                dOrderDetail = dbRoutines.getDataByUID("OrderTask", orderDetail);
                                dItemDetail = dbRoutines.getDataByUID("orderDetail", dOrderDetail["OrderDetailUID"].ToString());
                                if (dItemDetail != null)
                                {
                                    //set the sequence to the od sequence 
                                    dItemDetail["Sequence"] = globals.GetDecimal(dDetail["Sequence"].ToString());
                                    dItemDetail["ItemGroup"] = dDetail["ItemGroup"].ToString();
                                    dbRoutines.UpdateTable(dItemDetail, "OrderDetail", "Sequence;ItemGroup");
                                    pValues.Clear();
                                    pValues.Add(dItemDetail["UID"]);
                                    pValues.Add(dDetail["UID"]);
                                    // For tasks, the template detail maps to the OrderDetail row,
                                    // not to the task, since parent links are resolved on
                                    // orderdetail.
                                    dbRoutines.execQuery("Update " + nRoDetailTemp + " set NewUID = @p1 where oldUID = @p2", pValues);
                                }

                                SetNextRecurDate(dLabor, dOrders);
                                dLabor["LASTDATE"] = DateTime.Now.Date;
                                dbRoutines.UpdateTable(dLabor, "ROTask", "NextDate;LastDate");
                            }
                        }
                        else if (globals.GetInt(dDetail["ITEMTYPECODE"].ToString()) == (int)globals.orderDetailTypes.Service  ||
                                 globals.GetInt(dDetail["ITEMTYPECODE"].ToString()) == (int)globals.orderDetailTypes.kitService)
                        {
                            // Service items copy the ROServices row that DetailUID points to.
                            // dLabor is reused to hold it.
                            dLabor = dbRoutines.getDataByUID("ROServices", dDetail["DetailUID"].ToString());
                            if (dLabor != null)
                            {
                                dOrderDetail = dbRoutines.NewRec("OrderServices", "OS");
                                orderDetail = dOrderDetail["UID"].ToString();
                                dbRoutines.CopyRec(dLabor, dOrderDetail);
                                dbRoutines.CopyRec(dMaster, dOrderDetail);
                                dOrderDetail["DATEIN"] = setOrderDate(globals.GetDate(dLabor["NEXTDATE"].ToString()), dOrders);
                                dOrderDetail["ORDERUID"] = dMaster["UID"];
                                dItem = dbRoutines.getDataByUID("ServiceItem", dLabor["ServiceUID"].ToString());
                                // Example: item cost 80 and retail 110, with COSTPERCENT 25 on the
                                // copied row. COST becomes 80 and RETAIL is first set to 110, then
                                // replaced by 80 × 1.25 = 100. With COSTPERCENT 0, the item's
                                // retail stays.
                                if (globals.GetBoolean(dLabor["GENERATEPRICE"].ToString()) && dItem != null)
                                {
                                    dOrderDetail["COST"] = globals.GetDecimal(dItem["COST"].ToString());
                                    dOrderDetail["RETAIL"] = globals.GetDecimal(dItem["RETAIL"].ToString());
                                    if (globals.GetDecimal(dOrderDetail["COSTPERCENT"].ToString()) != 0)  dOrderDetail["RETAIL"] = globals.GetDecimal(dItem["COST"].ToString()) * (1 + (globals.GetDecimal(dOrderDetail["COSTPERCENT"].ToString()) / 100));
                                }
                                
                                dbRoutines.InsertRecord(dOrderDetail, "OrderServices");
                                dOrderDetail = dbRoutines.getDataByUID("OrderServices", orderDetail);
                                dItemDetail = dbRoutines.getDataByUID("orderDetail", dOrderDetail["OrderDetailUID"].ToString());
                                if (dItemDetail != null)
                                {
                                    //set the sequence to the od sequence 
                                    dItemDetail["Sequence"] = globals.GetDecimal(dDetail["Sequence"].ToString());
                                    dItemDetail["ItemGroup"] = dDetail["ItemGroup"].ToString();
                                    dbRoutines.UpdateTable(dItemDetail, "OrderDetail", "Sequence;ItemGroup");
                                    pValues.Clear();
                                    pValues.Add(dItemDetail["UID"]);
                                    pValues.Add(dDetail["UID"]);
                                    dbRoutines.execQuery("Update " + nRoDetailTemp + " set NewUID = @p1 where oldUID = @p2", pValues);
                                }

                                SetNextRecurDate(dLabor, dOrders);
                                dLabor["LASTDATE"] = DateTime.Now.Date;
                                dbRoutines.UpdateTable(dLabor, "ROServices", "NextDate;LastDate");
                            }
                        }
                        else //dDetail["ITEMTYPECODE"] is mat or 7 for kitMat 
                        {
                            // Any other item type is treated as a material and copies the ROMat
                            // row that DetailUID points to.
                            dLabor = dbRoutines.getDataByUID("ROMat", dDetail["DetailUID"].ToString());
                            if (dLabor != null)
                            {
                                dOrderDetail = dbRoutines.NewRec("OrderMat", "OM");
                                orderDetail = dOrderDetail["UID"].ToString();
                                dbRoutines.CopyRec(dLabor, dOrderDetail);
                                dbRoutines.CopyRec(dMaster, dOrderDetail);
                                dOrderDetail["DATEIN"] = setOrderDate(globals.GetDate(dLabor["NEXTDATE"].ToString()), dOrders);
                                dOrderDetail["ORDERUID"] = dMaster["UID"];
                                // Material values are recalculated only when GENERATEPRICE is set;
                                // otherwise the copied values stand.
                                if (globals.GetBoolean(dLabor["GENERATEPRICE"].ToString())) OrderMat.CalcMatValues(dOrderDetail);
                                // Add the Order Mat to the database
                                dbRoutines.InsertRecord(dOrderDetail, "OrderMat");
                                // Packages expand into their pack items. Other materials place a
                                // hold for the quantity. Both use the customer's zone, which is
                                // blank when the customer is not found.
                                if (globals.GetBoolean(dOrderDetail["ISPACKAGE"].ToString())) Package.AddMatPackItems("OrderMat", "OrderPack", "OrderServices", "OrderTask", "OrderDetail",
                                    globals.GetDecimal(dOrderDetail["QUANTITY"].ToString()), true, false, false, orderDetail, out workToDo, false, "", (dCust != null ? dCust["ZoneUID"].ToString() : ""), 0);
                                else MatLink.ApplyHold(globals.GetDecimal(dOrderDetail["QUANTITY"].ToString()), (int)globals.holdOrderTypes.holdOrderMatRecoursed, "",
                                     false, orderDetail, out workToDo, out holdUID, "", (dCust != null ? dCust["ZoneUID"].ToString() : ""), 0);
                                // The material is reread after the insert and the package or hold
                                // step, to read its OrderDetailUID.
                                dOrderDetail = dbRoutines.getDataByUID("OrderMat", orderDetail);
                                dItemDetail = dbRoutines.getDataByUID("orderDetail", dOrderDetail["OrderDetailUID"].ToString());
                                pValues.Clear();
                                pValues.Add(orderDetail);
                                pValues.Add(dDetail["UID"]);
                                // Unlike tasks and services, the template detail maps to the
                                // OrderMat UID. This is because the pointer updates re-aim MatUID
                                // and PackDetail at material rows.
                                dbRoutines.execQuery("Update " + nRoDetailTemp + " set NewUID = @p1 where oldUID = @p2", pValues);
                                if (dItemDetail != null)
                                {
                                    //set the sequence to the od sequence 
                                    dItemDetail["Sequence"] = globals.GetDecimal(dDetail["Sequence"].ToString());
                                    dItemDetail["ItemGroup"] = dDetail["ItemGroup"].ToString();
                                    dbRoutines.UpdateTable(dItemDetail, "OrderDetail", "Sequence;ItemGroup");
                                    // Also maps the roMat row, which comes from the union half of
                                    // the mapping table, to the same OrderMat. Pointers that held
                                    // the roMat UID rather than the detail UID are then re-aimed
                                    // as well.
                                    pValues.Clear();
                                    pValues.Add(dOrderDetail["UID"]);
                                    pValues.Add(dDetail["DetailUID"]);
                                    dbRoutines.execQuery("Update " + nRoDetailTemp + " set NewUID = @p1 where oldUID = @p2", pValues);
                                }

                                // The ROMat row's own dates are advanced and saved, as for tasks
                                // and services.
                                SetNextRecurDate(dLabor, dOrders);
                                dLabor["LASTDATE"] = DateTime.Now.Date;
                                dbRoutines.UpdateTable(dLabor, "ROMat", "NextDate;LastDate");
                            }
                        }
                    }
                    
                }
                //done get any remaining orderMat items
                if (dMaster != null)
                {

                    //Update pack detail pointers that where we use recursion technique for parent pack items
                    dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderServices a, " + nRoDetailTemp + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);
                    // The last order of the pass is finished the same way as on a template change:
                    // pointers, repairs, totals, customs, then the header insert.
                    dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from OrderTask a, " + nRoDetailTemp + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);
                    dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from OrderMat a, " + nRoDetailTemp + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dMaster["UID"]);

                    // roOrderUID still names this order's template, since no later row replaced
                    // it.
                    dSet1 = dbRoutines.getDataSet("Select * from roRepair where orderuid = @p1", roOrderUID);
                    if (dSet1 != null)
                    {
                        foreach (DataRow dr in dSet1.Tables["Table"].Rows)
                        {
                            dRepair = dbRoutines.NewRec("Repair", "RR");
                            dbRoutines.CopyRec(dMaster, dRepair);
                            dbRoutines.CopyRec(dr, dRepair);
                            dRepair["OrderUID"] = dMaster["UID"];
                            dRepair["DateIn"] = DateTime.Now.Date;
                            dbRoutines.InsertRecord(dRepair, "Repair");
                        }
                    }
                    Order.SetTotals(dMaster, null, asService, false, false);
                    if (asService)
                    {
                        dbglobals.newCustom(globals.tSubModule.tsService, dMaster);
                        dbglobals.CopyCustoms(globals.tSubModule.tsRecurOrder, globals.tSubModule.tsService, roOrderUID, dMaster["UID"].ToString());
                        dbRoutines.InsertRecord(dMaster, "Service");
                    }
                    else
                    {
                        dbglobals.newCustom(globals.tSubModule.tsInstall, dMaster);
                        dbglobals.CopyCustoms(globals.tSubModule.tsRecurOrder, globals.tSubModule.tsInstall, roOrderUID, dMaster["UID"].ToString());
                        dbRoutines.InsertRecord(dMaster, "Install");
                    }
                    dMaster = null;
                    // roOrderUID is cleared so the first row of the next pass always starts a new
                    // order, even for the same template.
                    roOrderUID = "";
                }

                //iupdate any unlikned child rows        
                if (roUID == "")
                {
                    // Date mode fills in parent links for this pass before searching the
                    // following days.
                    workToDo = false;
                    // Each mapping row whose OldParentUID equals another row's OldUID takes that
                    // row's NewUID as NewParentUID. The next update then points each new
                    // orderdetail row at its new parent's UID and RecUID, only where a new parent
                    // exists.
                    dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " + nRoDetailTemp + " a, " + nRoDetailTemp + " b where a.OldParentUID = b.OldUID");
                    dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderdetail a, orderdetail b, " +
                                         nRoDetailTemp + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
                    // Searches the following days for the next pass. The increment comes first, so
                    // the date just processed is not queried again. Example: pass on the 1st,
                    // EndDate the 4th, nothing due on the 2nd but rows on the 3rd: the loop
                    // queries the 2nd, then the 3rd, and stops with workToDo true.
                    while (iDate < EndDate && !workToDo)
                    {
                        iDate = iDate.AddDays(1);
                        list.Clear();
                        parms.Clear();
                        parms.Add(iDate);
                        rSectionOne = "(a.NextDate is null   or a.NextDate <= @p1) and a.OrderUID not in (select UID from roOrder where closed = 'true')";
                        list.Add("Select a.UID, a.OrderUID, a.ItemTypeCode, a.Sequence, a.DetailUID, b.custUID");
                        list.Add("From roDetail a, roOrder b");
                        list.Add("Where " + rSectionOne);
                        list.Add("and a.OrderUID = b.UID and (a.ItemTypeCode = 0 or coalesce(len(a.DetailUID), 0) > 0)");
                        list.Add("and coalesce(Len(CustUID), 0) > 0");
                        list.Add("Order by CustUID, OrderUID, Sequence");
                        dSet = dbRoutines.getDataSet(globals.ListToString(list), parms);
                        if (dSet != null && dSet.Tables["Table"].Rows.Count != 0) workToDo = true;
                    }
                    // No rows through EndDate ends the method. Otherwise workToDo is cleared, so
                    // the outer loop runs another pass with the new dSet, parms and rSectionOne.
                    if (!workToDo) return;
                    workToDo = false;
                }
                else
                {
                    //iupdate any unlikned child rows 
                    dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " + nRoDetailTemp + " a, " + nRoDetailTemp + " b where a.OldParentUID = b.OldUID");
                    // The same link resolution as in date mode, for the single pass.
                    dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderdetail a, orderdetail b, " +
                                         nRoDetailTemp + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
                     // Template mode always stops after one pass.
                     workToDo = true;
                }
            }
        }
        catch (Exception myErr)
        {
            // Logs the call text with the error, then rethrows it to the caller.
            dbglobals.writeELog(myMethod , myErr.Message, myErr);
            throw myErr;
        }
    }

    /// <summary>
    /// Returns aDate moved forward to the first weekday flagged on the template row, counting
    /// aDate's own day. If no weekday is flagged, aDate is returned unchanged. Example: aDate on a
    /// Saturday and only MONDAY set: Saturday and Sunday fail, Monday passes, so the result is
    /// aDate plus 2 days.
    /// </summary>
    private static DateTime setOrderDate(DateTime aDate, DataRow dMaster)
    {
        int myDow;
        int idx;

        Boolean dayFound;

        DateTime FuncResult = aDate;
        myDow = (int)FuncResult.DayOfWeek;
        idx = 0;
        dayFound = false;

        string myMethod = "Clones.setOrderDate " + globals.QuotedStr(aDate.ToString()) + ", " + globals.QuotedStr(dMaster["UID"].ToString());

        try
        {
            // Checks at most 7 days. The offset added to the day number can reach 12, which
            // IsWeekDayAvailable wraps.
            while (!dayFound && idx < 7)
            {
                dayFound = IsWeekDayAvailable(dMaster, myDow + idx);
                if (!dayFound) idx++;
            }
            // idx reaches 7 only when no day is flagged, and then no days are added.
            if (idx < 7) FuncResult = FuncResult.AddDays(idx);
            return FuncResult;
        }
        catch (Exception myErr)
        {
            dbglobals.writeELog(myMethod , myErr.Message, myErr);
            throw myErr;
        }
    }

    /// <summary>
    /// Sets NextDate on a template item row by stepping it Duration units of the frequency in
    /// FreqIndex, and sets LastDate to today. It only changes the row in memory; callers save both
    /// fields with UpdateTable.
    /// </summary>
    private static void SetNextRecurDate(DataRow aDetail, DataRow dMaster)
    {
        DateTime dDate;
        int idx, iTemp, newMonthNumb;
        string myMethod;

        myMethod = "Clones.setNextRecurDate " + globals.QuotedStr(aDetail["UID"].ToString()) + ", " + globals.QuotedStr(dMaster["UID"].ToString());
        try
        {
            idx = globals.GetInt(aDetail["FreqIndex"].ToString());
            iTemp = globals.GetInt(aDetail["Duration"].ToString());
            // A Duration of 0 counts as 1, so the four fixed frequencies always move the date
            // forward.
            if (iTemp == 0) iTemp =  1;

            // An empty NextDate counts from today.
            if (globals.IsEmpty(aDetail["NextDate"].ToString())) dDate = DateTime.Now.Date;
            else dDate = globals.GetDate(aDetail["NextDate"].ToString());

            // Example: weekly with Duration 2 from March 3 gives March 17. Monthly with Duration 1
            // from January 31 gives the last day of February, because AddMonths clamps to the
            // month's length.
            if (idx == (int)globals.frequencyTypes.ftDaily) dDate = dDate.AddDays(iTemp);
            else if (idx == (int)globals.frequencyTypes.ftWeekly) dDate = dDate.AddDays(7 * iTemp);
            else if (idx == (int)globals.frequencyTypes.ftMonthly) { newMonthNumb = dDate.Day; dDate = dDate.AddMonths(iTemp); }
            else if (idx == (int)globals.frequencyTypes.ftYearly) dDate = dDate.AddYears(iTemp) ;
            else //this is week of month nth wd mth;
            {
                // Any other FreqIndex steps Duration months first. It then passes the date with
                // both rows to CalcROFromWeekType, whose result becomes the next date.
                dDate = dDate.AddMonths(iTemp);
                dDate = CalcROFromWeekType(dMaster, aDetail, dDate) ;
            }
            // The time part is dropped, matching the date-only comparisons in the selection query.
            aDetail["NextDate"] = dDate.Date;
            aDetail["LastDate"] = DateTime.Now.Date;
        }
        catch (Exception myErr)
        {
            dbglobals.writeELog(myMethod , myErr.Message, myErr);
            throw myErr;
        }
    }

    /// <summary>
    /// Reports whether the template row allows a weekday, numbered as DayOfWeek is (0 Sunday
    /// through 6 Saturday), by reading the matching day flag.
    /// </summary>
    private static Boolean IsWeekDayAvailable(DataRow dMaster, int iDow)
    {
        Boolean FuncResult = false;
        string myMethod = "Clones.IsWeekDayAvailable " + globals.QuotedStr(dMaster["UID"].ToString()) + ", " + iDow.ToString();
        try
        {
            // Values 7 to 13 wrap once. Any value still outside 0 to 6 matches no case and returns
            // false.
            if (iDow >= 7) iDow -= 7;
            switch (iDow)
            {
                case 0:
                    FuncResult = globals.GetBoolean(dMaster["SUNDAY"].ToString());
                    break;
                case 1:
                    FuncResult = globals.GetBoolean(dMaster["MONDAY"].ToString());
                    break;
                case 2:
                    FuncResult = globals.GetBoolean(dMaster["TUESDAY"].ToString());
                    break;
                case 3:
                    FuncResult = globals.GetBoolean(dMaster["WEDNESDAY"].ToString());
                    break;
                case 4:
                    FuncResult = globals.GetBoolean(dMaster["THURSDAY"].ToString());
                    break;
                case 5:
                    FuncResult = globals.GetBoolean(dMaster["FRIDAY"].ToString());
                    break;
                case 6:
                    FuncResult = globals.GetBoolean(dMaster["SATURDAY"].ToString());
                    break;
            }
            return FuncResult;
        }
        catch (Exception myErr)
        {
            dbglobals.writeELog(myMethod , myErr.Message, myErr);
            throw myErr;
        }
    }
    #endregion GenerateRecurOrders

    #region GenerateRecurring
    /// <summary>
    /// Creates invoices from recurring records. A blank UID selects every open record that
    /// qualifies by date; a non-blank UID selects just that record for one round. result counts
    /// records handed to CreateInvoiceFromRecurring, whether or not an invoice came back. rUID
    /// names the global table listing the invoice UIDs.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GenerateRecurring(DateTime StartDate, DateTime EndDate, string UID, out int result, out string rUID)
    {
        bool isDone = false;
        string sSQL, invUID;
        DataSet ds = null;
        List<object> parms = new List<object>();

        result = 0;
        rUID = globals.GetUID("##RI");
        string myMethod = "Clone.GenerateRecurring " + globals.QuotedStr(StartDate.ToString()) + ", " + globals.QuotedStr(EndDate.ToString()) + ", " + globals.QuotedStr(UID);
        try
        {
            if (UID == "")
            {
                // In date mode, a record qualifies when it is open, its EndDate, if set, has not passed its
                // next invoice date, and that date, if set, is at or before EndDate.
                parms.Add(globals.DateToStr(EndDate));
                // EndDate is passed as text from DateToStr. Example with EndDate the 30th: a
                // record due the 15th with end date the 31st qualifies; one due the 15th with end
                // date the 10th does not; an open record with no next invoice date always
                // qualifies.
                sSQL = "Closed = 'false' and ((EndDate is null) or (nextInvoiceDate is null) or (EndDate >= NextInvoiceDate)) and ((nextInvoiceDate is null) or (NextInvoiceDate <= @p1))";
            }
            else
            {
                parms.Add(UID);
                sSQL = "UID = @p1";
            }

            // Created before the query, so the table exists even when nothing qualifies.
            dbRoutines.ExecQuery("Create table " + rUID + "( UID nvarchar(20))");
            ds = dbRoutines.getDataSet("Select UID from recurring where " + sSQL, parms);
            if (ds != null)
            {
                // Date mode repeats the same query after each round and stops only when it returns
                // null or no rows. A record that still qualifies after its invoice is therefore
                // processed again in the next round. UID mode runs a single round.
                while (!isDone)
                {
                    foreach (DataRow dRecur in ds.Tables["Table"].Rows)
                    {
                        result = result + 1;
                        CreateInvoiceFromRecurring(dRecur["UID"].ToString(), out invUID);
                        // An empty invUID means no invoice was made. Customer hours are then not
                        // generated and nothing is listed for the caller.
                        if (invUID != "")
                        {
                            genCustHours(dRecur["UID"].ToString());   
                            dbRoutines.execQuery("Insert into " + rUID + "  select @p1", invUID);
                        }
                    }
                    if (UID == "")
                    {
                        ds = dbRoutines.getDataSet("Select UID from recurring where " + sSQL, parms);
                        if (ds == null || ds.Tables["Table"].Rows.Count == 0) isDone = true;
                    }
                    else isDone = true;
                }
            }
        }
        catch (Exception myErr)
        {
            // Logs the call text with the error, then rethrows it to the caller.
            dbglobals.writeELog(myMethod , myErr.Message, myErr);
            throw myErr;
        }
    }
    #endregion GenerateRecurring
};
