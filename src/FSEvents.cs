/*
 * Builds and queues notification emails from SQL Server CLR code. FSEmailInstall drops a fixed set
 * of triggers, queues, services, procedures and functions, then recreates an incoming-mail
 * trigger, an activated Service Broker queue and service, and two scalar functions, but only when
 * a named library exists. The Add*Email and DoTaskEmail methods take changed rows, gather
 * recipients with a UNION query, build subject and summary text, and pass each message to
 * SendFSEmail or AddFSEmailMessage. Both of those send an XML "event" on a dialog from
 * FSEmailService to itself, so FSEmailFromQ, the queue's activation procedure, does the mailing
 * later. Most methods log errors through dbglobals.writeELog and then carry on; FSEmailInstall
 * also rethrows.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data.SqlTypes;

public class FSEvents
{
    /// <summary>
    /// The attribute registers FSEmailInstall as a CLR stored procedure. Everything else in the
    /// class is reached by direct C# calls and is not registered with the database.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void FSEmailInstall()
    {
        // One line buffer is reused for every statement. It is cleared before each one, and
        // globals.ListToString joins its lines into the text that dbRoutines.ExecCreateQuery runs.
        List<string> q = new List<string>();
        // Tags error-log entries so failures in this procedure can be told apart from those in the
        // other methods.
        string sRoutine = "fsEvents.FSEmailInstall";
        try
        {
            // All drops run before the library check. On a database without the library the
            // objects are removed and nothing is recreated. Some names appear more than once in
            // the list.
            dbRoutines.DropTrigger("ServiceEmailTriggers");
            dbRoutines.DropTrigger("InstallEmailTriggers");
            dbRoutines.DropTrigger("OrderTaskUpdateEmailEvents");
            dbRoutines.DropTrigger("ServiceFSEmail");
            dbRoutines.DropTrigger("InstallFSEmail");
            dbRoutines.DropTrigger("OrderTaskFSEmail");
            dbRoutines.DropService("OTEmailEventService");
            dbRoutines.DropQueue("OTEmailEventQueue");
            dbRoutines.DropProcedure("EmailOTEventsFromQueue");
            dbRoutines.DropFunction("SendEMail");
            dbRoutines.DropFunction("SendEMailEvents");
            dbRoutines.DropFunction("SendEMailEvent");
            dbRoutines.DropTrigger("IssueEmailTriggers");
            dbRoutines.DropTrigger("AddIssueFromEmail");
            dbRoutines.DropTrigger("AddServiceOrderFromEmail");
            dbRoutines.DropTrigger("IncEmailUpdate");
            dbRoutines.DropTrigger("IssueEmailTrigger");
            dbRoutines.DropTrigger("IssueEmailTriggers");
            dbRoutines.DropTrigger("InstallEmailTriggers");
            dbRoutines.DropTrigger("IssueEmailTriggers");
            dbRoutines.DropTrigger("OrderTaskUpdateEmailEvents");
            dbRoutines.DropTrigger("InstallOrderTaskInsertEmailEvents");
            dbRoutines.DropTrigger("ServiceOrderTaskInsertEmailEvents");
            dbRoutines.DropFunction("RTF2Text");
            dbRoutines.DropService("FSEmailService");
            dbRoutines.DropQueue("FSEmailQ");
            dbRoutines.DropProcedure("FSEmailFromQ");
            dbRoutines.DropFunction("SendEmailEvents");
            dbRoutines.DropFunction("SendEmail");
            dbRoutines.DropProcedure("BuildEmailBody");

            // Everything created below depends on this check. If it fails, the procedure ends
            // after the drops and the database has no email queue, service or functions.
            if (dbglobals.LibExists("FieldScheduler"))
            {
                q.Clear();
                q.Add("CREATE TRIGGER dbo.IncEmailUpdate");
                q.Add("ON dbo.IncomingMail");
                q.Add("AFTER INSERT");
                q.Add("AS EXTERNAL NAME");
                q.Add("[dalsaTra].[Incomingmail].[IncEmailUpdate]");
                // Binds an AFTER INSERT trigger on IncomingMail to a CLR method in the loaded
                // assembly. It fires once per insert statement, not once per row.
                dbRoutines.ExecCreateQuery(globals.ListToString(q)); 
                
                q.Clear();
                // The procedure must be created before the queue, because the queue's ACTIVATION
                // clause names it and cannot refer to a procedure that does not exist yet.
                q.Add("CREATE PROCEDURE [dbo].[FSEmailFromQ]");
                q.Add("AS");
                q.Add("EXTERNAL NAME [dalsaTra].[FSEmail].[FSEmailFromQ]");
                dbRoutines.ExecCreateQuery(globals.ListToString(q));

                q.Clear();
                // With activation ON, SQL Server starts FSEmailFromQ when messages arrive.
                // MAX_QUEUE_READERS = 1 limits this to one running instance, so messages are not
                // sent in parallel. RETENTION = OFF removes each message once it is received.
                q.Add("CREATE QUEUE [FSEmailQ] WITH STATUS = ON ,");
                q.Add("RETENTION = OFF ,");
                q.Add("ACTIVATION(");
                q.Add("STATUS = ON ,");
                q.Add("PROCEDURE_NAME = [dbo].[FSEmailFromQ] ,");
                q.Add("MAX_QUEUE_READERS = 1, ");
                q.Add("EXECUTE AS OWNER)");
                q.Add(" ON [PRIMARY] ");
                dbRoutines.ExecCreateQuery(globals.ListToString(q)); 
                
                q.Clear();
                // The service is created after its queue. It uses the DEFAULT contract, which
                // accepts the untyped XML messages sent by SendFSEmail and AddFSEmailMessage.
                // Those dialogs run from this service to itself, so their messages land in
                // FSEmailQ.
                dbRoutines.ExecCreateQuery("CREATE SERVICE [FSEmailService] AUTHORIZATION [dbo] ON QUEUE [FSEmailQ] ([DEFAULT])");

                q.Clear();
                // Registers a scalar function for calendar-style events. It takes start, end,
                // location, attendee, organizer, SMTP connection settings, a UID and a cancel bit.
                // It returns an nvarchar(4000) result from the CLR method and runs with the
                // caller's rights.
                q.Add("CREATE FUNCTION [dbo].[SendEmailEvent](");
                q.Add("@pdtStartDate [nvarchar](4000),");
                q.Add("@pdtEndDate [nvarchar](4000),");
                q.Add("@psSubject [nvarchar](4000),");
                q.Add("@psSummary [nvarchar](max),");
                q.Add("@psLocation [nvarchar](4000),");
                q.Add("@psAttendeeName [nvarchar](4000),");
                q.Add("@psAttendeeEmail [nvarchar](4000),");
                q.Add("@psOrganizerName [nvarchar](4000),");
                q.Add("@psOrganizerEmail [nvarchar](4000),");
                q.Add("@psHost [nvarchar](4000),");
                q.Add("@piPort [int],");
                q.Add("@piTimeout [int],");
                q.Add("@psSmtpUser [nvarchar](4000),");
                q.Add("@psSmtpPassword [nvarchar](4000),");
                q.Add("@pbSmtpSSL [bit],");
                q.Add("@psUID [nvarchar](4000),");
                q.Add("@pbCancel [bit]");
                q.Add(")");
                q.Add("RETURNS [nvarchar](4000) WITH EXECUTE AS CALLER");
                q.Add("AS");
                q.Add("EXTERNAL NAME [dalsaTra].[FSEmail].[SendEmailEvent]");
                dbRoutines.ExecCreateQuery(globals.ListToString(q));

                q.Clear();
                // Registers a scalar function for a plain email: subject, body, recipient, sender
                // and the same SMTP settings, returning nvarchar(4000).
                q.Add("CREATE FUNCTION [dbo].[SendEmail](");
                q.Add("@psSubject [nvarchar](4000),");
                q.Add("@psBodyText [nvarchar](max),");
                q.Add("@psToName [nvarchar](4000),");
                q.Add("@psToEmail [nvarchar](4000),");
                q.Add("@psFromName [nvarchar](4000),");
                q.Add("@psFromEmail [nvarchar](4000),");
                q.Add("@psHost [nvarchar](4000),");
                q.Add("@piPort [int],");
                q.Add("@piTimeout [int],");
                q.Add("@psSmtpUser [nvarchar](4000),");
                q.Add("@psSmtpPassword [nvarchar](4000),");
                q.Add("@pbSmtpSSL [bit]");
                q.Add(")");
                q.Add("RETURNS [nvarchar](4000) WITH EXECUTE AS CALLER");
                q.Add("AS");
                q.Add("EXTERNAL NAME [dalsaTra].[FSEmail].[SendEmail]");
                dbRoutines.ExecCreateQuery(globals.ListToString(q));
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and then rethrown, so whoever runs the procedure sees the
            // error. The other methods in this class log the error and return normally.
            dbglobals.writeELog(sRoutine, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// dData is a Service or Install order row, chosen by isService. For each published task on
    /// that order that has a technician address, it queues one event message, writes a log entry
    /// and clears the task's publish flag. isDeleted turns each message into a cancellation.
    /// </summary>
    public static void AddTaskEmail(DataRow dData, bool isService, bool isDeleted)
    {
        DataSet dtSet = null;
        string ssBody = "";
        // A single OTItem is reused for every task in the loop. Each field is overwritten before
        // each send, so nothing carries over from one task to the next.
        OTItem oti = new OTItem();
        // The log context records the order UID and both flags, e.g. 'U1', 'True', 'False' for a
        // service order that is not deleted.
        string sRoutine = "fsEvents.AddTaskEmail " + globals.QuotedStr(dData["UID"].ToString()) + ", " + globals.QuotedStr(isService.ToString()) + ", " + globals.QuotedStr(isDeleted.ToString());
        try
        {
            globals.tSubModule sM = globals.tSubModule.tsService;
            if (!isService)
                sM = globals.tSubModule.tsInstall;
            // The coalesce takes the user's EmailAdd first, then the vendor's Email, then ''. This
            // lets TechUID point at either table. Only tasks with publish = 'true' on this order
            // (@p1) are returned.
            dtSet = dbRoutines.getDataSet("Select a.UID, a.Tech, a.StartDateTime, a.EndDateTime, coalesce(b.EmailAdd, c.Email, '') as ToEmail from Ordertask a left outer join smpUser b on a.TechUID = b.UID left outer join vendor c on a.TechUID = c.UID where a.publish = 'true' and a.Orderuid = @p1", dData["UID"]);
            // dbglobals.CreateQueueAndService runs once here, before any message is sent on
            // FSEmailService.
            dbglobals.CreateQueueAndService();
            List<OTItem> otiList = new List<OTItem>();
            foreach (DataRow dRow in dtSet.Tables["Table"].Rows)
            {
                // Tasks with no address are skipped. They keep publish = 'true', because the
                // update at the end of the block only runs for tasks that were mailed.
                if (!globals.IsEmpty(dRow["ToEmail"].ToString()))
                {
                    oti.orderTaskUID = dRow["UID"].ToString();
                    oti.Tech = globals.GetString(dRow["Tech"].ToString());
                    oti.StartDateTime = globals.GetDateTime(dRow["StartDateTime"].ToString()).ToString();
                    oti.EndDateTime = globals.GetDateTime(dRow["EndDateTime"].ToString()).ToString();
                    // The subject is "[OrderNumber]CustName - Summary (Tech)". For order 1042,
                    // customer "Cust", summary "Leak" and tech "T1", the subject is "[1042]Cust -
                    // Leak (T1)".
                    ssBody = "[" + globals.GetLongInt(dData["OrderNumber"].ToString()).ToString() + "]" + globals.GetString(dData["CustName"].ToString()) + " - " + globals.GetString(dData["Summary"].ToString()) + " (" + globals.GetString(dRow["Tech"].ToString()) + ")";
                    oti.Subject = ssBody;
                    // The summary is the contact name and phone, a line break, then the
                    // service-requested text.
                    ssBody = globals.GetString(dData["Contact"].ToString()) + " " + globals.GetString(dData["fPhone"].ToString()) + " \n" + globals.GetString(dData["sServReq"].ToString());
                    oti.Summary = ssBody;
                    // The order's AddressBlock is passed through globals.StripRTF before it is
                    // used as the event location.
                    ssBody = globals.StripRTF(globals.GetString(dData["AddressBlock"].ToString())).ToString();
                    oti.Location = ssBody;
                    oti.TechEmail = dRow["ToEmail"].ToString();
                    // The cancel value is sent as the string "1" or "0". It becomes the [cancel]
                    // element of the XML message, which the queue reader receives.
                    if (isDeleted)
                        AddFSEmailMessage(oti, "1");
                    else
                        AddFSEmailMessage(oti, "0");
                    // One history entry is written per mailed task, against the order's customer
                    // and UID, with the submodule chosen from isService.
                    dbglobals.WriteLogEntry(dData["CustUID"].ToString(), dData["UID"].ToString(), (int)sM, "Email Sent", "Email Sent to  " + oti.Tech, "FSEmail", "Auto Email Notice", oti.Subject);
                    // Clearing publish means a later call for the same order skips this task until
                    // something sets the flag again.
                    dbRoutines.execQuery("Update orderTask set publish = 'false' where UID = @p1", dRow["UID"]);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging. Tasks handled before the failure keep
            // their queued messages and their publish = 'false'.
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends "Order Status was modified" mail for a Service or Install order. The recipients are
    /// chosen by boolean flags on the OrderStatus row that dData points to. Each flag adds one
    /// SELECT block to a UNION query, which returns ToName, ToEmail and OutgoingEmail.
    /// </summary>
    public static void AddOrderStatusEmail(DataRow dData, DataRow dOld, bool isService)
    {
        List<string> q = new List<string>();
        DataRow dStatus;
        DataSet dtSet = null;
        // Query parameters are positional: the Nth value added is referenced in the SQL as @pN.
        // Every block below depends on adding its value before it writes its placeholder.
        List<object> Params = new List<object>();
        DataRow dOrder = null;
        string[] emails;
        string sEmail;

        // The log context is built from whichever of the new and old rows are present, followed by
        // the isService flag.
        string sRoutine = "fsEvents.AddOrderStatusEmail ";
        if (dData != null)
            sRoutine = sRoutine + globals.QuotedStr(dData["UID"].ToString()) + ", ";
        if (dOld != null)
            sRoutine = sRoutine + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        sRoutine = sRoutine + globals.QuotedStr(isService.ToString());
        try
        {
            // An optional setting holds a custom SELECT-list fragment that replaces the default
            // subject and summary expressions. Values of 10 characters or fewer are ignored by the
            // length filter, and the default is used.
            DataRow dFormat = dbRoutines.GetDataRow("Select value from settings where uid = 'outgoingstatusemail' and coalesce(len(value), 0) > 10");
            OTItem oti = new OTItem();
            string sTable = "Service";
            string sUnion = "";
            string sEmailTo = "";
            globals.tSubModule sM = globals.tSubModule.tsService;

            if (!isService) { sM = globals.tSubModule.tsInstall; sTable = "Install"; }
            // If the row's status cannot be found, the method returns without sending anything.
            dStatus = dbRoutines.getDataByUID("OrderStatus", globals.GetString(dData["OrderStatusUID"].ToString()));
            if (dStatus == null)
                return;
            // AllTechs is always the first block, so the order UID is always @p1. Both halves of
            // its UNION reuse that placeholder: one finds technicians that are users, the other
            // finds technicians that are vendors.
            if (globals.GetBoolean(dStatus["AllTechs"].ToString()))
            {
                Params.Add(dData["UID"]);
                q.Add("Select distinct");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a, OrderTask b ");
                q.Add("where a.UID = b.TechUID and b.OrderUID = @p1");
                q.Add("union");
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.Email, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from vendor a, OrderTask b ");
                q.Add("where a.UID = b.TechUID and b.OrderUID = @p1");

                // sUnion stays empty until a first SELECT is added. That way the query never
                // starts with UNION, and each later block joins with one.
                sUnion = "union";
            }

            // The UID is added before the placeholder is written, so "@p" + Params.Count names it.
            // With AllTechs also on, Params is [orderUID, assignedToUID] and this block uses @p2.
            // With AllTechs off, it uses @p1.
            if (globals.GetBoolean(dStatus["AssignedTo"].ToString()))
            {
                Params.Add(dData["AssignedToUID"]);
                q.Add(sUnion);
                q.Add("Select ");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            if (globals.GetBoolean(dStatus["TakenBy"].ToString()))
            {
                // Here sUnion is written before the parameter is added. The order is harmless,
                // because the placeholder is computed only after the Add.
                q.Add(sUnion);
                Params.Add(dData["TakenByUID"]);
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            // Only one value is added, so the user SELECT and the vendor SELECT share the same
            // @pN. The lead technician UID is looked up in both tables.
            if (globals.GetBoolean(dStatus["LeadTechnician"].ToString()))
            {
                q.Add(sUnion);
                Params.Add(dData["LeadTechnicianUID"]);
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                q.Add("union");
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.Email, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from Vendor a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            // No parameter is added. This block selects every user flagged LeadTech = 'true', so
            // it does not shift the numbering of later blocks.
            if (globals.GetBoolean(dStatus["DispatchTechs"].ToString()))
            {
                q.Add(sUnion);
                q.Add("Select");
                q.Add("Name as ToName, coalesce(EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser ");
                q.Add("where LeadTech = 'true'");
                sUnion = " union ";
            }
            // Two values are added: the contact UID, then the customer name. With three values
            // already present, ContactUID becomes @p4 (Count - 1) and CustName becomes @p5
            // (Count). The customer name becomes ToName, and contacts with Optout = 'false' are
            // the only ones returned. This block and bContact also return a contact's
            // OutgoingEmail, which SendFSEmail prefers over ToEmail.
            if (globals.GetBoolean(dStatus["Contact"].ToString()))
            {
                Params.Add(dData["ContactUID"]);
                q.Add(sUnion);
                q.Add("Select");
                Params.Add(dData["CustName"]);
                q.Add("@p" + Params.Count.ToString() + " as toName, Coalesce(b.Email,'') as toEmail,Coalesce(b.OutgoingEmail, '') as outgoingEmail");
                q.Add("from custcont b where b.UID = @p" + (Params.Count - 1).ToString() + " and b.Optout = 'false'");
                sUnion = " union ";
            }
            // Same pattern as Contact, applied to the billing contact UID. The customer name is
            // again used as the display name.
            if (globals.GetBoolean(dStatus["bContact"].ToString()))
            {
                Params.Add(dData["BillContactUID"]);
                q.Add(sUnion);
                q.Add("Select");
                Params.Add(dData["CustName"]);
                q.Add("@p" + Params.Count.ToString() + " as toName, Coalesce(b.Email,'') as toEmail,Coalesce(b.OutgoingEmail, '') as outgoingEmail");
                q.Add("from custcont b where b.UID = @p" + (Params.Count - 1).ToString() + " and b.Optout = 'false'");
                sUnion = " union ";
            }
            if (!globals.IsEmpty(dStatus["EmailList"].ToString()))
            {
                sEmailTo = globals.GetString(dStatus["EmailList"].ToString());
                sEmailTo = sEmailTo.Replace(",", ";");
                emails = sEmailTo.Split(';');
                foreach (string email in emails)
                {
                    sEmail = globals.DelSpace(email.Replace("\n", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\t", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\r", ""));
                    sEmail = globals.DelSpace(sEmail.Replace(";", ""));
                    if (!globals.IsEmpty(sEmail))
                    {
                        Params.Add(sEmail);
                        q.Add(sUnion);
                        q.Add("Select @p" + Params.Count.ToString() + " as ToName, @p" + Params.Count.ToString() + " as toEmail, '' as outgoingEmail");
                        sUnion = "union";
                    }
                }
            }
            // If no flag is set and the list is empty, q is empty. No query runs, dtSet stays
            // null, and the loop at the end sends nothing.
            if (q.Count > 0)
            {
                // UNION removes identical rows. A person reached through two flags, with the same
                // name and addresses, gets one message instead of two.
                dtSet = dbRoutines.getDataSet(globals.ListToString(q), Params);
                q.Clear();
                // The message row is read from the Inserted pseudo-table, so this query only
                // returns data while running inside a trigger on the order table. A custom format
                // must produce columns named subject and summary, because SendFSEmail reads those
                // names.
                q.Add("Select");
                q.Add("a.UID, a.CustUID,");
                if (dFormat != null && !globals.IsEmpty(dFormat["Value"].ToString()))
                    q.Add(dFormat["Value"].ToString());
                else
                {
                    q.Add("'Order [' + Coalesce(convert(varchar,a.OrderNumber), '') + '] ' + Coalesce(a.summary, '')  as subject,");
                    q.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateTimeIn), '') + '<br>' +");
                    // The close-date line is included only when the new row is marked Closed.
                    // Every line ends in "+" except the last, which is aliased as summary.
                    if (globals.GetBoolean(dData["Closed"].ToString()))
                        q.Add("'Close Date/Time: ' + Coalesce(convert(varchar, a.DateTimeClosed), ' ') + '<br>' +");
                    q.Add("'Tech Assigned: ' + coalesce(a.AssignedTo, '') + '<br>' +");
                    q.Add("'Date/Time Due: ' + coalesce(convert(varchar,a.DateTimeDue), '') + '<br>' +");
                    q.Add("'Priority: ' + coalesce(convert(varchar, a.Priority), '') + '<br>' +");
                    q.Add("'Status: ' + coalesce(c.OrderStatus, '') + '<br>' +");
                    q.Add("'Reference Number: ' + coalesce(a.RefNum, '') + '<br>' +");
                    q.Add("'SLA Category: ' + coalesce(a.SLACategory, '') + '<br>' +");
                    q.Add("'Contact ' + coalesce(b.Name, '') + '<br>' +");
                    q.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '<br>' +");
                    q.Add("'Service Requested: ' + Coalesce(a.sServReq,' ') + '<br>'  + ");
                    q.Add("'Service Performed: ' + Coalesce(a.sServPerf, ' ') as summary");
                }
                q.Add(", c.OrderStatus, c.Closed");
                // sTable is "Service" or "Install", set from isService. It is joined on the same
                // UID to supply the c.OrderStatus and c.Closed columns.
                q.Add("FROM Inserted a left outer join " + sTable + " c on c.UID = a.UID");
                q.Add("left outer join custCont b on a.Contactuid = b.UID");
                q.Add("where a.UID = @p1");
                // The same message row is passed to every recipient, so all recipients get
                // identical subject and summary text.
                dOrder = dbRoutines.getDataRow(globals.ListToString(q), dData["UID"]);
            }
            if (dtSet != null)
            {
                foreach (DataRow dRow in dtSet.Tables["Table"].Rows)
                {
                    // One SendFSEmail call per recipient row. That method chooses between
                    // OutgoingEmail and ToEmail.
                    SendFSEmail(dOrder, (int)sM, dRow["ToName"].ToString(), dRow["ToEmail"].ToString(), dRow["OutgoingEmail"].ToString(), "Order Status was modified");
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends "PO Status was modified" mail for a purchase order. It follows the same flag-driven
    /// UNION pattern as AddOrderStatusEmail, using POStatus flags and PO columns.
    /// </summary>
    public static void AddPOStatusEmail(DataRow dData, DataRow dOld)
    {
        List<string> q = new List<string>();
        DataRow dStatus;
        DataSet dtSet = null;
        List<object> Params = new List<object>();
        DataRow dOrder = null;
        string[] emails;
        string sEmail;

        string sRoutine = "fsEvents.AddPOStatusEmail ";
        if (dData != null)
            sRoutine = sRoutine + globals.QuotedStr(dData["UID"].ToString()) + ", ";
        if (dOld != null)
            sRoutine = sRoutine + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        try
        {
            // This uses its own format setting, 'postatusemail', with the same length filter as
            // the order version.
            DataRow dFormat = dbRoutines.GetDataRow("Select value from settings where uid = 'postatusemail' and coalesce(len(value), 0) > 10");
            OTItem oti = new OTItem();
            string sTable = "PO";
            string sUnion = "";
            string sEmailTo = "";
            globals.tSubModule sM = globals.tSubModule.tsPurchaseOrders;
            dStatus = dbRoutines.getDataByUID("POStatus", globals.GetString(dData["POStatusUID"].ToString()));
            if (dStatus == null)
                return;
            // TakenBy is the first block, so its UID is always @p1, which matches the hard-coded
            // placeholder.
            if (globals.GetBoolean(dStatus["TakenBy"].ToString()))
            {
                Params.Add(dData["TakenByUID"]);
                q.Add("Select distinct");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a, PO b ");
                q.Add("where a.UID = @p1");
                sUnion = "union";
            }
            if (globals.GetBoolean(dStatus["RequestedBy"].ToString()))
            {
                Params.Add(dData["RequestedByUID"]);
                q.Add(sUnion);
                q.Add("Select ");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            if (globals.GetBoolean(dStatus["ApprovedBy"].ToString()))
            {
                q.Add(sUnion);
                Params.Add(dData["ApprovedByUID"]);
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            // Uses the vendor's POEmail column instead of its general Email column.
            if (globals.GetBoolean(dStatus["VendorPOEmail"].ToString()))
            {
                q.Add(sUnion);
                Params.Add(dData["VendorUID"]);
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.POEmail, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from vendor a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            // The vendor contact is looked up in vContact by the PO's ContactUID.
            if (globals.GetBoolean(dStatus["VendorContact"].ToString()))
            {
                q.Add(sUnion);
                Params.Add(dData["ContactUID"]);
                q.Add("Select");
                q.Add("Name as ToName, coalesce(EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from vContact");
                q.Add("where uid =  @p" + Params.Count.ToString());
                sUnion = " union ";
            }
            // Two values are added with no table lookup: the ship-to name, then the ship-to email.
            // With one value already present, ShipContact becomes @p2 and ShipEmail becomes @p3.
            if (globals.GetBoolean(dStatus["ShippingContact"].ToString()))
            {
                q.Add(sUnion);
                Params.Add(dData["ShipContact"]);
                Params.Add(dData["ShipEmail"]);
                q.Add("Select");
                q.Add("@p" + (Params.Count-1).ToString() + " as toName, @p" + Params.Count.ToString() +  " as toEmail, '' as outgoingEmail");
                sUnion = " union ";
            }
            // The email list is parsed exactly as in AddOrderStatusEmail: commas are normalised,
            // the text is split on ';', each piece is trimmed, and empty pieces are skipped.
            if (!globals.IsEmpty(dStatus["EmailList"].ToString()))
            {
                sEmailTo = globals.GetString(dStatus["EmailList"].ToString());
                sEmailTo = sEmailTo.Replace(",", ";");
                emails = sEmailTo.Split(';');
                foreach (string email in emails)
                {
                    sEmail = globals.DelSpace(email.Replace("\n", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\t", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\r", ""));
                    sEmail = globals.DelSpace(sEmail.Replace(";", ""));
                    if (!globals.IsEmpty(sEmail))
                    {
                        Params.Add(sEmail);
                        q.Add(sUnion);
                        q.Add("Select @p" + Params.Count.ToString() + " as ToName, @p" + Params.Count.ToString() + " as toEmail, '' as outgoingEmail");
                        sUnion = "union";
                    }
                }
            }
            if (q.Count > 0)
            {
                dtSet = dbRoutines.getDataSet(globals.ListToString(q), Params);
                q.Clear();
                q.Add("Select");
                q.Add("a.UID, a.CustUID,");
                if (dFormat != null && !globals.IsEmpty(dFormat["Value"].ToString()))
                    q.Add(dFormat["Value"].ToString());
                else
                {
                    // The default subject carries only the PO number, e.g. "Order [5001] ". It has
                    // no summary text after the number.
                    q.Add("'Order [' + Coalesce(convert(varchar,a.PONumber), '') + '] '  as subject,");
                    q.Add("'Open Date: ' + Coalesce(convert(varchar, a.DateIn), '') + '<br>' +");
                    if (globals.GetBoolean(dData["Closed"].ToString()))
                        q.Add("'Close Date/Time: ' + Coalesce(convert(varchar, a.DateClosed), ' ') + '<br>' +");
                    q.Add("'Requested By: ' + coalesce(a.RequestedBy, '') + '<br>' +");
                    q.Add("'Date Due: ' + coalesce(convert(varchar,a.DueDate), '') + '<br>' +");
                    q.Add("'Status: ' + coalesce(c.POStatus, '') + '<br>' +");
                    q.Add("'Reference Number: ' + coalesce(a.RefNum, '') + '<br>' +");
                    q.Add("'Contact ' + coalesce(b.Name, '') + '<br>' +");
                    q.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '<br>' as summary");
                }
                q.Add(", c.POStatus, c.Closed");
                // sTable is fixed to "PO" for this method. The contact is joined from vContact
                // instead of custCont.
                q.Add("FROM Inserted a left outer join " + sTable + " c on c.UID = a.UID");
                q.Add("left outer join vContact b on a.Contactuid = b.UID");
                q.Add("where a.UID = @p1");
                dOrder = dbRoutines.getDataRow(globals.ListToString(q), dData["UID"]);
            }
            if (dtSet != null)
            {
                foreach (DataRow dRow in dtSet.Tables["Table"].Rows)
                {
                    // Each recipient row gets the same PO message row.
                    SendFSEmail(dOrder, (int)sM, dRow["ToName"].ToString(), dRow["ToEmail"].ToString(), dRow["OutgoingEmail"].ToString(), "PO Status was modified");
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends "Issue Status was modified" mail for a customer issue. It uses the same flag-driven
    /// UNION pattern, with IssueStatus flags.
    /// </summary>
    public static void AddIssueStatusEmail(DataRow dData, DataRow dOld)
    {
        List<string> q = new List<string>();
        DataRow dStatus;
        DataSet dtSet = null;
        DataRow dOrder = null;
        string[] emails;
        string sEmail;
        List<object> Params = new List<object>();

        string sRoutine = "fsEvents.doIssueStatusEmail ";
        if (dData != null)
            sRoutine = sRoutine + globals.QuotedStr(dData["UID"].ToString()) + ", ";
        if (dOld != null)
            sRoutine = sRoutine + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        try
        {
            // Reads the 'issueStatusemail' format setting, with the same more-than-10-characters
            // filter.
            DataRow dFormat = dbRoutines.GetDataRow("Select value from settings where uid = 'issueStatusemail' and coalesce(len(value), 0) > 10");
            OTItem oti = new OTItem();
            string sUnion = "";
            string sUnion2 = "";
            string sEmailTo = "";
            globals.tSubModule sM = globals.tSubModule.tsCustIssue;
            dStatus = dbRoutines.getDataByUID("IssueStatus", globals.GetString(dData["IssueStatusUID"].ToString()));
            if (dStatus == null)
                return;
            // AssignedTo is the first block here, so its UID is always @p1. The literal
            // placeholder therefore matches.
            if (globals.GetBoolean(dStatus["AssignedTo"].ToString()))
            {
                Params.Add(dData["AssignedToUID"]);
                q.Add(sUnion);
                q.Add("Select ");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p1");
                sUnion = "union";
            }
            if (globals.GetBoolean(dStatus["TakenBy"].ToString()))
            {
                Params.Add(dData["TakenByUID"]);
                q.Add(sUnion);
                q.Add("Select");
                q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser a ");
                q.Add("where a.UID = @p" + Params.Count.ToString());
                sUnion = "union";
            }
            if (globals.GetBoolean(dStatus["DispatchTechs"].ToString()))
            {
                q.Add(sUnion);
                q.Add("Select");
                q.Add("Name as ToName, coalesce(EmailAdd, '') as ToEmail, '' as OutgoingEmail");
                q.Add(" from smpUser ");
                q.Add("where LeadTech = 'true'");
                sUnion = "union";
            }
            // The customer contact is mailed only when the status flag and the issue row's
            // NotifyCustomer are both true. The usual rules apply: UID is @p(N-1), customer name
            // is @pN, and opted-out contacts are excluded.
            if (globals.GetBoolean(dStatus["Contact"].ToString()) && globals.GetBoolean(dData["NotifyCustomer"].ToString()))
            {
                Params.Add(dData["CustContUID"]);
                q.Add(sUnion);
                q.Add("Select");
                Params.Add(dData["CustName"]);
                q.Add("@p" + Params.Count.ToString() + " as toName, Coalesce(b.Email,'') as toEmail,Coalesce(b.OutgoingEmail, '') as outgoingEmail");
                q.Add("from custcont b where b.UID = @p" + (Params.Count - 1).ToString() + " and b.Optout = 'false'");
                sUnion = "union";
            }
            // The email list is parsed the same way as in the order and PO methods.
            if (!globals.IsEmpty(dStatus["EmailList"].ToString()))
            {
                sEmailTo = globals.GetString(dStatus["EmailList"].ToString());
                sEmailTo = sEmailTo.Replace(",", ";");
                emails = sEmailTo.Split(';');
                foreach (string email in emails)
                {
                    sEmail = globals.DelSpace(email.Replace("\n", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\t", ""));
                    sEmail = globals.DelSpace(sEmail.Replace("\r", ""));
                    sEmail = globals.DelSpace(sEmail.Replace(";", ""));
                    if (!globals.IsEmpty(sEmail))
                    {
                        Params.Add(sEmail);
                        q.Add(sUnion);
                        q.Add("Select @p" + Params.Count.ToString() + " as ToName, @p" + Params.Count.ToString() + " as toEmail, '' as outgoingEmail");
                        sUnion = "union";
                    }
                }
            }
            if (q.Count > 0)
            {
                dtSet = dbRoutines.getDataSet(globals.ListToString(q), Params);
                q.Clear();
                q.Add("Select");
                q.Add("a.UID, a.CustUID,");
                if (dFormat != null && !globals.IsEmpty(dFormat["Value"].ToString()))
                    q.Add(dFormat["Value"].ToString());
                else
                {
                    // The default subject is "Issue [Article] Title". The summary lists dates,
                    // assignee, severity, priority, status, contact and problem, separated by
                    // <br>.
                    q.Add("'Issue [' + Coalesce(convert(varchar,a.Article), '') + '] ' + Coalesce(a.Title, '')  as subject,");
                    q.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateIn), '') + '<br>' +");
                    if (globals.GetBoolean(dData["Closed"].ToString()))
                        q.Add("'Close Date/Time: ' + Coalesce(convert(varchar, a.ClosedDate), ' ') + '<br>' +");
                    q.Add("'Tech Assigned: ' + Coalesce(a.AssignedTo, '') + '<br>' + ");
                    q.Add("'Severity: ' + Coalesce(a.Severity, '') + '<br>' + ");
                    q.Add("'Priority: ' + Coalesce(convert(varchar,a.Priority), '') + '<br>' + ");
                    q.Add("'Status: ' + Coalesce(a.IssueStatus, '') + '<br>' + ");
                    q.Add("'Contact ' + coalesce(b.Name, '') + '<br>' +");
                    q.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '<br>' +");
                    q.Add("'Problem: ' + Coalesce(a.sProblem,' ') + '<br>' as Summary");
                }
                q.Add(", c.IssueStatus, c.Closed");
                // The issue table is joined on UID to supply c.IssueStatus and c.Closed for the
                // message row.
                q.Add("FROM inserted a left outer join issue c on a.UID = c.UID");
                q.Add("left outer join custCont b on a.CustContuid = b.UID");
                q.Add("where a.UID = @p1");
                dOrder = dbRoutines.getDataRow(globals.ListToString(q), dData["UID"]);
            }
            if (dtSet != null)
            {
                foreach (DataRow dRow in dtSet.Tables["Table"].Rows)
                {
                    // One SendFSEmail call per recipient, logged under the customer-issue
                    // submodule.
                    SendFSEmail(dOrder, (int)sM, dRow["ToName"].ToString(), dRow["ToEmail"].ToString(), dRow["OutgoingEmail"].ToString(), "Issue Status was modified");
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Mails a fixed recipient set for a Service or Install order, with no status flags: the
    /// assignee, the taker, the lead technician (as user or vendor), all users with LeadTech set,
    /// and the order contact. The log line reads "Record was Deleted" or "Record was Posted",
    /// depending on isDeleted.
    /// </summary>
    public static void AddFCPOSEmail(DataRow dData, bool isService, bool isDeleted)
    {
        List<string> q = new List<string>();
        DataSet dtSet;
        List<object> Params = new List<object>();
        DataRow dOrder;
        string sRoutine = "fsEvents.AddFCPOSEmail " + globals.QuotedStr(dData["UID"].ToString()) + ", " + globals.QuotedStr(isService.ToString()) + ", " + globals.QuotedStr(isDeleted.ToString());
        try
        {
            DataRow dFormat = dbRoutines.GetDataRow("Select value from settings where uid = 'FCPOSOutgoing' and coalesce(len(value), 0) > 10");
            OTItem oti = new OTItem();
            string sTable = "Service";
            globals.tSubModule sM = globals.tSubModule.tsService;
            if (!isService)
            {
                sM = globals.tSubModule.tsInstall;
                sTable = "Install";
            }

            // Placeholders are hard-coded, so the Add order must stay as written: AssignedToUID
            // @p1, TakenByUID @p2, LeadTechnicianUID @p3, CustName @p4, ContactUID @p5.
            Params.Add(dData["AssignedToUID"]);
            q.Add("Select");
            q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
            q.Add(" from smpUser a ");
            q.Add("where a.UID = @p1");
            q.Add("union");
            q.Add("Select");
            q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
            q.Add(" from smpUser a ");
            Params.Add(dData["TakenByUID"]);
            q.Add("where a.UID = @p2");
            q.Add("union");
            q.Add("Select");
            q.Add("a.Name as ToName, coalesce(a.EmailAdd, '') as ToEmail, '' as OutgoingEmail");
            q.Add(" from smpUser a ");
            Params.Add(dData["LeadTechnicianUID"]);
            // @p3 is used twice: here for the user table and below for the vendor table. A lead
            // technician is found in whichever table holds the UID.
            q.Add("where a.UID = @p3");
            q.Add("union");
            q.Add("Select");
            q.Add("Name as ToName, coalesce(EmailAdd, '') as ToEmail, '' as OutgoingEmail");
            q.Add(" from smpUser ");
            q.Add("where LeadTech = 'true'");
            q.Add("union");
            q.Add("Select");
            q.Add("a.Name as ToName, coalesce(a.Email, '') as ToEmail, '' as OutgoingEmail");
            q.Add(" from Vendor a ");
            q.Add("where a.UID = @p3");
            q.Add("union");
            q.Add("Select");
            Params.Add(dData["CustName"]);
            // The contact row takes CustName (@p4) as its display name. Its OutgoingEmail is
            // passed on, and SendFSEmail prefers it over Email.
            q.Add("@p4 as toName, Coalesce(b.Email,'') as toEmail,Coalesce(b.OutgoingEmail, '') as outgoingEmail");
            Params.Add(dData["ContactUID"]);
            q.Add("from custcont b where b.UID = @p5 and b.Optout = 'false'");
            // UNION removes identical recipient rows before mailing. Unlike the status methods,
            // this query always runs, because every block is unconditional.
            dtSet = dbRoutines.getDataSet(globals.ListToString(q), Params);
            q.Clear();
            q.Add("Select");
            q.Add("a.UID, a.CustUID,");
            // Reads the 'FCPOSOutgoing' format setting. Without it, the default order-style
            // subject and summary are used.
            if (dFormat != null && !globals.IsEmpty(dFormat["Value"].ToString()))
                q.Add(dFormat["Value"].ToString());
            else
            {
                q.Add("'Order [' + Coalesce(convert(varchar,a.OrderNumber), '') + '] ' + Coalesce(a.summary, '')  as subject,");
                q.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateTimeIn), '') + '<br>' +");
                if (globals.GetBoolean(dData["Closed"].ToString()))
                    q.Add("'Close Date/Time: ' + Coalesce(convert(varchar, a.DateTimeClosed), ' ') + '<br>' +");
                q.Add("'Tech Assigned: ' + coalesce(a.AssignedTo, '') + '<br>' +");
                q.Add("'Date/Time Due: ' + coalesce(convert(varchar,a.DateTimeDue), '') + '<br>' +");
                q.Add("'Priority: ' + coalesce(convert(varchar, a.Priority), '') + '<br>' +");
                q.Add("'Status: ' + coalesce(a.OrderStatus, '') + '<br>' +");
                q.Add("'Reference Number: ' + coalesce(a.RefNum, '') + '<br>' +");
                q.Add("'SLA Category: ' + coalesce(a.SLACategory, '') + '<br>' +");
                q.Add("'Contact ' + coalesce(b.Name, '') + '<br>' +");
                q.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '<br>' +");
                q.Add("'Service Requested: ' + Coalesce(a.sServReq,' ') + '<br>'  + ");
                q.Add("'Service Performed: ' + Coalesce(a.sServPerf, ' ') as summary");
            }
            // Status and Closed are taken from the Inserted row (a), not from the joined table.
            // The query still reads Inserted, so it only returns data inside a trigger.
            q.Add(", a.OrderStatus, a.Closed");
            q.Add("FROM Inserted a left outer join " + sTable + " c on c.UID = a.UID");
            q.Add("left outer join custCont b on a.Contactuid = b.UID");
            q.Add("where a.UID = @p1");
            dOrder = dbRoutines.getDataRow(globals.ListToString(q), dData["UID"]);
            if (dtSet != null)
            {
                foreach (DataRow dRow in dtSet.Tables["Table"].Rows)
                {
                    // isDeleted changes only the log line passed to SendFSEmail. Every recipient
                    // gets the same message text either way.
                    if (isDeleted)
                        SendFSEmail(dOrder, (int)sM, dRow["ToName"].ToString(), dRow["ToEmail"].ToString(), dRow["OutgoingEmail"].ToString(), "Record was Deleted");
                    else
                        SendFSEmail(dOrder, (int)sM, dRow["ToName"].ToString(), dRow["ToEmail"].ToString(), dRow["OutgoingEmail"].ToString(), "Record was Posted");
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Queues one plain email for a single recipient. dData must contain subject, summary, UID and
    /// CustUID columns, as produced by the callers' second query. aLine is the action text written
    /// to the log.
    /// </summary>
    private static void SendFSEmail(DataRow dData, int aModule, string toName, string Email, string oEmail, string aLine)
    {
        List<string> q = new List<string>();
        List<object> Params = new List<object>();
        string sRoutine = "fsEvents.SendFCPOSEmail " + globals.QuotedStr(dData["UID"].ToString()) + ", " + aModule.ToString() + ", " 
            + globals.QuotedStr(toName) + ", " + globals.QuotedStr(Email) + ", " + globals.QuotedStr(aLine);
        try
        {
            // A contact's OutgoingEmail, when set, replaces the directory address. Rows from
            // users, vendors and the email list always carry '' here, so they fall through to the
            // next branch.
            if (!globals.IsEmpty(oEmail))
            {
                Params.Add(toName);
                Params.Add(oEmail);
                Params.Add(dData["subject"]);
                Params.Add(dData["summary"]);
                // dbglobals.CreateQueueAndService is called in this branch before the dialog
                // begins. The other branch does not call it.
                dbglobals.CreateQueueAndService();
                // The batch opens a dialog from FSEmailService to itself, wraps the four values as
                // an <event> XML element with isEvent 0, and sends it. The message lands on the
                // service's queue, FSEmailQ, where activation picks it up. The conversation is not
                // ended in this batch.
                q.Add("DECLARE @xmlBody XML;");
                q.Add("DECLARE @Handle UNIQUEIDENTIFIER;");
                q.Add("BEGIN DIALOG CONVERSATION @Handle");
                q.Add("FROM SERVICE [FSEmailService]");
                q.Add("TO SERVICE 'FSEmailService'");
                q.Add("WITH ENCRYPTION = OFF;");
                q.Add("SET @xmlBody = (SELECT ");
                q.Add("@p1 as toName,");
                q.Add("@p2 as toEmail,");
                q.Add("@p3 as subject,");
                q.Add("@p4 as summary,");
                q.Add("0 as isEvent");
                q.Add("FOR XML PATH ('event'), type);");
                q.Add("SEND ON CONVERSATION @Handle (@xmlBody);");
                dbRoutines.execQuery(globals.ListToString(q), Params);
                // The history entry records the address actually used, so it can differ from the
                // recipient's directory address.
                dbglobals.WriteLogEntry(dData["CustUID"].ToString(), dData["UID"].ToString(), aModule, aLine, "Emailed to: " + oEmail, "FSEmail", "Auto Email Notice", dData["Summary"].ToString());
            }
            else if (!globals.IsEmpty(Email) && !Email.Equals(oEmail))
            {
                Params.Add(toName);
                Params.Add(Email);
                Params.Add(dData["subject"]);
                Params.Add(dData["summary"]);

                q.Clear();
                q.Add("DECLARE @xmlBody XML;");
                q.Add("DECLARE @Handle UNIQUEIDENTIFIER;");
                q.Add("BEGIN DIALOG CONVERSATION @Handle");
                q.Add("FROM SERVICE [FSEmailService]");
                q.Add("TO SERVICE 'FSEmailService'");
                q.Add("WITH ENCRYPTION = OFF;");
                q.Add("SET @xmlBody = (SELECT ");
                q.Add("@p1 as toName,");
                q.Add("@p2 as toEmail,");
                q.Add("@p3 as subject,");
                q.Add("@p4 as summary,");
                q.Add("0 as isEvent");
                q.Add("FOR XML PATH ('event'), type);");
                q.Add("SEND ON CONVERSATION @Handle (@xmlBody);");
                dbRoutines.execQuery(globals.ListToString(q), Params);
                dbglobals.WriteLogEntry(dData["CustUID"].ToString(), dData["UID"].ToString(), aModule, aLine, "Emailed to: " + Email, "FSEmail", "Auto Email Notice", dData["summary"].ToString());
            }
            // This pipe message runs after either branch, and also when neither address was set
            // and nothing was queued.
            SqlContext.Pipe.Send("  Email Queued");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }

    /// <summary>
    /// Handles one order-task row change. If the new row is published and not deleted, the current
    /// technician gets an event. If the old row exists and the task was deleted, or its technician
    /// or order changed, the old technician gets a cancellation. Both paths look up the order in
    /// Service first, then Install.
    /// </summary>
    public static void DoTaskEmail(DataRow dNew, DataRow dOld, bool isDeleted)
    {
        OTItem oti = new OTItem();
        string ssBody = "";
        DataRow dOrder = null;
        DataRow dOrder2 = null;
        DataRow dTech = null;
        string sRoutine = "fsEvents.doTaskEmail ";
        if (dNew != null)
            sRoutine = sRoutine + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        if (dOld != null)
            sRoutine = sRoutine + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        sRoutine = sRoutine + globals.QuotedStr(isDeleted.ToString());
        try
        {
            globals.tSubModule sM = globals.tSubModule.tsService;
            // sM tracks the submodule of the new task's order and sO that of the old task's order.
            // Each starts as service and switches to install only when the Install lookup is used.
            globals.tSubModule sO = globals.tSubModule.tsService;
            // An unpublished new row ends the method before either path runs, so the old
            // technician gets no cancellation in that case. When dNew is null, this check passes
            // and execution continues.
            if (dNew != null && !globals.GetBoolean(dNew["Publish"].ToString()))
                return;
                // The notify path reads dNew unconditionally, so it needs a non-null new row
                // whenever isDeleted is false.
                if (!isDeleted)
                {
                    dOrder = dbRoutines.getDataByUID("Service", dNew["OrderUID"].ToString());
                    if (dOrder == null)
                    {
                        dOrder = dbRoutines.getDataByUID("Install", dNew["OrderUID"].ToString());
                        sM = globals.tSubModule.tsInstall;
                    }
                    // If the order is in neither table, the method returns and skips the
                    // cancellation path as well.
                    if (dOrder == null)
                        return;
                    // The UNION returns the technician's address from the user table or the vendor
                    // table, whichever holds TechUID. getDataRow takes a single row.
                    dTech = dbRoutines.getDataRow("Select coalesce(a.EmailAdd, '') as email from SMPUser a where a.UID = @p1 union Select coalesce(a.Email, '') as email from Vendor a where a.UID = @p1", dNew["TechUID"]);
                    // If the technician has no address, the method returns here, before the
                    // cancellation path.
                    if (dTech == null || globals.IsEmpty(dTech["Email"].ToString()))
                        return;
                    oti.orderTaskUID = dNew["UID"].ToString();
                    oti.Tech = globals.GetString(dNew["Tech"].ToString());
                    oti.StartDateTime = globals.GetDateTime(dNew["StartDateTime"].ToString()).ToString();
                    oti.EndDateTime = globals.GetDateTime(dNew["EndDateTime"].ToString()).ToString();
                    // The subject is built from the order, not the task, e.g. "[1042]Cust - Leak
                    // (T1)".
                    ssBody = "[" + globals.GetLongInt(dOrder["OrderNumber"].ToString()).ToString() + "]" + globals.GetString(dOrder["CustName"].ToString()) + " - " + globals.GetString(dOrder["Summary"].ToString()) + " (" + globals.GetString(dNew["Tech"].ToString()) + ")";
                    oti.Subject = ssBody;
                    ssBody = globals.GetString(dOrder["Contact"].ToString()) + " " + globals.GetString(dOrder["fPhone"].ToString()) + " '\n'" + globals.GetString(dOrder["sServReq"].ToString());
                    oti.Summary = ssBody;
                    ssBody = globals.StripRTF(globals.GetString(dOrder["AddressBlock"].ToString())).ToString();
                    oti.Location = ssBody;
                    oti.TechEmail = dTech["Email"].ToString();
                    // The current technician always gets a non-cancel event ("0"), whether the
                    // task is new or modified.
                    AddFSEmailMessage(oti, "0");
                    // The log text says "New order" when there is no old row or when the
                    // technician, start or end changed. Otherwise it says "Order Modified", for
                    // example when only another task field was edited.
                    if (dOld == null || (!globals.CompFields(dNew, dOld, "TechUID") ||
                        !globals.CompFields(dNew, dOld, "StartDateTime") ||
                        !globals.CompFields(dNew, dOld, "EndDateTime")))
                    {
                        dbglobals.WriteLogEntry(dOrder["CustUID"].ToString(), dOrder["UID"].ToString(), (int)sM, "Email Sent", "Email Sent to (New order)  " + oti.Tech, "FSEmail", "Auto Email Notice", oti.Subject);
                    }
                    else
                        dbglobals.WriteLogEntry(dOrder["CustUID"].ToString(), dOrder["UID"].ToString(), (int)sM, "Email Sent", "Email Sent to (Order Modified)  " + oti.Tech, "FSEmail", "Auto Email Notice", oti.Subject);
                    // Clearing publish stops a later change to this task from mailing again unless
                    // the flag is set back to true.
                    dbRoutines.execQuery("Update orderTask set publish = 'false' where UID = @p1", dNew["UID"]);
                }
                // When isDeleted is true, the || short-circuits before CompFields runs, so a null
                // dNew is never compared on a delete.
                if (dOld != null && (isDeleted ||
                    !globals.CompFields(dNew, dOld, "TechUID") ||
                    !globals.CompFields(dNew, dOld, "OrderUID")))
                {
                    dOrder2 = dbRoutines.getDataByUID("Service", dOld["OrderUID"].ToString());
                    if (dOrder2 == null)
                    {
                        dOrder2 = dbRoutines.getDataByUID("Install", dOld["OrderUID"].ToString());
                        sO = globals.tSubModule.tsInstall;
                    }
                    // The old technician's address is looked up from dOld.TechUID with the same
                    // user/vendor UNION. No address means no cancellation is sent.
                    dTech = dbRoutines.getDataRow("Select coalesce(a.EmailAdd, '') as email from SMPUser a where a.UID = @p1 union Select coalesce(a.Email, '') as email from Vendor a where a.UID = @p1", dOld["TechUID"]);
                    if (dTech != null && !globals.IsEmpty(dTech["Email"].ToString()))
                    {
                        oti.orderTaskUID = dOld["UID"].ToString();
                        oti.Tech = globals.GetString(dOld["Tech"].ToString());
                        oti.StartDateTime = globals.GetDateTime(dOld["StartDateTime"].ToString()).ToString();
                        oti.EndDateTime = globals.GetDateTime(dOld["EndDateTime"].ToString()).ToString();
                        // The order number comes from the old task row. The customer name and
                        // "Cancelled(Tech)" are appended only if the old order was found, e.g.
                        // "[1042]Cust - Cancelled(T1)". Otherwise the subject is just "[1042]".
                        ssBody = "[" + globals.GetLongInt(dOld["OrderNumber"].ToString()).ToString() + "]";
                        if (dOrder2 != null)
                            ssBody = ssBody + globals.GetString(dOrder2["CustName"].ToString()) + " - Cancelled(" + oti.Tech + ")";
                        oti.Subject = ssBody;
                        // The summary is set to this fixed text whether the task was reassigned or
                        // deleted. Location keeps whatever value the notify path left in oti.
                        ssBody = "Assigned to another Technician";
                        oti.Summary = ssBody;
                        oti.TechEmail = dTech["Email"].ToString();
                        // Both branches send a cancellation ("1") with the same content. They
                        // differ only in the log text, which is written against the old order UID.
                        if (!isDeleted)
                        {
                            AddFSEmailMessage(oti, "1");
                            dbglobals.WriteLogEntry(dOld["CustUID"].ToString(), dOld["OrderUID"].ToString(), (int)sO, "Email Sent", "Email Sent to (Technician Changed) " + oti.Tech, "FSEmail", "Auto Email Notice", oti.Subject);
                        }
                        else
                        {
                            AddFSEmailMessage(oti, "1");
                            dbglobals.WriteLogEntry(dOld["CustUID"].ToString(), dOld["OrderUID"].ToString(), (int)sO, "Email Sent", "Email Sent to (Order deleted) " + oti.Tech, "FSEmail", "Auto Email Notice", oti.Subject);
                        }
                    }
                }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }


    /// <summary>
    /// Queues one calendar-style event. The XML has UID, toName, toEmail, subject, summary,
    /// location, start, end and cancel elements, with isEvent 1, so the queue reader can tell it
    /// apart from SendFSEmail's plain messages (isEvent 0).
    /// </summary>
    private static void AddFSEmailMessage(OTItem Item, string Cancel)
    {
        List<object> Params = new List<object>();
        string sRoutine = "fsEvents.doTaskEmail ";
        try
        {
            // The Add order defines @p1 to @p9 in the batch below. Reordering these lines would
            // put values in the wrong XML elements.
            Params.Add(Item.orderTaskUID);
            Params.Add(Item.Tech);
            Params.Add(Item.TechEmail);
            Params.Add(Item.Subject);
            Params.Add(Item.Summary);
            Params.Add(Item.Location);
            Params.Add(Item.StartDateTime);
            Params.Add(Item.EndDateTime);
            // Cancel is the string "1" or "0" from the callers. It is sent as a separate element
            // next to isEvent.
            Params.Add(Cancel);

            // As in SendFSEmail, the dialog is begun from and to FSEmailService and one message is
            // sent on it. The conversation handle is not kept after this batch.
            dbRoutines.execQuery(globals.ListToString(new List<string>()
            {
                "DECLARE @xmlBody XML;",
                "DECLARE @Handle UNIQUEIDENTIFIER;",
                "BEGIN DIALOG CONVERSATION @Handle",
                "FROM SERVICE [FSEmailService]",
                "TO SERVICE 'FSEmailService'",
                "WITH ENCRYPTION = OFF;",
                "SET @xmlBody = (SELECT ",
                "@p1 as [UID],",
                "@p2  as [toName],",
                "@p3  as [toEmail],",
                "@p4  as [subject],",
                "@p5  as [summary],",
                "@p6  as [location],",
                "@p7  as [start],",
                "@p8   as [end],",
                "@p9 as [cancel], 1 as [isEvent]",
                "FOR XML PATH ('event'), type);",
                "SEND ON CONVERSATION @Handle (@xmlBody);", 
            }), Params);
        }
        catch (Exception ex)
        {
            // A failure is logged and swallowed, so the calling method carries on and writes its
            // log entry and publish update even when no message was queued.
            dbglobals.writeELog(sRoutine, ex.Message, ex);
        }
    }
};
