/*
 * Runs inside SQL Server as CLR code: a trigger on the Issue table, a procedure that turns an
 * issue into a service order, and helpers that build and queue notification emails. For each
 * inserted or updated issue, the trigger pairs the new row with its prior version (null on
 * insert). It then sets the default status and, when email is enabled, sends customer, technician
 * and status-change notices. Each notice follows one path: settings flags decide whether to send,
 * and a query over the trigger's Inserted rows yields one row of recipient, subject and summary
 * columns. SendEmailToQueue then posts that row as an XML message on a Service Broker conversation
 * and logs it. Every method logs any exception under its own section name and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

public class Issue
{
    /// <summary>
    /// The attribute registers a FOR (after) trigger on inserts and updates, so the new rows are
    /// already in the Issue table when any query here runs; multiCallEmail's count relies on that.
    /// </summary>
    [SqlTrigger(Name = "IssueTrigger", Target = "Issue", Event = "FOR INSERT, UPDATE ")]
    public static void IssueTrigger()
    {
        DataSet ds = null;
        DataRow dOld = null;
        DataRow dNew;
        const string aTable = "Issue";

        var oContext = SqlContext.TriggerContext;
        const string cSubSectionName = "Issue.IssueUpdate ";

        try
        {
            // Deletes do no work; inserts and updates take the same path, told apart later only by
            // whether a prior row was found.
            if (oContext.TriggerAction != TriggerAction.Delete)
            {

                ds = dbRoutines.GetInsertedDataSet(aTable); // a single issue may create multiple records breaking this trigger

                // Each row is looked up again by its UID, so a statement touching several issues
                // is handled one issue at a time, each with its own old/new pair.
                foreach (DataRow m in ds.Tables["Table"].Rows)
                {
                    dNew = dbRoutines.GetInsertedRow(m["UID"].ToString(), aTable);
                    // The prior version is found by the new row's UID; when there is none (an
                    // insert) dOld stays null, and every helper below treats a null dOld as a
                    // newly created issue.
                    dOld = dbRoutines.GetDeletedRow(dNew["UID"].ToString(), aTable);

                    // Status defaults are applied before any email because the status comparison
                    // below reads the status this call may have just set; closing an issue, for
                    // example, sets the default-close status first, so the status notice sees a
                    // change.
                    UpdateIssueStatus(dNew, dOld);

                    if (dbglobals.doEmail())
                    {
                        if (globals.GetBoolean(dNew["NotifyCustomer"].ToString()))
                            emailIssue(dNew, dOld);

                        emailIssueTech(dNew, dOld);

                        // DataRow column lookup ignores case, so both spellings read the same
                        // column. A status notice is added on insert or whenever the status UID
                        // differs from the old row, regardless of the customer notify flag.
                        if (dOld == null || (!dNew["issueStatusUID"].Equals(dOld["IssueStatusUID"])))
                            FSEvents.AddIssueStatusEmail(dNew, dOld);
                    }
                } // foreach
            } //if Delete
        } // try
        catch (Exception ex)
        {
            // Logging and then rethrowing with a bare throw keeps the original stack trace and
            // lets the error reach the statement that fired the trigger.
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Reports through result: "-1" when no issue has aUID, otherwise the UID of the new service
    /// order.
    /// </summary>
    [SqlProcedure]
    public static void convertIssueToOrder(string aUID, out string result)
    {
        DataRow dIssue = null;
        DataRow dOrder = null;
        DataRow dCust = null;
        List<object> args = new List<object>();

        result = ""; //-1=Issue not found
        string cSubSectionName = "Issue.ConvertIssueToOrder " + aUID.QuotedStr();

        try
        {
            dIssue = dbRoutines.getDataByUID("Issue", aUID);

            if (dIssue == null)
            {
                result = "-1";
                return;
            }

            // Customer data is fetched only when the issue names a customer; without one, the
            // order gets only issue values and the explicit assignments below.
            if (!dIssue["CustUID"].ToString().IsEmpty()) 
              dCust = dbRoutines.getDataByUID("Cust", dIssue["CustUID"].ToString());

            // All field assignments below happen before InsertRecord, so the inserted row already
            // carries them.
            dOrder = dbRoutines.NewRec("Service", "IS");

            if (dCust != null)
            {
               dbRoutines.CopyRec(dCust, dOrder);

               dOrder["TaxExempt"] = dCust["QBNonTaxed"];
            }

            // The issue is copied after the customer so its values win where both supply a column;
            // everything assigned explicitly below overrides both copies.
            dbRoutines.CopyRec(dIssue, dOrder);

            // The order gets a fresh service number, its closing state is reset, and the issue's
            // problem and solution texts map to the order's requested and performed fields; RefNum
            // links back, e.g. Article 1024 gives "Issue #1024".
            dOrder["OrderNumber"] = nextNum.getNextNum((int)globals.tNumTypes.ntService);
            dOrder["Closed"]   = false;
            dOrder["DateTimeIn"] = DateTime.Now;
            dOrder["ClosedBy"]   = "";
            dOrder["ServReq"]    = dIssue["Problem"];
            dOrder["sServReq"]   = dIssue["sProblem"];
            dOrder["ServPerf"]   = dIssue["Solution"];
            dOrder["sServPerf"]  = dIssue["sSolution"];
            dOrder["RefNum"]     = "Issue #" + dIssue["Article"]; 
            dOrder["ContactUID"] = dIssue["CustContUID"];
            dOrder["Summary"]    = dIssue["Title"];
              
            // Assignment is cleared so the order starts unassigned, whatever the copies brought
            // over.
            dOrder["AssignedtoUID"] = "";
            dOrder["AssignedTo"] = "";

            // The order is inserted before custom fields are copied and before the issue is
            // changed, so if this insert throws, the issue is left untouched and unlinked.
            dbRoutines.InsertRecord(dOrder, "Service");

            // Custom field values move from the issue sub-module to the service sub-module, keyed
            // by the two UIDs.
            dbglobals.CopyCustoms(globals.tSubModule.tsCustIssue, globals.tSubModule.tsService, dIssue["UID"].ToString(), dOrder["UID"].ToString());
             
            // The issue is linked to the order and closed; only the five columns named in the
            // semicolon list are written back.
            dIssue["OrderUID"]    = dOrder["UID"];
            dIssue["OrderNumber"] = dOrder["OrderNumber"];
            dIssue["OrderType"]   = (int) globals.OrderType.otOrder ; //1
            dIssue["Closed"]      = true;
            dIssue["ClosedDate"]  = DateTime.Now;

            dbRoutines.UpdateTable(dIssue, "Issue", "OrderUID;OrderNumber;OrderType;Closed;ClosedDate");

            result = dOrder["UID"].ToString();

            // Task details owned by the issue move to the order: args fill @p1 and @p2 in order,
            // so @p1 is the issue UID and @p2 the new order UID.
            args.Add(dIssue["UID"]);
            args.Add(result);
            dbRoutines.execQuery("update taskdetail set masteruid = @p2 where masteruid = @p1", args);
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    } // convertIssueToOrder

    /// <summary>
    /// Takes IssueStatusUID and IssueStatus for dNew from the IssueStatus row flagged defaultNew or
    /// defaultClose, then writes those two columns back.
    /// </summary>
    public static void UpdateIssueStatus(DataRow dNew, DataRow dOld)
    {
    /* When inserted default to starting status or if the issue is closed, default to closed
       When issue status is overridden by user, do not change */
    
        DataRow d = null;

        string cSubSectionName = "Issue.UpdateIssueStatus ";
        if (dNew != null)
            cSubSectionName += globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        
        if (dOld != null)
            cSubSectionName += globals.QuotedStr(dOld["UID"].ToString());

        try
        {
            // Insert branch: applies only when no status was supplied, so a status given at insert
            // is kept; if no IssueStatus row is flagged defaultNew, the fields stay as they are.
            if (dOld == null && globals.IsEmpty(globals.GetString(dNew["IssueStatusUID"].ToString())))
            /* New rec created */
            {
                d = dbRoutines.GetDataRow("Select UID, Name from IssueStatus where defaultNew = 'true'");
                if (d != null)
            {
                    dNew["IssueStatusUID"] = d["UID"];
                    dNew["IssueStatus"] = d["Name"];
                }
            }
            else 
                if (dNew != null && (dOld != null))
            {
                if (globals.GetBoolean(dNew["Closed"].ToString()) && !(dNew["Closed"].Equals(dOld["Closed"])))
                    { /* Ticket just closed */
                        d = dbRoutines.GetDataRow("Select UID, Name from IssueStatus where defaultClose = 'true'");
                        if (d!= null)
                    {
                            dNew["IssueStatusUID"] = d["UID"];
                            dNew["IssueStatus"] = d["Name"];
                        }
                    }
            }
            // Runs on every call, even when neither branch changed anything, so the two status
            // columns are rewritten with their current values.
            dbRoutines.UpdateTable(dNew, "Issue", "IssueStatusUID;IssueStatus");
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Sends the customer-facing open or closed notice for an issue and, on insert, may also raise
    /// the multiple-call alert.
    /// </summary>
    private static void emailIssue(DataRow dNew, DataRow dOld)
    {
        bool EmailOpen;
        bool EmailOrderOpen;
        bool OptOut;
        string query = "";

        string cSubSectionName = "Issue.emailissue ";
        if (dNew != null)
            cSubSectionName += globals.QuotedStr(dNew["UID"].ToString()) + ", ";

        if (dOld != null)
            cSubSectionName += globals.QuotedStr(dOld["UID"].ToString());

        try
        {
            // A setting counts as on only when its value is exactly "1"; any other value means
            // off.
            var emailclosed = dbglobals.GetValueSetting("EmailOutgoingIssueClosed").Equals("1");
            EmailOpen = dbglobals.GetValueSetting("EmailOutgoingIssueOpen").Equals("1");
            EmailOrderOpen = dbglobals.GetValueSetting("EmailOutgoingOrderOpen").Equals("1");

            var multicallalert = dbglobals.GetValueSetting("multiCallAlert").Equals("1");

            // Create the queue and service if they do not exist
            dbglobals.CreateQueueAndService();

            // The multiple-call alert depends only on its own setting and on this being an insert,
            // and it runs before the early returns below.
            if (multicallalert && dOld == null)
               multiCallEmail(dNew); // The trigger would fire again on an insert here and we don't want that.

            // On insert the notice needs EmailOutgoingIssueOpen, and on update it needs
            // EmailOutgoingIssueClosed; EmailOutgoingOrderOpen alone never gets past these two
            // checks.
            if (!EmailOpen && dOld == null)
                return;

            if (!emailclosed && dOld != null)
                return;
             
            // Send alert to customer/contact
            if (EmailOpen || emailclosed || EmailOrderOpen)
            {
               // A missing CustCont row counts as opted out, so no notice is sent.
               DataRow dCont = dbRoutines.getDataRow("Select Optout from CustCont where UID = @p1", dNew["CustContUID"]);
               if (dCont != null)
                  OptOut = globals.GetBoolean(dCont["OptOut"].ToString());
               else
                  OptOut = true;
                      
               if (OptOut) return;

               if (dOld == null)
                  query = openIssueQuery(dNew);
               else
                  query = closedIssueQuery(dNew);
                
                // The chosen query reads Inserted with the issue UID as @p1 and inner-joins
                // CustCont, so it returns a row only when the contact exists.
                DataRow dEmail = dbRoutines.getDataRow(query, dNew["UID"]);

               if (dEmail != null)
               {
                  // && binds tighter than ||, so this sends on insert, when Closed has just become
                  // true, or when OrderNumber changed; an update that only sets an order number
                  // still sends, using the closed-issue query chosen above.
                  if (dOld == null || (globals.GetBoolean(dNew["Closed"].ToString()) && !globals.CompFields(dNew, dOld, "Closed") || !globals.CompFields(dNew, dOld, "OrderNumber")))
                     SendEmailToQueue(dEmail, dNew["CustUID"].ToString(), dNew["UID"].ToString(), (int) globals.Modules.mIssue, "EmailIssue");
               }
            } // if emailopen or closed or orderopen
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }// emailIssue

    /// <summary>
    /// Notifies the assigned technician, when EmailOutgoingIssueTech is on, on insert or when
    /// AssignedToUID changes; reassigning an issue sends the new assignee a "New Issue" message.
    /// </summary>
    private static void emailIssueTech(DataRow dNew, DataRow dOld)
    {
        string cSubSectionName = "Issue.emailissueTech ";
        if (dNew != null)
            cSubSectionName += globals.QuotedStr(dNew["UID"].ToString()) + ", ";

        if (dOld != null)
            cSubSectionName += globals.QuotedStr(dOld["UID"].ToString());

        try
        {
            var emailopen = dbglobals.GetValueSetting("EmailOutgoingIssueTech").Equals("1");

            if (!emailopen) return;

            if (dOld == null || !globals.CompFields(dNew, dOld, "AssignedToUID"))
            {
                // issueTechQuery inner-joins SMPUser on AssignedToUID, so an unassigned issue
                // yields no row and nothing is sent.
                DataRow dEmail = dbRoutines.getDataRow(issueTechQuery(dNew), dNew["UID"]);

                if (dEmail != null)
                    SendEmailToQueue(dEmail, dNew["CustUID"].ToString(), dNew["UID"].ToString(), (int) globals.Modules.mIssue, "EmailIssue");
            }
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Alerts an administrator address when one contact has opened at least multiCallNum issues
    /// within the last multiCallDays days.
    /// </summary>
    private static void multiCallEmail(DataRow dNew)
    {
        string custcontUID;
        int multicalldays, calls;
        int multicallnum = 0;
        DataRow d = null, dSysEmail = null, dEmail = null;
        string msg = "";
        var args = new List<object>();
        var query = new List<string>();

        string cSubSectionName = "Issue.multiCallEmail ";
        if (dNew != null)
            cSubSectionName += globals.QuotedStr(dNew["UID"].ToString()) + ", ";

        try
        {
            custcontUID = dNew["CustContUID"].ToString().GetString();

            // An issue without a contact cannot be counted per contact, so no alert is raised.
            if (custcontUID == "")
                return;

            multicalldays = dbglobals.GetValueSetting("multiCallDays").GetInt();
            multicallnum = dbglobals.GetValueSetting("multiCallNum").GetInt();

            args.Add(custcontUID);
            args.Add(multicalldays);

            // The count includes the issue being inserted. DATEDIFF counts day boundaries, so an
            // issue from exactly 30 calendar days ago still counts when multiCallDays is 30. With
            // multiCallNum 3, two earlier issues plus this one give 3 and trigger an alert; a
            // threshold of 0 or below alerts on every insert that has a contact.
            d = dbRoutines.getDataRow("SELECT COUNT(*) as aCount FROM Issue WHERE CustContUID = @p1 AND DATEDIFF(day, DateIn, GETDATE()) <= @p2", args);

            if (d != null)
                calls = d["aCount"].ToString().GetInt();
            else
                calls = 0;

            if (calls < multicallnum)
            return;

            // args is rebuilt: @p1 becomes the contact UID, and @p2, when added, the recipient
            // used for both ToEmail and OutgoingEmail.
            args.Clear();
            args.Add(custcontUID);

            query.Add("SELECT a.UID,' SME Admin ' as ToName, ");

            // Recipient order is the MultiCallEmail setting value if non-empty, else the Admin
            // user's EmailAdd, else empty strings, which SendEmailToQueue passes over without
            // sending.
            dSysEmail = dbRoutines.getDataByUID("Settings", "MultiCallEmail");
            
            if (dSysEmail != null && !(dSysEmail["value"].ToString().IsEmpty())) 
            {
                args.Add (dSysEmail["Value"]);
                query.Add("@p2 as ToEmail,");
                query.Add("@p2 as OutgoingEmail,");
            }
            else
            // use the admin user email address
            {
                dSysEmail = dbRoutines.getDataByUID("SMPUser", "Admin");
                
                if (dSysEmail != null)
                {
                	args.Add (dSysEmail["EmailAdd"]);
                    query.Add("@p2 as ToEmail,");
                    query.Add("@p2 as OutgoingEmail,");
                }
                else
                {
                    query.Add("'' as toEmail,");
                    query.Add("'' as outgoingemail,");
                }
            } 
            
            // The C# "\n" inside each literal puts a real line break into the SQL string; the
            // trailing + on the Email line joins the quoted message below into the same Summary
            // expression.
            query.Add(" 'Multiple Call Alert: ' + Coalesce(C.Name, ' ') as Subject, ");
            query.Add("'Customer: ' + Coalesce(C.Name, ' ') + '\n' + ");
            query.Add("'Contact: ' + Coalesce(a.Name, ' ') + '\n' + ");
            query.Add("'Email: ' + Coalesce(a.Email, ' ')  + '\n' + ");

            // The message states the configured threshold, not the counted calls; days 30 and num
            // 3 give "...in the last 30 days: 3", embedded as a quoted SQL literal.
            msg = "Issues opened for this customer in the last " + multicalldays.ToString() + " days: " + multicallnum.ToString();
            query.Add(msg.QuotedStr() + " as Summary");
            query.Add("FROM CustCont a join Cust C on a.CustUID = c.UID");
            query.Add("WHERE a.UID = @p1");

            dEmail = dbRoutines.getDataRow(query.ListToString(), args);

            if (dEmail != null)
                SendEmailToQueue(dEmail, dNew["CustUID"].ToString(), dNew["UID"].ToString(), (int) globals.Modules.mIssue, "EmailIssue");
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }// multiCallEmail

    /// <summary>
    /// Sends the customer an open or closed notice for a Service row when isService is true,
    /// otherwise for an Install row, with dOld null meaning the row was just inserted.
    /// </summary>
    public static void EmailTicketStatusChange(DataRow dNew, DataRow dOld, bool isService)
    {
        bool EmailOpenTickets, EmailClosedTickets;
        bool OptOut;
        DataRow dEmail = null;
        bool hasIssue = false;
        string sTable;

        string cSubSectionName = "Issues.emailTicketStatusChange ";

        if (dNew != null)
            cSubSectionName += globals.QuotedStr(dNew["UID"].ToString()) + ", ";

        if (dOld != null)
            cSubSectionName += globals.QuotedStr(dOld["UID"].ToString()) + ", ";

        cSubSectionName += globals.QuotedStr(isService.ToString());

        try
        {
            EmailClosedTickets = dbglobals.GetValueSetting("EmailOutgoingOrderClosed").Equals("1");
            EmailOpenTickets = dbglobals.GetValueSetting("EmailOutgoingOrderOpen").Equals("1");
         
            // Insert requires EmailOutgoingOrderOpen and update requires EmailOutgoingOrderClosed;
            // this first check just exits early when both are off.
            if (!EmailOpenTickets && !EmailClosedTickets)
                return;
             
            if (dOld == null && !EmailOpenTickets)
                return;
             
            if (dOld != null && !EmailClosedTickets)
                return;
             
            if (isService) 
                sTable = "Service"; 
            else 
                sTable = "Install"; 
            
            // Opt-out is checked through the row's ContactUID, and a missing contact row counts as
            // opted out.
            DataRow dCont = dbRoutines.getDataRow("Select Optout from CustCont where UID = @p1", dNew["ContactUID"]);
            
            if (dCont != null)
                OptOut = globals.GetBoolean(dCont["OptOut"].ToString());
            else
                OptOut = true;

            if (OptOut) return;
             
            // Create the queue and service if they do not exist
            dbglobals.CreateQueueAndService();
            
            // SqlContext.Pipe.Send writes an informational message to the client that ran the
            // statement.
            SqlContext.Pipe.Send("  Queue verified");

            // The checks above already matched the flags to insert or update, so exactly one of
            // these queries runs, and both read the Inserted rows of sTable's trigger.
            if (EmailOpenTickets == true && dOld == null)
                dEmail = dbRoutines.getDataRow(openTicketQuery(dNew, sTable), dNew["UID"]);
            else if (EmailClosedTickets == true && dOld != null)
                    dEmail = dbRoutines.getDataRow(closedTicketQuery(dNew, sTable), dNew["UID"]);

            if (dEmail == null)
                return;
             
            // Nothing is sent when neither address is present.
            if (dEmail["toEmail"].ToString().IsEmpty() && dEmail["OutgoingEmail"].ToString().IsEmpty())
                return;

            hasIssue = dEmail["HasIssue"].ToString().GetBoolean();

            // On insert, orders whose OrderNumber matches an Issue (HasIssue '1') are skipped; on
            // update, only a Closed change from false to true sends, so editing an already closed
            // order sends nothing.
            if (dOld == null && !hasIssue || (((dOld != null && dNew["Closed"].ToString().GetBoolean() && !dOld["Closed"].ToString().GetBoolean()))))
            {
                if (isService)
                    SendEmailToQueue(dEmail, dNew["CustUID"].ToString(), dNew["UID"].ToString(), (int) globals.Modules.mService, "EmailTicketStatus");
                else
                    SendEmailToQueue(dEmail, dNew["CustUID"].ToString(), dNew["UID"].ToString(), (int) globals.Modules.mInstall, "EmailTicketStatus");
            }
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    } // EmailTicketStatus

    /// <summary>
    /// Queues one email through Service Broker and records it in the log; LinkUID, recUID, aModule
    /// and aLine go only to the log entry.
    /// </summary>
    private static void SendEmailToQueue(DataRow dEmail, string LinkUID, string recUID, int aModule, string aLine)
    {
        var query = new List<string>();
        var args = new List<object>();

        string cSubSectionName = "Issues.SendEmailToQueue " + LinkUID.QuotedStr() + ", " + recUID.QuotedStr() + ", " + aModule.ToString() + ", " + aLine.QuotedStr();

        try
        {
            // OutgoingEmail is preferred; ToEmail is used only when OutgoingEmail is empty.
            if (!dEmail["outgoingEmail"].ToString().IsEmpty())
            {
                args.Add(dEmail["ToName"]);
                args.Add(dEmail["OutgoingEmail"]);
                args.Add(dEmail["Subject"]);
                args.Add(dEmail["Summary"]);

                query.Add("DECLARE @xmlBody XML;");
                query.Add("DECLARE @Handle UNIQUEIDENTIFIER;");
                // Opens a dialog from FSEmailService to itself and sends one message: an XML
                // element named event holding toName, toEmail, subject, summary and isEvent 0,
                // built with FOR XML PATH so the values are escaped; @p1 to @p4 follow the order
                // of args.
                query.Add("BEGIN DIALOG CONVERSATION @Handle");
                query.Add("FROM SERVICE [FSEmailService]");
                query.Add("TO SERVICE 'FSEmailService'");
                query.Add("WITH ENCRYPTION = OFF;");
                query.Add("SET @xmlBody = (SELECT ");
                query.Add("@p1 as toName,");
                query.Add("@p2 as toEmail,");
                query.Add("@p3 as subject,");
                query.Add("@p4 as summary,");
                query.Add("0 as isEvent");
                query.Add("FOR XML PATH ('event'), type);");
                query.Add("SEND ON CONVERSATION @Handle (@xmlBody);");

                // Would get db error about XML being corrupt so I went to passing the straight values.
                dbRoutines.execQuery(query.ListToString(), args);

                // The log entry is written only after the queue statement succeeds and names the
                // address used.
                dbglobals.WriteLogEntry(LinkUID, recUID, aModule, aLine, "Emailed to: " + dEmail["outgoingEmail"].ToString(), "FSEmail", "Auto Email Notice", dEmail["Summary"].ToString());
            }
            else if (!dEmail["ToEmail"].ToString().IsEmpty() && !dEmail["ToEmail"].Equals(dEmail["OutgoingEmail"]))
                {
                    // args is filled in the same order as above, so @p2 is now ToEmail.
                    query.Clear();
                    args.Add(dEmail["ToName"]);
                    args.Add(dEmail["ToEmail"]);
                    args.Add(dEmail["Subject"]);
                    args.Add(dEmail["Summary"]);

                    query.Add("DECLARE @xmlBody XML;");
                    query.Add("DECLARE @Handle UNIQUEIDENTIFIER;");
                    query.Add("BEGIN DIALOG CONVERSATION @Handle");
                    query.Add("FROM SERVICE [FSEmailService]");
                    query.Add("TO SERVICE 'FSEmailService'");
                    query.Add("WITH ENCRYPTION = OFF;");
                    query.Add("SET @xmlBody = (SELECT ");
                    query.Add("@p1 as toName,");
                    query.Add("@p2 as toEmail,");
                    query.Add("@p3 as subject,");
                    query.Add("@p4 as summary,");
                    query.Add("0 as isEvent");
                    query.Add("FOR XML PATH ('event'), type);");
                    query.Add("SEND ON CONVERSATION @Handle (@xmlBody);");
                
                    // Would get db error about XML being corrupt so I went to passing the straight values.
                    dbRoutines.execQuery(query.ListToString(), args);

                    dbglobals.WriteLogEntry(LinkUID, recUID, aModule, aLine, "Emailed to: " + dEmail["ToEmail"].ToString(), "FSEmail", "Auto Email Notice", dEmail["Summary"].ToString());
                }
                
            // Sent even when neither branch queued anything, so this message alone does not show
            // an email was queued.
            SqlContext.Pipe.Send("  Email Queued");
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    } // SendEmailToQueue
 
    private static string openTicketQuery(DataRow dNew, string aTable)
    {
        var query = new List<string>();
        string cSubSectionName = "Issues.OpenTicketQuery" + globals.QuotedStr(dNew["UID"].ToString()) + ", " + globals.QuotedStr(aTable);

        try
        {
            // A settings row 'openticketquery' whose value is longer than 10 characters replaces
            // the default subject and summary columns; that text must define both and end without
            // a trailing comma, since the next fragment starts with one.
            DataRow d = dbRoutines.GetDataRow("Select value from settings where uid = 'openticketquery' and coalesce(len(value), 0) > 10");

            query.Add("SELECT");
            query.Add("a.UID, Coalesce(a.CustName, '') as toName, Coalesce(b.Email,'') as toEmail,");
            query.Add("Coalesce(b.OutgoingEmail, '') as outgoingEmail,");

            if (d != null && !d["Value"].ToString().IsEmpty())
                query.Add(d["Value"].ToString());
            else
            {
                query.Add("'Order [' + Coalesce(convert(varchar,a.OrderNumber), '') + '] ' + Coalesce(a.summary, '') + ' has been opened' as subject,");
                query.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateTimeIn), '') + '\n' +");
                query.Add("'Tech Assigned: ' + coalesce(a.AssignedTo, '') + '\n' +");
                query.Add("'Date/Time Due: ' + coalesce(convert(varchar,a.DateTimeDue), '') + '\n' +");
                query.Add("'Priority: ' + coalesce(convert(varchar, a.Priority), '') + '\n' +");
                query.Add("'Status: ' + coalesce(a.OrderStatus, '') + '\n' +");
                query.Add("'Reference Number: ' + coalesce(a.RefNum, '') + '\n' +");
                query.Add("'SLA Category: ' + coalesce(a.SLACategory, '') + '\n' +");
                query.Add("'Contact ' + coalesce(b.Name, '') + '\n' +");
                query.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '\n' +");
                query.Add("'Service Requested: ' + Coalesce(a.sServReq,' ') + '\n'  as summary");
            }

            // HasIssue is '1' when an Issue row shares the order's OrderNumber; the inner join to
            // custcont means an order without a matching contact returns no row.
            query.Add(", a.OrderStatus, a.Closed, (CASE WHEN i.editmodule is null THEN '0' ELSE '1' END) as HasIssue");
            // Inserted exists only inside a trigger, so this query works only while a trigger on
            // the order table is running.
            query.Add("FROM Inserted a left outer join " + aTable + " c on c.UID = a.UID");
            query.Add("left join Issue I on a.OrderNumber = I.OrderNumber join custcont b on a.contactuid = b.uid");
            query.Add("where a.UID = @p1");
            
            return query.ListToString();
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Same shape as openTicketQuery, with override key 'closedticketquery' and a default summary
    /// showing close time and the work performed.
    /// </summary>
    private static string closedTicketQuery(DataRow dNew, string aTable)
    {
        var query = new List<string>();
        DataRow d = null;

        string cSubSectionName = "Issues.closedTicketQuery" + globals.QuotedStr(dNew["UID"].ToString()) + ", " + globals.QuotedStr(aTable);

        try
        {
            d = dbRoutines.GetDataRow("Select value from settings where uid = 'closedticketquery' and coalesce(len(value), 0) > 10");
         
            query.Add("SELECT");
            query.Add("a.UID, Coalesce(a.CustName, '') as toName, Coalesce(b.Email,'') as toEmail,");
            query.Add("Coalesce(b.OutgoingEmail, '') as outgoingEmail,");

            if (d != null && !d["Value"].ToString().IsEmpty())
                query.Add(d["Value"].ToString());
            else
            {
                query.Add("'Order [' + Coalesce(convert(varchar,a.OrderNumber), '') + '] ' + Coalesce(a.summary, '') + ' has been closed' as subject,");
                query.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateTimeIn), '') +'\n' +");
                query.Add("'Tech Assigned: ' + coalesce(a.AssignedTo, '') + '\n' + ");
                query.Add("'Date/Time Closed: ' + coalesce(convert(varchar,a.DateTimeClosed), '') + '\n' + ");
                query.Add("'Priority: ' + coalesce(convert(varchar, a.Priority), '') + '\n' + ");
                query.Add("'Reference Number: ' + coalesce(a.RefNum, '') + '\n' + ");
                query.Add("'SLA Category: ' + coalesce(a.SLACategory, '') + '\n' + ");
                query.Add("'Contact ' + coalesce(b.Name, '') + '\n' +");
                query.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '\n' +");
                query.Add("'Service Performed: ' + Coalesce(a.sServPerf,' ') + '\n'  as summary");
            }

            query.Add(", a.OrderStatus, a.Closed, (CASE WHEN i.editmodule is null THEN '0' ELSE '1' END) as HasIssue");
            query.Add("FROM Inserted a left outer join " + aTable + " c on c.UID = a.UID");
            query.Add("left join Issue I on a.OrderNumber = I.OrderNumber join custcont b on a.contactuid = b.uid");
            query.Add("where a.UID = @p1");
                   
            return query.ListToString();
        } // try
        catch (Exception ex)
        {
          dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Builds the technician notice: toEmail and outgoingEmail both come from the assigned
    /// SMPUser's EmailAdd, and no settings override is read.
    /// </summary>
    private static string issueTechQuery(DataRow dNew)
    {
        var query = new List<string>();

        string cSubSectionName = "Issues.IssueTechQuery" + globals.QuotedStr(dNew["UID"].ToString());

        try
        {
            query.Add("SELECT");
            query.Add("a.UID, Coalesce(a.AssignedTo, '') as toName, Coalesce(b.EmailAdd,'') as toEmail,");
            query.Add("Coalesce(b.EmailAdd,'') as outgoingEmail,");
            query.Add("'New Issue: ' + a.Title as Subject, ");
            query.Add("'Customer: ' + Coalesce(a.CustName, ' ') + '\n' + ");
            query.Add("'Contact: ' + Coalesce(a.Contact, ' ') + '\n' + ");
            query.Add("'Product: ' + coalesce(a.Product, ' ') + '\n' +");
            query.Add("'Severity: ' + coalesce(a.Severity, ' ') + '\n' +");
            query.Add("'Priority: ' + coalesce(convert(varchar, a.Priority), '') + '\n' + ");
            query.Add("'Problem: ' + dbo.StripRTF(Coalesce(a.Problem,' ')) as Summary,");
            query.Add("coalesce(a.IssueStatus, '') as IssueStatus");
            query.Add("from Inserted a left outer join Issue c on c.UID = a.UID join SMPUser b on a.AssignedToUID = b.UID");
            query.Add("where a.UID = @p1");
            return query.ListToString();
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Builds the customer notice for a new issue, with override key 'openissuequery' under the
    /// same rule as openTicketQuery; the contact comes from CustContUID.
    /// </summary>
    private static string openIssueQuery(DataRow dNew)
    {
        var query = new List<string>();
        string cSubSectionName = "Issues.OpenIssueQuery" + globals.QuotedStr(dNew["UID"].ToString());

        try
        {  
            DataRow d = dbRoutines.GetDataRow("Select value from settings where uid = 'openissuequery' and coalesce(len(value), 0) > 10");

            query.Add("SELECT");
            query.Add("a.UID, Coalesce(a.CustName, '') as toName, Coalesce(b.Email,'') as toEmail,");
            query.Add("Coalesce(b.OutgoingEmail, '') as outgoingEmail,");

            if (d != null && !d["Value"].ToString().IsEmpty())
                query.Add(d["Value"].ToString());
            else
            {
                query.Add("'Issue ' + a.Title + ' has been opened' as subject,");
                query.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateIn), '') + '\n' +");
                query.Add("'Tech Assigned: ' + Coalesce(a.AssignedTo, '') + '\n' + ");
                query.Add("'Severity: ' + Coalesce(a.Severity, '') + '\n' + ");
                query.Add("'Priority: ' + Coalesce(convert(varchar,a.Priority), '') + '\n' + ");
                query.Add("'Status: ' + Coalesce(a.IssueStatus, '') + '\n' + ");
                query.Add("'Contact ' + coalesce(b.Name, '') + '\n' +");
                query.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '\n' +");
                query.Add("'Problem: ' + Coalesce(a.sProblem,' ') + '\n' as Summary");
            }

            // These trailing columns are present whether the default or the override text is used.
            query.Add(", coalesce(a.IssueStatus, ' ') as IssueStatus, a.Closed, a.OrderNumber");
            query.Add("from Inserted a left outer join Issue c on c.UID = a.UID join CustCont b on a.CustContUID = b.UID");
            query.Add("where a.UID = @p1");

            return query.ListToString();
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Same as openIssueQuery for a closed issue, with override key 'closedissuequery'; the default
    /// summary adds close time and the solution passed through dbo.StripRTF.
    /// </summary>
    private static string closedIssueQuery(DataRow dNew)
    {
        var query = new List<string>();
        string cSubSectionName = "Issues.closedIssueQuery" + globals.QuotedStr(dNew["UID"].ToString());

        try
        {
            DataRow d = dbRoutines.GetDataRow("Select value from settings where uid = 'closedissuequery' and coalesce(len(value), 0) > 10");

            query.Add("SELECT");
            query.Add("a.UID, Coalesce(a.CustName, '') as toName, Coalesce(b.Email,'') as toEmail,");
            query.Add("Coalesce(b.OutgoingEmail, '') as outgoingEmail,");

            if (d != null && !d["Value"].ToString().IsEmpty())
                query.Add(d["Value"].ToString());
            else
            {
                query.Add("'Issue ' + a.Title + ' has been closed' as subject,");
                query.Add("'Open Date/Time: ' + Coalesce(convert(varchar, a.DateIn), ' ') + '\n' +");
                query.Add("'Tech Assigned: ' + Coalesce(a.AssignedTo, '') + '\n' +");
                query.Add("'Close Date/Time: ' + Coalesce(convert(varchar, a.ClosedDate), ' ') + '\n' +");
                query.Add("'Severity: ' + Coalesce(a.Severity, ' ') + '\n' +");
                query.Add("'Priority: ' + Coalesce(convert(varchar,a.Priority), ' ') + '\n' +");
                query.Add("'Status: ' + Coalesce(a.IssueStatus, ' ') + '\n' +");
                query.Add("'Contact ' + coalesce(b.Name, '') + '\n' +");
                query.Add("'Contact Phone: ' + coalesce(b.fPhone1, '') + '\n' +");
                query.Add("'Solution: ' + dbo.StripRTF(Coalesce(a.Solution,' ')) + '\n' as Summary");
            }

            query.Add(", coalesce(a.IssueStatus, ' ') as IssueStatus, a.Closed, a.OrderNumber");
            query.Add("from Inserted a left outer join Issue c on c.UID = a.UID join CustCont b on a.CustContUID = b.UID");
            query.Add("where a.UID = @p1");

            return query.ListToString();
        } // try
        catch (Exception ex)
        {
            dbglobals.writeELog(cSubSectionName, ex.Message, ex);
            throw;
        }
    }
}
