/*
 * A SQL CLR insert trigger on IncomingMail that turns each newly inserted mail row into an issue,
 * a service or install order, or a sales lead, depending on the row's Type column. The trigger
 * reads the inserted rows, fetches each one again by UID, and hands it to AddIssue, addOrder or
 * AddLead. Each handler pulls structured fields out of the row's RecData XML with T-SQL run
 * against the Inserted pseudo-table, so these methods can only work inside the trigger's context.
 * A new record gets defaults, a linked customer and contact, and an assignee. An existing record
 * gets the mail body appended. Order and lead rows then pass through InitServiceUIDs or
 * InitSalesUIDs to turn names into UIDs before they are inserted or updated and logged. Every
 * method writes an error log entry under its own category and rethrows, so a failure surfaces to
 * the statement that inserted the mail.
 */
using System;
using Microsoft.SqlServer.Server;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Holds the trigger entry point and its static handlers. No instance state exists, and every
/// method is static.
/// </summary>
public class Incomingmail
{

    /// <summary>
    /// The trigger is bound to INSERT on IncomingMail and fires once per statement, not once per
    /// row. A multi-row insert therefore arrives here as a single call, which is why the body loops
    /// over every inserted row.
    /// </summary>
    [SqlTrigger(Name = "IncEmailUpdate", Target = "IncomingMail", Event = "FOR INSERT")]
    public static void IncEmailUpdate()
    {
        // Holds the inserted rows as returned by GetInsertedDataSet. It stays null if the action
        // is not an insert.
        DataSet db = null;
        DataRow dRow;
        // The same base name is passed to both insert helpers, so the bulk read and the per-row
        // fetch target the same table.
        string dbBaseName = "IncomingMail";
        // The trigger context is only available while SQL Server is running this trigger, and it
        // tells which action fired it.
        SqlTriggerContext tc = SqlContext.TriggerContext;
        // The category under which any exception from the dispatch loop is logged.
        string logCat = "IncomingEmail.incEmailUpdate";

        // Any exception from a handler is caught here, logged a second time under the trigger's
        // category, and then rethrown.
        try
        {
            // insert:
            if (tc.TriggerAction == TriggerAction.Insert)
            {
                // get inserted record(s):
                db = dbRoutines.GetInsertedDataSet(dbBaseName);

                // Rows are read from the DataSet table named "Table". Each row only needs to
                // supply a UID, because the full row is fetched again below.
                foreach (DataRow Row in db.Tables["Table"].Rows)
                {
                    // The row is fetched again by UID, and this fetched row is what the handlers
                    // read Type, Body, Subject, FromEmail and the other columns from.
                    dRow = dbRoutines.GetInsertedRow(Row["UID"].ToString(), dbBaseName);
                    
                    // Type is lowercased before comparing, so "ServiceOrder" goes to addOrder with
                    // isService true and "InstallOrder" with false. A Type matching none of the
                    // four values is skipped with no error and no log entry.
                    if (dRow["Type"].ToString().ToLower().Equals("issue")) AddIssue(dRow);
                    else if (dRow["Type"].ToString().ToLower().Equals("serviceorder")) addOrder(dRow, true);
                    else if (dRow["Type"].ToString().ToLower().Equals("installorder")) addOrder(dRow, false);
                    else if (dRow["Type"].ToString().ToLower().Equals("sales")) AddLead(dRow);

                }
            }

        }
        catch (Exception excep)
        {
            // The log entry records the message and the exception object before the exception
            // propagates.
            dbglobals.writeELog(logCat, excep.Message, excep);
            // Rethrowing makes the trigger, and so the inserting statement, fail instead of
            // silently dropping the mail.
            throw excep;
        }
    }

    /// <summary>
    /// This adds or updates an issue from incoming email
    /// </summary>
    /// <param name="dData"></param>
    static void AddIssue(DataRow dData)
    {

        // Holds the EmailIncomingIssue setting. When it reads 0, issue handling is turned off.
        int mailNoticeOrderProcessing;
        // Set true once a new issue is being built. It decides whether the record is inserted or
        // updated at the end, and it also gates the assignee and body fields.
        bool issueAdded = false;
        // Holds the ValidateCustEmailIssue setting, which is compared against 49 below.
        int validateAction;
        // Either the existing Issue row found by number, or a fresh row from NewRec when none is
        // found.
        DataRow dIssue;
        // Receives the AssignedTo, OrderNum and Account values extracted from the mail's XML.
        DataRow dRow = null;
        // The smpUser row whose Name matches the XML assignedto value. It is null when the value
        // is missing or has no match.
        DataRow smpUserData = null;
        // The customer row, found by account number first and by the sender contact's CustUID
        // second.
        DataRow dataRowCust = null;
        // A value of -1 means no tag line was found in the body, so the whole body is appended to
        // an existing issue.
        int tagLinenumber = -1;
        // The mail UID is quoted into the log category, so error entries can be traced back to the
        // mail row.
        string logCat = "IncomingEmail.AddIssue " + globals.QuotedStr(dData["UID"].ToString());
        try
        {
            //check global to see if we are processing orders:
            DataRow dd = dbRoutines.GetDataRow("Select autoNotify, tagLine from defaults");
            string tagLine = "";
            if (dd != null)
                tagLine = dd["tagLine"].ToString();

            // The SQL lines collected here are joined by ListToString into one batch. Later on,
            // param carries positional values for @p1 and @p2.
            List<string> cmd = new List<string>();
            List<object> param = new List<object>();
            // This setting is read before any XML is parsed, so a disabled setting costs only this
            // lookup.
            mailNoticeOrderProcessing = globals.GetInt(dbglobals.GetValueSetting("EmailIncomingIssue"));
            if (mailNoticeOrderProcessing == 0) return;
            

            //get xml record data:
            cmd.Add("declare @xmlbody XML, @OrderNum nvarchar(max), @assignedTo nvarchar(max), @Account nvarchar(max);");

            // The batch reads RecData for this mail from Inserted, then takes the first
            // /assignedto, /issuenum and /accountnumber elements as nvarchar. A missing element
            // yields NULL in that column.
            cmd.Add("select @xmlbody = a.RecData");
            cmd.Add("From Inserted a left outer join incomingMail b on a.UID = b.UID");
            cmd.Add("where a.UID = @p1");
            cmd.Add("select @assignedTo = (select @xmlbody.value('(/assignedto)[1]', 'nvarchar(max)')),");
            cmd.Add("@OrderNum = (select @xmlbody.value('(/issuenum)[1]', 'nvarchar(max)')),");
            cmd.Add("@Account = (select @xmlbody.value('(/accountnumber)[1]', 'nvarchar(max)'))");
            cmd.Add("Select @assignedTo as AssignedTo, @OrderNum as OrderNum, @Account as Account");

            // dData["UID"] is bound as @p1, so the batch reads the XML of exactly the mail being
            // handled.
            dRow = dbRoutines.getDataRow(globals.ListToString(cmd), dData["UID"]);
            smpUserData = dbRoutines.getDataRow("Select * from smpUser where Name = @p1", dRow["AssignedTo"]);

            // The Issue table is searched only when issuenum converts to a number above zero. For
            // example, "1042" looks up Article 1042, while an empty or zero value goes straight to
            // creating a new issue.
            if (globals.GetLongInt(dRow["OrderNum"].ToString()) > 0)
                dIssue = dbRoutines.getDataRow("Select * from Issue where Article = @p1", dRow["OrderNum"]);
            else
                dIssue = null;

            //see if order exists:
            if (dIssue == null)
            {
                //new order.  determine customer:
                issueAdded = true;
                

                // A new issue needs a known sender: the contact is matched on CustCont.Email. When
                // no contact matches, the else branch below returns and nothing is created.
                DataRow dataRow = dbRoutines.getDataRow("Select * from CustCont where Email = @p1", dData["FromEmail"]);

                if (dataRow != null)
                {
                    // When the setting reads 49 and the matched contact has no CustUID, the mail
                    // is dropped without creating an issue.
                    validateAction = globals.GetInt(dbglobals.GetValueSetting("ValidateCustEmailIssue"));
                    if (validateAction == 49 && globals.IsEmpty(dataRow["CustUID"].ToString()))
                        return;

                    //get dIssue:
                    dIssue = dbRoutines.NewRec("Issue", "IW");
                    // The issue number comes from the ntTechBase number sequence, not from the
                    // XML.
                    dIssue["Article"] = nextNum.getNextNum((int)globals.tNumTypes.ntTechBase);

                    // The title keeps at most 70 characters. For example, a 95-character subject
                    // is cut to its first 70. The two spellings of the subject column resolve to
                    // the same column, because DataRow column lookup is case-insensitive.
                    if (dData["subject"].ToString().Length > 70)
                        dIssue["Title"] = dData["Subject"].ToString().Substring(0, 70);
                    else
                        dIssue["Title"] = dData["Subject"];

                    // NotifyCustomer follows the defaults AutoNotify flag, so customers are
                    // notified only when that flag is set.
                    if (dd != null)
                        dIssue["NotifyCustomer"] = globals.GetBoolean(dd["AutoNotify"].ToString());
                    else
                        dIssue["NotifyCustomer"] = false;

                    dIssue["Closed"] = false;
                    // The intake time is the server's local clock at trigger time.
                    dIssue["DateIn"] = DateTime.Now;

                    // An account number in the XML takes precedence. Only when it is absent or
                    // unmatched does the lookup fall back to the sender contact's customer.
                    if (!globals.IsEmpty(dRow["Account"].ToString()))
                        dataRowCust = dbRoutines.getDataRow("Select * from cust where AccountNumber = @p1", dRow["Account"]);

                    if (dataRowCust == null)
                        dataRowCust = dbRoutines.getDataByUID("Cust", dataRow["CustUID"].ToString());                    

                    // With a customer row found, the issue takes that customer's name and UID. The
                    // contact is then chosen according to whether the sender belongs to that
                    // customer.
                    if (dataRowCust != null)
                    {
                        dIssue["CustName"] = dataRowCust["Name"];
                        dIssue["CustUID"] = dataRowCust["UID"].ToString();

                        // The sender contact's customer is compared with the customer chosen
                        // above. They differ when the XML account number points to another
                        // customer than the one the sender's email belongs to.
                        if (globals.GetString(dataRow["CustUID"].ToString()).Equals(globals.GetString(dIssue["CustUID"].ToString())))
                        {
                            //email is for the same customer record found
                            dIssue["CustContUID"] = dataRow["UID"];
                            dIssue["Contact"] = dataRow["Name"];
                        }
                        else
                        {
                            //email found for applies to a different customer record
                            param.Add(dData["FromEmail"].ToString());
                            param.Add(dIssue["CustUID"].ToString());
                            DataRow dCust = dbRoutines.getDataRow("Select * from CustCont where Email = @p1 and CustUID = @p2", param);
                            if (dCust != null)
                            {
                                // A contact with the same email exists under the chosen customer,
                                // so its UID is linked to the issue.
                                dIssue["CustContUID"] = dCust["UID"];
                                dIssue["Contact"] = dataRow["Name"];
                            }
                            else
                            {
                                // With no matching contact under that customer, the issue falls
                                // back to the customer's own ContactUID and ContactName.
                                dIssue["CustContUID"] = dataRowCust["ContactUID"];
                                dIssue["Contact"] = dataRowCust["ContactName"];

                            }
                        }
                    }
                    else
                    {
                        // No customer row was found, so the UIDs are copied straight from the
                        // sender's contact row and CustName is left unset.
                        dIssue["CustUID"] = dataRow["CustUID"].ToString();
                        dIssue["CustContUID"] = dataRow["UID"].ToString();
                        dIssue["Contact"] = dataRow["Name"];
                    }


                    // The same user is recorded as both the assignee and the taker.
                    if (smpUserData != null && issueAdded == true)
                    {
                        dIssue["AssignedToUID"] = smpUserData["UID"].ToString();
                        dIssue["AssignedTo"] = smpUserData["UserName"].ToString();
                        dIssue["TakenByUID"] = smpUserData["UID"].ToString();
                        dIssue["TakenBy"] = smpUserData["UserName"].ToString();
                    }

                    if (issueAdded)
                    {
                        dIssue["Problem"] = dData["Body"].ToString().Replace("#10", "<br>");
                        dIssue["Problem"] = dData["Body"].ToString().Replace("\n", "<br>");
                        dIssue["Problem"] = dData["Body"].ToString();
                    }
                }
                else
                    return;

            }
            else
            {
                //already exists==appended:
                if (tagLine != "")
                    tagLinenumber = globals.GetString(dData["Body"].ToString()).IndexOf(tagLine);

                // Each appended reply is wrapped in a div with a row of asterisks, after the
                // existing Problem text.
                if (tagLinenumber > -1)
                    dIssue["Problem"] = globals.GetString(dIssue["Problem"].ToString()) + "<div> *************************<br>" + globals.GetString(dData["Body"].ToString()).Substring(0, tagLinenumber) + "</div>";
                else
                    dIssue["Problem"] = globals.GetString(dIssue["Problem"].ToString()) + "<div>*************************<br>" + globals.GetString(dData["Body"].ToString()) + "</div>";
                
            }

            // The issue status is recalculated for both new and existing issues before saving, so
            // it reflects the fields set above.
            Issue.UpdateIssueStatus(dIssue, null);

            // This value marks the record as last written by the incoming mail handler.
            dIssue["WhoEdit"] = "SMEEmailHandler";

            // A new issue is inserted and then logged as created. An existing issue gets a
            // full-row update and an update log entry instead.
            if (issueAdded)
            {
                // The log entry uses the issue's CustUID and UID, which are set only once the row
                // has been filled in, so it must come after that work.
                dbRoutines.InsertRecord(dIssue, "Issue");
                dbglobals.WriteLogEntry(dIssue["CustUID"].ToString(), dIssue["UID"].ToString(),
                    (int)globals.tSubModule.tsCustIssue, "Issue Created", "Issue Generated from " + dData["FromName"].ToString(),
                    "IncEmail", "Auto Notice", dIssue["Title"].ToString());
            }
            else
            {
                 // The whole issue row is written back, including the appended Problem text.
                 dbRoutines.UpdateFullRec(dIssue, "Issue");

                 dbglobals.WriteLogEntry(dIssue["CustUID"].ToString(), dIssue["UID"].ToString(),
                    (int)globals.tSubModule.tsCustIssue, "Issue Updated", "Issue updated from " + dData["FromName"].ToString(),
                    "IncEmail", "Auto Notice", dIssue["Title"].ToString());

            }

        }
        catch (Exception excep)
        {
            // The error is logged under the AddIssue category, which names the mail UID, and then
            // rethrown up to the trigger.
            dbglobals.writeELog(logCat, excep.Message, excep);
            throw excep;
        }
    }

    //###############################################################
    //add lead
    //###############################################################
    static void AddLead(DataRow dData)
    {
        // dRow holds XML query results, dRow1 holds the contact and dRow2 holds the Sales lead.
        // This split holds throughout the method.
        DataRow dRow;
        DataRow dRow1;
        DataRow dRow2;
        // This flag decides at the end whether the Sales row is inserted or updated. It is
        // recomputed twice below.
        bool newLead = true;
        // Set only when no matching contact exists under the lead. When set, a new CustCont row is
        // built and inserted.
        bool newContact = false;
        string newsalesUID="";

        // The custdefaults row is read before the try block, so a failure here is not logged under
        // this method's category. It seeds new leads through CopyRec.
        DataRow custData = dbRoutines.GetDataRow("select * from custdefaults");

        List<string> cmd = new List<string>();
        List<object> param = new List<object>();
        string logCat = "IncomingEmail.AddLead " + globals.QuotedStr(dData["UID"].ToString());
        try
        {
            // The lead's name, phone and contact are taken from the first /name, /phone and
            // /contact elements of the mail's RecData XML.
            cmd.Add("declare @xmlbody XML, @leadName nvarchar(max), @phone nvarchar(max), @contact nvarchar(max);");

            cmd.Add("select @xmlbody = a.RecData");
            cmd.Add("From Inserted a left outer join incomingMail b on a.UID = b.UID");
            cmd.Add("where a.UID = @p1");
            cmd.Add("select @leadName = (select @xmlbody.value('(/name)[1]', 'nvarchar(max)')),");
            cmd.Add("@phone = (select @xmlbody.value('(/phone)[1]', 'nvarchar(max)')),");
            cmd.Add("@contact = (select @xmlbody.value('(/contact)[1]', 'nvarchar(max)'))");
            cmd.Add("Select @leadName as leadName, @phone as phone, @contact as contact");

            dRow = dbRoutines.getDataRow(globals.ListToString(cmd), dData["UID"]);

            string leadCompany = globals.GetString(dRow["leadName"].ToString());
            string phone = globals.GetString(dRow["phone"].ToString());
            string contact = globals.GetString(dRow["contact"].ToString());
            string leadEmail = dData["fromEmail"].ToString();

            // All three values are required. If any one of them is empty, the mail is ignored with
            // no log entry.
            if (globals.IsEmpty(leadCompany) || globals.IsEmpty(phone) || globals.IsEmpty(contact))
                return;

            // The order of these values sets @p1 to @p4: company, email, contact name and phone.
            param.Add(leadCompany);
            param.Add(leadEmail);
            param.Add(contact);
            param.Add(phone);

            //FIND LEAD AN RECORD RETURN A DATA ROW:
            #region findLead

            dRow2 = dbRoutines.getDataRow(
                "Select a.UID from Sales a, custCont b where a.Company = @p1 " +
                "and b.CustUID = a.UID and b.email = @p2  and  b.name = @p3 " +
                "and (b.phone1 = @p4 or b.phone2 = @p4 or b.phone3 = @p4 or b.phone3 = @p4 " +
                " or b.fphone1 = @p4 or b.fphone2 = @p4 or b.fphone3 = @p4 or b.fphone3 = @p4 "+
                ") ", param);
            // The match is loosened step by step: company, email, name and phone first, then
            // company, email and phone, then company, name and phone, then company and phone. The
            // phone may match any of the phone1-3 or fphone1-3 columns.
            if (dRow2 == null)
            {
                // The list is rebuilt because each query numbers its placeholders from @p1 again.
                param.Clear();    //clear
                param.Add(leadCompany);
                param.Add(leadEmail);
                param.Add(phone);
                dRow2 = dbRoutines.getDataRow(
                    "Select a.UID from Sales a, custCont b where a.Company = @p1 " +
                    "and b.CustUID = a.UID and b.email = @p2 " +
                       "and (b.phone1 = @p3 or b.phone2 = @p3 or b.phone3 = @p3 or b.phone3 = @p3 " +
                    " or b.fphone1 = @p3 or b.fphone2 = @p3 or b.fphone3 = @p3 or b.fphone3 = @p3 " +
                    ") ", param);
            }
            // The third attempt drops the email and matches on company, contact name and phone.
            if (dRow2 == null)
            {
                param.Clear();    //clear again
                param.Add(leadCompany);
                param.Add(contact);
                param.Add(phone);
                dRow2 = dbRoutines.getDataRow(
                    "Select a.UID from Sales a, custCont b where a.Company = @p1 " +
                    "and b.CustUID = a.UID and b.name = @p2 " +
                      "and (b.phone1 = @p3 or b.phone2 = @p3 or b.phone3 = @p3 or b.phone3 = @p3 " +
                    " or b.fphone1 = @p3 or b.fphone2 = @p3 or b.fphone3 = @p3 or b.fphone3 = @p3 " +
                    ") ", param);
            }
            // The fourth attempt matches on company and phone alone.
            if (dRow2 == null)
            {
                param.Clear();    //clear again
                param.Add(leadCompany);
                param.Add(phone);
                dRow2 = dbRoutines.getDataRow(
                    "Select a.UID from Sales a, custCont b where a.Company = @p1 " +
                    "and b.CustUID = a.UID and (b.phone1 = @p2 or b.phone2 = @p2 or b.phone3 = @p2 or b.phone3 = @p2 " +
                    " or b.fphone1 = @p2 or b.fphone2 = @p2 or b.fphone3 = @p2 or b.fphone3 = @p2 " +
                    ") ", param);
            }
            if (dRow2 == null)
            {
                param.Clear();    //clear again
                param.Add(leadCompany);
                param.Add(phone);
                dRow2 = dbRoutines.getDataRow(
                    "Select a.UID from Sales a, custCont b where a.Company = @p1 " +
                    "and b.CustUID = a.UID and (b.phone1 = @p2 or b.phone2 = @p2 or b.phone3 = @p2 or b.phone3 = @p2 " +
                    " or b.fphone1 = @p2 or b.fphone2 = @p2 or b.fphone3 = @p2 or b.fphone3 = @p2 " +
                    ") ", param);
            }
            #endregion

            // A lead is new when none of the queries matched.
            if (dRow2 == null) 
                newLead = true;
            else
                newLead = false;

            if (!newLead)
            {

                // The search returned only a UID, so the full Sales row is loaded to be updated.
                newsalesUID = globals.GetString(dRow2["UID"].ToString());
                dRow2 = dbRoutines.getDataByUID("Sales", newsalesUID);
                //previous lead found, so update it:
            }

            // If the full row cannot be loaded, the mail is treated as a new lead.
            newLead = dRow2 == null;

            if (dRow2 == null)
            {
                // A new Sales row is created. When custdefaults exists, its values are copied onto
                // the row before the mail's fields are applied.
                dRow2 = dbRoutines.NewRec("Sales", "IN");
                if (custData != null)
                    dbRoutines.CopyRec(custData, dRow2);
            }

            // The contact is looked up by name and phone under this lead's UID only. For a freshly
            // created lead, this UID is new, so a new contact always follows.
            param.Clear();    //clear again
            param.Add(contact);
            param.Add(phone);
            param.Add(globals.GetString(dRow2["UID"].ToString()));  //sales uid
            dRow1 = dbRoutines.getDataRow(
                "select * from custCont b where b.name = @p1 and (b.phone1 = @p2 or b.phone2 = @p2 or b.phone3 = @p2 or b.phone3 = @p2" +
                " or b.fphone1 = @p2 or b.fphone2 = @p2 or b.fphone3 = @p2 or b.fphone3 = @p2 " +
                ")  and b.CustUID = @p3",
                param);

            if (dRow1 == null) newContact = true;

            // The new contact is linked to the lead. The phone goes into FPhone1 with the "Sales
            // Contact" label, and the sender's address becomes the Email.
            if (newContact)
            {
                dRow1 = dbRoutines.NewRec("CustCont", "IN");
                dRow1["CustUID"] = dRow2["UID"];
                dRow1["Name"] = contact;
                dRow1["FPhone1"] = phone;
                dRow1["PhoneLbl1"] = "Sales Contact";
                dRow1["Email"] = dData["FromEmail"].ToString();
                dRow1["WhoEdit"] = "Email2DB";
            }

            // The lead's header fields are taken from the contact. For an existing contact, FPhone
            // comes from its stored FPhone1 rather than from the mail.
            dRow2["Company"] = leadCompany;
            dRow2["ContactUID"] = dRow1["UID"];
            dRow2["Contact"] = dRow1["Name"];
            dRow2["FPhone"] = dRow1["FPhone1"];

            // Created is stamped only on new leads, so an update keeps the original date.
            if (newLead) dRow2["Created"] = DateTime.Now;

            // Any lead touched by a mail is reopened.
            dRow2["Closed"] = false;
            dRow2["WhoEdit"] = "Email2DB";

            // Each Sales column is filled from an XML element with the same name in lowercase, so
            // a column "Address1" reads /address1. leadCompany is reused here to hold the column
            // name, so it no longer holds the company after this loop.
            for (int i = 0; i <= dRow2.Table.Columns.Count - 1; i++)
            {
                leadCompany = dRow2.Table.Columns[i].ColumnName;

                // Key and system columns are never taken from the XML: recuid, edittimestamp,
                // pngsignature and uid.
                if (leadCompany.ToLower() != "recuid" && leadCompany.ToLower() != "edittimestamp" && leadCompany.ToLower() != "pngsignature" && leadCompany.ToLower() != "uid")
                {
                    bool isItOk = true;
                    // On an existing lead, the assignment and taker columns are protected, so a
                    // mail cannot reassign the lead.
                    if (!newLead)
                    {
                        if (leadCompany.ToLower() == "assignedto" || leadCompany.ToLower() == "assignedtouid" || leadCompany.ToLower() == "takenby" || leadCompany.ToLower() == "takenbyuid")
                            isItOk = false;
                    }

                    if (isItOk)
                    {
                        cmd.Clear();
                        cmd.Add("declare @xmlbody XML, @aValue nvarchar(max)");

                        cmd.Add("select @xmlbody = a.RecData");
                        cmd.Add("From Inserted a left outer join incomingMail b on a.UID = b.UID");
                        cmd.Add("where a.UID = @p1");
                        // The column name is placed into the XPath, and each column costs a
                        // separate query.
                        cmd.Add("select @aValue = (select @xmlbody.value('(/" + leadCompany.ToLower() + ")[1]', 'nvarchar(max)'))");

                        cmd.Add("Select @aValue as aValue");

                        dRow = dbRoutines.getDataRow(globals.ListToString(cmd), dData["UID"]);

                        // Only non-empty values overwrite the row, so a missing or empty element
                        // keeps whatever was set before.
                        if (dRow != null)
                            if (!globals.IsEmpty(dRow["aValue"].ToString()))
                                dRow2[leadCompany] = dRow["aValue"];
                    }
                }
            }

            // Name columns filled from the XML are turned into their UIDs before the address is
            // formatted and the row is saved.
            InitSalesUIDs(dRow2);

           //conmvert to single line addy'
            dbglobals.FormatSalesAddresses(dRow2);

            // A new contact is logged and inserted before the lead is inserted or updated.
            if (newContact)
                if (dRow1 != null)
                {
                    //-----------------------------------
                    dbglobals.WriteLogEntry(dRow2["UID"].ToString(), dRow2["UID"].ToString(),
                        (int)globals.tSubModule.tsLeads, "Contact Created", " Generated from " + dRow1["Name"].ToString(),
                        "IncEmail", "Auto Notice", dData["Body"].ToString());

                    //-----------------------------------
                    dbRoutines.InsertRecord(dRow1, "CustCont");

                }

            // A new lead is logged as created and inserted. An existing lead is logged as updated
            // and written back in full.
            if (newLead)
            {
                dbglobals.WriteLogEntry(dRow2["UID"].ToString(), dRow2["UID"].ToString(),
                    (int)globals.tSubModule.tsLeads, "Lead Created", " Lead Generated from " + dData["FromEmail"].ToString(),
                    "IncEmail", "Auto Notice", dData["Body"].ToString());
                //--------------------------------------
                dbRoutines.InsertRecord(dRow2, "Sales");
            }
            else
            {
                // The update log entry carries the whole mail body as its detail.
                dbglobals.WriteLogEntry(dRow2["UID"].ToString(), dRow2["UID"].ToString(),
                    (int)globals.tSubModule.tsLeads, "Lead Updated", " Lead Update from " + dData["FromEmail"].ToString(),
                    "IncEmail", "Auto Notice", dData["Body"].ToString());
                //--------------------------------------
                dbRoutines.UpdateFullRec(dRow2, "Sales");

            }


        }
        catch (Exception excep)
        {
            // The error is logged under the AddLead category, which names the mail UID, and then
            // rethrown up to the trigger.
            dbglobals.writeELog(logCat, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// isService chooses the table: true uses Service and false uses Install. The table name is
    /// also used as the label in log text.
    /// </summary>
    static void addOrder(DataRow dData, bool isService)
    {
        // Holds the EmailIncomingServiceOrder setting, which turns mail handling on or off for
        // service and install orders alike.
        int mailNoticeOrderProcessing;
        // Holds the first XML query result and is later reused for each column's overlay query.
        DataRow tmpData = null;
        // The sender's contact. It is assigned only on the new-order path, and the final branch
        // tests it.
        DataRow dataRow = null;
        DataRow smpUserData = null;
        DataRow dataRowCust = null;
        // Either the existing order found by number, or the new row being built.
        DataRow oldRow = null;
        // The customer row, found by account number or through the contact's CustUID.
        DataRow dRow = null;
        List<object> param = new List<object>();
        // The mail UID is quoted into the log category, so error entries can be traced back to the
        // mail row.
        string logCat = "IncomingEmail.addOrder " + globals.QuotedStr(dData["UID"].ToString());
        try
        {
            // The defaults row supplies the order priority for new orders and the tag line for
            // appended replies.
            DataRow dd = dbRoutines.GetDataRow("select orderpriority, tagLine from defaults");
            string tagLine = "";

            if (dd != null)
                tagLine = dd["tagLine"].ToString();

            // dSet is both the table queried and written and the word used in log messages.
            string dSet = "Service";
            if (!isService) dSet = "Install";

            // A value of -1 means no tag line was found, so the whole body is appended and logged.
            int tagLinenumber = -1;
            bool isOrderAdd = false;
            int validateAction;
            string colName;


            List<string> cmd = new List<string>();
            //check global to see if we are processing orders:
            mailNoticeOrderProcessing = globals.GetInt(dbglobals.GetValueSetting("EmailIncomingServiceOrder"));
            // When the setting reads 0, order handling is turned off and nothing is read from the
            // XML.
            if (mailNoticeOrderProcessing == 0) return;


            //get xml record data:
            cmd.Add("declare @xmlbody XML, @OrderNum nvarchar(max), @assignedTo nvarchar(max), @Account nvarchar(max);");

            // The batch extracts /assignedto, /ordernum and /accountnumber from this mail's
            // RecData. A missing element yields NULL.
            cmd.Add("select @xmlbody = a.RecData");
            cmd.Add("From Inserted a left outer join incomingMail b on a.UID = b.UID");
            cmd.Add("where a.UID = @p1");
            cmd.Add("select @assignedTo = (select @xmlbody.value('(/assignedto)[1]', 'nvarchar(max)')),");
            cmd.Add("@OrderNum = (select @xmlbody.value('(/ordernum)[1]', 'nvarchar(max)')),");
            cmd.Add("@Account = (select @xmlbody.value('(/accountnumber)[1]', 'nvarchar(max)'))");
            cmd.Add("Select @assignedTo as AssignedTo, @OrderNum as OrderNum, @Account as Account");


            // The mail UID is bound as @p1 for the XML batch.
            tmpData = dbRoutines.getDataRow(globals.ListToString(cmd), dData["UID"]);
            // The assignee is matched on smpUser.Name. When nothing matches, no assignee is set
            // here.
            smpUserData = dbRoutines.getDataRow("Select * from smpUser where Name = @p1", tmpData["AssignedTo"]);
            // The existing order is searched in the chosen table by its Ordernumber.
            oldRow = dbRoutines.getDataRow("Select * from " + dSet + " where Ordernumber = @p1", tmpData["OrderNum"]);

            //see if new order:
            if (oldRow == null)
            {
                //new order.  determine customer:
                dataRow = dbRoutines.getDataRow("Select * from CustCont where Email = @p1", dData["FromEmail"]);

                // A new order needs a sender found in CustCont. Otherwise the method returns from
                // the else branch below.
                if (dataRow != null)
                {

                    // When this setting reads 49 and the sender contact has no CustUID, the mail
                    // is dropped.
                    validateAction = globals.GetInt(dbglobals.GetValueSetting("ValidateCustEmailOrder"));
                    if (validateAction == 49 && globals.IsEmpty(dataRow["CustUID"].ToString()))
                        return;

                    isOrderAdd = true;
                
                    // A fresh row is created in the Service or Install table.
                    oldRow = dbRoutines.NewRec(dSet, "IW");

                    // An XML account number takes precedence, with the contact's customer as the
                    // fallback.
                    if (!globals.IsEmpty(tmpData["Account"].ToString()))
                        dRow = dbRoutines.getDataRow("Select * from cust where AccountNumber = @p1", tmpData["Account"]);

                    if (dRow == null)
                        dRow = dbRoutines.getDataByUID("Cust", dataRow["CustUID"].ToString());

                    // Customer columns are copied onto the order first. TaxExempt, CustName and
                    // CustUID are then set explicitly, with TaxExempt taken from QBNonTaxed.
                    if (dRow != null)
                    {
                        //found from the email or from the service order as account number
                        dbRoutines.CopyRec(dRow, oldRow);
                        oldRow["TaxExempt"] = dRow["QBNonTaxed"];
                        oldRow["CustName"] = dRow["Name"];
                        oldRow["CustUID"] = dRow["UID"].ToString();

                        // The sender is used as the contact only when the sender belongs to the
                        // chosen customer.
                        if (globals.GetString(dataRow["CustUID"].ToString()).Equals(globals.GetString(oldRow["CustUID"].ToString())))
                        {
                            //email is for the same customer record found
                            oldRow["ContactUID"] = dataRow["UID"];
                            oldRow["Contact"] = dataRow["Name"];
                        }
                        else
                        {
                            //email found for applies to a different customer record
                            param.Add(dData["FromEmail"].ToString());
                            param.Add(oldRow["CustUID"].ToString());
                            dataRowCust = dbRoutines.getDataRow("Select * from CustCont where Email = @p1 and CustUID = @p2", param);
                            if (dataRowCust != null)
                            {
                                oldRow["ContactUID"] = dataRowCust["UID"];
                                oldRow["Contact"] = dataRow["Name"];
                            }
                        }
                    }
                    else
                    {
                        // No customer row was found, so the UIDs are copied from the sender's
                        // contact row.
                        oldRow["CustUID"] = dataRow["CustUID"].ToString();
                        oldRow["ContactUID"] = dataRow["UID"].ToString();
                        oldRow["Contact"] = dataRow["Name"];
                    }

                    // The intake time is the server's local clock.
                    oldRow["DateTimeIn"] = DateTime.Now;
                   

                    // The same user is recorded as both the assignee and the taker.
                    if (smpUserData != null && isOrderAdd == true)
                    {
                        oldRow["AssignedToUID"] = smpUserData["UID"].ToString();
                        oldRow["AssignedTo"] = smpUserData["UserName"].ToString();
                        oldRow["TakenByUID"] = smpUserData["UID"].ToString();
                        oldRow["TakenBy"] = smpUserData["UserName"].ToString();
                    }

                   

                    // An ordernum of zero or one that does not convert to a number draws the next
                    // ntService number, for install orders too. Otherwise the given number is
                    // used, so XML ordernum 5531 with no existing order creates order 5531.
                    if (globals.GetLongInt(tmpData["OrderNum"].ToString()) == 0) 
                        oldRow["OrderNumber"] = nextNum.getNextNum((int)globals.tNumTypes.ntService);
                    else
                        oldRow["OrderNumber"] = globals.GetLongInt(tmpData["OrderNum"].ToString());

                    // The Email column takes the mail's ToName value.
                    oldRow["Email"] = dData["ToName"].ToString();
                    // The full body, with no tag-line trimming, becomes the request text of a new
                    // order.
                    oldRow["ServReq"] = dData["Body"].ToString();

                    // The summary keeps at most 200 characters of the subject.
                    if (dData["subject"].ToString().Length > 200)
                        oldRow["Summary"] = dData["Subject"].ToString().Substring(0, 200);
                    else
                        oldRow["Summary"] = dData["Subject"];

                    // Priority is set only when the defaults row exists.
                    if (dd != null)
                        oldRow["Priority"] = globals.GetInt(dd["OrderPriority"].ToString());
                }
                else
                    return;

            }
            else
            {
                //already exists==appended:
                if (tagLine != "")
                    tagLinenumber = globals.GetString(dData["Body"].ToString()).IndexOf(tagLine);

                // Each reply is wrapped in a separator div and added after the existing ServReq
                // text.
                if (tagLinenumber > -1)
                    oldRow["ServReq"] = globals.GetString(oldRow["ServReq"].ToString()) + "<div>*************************<br>" + globals.GetString(dData["Body"].ToString()).Substring(0, tagLinenumber) + "</div>";
                else
                    oldRow["ServReq"] = globals.GetString(oldRow["ServReq"].ToString()) + "<div>*************************<br>" + globals.GetString(dData["Body"].ToString()) + "</div>";

            }

            
            // Closed and WhoEdit are set on new and existing orders alike, so any mail reopens the
            // order.
            oldRow["Closed"] = false;
            oldRow["WhoEdit"] = "Email2DB";

            //now go through to possibly overwrite data from the supplied XML source:
            for (int i = 0; i <= oldRow.Table.Columns.Count - 1; i++)
            {
                // As with leads, each column reads the XML element named after it in lowercase,
                // and only non-empty values overwrite.
                colName = oldRow.Table.Columns[i].ColumnName;

                // Key and system columns are never taken from the XML.
                if (colName.ToLower() !="recuid" && colName.ToLower() != "edittimestamp" && colName.ToLower() != "pngsignature" && colName.ToLower() != "uid")
                {
                    bool isItOk = true;
                    // On an existing order, the assignment and taker columns are protected from
                    // the XML.
                    if (!isOrderAdd)
                    {
                        if (colName.ToLower() == "assignedto" || colName.ToLower() == "assignedtouid" || colName.ToLower() == "takenby" || colName.ToLower() == "takenbyuid")
                            isItOk = false;
                    }

                    if (isItOk)
                    {
                        cmd.Clear();
                        cmd.Add("declare @xmlbody XML, @aValue nvarchar(max)");

                        cmd.Add("select @xmlbody = a.RecData");
                        cmd.Add("From Inserted a left outer join incomingMail b on a.UID = b.UID");
                        cmd.Add("where a.UID = @p1");
                        // The XPath is built from the column name, and each column costs a
                        // separate query.
                        cmd.Add("select @aValue = (select @xmlbody.value('(/" + colName.ToLower() + ")[1]', 'nvarchar(max)'))");

                        cmd.Add("Select @aValue as aValue");

                        // tmpData is reused for this column's result, replacing the earlier
                        // AssignedTo, OrderNum and Account row.
                        tmpData = dbRoutines.getDataRow(globals.ListToString(cmd), dData["UID"]);

                        if (tmpData != null)
                            if (!globals.IsEmpty(tmpData["aValue"].ToString()))
                                oldRow[colName] = tmpData["aValue"];
                    }
                }
            }

            // Name columns, including ones overlaid from the XML, are resolved to UIDs and totals
            // are recalculated before saving.
            InitServiceUIDs(oldRow);

            // dataRow is assigned only on the new-order path, so a new order is logged with the
            // contact's name, and a reply to an existing order reaches the else branch and is
            // logged with the sender address.
            if (dataRow != null)
            {
                if (isOrderAdd)
                {
                    //-----------------------------------
                    dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                        (int)globals.tSubModule.tsService, "Order Created", dSet + " Order Generated from " + dataRow["Name"].ToString(),
                        "IncEmail", "Auto Notice", dData["Body"].ToString());
                    //--------------------------------------
                    dbRoutines.InsertRecord(oldRow, dSet);
                }
                else
                {
                  
                    if (tagLinenumber == -1)
                        dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                       (int)globals.tSubModule.tsService, "Order Update", dSet + " Order Updated from " + dataRow["Name"].ToString(),
                       "IncEmail", "Auto Notice", dData["Body"].ToString()); 
                    else
                        dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                        (int)globals.tSubModule.tsService, "Order Update", dSet + " Order Updated from " + dataRow["Name"].ToString(),
                        "IncEmail", "Auto Notice", globals.GetString(dData["Body"].ToString()).Substring(0, tagLinenumber));
                   
                    //--------------------------------------
                    dbRoutines.UpdateFullRec(oldRow, dSet);
                              
                }
            }
            else 
            {
                //THE CUST/EMAIL DID NOT EXIST ON A DATAROW

                if (isOrderAdd)
                {
                    //-----------------------------------
                    dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                        (int)globals.tSubModule.tsService, "Order Created", dSet + " Order Generated from " + dData["FromEmail"].ToString(),
                        "IncEmail", "Auto Notice", dData["Body"].ToString());
                    //--------------------------------------
                    dbRoutines.InsertRecord(oldRow, "Service");
                }
                else
                {
                    // When a tag line was found, only the text before it is logged, which matches
                    // what was appended to ServReq.
                    if (tagLinenumber == -1)
                          dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                       (int)globals.tSubModule.tsService, "Order Update", dSet + " Order Updated from " + dData["FromEmail"].ToString(),
                         "IncEmail", "Auto Notice", dData["Body"].ToString()); 
                    else
                    dbglobals.WriteLogEntry(oldRow["CustUID"].ToString(), oldRow["UID"].ToString(),
                    (int)globals.tSubModule.tsService, "Order Update", dSet + " Order Updated from " + dData["FromEmail"].ToString(),
                      "IncEmail", "Auto Notice", globals.GetString(dData["Body"].ToString()).Substring(0, tagLinenumber));
                   
                    //--------------------------------------
                    dbRoutines.UpdateFullRec(oldRow, dSet);
                                                  
                }
            }

        }
        catch (Exception excep)
        {
            // The error is logged under the addOrder category, which names the mail UID, and then
            // rethrown up to the trigger.
            dbglobals.writeELog(logCat, excep.Message, excep);
            throw excep;
        }


    }

    /// <summary>
    /// does most of the follow-up initialization for uids that a web order gives only names of the data
    /// </summary>
    /// <param name="dRow"></param>

    static void InitServiceUIDs(DataRow dRow)
    {
        // These three lists run in parallel. Index k pairs a display column with its UID column
        // and the table that resolves the name, so entries must be added to all three together.
        List<string> cols = new List<string>();
        List<string> colsRef = new List<string>();
        List<string> colsTables = new List<string>();
        string aUid;
        // The category names the order's UID for error entries.
        string logCat = "IncomingEmail.initServiceUIDs " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            // RequestedBy is resolved among contacts. The user columns that follow resolve in
            // SMPUser.
            cols.Add("RequestedBy");
            colsRef.Add("RequestedByUID");
            colsTables.Add("CustCont");

            cols.Add("SalesPerson");
            colsRef.Add("SalesPersonUID");
            colsTables.Add("SMPUser");

            cols.Add("TakenBy");
            colsRef.Add("TakenByUID");
            colsTables.Add("SMPUser");

            cols.Add("ClosedBy");
            colsRef.Add("ClosedByUID");
            colsTables.Add("SMPUser");

            cols.Add("Terms");
            colsRef.Add("TermUID");
            colsTables.Add("Terms");

            cols.Add("BillingStat");
            colsRef.Add("BillingStatUID");
            colsTables.Add("BillStat");

            cols.Add("ServiceCode");
            colsRef.Add("ServiceCodeUID");
            colsTables.Add("Code");


            cols.Add("OrderStatus");
            colsRef.Add("OrderStatusUID");
            colsTables.Add("OrderStatus");


            cols.Add("Zone");
            colsRef.Add("ZoneUID");
            colsTables.Add("Zones");


            cols.Add("SLACategory");
            colsRef.Add("SLACatUID");
            colsTables.Add("SLACategory");

            cols.Add("FixedLaborItem");
            colsRef.Add("FixedLaborItemUID");
            colsTables.Add("ServiceItem");

            cols.Add("FixedMatItem");
            colsRef.Add("FixedMatItemUID");
            colsTables.Add("Inventory");

            cols.Add("FixedServiceItem");
            colsRef.Add("FixedServiceItemUID");
            colsTables.Add("ServiceItem");

            // A customer is resolved from CustName only when no CustUID has been set yet, so an
            // existing link is never replaced.
            if (globals.IsEmpty(dRow["CustUID"].ToString()))
            {
                //try to lookup cust uid based on custname:
                cols.Add("CustName");
                colsRef.Add("CustUID");
                colsTables.Add("Cust");

            }

            cols.Add("Class");
            colsRef.Add("ClassUID");
            colsTables.Add("Classes");


            cols.Add("PriceBook");
            colsRef.Add("PriceBookUID");
            colsTables.Add("PriceBook");

            cols.Add("CertCode");
            colsRef.Add("CertCodeUID");
            colsTables.Add("CertCode");

            // Each triple is resolved by UpdateUIDValues, in list order.
            for (int k = 0; k < cols.Count; k++)
                dbglobals.UpdateUIDValues(dRow, cols[k], colsRef[k], colsTables[k]);

            cols.Add("TaxGroupUID");    //already lookedup!
            // The tax group name is tried in TaxGroup first and then in TaxCodes. TaxGroupUID is
            // always overwritten with the result, which is empty when the first lookup fails and
            // the second also returns empty.
            aUid = dbglobals.GetUIDByName("TaxGroup", dRow["TaxGroup"].ToString());
            if (aUid == "")
                aUid = dbglobals.GetUIDByName("TaxCodes", dRow["TaxGroup"].ToString());
            dRow["TaxGroupUID"] = aUid;


            cols.Add("AssignedToUID");    //already lookedup!
            // The assignee name is tried among users first and then among vendors. This replaces
            // the AssignedToUID that addOrder set from smpUser.
            aUid = dbglobals.GetUIDByName("SMPUser", dRow["AssignedTo"].ToString());
            if (aUid == "")
                aUid = dbglobals.GetUIDByName("Vendor", dRow["AssignedTo"].ToString());
            dRow["AssignedToUID"] = aUid;

            cols.Add("Tech1UID");    //already lookedup!
            // The first technician is resolved like the assignee: users first, then vendors.
            aUid = dbglobals.GetUIDByName("SMPUser", dRow["Tech1"].ToString());
            if (aUid == "")
                aUid = dbglobals.GetUIDByName("Vendor", dRow["Tech1"].ToString());
            dRow["Tech1UID"] = aUid;

            cols.Add("Tech2UID");    //already lookedup!
            // The second technician is resolved the same way.
            aUid = dbglobals.GetUIDByName("SMPUser", dRow["Tech2"].ToString());
            if (aUid == "")
                aUid = dbglobals.GetUIDByName("Vendor", dRow["Tech2"].ToString());
            dRow["Tech2UID"] = aUid;

            // The full class name depends on the ClassUID resolved in the loop above, so it must
            // run after that loop.
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            cols.Add("FullClassName");    //already lookedup!

            //other important tasks:
            Order.SetTotals(dRow, null, true, false, false);



        }
        catch (Exception excep)
        {
            // The error is logged under this method's category and rethrown to addOrder.
            dbglobals.writeELog(logCat, excep.Message, excep);
            throw excep;
        }
    }

    /// <summary>
    /// does most of the follow-up initialization for uids that a web order gives only names of the data
    /// </summary>
    /// <param name="dRow"></param>
    static void InitSalesUIDs(DataRow dRow)
    {
        // The same parallel-list scheme as InitServiceUIDs, here over Sales columns.
        List<string> cols = new List<string>();
        List<string> colsRef = new List<string>();
        List<string> colsTables = new List<string>();
        string aUid;
        // The category names the lead's UID for error entries.
        string logCat = "IncomingEmail.initSalesUIDs " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {

            cols.Add("SalesPerson");
            colsRef.Add("SalesPersonUID");
            colsTables.Add("SMPUser");

            cols.Add("Salesstage");
            colsRef.Add("SalesStageUID");
            colsTables.Add("SalesStages");

            // On leads, the assignee resolves only through SMPUser, with no vendor fallback.
            cols.Add("AssignedTo");
            colsRef.Add("AssignedToUID");
            colsTables.Add("SMPUser");

            cols.Add("SMPSystem");
            colsRef.Add("SMPSystemUID");
            colsTables.Add("SMPSystem");

            cols.Add("BusinessType");
            colsRef.Add("BusinessTypeUID");
            colsTables.Add("BusType");

            cols.Add("ClosedBy");
            colsRef.Add("ClosedByUID");
            colsTables.Add("SMPUser");

            cols.Add("Terms");
            colsRef.Add("TermUID");
            colsTables.Add("Terms");

            cols.Add("Zone");
            colsRef.Add("ZoneUID");
            colsTables.Add("Zones");

            cols.Add("Class");
            colsRef.Add("ClassUID");
            colsTables.Add("Classes");

            cols.Add("PriceBook");
            colsRef.Add("PriceBookUID");
            colsTables.Add("PriceBook");

            // LeadSource fills SourceUID, a column whose name does not follow the usual
            // name-plus-UID pattern.
            cols.Add("LeadSource");
            colsRef.Add("SourceUID");
            colsTables.Add("LeadSource");

            cols.Add("CertCode");
            colsRef.Add("CertCodeUID");
            colsTables.Add("CertCode");

            // The billing contact is resolved among CustCont rows.
            cols.Add("BillContact");
            colsRef.Add("BillContactUID");
            colsTables.Add("CustCont");
          

            // Each triple is resolved by UpdateUIDValues, in list order.
            for (int k = 0; k < cols.Count; k++)
                dbglobals.UpdateUIDValues(dRow, cols[k], colsRef[k], colsTables[k]);

            cols.Add("TaxGroupUID");    //already lookedup!
            // The tax group name is tried in TaxGroup first and then in TaxCodes, and the result
            // always replaces TaxGroupUID.
            aUid = dbglobals.GetUIDByName("TaxGroup", dRow["TaxGroup"].ToString());
            if (aUid =="")
                aUid = dbglobals.GetUIDByName("TaxCodes", dRow["TaxGroup"].ToString());
            dRow["TaxGroupUID"] = aUid;


            // This uses the ClassUID resolved in the loop, so the loop must come first.
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            cols.Add("FullClassName");    //already lookedup!



        }
        catch (Exception excep)
        {
            // The error is logged under this method's category and rethrown to AddLead.
            dbglobals.writeELog(logCat, excep.Message, excep);
            throw excep;
        }
    }



};
