/*
 * Exposes SQL Server stored procedures for a web-service front end: technician task timers, order
 * tasks, order status changes, generic JSON-to-table writes, new customers and orders,
 * custom-field tab layouts and data, material hold quantities, and timesheet edit rights. Data
 * enters as parameters or JSON text, is turned into DataRows through the dbRoutines and dbglobals
 * helpers, and leaves as out parameters, often JSON made by fastJSON. startWSTask builds a one-row
 * dataset, serialises it and passes it to addOrderTask, which parses it back into the row it
 * inserts. dataToJSON and structToJSON are the shared serialisers for getTabData, dataToWS and
 * newOrder. Every procedure logs failures through writeELog with a location string built from its
 * arguments and then rethrows.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Data.Odbc;
using Microsoft.Win32;

/// <summary>
/// Holds no fields, so calls share state only through the database.
/// </summary>
public class wsCalls
{
    /// <summary>
    /// Inserts a task row for the order named by OrderUID in the JSON, with the target table chosen
    /// by the order's module. Values are layered: the order row is copied first, then the JSON
    /// fields, then fixed flags, InitRec defaults and per-module values. A later step overwrites an
    /// earlier one, so the order of these steps decides which value is stored. Nothing is inserted
    /// when the JSON does not give a row.
    /// </summary>
    public static void addOrderTask(string techID, string webPass, string jData)
    {
        globals.tSubModule ordType = globals.tSubModule.tsDummy;
        string ordUID = "";
        DataRow oRow = null;
        string tTable = "";
        DataRow tRow = null;
        DataRow custRow = null;

        // Location text for the error log; the password slot is filled with asterisks, so the
        // password argument is not written to the log.
        string errLoc = "wsCalls.addOrderTask " + globals.QuotedStr(techID) + ", " + globals.QuotedStr("*****") + ", " + globals.QuotedStr(jData);
        try
        {
            // The lookup passes an empty password. A null result does not stop the insert; it only
            // leaves TECHUID unset further down.
            DataRow tech = dbglobals.findWSUser(techID, "");
            DataRow dData = JSONData.JSONToDataRow(jData);

            if (dData != null)
            {
                ordUID = globals.GetString(dData["OrderUID"]);

                // getModID gives an initial module guess from the UID. getOrder's out parameter
                // then replaces ordType, so the switch below runs on the module getOrder reports.
                ordType = (globals.tSubModule)dbglobals.getModID(ordUID);

                oRow = dbglobals.getOrder(ordUID, ordType, out ordType);

                // The customer row is only loaded when the order exists; otherwise InitRec
                // receives a null customer.
                if (oRow != null)
                    custRow = dbRoutines.getDataByUID("cust", oRow["CustUID"].ToString());

                // Install, service and invoice tasks share the OrderTask table. Proposals,
                // recurring orders and recurring records each have their own table. Projects,
                // scheduled service and payments leave tTable as an empty string.
                switch (ordType)
                {
                    case globals.tSubModule.tsInstall:
                        tTable = "OrderTask";
                        break;
                    case globals.tSubModule.tsService:
                        tTable = "OrderTask";
                        break;
                    case globals.tSubModule.tsInvoices:
                        tTable = "OrderTask";
                        break;
                    case globals.tSubModule.tsProposals:
                        tTable = "Proptask";
                        break;
                    case globals.tSubModule.tsRecurOrder:
                        tTable = "ROTask";
                        break;
                    case globals.tSubModule.tsRecurring:
                        tTable = "RecurTask";
                        break;
                    case globals.tSubModule.tsProjects:
                        break;
                    case globals.tSubModule.tsScheduledService:
                        break;
                    case globals.tSubModule.tsPayments:
                        break;
                }

                // A UID supplied in the JSON replaces the one NewRec generated, so a client can
                // choose the task's key.
                tRow = dbRoutines.NewRec(tTable, "AI");
                if (!globals.IsEmpty(dData["UID"]))
                    tRow["UID"] = dData["UID"];

                if (oRow != null)
                {
                    // ORDERUID is set from the order's UID so the task points back to its order.
                    // Invoices keep their number in InvoiceNumber, which is mapped onto the task's
                    // OrderNumber.
                    dbRoutines.CopyRec(oRow, tRow);
                    tRow["ORDERUID"] = oRow["UID"];
                    if (ordType == globals.tSubModule.tsInvoices)
                        tRow["OrderNumber"] = oRow["InvoiceNumber"];
                }
                // This runs after the order copy. For a column that both rows carry, the JSON
                // value is the one written last.
                dbRoutines.CopyRec(dData, tRow);
                // For the three OrderTask modules, the order's USECUSTRATES column feeds the
                // differently named USECUSTOMRATES column on the task.
                if (ordType == globals.tSubModule.tsService ||
                    ordType == globals.tSubModule.tsInstall ||
                    ordType == globals.tSubModule.tsInvoices)
                    tRow["USECUSTOMRATES"] = oRow["USECUSTRATES"];
                // ISLOCKED and TECHUID are set after both copies, so neither the order nor the
                // JSON can override them.
                tRow["ISLOCKED"] = false;
                if (tech != null)
                    tRow["TECHUID"] = tech["UID"];

                // InitRec runs after the copies with the customer row, so anything it sets takes
                // precedence over copied values.
                OrderTask.InitRec(tRow, custRow);

                // Proposals take the customer name from the proposal's Name column. Recurring
                // orders get a monthly schedule that starts today, with Duration 1.
                if (ordType == globals.tSubModule.tsProposals)
                {
                    tRow["CustName"] = oRow["Name"];
                }
                else if (ordType == globals.tSubModule.tsRecurOrder)
                {
                    tRow["NextDate"] = DateTime.Now.Date;
                    tRow["Duration"] = 1;
                    tRow["Frequency"] = "Months";
                    tRow["FreqIndex"] = (int)globals.frequencyTypes.ftMonthly;
                }
                // The inner catch only rethrows. Failures from Init or InsertRecord therefore
                // reach the outer handler and are logged there.
                try
                {
                    dbRoutines.Init(tRow);

                    dbRoutines.InsertRecord(tRow, tTable);
                }
                catch
                {
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged with the masked location and then rethrown, so the SQL caller
            // still receives it.
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void startWSTask(string techID, string wPass, string orderUID, DateTime sDate, DateTime eDate)
    {
        // The authentication lookup runs before the try block, so an exception here is not logged
        // by this method.
        DataRow tech = dbglobals.findWSUser(techID, wPass);
        DataSet tList = null;
        DataTable ordTable = null;
        string ordJSON = "";
        decimal hrs = 0;
        DataRow tListrow = null;
        DataRow sRow = null;
        List<object> qParms = new List<object>();

        if (tech == null)
            return;

        string tsOn = "";
        string ordLoc = "wsCalls.startWSTask " + globals.QuotedStr(techID) + ", " + globals.QuotedStr("*****") + ", " + globals.QuotedStr(orderUID) + ", " + globals.QuotedStr(sDate.ToString()) + ", " + globals.QuotedStr(eDate.ToString());
        try
        {
            // The "Timer On" status is found by name and created on first use, so later calls
            // reuse the same UID. stopWSTask selects running tasks by this UID.
            tsOn = dbglobals.GetUIDByName("taskStatus", "Timer On");
            if (tsOn == "")
            {
                sRow = dbRoutines.NewRec("TaskStatus", "TS");
                sRow["Name"] = "Timer On";
                sRow["IsActive"] = true;
                dbRoutines.InsertRecord(sRow, "TaskStatus");
                tsOn = sRow["UID"].ToString();
            }

            // The list order maps to @p1 (start) and @p2 (end) in the query below.
            qParms.Add(sDate);
            qParms.Add(eDate);

            // SQL Server's DateDiff with n counts minutes, and dividing by 60 gives decimal hours.
            // For example, 08:00 to 10:30 gives 150 minutes, which is 2.5 hours.
            tListrow = dbRoutines.getDataRow("Select DateDiff(n, @p1, @p2) as tHours", qParms);
            if (tListrow != null)
                hrs = globals.GetDecimal(tListrow["tHours"]) / 60;

            // If the end is not after the start, or no row came back, hrs is 0 or less. The
            // defaults table's TechHPD is then used, and the end is moved: a start of 08:00 with
            // TechHPD 8 gives an end of 16:00 and 8 scheduled hours.
            if (hrs <= 0)
            {
                sRow = dbRoutines.GetDataRow("Select TechHPD from defaults");
                hrs = globals.GetDecimal(sRow["TechHPD"]);
                eDate = sDate.AddHours((double)hrs);
            }

            // The 0=1 condition returns no rows, only the OrderTask columns, so the new row is
            // built against the real column types.
            tList = dbRoutines.GetDataSet("Select UID, techUID, ScheduledHours, BillHours, TaskStatusUID, DateIn, orderuid, TimeStart, StartDateTime, TimeEnd, EndDateTime from orderTask where 0=1");

            ordTable = tList.Tables["Table"];
            tListrow = ordTable.NewRow();
            tListrow["TechUID"] = tech["UID"];
            tListrow["TaskStatusUID"] = tsOn;
            tListrow["DateIn"] = sDate.Date;
            tListrow["OrderUID"] = orderUID;
            // TimeStart and TimeEnd store ToLocalTime conversions, while StartDateTime and
            // EndDateTime keep the passed values. ToLocalTime treats an unspecified-kind DateTime
            // as UTC, so the two pairs can differ by the server's offset.
            tListrow["TimeStart"] = sDate.ToLocalTime();
            tListrow["StartDateTime"] = sDate;
            tListrow["TimeEnd"] = eDate.ToLocalTime();
            tListrow["EndDateTime"] = eDate;
            tListrow["ScheduledHours"] = hrs;
            tList.Tables["Table"].Rows.Add(tListrow);

            // The whole dataset is serialised, and addOrderTask parses it back with JSONToDataRow.
            // The OrderUID column is what addOrderTask reads to find the order.
            ordJSON = JSONData.dataToJSON(tList);
            wsCalls.addOrderTask(techID, wPass, ordJSON);

            return;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(ordLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void stopWSTask(string techID, string wPass, DateTime eDate, bool setBilling)
    {
        DataRow tech = dbglobals.findWSUser(techID, wPass);
        DataRow sRow = null;
        List<object> qParms = new List<object>();

        if (tech == null)
            return;

        string tsOff = "";
        string tsOn = "";
        string ordLoc = "wsCalls.stopWSTask " + globals.QuotedStr(techID) + ", " + globals.QuotedStr("*****") + ", " + globals.QuotedStr(eDate.ToString()) + ", " + globals.QuotedStr(setBilling.ToString());
        try
        {
            // Both statuses are ensured. Creating "Timer On" here as well gives @p4 a real UID
            // even if no timer was ever started; in that case the update simply matches no rows.
            tsOff = dbglobals.GetUIDByName("taskStatus", "Timer Off");
            if (tsOff == "")
            {
                sRow = dbRoutines.NewRec("TaskStatus", "TS");
                sRow["Name"] = "Timer Off";
                sRow["IsActive"] = true;
                dbRoutines.InsertRecord(sRow, "TaskStatus");
                tsOff = sRow["UID"].ToString();
            }

            tsOn = dbglobals.GetUIDByName("taskStatus", "Timer On");
            if (tsOn == "")
            {
                sRow = dbRoutines.NewRec("TaskStatus", "TS");
                sRow["Name"] = "Timer On";
                sRow["IsActive"] = true;
                dbRoutines.InsertRecord(sRow, "TaskStatus");
                tsOn = sRow["UID"].ToString();
            }

            // The list order maps to @p1 tech UID, @p2 end time, @p3 off status and @p4 on status.
            qParms.Add(tech["UID"]);
            qParms.Add(eDate);
            qParms.Add(tsOff);
            qParms.Add(tsOn);

            // Dividing by 60.0 keeps the fraction in SQL Server. For example, 08:00 to 09:45 is
            // 105 minutes, which gives 1.75 hours; integer division by 60 would give 1.
            if (setBilling)
                dbRoutines.execQuery("update ordertask set scheduledHours = (DateDiff(n, StartDateTime, @p2)/60.0), timeEnd = @p2, BillHours = (DateDiff(n, StartDateTime, @p2)/60.0), TaskStatusUID = @p3 where techUID = @p1 and taskStatusUID = @p4", qParms);
            else
                dbRoutines.execQuery("update ordertask set scheduledHours = (DateDiff(n, StartDateTime, @p2)/60.0), timeEnd = @p2, TaskStatusUID = @p3 where techUID = @p1 and taskStatusUID = @p4", qParms);

            return;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(ordLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void updateOrderStatus(string orderUID, string orderStatus, string techID, string techPass, out string message)
    {
        string orderTable = "";

        bool canChange;
        string lastStatus = "";
        string newStatus = "";
        string ssName;

        // The module is derived from the order UID before the try block. sUID is the "System" note
        // type used for both log entries.
        globals.tSubModule modID = (globals.tSubModule)dbglobals.getModID(orderUID);

        DataRow tRow = null;
        DataRow oRow = null;
        DataRow statRow = null;

        string sUID = dbglobals.GetUIDByName("noteType", "System");

        List<object> qParms = new List<object>();
        string ordLoc = "wsCalls.updateOrderStatus " + globals.QuotedStr(orderUID) + ", " + globals.QuotedStr(orderStatus) + ", " + globals.QuotedStr(techID) + ", " + globals.QuotedStr("*****");

        try
        {
            tRow = dbglobals.findWSUser(techID, techPass);

            // A row that belongs to an empty table counts as a failed login, the same as a null
            // result.
            if (tRow == null || tRow.Table.Rows.Count == 0)
            {
                message = "Authentication Failed!";
                return;
            }

            // Any module other than install or service gets the "does not exist" message. This
            // lets the switch below handle only those two.
            if (modID != globals.tSubModule.tsInstall && modID != globals.tSubModule.tsService)
            {
                message = orderUID + " Order does not exist in the database!";
                return;
            }

            switch (modID)
            {
                case globals.tSubModule.tsInstall:
                    orderTable = "Install";
                    break;
                case globals.tSubModule.tsService:
                    orderTable = "Service";
                    break;
            }

            // The table name comes only from the switch above, either "Install" or "Service"; the
            // order UID goes in as a parameter.
            oRow = dbRoutines.getDataRow("Select CustUID, OrderStatus, ordernumber from " + orderTable + " where uid = @p1", orderUID);

            // The old status text is read before the update so that the message can show both
            // values.
            lastStatus = globals.GetString(oRow["OrderStatus"]);

            // The status is matched by exact name. The name stored in orderstatus is what the
            // message and log entries report.
            statRow = dbRoutines.getDataRow("Select UID, Name from orderstatus where name = @p1", orderStatus);
            if (statRow == null)
            {
                message = "Order status not found";
                return;
            }

            newStatus = globals.GetString(statRow["Name"]);
            ssName = tRow["Name"].ToString();

            // validateTech decides whether the technician may change the status; a refusal returns
            // the same text as a failed login.
            canChange = dbglobals.validateTech(tRow["UID"].ToString());

            if (canChange)
            {
                qParms.Add(statRow["UID"].ToString());
                qParms.Add(orderUID);

                // Only OrderStatusUID is written, with @p1 the status UID and @p2 the order UID.
                dbRoutines.execQuery("Update " + orderTable + " Set OrderStatusUID = @p1 where UID = @p2", qParms);

                message = "Order status changed from '" + lastStatus + "' to '" + newStatus + "' for " + orderUID;

                // Two history entries are written: one keyed to the customer, and one keyed to the
                // technician that also names the table and order number.
                dbglobals.WriteLogEntry(oRow["CustUID"].ToString(), orderUID, (int)modID, "Update Order Status", "Order status changed", sUID, "System", "Order status changed from [" + lastStatus + "] to [" + newStatus + "] by " + ssName);
                dbglobals.WriteLogEntry(tRow["UID"].ToString(), orderUID, (int)modID, "Update Order Status", "Order status changed", sUID, "System", "Order status changed from [" + lastStatus + "] to [" + newStatus + "] for " + orderTable + " Order# " + globals.GetString(oRow["OrderNumber"]) + "by " + ssName);
            }
            else
            {
                message = "Authentication Failed!";
            }

        }
        catch (Exception ex)
        {
            // message is set before the rethrow, so it holds "Failed" if the caller reads it after
            // catching.
            message = "Failed";
            dbglobals.writeELog(ordLoc, ex.Message, ex);
            throw (ex);
        }
    }

    public static void updateRec(string tName, string UID, string jString, out string result)
    {
        // This default stays in place on every path except a missing row, which sets "Data not
        // Found".
        result = "fail";
        DataRow tRow;
        object jData = new object();

        string errLoc = "wsCalls.updateRec " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(jString);
        try
        {
            tRow = dbRoutines.getDataByUID(tName, UID);
            if (tRow == null || tRow.Table.Rows.Count == 0)
                result = "Data not Found";
            else
            {
                jData = JSONData.jSonToObject(jString);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Inserts or updates one row of tName from a parsed JSON object and returns the row's UID, or
    /// "-1" when no schema table is given. An existing row is used only when the JSON carries a UID
    /// that getDataByUID finds; otherwise NewRec supplies a new row.
    /// </summary>
    private static string JSonToData(string tName, Dictionary<string, object> jArray, DataTable dTable)
    {
        Dictionary<string, object>.KeyCollection keyColl = jArray.Keys;
        bool hasUID = false;
        DataRow tRow = null;
        bool isNew = true;

        // wsToData checks for this "-1" result.
        if (dTable == null)
            return "-1";

        string errLoc = "wsCalls.JSonToData " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(jArray.ToString());
        try
        {
            hasUID = jArray.ContainsKey("UID");
            string sResult = "OK";

            if (hasUID)
                tRow = dbRoutines.getDataByUID(tName, globals.GetString(jArray["UID"]));

            if (tRow == null)
            {
                isNew = true;
                tRow = dbRoutines.NewRec(tName, "WS");
            }
            else
                isNew = false;

            sResult = tRow["UID"].ToString();

            // Only keys that match a column of the schema table are applied; other keys are
            // skipped silently. A null JSON value is stored as DBNull because DataRow rejects a
            // plain null for value-type columns.
            foreach (KeyValuePair<string, object> item in jArray)
            {
                if (dTable.Columns.Contains(item.Key))
                {
                    tRow[item.Key] = item.Value ?? DBNull.Value;
                }
            }

            // Whether the row was found decides between InsertRecord and UpdateFullRec.
            if (isNew)
                dbRoutines.InsertRecord(tRow, tName);
            else
                dbRoutines.UpdateFullRec(tRow, tName);
            return sResult;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Accepts only letters, digits, underscores and dots, and rejects null or empty names. For
    /// example, "dbo.Cust" passes, while "Cust Table" fails on the space. char.IsLetterOrDigit also
    /// accepts non-Latin letters.
    /// </summary>
    private static bool isValidTableName(string tName)
    {
        if (string.IsNullOrEmpty(tName))
            return false;

        foreach (char c in tName)
        {
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                return false;
        }
        return true;
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void wsToData(string tName, [SqlFacet(MaxSize = -1)] string jData, out int rCode, out string result)
    {
        Dictionary<string, object> jArray = new Dictionary<string, object>();

        string sResult = "OK";

        string errLoc = "wsCalls.wsToData " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(jData);
        try
        {
            if (!isValidTableName(tName))
            {
                result = "Error on " + tName;
                rCode = -1;
                return;
            }

            // The 1=0 condition fetches the table's columns without rows. JSonToData uses them to
            // decide which JSON keys apply.
            DataSet dSet = dbRoutines.GetDataSet("Select * from " + tName + " where 1=0");

            if (dSet == null)
            {
                result = "Error on " + tName;
                rCode = -1;
                return;
            }

            // JSON that is not an object makes this cast or parse throw. The catch below then sets
            // rCode to -1 and puts the message in result before rethrowing.
            jArray = (Dictionary<string, object>)fastJSON.JSON.Instance.ToObject(jData, typeof(Dictionary<string, object>));
            sResult = JSonToData(tName, jArray, dSet.Tables[0]);

            if (sResult == "-1")
            {
                result = "Error on the table";
                rCode = -1;
            }
            else
            {
                result = sResult;
                rCode = 0;
            }
        }
        catch (Exception ex)
        {
            rCode = -1;
            result = ex.Message;
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void newCustomer([SqlFacet(MaxSize = -1)] out string nCust)
    {
        string errLoc = "wsCalls.newCustomer ";
        try
        {
            DataRow cRow = dbRoutines.NewRec("Cust", "WS");
            DataRow defRow = dbRoutines.GetDataRow("Select * from CustDefaults");
            dbRoutines.CopyRec(defRow, cRow); 
            dbRoutines.InsertRecord(cRow, "Cust");
            // Adding the row to its own table after the insert puts it into cRow.Table.DataSet,
            // which is the object serialised next.
            cRow.Table.Rows.Add(cRow);
            nCust = fastJSON.JSON.Instance.ToJSON(cRow.Table.DataSet);               
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void newOrder(bool isService, string custUID, string techUID, [SqlFacet(MaxSize = -1)] out string newOrder, out string status, out int sCode)
    {
        string errLoc = "wsCalls.newOrder " + globals.QuotedStr(isService.ToString()) + ", " + globals.QuotedStr(custUID) + ", " + globals.QuotedStr(techUID);
        try
        {
            DataRow custRow = dbRoutines.getDataByUID("Cust", custUID);
            DataRow custDef = dbRoutines.GetDataRow("Select * from CustDefaults");
            DataRow oRow = null;
            // The lookup uses an empty password and serves only to fill TakenBy with the
            // technician's name.
            DataRow tRow = dbglobals.findWSUser(techUID, "");
            DataRow defRow = dbRoutines.GetDataRow("Select OrderPriority from defaults");
            DataRow sRow = null;

            string uID = "";
            string tName = "";
            newOrder = "";
            status = "OK";
            sCode = 0;

            if (custRow == null)
            {
                status = "Customer Not found";
                sCode = -1;
                return;
            }

            if (isService)
            {
                tName = "Service";
                oRow = dbRoutines.NewRec("Service", "SO");
            }
            else
            {
                tName = "Install";
                oRow = dbRoutines.NewRec("Install", "IO");
            }

            // The customer row is copied first, and the lines after it overwrite specific fields.
            // For example, TaxExempt comes from the customer's QBNonTaxed flag.
            dbRoutines.CopyRec(custRow, oRow);

            oRow["TaxExempt"] = custRow["QBNonTaxed"];
            oRow["CustUID"] = custUID;
            oRow["CustName"] = custRow["Name"];

            // The lead technician is only filled in when the customer copy left the field empty.
            if (globals.IsEmpty(oRow["LeadTechnicianUID"]))
                dbglobals.SetLeadTech(oRow);

            oRow["DateTimeIn"] = DateTime.Now;
            oRow["TakenByUID"] = techUID;
            if (tRow != null)
                oRow["TakenBy"] = tRow["Name"];

            oRow["EXCISETAX"] = 0;
            oRow["INVOICETYPECODE"] = globals.tInvType.tCombined;
            oRow["PRIORITY"] = defRow["ORDERPRIORITY"];
            dbglobals.ResetTaxRates(oRow);

            // The status flagged defaultNew is applied; if no status has that flag, both status
            // fields keep whatever they held.
            sRow = dbRoutines.GetDataRow("select UID, Name from Orderstatus where defaultNew = 'true'");
            if (sRow != null)
            {
                oRow["ORDERSTATUSUID"] = sRow["UID"];
                oRow["ORDERSTATUS"] = sRow["Name"];
            }

            // Terms come from CustDefaults only when the customer copy left TERMUID empty.
            if (globals.IsEmpty(oRow["TERMUID"]))
            {
                if (custDef != null)
                {
                    oRow["TERMUID"] = custDef["TERMUID"];
                    oRow["TERMS"] = custDef["TERMS"];
                }
            }
            // Service and install orders draw their numbers from separate sequences.
            if (isService)
                oRow["OrderNumber"] = nextNum.getNextNum((int)globals.tNumMaster.tnService);
            else
                oRow["OrderNumber"] = nextNum.getNextNum((int)globals.tNumMaster.tnInstall);

            // The UID is kept so the inserted row can be reread, which means the JSON reflects the
            // values as stored in the database.
            uID = oRow["UID"].ToString();

            dbRoutines.InsertRecord(oRow, tName);

            oRow = dbRoutines.getDataByUID(tName, uID);

            oRow = dbRoutines.Init(oRow);

            // dataToJSON keys each row by its number and holds that row as a JSON string.
            // Serialising the dictionary again therefore nests each row as a string inside the
            // outer object.
            newOrder = fastJSON.JSON.Instance.ToJSON(wsCalls.dataToJSON(oRow.Table));

            status = uID;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void getTabList(bool isTP, int modID, string techUID, [SqlFacet(MaxSize = -1)] out string jData, out string status, out int sCode)
    {
        string errLoc = "wsCalls.getTabList " + globals.QuotedStr(isTP.ToString()) + ", " + modID.ToString() + ", " + globals.QuotedStr(techUID);
        try
        {
            DataRow tech = dbRoutines.getDataByUID("smpUser", techUID);
            DataTable dTable = null;
            DataRow aRow = null;

            List<string> qList = new List<string>();
            List<object> qParms = new List<object>();

            int aLevel = -1;

            jData = "";
            status = "OK";
            sCode = 0;

            if (tech == null)
            {
                status = "User not found";
                sCode = -1;
                return;
            }

            if (globals.IsEmpty(tech["UserGroupUID"]))
            {
                status = "User not assigned to a group";
                sCode = -2;
                return;
            }

            // Fields with AccessLevel at or below this group level pass the filter below.
            aLevel = dbglobals.getGroupAccessLevel((globals.tSubModule)modID, tech["UserGroupUID"].ToString());

            aRow = dbRoutines.getDataRow("select admin from usergroups where uid = @p1", tech["UserGroupUID"]);
            if (aRow == null)
            {
                status = "Invalid User group";
                sCode = -3;
                return;
            }

            qParms.Add(modID);
            qParms.Add(aLevel);

            // The query is built line by line and joined with ListToString; @p1 is the module and
            // @p2 the access level. Joining through cfDetail yields one row per visible field, and
            // distinct collapses these to one row per tab.
            qList.Add("Select distinct a.UID, a.TabName,a.asDetail, a.TabNo");
            qList.Add("from cfHeader a, cfLayout b, cfDetail c");
            qList.Add("Where a.ModuleID = @p1");
            qList.Add("and b.AccessLevel <= @p2");
            qList.Add("and c.HeaderUID = a.UID and c.FieldUID = b.UID");
            // Groups without the admin flag do not see tabs marked adminAccess.
            if (!globals.GetBoolean(aRow["Admin"]))
                qList.Add("and a.adminAccess = 'false'");
            // isTP selects the showTP visibility column; otherwise ShowCP applies.
            if (isTP)
                qList.Add("And b.showTP = 'true'");
            else
                qList.Add("And b.ShowCP = 'true'");

            qList.Add("order by a.TabNo, a.Tabname");

            dTable = dbRoutines.getDataTable(globals.ListToString(qList), qParms);

            if (dTable == null)
            {
                status = "No fields Available";
                sCode = -4;
                return;
            }
            jData = fastJSON.JSON.Instance.ToJSON(dTable);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void getFieldList(bool isTP, string tabUID, string techUID, [SqlFacet(MaxSize = -1)] out string jData, out string status, out int sCode)
    {
        string errLoc = "wsCalls.getFieldList " + globals.QuotedStr(isTP.ToString()) + ", " + globals.QuotedStr(tabUID) + ", " + globals.QuotedStr(techUID);
        try
        {
            DataRow tech = dbRoutines.getDataByUID("smpUser", techUID);
            DataTable dTable = null;
            DataRow hRow = null;

            List<string> qList = new List<string>();
            List<object> qParms = new List<object>();

            int aLevel = -1;
            int modID = 0;

            jData = "";
            status = "OK";
            sCode = 0;

            if (tech == null)
            {
                status = "User not found";
                sCode = -1;
                return;
            }

            if (globals.IsEmpty(tech["UserGroupUID"]))
            {
                status = "User not assigned to a group";
                sCode = -2;
                return;
            }

            hRow = dbRoutines.getDataByUID("cfHeader", tabUID);
            if (hRow == null)
            {
                status = "Tab header not found";
                sCode = -3;
                return;
            }

            modID = globals.GetInt(hRow["ModuleID"]);

            aLevel = dbglobals.getGroupAccessLevel((globals.tSubModule)modID, tech["UserGroupUID"].ToString());

            qParms.Add(tabUID);
            qParms.Add(aLevel);

            qList.Add("Select b.fieldName, b.FieldDescription, b.FieldType, b.FieldLength, b.isRequired, b.PickList");
            qList.Add("from cfLayout b, cfDetail c");
            qList.Add("Where c.HeaderUID = @p1");
            qList.Add("and c.FieldUID = b.UID");
            qList.Add("and b.AccessLevel <= @p2");
            if (isTP)
                qList.Add("And b.showTP = 'true'");
            else
                qList.Add("And b.ShowCP = 'true'");

            qList.Add("order by c.Col, c.iTop, c.iLeft");

            dTable = dbRoutines.getDataTable(globals.ListToString(qList), qParms);

            if (dTable == null)
            {
                status = "No fields Available";
                sCode = -4;
                return;
            }
            jData = fastJSON.JSON.Instance.ToJSON(dTable);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void getTabStructure(bool isTP, int modID, string techUID, [SqlFacet(MaxSize = -1)] out string jData, out string status, out int sCode)
    {
        string errLoc = "wsCalls.getTabStructure " + globals.QuotedStr(isTP.ToString()) + ", " + globals.QuotedStr(techUID);
        try
        {
            DataRow tech = dbRoutines.getDataByUID("smpUser", techUID);
            DataTable dTable = null;
            DataRow aRow = null;
            List<string> qList = new List<string>();
            List<object> qParms = new List<object>();

            int aLevel = -1;

            jData = "";
            status = "OK";
            sCode = 0;

            if (tech == null)
            {
                status = "User not found";
                sCode = -1;
                return;
            }

            if (globals.IsEmpty(tech["UserGroupUID"]))
            {
                status = "User not assigned to a group";
                sCode = -2;
                return;
            }

            aLevel = dbglobals.getGroupAccessLevel((globals.tSubModule)modID, tech["UserGroupUID"].ToString());

            aRow = dbRoutines.getDataRow("select admin from usergroups where uid = @p1", tech["UserGroupUID"]);

            qParms.Add(modID);
            qParms.Add(aLevel);

            qList.Add("Select a.UID, a.TabName,a.asDetail, b.fieldName, b.FieldDescription, b.FieldType, b.FieldLength, b.isRequired, b.PickList");
            qList.Add("from cfHeader a, cfLayout b, cfDetail c");
            qList.Add("Where a.ModuleID = @p1");
            qList.Add("and b.AccessLevel <= @p2");
            qList.Add("and c.HeaderUID = a.UID and c.FieldUID = b.UID");
            if (!globals.GetBoolean(aRow["Admin"]))
                qList.Add("and b.adminAccess = 'false'");
            if (isTP)
                qList.Add("And b.showTP = 'true'");
            else
                qList.Add("And b.ShowCP = 'true'");

            qList.Add("order by a.TabNo, a.Tabname, c.Col, c.iTop, c.iLeft");

            dTable = dbRoutines.getDataTable(globals.ListToString(qList), qParms);

            if (dTable == null)
            {
                status = "No fields Available";
                sCode = -3;
                return;
            }
            jData = fastJSON.JSON.Instance.ToJSON(dTable);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void getTabData(bool isTP, string tabUID, string techUID, string masterUID, [SqlFacet(MaxSize = -1)] out string jData, [SqlFacet(MaxSize = -1)] out string jStruct, out string status, out int sCode)
    {
        string errLoc = "wsCalls.getTabData " + globals.QuotedStr(isTP.ToString()) + ", " + globals.QuotedStr(tabUID) + ", " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(masterUID);
        try
        {
            DataRow tech = dbRoutines.getDataByUID("smpUser", techUID);
            DataTable dTable = null;
            DataTable structTable = null;
            DataRow hRow = dbRoutines.getDataByUID("cfHeader", tabUID);

            List<string> qList = new List<string>();
            List<object> qParms = new List<object>();

            int aLevel = -1;

            jData = "";
            jStruct = "";
            status = "OK";
            sCode = 0;

            if (tech == null)
            {
                status = "User not found";
                sCode = -1;
                return;
            }

            if (globals.IsEmpty(tech["UserGroupUID"]))
            {
                status = "User not assigned to a group";
                sCode = -2;
                return;
            }

            if (hRow == null)
            {
                status = "Invalid tab";
                sCode = -2;
                return;
            }

            aLevel = dbglobals.getGroupAccessLevel((globals.tSubModule)(globals.GetInt(hRow["ModuleID"])), tech["UserGroupUID"].ToString());

            qParms.Add(tabUID);
            qParms.Add(aLevel);

            qList.Add("Select a.fieldName");
            qList.Add("from cfLayout a, cfDetail b");
            qList.Add("Where");
            qList.Add("a.AccessLevel <= @p2");
            qList.Add("and b.HeaderUID = @p1 and b.FieldUID = a.UID");
            if (isTP)
                qList.Add("And a.showTP = 'true'");
            else
                qList.Add("And a.ShowCP = 'true'");

            // Detail tabs are ordered by column; other tabs are ordered by position, top then
            // left. The result sets the column order of the second query.
            if (globals.GetBoolean(hRow["AsDetail"]))
                qList.Add("order by b.Col");
            else
                qList.Add("order by b.iTop, b.iLeft");

            dTable = dbRoutines.getDataTable(globals.ListToString(qList), qParms);

            if (dTable == null)
            {
                status = "No fields Available";
                sCode = -4;
                return;
            }

            qList.Clear();

            qList.Add("Select UID, MasterUID ");
            foreach (DataRow row in dTable.Rows)
                qList.Add(", " + row["FieldName"].ToString());


            // CustTableName picks the custom table from the tab's module and its AsDetail flag.
            qList.Add("From " + dbglobals.CustTableName((globals.tSubModule)(globals.GetInt(hRow["ModuleID"])), globals.GetBoolean(hRow["AsDetail"])));
            qList.Add("where masterUID = @p1");

            structTable = dbRoutines.getDataTable(globals.ListToString(qList), masterUID);
            if (structTable != null)
            {
                // jStruct maps each column to its .NET type name, and jData holds the rows in
                // dataToJSON form.
                jStruct = fastJSON.JSON.Instance.ToJSON(structToJSON(structTable));
                jData = fastJSON.JSON.Instance.ToJSON(dataToJSON(structTable));
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void updateQty(string oUID, decimal Qty, out string status, out int sCode)
    {
        DataRow mRow = null;
        DataTable tTable = null;
        DataRow hRow = null;
        DataRow orderRow = null;

        decimal tQty, pQty;

        string loc = "";
        string zUID = "";
        string holdUID = "";

        bool isApplied = false;
        bool isCounted = false;
        bool isNonInventory = false;

        string errLoc = "wsCalls.updateQty " + globals.QuotedStr(oUID) + ", " + Qty.ToString();
        try
        {
            status = "OK";
            sCode = 0;

            mRow = dbRoutines.getDataByUID("orderMat", oUID);
            if (mRow == null)
            {
                sCode = -1;
                status = "Record not found";
                return;
            }

            hRow = dbRoutines.getDataRow("select noninventory from inventory where uid = @p1", mRow["ItemUID"]);

            if (hRow == null)
            {
                sCode = -2;
                status = "Inventory Record not found";
                return;
            }

            isNonInventory = globals.GetBoolean(hRow["NonInventory"]);
            tQty = Qty - globals.GetFloat(mRow["Quantity"]);


            // Non-inventory items have no holds, so the new quantity is stored directly and the
            // procedure returns with status OK.
            if (isNonInventory)
            {
                mRow["Quantity"] = Qty;
                dbRoutines.UpdateTable(mRow, "orderMat", "Quantity");
                return;
            }

            // Example: a quantity of 10 with holds of 3 (status 9) and 7 (status 13), reduced to
            // 6. pQty is 4; the 3 is deleted, leaving 1, and the 7 becomes 6. The holds then sum
            // to 6.
            if (Qty < globals.GetFloat(mRow["Quantity"]))
            { //reduced hold
                pQty = globals.GetFloat(mRow["Quantity"]) - Qty;
                // Both hold statuses together must cover the reduction; otherwise nothing changes
                // and -3 is returned.
                hRow = dbRoutines.getDataRow("Select sum(quantity) as qty from custequip where matuid = @p1 and (linkStatusCode = 9 or linkStatusCode = 13)", oUID);
                if (hRow == null || pQty > globals.GetDecimal(hRow["qty"]))
                {
                    sCode = -3;
                    status = "Not able to reduce quantity";
                    return;
                }

                // Status-9 holds are consumed first. Once they are exhausted with pQty still left,
                // the status-13 holds are loaded for the next pass. A partial cut ends the pass
                // with break.
                tTable = dbRoutines.getDataTable("Select * from custequip where matuid = @p1 and (linkStatusCode = 9)", oUID);
                while (pQty != 0)
                {
                    if (tTable != null)
                    foreach (DataRow tRow in tTable.Rows)
                    {
                        if (globals.GetDecimal(tRow["Quantity"]) <= pQty)
                        {
                            pQty = pQty - globals.GetDecimal(tRow["Quantity"]);
                            dbRoutines.execQuery("delete from custequip where uid = @p1", tRow["UID"]);
                            isCounted = true;
                        }
                        else
                        {
                            tRow["Quantity"] = globals.GetDecimal(tRow["Quantity"]) - pQty;
                            pQty = 0;
                            dbRoutines.UpdateTable(tRow, "CustEQuip", "Quantity");
                            isCounted = true;
                            break;
                        }
                    }

                    if (pQty != 0)
                        tTable = dbRoutines.getDataTable("Select * from custequip where matuid = @p1 and (linkStatusCode = 13)", oUID);
                }
            }
            else
            { //additional hold
                // An unchanged quantity also lands here, with pQty 0. Example: 10 raised to 12
                // adds 2 to the first status-9 hold, or to a status-13 hold if there is none.
                pQty = Qty - globals.GetFloat(mRow["Quantity"]);
                hRow = dbRoutines.getDataRow("Select * from custequip where matuid = @p1 and (linkStatusCode = 9)", oUID);
                if (hRow != null)
                {
                    hRow["Quantity"] = globals.GetDecimal(hRow["Quantity"]) + pQty;
                    dbRoutines.UpdateTable(hRow, "CustEQuip", "Quantity");
                    isCounted = true;
                }
                else
                {
                    hRow = dbRoutines.getDataRow("Select * from custequip where matuid = @p1 and (linkStatusCode = 13)", oUID);
                    if (hRow != null)
                    {
                        hRow["Quantity"] = globals.GetDecimal(hRow["Quantity"]) + pQty;
                        dbRoutines.UpdateTable(hRow, "CustEQuip", "Quantity");
                        isCounted = true;
                    }
                    else
                    {
                        // The owning order is searched in Service, then Install, then Invoice,
                        // only to get its zone. zUID stays empty if none is found.
                        orderRow = dbRoutines.getDataByUID("Service", mRow["OrderUID"].ToString());
                        if (orderRow == null)
                            orderRow = dbRoutines.getDataByUID("Install", mRow["OrderUID"].ToString());
                        if (orderRow == null)
                            orderRow = dbRoutines.getDataByUID("Invoice", mRow["OrderUID"].ToString());

                        if (orderRow != null)
                            zUID = globals.GetString(orderRow["ZoneUID"]);

                        // The default stock location for the item in the order's zone determines
                        // where the new hold is placed.
                        loc = dbglobals.GetDefaultLocation(zUID, mRow["ItemUID"].ToString());

                        // The forceJit flag decides whether the new hold is created as a JIT hold
                        // or as an allocated hold.
                        if (!globals.GetBoolean(mRow["forceJit"].ToString()))
                            MatLink.ApplyHold(pQty, (int)globals.tMatLinkStatus.tMatAllocated, "", false, mRow["UID"].ToString(), out isApplied, out holdUID, loc, zUID, 0);
                        else
                            MatLink.ApplyHold(pQty, (int)globals.tMatLinkStatus.tMatJit, "", false, mRow["UID"].ToString(), out isApplied, out holdUID, loc, zUID, 0);

                        // After a new hold is applied, isCounted is true only if the holds now sum
                        // exactly to Qty.
                        hRow = dbRoutines.getDataRow("Select sum(quantity) as qty from custequip where matuid = @p1", oUID);
                        if (hRow != null)
                            isCounted = globals.GetDecimal(hRow["qty"]).Equals(Qty);
                    }
                }
            }

            // Every successful path is rechecked against the full hold sum. On a mismatch, the
            // line takes the actual sum so that orderMat and custequip agree.
            if (isCounted)
            {
                hRow = dbRoutines.getDataRow("Select sum(quantity) as qty from custequip where matuid = @p1", oUID);
                if (hRow != null)
                    isCounted = globals.GetDecimal(hRow["qty"]).Equals(Qty);

                if (isCounted)
                {
                    mRow["Quantity"] = Qty;
                    dbRoutines.UpdateTable(mRow, "orderMat", "Quantity");
                }
                else
                {
                    sCode = -5;
                    status = "mismatched qty";
                    mRow["Quantity"] = hRow["qty"];
                    dbRoutines.UpdateTable(mRow, "orderMat", "Quantity");
                }
            }
            else
            {
                // Reached when no hold was changed or the new hold did not match. The line's
                // quantity is left as it was.
                status = "failed";
                sCode = -10;
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Converts a table into a dictionary keyed by 1-based row numbers ("1", "2", and so on), with
    /// each value a JSON string of that row. EDITTIMESTAMP is skipped in any letter case. An empty
    /// table gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, object> dataToJSON(DataTable dTable)
    {
        Dictionary<string, object> jRow = new Dictionary<string, object>();
        Dictionary<string, object> jTable = new Dictionary<string, object>();

        string errLoc = "wsCalls.dataToJSON ";
        try
        {
            int rNum = 1;
            int i;
            foreach (DataRow tRow in dTable.Rows)
            {
                for (i = 0; i < dTable.Columns.Count; i++)
                {
                    if (dTable.Columns[i].ColumnName.ToUpper() != "EDITTIMESTAMP")
                        jRow.Add(dTable.Columns[i].ColumnName, tRow[dTable.Columns[i].ColumnName]);
                }
                // The row is serialised before jRow is cleared, because the same dictionary is
                // reused for the next row.
                jTable.Add(rNum.ToString(), fastJSON.JSON.Instance.ToJSON(jRow));
                rNum++;
                jRow.Clear();
            }

            return jTable;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Maps each column name to its .NET type name, such as "String", "Int32" or "Decimal",
    /// skipping EDITTIMESTAMP in any letter case.
    /// </summary>
    public static Dictionary<string, object> structToJSON(DataTable dTable)
    {
        Dictionary<string, object> jRow = new Dictionary<string, object>();

        string errLoc = "wsCalls.structToJSON ";
        try
        {
            for (int i = 0; i < dTable.Columns.Count; i++)
            {
                if (dTable.Columns[i].ColumnName.ToUpper() != "EDITTIMESTAMP")
                    jRow.Add(dTable.Columns[i].ColumnName, dTable.Columns[i].DataType.Name);
            }

            return jRow;

        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void dataToWS([SqlFacet(MaxSize = -1)] string aQry, [SqlFacet(MaxSize = -1)] string qParms, [SqlFacet(MaxSize = -1)] out string dStruct, [SqlFacet(MaxSize = -1)] out string dValues)
    {
        Dictionary<string, object> jArray = new Dictionary<string, object>();
        List<object> qParm = new List<object>();

        dStruct = "";
        dValues = "";

        string errLoc = "wsCalls.dataToWS " + globals.QuotedStr(aQry) + ", " + globals.QuotedStr(qParms);
        try
        {
            jArray = (Dictionary<string, object>)fastJSON.JSON.Instance.ToObject(qParms, typeof(Dictionary<string, object>));

            foreach (KeyValuePair<string, object> item in jArray)
            {
                qParm.Add(item.Value);
            }

            DataTable dTable = dbRoutines.getDataTable(aQry, qParm);
            if (dTable != null)
            {
                dStruct = fastJSON.JSON.Instance.ToJSON(structToJSON(dTable));
                dValues = fastJSON.JSON.Instance.ToJSON(dataToJSON(dTable));
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void canEditTimeSheet(string techUID, string myUID, bool isApproved, bool isPayrolled, out bool result)
    {
        result = false;
        DataRow mRow = null;
        DataRow gRow = null;
        string uID;
        bool inLoop = false;
        DataRow tRow = null;
        string errLoc = "wsCalls.CanEditTimeSheet " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(myUID) + ", " + globals.QuotedStr(isApproved.ToString()) + ", " + globals.QuotedStr(isPayrolled.ToString());

        // This check runs first, so a manager's right applies even to their own timesheet.
        mRow = dbRoutines.getDataRow("select UID, SupervisorUID, UserGroupUID from smpUser where uid = @p1", myUID);
        if (mRow != null)
        {
            gRow = dbRoutines.getDataRow("Select tsManager from userGroups where UID = @p1", mRow["UserGroupUID"]);
            if (gRow != null)
            {
                if (globals.GetBoolean(gRow["tsManager"]))
                {
                    result = !isPayrolled;
                    return;
                }
            }
        }

        if (techUID == myUID)
        {
            result = !isApproved;
        }
        else
        {
            try
            {
                tRow = dbRoutines.getDataRow("Select UID, SupervisorUID from smpUser where UID = @p1", techUID);
                if (tRow != null)
                {
                    uID = tRow["SupervisorUID"].ToString();
                    List<string> seen = new List<string>();
                    // Walks up SupervisorUID links. Example: tech A reports to B, B reports to C,
                    // and myUID is C. uID starts at B, the read of B yields C, and the loop ends
                    // with uID equal to myUID.
                    while (!globals.IsEmpty(uID) && !inLoop && uID != myUID)
                    {
                        seen.Add(uID);
                        tRow = dbRoutines.getDataRow("Select UID, SupervisorUID from smpUser where UID = @p1", uID);
                        if (tRow != null)
                        {
                            uID = tRow["SupervisorUID"].ToString();
                            // inLoop ends the walk at an empty supervisor, a return to the tech, a
                            // step onto myUID, or a UID already visited. For example, a B to D to
                            // B cycle stops on the second B.
                            if (globals.IsEmpty(uID) || uID == techUID || uID == myUID || seen.Contains(uID)) inLoop = true;
                        }
                        else
                            inLoop = true;
                    }

                    // The result is true only when the walk ended on myUID; every other exit
                    // leaves it false.
                    if (uID == myUID)
                        result = true;
                }
            }
            catch (Exception ex)
            {
                dbglobals.writeELog(errLoc, ex.Message, ex);
                throw (ex);
            }
        }
    }
}
