/*
 * Generates Service orders from due PM schedules and turns proposal lines into ROOrder recurring
 * lines, with helpers for next-date arithmetic, prepaid customer hours and clearing an invoice's
 * child rows. GeneratePMs selects PM rows and builds a Service order for each one. It adds an
 * optional OrderTask, one OrderServices row per PMEQ row and a Repair row when customer equipment
 * is found, then advances the PM through SetPMNextDate, which picks a date helper by RecurType.
 * ConvertProposalToRO runs an optional ValidateProposal procedure, fills temp selection tables and
 * hands them to CreateROFromProposal. That method gets or creates the customer's ROOrder through
 * CopyProposalToRO, clones lines through CloneProposalDetailsToRO, then saves the order and marks
 * the proposal lines converted. Temp table names come from globals.GetUID and are passed between
 * these methods, so each table must be filled before the next method reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

public partial class Clone
{
    /// <summary>
    /// SQL CLR procedure. It creates one Service order per selected PM row, counts them in result,
    /// and returns in rUID the name of a table holding the UIDs of generated orders whose PM has
    /// PRINTTICKET set. With an empty UID it selects due PMs by date and repeats the selection
    /// until none remain. With a UID it processes that one PM once, whatever its dates. Each order
    /// is built in memory, its child rows are inserted first, and the order itself is inserted only
    /// after totals and customs are set.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GeneratePMs(System.DateTime StartDate, System.DateTime EndDate, string UID, out int result, out string rUID)
    {
        // Ends the outer while loop: it is set when a reselection finds no due PM rows, or
        // straight after the single pass for a given UID.
        bool dStop = false;
        string sSQL;
        string aUID;
        DataSet dSet = null;
        DataRow dOrder = null;
        DataRow dMaint = null;
        DataRow dCust = null;
        DataRow dOrderTask = null;
        DataRow dServ = null;
        DataRow dRepair = null;
        DataRow dDefault = null;
        DataSet dEqSet = null;
        DataRow dCustEq = null;
        List<object> args = new List<object>();
        result = 0;
        // The name is generated before the try block so the caller gets it back; the table itself
        // is created only after the PM query has run.
        rUID = globals.GetUID("##PM");
        // Text form of this call, written to the error log together with the exception if anything
        // in the try block fails.
        string SQL = "Clone.GeneratePM " + globals.QuotedStr(StartDate.ToString()) + ", " + globals.QuotedStr(EndDate.ToString()) + ", " + globals.QuotedStr(UID);
        try
        {
            // An empty UID means batch generation by date window; any other value selects exactly
            // one PM by its UID.
            if (UID == "")
            {
                args.Add(StartDate);
                args.Add(DateTime.Now);
                args.Add(EndDate);
                args.Add(DateTime.Now.Date);
                // @p1 is StartDate, @p2 is the current time, @p3 is EndDate and @p4 is today's
                // date, in the order they were added to args. RecurType 1 is a one-off on SpecDate
                // and is only taken while LastDate is empty or before both StartDate and today (a
                // generation sets it to today, so the rerun below does not take it again) and no
                // EndDate is set; other types are due once NextDate reaches EndDate, or when
                // NextDate is empty but an end count has not been reached.
                sSQL = "(LastDate is null or LastDate <= @p1) and (endDate is null or endDate >= @p2) and ((RecurType <> 1 and (NextDate <= @p3) or ((NextDate is null) and (Ends = 'true') and (GeneratedCount < EndAfter))) or "
                    + " (RecurType = 1 and (LastDate is null or (LastDate < @p1 and LastDate < @p4)) and SpecDate >= "
                    + " @p1 and SpecDate <= @p3 and EndDate is null))";
            }
            else
            {
                // Single-PM mode binds only @p1, and the row is taken even if it is not due.
                args.Add(UID);
                sSQL = "UID = @p1";
            }
            // The same filter and args are run again after every pass in batch mode.
            dSet = dbRoutines.getDataSet("Select * from PM where " + sSQL, args);
            // Only OrderPriority is read, to set the priority on each new order.
            dDefault = dbRoutines.GetDataRow("Select OrderPriority from defaults");

            // The table starts empty and gets a row for each order whose PM has PRINTTICKET set.
            // It is not dropped here, so the caller reads it by the name returned in rUID.
            dbRoutines.ExecQuery("Create table " + rUID + "( UID nvarchar(20))");

            if (dSet != null)
            {
                // Batch catch-up loop: each pass advances NextDate on every processed PM, and a PM
                // that still matches the filter is taken again in the next pass, giving a further
                // order. Because LastDate becomes today, a reprocessed PM must still satisfy
                // LastDate <= StartDate, which a StartDate before today rules out.
                while (dStop != true)
                {
                    foreach (DataRow dRow in dSet.Tables["Table"].Rows)
                    {
                        // Counts orders across all passes, so a PM caught up twice adds 2.
                        result = result + 1;
                        // The UID on this new row is what the task, service and repair rows link
                        // to.
                        dOrder = dbRoutines.NewRec("Service", "SO");
                        // A missing customer leaves the order without customer fields, but
                        // generation continues.
                        dCust = dbRoutines.getDataByUID("Cust", dRow["CustUID"].ToString());
                        if (dCust != null)
                            dbRoutines.CopyRec(dCust, dOrder);
                        // Set after the customer copy so that copy cannot overwrite it.
                        dOrder["InvoiceTypeCode"] = (int)iTypes.itSalesOrder;
                        // The order UID is captured before CopyRec, which is then called with the
                        // extra true flag. Every child row below is linked through aUID, while the
                        // repairs use dOrder["UID"] instead.
                        aUID = dOrder["UID"].ToString();
                        dbRoutines.CopyRec(dRow, dOrder, true);
                        // Assigned after both copies, so the default priority wins over anything
                        // they set.
                        if (dDefault != null)
                            dOrder["Priority"] = globals.GetInt(dDefault["OrderPriority"].ToString());
                        // Each generated order takes a fresh number from the Order sequence.
                        dOrder["ORDERNUMBER"] = nextNum.getNextNum((int)NextNumTypes.Order);
                        // PMUID links the order back to its schedule.
                        dOrder["PMUID"] = dRow["UID"].ToString();
                        // The order date comes from the PM's current NextDate, before
                        // SetPMNextDate moves that column further on.
                        dOrder["DATETIMEIN"] = setOrderDate(globals.GetDate(dRow["NEXTDATE"].ToString()), dRow);
                        // Only PMs flagged PRINTTICKET put their order UID into the rUID table.
                        if (globals.GetBoolean(dRow["PRINTTICKET"].ToString()))
                        {
                            dbRoutines.ExecQuery("Insert into " + rUID + " select  " + globals.QuotedStr(aUID));
                        }
                        // The technician is taken from the PM row, and SetLeadTech is then called
                        // with the order.
                        dOrder["ASSIGNEDTOUID"] = dRow["TechUID"].ToString();
                        dOrder["AssignedTo"] = dRow["TECHNAME"].ToString();
                        dbglobals.SetLeadTech(dOrder);

                        // When found, the Maint row supplies the SLA category for both the task
                        // and the service rows.
                        dMaint = dbRoutines.getDataByUID("Maint", dRow["MaintUID"].ToString());
                        // A task row is written only when the PM has nonzero expected hours and a
                        // technician; otherwise the order gets no OrderTask.
                        if (globals.GetDouble(dRow["EXPHOURS"].ToString()) != 0 && !globals.IsEmpty(dRow["TECHUID"].ToString()))
                        {
                            dOrderTask = dbRoutines.NewRec("OrderTask", "OT");
                            // Copies are made from the PM row and then from the order, and InitRec
                            // is then given the customer row, which is null when no customer was
                            // found.
                            dbRoutines.CopyRec(dRow, dOrderTask);
                            dbRoutines.CopyRec(dOrder, dOrderTask);
                            // The task's USECUSTOMRATES is taken from the order's USECUSTRATES
                            // column.
                            dOrderTask["USECUSTOMRATES"] = dOrder["USECUSTRATES"];
                            OrderTask.InitRec(dOrderTask, dCust);
                            dOrderTask["ISLOCKED"] = false;
                            dOrderTask["ORDERUID"] = aUID;
                            dOrderTask["DATEIN"] = setOrderDate(globals.GetDate(dRow["NEXTDATE"].ToString()), dRow);
                            // Scheduled hours equal the PM's expected hours.
                            dOrderTask["SCHEDULEDHOURS"] = dRow["EXPHOURS"];
                            if (dMaint != null)
                            {
                                dOrderTask["SLACATUID"] = dMaint["SLACATUID"];
                                dOrderTask["SLACATEGORY"] = dMaint["SLACATEGORY"];
                            }
                            // Inserted before the order itself, which is written only at the end
                            // of this iteration.
                            dbRoutines.InsertRecord(dOrderTask, "OrderTask");
                        }
                        // One OrderServices row is written per equipment line of this PM; with no
                        // lines the order has no service rows.
                        dEqSet = dbRoutines.getDataSet("Select * from PMEQ where PMUID = @p1", dRow["UID"]);
                        if (dEqSet != null)
                        {
                            foreach (DataRow dEqRow in dEqSet.Tables["Table"].Rows)
                            {
                                dServ = dbRoutines.NewRec("OrderServices", "OS");
                                // Three copies run in turn: PM row, equipment line, then order.
                                // The fields assigned after them take precedence.
                                dbRoutines.CopyRec(dRow, dServ);
                                dbRoutines.CopyRec(dEqRow, dServ);
                                dbRoutines.CopyRec(dOrder, dServ);
                                dServ["OrderUID"] = aUID;
                                dServ["DateIn"] = setOrderDate(globals.GetDate(dRow["NEXTDATE"].ToString()), dRow);
                                // InitRec runs after OrderUID and DateIn are set; the item name,
                                // SLA fields and description are assigned after it.
                                OrderService.InitRec(dServ);
                                dServ["CUSTEQITEM"] = dEqRow["ITEMNAME"];
                                if (dMaint != null)
                                {
                                    dServ["SLACATUID"] = dMaint["SLACATUID"];
                                    dServ["SLACATEGORY"] = dMaint["SLACATEGORY"];
                                }
                                dServ["SERVICEDESC"] = dEqRow["SERVICEDESCRIPTION"];
                                dbRoutines.InsertRecord(dServ, "OrderServices");
                                // Should this be here.  The generation of repairs?
                                dCustEq = dbRoutines.getDataByUID("CustEquip", dEqRow["CustEQUID"].ToString());
                                // When the equipment line's CustEQUID finds a CustEquip row, a
                                // Repair row is written as well, carrying the order's number and
                                // UID.
                                if (dCustEq != null)
                                {
                                    dRepair = dbRoutines.NewRec("Repair", "OR");
                                    dbRoutines.CopyRec(dCustEq, dRepair);
                                    dbRoutines.CopyRec(dRow, dRepair);
                                    dRepair["ORDERNUMBER"] = dOrder["ORDERNUMBER"];
                                    dRepair["ORDERUID"] = dOrder["UID"];
                                    dRepair["DateIn"] = setOrderDate(globals.GetDate(dRow["NEXTDATE"].ToString()), dRow);
                                    dbRoutines.InsertRecord(dRepair, "Repair");
                                }

                            }
                        }
                        // Totals and customs are set on the in-memory order before it is inserted,
                        // because the insert writes dOrder as it stands at that point.
                        Order.SetTotals(dOrder, null, true, false, false);
                        // newCustom runs first, then customs are copied from the customer UID and
                        // from the PM UID onto the new order UID.
                        dbglobals.newCustom(globals.tSubModule.tsService, dOrder);
                        dbglobals.CopyCustoms(globals.tSubModule.tsCustomer, globals.tSubModule.tsService, dOrder["CustUID"].ToString(), dOrder["UID"].ToString());
                        // PM Schedule custom.
                        dbglobals.CopyCustoms(globals.tSubModule.tsScheduledService, globals.tSubModule.tsService, dRow["UID"].ToString(), dOrder["UID"].ToString());
                        // The order row is inserted last, after all of its child rows.
                        dbRoutines.InsertRecord(dOrder, "Service");
                        // LastDate is set to today's date, not the order date; the filter uses it
                        // to keep the row from being taken again.
                        dRow["LASTDATE"] = DateTime.Now.Date;
                        dRow["SERVUID"] = dOrder["UID"];
                        dRow["ORDERNUMBER"] = dOrder["OrderNumber"];
                        // The filter compares this count with EndAfter for PMs that have no
                        // NextDate; with EndAfter 3, counts 0, 1 and 2 pass, so up to three orders
                        // come from that branch.
                        dRow["GENERATEDCOUNT"] = (globals.GetInt(dRow["GENERATEDCOUNT"].ToString()) + 1);
                        // Must run after the order dates were read from NEXTDATE, since it
                        // overwrites that column in dRow.
                        SetPMNextDate(dRow);
                        // Only the five listed columns are written back to PM.
                        dbRoutines.UpdateTable(dRow, "PM", "lastdate;servuid;ordernumber;generatedcount;nextdate");
                    }
                    // Batch mode reruns the same query; single-UID mode stops after one pass.
                    if (UID == "")
                    {
                        dSet = dbRoutines.getDataSet("Select * from PM where " + sSQL, args);
                        // A null set or zero rows ends the loop.
                        if (dSet == null || dSet.Tables["Table"].Rows.Count == 0)
                            dStop = true;
                    }
                    else
                        dStop = true;
                }
            }
        }
        catch (Exception eg)
        {
            // Logs the call text and the message, then rethrows so the caller sees the failure;
            // every catch below does the same.
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Advances dRow's NextDate in memory according to RecurType, and the caller writes it back.
    /// Type 1 sets it to SpecDate, type 2 adds RepeatDays, type 3 uses the weekday rules and type 4
    /// moves one month on. Any other type leaves it unchanged.
    /// </summary>
    private static void SetPMNextDate(DataRow dRow)
    {
        DateTime sDate;
        string SQL = "Clone.SetPMNextDate " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            // Starting point for types 3 and 4; types 1 and 2 read their own source columns.
            sDate = globals.GetDate(dRow["NEXTDATE"].ToString());
            switch (globals.GetInt(dRow["RECURTYPE"].ToString()))
            {
                case 1:
                    sDate = globals.GetDate(dRow["SPECDATE"].ToString());
                    break;
                case 2:
                    sDate = NextWeekDayOccurance(dRow);
                    break;
                case 3:
                    sDate = CalcFromWeekType(dRow, sDate);
                    break;
                case 4:
                    // With LASTDAY set, the result is the last day of the next month. Otherwise
                    // AddMonths keeps the day number, clamped to the month's length: the 31st
                    // followed by a 30-day month gives the 30th, and later steps start from that
                    // clamped day.
                    if (globals.GetBoolean(dRow["LASTDAY"].ToString()))
                        sDate = globals.LastDateOfMonth(sDate.AddMonths(1));
                    else
                        sDate = sDate.AddMonths(1);
                    break;
                default:
                    break;
            }
            dRow["NextDate"] = sDate;

        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Adds REPEATDAYS to NextDate: a NextDate on the 1st with REPEATDAYS 10 gives the 11th, and 0
    /// leaves the date unchanged.
    /// </summary>
    private static DateTime NextWeekDayOccurance(DataRow dRow)
    {
        DateTime sDate;
        string SQL = "Clone.NextWeekDayOccurance " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            sDate = globals.GetDate(dRow["NEXTDATE"].ToString());
            sDate = sDate.AddDays(globals.GetInt(dRow["REPEATDAYS"].ToString()));
            return sDate;
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Picks the target weekday n from the first checked flag, Monday through Saturday, or Sunday
    /// if none is checked. WeekType 0 adds 7 days and 1 adds 14. Types 2, 3 and 4 take the week
    /// passed to EncodeDateMonthWeek in the following month. Any other value takes the last such
    /// weekday of the following month. The result is always moved forward onto weekday n.
    /// </summary>
    private static DateTime CalcFromWeekType(DataRow dRow, DateTime aDate)
    {
        int y, m, d, n;
        DateTime cDate;
        int weekType;
        cDate = aDate;
        const int wDefault = 0;
        const int wFirst = 1;
        const int wSecond = 2;
        const int wThird = 3;
        const int wFourth = 4;

        string SQL = "Clone.CalcFromWeekType " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(aDate.ToString());
        try
        {
            // The weekly types do not use y and m; the monthly types recompute them below.
            y = cDate.Year; m = cDate.Month;
            // Find the next Day of the week this recurs on.
            if (globals.GetBoolean(dRow["Monday"].ToString()))
                n = (int)DayOfWeek.Monday;
            else if (globals.GetBoolean(dRow["Tuesday"].ToString()))
                n = (int)DayOfWeek.Tuesday;
            else if (globals.GetBoolean(dRow["Wednesday"].ToString()))
                n = (int)DayOfWeek.Wednesday;
            else if (globals.GetBoolean(dRow["Thursday"].ToString()))
                n = (int)DayOfWeek.Thursday;
            else if (globals.GetBoolean(dRow["Friday"].ToString()))
                n = (int)DayOfWeek.Friday;
            else if (globals.GetBoolean(dRow["Saturday"].ToString()))
                n = (int)DayOfWeek.Saturday;
            else
                n = (int)DayOfWeek.Sunday;

            // Weekly case example: if aDate is a Wednesday and Monday is checked, adding 7 gives
            // the next Wednesday, and the final loop then moves forward five days to Monday, 12
            // days after aDate.
            weekType = globals.GetInt(dRow["WeekType"].ToString());
            if (weekType == wDefault)
                cDate = cDate.AddDays(7);
            else if (weekType == wFirst)
                cDate = cDate.AddDays(14);
            else
            {
                // Set it to the first of the month, then move it to the next month and go.
                y = aDate.Year; m = aDate.Month;
                // Starting from the first of the month means AddMonths cannot clamp a late day
                // number.
                cDate = new DateTime(y, m, 1);
                cDate = cDate.AddMonths(1);
                y = cDate.Year; m = cDate.Month;

                // The constants sit one above the week passed: wSecond asks for week 1, wThird for
                // week 2 and wFourth for week 3.
                if (weekType == wSecond)
                    cDate = globals.EncodeDateMonthWeek(y, m, 1, n);
                else if (weekType == wThird)
                    cDate = globals.EncodeDateMonthWeek(y, m, 2, n);
                else if (weekType == wFourth)
                    cDate = globals.EncodeDateMonthWeek(y, m, 3, n);
                else
                { // Loop
                    // Any other WeekType steps back from the month's last day to weekday n; if the
                    // last day is a Tuesday and n is Friday, it steps back four days.
                    d = System.DateTime.DaysInMonth(y, m);
                    cDate = new DateTime(y, m, d); // Turns out its the last day of the month.
                    while ((int)cDate.DayOfWeek != n)
                        cDate = cDate.AddDays(-1);
                }
                // Only month numbers are compared: an encoded date that falls before the target
                // month is moved a week later.
                if (cDate.Month < m)
                {
                    cDate = cDate.AddDays(7);
                }
            }
            // Moves any result that is not yet on weekday n forward to it.
            while ((int)cDate.DayOfWeek != n)
                cDate = cDate.AddDays(1);

            return cDate;
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Works like CalcFromWeekType but stays within aDate's own month. The weekday flags are read
    /// from dMaster and the week choice from dRow's FreqIndex, where 4, 5 and 6 select weeks 1, 2
    /// and 3 and any other value selects the last such weekday of the month.
    /// </summary>
    private static DateTime CalcROFromWeekType(DataRow dMaster, DataRow dRow, DateTime aDate)
    {
        int y, m, d, n;
        DateTime cDate;
        int weekType;
        y = aDate.Year; m = aDate.Month;
        cDate = new DateTime(y, m, 1);
        const int wFirst = 4;
        const int wSecond = 5;
        const int wThird = 6;

        string SQL = "Clone.CalcROFromWeekType " + globals.QuotedStr(dMaster["UID"].ToString()) + ", " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(aDate.ToString());
        try
        {
            // y and m equal aDate's year and month here. Checking all five weekdays, or none of
            // the seven days, gives Monday; otherwise the first checked day from Monday to Sunday
            // wins, so Tuesday plus Thursday gives Tuesday.
            y = cDate.Year; m = cDate.Month;
            // Find the next Day of the week this recurs on.
            if (globals.GetBoolean(dMaster["Monday"].ToString())
                && globals.GetBoolean(dMaster["Tuesday"].ToString())
                && globals.GetBoolean(dMaster["Wednesday"].ToString())
                && globals.GetBoolean(dMaster["Thursday"].ToString())
                && globals.GetBoolean(dMaster["Friday"].ToString()))
                n = (int)DayOfWeek.Monday;  // Weekdays please, Even though I have all days set it is only this first line
            else if ((!globals.GetBoolean(dMaster["Monday"].ToString())
                &&!globals.GetBoolean(dMaster["Tuesday"].ToString())
                &&!globals.GetBoolean(dMaster["Wednesday"].ToString())
                &&!globals.GetBoolean(dMaster["Thursday"].ToString())
                &&!globals.GetBoolean(dMaster["Friday"].ToString())
                &&!globals.GetBoolean(dMaster["Saturday"].ToString())
                &&!globals.GetBoolean(dMaster["Sunday"].ToString())))
                n = (int)DayOfWeek.Monday;
            else if (globals.GetBoolean(dMaster["Monday"].ToString()))
                n = (int)DayOfWeek.Monday;
            else if (globals.GetBoolean(dMaster["Tuesday"].ToString()))
                n = (int)DayOfWeek.Tuesday;
            else if (globals.GetBoolean(dMaster["Wednesday"].ToString()))
                n = (int)DayOfWeek.Wednesday;
            else if (globals.GetBoolean(dMaster["Thursday"].ToString()))
                n = (int)DayOfWeek.Thursday;
            else if (globals.GetBoolean(dMaster["Friday"].ToString()))
                n = (int)DayOfWeek.Friday;
            else if (globals.GetBoolean(dMaster["Saturday"].ToString()))
                n = (int)DayOfWeek.Saturday;
            else if (globals.GetBoolean(dMaster["Sunday"].ToString()))
                n = (int)DayOfWeek.Sunday;
            else
                n = (int)DayOfWeek.Monday;

            weekType = globals.GetInt(dRow["FreqIndex"].ToString());

            // EncodeDateMonthWeek gets the week number and the weekday n chosen above.
            if (weekType == wFirst)
                cDate = globals.EncodeDateMonthWeek(y, m, 1, n);
            else if (weekType == wSecond)
                cDate = globals.EncodeDateMonthWeek(y, m, 2, n);
            else if (weekType == wThird)
                cDate = globals.EncodeDateMonthWeek(y, m, 3, n);
            else
            { // Loop
                // Takes the last day of the month, then steps back to weekday n.
                d = System.DateTime.DaysInMonth(y, m);
                cDate = new DateTime(y, m, d); // Turns out its the last day of the month.
                while ((int)cDate.DayOfWeek != n)
                    cDate = cDate.AddDays(-1);
            }
            // A date landing in an earlier month is pushed a week later, then rolled forward onto
            // weekday n.
            if (cDate.Month < m)
                cDate = cDate.AddDays(7);
            while ((int)cDate.DayOfWeek != n)
                cDate = cDate.AddDays(1);

            return cDate;
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// SQL CLR procedure. result is the UID of the ROOrder that was created or updated. It stays
    /// empty when validation declines or when no proposal line qualifies for conversion.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ConvertProposalToRO(string pUID, string UserUID, out string result)
    {
        string tDetailName;
        string tMatLinkName;
        DataRow dData = null;
        List<string> sSQL = new List<string>();
        List<object> args = new List<object>();
        result = "";

        string SQL = "Clone.ConvertProposalToRO " + globals.QuotedStr(pUID) + ", " + globals.QuotedStr(UserUID);
        try
        {
            args.Add(pUID);
            args.Add(UserUID);
            // The batch runs dbo.ValidateProposal only if an object by that name exists, and
            // otherwise sets @DoIt to true. It then selects @DoIt so the flag comes back as a
            // one-row result; @p1 is pUID and @p2 is UserUID, in the order they were added.
            sSQL.Add(" Declare @DoIt as bit");
            sSQL.Add(" IF OBJECT_ID ('ValidateProposal') IS NOT NULL");
            sSQL.Add(" exec dbo.ValidateProposal @p1, @p2, @DoIt output");
            sSQL.Add(" Else");
            sSQL.Add(" Set @DoIt = 'true'");
            sSQL.Add(" select @DoIt as DoIt");
            dData = dbRoutines.getDataRow(globals.ListToString(sSQL), args);
            // A missing row or a false DoIt skips the conversion.
            if ((dData != null) && (globals.GetBoolean(dData["DoIt"].ToString()) == true))
            {
                // Both temp names are filled by FillPropSelectTable and then read by
                // CreateROFromProposal with fromOrder false, which also drops them.
                tDetailName = globals.GetUID("#td");
                tMatLinkName = globals.GetUID("#tp");
                FillPropSelectTable(100, true, tDetailName, tMatLinkName, true, pUID);
                CreateROFromProposal(pUID, tDetailName, tMatLinkName, false, out result);
            }
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Converts the qualifying lines of proposal aUID into its customer's ROOrder and returns that
    /// order's UID in result. fromOrder false also marks the lines converted and drops both temp
    /// tables; with fromOrder true the caller keeps them.
    /// </summary>
    private static void CreateROFromProposal(string aUID, string tDetailName, string tMatLinkName, bool fromOrder, out string result)
    {
        int i;
        DataRow dProposal = null;
        DataRow dDest = null;
        DataRow dOrderExists = null;
        bool isnew = true;

        List<string> sql = new List<string>();
        result = "";
        string SQL = "Clone.CreateROFromProposal " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(tDetailName) + ", " + globals.QuotedStr(tMatLinkName) + ", " + globals.QuotedStr(fromOrder.ToString());
        try
        {
            // Needed to kick out because there were nothing to do, but it was giving an error.
            dOrderExists = dbRoutines.getDataRow("Select UID from propDetail where " +
                "ConvertedCount <> ItemQuantity and NextDate is not null " +
                "and coalesce(duration, 0) > 0 and OrderUID = @p1", aUID);
            // With no line left to convert, the method returns at once with result empty. The
            // later update uses the same filter, so a proposal converted once returns here on the
            // next call.
            if (dOrderExists == null)
                return;

            dProposal = dbRoutines.getDataByUID("Proposal", aUID);
            if (dProposal != null)
            {
                // Create the RO order, then create the lines, then details and finally matlinks.
                CopyProposalToRO(dProposal, out dDest, out isnew);
                // dDest is null when the proposal has no customer; then nothing is written and
                // result stays empty.
                if (dDest != null)
                {
                    result = globals.GetString(dDest["UID"].ToString());
                    // Lines are cloned while dDest is still only in memory. The ROOrder row is
                    // inserted or fully updated afterwards, depending on whether CopyProposalToRO
                    // found an existing one.
                    CloneProposalDetailsToRO(tDetailName, tMatLinkName, out i, dProposal, dDest, fromOrder);
                    if (isnew)
                        dbRoutines.InsertRecord(dDest, "ROOrder");
                    else
                        dbRoutines.UpdateFullRec(dDest, "ROOrder");
                }
            }
            // Runs only when an RO order was produced.
            if (result != "")
            {
                if (!fromOrder)
                {
                    // Sets ConvertedCount to ItemQuantity on every qualifying line, which is the
                    // state the early check treats as done.
                    sql.Clear();
                    sql.Add("Update PropDetail");
                    sql.Add("Set ConvertedCount = ItemQuantity");
                    sql.Add("where OrderUID = @p1");
                    sql.Add("and ConvertedCount <> ItemQuantity and nextdate is not null and coalesce(duration, 0) > 0");
                    dbRoutines.execQuery(globals.ListToString(sql), dProposal["UID"]);
                    dbRoutines.DropTempTable(tDetailName);
                    dbRoutines.DropTempTable(tMatLinkName);
                }
                // Recomputes RODetail subtotals for the RO order in both modes.
                dbglobals.SubtotalDetails("RODetail", dDest["UID"].ToString());
            }
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Returns in dOrder the ROOrder row to fill: the existing one for the proposal's customer, or
    /// a new one with isNew true. With no CustUID, dOrder stays null and isNew stays false.
    /// </summary>
    private static void CopyProposalToRO(DataRow dProposal, out DataRow dOrder, out bool isNew)
    {
        // Copy the general information over.
        isNew = false;
        dOrder = null;
        string SQL = "Clone.CopyProposalToRO " + globals.QuotedStr(dProposal["UID"].ToString());
        try
        {
            if (dProposal != null)
            {
                if (!globals.IsEmpty(globals.GetString(dProposal["CustUID"].ToString())))
                {
                    // An inactive customer is reactivated before the order is prepared.
                    dbRoutines.execQuery("update cust set isactive = 'true' where isactive = 'false' and UID = @p1", dProposal["CustUID"]);
                    // An existing RO order for this customer is reused, so repeated conversions
                    // for one customer feed the same ROOrder.
                    dOrder = dbRoutines.getDataRow("Select * from roOrder where CustUID = @p1", dProposal["CustUID"]);
                    if (dOrder == null)
                    {
                        dOrder = dbRoutines.NewRec("ROOrder", "CL");
                        isNew = true;
                    }
                    dbRoutines.CopyRec(dProposal, dOrder, true);
                    dOrder["Closed"] = false;
                    // The expiry is reset on every conversion to one year after the current time.
                    dOrder["DateExpire"] = System.DateTime.Now.AddYears(1);
                    dOrder["CustName"] = dProposal["Name"];
                }
            }
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// Copies included proposal lines that have a NextDate and a positive Duration into roDetail,
    /// roTask, roServices and roMat for dOrder, then remaps parent and material links through an
    /// old-to-new UID table. result is 0, or -100 when dOrder is null. With fromOrder false it also
    /// writes PropOrderLink rows.
    /// </summary>
    private static void CloneProposalDetailsToRO(string tDetailSelect, string tMatLinkName, out int result,
    DataRow dProposal, DataRow dOrder, bool fromOrder)
    {
        string tDetailName;
        string tTaskName;
        string tServiceName;
        string tIdLinkName;
        DataSet dDetails = null;
        DataRow dMatNew = null;
        string ProposalUID = "";

        string n = "Name";
        DataRow dLink = null, dTarget = null, dNew = null;
        List<object> args = new List<object>();
        string SQL = "Clone.CloneProposalDetailsToRO " + globals.QuotedStr(tDetailSelect) + ", "
            + globals.QuotedStr(tMatLinkName) + ", " + globals.QuotedStr(dProposal["UID"].ToString()) + ", "
            + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(fromOrder.ToString());

        try
        {
            ProposalUID = dProposal["UID"].ToString();
            result = 0;
            if (dOrder == null)
            {
                result = -100;
                return;
            }
            // tDetailName holds the cloned lines, tTaskName and tServiceName hold their task and
            // service clones, and tIdLinkName collects link rows.
            tDetailName = globals.GetUID("#td");
            tTaskName = globals.GetUID("#pt");
            tServiceName = globals.GetUID("#ps");
            tIdLinkName = globals.GetUID("#pi");
            // @p1 is the proposal UID in sWhere and in the later selections.
            args.Add(ProposalUID);

            string sWhere = "Where Include = 'true' and UID in (select UID from PropDetail where OrderUID = @p1 and "
                + "NextDate is not null and coalesce(Duration, 0) > 0)";
            CloneOrderDetails(tDetailSelect, tDetailName, sWhere, dOrder["UID"].ToString(), true, args);
            // The included count replaces the quantity, so only IncludeCount is carried onto the
            // RO lines.
            dbRoutines.ExecQuery("update " + tDetailName + " Set ItemQuantity = IncludeCount");

            // Link rows are gathered for header lines (ItemTypeCode 0), then for tasks and
            // services once each is cloned, and written in one batch to PropOrderLink; all of this
            // is skipped when fromOrder is true.
            if (!fromOrder)
                CreatePropLink(tIdLinkName, tDetailName, "", "where ItemTypeCode = 0", true, dOrder["UID"].ToString(), "", dProposal);

            // CloneaDetail is called for proptask into tTaskName and for propServices into
            // tServiceName; the loop below reads those tables by oldUID.
            CloneaDetail(tTaskName, tDetailName, "proptask", dOrder["UID"].ToString(), "",
                dOrder["CUSTUID"].ToString(), dOrder["CUSTNAME"].ToString(), true, false, true, true, false);

            if (!fromOrder)
                CreatePropLink(tIdLinkName, tDetailName, tTaskName, "where a.UID = b.OrderDetailUID", false, dOrder["UID"].ToString(), "", dProposal);

            CloneaDetail(tServiceName, tDetailName, "propServices", dOrder["UID"].ToString(), "",
                dOrder["CUSTUID"].ToString(), dOrder["CUSTNAME"].ToString(), false, false, true, true, false);

            if (!fromOrder)
                CreatePropLink(tIdLinkName, tDetailName, tServiceName, "where a.UID = b.OrderDetailUID", false, dOrder["UID"].ToString(), "", dProposal);
            if (!fromOrder)
                dbRoutines.BatchDump(tIdLinkName, "PropOrderLink");

            if (!fromOrder)
                n = "Name";

            // Uses the same filter as sWhere but reads tDetailSelect in sequence order, so the new
            // rows are inserted in proposal order.
            dDetails = dbRoutines.getDataSet("Select * from " + tDetailSelect + " where Include = 'true' " +
                " and UID in (select UID from PropDetail where OrderUID = @p1 and NextDate is not null and coalesce(Duration,0) > 0) order by sequence", ProposalUID);
            // Build a new table just for this.
            string tID = globals.GetUID("#ID");

            // SELECT INTO creates the tID map with one row per propdetail and propMat row of the
            // proposal; propMat rows have no parent. The New columns are blanked by the next
            // statement, so a row that is never mapped ends with an empty NewUID and newRecUID 0.
            dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, UID as NewUID, "
                + " parentUID as newParentUID, RecUID  as newRecUID into " + tID + " from propdetail where OrderUID = @p1 "
                + " union "
                + "Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, UID as NewUID, " 
                + " '' as newParentUID, RecUID  as newRecUID  from propMat where OrderUID = @p1", ProposalUID);
            dbRoutines.ExecQuery("Update " + tID + " set NewUID = '', NewParentUID ='', newRecUID = 0");
            // Gives each detail row the UID of its clone in tDetailName, matched on OldUID.
            dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " + tID + " a, "
                + tDetailName + " b where a.OldUID = b.OldUID");
            // Lines with no clone in tDetailName are skipped.
            foreach (DataRow dRow in dDetails.Tables["Table"].Rows)
            {
                dTarget = dbRoutines.getDataRow("Select * from " + tDetailName + " where oldUID = @p1", dRow["UID"]);
                if (dTarget != null)
                {
                    // Matlinks have a pseudo "Row" in the RODetail, hence the RowUID.  The matlink is created
                    // in the same sense as the orderdetail matlink is created, so it must not come out looking like a standard line.
                    if (globals.GetInt(dRow["itemTypeCode"].ToString()) != (int)globals.tItemType.itMatItem
                        && globals.GetInt(dRow["itemTypeCode"].ToString()) != (int)globals.tItemType.itCustEQItem
                        && globals.GetInt(dRow["itemTypeCode"].ToString()) != (int)globals.tItemType.itSubEQItem)
                    {
                        // Material, customer equipment and sub-equipment lines get no roDetail row
                        // from this branch.
                        dNew = dbRoutines.NewRec("roDetail", "CO");
                        cloneRecord(dOrder, dTarget, dNew, "", true);
                        dbRoutines.InsertRecord(dNew, "roDetail");
                    }
                    if (globals.GetInt(dRow["itemTypeCode"].ToString()) == (int)globals.tItemType.itTaskItem || globals.GetInt(dRow["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupLabor)
                    {
                        // Task and markup-labor lines find their task clone by DetailUID and
                        // become roTask rows, with n passed to cloneRecord.
                        dLink = dbRoutines.getDataRow("select * from " + tTaskName + " where oldUID = @p1", dRow["DetailUID"]);
                        dNew = dbRoutines.NewRec("roTask", "CO");
                        cloneRecord(dOrder, dLink, dNew, n, false);
                        dbRoutines.InsertRecord(dNew, "roTask");
                    }
                    else if (globals.GetInt(dRow["itemTypeCode"].ToString()) == (int)globals.tItemType.itSvcItem || globals.GetInt(dRow["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupSvcItem)
                    {
                        dLink = dbRoutines.getDataRow("select * from " + tServiceName + " where oldUID = @p1", dRow["DetailUID"]);
                        dNew = dbRoutines.NewRec("roServices", "CO");
                        cloneRecord(dOrder, dLink, dNew, n, false);
                        dbRoutines.InsertRecord(dNew, "roServices");
                    }
                    else if (globals.GetInt(dRow["itemTypeCode"].ToString()) == (int)globals.tItemType.itMatItem || globals.GetInt(dRow["itemTypeCode"].ToString()) == (int)globals.tItemType.itCustEQItem || globals.GetInt(dRow["itemTypeCode"].ToString()) == (int)globals.tItemType.itSubEQItem)
                    {
                        // Material-type lines read their propmat row by DetailUID and become roMat
                        // rows through cloneMat with tMatDummy.
                        dLink = dbRoutines.getDataByUID("propmat", dRow["DetailUID"].ToString());
                        dNew = dbRoutines.NewRec("roMat", "CO");
                        cloneMat(dOrder, dLink, dNew, globals.tMatLinkStatus.tMatDummy, "", "ROMat", true);
                        // Reload dnew, because matdummy clears out the pdi, but doesn't fill in the stkindex.
                        dNew = dbRoutines.getDataByUID("roMat", dNew["UID"].ToString());
                        // A link row is written only when fromOrder is false. It carries
                        // OrderNumber 0, today's date, the quantity from INCLUDECOUNT and the
                        // amount from INCTOTAL.
                        if (dNew != null && !fromOrder)
                        {
                            dMatNew = dbRoutines.NewRec("PropOrderLink", "PL");
                            dMatNew["ORDERUID"] = dOrder["UID"].ToString();
                            dMatNew["OrderNumber"] = 0;
                            dMatNew["ORDERDATE"] = DateTime.Now.Date;
                            dMatNew["ORDERQTY"] = globals.GetDecimal(dRow["INCLUDECOUNT"].ToString());
                            dMatNew["ORDERAMT"] = globals.GetDecimal(dRow["INCTOTAL"].ToString());
                            dMatNew["ProposalUID"] = dProposal["UID"].ToString();
                            dMatNew["DetailUID"] = dRow["UID"].ToString();
                            dMatNew["dUID"] = dNew["UID"].ToString();
                            dbRoutines.InsertRecord(dMatNew, "PropOrderLink");
                        }
                        // If this is a MatLink, need to set the UID of the matlink stuff to linked into the OrderDetailUID
                        dbRoutines.execQuery("Update " + tID + "  set NewUID = " + globals.QuotedStr(dNew["OrderDetailUID"].ToString()) + " where OldUID = @p1", dRow["UID"]);
                        // Also maps the propmat row itself to the new roMat UID, so the MatUID and
                        // PackDetail references below can be redirected.
                        dbRoutines.execQuery("Update " + tID + "  set NewUID = " + globals.QuotedStr(dNew["UID"].ToString()) + " where OldUID = @p1", dLink["UID"]);
                    }
                }
            }
            // Need to reset the NewGuid on the Link table
            dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " + tID + " a, " + tID + " b where a.OldParentUID = b.OldUID");
            // The parent update just above needs every NewUID, including those of material lines
            // set inside the loop, so it follows the loop. From here MatUID on tasks and services,
            // and PackDetail on materials, move from old proposal UIDs to new ones, limited to
            // this RO order.
            dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from ROServices a, " + tID + " b " +
                "Where a.matUID =  b.oldUID and a.OrderUID = @p1", dOrder["UID"]);
            dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from ROTask a, " + tID + " b " +
                "Where a.matUID =  b.oldUID and a.OrderUID = @p1", dOrder["UID"]);
            dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from ROMat a, " + tID + " b " +
                "Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dOrder["UID"]);

            // Sets each cloned line's ParentUID and ParentRecUID from its parent's clone, skipping
            // lines whose NewParentUID is empty.
            dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from "
                + "ROdetail a, ROdetail b, " + tID + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID) , 0) > 0");
            // reset the description
            dbRoutines.ExecQuery("Update a set a.Description = b.Description from rodetail a, propdetail b, " + tID + " c "
            + "where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
            // LineNumber, Sequence and PrintHide are copied from the proposal line like the
            // description, over whatever cloning produced.
            dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from rodetail a, propdetail b, " + tID + " c "
                + "where a.UID = c.NewUID and b.UID = c.OldUID and (a.LineNumber is null or a.LineNumber <> b.LineNumber)");
            dbRoutines.ExecQuery("Update a set a.Sequence = b.Sequence, a.PrintHide = b.PrintHide from rodetail a, propdetail b, " + tID + " c "
                + "where a.UID = c.NewUID and b.UID = c.OldUID");
            // Assigns each UID to itself for this order's ItemTypeCode 9 rows, so no stored value
            // changes.
            dbRoutines.execQuery("update RODetail set UID = UID where orderUID = @p1 and ItemTypeCode = 9", dOrder["UID"]);
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }
    /// <summary>
    /// For each recurHours row of the Recurring master, expires the current active CustHours
    /// balance and starts a new one, logging both steps in CustHourTrans.
    /// </summary>
    private static void genCustHours(string RecurUID)
    {
        List<string> sSQL = new List<string>();
        DataRow dMaster = dbRoutines.getDataByUID("Recurring", RecurUID);
        DataRow dChange, dNew;
        string SQL = "Clone.genCustHOurs " + globals.QuotedStr(RecurUID);
        try
        {
            DataTable dRecurHours = dbRoutines.getDataTable("Select * from recurHours where Recurringuid = @p1", RecurUID);
            if (dRecurHours != null)
            {
                foreach (DataRow dRow in dRecurHours.Rows)
                {
                    // Only one active row is taken per recurHours row, and rows with neverexpire
                    // set are never selected.
                    dChange = dbRoutines.getDataRow("Select * from custHours where recurHourUID = @p1 and isExpired = 'false' and neverexpire = 'false'", dRow["UID"].ToString());
                    if (dChange != null)
                    {
                        // If it has more than 0 hours left, we need to clear this and create a new one.
                        if (globals.GetDecimal(dChange["Remaining"].ToString()) != 0)
                        {
                            // The clearing entry takes the balance to zero: Remaining 3.5 gives
                            // StartAmount 3.5, TransAmount -3.5 and EndAmount 0, while Remaining
                            // -2 gives TransAmount 2.
                            dNew = dbRoutines.NewRec("CustHourTrans", "RH");  // Record clearing hours.
                            dNew["PrepaidUID"] = dChange["UID"];
                            dNew["CustUID"] = dChange["CustUID"];
                            dNew["TransDate"] = DateTime.Now;
                            dNew["StartAmount"] = globals.GetDecimal(dChange["Remaining"].ToString());
                            dNew["TransAmount"] = globals.GetDecimal(dChange["Remaining"].ToString()) * -1;
                            dNew["EndAmount"] = 0;
                            dNew["TransType"] = "Recurring cleared";
                            dNew["EditModule"] = "clones " + globals.GetLibVersion();
                            dbRoutines.InsertRecord(dNew, "CustHourTrans");
                        }
                        // The row is expired even when its balance was already zero.
                        dChange["isExpired"] = true;
                        dChange["Remaining"] = 0;
                        dbRoutines.UpdateTable(dChange, "CustHours", "isExpired;remaining");
                    }
                    // new record
                    dNew = dbRoutines.NewRec("CustHours", "RH");
                    // The new balance starts at Quantity and expires on the master's
                    // NextInvoiceDate.
                    dbRoutines.CopyRec(dRow, dNew);
                    dNew["Remaining"] = dNew["Quantity"];
                    dNew["isExpireD"] = false;
                    dNew["ExpireDate"] = dMaster["NextInvoiceDate"];
                    dNew["RecurHourUID"] = dRow["UID"];
                    // new record
                    DataRow dNew2;
                    // The opening entry runs from 0 to Quantity, so Quantity 10 gives TransAmount
                    // 10 and EndAmount 10. It is inserted before the CustHours row.
                    dNew2 = dbRoutines.NewRec("CustHourTrans", "RH");
                    dNew2["CustUID"] = dNew["CustUID"];
                    dNew2["PrepaidUID"] = dNew["UID"];
                    dNew2["TransDate"] = DateTime.Now;
                    dNew2["StartAmount"] = 0;
                    dNew2["TransAmount"] = globals.GetDecimal(dNew["Remaining"].ToString());
                    dNew2["EndAmount"] = globals.GetDecimal(dNew["Remaining"].ToString());
                    dNew2["TransType"] = "Recurring generated";
                    dNew2["EditModule"] = "clones " + globals.GetLibVersion();
                    dbRoutines.InsertRecord(dNew2, "CustHourTrans");
                    dbRoutines.InsertRecord(dNew, "CustHours");
                    
                }
            }
        }
        catch (Exception eg)
        {
            dbglobals.writeELog(SQL, eg.Message, eg);
            throw eg;
        }
    }

    static void cleanFailed(string orderuid, string invoiceuid)
    {

        List<object> args = new List<object>();
        args.Add(orderuid);
        args.Add(invoiceuid);
        dbRoutines.execQuery("delete from orderinvlink where orderuid = @p1 and invoiceuid = @p2", args);
        // Need to figure out a way to clean these things up without de-synchronizing them.  We need to delete it later...
        dbRoutines.execQuery("delete from propOrderlink where proposaluid = @p1 and orderuid = @p2", args);
        dbRoutines.execQuery("delete from ordermat where orderuid = @p1", invoiceuid);
        dbRoutines.execQuery("delete from ordertask where orderuid = @p1", invoiceuid);
        dbRoutines.execQuery("delete from orderservices where orderuid = @p1", invoiceuid);
        // taskdetail rows are detached rather than deleted, and this happens before the
        // orderdetail delete.
        dbRoutines.execQuery("update taskdetail set taskUID = '', masteruid = '' where masteruid = @p1", invoiceuid);
        dbRoutines.execQuery("delete from orderdetail where orderuid = @p1", invoiceuid);
        dbRoutines.execQuery("delete from orderTax where orderuid = @p1", invoiceuid);
        // Custom values are removed for the invoices, install and service modules.
        dbglobals.DeleteCustoms(globals.tSubModule.tsInvoices, invoiceuid);
        dbglobals.DeleteCustoms(globals.tSubModule.tsInstall, invoiceuid);
        dbglobals.DeleteCustoms(globals.tSubModule.tsService, invoiceuid);
    }
}
