/*
 * Takes one queued message from a Service Broker queue and turns it into an SMTP mail, either a
 * plain notice or a calendar invitation. FSEmailFromQ builds a single T-SQL batch that receives
 * the message, reads fields from its XML body and SMTP settings from a database row, and selects
 * the result of a SQL send function into a MailResult column, which it then logs. SendEmail sends
 * one message to every address in a semicolon list. SendEmailEvent sends a separate copy of an
 * iCalendar request or cancel to each attendee. Both send methods report most failures as returned
 * text rather than exceptions.
 */
using System;
using System.Text;
using System.Data;
using System.Diagnostics;
using Microsoft.SqlServer.Server;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;
using System.Net.Mime;
using System.IO;

public class FSEmail
{
    /// <summary>
    /// Stored procedure that handles at most one queue message per call. The only state carried
    /// into the batch is the tag line read here; any exception is written to the error log and not
    /// rethrown.
    /// </summary>
    [SqlProcedure]
    public static void FSEmailFromQ()
    {

        List<String> SQL = new List<string>();
        DataRow dr = null;
        // If the defaults query gives no row, the tag line stays empty. Otherwise it is the stored
        // text followed by a newline.
        DataRow drDefaults = dbRoutines.GetDataRow("Select tagLine from defaults");
        string sTagLine = "";
        if (drDefaults != null)
            sTagLine = drDefaults["tagLine"].ToString()+"\n";

        string ssHeader = "fsEmail.FSEmailFromQ";
        try
        {
            // Pipe messages go back to the caller as informational output and are not part of any
            // result set.
            SqlContext.Pipe.Send("  Service Called");
            SQL.Add("DECLARE @Handle UNIQUEIDENTIFIER;");
            SQL.Add("DECLARE @MessageType SYSNAME;");
            SQL.Add("DECLARE @messageBody VARBINARY(MAX);");
            SQL.Add("DECLARE @xmlBody XML;");

            //    Receive the  message.
            SQL.Add("Receive TOP (1)");
            SQL.Add("@Handle = conversation_handle,");
            SQL.Add("@MessageType = message_type_name,");
            SQL.Add("@messageBody = message_body");
            SQL.Add("FROM [FSEmailQ];");

            //  Check whether a message was received.
            SQL.Add("IF (@MessageType = 'http://schemas.microsoft.com/SQL/ServiceBroker/EndDialog')");
            SQL.Add("BEGIN");
            SQL.Add("   END CONVERSATION @Handle;");
            SQL.Add("END");
            // On an empty queue RECEIVE assigns nothing, so @MessageType is NULL and this ELSE
            // runs with a NULL body. isEvent is then NULL, neither inner branch selects, and no
            // MailResult row is produced.
            SQL.Add("ELSE");
            SQL.Add("BEGIN");
            SQL.Add("   SELECT @xmlBody = CAST(@messageBody as xml);");
            // isEvent 0 selects a plain mail. The arguments are listed in the same order as
            // SendEmail's parameters.
            SQL.Add("   IF @xmlBody.value('(/event/isEvent)[1]','bit') = 0");
            SQL.Add("      SELECT dbo.SendEmail(");
            SQL.Add("          @xmlBody.value('(/event/subject)[1]','nvarchar(max)'),");
            // The tag line is embedded as a quoted literal in front of the summary. A stored tag
            // line "T" gives "T\n\n" followed by the summary, because a newline was already added
            // when it was read and another is added here.
            SQL.Add("          " +globals.QuotedStr(sTagLine+"\n")+"+");
            SQL.Add("          @xmlBody.value('(/event/summary)[1]','nvarchar(max)'),");
            SQL.Add("          @xmlBody.value('(/event/toName)[1]','nvarchar(max)'),");
            SQL.Add("          @xmlBody.value('(/event/toEmail)[1]','nvarchar(max)'),");
            // A fixed display-name literal fills the sender-name slot.
            SQL.Add("          'CYVOVAN EMAIL',");
            // SMTP settings come from the SMPUser row whose UID is 'ADMIN'. If there is no such
            // row, the SELECT returns no rows and no mail is sent.
            SQL.Add("          SMTP.EmailAdd ,");
            SQL.Add("          SMTP.EmailHost ,");
            // A stored port of 0 becomes 25, the standard SMTP port. Any other value is passed
            // through unchanged.
            SQL.Add("          (CASE SMTP.EmailPort");
            SQL.Add("             WHEN 0");
            SQL.Add("                THEN 25");
            SQL.Add("             ELSE ");
            SQL.Add("               SMTP.EmailPort");
            SQL.Add("           END ),");
            // This value becomes the client timeout. SmtpClient.Timeout is in milliseconds, so
            // 100000 is 100 seconds.
            SQL.Add("           100000 ,");
            SQL.Add("           Coalesce(SMTP.EmailUser,''),");
            SQL.Add("           dbo.ValidateStr(Coalesce(smtp.EmailPassword,'')),");
            // EEncrypt is cast to bit so it can fill the SSL flag.
            SQL.Add("           convert(bit,smtp.EEncrypt)) AS MailResult");
            SQL.Add("               FROM\t(SELECT * FROM SMPUser WHERE SMPUser.UID='ADMIN' ) AS SMTP");
            // isEvent 1 selects the invitation path. It passes the start, end, location, UID and
            // cancel fields as well, in the order of SendEmailEvent's parameters.
            SQL.Add("   ELSE IF @xmlBody.value('(/event/isEvent)[1]','bit') = 1");
            SQL.Add("      SELECT dbo.SendEmailEvent(");
            SQL.Add("         @xmlBody.value('(/event/start)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/end)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/subject)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/summary)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/location)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/toName)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/toEmail)[1]','nvarchar(max)'),");
            SQL.Add("        'CYVOVAN DISPATCH',");
            SQL.Add("         SMTP.EmailAdd ,");
            SQL.Add("         SMTP.EmailHost ,");
            SQL.Add("         (CASE SMTP.EmailPort");
            SQL.Add("            WHEN 0");
            SQL.Add("               THEN 25 ");
            SQL.Add("            ELSE ");
            SQL.Add("               SMTP.EmailPort");
            SQL.Add("          END ),");
            SQL.Add("         100000 ,");
            SQL.Add("         Coalesce(SMTP.EmailUser,''),");
            SQL.Add("         dbo.ValidateStr(Coalesce(smtp.EmailPassword,'')),");
            SQL.Add("         convert(bit,smtp.EEncrypt),");
            SQL.Add("         @xmlBody.value('(/event/UID)[1]','nvarchar(max)'),");
            SQL.Add("         @xmlBody.value('(/event/cancel)[1]','bit')) AS MailResult");
            SQL.Add("        FROM\t(SELECT * FROM SMPUser WHERE SMPUser.UID='ADMIN') AS SMTP");
            SQL.Add("END");
            SqlContext.Pipe.Send("  Email Called");
            // The whole batch runs as one command. The returned row's MailResult holds the text
            // produced by whichever send function ran.
            dr = dbRoutines.GetDataRow(globals.ListToString(SQL));

            // A missing row is only reported on the pipe. A row causes its MailResult text to be
            // written as a log entry.
            if (dr == null)
                SqlContext.Pipe.Send("  Null result");
            else
                dbglobals.WriteLogEntry("", "", 0, "FSEmail", "FSEmail Ouutgoing Email", "FSEmail", "Auto Email Notice", dr["MailResult"].ToString());
        }
        catch (Exception e)
        {
            dbglobals.writeELog(ssHeader, e.Message, e);
        }
    }
    /// <summary>
    /// Returns "Email Sent" on success. A bad port or a failed send returns descriptive text
    /// instead of throwing. Any other failure while preparing the message is rethrown to the
    /// caller.
    /// </summary>
    [SqlFunction]
    public static String SendEmail(String psSubject, [SqlFacet(MaxSize = -1)]String psBodyText, String psToName, String psToEmail, String psFromName, String psFromEmail, String psHost, Int32 piPort, Int32 piTimeout, String psSmtpUser, String psSmtpPassword, Boolean pbSmtpSSL)
    {
        MailMessage mMsg = new MailMessage();
        SmtpClient mClient = null;
        String sEmailSendMessage = "";
        sEmailSendMessage = "Email Sent";
        Boolean bHasHTML = false;
        MemoryStream wkbMemoryStream = null;
        byte[] baBodyText;
        try
        {
            // The body bytes are re-encoded into Windows code page 1252, so characters that page
            // lacks do not come through unchanged. A null body makes GetBytes throw, and the outer
            // catch rethrows that.
            baBodyText = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1252), Encoding.UTF8.GetBytes(psBodyText));
            // The presence of any of the three tags marks the body as HTML. For example,
            // "a\nb<br>" becomes "<html>a\nb<br></html>" for the view. The attachment bytes also
            // get each newline turned into <br>, giving "<html>a<br>b<br></html>".
            if (psBodyText.Contains("<html>") || psBodyText.Contains("<br>") || psBodyText.Contains("<br/>"))
            {
                if (!psBodyText.StartsWith("<html>"))
                    psBodyText = "<html>" + psBodyText + "</html>";
                baBodyText = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1252), Encoding.UTF8.GetBytes(psBodyText.Replace("\n", "<br>")));
                bHasHTML = true;
                wkbMemoryStream = new MemoryStream(baBodyText);
            }


            //Test email SMTP port
            try
            {
                // If the constructor throws, for example for an out-of-range port, the method
                // returns text describing the failure and never reaches the send.
                mClient = new SmtpClient(psHost, piPort);
            }
            catch (Exception w)
            {

                //Log Error
                EventLog eleLog = new EventLog("DalsaTra");
                // If the event log cannot be written, the same text is returned without the
                // CYVOVAN prefix.
                try
                {
                    eleLog.Source = "CYVOVAN Routines " + globals.GetLibVersion();
                    eleLog.WriteEntry("CYVOVAN  Failed to set port : host:" + psHost + " Port:  " + piPort.ToString() + w.Message, System.Diagnostics.EventLogEntryType.Error, 50001);
                    return "CYVOVAN  Failed to set port : host:" + psHost + " Port:  " + piPort.ToString() + w.Message;
                }
                catch (Exception) { }
                return " Failed to set port : host:" + psHost + " Port:  " + piPort.ToString() + w.Message;

            }

            //Fill Email Client with settings
            mClient.EnableSsl = pbSmtpSSL;
            mClient.Timeout = piTimeout;
            // Credentials are set even when the user and password are empty strings.
            mClient.Credentials = new NetworkCredential(psSmtpUser, psSmtpPassword);
            mClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            //Fill Email Message with settings
            mMsg.Subject = psSubject;

            // Both branches mark the message as HTML. The content itself travels in alternate
            // views, and Body is never set.
            mMsg.IsBodyHtml = true;
            if (!bHasHTML)
            {
                ContentType pPlainContentType = new ContentType("text/plain");
                pPlainContentType.MediaType = "text/plain";
                // An empty body adds no view, so the message goes out with no content part.
                if (!globals.IsEmpty(psBodyText))
                {
                    AlternateView pPlainView = AlternateView.CreateAlternateViewFromString(psBodyText, pPlainContentType);
                    mMsg.AlternateViews.Add(pPlainView);
                }
            }
            else
            {
                ContentType pHTMLContentType = new ContentType("text/html");
                pHTMLContentType.MediaType = "text/html";
                if (!globals.IsEmpty(psBodyText))
                {
                    AlternateView pPlainView = AlternateView.CreateAlternateViewFromString(psBodyText, pHTMLContentType);
                    mMsg.AlternateViews.Add(pPlainView);
                    // The HTML view carries the wrapped body with its raw newlines. The
                    // attachment, named after the subject plus ".html", carries the code-page
                    // bytes with the <br> replacements.
                    mMsg.Attachments.Add(new Attachment(wkbMemoryStream, psSubject + ".html", "text/html"));
                }
            }
            // With no sender address, From stays unset. SmtpClient.Send then throws, and the catch
            // below turns that into returned text.
            if (psFromEmail.Length > 0)
                mMsg.From = new MailAddress(psFromEmail);

            String[] strTos = psToEmail.Split(';');
            foreach (String strTo in strTos)
            {
                try
                {
                    if (strTo.Length > 0)
                        mMsg.To.Add(new MailAddress(strTo));
                }
                catch (Exception) { }
            }

            //try send methodfirst
            try
            {
                // A successful send falls through to the final return, "Email Sent". A failure is
                // turned into returned text below.
                mClient.Send(mMsg);
            }
            catch (Exception pdmError)
            {
                try
                {
                    // The result text is set before the event-log attempt, so the same message is
                    // returned whether or not logging works.
                    sEmailSendMessage = "CYVOVAN Could not send email: " + pdmError.Message;
                    EventLog eleLog = new EventLog("DalsaTra");
                    try
                    {
                        eleLog.Source = "CYVOVAN Routines " + globals.GetLibVersion();
                        eleLog.WriteEntry("CYVOVAN Could not send email: " + pdmError.Message, System.Diagnostics.EventLogEntryType.Error, 50001);
                    }
                    catch (Exception loge) { };


                    return sEmailSendMessage;
                }
                catch (Exception loge)
                {
                    sEmailSendMessage = "CYVOVAN Could not send email: " + pdmError.Message;

                    return sEmailSendMessage;
                }

            }
        }
        catch (Exception pdmError)
        {
            // Failures outside the two guarded blocks propagate to the SQL caller.
            sEmailSendMessage = pdmError.Message;
            throw pdmError;
        }
        return sEmailSendMessage;
    }
    /// <summary>
    /// Sends one invitation per semicolon-separated attendee, reusing a single MailMessage. Each
    /// copy carries a plain-text or HTML summary view plus a text/calendar view. It returns the
    /// concatenated per-attendee outcomes, and stops at the first failed send.
    /// </summary>
    [SqlFunction]
    public static String SendEmailEvent(String pdtStartDate, String pdtEndDate, String psSubject, [SqlFacet(MaxSize = -1)]String psSummary, String psLocation, String psAttendeeName, String psAttendeeEmail, String psOrganizerName, String psOrganizerEmail, String psHost, Int32 piPort, Int32 piTimeout, String psSmtpUser, String psSmtpPassword, Boolean pbSmtpSSL, String psUID, Boolean pbCancel)
    {
        // DateTime.Parse throws on unparsable text before any mail work begins. Text without an
        // offset is later treated as server local time by ToUniversalTime.
        DateTime dtStart = DateTime.Parse(pdtStartDate);
        DateTime dtEnd = DateTime.Parse(pdtEndDate);


        SmtpClient pClient = null;
        string pRes = "";

        string[] pUsers;
        String strDisplayText = "";
        String strEventText = "";
        String strICAL = "";

        Boolean bHasHTML = false;
        MemoryStream wkbMemoryStream = null;
        // A null summary makes GetBytes throw here, outside any try block. This is the first use
        // of the summary.
        byte[] baBodyText = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1252), Encoding.UTF8.GetBytes(psSummary));
        // Plain-text template with placeholders: {0} organizer name, {1} start, {2} end, {3}
        // time-zone name, {4} location, {5} summary.
        String strDTypeText = "Type:Single Meeting" + Environment.NewLine +
                            "Organizer: {0}" + Environment.NewLine +
                            "Start Time:{1}" + Environment.NewLine +
                            "End Time:{2}" + Environment.NewLine +
                            "Time Zone:{3}" + Environment.NewLine +
                            "Location: {4}" + Environment.NewLine + Environment.NewLine +
                            "*~*~*~*~*~*~*~*~*~*" + Environment.NewLine + Environment.NewLine +
                            "{5}";
        // HTML template with placeholders: {0} title (the summary), {1} organizer, {2} start, {3}
        // end, {4} time zone, {5} location, {6} summary. Any literal brace added to these
        // templates must be doubled for String.Format.
        String strQTypeText = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 3.2//EN\">" + Environment.NewLine +
                            "<HTML>" + Environment.NewLine +
                            "<HEAD>" + Environment.NewLine +
                            "<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=utf-8\">" + Environment.NewLine +
                            "<META NAME=\"Generator\" CONTENT=\"MS Exchange Server version 6.5.7652.24\">" + Environment.NewLine +
                            "<TITLE>{0}</TITLE>" + Environment.NewLine +
                            "</HEAD>" + Environment.NewLine +
                            "<BODY>" + Environment.NewLine +
                            "<!-- Converted from text/plain format -->" + Environment.NewLine + Environment.NewLine +
                            "<P><FONT SIZE=2>Type:Single Meeting<BR>" + Environment.NewLine +
                            "Organizer:{1}<BR>" + Environment.NewLine +
                            "Start Time:{2}<BR>" + Environment.NewLine +
                            "End Time:{3}<BR>" + Environment.NewLine +
                            "Time Zone:{4}<BR>" + Environment.NewLine +
                            "Location:{5}<BR>" + Environment.NewLine +
                            "<BR>" + Environment.NewLine +
                            "*~*~*~*~*~*~*~*~*~*<BR>" + Environment.NewLine +
                            "<BR>" + Environment.NewLine +
                            "{6}<BR>" + Environment.NewLine +
                            "</FONT>" + Environment.NewLine +
                            "</P>" + Environment.NewLine +
                            Environment.NewLine +
                            "</BODY>" + Environment.NewLine +
                            "</HTML>";
        // Placeholders: {0} start, {1} end, {2} location, {3} organizer name, {4} organizer email,
        // {5} braced UID, {6} summary, {7} subject, {8} current UTC time, {9} attendee. Location,
        // summary and subject are escaped as iCalendar text by ICalText. METHOD must agree with the
        // method parameter set at line 511.
        String strICLTypeText = "BEGIN:VCALENDAR" + Environment.NewLine +
                            (pbCancel ? "METHOD:CANCEL" : "METHOD:REQUEST") + Environment.NewLine +
                            "PRODID:Microsoft CDO for Microsoft Exchange" + Environment.NewLine +
                            "VERSION:2.0" + Environment.NewLine +
                            "BEGIN:VTIMEZONE" + Environment.NewLine +
                            "TZID:(GMT-06.00) Central Time (US + Canada)" + Environment.NewLine +
                            "X-MICROSOFT-CDO-TZID:11" + Environment.NewLine +
                            "BEGIN:STANDARD" + Environment.NewLine +
                            "DTSTART:16010101T020000" + Environment.NewLine +
                            "TZOFFSETFROM:-0500" + Environment.NewLine +
                            "TZOFFSETTO:-0600" + Environment.NewLine +
                            "RRULE:FREQ=YEARLY;WKST=MO;INTERVAL=1;BYMONTH=11;BYDAY=1SU" + Environment.NewLine +
                            "END:STANDARD" + Environment.NewLine +
                            "BEGIN:DAYLIGHT" + Environment.NewLine +
                            "DTSTART:16010101T020000" + Environment.NewLine +
                            "TZOFFSETFROM:-0600" + Environment.NewLine +
                            "TZOFFSETTO:-0500" + Environment.NewLine +
                            "RRULE:FREQ=YEARLY;WKST=MO;INTERVAL=1;BYMONTH=3;BYDAY=2SU" + Environment.NewLine +
                            "END:DAYLIGHT" + Environment.NewLine +
                            "END:VTIMEZONE" + Environment.NewLine +
                            "BEGIN:VEVENT" + Environment.NewLine +
                            "DTSTAMP:{8}" + Environment.NewLine +
                            "DTSTART:{0}" + Environment.NewLine +
                            "SUMMARY:{7}" + Environment.NewLine +
                            "UID:{5}" + Environment.NewLine +
                            "ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN=\"{9}\":MAILTO:{9}" + Environment.NewLine +
                            "ACTION;RSVP=TRUE;CN=\"{4}\":MAILTO:{4}" + Environment.NewLine +
                            "ORGANIZER;CN=\"{3}\":mailto:{4}" + Environment.NewLine +
                            "LOCATION:{2}" + Environment.NewLine +
                            "DTEND:{1}" + Environment.NewLine +
                            "DESCRIPTION:{6}\\N" + Environment.NewLine +
                            "SEQUENCE:1" + Environment.NewLine +
                            "PRIORITY:5" + Environment.NewLine +
                            "CLASS:" + Environment.NewLine +
                            "CREATED:{8}" + Environment.NewLine +
                            "LAST-MODIFIED:{8}" + Environment.NewLine +
                            "STATUS:CONFIRMED" + Environment.NewLine +
                            "TRANSP:OPAQUE" + Environment.NewLine +
                            "X-MICROSOFT-CDO-BUSYSTATUS:BUSY" + Environment.NewLine +
                            "X-MICROSOFT-CDO-INSTTYPE:0" + Environment.NewLine +
                            "X-MICROSOFT-CDO-INTENDEDSTATUS:BUSY" + Environment.NewLine +
                            "X-MICROSOFT-CDO-ALLDAYEVENT:FALSE" + Environment.NewLine +
                            "X-MICROSOFT-CDO-IMPORTANCE:1" + Environment.NewLine +
                            "X-MICROSOFT-CDO-OWNERAPPTID:-1" + Environment.NewLine +
                            "X-MICROSOFT-CDO-ATTENDEE-CRITICAL-CHANGE:{8}" + Environment.NewLine +
                            "X-MICROSOFT-CDO-OWNER-CRITICAL-CHANGE:{8}" + Environment.NewLine +
                            "BEGIN:VALARM" + Environment.NewLine +
                            "ACTION:DISPLAY" + Environment.NewLine +
                            "DESCRIPTION:REMINDER" + Environment.NewLine +
                            "TRIGGER;RELATED=START:-PT00H15M00S" + Environment.NewLine +
                            "END:VALARM" + Environment.NewLine +
                            "END:VEVENT" + Environment.NewLine +
                            "END:VCALENDAR" + Environment.NewLine;
        // A single message object is created once and rebuilt for every attendee inside the loop.
        MailMessage mMsg = new MailMessage();
        //Test email SMTP port
        try
        {
            // A constructor failure is returned as text, so no attendee receives anything.
            pClient = new SmtpClient(psHost, piPort);
        }
        catch (Exception pdmError)
        {
            return " Failed to set port : host:" + psHost + " Port:  " + piPort.ToString() + pdmError.Message;
        }

        // The summary is wrapped before the templates are formatted below. As a result, both text
        // views and the calendar DESCRIPTION see the <html>-wrapped form.
        if (psSummary.Contains("<html>") || psSummary.Contains("<br>") || psSummary.Contains("<br/>"))
        {
            if (!psSummary.StartsWith("<html>"))
                psSummary = "<html>" + psSummary + "</html>";
            baBodyText = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1252), Encoding.UTF8.GetBytes(psSummary.Replace("\n", "<br>")));
            bHasHTML = true;
            wkbMemoryStream = new MemoryStream(baBodyText);
        }

        if (pClient == null)
            return "Error creating Client";

        //Fill Email Client with settings
        pClient.EnableSsl = pbSmtpSSL;
        pClient.Timeout = piTimeout;
        // Credentials are attached only when a user or password is supplied. Both must be
        // non-null, because Equals is called on them; the queue batch coalesces both to ''.
        if (!psSmtpUser.Equals("") || !psSmtpPassword.Equals(""))
        {
            pClient.Credentials = new NetworkCredential(psSmtpUser, psSmtpPassword);
        }


        //Fill Email Message with settings
        mMsg.From = new MailAddress(psOrganizerEmail);
        mMsg.Subject = psSubject;
        pClient.DeliveryMethod = SmtpDeliveryMethod.Network;

        


        pUsers = psAttendeeEmail.Split(';');


        // These two texts do not depend on the attendee, so they are built once. The time-zone
        // name is the server's standard-time name.
        strDisplayText = String.Format(strDTypeText, psOrganizerName, dtStart.ToLongDateString() + " " + dtStart.ToLongTimeString(), dtEnd.ToLongDateString() + " " + dtEnd.ToLongTimeString(), TimeZone.CurrentTimeZone.StandardName, psLocation, psSummary);
        strEventText = String.Format(strQTypeText, psSummary, psOrganizerName, dtStart.ToLongDateString() + " " + dtStart.ToLongTimeString(), dtEnd.ToLongDateString() + " " + dtEnd.ToLongTimeString(), TimeZone.CurrentTimeZone.StandardName, psLocation, psSummary);
        foreach (string psUser in pUsers)
        {
           
            // Times are converted to UTC and written like 20XXMMDD then T, hours, minutes, seconds
            // and a trailing Z. In this format string, T and Z are literal characters. Each
            // attendee's address fills the ATTENDEE line.
            strICAL = String.Format(strICLTypeText, dtStart.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"), dtEnd.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"), ICalText(psLocation), psOrganizerName, psOrganizerEmail, "{" + psUID + "}", ICalText(psSummary), ICalText(psSubject), DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"), psUser);
            // iCalendar lines end in CRLF (RFC 5545) whatever the host's newline; the 7bit part is sent as it is.
            strICAL = strICAL.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // One MailMessage is reused for every attendee, so its views and attachments are
            // cleared before each rebuild.
            mMsg.AlternateViews.Clear();
            mMsg.Attachments.Clear();

            // As in SendEmail, the body travels only in views, so the HTML flag is set regardless
            // of branch.
            mMsg.IsBodyHtml = true;
            if (!bHasHTML)
            {
                ContentType pPlainContentType = new ContentType("text/plain");
                pPlainContentType.MediaType = "text/plain";
                if (!globals.IsEmpty(strDisplayText))
                {
                    AlternateView pPlainView = AlternateView.CreateAlternateViewFromString(strDisplayText, pPlainContentType);
                    mMsg.AlternateViews.Add(pPlainView);
                }
            }
            else
            {
                ContentType pHTMLContentType = new ContentType("text/html");
                pHTMLContentType.MediaType = "text/html";
                if (!globals.IsEmpty(strEventText))
                {
                    AlternateView pPlainView = AlternateView.CreateAlternateViewFromString(strEventText, pHTMLContentType);
                    mMsg.AlternateViews.Add(pPlainView);
                    // All attendees share one stream. Rewinding it lets each rebuilt attachment
                    // read the bytes from the start rather than from wherever the previous send
                    // stopped.
                    wkbMemoryStream.Position = 0;
                    mMsg.Attachments.Add(new Attachment(wkbMemoryStream, psSubject + ".html", "text/html"));
                }
            }


            // The calendar view is added after the summary view, so it is always the last
            // alternative in the message.
            ContentType pContentType = new ContentType("text/calendar");
            pContentType.Parameters.Add("method", pbCancel ? "CANCEL" : "REQUEST");
            pContentType.Parameters.Add("name", "appointment.ics");
            AlternateView pView =
            AlternateView.CreateAlternateViewFromString(strICAL, pContentType);
            pView.TransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
            mMsg.AlternateViews.Add(pView);

            // To is cleared each time so that every copy is addressed to exactly one attendee.
            mMsg.To.Clear();
            try
            {
                mMsg.To.Add(new MailAddress(psUser));
                try
                {
                    pClient.Send(mMsg);
                    pRes = pRes + " Email Event Sent to " + psUser;
                }
                catch (Exception w)
                {
                    // Once a send fails, the method returns from inside the loop, so later
                    // attendees in the list get no message.
                    pRes = pRes + " Email Event Failed Sending to " + psUser;
                    pRes = pRes + " Failed to send event email : " + w.Message;
                    //Log Error
                    try
                    {
                        // Event-log writes here go to the Application log. If logging fails, the
                        // inner catch still returns the accumulated text.
                        EventLog eleLog = new EventLog("Application");
                        eleLog.Source = "CYVOVAN Routines";
                        eleLog.WriteEntry("CYVOVAN Could not send email event: " + w.Message, System.Diagnostics.EventLogEntryType.Error, 50001);
                        return pRes;
                    }
                    catch (Exception) { pRes = pRes + " Failed to send event email : " + w.Message; return pRes; };

                }
            }
            catch (Exception u)
            {
                // An invalid address only adds a note, and the loop continues with the next
                // attendee.
                pRes = pRes + " " + psUser + " is not a valid email address";
            }
            
        }

        return pRes;
    }
    /// <summary>
    /// Escapes an iCalendar TEXT value (RFC 5545): backslash, semicolon and comma get a backslash,
    /// and a line break becomes \n. A null value gives an empty text.
    /// </summary>
    private static String ICalText(String psText)
    {
        // Backslashes are escaped first, so the backslashes added afterwards are not doubled. CRLF
        // is replaced before lone LF or CR, so it becomes a single \n. Example: "a;b,c\r\nd"
        // becomes "a\;b\,c\nd".
        return globals.GetString(psText).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
    }
}
