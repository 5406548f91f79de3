/*
 * Tests the mobile web-service stored procedures: starting and stopping task timers, changing
 * order status, writing JSON rows with wsToData, creating customers and orders, listing screen
 * tabs and fields, changing line quantities, running parameterised queries and checking time-sheet
 * edit rights. Each test starts from Setup through Open, sometimes adding the Screens or Lines
 * rows. It then runs a T-SQL batch that declares the output variables from D, calls a procedure
 * and selects those variables back so they can be asserted. Several tests take a procedure's JSON
 * answer, parse and edit it with Newtonsoft, escape it with Q and pass it to wsToData, checking
 * that the rows round-trip.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/wsCalls.cs: the mobile web-service procedures, with src/JSONData.cs and fastJSON.</summary>
    public class WsCallsTests
    {
        // A tech T1 (user name tom, employee ID E100, web password pw1) in group G1 (service access level 5),
        // a customer C1 with service order S1 in status Open, and the System note type.
        const string Setup = @"insert into UserGroups (UID, admin, CF_Service, tsManager) values ('G1',0,5,0), ('GM',0,5,1)
            insert into SMPUser (UID, Name, UserName, empID, webPass, IsActive, IsTech, UserGroupUID) values ('T1','Tom Tech','tom','E100','pw1',1,1,'G1')
            insert into Cust (UID, Name) values ('C1','Acme')
            insert into OrderStatus (UID, Name, defaultNew) values ('OS1','Open',1), ('OS2','In Progress',0)
            insert into NoteType (UID, Name) values ('NT1','System')
            insert into Service (UID, CustUID, CustName, OrderNumber, OrderStatusUID) values ('S1','C1','Acme',100,'OS1')";
        // Screens for service orders: tab H1 (Site) with fields Gate (tech screen only), Floors and Alarm (access 9,
        // above the group's 5); admin tab H2 with Floors. cService is the custom field table the tabs show.
        const string Screens = @"create table cService (UID varchar(20) not null primary key, MasterUID varchar(20) null, Gate varchar(50) null, Floors int null, Alarm bit null)
            insert into cService (UID, MasterUID, Gate, Floors, Alarm) values ('CS1','S1','North',3,1)
            insert into cfHeader (UID, ModuleID, TabName, TabNo, AsDetail, AdminAccess) values ('H1',8,'Site',1,0,0), ('H2',8,'Admin',2,0,1)
            insert into cfLayout (UID, ModuleID, FieldName, FieldDescription, FieldType, FieldLength, AccessLevel, ShowTP, ShowCP) values ('F1',8,'Gate','Gate code',1,50,1,1,0), ('F2',8,'Floors','Floors',2,0,1,1,1), ('F3',8,'Alarm','Alarm',3,0,9,1,1)
            insert into cfDetail (UID, HeaderUID, FieldUID, Col, iTop, iLeft) values ('D1','H1','F1',1,10,0), ('D2','H1','F2',1,20,0), ('D3','H1','F3',1,30,0), ('D4','H2','F2',1,10,0)";
        // the OUTPUT variables the procedures answer in
        const string D = "declare @j varchar(max), @s varchar(max), @st varchar(100), @c int, @m varchar(500), @r varchar(max), @b bit\n";

        /// <summary>
        /// Runs Setup first and then the extra SQL, so the extra rows can refer to Setup's rows;
        /// for example, Lines points its order lines at S1 and C1. The newline keeps the last Setup
        /// statement apart from the first extra one. Each test takes ownership of the result and
        /// disposes it with using.
        /// </summary>
        static Db Open(string more = "")
        {
            Db db = new Db();
            db.Run(Setup + "\n" + more);
            return db;
        }

        /// <summary>
        /// Converts numeric cells to decimal so each can be compared with a decimal literal such as
        /// 2.5m, whatever numeric type the column comes back as.
        /// </summary>
        static decimal Dec(object v) => Convert.ToDecimal(v);

        /// <summary>
        /// Doubles single quotes so text can sit inside a T-SQL string literal; "Baker's" becomes
        /// "Baker''s". Without this, the JSON passed to wsToData would end the literal early.
        /// </summary>
        static string Q(string s) => s.Replace("'", "''");

        [Fact]
        public void StartWSTaskWritesTheTechsTimeOnTheOrder()
        {
            using Db db = Open();
            // 08:00 to 10:30 gives 2.5 scheduled hours. The join to TaskStatus turns the task's
            // status UID into its name.
            DataTable t = db.Run(@"exec dbo.startWSTask 'tom', 'pw1', 'S1', '2024-03-01 08:00', '2024-03-01 10:30'
                select o.TechUID, o.Tech, o.CustUID, o.OrderNumber, o.ScheduledHours, o.StartDateTime, o.EndDateTime, s.Name as Status
                from OrderTask o, TaskStatus s where s.UID = o.TaskStatusUID");
            Assert.Single(t.Rows);
            // One tuple assertion checks four columns at once: the tech's UID and name, and the
            // customer taken from order S1.
            Assert.Equal(("T1", "Tom Tech", "C1", "Timer On"), ((string)t.Rows[0]["TechUID"], (string)t.Rows[0]["Tech"], (string)t.Rows[0]["CustUID"], (string)t.Rows[0]["Status"]));
            // The task carries order S1's number, 100.
            Assert.Equal(100, t.Rows[0]["OrderNumber"]);
            Assert.Equal(2.5m, Dec(t.Rows[0]["ScheduledHours"]));
            Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), t.Rows[0]["StartDateTime"]);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 30, 0), t.Rows[0]["EndDateTime"]);
        }

        [Fact]
        public void StartWSTaskNeedsAKnownTechAndTakesADaysHoursWithoutAnEnd()
        {
            using Db db = Open("update Defaults set TechHPD = 8");
            // a wrong password or an unknown tech: no task
            db.Run(@"exec dbo.startWSTask 'tom', 'wrong', 'S1', '2024-03-01 08:00', '2024-03-01 10:30'
                exec dbo.startWSTask 'nobody', 'pw1', 'S1', '2024-03-01 08:00', '2024-03-01 10:30'");
            // Neither the bad password nor the unknown user name leaves a row, and the batch runs
            // through without an error.
            Assert.Equal(0, db.Value("select count(*) from OrderTask"));
            // found by employee ID; an end before the start gives the default hours per day
            DataTable t = db.Run(@"exec dbo.startWSTask 'E100', 'pw1', 'S1', '2024-03-01 08:00', '2024-03-01 07:00'
                select ScheduledHours, EndDateTime from OrderTask");
            // An end of 07:00, before the 08:00 start, falls back to Defaults.TechHPD, which Open
            // set to 8: the task gets 8 hours and ends at 08:00 + 8 = 16:00.
            Assert.Equal(8m, Dec(t.Rows[0]["ScheduledHours"]));
            Assert.Equal(new DateTime(2024, 3, 1, 16, 0, 0), t.Rows[0]["EndDateTime"]);
            // a task that the table refuses fails the call
            db.Run("alter table OrderTask add constraint CK_OrderTask_Hours check (ScheduledHours <= 24)");
            // The refused insert must surface as an error whose text mentions the check
            // constraint, not be swallowed.
            Assert.Contains("check constraint", db.Fails("exec dbo.startWSTask 'tom', 'pw1', 'S1', '2024-03-01 08:00', '2024-03-03 10:30'"));
            // The count stays 1: the earlier task is kept and the failed call leaves no row
            // behind.
            Assert.Equal(1, db.Value("select count(*) from OrderTask"));
        }

        [Fact]
        public void StopWSTaskWritesTheHoursWorkedOnTheRunningTasks()
        {
            using Db db = Open("insert into Service (UID, CustUID, CustName, OrderNumber) values ('S2','C1','Acme',101)");
            // S2 is added without a status. The first stop, with setBilling 1, closes the S1 task
            // at 11:15. The S2 task is then started and stopped with setBilling 0. The last stop
            // has a bad password and must change nothing. Ordering by OrderUID puts S1's task
            // first.
            DataTable t = db.Run(@"exec dbo.startWSTask 'tom', 'pw1', 'S1', '2024-03-01 08:00', '2024-03-01 10:30'
                exec dbo.stopWSTask 'tom', 'pw1', '2024-03-01 11:15', 1
                exec dbo.startWSTask 'tom', 'pw1', 'S2', '2024-03-01 12:00', '2024-03-01 13:00'
                exec dbo.stopWSTask 'tom', 'pw1', '2024-03-01 12:45', 0
                exec dbo.stopWSTask 'tom', 'bad', '2024-03-01 18:00', 1
                select o.OrderUID, o.ScheduledHours, o.BillHours, o.EndDateTime, s.Name as Status
                from OrderTask o, TaskStatus s where s.UID = o.TaskStatusUID order by o.OrderUID");
            // 08:00 to 11:15 is 3.25 hours, billed with setBilling
            Assert.Equal((3.25m, 3.25m), (Dec(t.Rows[0]["ScheduledHours"]), Dec(t.Rows[0]["BillHours"])));
            // The 11:15 end survives the later bad-password stop at 18:00.
            Assert.Equal(new DateTime(2024, 3, 1, 11, 15, 0), t.Rows[0]["EndDateTime"]);
            Assert.Equal("Timer Off", t.Rows[0]["Status"]);
            // without setBilling the billed hours stay
            Assert.Equal((0.75m, 0m), (Dec(t.Rows[1]["ScheduledHours"]), Dec(t.Rows[1]["BillHours"])));
            // 12:00 to 12:45 is 0.75 hours, and BillHours stays 0 because setBilling was 0.
            Assert.Equal("Timer Off", t.Rows[1]["Status"]);
        }

        [Fact]
        public void UpdateOrderStatusChangesTheStatusAndLogsIt()
        {
            using Db db = Open();
            // The batch selects the message, the order's status UID and name, and the count of
            // System notes written against S1.
            DataTable t = db.Run(D + @"exec dbo.updateOrderStatus 'S1', 'In Progress', 'tom', 'pw1', @m output
                select @m as m, OrderStatusUID, OrderStatus, (select count(*) from RecNotes where RecordUID = 'S1' and NoteTypeUID = 'NT1') as notes from Service");
            Assert.Equal("Order status changed from 'Open' to 'In Progress' for S1", t.Rows[0]["m"]);
            Assert.Equal(("OS2", "In Progress"), ((string)t.Rows[0]["OrderStatusUID"], (string)t.Rows[0]["OrderStatus"]));
            // The change writes two System notes against S1.
            Assert.Equal(2, t.Rows[0]["notes"]);
            // This note is found through the customer and names the tech by full name, with the
            // statuses in square brackets rather than the quotes used in the returned message.
            Assert.Equal("Order status changed from [Open] to [In Progress] by Tom Tech", db.Value("select Note from RecNotes where CustUID = 'C1'"));
            // a sub-contractor's contact may change it too
            db.Run(@"insert into Vendor (UID, Name, IsActive, IsSub) values ('V1','Subs Inc',1,1)
                insert into vContact (UID, Name, VendorUID, webPass) values ('VC1','Val','V1','pw3')");
            // A contact of an active sub-contractor vendor signs in by contact UID and web
            // password, and can move the order back to Open.
            Assert.Equal("Order status changed from 'In Progress' to 'Open' for S1", db.Value(D + "exec dbo.updateOrderStatus 'S1', 'Open', 'VC1', 'pw3', @m output select @m"));
        }

        [Fact]
        public void UpdateOrderStatusRefusesBadCallers()
        {
            using Db db = Open("insert into SMPUser (UID, Name, UserName, webPass, IsActive, IsTech) values ('U2','Clerk','clerk','pw2',1,0)");
            // Appends the @m output argument to the given arguments and returns the message the
            // procedure sets.
            string M(string args) => (string)db.Value(D + "exec dbo.updateOrderStatus " + args + ", @m output select @m");
            Assert.Equal("Authentication Failed!", M("'S1', 'In Progress', 'tom', 'bad'"));
            // Clerk has the right password but IsTech 0, and gets the same answer as a wrong
            // password.
            Assert.Equal("Authentication Failed!", M("'S1', 'In Progress', 'clerk', 'pw2'"));
            // The unknown-order message starts with the UID that was passed in.
            Assert.Equal("SX Order does not exist in the database!", M("'SX', 'In Progress', 'tom', 'pw1'"));
            Assert.Equal("Order status not found", M("'S1', 'Closed', 'tom', 'pw1'"));
            // After all four refusals the order keeps OS1 and no note exists, so every failure is
            // checked before anything is written.
            Assert.Equal("OS1", db.Value("select OrderStatusUID from Service"));
            Assert.Equal(0, db.Value("select count(*) from RecNotes"));
        }

        [Fact]
        public void WsToDataInsertsOrUpdatesAJsonRow()
        {
            using Db db = Open(Screens);
            // The first JSON carries UID CS1, so it updates that row: Gate is set to NULL, Floors
            // to 5, NoSuchField is ignored and MasterUID, absent from the JSON, keeps S1. The
            // second JSON has no UID, so it inserts a new row for S2.
            DataTable t = db.Run(D + @"exec dbo.wsToData 'cService', '{""UID"":""CS1"",""Gate"":null,""Floors"":5,""NoSuchField"":1}', @c output, @r output
                select @c as c, @r as r
                exec dbo.wsToData 'cService', '{""MasterUID"":""S2"",""Gate"":""East"",""Floors"":2,""Alarm"":true}', @c output, @r output
                select @c as c, @r as r, Gate, Floors, Alarm from cService where MasterUID = 'S2'");
            // @c 0 marks success and @r hands back the row's UID.
            Assert.Equal((0, "CS1"), ((int)t.Rows[0]["c"], (string)t.Rows[0]["r"]));
            // The batch's second select is read from index 1 of Shell.Tables, because t holds the
            // first select.
            DataTable n = db.Shell.Tables[1];
            Assert.Equal(0, n.Rows[0]["c"]);
            // The inserted row gets a generated UID that begins with WS.
            Assert.StartsWith("WS", (string)n.Rows[0]["r"]);
            Assert.Equal(("East", 2, true), ((string)n.Rows[0]["Gate"], (int)n.Rows[0]["Floors"], (bool)n.Rows[0]["Alarm"]));
            DataTable u = db.Run("select Gate, Floors, MasterUID from cService where UID = 'CS1'");
            Assert.Equal((DBNull.Value, 5, "S1"), (u.Rows[0]["Gate"], (int)u.Rows[0]["Floors"], (string)u.Rows[0]["MasterUID"]));
            // a name that is no table name
            t = db.Run(D + "exec dbo.wsToData 'cService; drop table Cust', '{}', @c output, @r output select @c, @r");
            // The whole text passed as the table name is echoed after "Error on", and @c is -1.
            Assert.Equal((-1, "Error on cService; drop table Cust"), ((int)t.Rows[0][0], (string)t.Rows[0][1]));
        }

        [Fact]
        public void NewCustomerHandsBackTheNewRecordThatWsToDataTakesBack()
        {
            using Db db = Open();
            // newCustomer already inserts the customer, which is why the returned UID is the only
            // Cust row besides C1.
            string j = (string)db.Value(D + "exec dbo.newCustomer @j output select @j");
            // The JSON is an object whose first property holds an array with exactly one row;
            // Single fails if there are more.
            JObject row = (JObject)((JArray)JObject.Parse(j).Properties().First().Value).Single();
            string uid = (string)row["UID"];
            Assert.Equal(uid, db.Value("select UID from Cust where UID <> 'C1'"));
            // The apostrophe makes Q necessary when the row is embedded in the batch.
            row["Name"] = "Baker's";
            DataTable t = db.Run(D + "exec dbo.wsToData 'Cust', '" + Q(row.ToString()) + "', @c output, @r output select @c, @r, (select Name from Cust where UID = @r)");
            Assert.Equal((0, uid, "Baker's"), ((int)t.Rows[0][0], (string)t.Rows[0][1], (string)t.Rows[0][2]));
            // The count stays 2: because the row carries its UID, wsToData updated the customer
            // instead of adding one.
            Assert.Equal(2, db.Value("select count(*) from Cust"));
        }

        [Fact]
        public void NewOrderHandsBackTheNewOrderThatWsToDataTakesBack()
        {
            using Db db = Open();
            // A first argument of 1 makes a service order; @st returns its UID and @c 0.
            DataTable t = db.Run(D + "exec dbo.newOrder 1, 'C1', 'T1', @j output, @st output, @c output select @j as j, @st as st, @c as c");
            string uid = (string)t.Rows[0]["st"];
            Assert.Equal(0, t.Rows[0]["c"]);
            // Inside @j, property "1" holds the row as a JSON string, so it is parsed twice.
            JObject row = JObject.Parse((string)JObject.Parse((string)t.Rows[0]["j"])["1"]);
            // The new order copies the customer's name, takes TakenBy from tech T1's name, and
            // gets Open, the status marked defaultNew.
            Assert.Equal((uid, "C1", "Acme", "Tom Tech", "Open"), ((string)row["UID"], (string)row["CustUID"], (string)row["CustName"], (string)row["TakenBy"], (string)row["OrderStatus"]));
            // EditTimeStamp is not part of the returned row, so the edited row passed to wsToData
            // does not carry it either.
            Assert.False(row.ContainsKey("EditTimeStamp"));
            row["Summary"] = "Fix the gate";
            t = db.Run(D + "exec dbo.wsToData 'Service', '" + Q(row.ToString()) + "', @c output, @r output select @c, @r, (select Summary from Service where UID = @r)");
            Assert.Equal((0, uid, "Fix the gate"), ((int)t.Rows[0][0], (string)t.Rows[0][1], (string)t.Rows[0][2]));

            // an install order takes the install numbers; an unknown customer makes none
            t = db.Run(D + @"exec dbo.newOrder 0, 'C1', 'T1', @j output, @st output, @c output
                select OrderNumber, TakenByUID from Install where UID = @st");
            // A first argument of 0 creates the order in Install rather than Service.
            Assert.Single(t.Rows);
            t = db.Run(D + "exec dbo.newOrder 1, 'CX', 'T1', @j output, @st output, @c output select @j, @st, @c, (select count(*) from Service)");
            // An unknown customer gives an empty @j, the message in @st and -1. Service still
            // holds only S1 and the order made above.
            Assert.Equal(("", "Customer Not found", -1, 2), ((string)t.Rows[0][0], (string)t.Rows[0][1], (int)t.Rows[0][2], (int)t.Rows[0][3]));
        }

        [Fact]
        public void GetTabListAndGetFieldListShowWhatTheTechMaySee()
        {
            using Db db = Open(Screens);
            // Asks for module 8's tabs on the tech screen (first argument 1) as seen by T1, whose
            // group G1 has no admin flag.
            JArray tabs = JArray.Parse((string)db.Value(D + "exec dbo.getTabList 1, 8, 'T1', @j output, @st output, @c output select @j"));
            // the admin tab is left out for a group without admin
            Assert.Equal(new[] { "H1" }, tabs.Select(x => (string)x["UID"]));
            JArray fields = JArray.Parse((string)db.Value(D + "exec dbo.getFieldList 1, '" + (string)tabs[0]["UID"] + "', 'T1', @j output, @st output, @c output select @j"));
            // Alarm needs access 9, above G1's 5, so only Gate and Floors come back, in that
            // order.
            Assert.Equal(new[] { "Gate", "Floors" }, fields.Select(x => (string)x["FieldName"]));
            // the customer screen leaves out the tech-only field
            fields = JArray.Parse((string)db.Value(D + "exec dbo.getFieldList 0, 'H1', 'T1', @j output, @st output, @c output select @j"));
            Assert.Equal(new[] { "Floors" }, fields.Select(x => (string)x["FieldName"]));
            // Setting the admin flag on the groups makes the admin tab H2 appear.
            db.Run("update UserGroups set admin = 1");
            tabs = JArray.Parse((string)db.Value(D + "exec dbo.getTabList 1, 8, 'T1', @j output, @st output, @c output select @j"));
            Assert.Equal(new[] { "H1", "H2" }, tabs.Select(x => (string)x["UID"]));
        }

        [Fact]
        public void GetTabCallsAnswerUnknownUsersGroupsAndTabs()
        {
            using Db db = Open(Screens + "\ninsert into SMPUser (UID, Name, IsActive) values ('U3','No Group',1)");
            (string, int) A(string call) { DataRow r = db.Run(D + call + " select @st, @c").Rows[0]; return ((string)r[0], (int)r[1]); }
            Assert.Equal(("User not found", -1), A("exec dbo.getTabList 1, 8, 'UX', @j output, @st output, @c output"));
            // U3 exists but has no UserGroupUID, which gives -2.
            Assert.Equal(("User not assigned to a group", -2), A("exec dbo.getFieldList 1, 'H1', 'U3', @j output, @st output, @c output"));
            // An unknown header gives -3 from getFieldList, while getTabData answers an unknown
            // tab with -2.
            Assert.Equal(("Tab header not found", -3), A("exec dbo.getFieldList 1, 'HX', 'T1', @j output, @st output, @c output"));
            Assert.Equal(("User not found", -1), A("exec dbo.getTabStructure 1, 8, 'UX', @j output, @st output, @c output"));
            Assert.Equal(("Invalid tab", -2), A("exec dbo.getTabData 1, 'HX', 'T1', 'S1', @j output, @s output, @st output, @c output"));
            // Module 9 has no layout rows, which gives -4.
            Assert.Equal(("No fields Available", -4), A("exec dbo.getTabList 1, 9, 'T1', @j output, @st output, @c output"));
        }

        [Fact]
        public void GetTabStructureListsEveryTabsFields()
        {
            using Db db = Open(Screens);
            // Each entry pairs a tab name with a field name.
            JArray s = JArray.Parse((string)db.Value(D + "exec dbo.getTabStructure 1, 8, 'T1', @j output, @st output, @c output select @j"));
            // Alarm is absent because of its access level, yet the Admin tab is listed even though
            // G1 has no admin flag, unlike getTabList.
            Assert.Equal(new[] { "Site:Gate", "Site:Floors", "Admin:Floors" }, s.Select(x => (string)x["TabName"] + ":" + (string)x["FieldName"]));
        }

        [Fact]
        public void GetTabDataRowsGoBackThroughWsToData()
        {
            using Db db = Open(Screens);
            // Reads tab H1 of master record S1 for tech T1 on the tech screen, and returns the
            // rows in @j and the structure in @s.
            DataTable t = db.Run(D + "exec dbo.getTabData 1, 'H1', 'T1', 'S1', @j output, @s output, @st output, @c output select @j as j, @s as s, @st as st, @c as c");
            Assert.Equal(("OK", 0), ((string)t.Rows[0]["st"], (int)t.Rows[0]["c"]));
            // the structure and the rows hold UID, MasterUID and the fields the tech may see (not Alarm)
            JObject s = JObject.Parse((string)t.Rows[0]["s"]);
            // The structure maps each column name to a .NET type name, in column order.
            Assert.Equal(new[] { "UID", "MasterUID", "Gate", "Floors" }, s.Properties().Select(p => p.Name));
            Assert.Equal("Int32", (string)s["Floors"]);
            // As with newOrder, row "1" is itself a JSON string.
            JObject row = JObject.Parse((string)JObject.Parse((string)t.Rows[0]["j"])["1"]);
            Assert.Equal(("CS1", "North", 3), ((string)row["UID"], (string)row["Gate"], (int)row["Floors"]));
            // Only the visible fields go back through wsToData; the row's UID makes this an
            // update.
            row["Gate"] = "West";
            db.Run(D + "exec dbo.wsToData 'cService', '" + Q(row.ToString()) + "', @c output, @r output");
            DataTable u = db.Run("select Gate, Floors, Alarm from cService where UID = 'CS1'");
            // Alarm keeps its value of 1 because it was not in the JSON.
            Assert.Equal(("West", 3, true), ((string)u.Rows[0]["Gate"], (int)u.Rows[0]["Floors"], (bool)u.Rows[0]["Alarm"]));
        }

        // Items: I1 stocked, I2 non-inventory. Lines: OM1 (I1, 5, held by a JIT link E9 of 5), OM2 (I2, 4),
        // OM3 (an item that is gone).
        const string Lines = @"insert into Inventory (UID, Number, Name, Cost, NonInventory, Serialized, DefaultLocationUID) values ('I1','N1','Widget',5,0,0,'L1'), ('I2','N2','Kit',1,1,0,null)
            insert into Location (UID, Name, IsActive, IsDefault) values ('L1','Main',1,1)
            insert into OrderMat (UID, OrderUID, CustUID, ItemUID, ItemName, Quantity, Cost, Retail, CostOverride) values ('OM1','S1','C1','I1','Widget',5,0,9,0), ('OM2','S1','C1','I2','Kit',4,0,2,0), ('OM3','S1','C1','IX','Gone',1,0,2,0)
            insert into CustEquip (UID, CustUID, ItemUID, MatUID, Quantity, LinkStatusCode) values ('E9','C1','I1','OM1',5,9)";

        /// <summary>
        /// Runs updateQty and returns its status text and code, the line's quantity (-1 when the
        /// line does not exist) and the total quantity of CustEquip holds linked to the line (0
        /// when there are none). The decimal is written straight into the SQL text.
        /// </summary>
        static (string, int, decimal, decimal) Qty(Db db, string uid, decimal qty)
        {
            DataRow r = db.Run(D + "exec dbo.updateQty '" + uid + "', " + qty + ", @st output, @c output select @st, @c, isnull((select Quantity from OrderMat where UID = '" + uid + "'), -1), (select isnull(sum(Quantity), 0) from CustEquip where MatUID = '" + uid + "')").Rows[0];
            return ((string)r[0], (int)r[1], Dec(r[2]), Dec(r[3]));
        }

        [Fact]
        public void UpdateQtyMovesTheLineAndItsHold()
        {
            using Db db = Open(Lines);
            // Raising OM1 from 5 to 7 raises its JIT hold E9 to 7, and lowering it to 4 lowers the
            // hold to 4.
            Assert.Equal(("OK", 0, 7m, 7m), Qty(db, "OM1", 7));
            Assert.Equal(("OK", 0, 4m, 4m), Qty(db, "OM1", 4));
            // non-inventory lines hold nothing
            Assert.Equal(("OK", 0, 9m, 0m), Qty(db, "OM2", 9));
            // An unknown line answers -1 and nothing exists to read back.
            Assert.Equal(("Record not found", -1, -1m, 0m), Qty(db, "OMX", 1));
            // OM3's item IX is not in Inventory, so the call answers -2 and the quantity stays 1.
            Assert.Equal(("Inventory Record not found", -2, 1m, 0m), Qty(db, "OM3", 2));
        }

        [Fact]
        public void UpdateQtyReducesAllocatedHoldsAndDropsEmptyOnes()
        {
            using Db db = Open(Lines + "\nupdate CustEquip set LinkStatusCode = 13");
            // allocated (13) holds are reduced when there is no JIT hold
            Assert.Equal(("OK", 0, 3m, 3m), Qty(db, "OM1", 3));
            // a zero quantity takes the whole hold away
            Assert.Equal(("OK", 0, 0m, 0m), Qty(db, "OM1", 0));
            // The hold row itself is deleted, not left with a quantity of 0.
            Assert.Equal(0, db.Value("select count(*) from CustEquip"));
            // a line held from stock (status 1) can't be reduced here
            db.Run(@"disable trigger CustEquipUpdate on CustEquip
                insert into CustEquip (UID, CustUID, ItemUID, MatUID, Quantity, LinkStatusCode) values ('E1','C1','I1','OM1',2,1)
                update OrderMat set Quantity = 2 where UID = 'OM1'");
            // Lowering 2 to 1 is refused with -3, and both the line and the hold stay at 2.
            Assert.Equal(("Not able to reduce quantity", -3, 2m, 2m), Qty(db, "OM1", 1));
        }

        [Fact]
        public void UpdateQtyAnswersOKWhenItMakesANewHold()
        {
            using Db db = Open(Lines + "\ndelete from CustEquip\nupdate OrderMat set Quantity = 0 where UID = 'OM1'");
            // With no hold at all and a quantity of 0, raising the line to 3 creates a hold of 3
            // and still answers OK.
            Assert.Equal(("OK", 0, 3m, 3m), Qty(db, "OM1", 3));
        }

        [Fact]
        public void DataToWSRunsAQueryWithJsonParameters()
        {
            using Db db = Open("insert into SMPUser (UID, Name, UserName, IsActive, LaborRate) values ('T2','Ann','ann',1,40)");
            // The JSON values bind by position to @p1 and @p2, whatever their property names. true
            // matches IsActive 1, and '%n%' matches Ann but not Tom Tech, so only T2 comes back.
            DataTable t = db.Run(D + @"exec dbo.dataToWS 'select UID, Name, LaborRate from SMPUser where IsActive = @p1 and Name like @p2 order by UID', '{""a"":true,""b"":""%n%""}', @s output, @j output
                select @s, @j");
            JObject s = JObject.Parse((string)t.Rows[0][0]);
            // @s maps each column to a .NET type name.
            Assert.Equal(("String", "Decimal"), ((string)s["UID"], (string)s["LaborRate"]));
            JObject v = JObject.Parse((string)t.Rows[0][1]);
            // Rows are keyed "1", "2" and so on; the single matching row gives only "1".
            Assert.Equal(new[] { "1" }, v.Properties().Select(p => p.Name));
            JObject row = JObject.Parse((string)v["1"]);
            Assert.Equal(("T2", 40m), ((string)row["UID"], (decimal)row["LaborRate"]));
            // no rows: empty answers
            t = db.Run(D + "exec dbo.dataToWS 'select UID from SMPUser where LaborRate > @p1', '{\"min\":100.5}', @s output, @j output select @s, @j");
            // With no matching rows, both outputs come back as empty strings rather than NULL.
            Assert.Equal(("", ""), ((string)t.Rows[0][0], (string)t.Rows[0][1]));
        }

        [Fact]
        public void CanEditTimeSheetFollowsApprovalPayrollAndSupervisors()
        {
            // T1 reports to S2, S2 to M2, M2 back to T1; P2 is a time sheet manager; O2 is no supervisor of T1
            using Db db = Open(@"update SMPUser set SupervisorUID = 'S2' where UID = 'T1'
                insert into SMPUser (UID, Name, IsActive, SupervisorUID, UserGroupUID) values ('S2','Sue',1,'M2','G1'), ('M2','Max',1,'T1','G1'), ('P2','Pat',1,null,'GM'), ('O2','Other',1,null,'G1')");
            // Arguments are the time sheet's owner, the user who wants to edit it and two flags.
            // The helper returns @b.
            bool E(string args) => (bool)db.Value(D + "exec dbo.canEditTimeSheet " + args + ", @b output select @b");
            // Owners may edit their own sheet when both flags are 0, but not when the first flag
            // is 1.
            Assert.True(E("'T1', 'T1', 0, 0"));
            Assert.False(E("'T1', 'T1', 1, 0"));
            // M2 is two steps up T1's supervisor chain and may edit even with both flags set, so
            // the check walks beyond the direct supervisor. The chain T1, S2, M2, T1 loops back.
            Assert.True(E("'T1', 'M2', 1, 1"));
            // O2 is in nobody's chain; an unknown owner (TX) is also refused.
            Assert.False(E("'T1', 'O2', 0, 0"));
            Assert.False(E("'S2', 'O2', 0, 0"));
            // P2 is in the tsManager group GM and may edit with the first flag set, but not once
            // the second flag is also 1.
            Assert.True(E("'T1', 'P2', 1, 0"));
            Assert.False(E("'T1', 'P2', 1, 1"));
            Assert.False(E("'TX', 'O2', 0, 0"));
            // T3 reports to A3, and A3 and B3 to each other: the walk ends
            Assert.Equal(false, db.RunWithin(30, D + @"insert into SMPUser (UID, Name, IsActive, SupervisorUID, UserGroupUID) values ('T3','Tim',1,'A3','G1'), ('A3','Al',1,'B3','G1'), ('B3','Bo',1,'A3','G1')
                exec dbo.canEditTimeSheet 'T3', 'O2', 0, 0, @b output select @b").Rows[0][0]);
        }
    }
}
