/*
 * Tests the back end's mail paths end to end against a real local SMTP server. Each test gets its
 * own database copy through Db and sets it up by running T-SQL that calls the mail functions
 * directly or inserts rows that set off triggers. It then reads the server's log file through
 * Delivered to see what was actually sent. Subjects and summaries carry a fresh GUID, so each test
 * finds its own messages in a log that every test and every run appends to. Side effects such as
 * RecNotes entries and changed Issue, Service or OrderTask rows are checked through the same Db
 * session.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/FSEmail.cs, FSEvents.cs, Incomingmail.cs and Issue.cs, with mail going to the local SMTP server (stubs/smtp-start.sh).</summary>
    public class EmailTests
    {
        /// <summary>
        /// Kept as a string because it is spliced into the SQL text as a numeric literal; it is
        /// 2525 unless SMTP_PORT is set.
        /// </summary>
        static readonly string Port = Environment.GetEnvironmentVariable("SMTP_PORT") ?? "2525";
        /// <summary>
        /// One log shared by all tests, so a test never counts everything in it and always searches
        /// by its own unique marker.
        /// </summary>
        static readonly string Log = Environment.GetEnvironmentVariable("SMTP_LOG") ?? "/tmp/backend-smtp.log";

        /// <summary>The messages the SMTP server printed that hold the marker.</summary>
        static string[] Delivered(string marker)
        {
            // Up to 50 passes with a 100 ms sleep between them, about 5 s in all, so a message
            // written to the log shortly after the SQL returns is still found.
            for (int i = 0; i < 50; i++)
            {
                // The whole log is reread on each pass; splitting on the end line gives one piece
                // per message, plus whatever text follows the last end line.
                string[] messages = File.ReadAllText(Log).Split("------------ END MESSAGE ------------");
                string[] found = Array.FindAll(messages, m => m.Contains(marker));
                // Returns on the first pass that finds a match; on the last pass it returns even
                // an empty array, so the caller's count assertion fails rather than Delivered
                // throwing.
                if (found.Length > 0 || i == 49) return found;
                Thread.Sleep(100);
            }
            return new string[0];
        }

        static string Send(Db db, string subject, string body, string to, string port)
        {
            return (string)db.Value($"select dbo.SendEmail('{subject}', '{body}', 'Bob', '{to}', 'Office', 'office@example.com', '127.0.0.1', {port}, 10000, '', '', 0)");
        }

        [Fact]
        public void SendEmailDeliversPlainAndHtmlAndReportsFailures()
        {
            using Db db = new Db();
            // The GUID keeps this subject unique in the shared log, so Assert.Single sees only
            // this send.
            string plain = "Plain " + Guid.NewGuid().ToString("N");
            // The recipient list has an empty entry between two semicolons; the expected To header
            // names just two addresses joined by ", ", so the empty entry must be skipped.
            Assert.Equal("Email Sent", Send(db, plain, "hello", "bob@example.com;;ann@example.com", Port));
            string[] m = Delivered("Subject: " + plain);
            Assert.Single(m);
            Assert.Contains("To: bob@example.com, ann@example.com", m[0]);
            Assert.Contains("text/plain", m[0]);
            // A body containing <br> is expected to be wrapped in html tags and attached under the
            // subject's name with ".html".
            string html = "Html-" + Guid.NewGuid().ToString("N");
            Assert.Equal("Email Sent", Send(db, html, "line1<br>line2", "bob@example.com", Port));
            m = Delivered("Subject: " + html);
            Assert.Contains("<html>line1<br>line2</html>", m[0]);
            Assert.Contains("name=" + html + ".html", m[0]);
            // Nothing listens on port 1, so delivery fails; the function still returns text with
            // this prefix rather than raising an error, which would have failed Value's Run.
            Assert.StartsWith("CYVOVAN Could not send email", Send(db, "Nobody", "x", "bob@example.com", "1"));
        }

        [Fact]
        public void SendEmailEventSendsOneInvitationPerAttendeeOrACancellation()
        {
            using Db db = new Db();
            string subject = "Visit " + Guid.NewGuid().ToString("N");
            // {0} is the semicolon-separated attendee list and {1} is the last argument: 0 sends
            // invitations and 1 a cancellation. 'T1' is expected to reappear as the calendar UID.
            string call = "select dbo.SendEmailEvent('2026-12-20 09:00', '2026-12-20 10:00', '" + subject + "', 'Fix printer', 'Main St', 'Ann', '{0}', 'Office', 'office@example.com', '127.0.0.1', " + Port + ", 10000, '', '', 0, 'T1', {1})";
            // One invitation per attendee; the result joins one space-prefixed "Email Event Sent
            // to" fragment per address, in list order.
            Assert.Equal(" Email Event Sent to ann@example.com Email Event Sent to bob@example.com", db.Value(string.Format(call, "ann@example.com;bob@example.com", 0)));
            // The cancel goes to a single attendee, so the subject now has 2 REQUEST messages plus
            // 1 CANCEL, which gives the count of 3 checked below.
            db.Value(string.Format(call, "ann@example.com", 1));
            string[] m = Delivered("Subject: " + subject);
            Assert.Equal(3, m.Length);
            Assert.Equal(2, Array.FindAll(m, x => x.Contains("METHOD:REQUEST")).Length);
            Assert.Contains("METHOD:CANCEL", Array.Find(m, x => x.Contains("METHOD:CANCEL")));
            // The event UID is the 'T1' argument wrapped in braces.
            Assert.Contains("UID:{T1}", m[0]);
            // text values are escaped in the calendar part
            string odd = "Odd " + Guid.NewGuid().ToString("N");
            // The C# "\n" puts real newlines inside the SQL literals, and the subject adds a comma
            // and a semicolon, so every character that calendar text must escape is present.
            db.Value("select dbo.SendEmailEvent('2026-12-20 09:00', '2026-12-20 10:00', '" + odd + ", front; back', 'Call Ann\nJam', 'Acme\n12 Main St, Springfield', 'Ann', 'ann@example.com', 'Office', 'office@example.com', '127.0.0.1', " + Port + ", 10000, '', '', 0, 'T1', 0)");
            m = Delivered("Subject: " + odd);
            // Commas and semicolons in the summary are expected as "\," and "\;", the iCalendar
            // text escapes.
            Assert.Contains("SUMMARY:" + odd + "\\, front\\; back", m[0]);
            // A newline in the location is expected as the two characters backslash and n.
            Assert.Contains("LOCATION:Acme\\n12 Main St\\, Springfield", m[0]);
            Assert.Contains("DESCRIPTION:Call Ann\\nJam\\N", m[0]);
        }

        [Fact]
        public void SendEmailEventGivesEachAttendeeTheHtmlAttachmentOnce()
        {
            using Db db = new Db();
            string subject = "Html-" + Guid.NewGuid().ToString("N");
            // Two attendees and an HTML body: each attendee should get a separate message with its
            // own attachment.
            db.Value("select dbo.SendEmailEvent('2026-12-20 09:00', '2026-12-20 10:00', '" + subject + "', 'line1<br>line2', 'Main St', 'Ann', 'ann@example.com;bob@example.com', 'Office', 'office@example.com', '127.0.0.1', " + Port + ", 10000, '', '', 0, 'T1', 0)");
            string[] m = Delivered("Subject: " + subject);
            Assert.Equal(2, m.Length);
            foreach (string x in m)
            {
                // Splitting on the attachment name giving exactly 2 pieces means the name occurs
                // once per message, so attachments do not pile up from one attendee to the next.
                Assert.Equal(2, x.Split("name=" + subject + ".html").Length);
                // The attachment is checked in its base64 form, since that is how it appears in
                // the raw message.
                Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("<html>line1<br>line2</html>")), x);
            }
        }

        [Fact]
        public void FSEmailInstallCreatesTheEmailObjectsOnlyWhenItsModuleIsThere()
        {
            using Db db = new Db();
            // Without the FieldScheduler row in sys.assemblies, the install must create no queue
            // and none of the three CLR objects.
            db.Run("exec dbo.FSEmailInstall");
            Assert.Equal(0, db.Value("select (select count(*) from sys.service_queues) + (select count(*) from sys.clr_objects where name in ('FSEmailFromQ', 'SendEmail', 'SendEmailEvent'))"));
            // After the assembly row is registered, the same install is run again in this session
            // and is expected to create the objects this time.
            db.Run("insert into sys.assemblies (name) values ('FieldScheduler'); exec dbo.FSEmailInstall");
            DataTable t = db.Run(@"select (select activation_procedure from sys.service_queues where name = 'FSEmailQ') as q,
                (select queue_name from sys.services where name = 'FSEmailService') as s,
                (select count(*) from sys.clr_objects where name in ('FSEmailFromQ', 'SendEmail', 'SendEmailEvent')) as c,
                (select parent_table from sys.triggers where name = 'IncEmailUpdate') as tr");
            // The queue activates FSEmailFromQ, the service sits on FSEmailQ, all three CLR
            // objects exist, and IncEmailUpdate is a trigger on incomingmail.
            Assert.Equal("FSEmailFromQ", t.Rows[0]["q"]);
            Assert.Equal("FSEmailQ", t.Rows[0]["s"]);
            Assert.Equal(3, t.Rows[0]["c"]);
            Assert.Equal("incomingmail", t.Rows[0]["tr"]);
        }

        [Fact]
        public void NewIssueQueuesANoticeThatTheQueueDeliversAndLogs()
        {
            using Db db = new Db();
            string title = "Jam " + Guid.NewGuid().ToString("N");
            // ADMIN holds the SMTP settings, which point at the local server, and
            // EmailOutgoingIssueOpen is switched on. Contact K2 has OptOut = 1. Both issues ask to
            // notify the customer, but only I1 carries the unique title.
            db.Run(@"insert into sys.assemblies (name) values ('FieldScheduler')
                insert into SMPUser (UID, Name, EmailAdd, EmailHost, EmailPort, EmailUser, EmailPassword, EEncrypt) values ('ADMIN', 'Admin', 'office@example.com', '127.0.0.1', " + Port + @", '', '', 0)
                insert into Settings (UID, Name, Value) values ('S1', 'EmailOutgoingIssueOpen', '1')
                insert into Cust (UID, Name) values ('C1', 'Acme')
                insert into CustCont (UID, CustUID, Name, Email, OptOut) values ('K1', 'C1', 'Ann', 'ann@example.com', 0), ('K2', 'C1', 'Out', 'out@example.com', 1)
                insert into Issue (UID, CustUID, CustContUID, CustName, Title, NotifyCustomer, DateIn) values ('I1', 'C1', 'K1', 'Acme', '" + title + @"', 1, getdate())
                insert into Issue (UID, CustUID, CustContUID, CustName, Title, NotifyCustomer, DateIn) values ('I2', 'C1', 'K2', 'Acme', 'opted out', 1, getdate())");
            string[] m = Delivered("Subject: Issue " + title + " has been opened");
            // Only I1's notice is searched for; it must go to Ann alone.
            Assert.Single(m);
            Assert.Contains("To: ann@example.com", m[0]);
            DataTable t = db.Run("select Source, Subject, Note from RecNotes order by Source");
            // Exactly two RecNotes rows in total, so the opted-out contact's issue logged nothing.
            // Ordered by Source, one row records the recipient and the other the send result.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("Emailed to: ann@example.com", t.Rows[0]["Subject"]);
            Assert.Equal("Email Sent", t.Rows[1]["Note"]);
            // The notice travelled through the service broker queue, and an empty queue afterwards
            // shows it was consumed.
            Assert.Equal(0, db.Value("select count(*) from sys.messages_queue"));
            // the multi-call alert for a contact whose customer is gone finds no row, and the issue stays
            db.Run(@"insert into Settings (UID, Name, Value) values ('S2', 'multiCallAlert', '1'), ('S3', 'multiCallNum', '1')
                insert into CustCont (UID, CustUID, Name) values ('K9', 'GONE', 'Gil')
                insert into Issue (UID, CustUID, CustContUID, Title, NotifyCustomer, DateIn) values ('I3', 'GONE', 'K9', 'lost', 1, getdate())");
            // Run would already have failed the test on an error; the count also confirms the
            // insert of I3 was kept.
            Assert.Equal(1, db.Value("select count(*) from Issue where UID = 'I3'"));
        }

        [Fact]
        public void NewIssueMailsItsTechnicianWithTheProduct()
        {
            using Db db = new Db();
            string title = "Tech " + Guid.NewGuid().ToString("N");
            // Unlike the other tests, this one runs FSEmailInstall explicitly after registering
            // the assembly. Technician T1 has an email address but null mail server settings, and
            // EmailOutgoingIssueTech is the setting switched on.
            db.Run(@"insert into sys.assemblies (name) values ('FieldScheduler')
                exec dbo.FSEmailInstall
                insert into SMPUser (UID, Name, EmailAdd, EmailHost, EmailPort, EmailUser, EmailPassword, EEncrypt) values ('ADMIN', 'Admin', 'office@example.com', '127.0.0.1', " + Port + @", '', '', 0), ('T1', 'Tom', 'tom@example.com', null, null, null, null, 0)
                insert into Settings (UID, Name, Value) values ('S1', 'EmailOutgoingIssueTech', '1')
                insert into Issue (UID, CustUID, CustName, Title, AssignedToUID, AssignedTo, Product, DateIn) values ('I1', 'C1', 'Acme', '" + title + @"', 'T1', 'Tom', 'Printer X', getdate())");
            string[] m = Delivered("Subject: New Issue: " + title);
            Assert.Single(m);
            Assert.Contains("To: tom@example.com", m[0]);
            // The product of the issue must appear in the logged note for the technician.
            Assert.Contains("Product: Printer X", (string)db.Value("select Note from RecNotes where Subject = 'Emailed to: tom@example.com'"));
        }

        [Fact]
        public void PublishedTaskOfAnOrderIsMailedAsAnInvitationOnce()
        {
            using Db db = new Db();
            string summary = "Cams " + Guid.NewGuid().ToString("N");
            // A published task is inserted and its Service is then updated, all in one batch. The
            // final select reads the task's publish flag and counts log lines for Tom's
            // invitation.
            DataTable t = db.Run(@"insert into sys.assemblies (name) values ('FieldScheduler')
                insert into SMPUser (UID, Name, EmailAdd, EmailHost, EmailPort, EmailUser, EmailPassword, EEncrypt) values ('ADMIN', 'Admin', 'office@example.com', '127.0.0.1', " + Port + @", '', '', 0)
                insert into SMPUser (UID, Name, UserName, EmailAdd) values ('T1', 'Tom', 'tom', 'tom@example.com')
                insert into Cust (UID, Name) values ('C1', 'Acme')
                insert into Service (UID, CustUID, CustName, Summary) values ('SV1', 'C1', 'Acme', '" + summary + @"')
                insert into OrderTask (UID, OrderUID, TechUID, Tech, StartDateTime, EndDateTime, publish) values ('OT1', 'SV1', 'T1', 'Tom', '2026-12-20 09:00', '2026-12-20 10:00', 1)
                update Service set CustName = 'Acme Inc' where UID = 'SV1'
                select publish, (select count(*) from RecNotes where Source = 'FSEmail' and Note like '%Email Event Sent to tom@example.com') as logged from OrderTask where UID = 'OT1'");
            // The publish flag is read back as cleared after sending. Together with a single log
            // line and a single delivered message, this shows the later Service update sent
            // nothing more.
            Assert.Equal(false, t.Rows[0]["publish"]);
            Assert.Equal(1, t.Rows[0]["logged"]);
            string[] m = Delivered(summary);
            Assert.Single(m);
            Assert.Contains("To: tom@example.com", m[0]);
            Assert.Contains("METHOD:REQUEST", m[0]);
            // deleting the task sends its tech a cancel
            db.Run("update Defaults set AutoPublishDispatch = 1 delete from OrderTask where UID = 'OT1'");
            Assert.Equal(1, db.Value("select count(*) from RecNotes where Subject = 'Email Sent to (Order deleted) Tom'"));
        }

        [Fact]
        public void OrderStatusChangeMailsTheRecipientsItsStatusNames()
        {
            using Db db = new Db();
            string summary = "Status " + Guid.NewGuid().ToString("N");
            // Tom is the assigned user and Sue is the taker, and the new status has AssignedTo =
            // 1. Changing the order's status is what should send the mail.
            db.Run(@"insert into sys.assemblies (name) values ('FieldScheduler')
                insert into SMPUser (UID, Name, EmailAdd, EmailHost, EmailPort, EmailUser, EmailPassword, EEncrypt) values ('ADMIN', 'Admin', 'office@example.com', '127.0.0.1', " + Port + @", '', '', 0)
                insert into SMPUser (UID, Name, UserName, EmailAdd) values ('T1', 'Tom', 'tom', 'tom@example.com'), ('T2', 'Sue', 'sue', 'sue@example.com')
                insert into OrderStatus (UID, Name, AssignedTo) values ('OS1', 'Scheduled', 1)
                insert into Cust (UID, Name) values ('C1', 'Acme')
                insert into Service (UID, CustUID, CustName, Summary, AssignedToUID, TakenByUID) values ('SV1', 'C1', 'Acme', '" + summary + @"', 'T1', 'T2')
                update Service set OrderStatusUID = 'OS1' where UID = 'SV1'");
            // A single message, to Tom, so the taker is not mailed under this status.
            string[] m = Delivered(summary);
            Assert.Single(m);
            Assert.Contains("To: tom@example.com", m[0]);
            Assert.Equal(1, db.Value("select count(*) from RecNotes where Subject = 'Emailed to: tom@example.com'"));
        }

        [Fact]
        public void IncomingMailAddsOrAppendsAnIssueAndAddsALead()
        {
            using Db db = new Db();
            // M1 opens an issue matched to C1 by account number and assigned by the name Tom. M2
            // comes from an unknown sender. M3 uses a lower-case type and issuenum 1 to append to
            // the first issue. M4 is a Sales mail that should add a lead named from RecData.
            DataTable t = db.Run(@"insert into Settings (UID, Name, Value) values ('S2', 'EmailIncomingIssue', '1')
                insert into Cust (UID, Name, AccountNumber) values ('C1', 'Acme', 'A-100')
                insert into CustCont (UID, CustUID, Name, Email) values ('K1', 'C1', 'Ann', 'ann@example.com')
                insert into SMPUser (UID, Name, UserName) values ('U1', 'Tom', 'tom')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M1', 'Issue', 'ann@example.com', 'Ann', 'Printer broken', 'It jams', '<assignedto>Tom</assignedto><accountnumber>A-100</accountnumber>')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M2', 'Issue', 'stranger@example.com', 'X', 'Spam', 'x', '')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M3', 'issue', 'ann@example.com', 'Ann', 'Re: Printer broken', 'Still jams', '<issuenum>1</issuenum>')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M4', 'Sales', 'lead@example.com', 'Lee', 'Quote', 'Need 3', '<name>Lee Corp</name><phone>5551112222</phone><contact>Lee</contact>')
                select Title, CustUID, CustContUID, AssignedTo, Problem, (select count(*) from Issue) as n, (select Name from Sales) as lead from Issue");
            DataRow r = t.Rows[0];
            // One issue in total, so M2 created none and M3 appended instead of opening a second
            // issue.
            Assert.Equal(1, r["n"]);
            Assert.Equal("Printer broken", r["Title"]);
            Assert.Equal("C1", r["CustUID"]);
            Assert.Equal("K1", r["CustContUID"]);
            // The assigned user is stored by UserName ("tom"), not by the Name given in the mail.
            Assert.Equal("tom", r["AssignedTo"]);
            // The appended body is added after a row of asterisks inside a div.
            Assert.Equal("It jams<div>*************************<br>Still jams</div>", r["Problem"]);
            Assert.Equal("Lee Corp", r["lead"]);
            // an account number of another customer links that customer's contact with the sender's email
            t = db.Run(@"insert into Cust (UID, Name, AccountNumber) values ('C2', 'Beta', 'B-200')
                insert into CustCont (UID, CustUID, Name, Email) values ('K2', 'C2', 'Ann', 'ann@example.com')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M5', 'Issue', 'ann@example.com', 'Ann', 'Scanner', 'x', '<accountnumber>B-200</accountnumber>')
                select CustUID, CustContUID from Issue where Title = 'Scanner'");
            Assert.Equal(new object[] { "C2", "K2" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void IncomingMailsInOneInsertEachReadTheirOwnData()
        {
            using Db db = new Db();
            // Both mails arrive in one multi-row insert, so the trigger must pair each inserted
            // row with its own RecData and not apply one row's values to both.
            DataTable t = db.Run(@"insert into Settings (UID, Name, Value) values ('S2', 'EmailIncomingIssue', '1')
                insert into Cust (UID, Name, AccountNumber) values ('C1', 'Acme', 'A-100'), ('C2', 'Beta', 'B-200')
                insert into CustCont (UID, CustUID, Name, Email) values ('K1', 'C1', 'Ann', 'ann@example.com'), ('K2', 'C2', 'Bob', 'bob@example.com')
                insert into SMPUser (UID, Name, UserName) values ('U1', 'Tom', 'tom')
                insert into IncomingMail (UID, Type, FromEmail, FromName, Subject, Body, RecData) values ('M1', 'Issue', 'ann@example.com', 'Ann', 'First', 'a', '<assignedto>Tom</assignedto><accountnumber>A-100</accountnumber>'),
                    ('M2', 'Issue', 'bob@example.com', 'Bob', 'Second', 'b', '<accountnumber>B-200</accountnumber>')
                select CustUID, AssignedTo from Issue order by Title");
            // Ordered by Title, "First" comes before "Second", so row 0 belongs to M1, with Acme
            // and Tom.
            Assert.Equal(new object[] { "C1", "tom" }, t.Rows[0].ItemArray);
            Assert.Equal("C2", t.Rows[1]["CustUID"]);
        }

        [Fact]
        public void ConvertIssueToOrderClosesTheIssueAndMovesItsTaskDetails()
        {
            using Db db = new Db();
            // An issue UID that does not exist returns "-1" through the output parameter.
            Assert.Equal("-1", db.Value("declare @r varchar(20); exec dbo.convertIssueToOrder 'nope', @r output; select @r"));
            // The new order's UID comes back in @r, and the join through Issue.OrderUID checks
            // that the issue now points at that order.
            DataTable t = db.Run(@"insert into Cust (UID, Name) values ('C1', 'Acme')
                insert into Issue (UID, CustUID, CustName, Title, Article, DateIn) values ('I1', 'C1', 'Acme', 'Jam', '7', getdate())
                insert into TaskDetail (UID, MasterUID) values ('TD1', 'I1'), ('TD2', 'I1')
                declare @r varchar(20); exec dbo.convertIssueToOrder 'I1', @r output
                select s.UID, s.Summary, s.RefNum, s.CustUID, i.Closed, i.OrderUID, (select count(*) from TaskDetail where MasterUID = s.UID) as moved
                from Service s join Issue i on i.OrderUID = s.UID where s.UID = @r");
            DataRow r = t.Rows[0];
            Assert.Equal("Jam", r["Summary"]);
            // The issue's Article value 7 becomes the order reference "Issue #7".
            Assert.Equal("Issue #7", r["RefNum"]);
            Assert.Equal("C1", r["CustUID"]);
            Assert.Equal(true, r["Closed"]);
            // Both TaskDetail rows now have the new order as their MasterUID.
            Assert.Equal(2, r["moved"]);
        }
    }
}
