/*
 * Runs the database's stored procedures for data repair, conversion, custom fields and search
 * against seeded rows, then compares what they leave behind. Each test seeds its rows through
 * OldDb (the answer-table test uses new Db directly) and runs procedures with exec through Run. It
 * reads the results back as DataTable rows and compares each ItemArray cell by cell with boxed
 * values, so types matter: decimals as m literals, bits as bool, nulls as DBNull.Value. Many tests
 * end with a count of disabled triggers, which shows the job left every trigger enabled, even
 * after a failure. Column flattens a first column to strings for ordered comparisons.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Data repairs, conversions and the master search (src/FixIt.cs, Conversions.cs, MasterSearch.cs): each job
    /// runs with exec on rows in the old form it converts, and the new form is read back.
    /// </summary>
    public class FixItTests
    {
        // Old rows are written as they stand in an old database: without the triggers of today's tables.
        const string Old = "exec sp_MSforeachtable 'ALTER TABLE ? DISABLE TRIGGER ALL'\n";
        /// <summary>
        /// Appended after the seed rows so the job itself starts with every trigger enabled; a job
        /// that needs them off must turn them off itself, and the DisabledTriggers checks then show
        /// whether it turned them back on.
        /// </summary>
        const string Now = "\nexec sp_MSforeachtable 'ALTER TABLE ? ENABLE TRIGGER ALL'\n";
        /// <summary>
        /// Counts triggers still disabled anywhere in the database through SQL Server's
        /// sys.triggers view; 0 is what the tests expect after a job.
        /// </summary>
        const string DisabledTriggers = "select count(*) from sys.triggers where is_disabled = 1";

        /// <summary>
        /// Builds one batch from Old, the caller's rows and Now, separated by the newlines those
        /// constants carry, so rows may hold several insert, update or create statements separated
        /// by whitespace. The caller owns the returned object and disposes of it with using.
        /// </summary>
        static Db OldDb(string rows)
        {
            Db db = new Db();
            db.Run(Old + rows + Now);
            return db;
        }

        /// <summary>
        /// DoAFix 1208 rewrites vendor columns from other columns. QBVendor is true for V1, whose
        /// VendorID is non-empty, and false for V2's empty one. FullName 'x' is replaced by Name.
        /// ShowDispatch follows V1's UseAsTech 1 to true and is false for V2's 0.
        /// </summary>
        [Fact]
        public void DoAFix1208FlagsVendorsAndTurnsTriggersBackOn()
        {
            using Db db = OldDb(@"insert into Vendor (UID, Name, FullName, VendorID, IsSub, UseAsTech) values
                ('V1', 'Alpha', 'x', 'A-1', 1, 1), ('V2', 'Beta', 'x', '', 1, 0), ('V3', 'Gamma', 'x', null, null, null)");
            DataTable t = db.Run("exec dbo.DoAFix 1208\nselect UID, QBVendor, FullName, ShowDispatch from Vendor order by UID");
            Assert.Equal(new object[] { "V1", true, "Alpha", true }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "V2", false, "Beta", false }, t.Rows[1].ItemArray);
            // V3 holds only nulls in IsSub and UseAsTech, yet ShowDispatch comes out as false
            // rather than DBNull.
            Assert.Equal(false, t.Rows[2]["ShowDispatch"]);
            Assert.Equal(0, db.Value(DisabledTriggers));
            // A call with 999 is expected to complete, and triggers are still all enabled
            // afterwards.
            db.Run("exec dbo.DoAFix 999");
            Assert.Equal(0, db.Value(DisabledTriggers));
            // a fix that fails turns them back on too: lead LC cannot take the UID CA that a lead already holds
            db.Run("insert into Cust (UID, Name, SalesUID) values ('CA', 'Acme', 'LC')\ninsert into Sales (UID, Name) values ('CA', 'Acme lead'), ('LC', 'Second lead')");
            // Fails hands back the error text, here SQL Server's duplicate key message. The next
            // check shows the triggers were turned back on despite the error.
            Assert.Contains("duplicate key", db.Fails("exec dbo.DoAFix 325"));
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// DoAFix 520 recomputes stock columns. MD1's Reserved of 9 becomes 5, the 3 + 2 quantities
        /// of E1 and E2 linked to it with LinkStatusCode 1, and its Available becomes 5 - 5 = 0.
        /// MD2's negative Quantity of -3 ends at 0 in every column. MD3's Reserved of 4 has no
        /// linked equipment behind it, so it drops to 0 and Available becomes the full 4.
        /// </summary>
        [Fact]
        public void DoAFix520RebuildsReservedFromLinkedEquipmentAndReconcilesInventory()
        {
            using Db db = OldDb(@"insert into Inventory (UID, Name, Quantity, Available, Reserved) values ('IT1', 'Widget', 0, 0, 0)
                insert into MatDetail (UID, ItemUID, Quantity, Reserved, Available) values ('MD1', 'IT1', 5, 9, 0), ('MD2', 'IT1', -3, 0, -3), ('MD3', 'IT1', 4, 4, 0)
                insert into CustEquip (UID, ItemUID, MatDetailUID, OrderUID, LinkStatusCode, Quantity, JitCount, InvoicedQty) values
                    ('E1', 'IT1', 'MD1', 'O1', 1, 3, 1, 1), ('E2', 'IT1', 'MD1', 'O1', 1, 2, 0, 0), ('E3', '', '', '', 2, 1, 5, 5)");
            DataTable t = db.Run(@"exec dbo.DoAFix 520
                select UID, Quantity, Reserved, Available from MatDetail order by UID");
            Assert.Equal(new object[] { "MD1", 5m, 5m, 0m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "MD2", 0m, 0m, 0m }, t.Rows[1].ItemArray);
            Assert.Equal(new object[] { "MD3", 4m, 0m, 4m }, t.Rows[2].ItemArray);
            // E3 has empty item, detail and order links; the job sets code 7 with the text
            // 'UnLinked EQ' and clears its JitCount of 5 to 0.
            t = db.Run("select LinkStatusCode, LinkStatus, JitCount from CustEquip where UID = 'E3'");
            Assert.Equal(new object[] { 7, "UnLinked EQ", 0m }, t.Rows[0].ItemArray);
            // Inventory IT1 sums its three detail rows after the rebuild: Quantity 5 + 0 + 4 = 9,
            // Reserved 5 + 0 + 0 = 5, Available 0 + 0 + 4 = 4.
            t = db.Run("select Quantity, Reserved, Available from Inventory");
            Assert.Equal(new object[] { 9m, 5m, 4m }, t.Rows[0].ItemArray);
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// DoAFix 603 works on equipment rows. F1 has all 4 of 4 invoiced, so its code 2 becomes 5;
        /// F2, with 3 of 4 invoiced, keeps 2. Both get the InvenDetail row with the same item and
        /// location: L2 gives ID2 and L1 gives ID1.
        /// </summary>
        [Fact]
        public void DoAFix603MarksInvoicedEquipmentAndLinksLocations()
        {
            using Db db = OldDb(@"insert into InvenDetail (UID, ItemUID, LocationUID) values ('ID1', 'IT1', 'L1'), ('ID2', 'IT1', 'L2')
                insert into Invoice (UID, IsFromOrder) values ('INV1', 1)
                insert into CustEquip (UID, ItemUID, LocationUID, MatDetailUID, OrderUID, LinkStatusCode, Quantity, InvoicedQty, IsEquipment) values
                    ('F1', 'IT1', 'L2', 'MD1', 'O1', 2, 4, 4, 1), ('F2', 'IT1', 'L1', 'MD1', 'O1', 2, 4, 3, 1),
                    ('F3', 'IT2', 'L1', 'MD3', 'O2', 13, 1, 0, 1), ('F4', 'IT2', 'L1', 'MD3', 'INV1', 3, 1, 0, 1)");
            DataTable t = db.Run(@"exec dbo.DoAFix 603
                select LinkStatusCode, InvenDUID, MatDetailUID, IsEquipment from CustEquip order by UID");
            Assert.Equal(new object[] { 5, "ID2", "MD1", true }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, "ID1", "MD1", true }, t.Rows[1].ItemArray);
            // F3 carries code 13 under order O2, and its MatDetailUID 'MD3' is cleared to an empty
            // string.
            Assert.Equal("", t.Rows[2]["MatDetailUID"]);
            // F4's OrderUID names INV1, an Invoice row with IsFromOrder 1. Its code 3 turns into
            // 14, the detail link is emptied and IsEquipment turns false. Because no InvenDetail
            // exists for item IT2, InvenDUID stays null.
            Assert.Equal(new object[] { 14, DBNull.Value, "", false }, t.Rows[3].ItemArray);
        }

        /// <summary>
        /// DoAFix 325 merges leads into customers. Contacts gain address data from their owner
        /// according to role: KA, the customer's ContactUID, gets Address1 and Country, and KB, the
        /// BillContactUID, gets the billing address pair.
        /// </summary>
        [Fact]
        public void DoAFix325TurnsLeadsIntoCustomers()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name, SalesUID, ContactUID, BillContactUID, Address1, Country, BillAddress1, BillCountry, BillName, MailName) values
                    ('CA', 'Acme', 'LA', 'KA', 'KB', '1 Main', 'US', '2 Bill St', 'CA', 'Acme Billing', 'Acme Mail')
                insert into CustCont (UID, CustUID, Name) values ('KA', 'CA', 'Ann'), ('KB', 'CA', 'Bob'), ('KS', 'CA', 'Dup')
                insert into Sales (UID, Name, ContactUID, Address1, BillAddress1, BillName) values ('LA', 'Lead A', 'KS', '9 Lead', '', ''), ('LB', 'Lead B', null, null, null, 'LB Bill')
                insert into SalesContacts (UID, CustUID, Name) values ('KS', 'LA', 'Sam')
                insert into Proposal (UID, SalesUID, CustUID, BillingUID) values ('PA', 'LA', '', 'CA'), ('PB', 'LB', '', null)
                insert into CallBack (UID, CustUID) values ('CBK', 'LA')
                insert into PropTask (UID, CustUID) values ('PT', 'LA')
                insert into Service (UID, CustUID) values ('SV', 'CA')");
            db.Run("exec dbo.DoAFix 325");
            DataTable t = db.Run("select UID, Name, Address1, Country from CustCont order by UID");
            Assert.Equal(new object[] { "KA", "Ann", "1 Main", "US" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "KB", "Bob", "2 Bill St", "CA" }, t.Rows[1].ItemArray);
            // The lead's contact KS replaces the CustCont row that already held UID KS. Name 'Dup'
            // becomes 'Sam', Address1 comes from lead LA, and Country is null because the lead row
            // sets none.
            Assert.Equal(new object[] { "KS", "Sam", "9 Lead", DBNull.Value }, t.Rows[2].ItemArray);
            // Every lead contact has left SalesContacts after the move.
            Assert.Equal(0, db.Value("select count(*) from SalesContacts"));
            t = db.Run("select UID, CustUID, BillName from Proposal order by UID");
            // PA's lead LA belongs to customer CA through Cust.SalesUID, so CustUID becomes CA and
            // BillName comes from the customer's BillName.
            Assert.Equal(new object[] { "PA", "CA", "Acme Billing" }, t.Rows[0].ItemArray);
            // PB's lead LB has no customer, so CustUID takes the lead's own UID and BillName comes
            // from the lead.
            Assert.Equal(new object[] { "PB", "LB", "LB Bill" }, t.Rows[1].ItemArray);
            t = db.Run(@"select (select SourceUID from CallBack) as cb, (select CustUID from PropTask) as pt, (select MailName from Service) as sv,
                (select HasLead from Cust) as lead, (select count(*) from Sales where UID = 'CA' and hasCust = 1) as converted");
            // CallBack and PropTask rows that pointed at lead LA now point at CA, and Service
            // takes the customer's MailName. The customer is flagged HasLead, and a Sales row with
            // the customer's UID CA and hasCust 1 now exists.
            Assert.Equal(new object[] { "CA", "CA", "Acme Mail", true, 1 }, t.Rows[0].ItemArray);
        }

        /// <summary>
        /// DoAFix 817 recreates each saved view as a database view named from Name and Module.
        /// Spaces become underscores and '_5' is appended, so 'My Customers' gives My_Customers_5,
        /// and SelectSQL becomes a select * from that view.
        /// </summary>
        [Fact]
        public void DoAFix817RebuildsSavedViewsAndGoesOnPastABrokenOne()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name) values ('C1', 'Acme')
                insert into Views (UID, Name, Module, SelectSQL, FieldList) values
                    ('W1', 'My Customers', 5, 'Select UID, Name from Cust', 'UID, Name'),
                    ('W2', 'Sorted', 5, 'Select UID from Cust ORDER BY Name', 'UID'),
                    ('W3', 'Broken list', 5, 'Select UID, Nope from CustX', 'UID,Nope,Name'),
                    ('W4', 'My Customers', 5, 'Select Name from Cust', 'Name')");
            DataTable t = db.Run("exec dbo.DoAFix 817\nselect UID, Name, sViewName, SelectSQL, FieldList from Views order by UID");
            // W2's query ends in ORDER BY, and its row is no longer present, so three of the four
            // rows remain.
            Assert.Equal(3, t.Rows.Count);
            Assert.Equal(new object[] { "W1", "My Customers", "My_Customers_5", "Select * from My_Customers_5", "UID, Name" }, t.Rows[0].ItemArray);
            // W3's query names a table and a column that do not exist, yet the job goes on. The
            // view Broken_list_5 is still created, and FieldList keeps UID and Name, drops Nope
            // and puts ', ' between the names.
            Assert.Equal(new object[] { "W3", "Broken list", "Broken_list_5", "Select * from Broken_list_5", "UID, Name" }, t.Rows[1].ItemArray);
            // W4 repeats W1's name in the same module, so its Name changes to My_Customers_1 and
            // its view is named My_Customers1.
            Assert.Equal(new object[] { "W4", "My_Customers_1", "My_Customers1", "Select * from My_Customers1", "Name" }, t.Rows[2].ItemArray);
            // The view made for W3 returns Acme, the Name in the only Cust row.
            Assert.Equal("Acme", db.Value("select Name from Broken_list_5"));
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// Process504 adds contacts from names held on owner rows, chosen by mode number. Mode 1
        /// runs twice over customers: C1 gets Ann and Bob with their emails, and neither
        /// MailContact Ann nor the second run adds a duplicate. C2's empty Contact adds nothing.
        /// </summary>
        [Fact]
        public void Process504AddsEachNamedContactOnce()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name, Contact, Email, BillContact, BillingEmail, MailContact) values
                    ('C1', 'Acme', 'Ann', 'ann@a', 'Bob', 'bob@a', 'Ann'), ('C2', 'Best', '', null, null, null, null)
                insert into Sales (UID, Name) values ('L1', 'Lead')
                insert into Proposal (UID, CustUID, SalesUID, Contact, Email) values ('P1', 'C1', 'L1', 'Pat', 'pat@a'), ('P2', '', 'L1', 'Quin', 'q@l')
                insert into Service (UID, CustUID, Contact) values ('S1', '', 'Nobody')
                insert into Vendor (UID, Name, Contact, Email) values ('V1', 'Supplier', 'Wes', 'w@s')");
            DataTable t = db.Run(@"exec dbo.Process504 1
                exec dbo.Process504 1
                exec dbo.Process504 4
                exec dbo.Process504 5
                exec dbo.Process504 9
                select CustUID + ':' + Name + ':' + Email as c from CustCont order by Name");
            // Mode 4 puts proposal P1's Pat under its customer C1. Only three rows exist, so mode
            // 5 added nothing for service S1, whose CustUID is empty.
            Assert.Equal(new[] { "C1:Ann:ann@a", "C1:Bob:bob@a", "C1:Pat:pat@a" }, Column(t));
            // P2 has no customer, so Quin goes to SalesContacts under lead L1.
            Assert.Equal("L1:Quin", db.Value("select CustUID + ':' + Name from SalesContacts"));
            // Mode 9 covers vendors, read back through vContact with their VendorUID.
            Assert.Equal("V1:Wes:w@s", db.Value("select VendorUID + ':' + Name + ':' + Email from vContact"));
        }

        /// <summary>
        /// UpdateContact 1 replaces customer contact names with the UIDs of CustCont rows belonging
        /// to the same customer. Ann gives K1 for both ContactUID and MailContactUID, and Bob gives
        /// K2.
        /// </summary>
        [Fact]
        public void UpdateContactLinksOwnersToTheirContacts()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name, Contact, BillContact, MailContact) values ('C1', 'Acme', 'Ann', 'Bob', 'Ann')
                insert into CustCont (UID, CustUID, Name) values ('K1', 'C1', 'Ann'), ('K2', 'C1', 'Bob'), ('K3', 'C2', 'Pat')
                insert into SalesContacts (UID, CustUID, Name) values ('S1', 'L1', 'Pat')
                insert into Proposal (UID, CustUID, SalesUID, Contact) values ('P1', 'C1', 'L1', 'Bob'), ('P2', '', 'L1', 'Pat'), ('P3', 'C9', 'L1', 'Pat')");
            DataTable t = db.Run(@"exec dbo.UpdateContact 1
                exec dbo.UpdateContact 4
                select ContactUID, BillContactUID, MailContactUID from Cust");
            Assert.Equal(new object[] { "K1", "K2", "K1" }, t.Rows[0].ItemArray);
            t = db.Run("select ContactUID from Proposal order by UID");
            // With mode 4, P1 takes K2 from customer C1, and P2, which has no customer, takes S1
            // from its lead's SalesContacts. P3's customer C9 has no contact named Pat, so it
            // stays null rather than taking C2's K3 or the lead's S1.
            Assert.Equal(new object[] { "K2", "S1", DBNull.Value }, new[] { t.Rows[0][0], t.Rows[1][0], t.Rows[2][0] });
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// UpdateContact 10 fills contact rows from their customer according to role. K1 is both
        /// ContactUID and MailContactUID. Its empty Email becomes the customer's Email, Phone1
        /// becomes the unformatted Phone labelled Business, and Phone2 becomes the Fax labelled
        /// Fax.
        /// </summary>
        [Fact]
        public void Process505FillsEmptyEmailsAndPhoneSlotsFromTheOwner()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name, ContactUID, BillContactUID, MailContactUID, Email, BillingEmail, Phone, FPhone, Fax, FFax, BillPhone, fBillPhone) values
                    ('C1', 'Acme', 'K1', 'K2', 'K1', 'main@a', 'bill@a', '5551110000', '(555)111-0000', '5552220000', '(555)222-0000', '5551110000', '(555)111-0000')
                insert into CustCont (UID, CustUID, Name, Email) values ('K1', 'C1', 'Ann', ''), ('K2', 'C1', 'Bob', 'keep@a')
                insert into Sales (UID, Name, ContactUID, Phone, Cell, BillPhone) values ('L1', 'Lead', 'S1', '777', '888', '999')
                insert into SalesContacts (UID, CustUID, Name) values ('S1', 'L1', 'Sam')");
            DataTable t = db.Run(@"exec dbo.UpdateContact 10
                select Email, Phone1, Phonelbl1, Phone2, Phonelbl2 from CustCont order by UID");
            Assert.Equal(new object[] { "main@a", "5551110000", "Business", "5552220000", "Fax" }, t.Rows[0].ItemArray);
            // K2 is the BillContactUID. Its own Email stays, Phone1 is BillPhone labelled Billing,
            // and Phone2 is an empty string with a null label.
            Assert.Equal(new object[] { "keep@a", "5551110000", "Billing", "", DBNull.Value }, t.Rows[1].ItemArray);
            // Process505 1 does the same for lead contacts: the Phone, BillPhone and Cell of lead
            // L1 land in slots 1 to 3 with the labels Business, Billing and Mobile.
            t = db.Run(@"exec dbo.Process505 1
                select Phone1, Phonelbl1, Phone2, Phonelbl2, Phone3, Phonelbl3 from SalesContacts");
            Assert.Equal(new object[] { "777", "Business", "999", "Billing", "888", "Mobile" }, t.Rows[0].ItemArray);
            // The lead also gets its own UID as BillingUID and its contact S1 as BillContactUID.
            Assert.Equal("L1:S1", db.Value("select BillingUID + ':' + BillContactUID from Sales"));
        }

        /// <summary>
        /// Process1008 makes one WorkGroup per zone, reusing the zone's UID. It then adds one
        /// WorkDetail per vendor with IsSub 1 whose Zone text names a zone. V2, with IsSub 0, and
        /// V3, whose zone East is not in Zones, get none.
        /// </summary>
        [Fact]
        public void Process1008MakesWorkGroupsFromZones()
        {
            using Db db = OldDb(@"insert into Zones (UID, Name) values ('Z1', 'North'), ('Z2', 'South')
                insert into Vendor (UID, Name, Zone, IsSub) values ('V1', 'Alpha', 'North', 1), ('V2', 'Beta', 'North', 0), ('V3', 'Gamma', 'East', 1), ('V4', 'Delta', 'South', 1)");
            DataTable t = db.Run(@"exec dbo.Process1008
                exec dbo.Process1008
                select UID, WorkGroupUID, WorkGroup, TechUID, TechName from WorkDetail order by UID");
            Assert.Equal(new object[] { "V1", "Z1", "North", "V1", "Alpha" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "V4", "Z2", "South", "V4", "Delta" }, t.Rows[1].ItemArray);
            // Two rows after two runs show that the second run adds no duplicates.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal(new[] { "North", "South" }, Column(db.Run("select Name from WorkGroup order by UID")));
            // V3's Zone matches no zone, so its ZoneUID stays null.
            Assert.Equal(DBNull.Value, db.Value("select ZoneUID from Vendor where UID = 'V3'"));
        }

        /// <summary>
        /// Process217 takes a table name and copies phones from the contacts named in ContactUID,
        /// BillContactUID and MailContactUID. K1 gives Phone1, FPhone1 and the label Office. Its
        /// Phone2 is empty, and Faxlbl comes out empty even though Phonelbl2 says Fax. K2 fills
        /// both the bill and the mail columns with 333 and Desk.
        /// </summary>
        [Fact]
        public void Process217CopiesContactPhonesBackToTheOwner()
        {
            using Db db = OldDb(@"insert into CustCont (UID, Name, Phone1, FPhone1, Phonelbl1, Phone2, Phonelbl2) values ('K1', 'Ann', '111', '(111)', 'Office', '', 'Fax'), ('K2', 'Bob', '333', '(333)', 'Desk', null, null)
                insert into Maint (UID, ContactUID, BillContactUID, MailContactUID) values ('M1', 'K1', 'K2', 'K2')");
            DataTable t = db.Run(@"exec dbo.Process217 'dbo.Maint'
                select PhoneLbl, Phone, FPhone, Faxlbl, BillPhoneLbl, BillPhone, MailPhoneLbl, MailPhone from Maint");
            Assert.Equal(new object[] { "Office", "111", "(111)", "", "Desk", "333", "Desk", "333" }, t.Rows[0].ItemArray);
            Assert.Equal(0, db.Value(DisabledTriggers));
            // A table that does not exist makes the call fail with an error naming it in lower
            // case.
            Assert.Contains("nosuch", db.Fails("exec dbo.Process217 'NoSuch'"));
        }

        /// <summary>
        /// process80132 decodes the base64 text in Signature into the PNGSignature column. G1 is
        /// valid base64, and its stored bytes are compared with Convert.FromBase64String on the
        /// same text. G2 is not valid base64 and G3 is null; both leave PNGSignature null while G1
        /// is still converted.
        /// </summary>
        [Fact]
        public void Process80132DecodesSignaturesAndSkipsBadOnes()
        {
            using Db db = OldDb("insert into Service (UID, Signature) values ('G1', 'iVBORw0KGgo='), ('G2', 'not base64!'), ('G3', null)");
            DataTable t = db.Run("exec dbo.process80132 'Service'\nselect PNGSignature from Service order by UID");
            Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), t.Rows[0][0]);
            Assert.Equal(DBNull.Value, t.Rows[1][0]);
            Assert.Equal(DBNull.Value, t.Rows[2][0]);
        }

        /// <summary>
        /// buildProcs runs twice in one batch, so running it over procedures that already exist
        /// must succeed. The count of exactly 10 objects of that xtype shows nothing was
        /// duplicated.
        /// </summary>
        [Fact]
        public void BuildProcsCreatesProceduresThatRun()
        {
            using Db db = OldDb(@"insert into Service (UID, CustName) values ('S1', 'Acme')
                insert into Proposal (UID) values ('P1')
                insert into SMPUser (UID, UserName) values ('U1', 'tech1')
                insert into Inventory (UID, Name, Number) values ('I1', 'Widget', 'W-1')
                insert into InvenSnap (UID, ItemUID, InvenDetailUID, SnapShotDate, Quantity) values ('N1', 'I1', '', '2024-01-01', 5), ('N2', 'I1', '', '2024-02-01', 7), ('N3', 'I1', '', '2024-03-01', 9)");
            db.Run("exec dbo.buildProcs\nexec dbo.buildProcs");
            Assert.Equal(10, db.Value("select count(*) from sysobjects where xtype = 'TP'"));
            DataTable t = db.Run("exec dbo.GetOrderType 'P1'");
            // GetOrderType returns one row of four flags; for P1, which exists only in Proposal,
            // the fourth flag is 1.
            Assert.Equal(new object[] { 0, 0, 0, 1 }, t.Rows[0].ItemArray);
            // colUIDSearch takes a table, the wanted column, a key value and the key column. It
            // returns Acme for S1 and null when no row matches.
            Assert.Equal("Acme", db.Value("exec dbo.colUIDSearch 'Service', 'CustName', 'S1', 'UID'"));
            Assert.Equal(DBNull.Value, db.Value("exec dbo.colUIDSearch 'Service', 'CustName', 'nope', 'UID'"));
            // cService does not exist yet, so the count for S1 is 0 and CheckForCustRows 8 returns
            // 1.
            Assert.Equal(0, db.Value("exec dbo.GetCustomRowCountS 'S1'"));
            Assert.Equal(1, db.Value("exec dbo.CheckForCustRows 8"));
            // Once cService exists, CreateCustomSRow adds the S1 row. CreateCustomIRow runs
            // without a cInstall table and adds nothing, and CheckForCustRows 8 then returns 0.
            db.Run("create table cService (UID varchar(20), MasterUID varchar(20))\nexec dbo.CreateCustomSRow 'S1'\nexec dbo.CreateCustomIRow 'S1'");
            Assert.Equal(1, db.Value("exec dbo.GetCustomRowCountS 'S1'"));
            Assert.Equal(0, db.Value("exec dbo.GetCustomRowCountI 'S1'"));
            Assert.Equal(0, db.Value("exec dbo.CheckForCustRows 8"));
            // TPClock writes UserLog rows numbered by RecUID, with the UserName looked up from
            // SMPUser: row 1 for 'Log In' and row 2 for 'Log Out'.
            db.Run("exec dbo.TPClock 'U1', 'Log In'\nexec dbo.TPClock 'U1', 'Log Out'");
            Assert.Equal("tech1:Log Out", db.Value("select UserName + ':' + Action from UserLog where RecUID = 2"));
            // getLogOutUID takes a RecUID. For log-in row 1 it returns the later log-out; for row
            // 2, itself a log-out, Action is 'None'.
            Assert.Equal("Log Out", db.Run("exec dbo.getLogOutUID 1").Rows[0]["Action"]);
            Assert.Equal("None", db.Run("exec dbo.getLogOutUID 2").Rows[0]["Action"]);
            db.Run("exec dbo.TPClock 'U1', 'Log Out'\nupdate UserLog set Notes = 'moved' where RecUID = 2");
            // A second log-out gets RecUID 3, yet for log-in 1 the result stays RecUID 2, the
            // first log-out after it, even after row 2's Notes change.
            Assert.Equal(2, db.Run("exec dbo.getLogOutUID 1").Rows[0]["RecUID"]);
            // The snapshots hold 5, 7 and 9 at three dates. Asking for a date between the second
            // and the third returns 7, the latest snapshot on or before it.
            Assert.Equal(7m, db.Run("exec dbo.sp_inventorysnapshot '2024-02-15'").Rows[0]["Quantity"]);
        }

        /// <summary>
        /// Process1119 moves CustEQ and MatLink rows into CustEquip. Q1 has no links and is copied
        /// with its serial and its Location name. Q2 holds 5 and has links ML1 for 2 and ML2 for 1;
        /// each link becomes its own row with its own serial, and Q2 keeps the remaining 5 - 2 - 1
        /// = 2.
        /// </summary>
        [Fact]
        public void Process1119MergesCustEQIntoCustEquipAndEmptiesTheSources()
        {
            using Db db = OldDb(@"insert into Location (UID, Name) values ('LOC1', 'Warehouse'), ('LOC2', 'Site')
                insert into Service (UID, CustUID, CustName) values ('SVC1', 'C9', 'Nine Inc')
                insert into CustEQ (UID, CustUID, CustName, Quantity, AddDate, ItemName, LocationUID, SerialNumber) values
                    ('Q1', 'C1', 'One', 1, '2020-01-01', 'Router', 'LOC1', 'SN1'), ('Q2', 'C2', 'Two', 5, '2020-02-02', 'Switch', 'LOC2', '')
                insert into MatLink (UID, CustEQUID, Quantity, SerialNumber) values ('ML1', 'Q2', 2, 'A'), ('ML2', 'Q2', 1, 'B')
                insert into MatLink (UID, OrderUID, Quantity, CustUID) values ('ML3', 'SVC1', 1, '')
                insert into Repair (UID, CustEQUID, SerialNumber) values ('RP1', 'Q2', 'A'), ('RP2', 'Q2', 'Z')
                insert into POItem (UID, MatLinkUID, CustEQUID) values ('PO1', 'ML3', null), ('PO2', 'ML1', 'keep')");
            DataTable t = db.Run(@"exec dbo.Process1119
                select UID, CustUID, Quantity, IsEquipment, SerialNumber, ItemName, Location from CustEquip order by UID");
            Assert.Equal(new object[] { "ML1", "C2", 2m, true, "A", "Switch", "Site" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "ML2", "C2", 1m, true, "B", "Switch", "Site" }, t.Rows[1].ItemArray);
            // ML3 has no CustEQ but does have an OrderUID. Its CustUID comes from that Service
            // row, IsEquipment is false, and item, serial and location stay null.
            Assert.Equal(new object[] { "ML3", "C9", 1m, false, DBNull.Value, DBNull.Value, DBNull.Value }, t.Rows[2].ItemArray);
            Assert.Equal(new object[] { "Q1", "C1", 1m, true, "SN1", "Router", "Warehouse" }, t.Rows[3].ItemArray);
            Assert.Equal(new object[] { "Q2", "C2", 2m, true, "", "Switch", "Site" }, t.Rows[4].ItemArray);
            // Repair RP1 has serial A and now points at ML1, the new row with that serial. RP2's
            // serial Z matches no row, so it keeps Q2.
            Assert.Equal(new[] { "ML1", "Q2" }, Column(db.Run("select CustEQUID from Repair order by UID")));
            // PO1 had a null CustEQUID and takes its MatLinkUID, ML3; PO2 keeps the value it
            // already held.
            Assert.Equal(new[] { "ML3", "keep" }, Column(db.Run("select CustEQUID from POItem order by UID")));
            Assert.Equal(0, db.Value("select (select count(*) from MatLink) + (select count(*) from CustEQ)"));
            Assert.Equal(0, db.Value(DisabledTriggers));
            // a link that already holds the equipment's UID keeps it; the rest gets a new UID
            t = db.Run(@"insert into CustEQ (UID, CustUID, Quantity, ItemName) values ('Q3', 'C3', 4, 'Hub')
                insert into MatLink (UID, Quantity) values ('Q3', 1)
                exec dbo.Process1119
                select UID, Quantity from CustEquip where CustUID = 'C3' order by Quantity");
            // MatLink Q3 keeps the UID Q3 for its 1, while the remaining 4 - 1 = 3 goes to a row
            // with a new UID.
            Assert.Equal(new object[] { "Q3", 1m }, t.Rows[0].ItemArray);
            Assert.Equal(3m, t.Rows[1]["Quantity"]);
        }

        /// <summary>
        /// Process1014 turns each OrderTech row into tasks. For OT1, labor is 3 h × 80 = 240,
        /// taxable, and travel is 1 h × 50 = 50, nontaxable because TravelNonTaxable is 1. Weekend
        /// has ActualWeekend 0 and ExpectedWeekend 2, and it is billed as 2 h × 120 = 240.
        /// </summary>
        [Fact]
        public void Process1014TurnsOrderTechTimeIntoTasksLinksAndTotals()
        {
            using Db db = OldDb(@"insert into Service (UID, OrderNumber, Labor, LaborTaxable) values ('SO1', 100, 999, 999), ('SO2', 101, 50, 50)
                insert into OrderTech (UID, OrderUID, OrderNumber, Tech, DateIn, TimeStart, ActualLabor, ActualTravel, ActualWeekend, ActualOverTime, ActualCustom,
                    ExpectedLabor, ExpectedTravel, ExpectedWeekend, ExpectedOverTime, ExpectedCustom, LaborRate, LaborCost, TravelRate, TravelCost, WeekendRate, WeekendCost, TravelNonTaxable)
                    values ('OT1', 'SO1', 100, 'Tom', '2024-05-01', '2024-05-01 08:30', 3, 1, 0, 0, 0, 0, 0, 2, 0, 0, 80, 40, 50, 20, 120, 60, 1)
                insert into OrderDetail (UID, DetailUID, OrderUID, ItemTypeCode, InvoicedCount) values ('ODT1', 'OT1', 'SO1', 1, 4), ('ODX', 'GONE', 'SO1', 1, 0)
                insert into OrderInvLink (UID, dUID, DetailUID, OrderUID, InvoiceUID, InvoiceNumber, InvoicedQty, OrderNumber) values
                    ('OL1', 'OT1', 'ODT1', 'SO1', 'INV1', 7, 4, 100), ('OL9', 'GONE', 'ODX', 'SO1', 'INV1', 7, 1, 100)
                insert into OrderTask (UID, OrderUID, EditDateTime) values ('CVOLD', 'SO1', null), ('KEEP', 'SO2', getdate())");
            DataTable t = db.Run(@"exec dbo.Process1014
                select BillHours, LaborRate, NonTaxable, TotalCharge from OrderTask where OrderUID = 'SO1' order by RecUID");
            Assert.Equal(new object[] { 3m, 80m, false, 240m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1m, 50m, true, 50m }, t.Rows[1].ItemArray);
            Assert.Equal(new object[] { 2m, 120m, false, 240m }, t.Rows[2].ItemArray);
            // KEEP, on SO2, has an EditDateTime and is still present.
            Assert.Equal("KEEP", db.Value("select UID from OrderTask where OrderUID = 'SO2'"));
            // ODX refers to GONE, a tech row that does not exist, and it is deleted.
            Assert.Equal(0, db.Value("select count(*) from OrderDetail where UID = 'ODX'"));
            t = db.Run("select UID, DetailUID, InvoicedQty, InvoicedAmt from OrderInvLink order by RecUID");
            // The old link's 4 invoiced hours are spread over the tasks in order: 3 to labor at
            // 240, 1 to travel at 50 and none left for weekend. Two links remain.
            Assert.Equal(new object[] { "OL1", "ODT1", 3m, 240m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1m, 50m }, new[] { t.Rows[1]["InvoicedQty"], t.Rows[1]["InvoicedAmt"] });
            Assert.Equal(2, t.Rows.Count);
            t = db.Run("select Labor, CostLabor, LaborTaxable, LaborNoTax from Service order by UID");
            // SO1's totals are rebuilt from the tasks: Labor is 240 + 50 + 240 = 530, CostLabor is
            // 3 × 40 + 1 × 20 + 2 × 60 = 260, LaborTaxable is 480 and LaborNoTax is 50. SO2 has no
            // tech rows, and its Labor of 50 resets to 0.
            Assert.Equal(new object[] { 530m, 260m, 480m, 50m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 0m, 0m, 0m, 0m }, t.Rows[1].ItemArray);
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// OT1 bills 3, 1 and 2 hours. Its single detail line, with 6 invoiced, becomes one detail
        /// line per task, and each task's OrderDetailUID has a matching invoice link, which gives
        /// counts of 3, 3 and 3.
        /// </summary>
        [Fact]
        public void Process1014MakesOneDetailLinePerTaskWithItsInvoiceLink()
        {
            using Db db = OldDb(@"insert into Service (UID, OrderNumber) values ('SO1', 100)
                insert into OrderTech (UID, OrderUID, OrderNumber, ActualLabor, ActualTravel, ActualWeekend, LaborRate, TravelRate, WeekendRate) values ('OT1', 'SO1', 100, 3, 1, 2, 80, 50, 120)
                insert into OrderDetail (UID, DetailUID, OrderUID, ItemTypeCode, InvoicedCount) values ('ODT1', 'OT1', 'SO1', 1, 6)
                insert into OrderInvLink (UID, dUID, DetailUID, OrderUID, InvoiceUID, InvoiceNumber, InvoicedQty, OrderNumber) values ('OL1', 'OT1', 'ODT1', 'SO1', 'INV1', 7, 6, 100)");
            DataTable t = db.Run(@"exec dbo.Process1014
                select (select count(*) from OrderTask) as tasks, (select count(*) from OrderDetail) as lines,
                    (select count(*) from OrderInvLink l join OrderTask k on k.OrderDetailUID = l.DetailUID) as linked");
            Assert.Equal(new object[] { 3, 3, 3 }, t.Rows[0].ItemArray);
            // run again in the same session: it runs through and turns the triggers back on
            db.Run("exec dbo.Process1014");
            Assert.Equal(0, db.Value(DisabledTriggers));
        }

        /// <summary>
        /// For proposals, PropTech PT1 has only expected hours. Labor is scheduled for 6 h but
        /// billed for 4 h, the OrderQty already converted through PL1, and 4 × 100 gives 400.
        /// Travel bills its 1 h × 60 = 60.
        /// </summary>
        [Fact]
        public void Process1014BillsExpectedHoursOnProposalsUpToTheConvertedCount()
        {
            using Db db = OldDb(@"insert into Proposal (UID, OrderNumber, Labor) values ('PR1', 5, 77)
                insert into PropTech (UID, OrderUID, OrderNumber, ActualLabor, ActualTravel, ActualWeekend, ActualOverTime, ActualCustom,
                    ExpectedLabor, ExpectedTravel, ExpectedWeekend, ExpectedOverTime, ExpectedCustom, LaborRate, LaborCost, TravelRate, TravelCost)
                    values ('PT1', 'PR1', 5, 0, 0, 0, 0, 0, 6, 1, 0, 0, 0, 100, 50, 60, 30)
                insert into PropDetail (UID, DetailUID, OrderUID, ItemTypeCode) values ('PDT1', 'PT1', 'PR1', 1)
                insert into PropOrderLink (UID, dUID, DetailUID, ProposalUID, OrderUID, OrderQty) values ('PL1', 'PT1', 'PDT1', 'PR1', 'SO9', 4)
                insert into PropServices (UID, OrderUID, TotalRetail, TotalCost, NonTaxable) values ('PS1', 'PR1', 30, 10, 0), ('PS2', 'PR1', 20, 5, 1)
                insert into Invoice (UID, InvoiceTypeCode, Labor) values ('IN7', 7, 11), ('IN1', 1, 11)
                insert into Recurring (UID, Labor) values ('RC1', 33)");
            DataTable t = db.Run(@"exec dbo.Process1014
                select BillHours, ScheduledHours, TotalCharge from PropTask order by RecUID");
            Assert.Equal(new object[] { 4m, 6m, 400m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1m, 1m, 60m }, t.Rows[1].ItemArray);
            // The link's OrderAmt becomes 4 × 100 = 400.
            Assert.Equal(new object[] { 4m, 400m }, db.Run("select OrderQty, OrderAmt from PropOrderLink where UID = 'PL1'").Rows[0].ItemArray);
            t = db.Run("select Labor, LaborTaxable, Service, CostService, ServiceTaxable, ServiceNoTax from Proposal");
            // Proposal totals come out as Labor 400 + 60 = 460, all of it taxable, and Service 30
            // + 20 = 50 from PropServices. The service cost is 10 + 5 = 15, split by NonTaxable
            // into 30 taxable and 20 not.
            Assert.Equal(new object[] { 460m, 460m, 50m, 15m, 30m, 20m }, t.Rows[0].ItemArray);
            // Invoice IN1, with InvoiceTypeCode 1, has its Labor of 11 set to 0, while IN7, with
            // code 7, keeps 11. Recurring Labor also goes to 0.
            Assert.Equal(new object[] { 0m, 11m }, new[] { db.Value("select Labor from Invoice where UID = 'IN1'"), db.Value("select Labor from Invoice where UID = 'IN7'") });
            Assert.Equal(0m, db.Value("select Labor from Recurring"));
        }

        /// <summary>
        /// DoCustomConvert builds tabs from old layouts and labels. CustCustomLayout rows land on
        /// module 5's Custom tab: Color comes first at left 0, top 0 in column 1, and Size sits
        /// beside it in column 2.
        /// </summary>
        [Fact]
        public void DoCustomConvertBuildsTabsFieldsAndGridAndDropsOldTables()
        {
            using Db db = OldDb(@"insert into CustCustomLayout (UID, FieldName, FieldDescription, FieldType, FieldLength) values ('CL1', 'Color', 'Color', 1, 20), ('CL2', 'Size', 'Size', 2, 0)
                update CustDefaults set Label1 = 'Gate Code', ContractLabel2 = 'PO Ref', CustEQLabel1 = 'Asset Tag'
                insert into Territories (UID, Name) values ('T1', 'East'), ('T2', 'West')
                create table cServiceTable (UID varchar(20))");
            db.Run("exec dbo.DoCustomConvert");
            // A string.Format template in which {0} is the ModuleID and {1} the TabName; ordering
            // by iTop, iLeft and col lists the fields in grid order.
            const string fields = @"select l.FieldName, l.FieldType, d.col, d.iLeft, d.iTop, l.PickList from cfHeader h join cfDetail d on d.HeaderUID = h.UID
                join cfLayout l on l.UID = d.FieldUID where h.ModuleID = {0} and h.TabName = '{1}' order by d.iTop, d.iLeft, d.col";
            DataTable t = db.Run(string.Format(fields, 5, "Custom"));
            Assert.Equal(new object[] { "Color", 1, 1, 0, 0, "" }, t.Rows[0].ItemArray);
            Assert.Equal(2, t.Rows[1]["col"]);
            t = db.Run(string.Format(fields, 5, "Standard"));
            // A label such as 'Gate Code' becomes the field GateCode, with its space removed, and
            // is placed before the fixed fields. The sixth field, Source, starts a new row at left
            // 0, top 36.
            Assert.Equal(new[] { "GateCode", "Software", "InstallDate", "SellingPrice", "BusinessHours", "Source", "Revenue" }, Column(t));
            Assert.Equal(new object[] { 0, 36 }, new[] { t.Rows[5]["iLeft"], t.Rows[5]["iTop"] });
            t = db.Run(string.Format(fields, 1, "Standard"));
            // The fifth field on module 1's Standard tab gets a pick list of Territories names
            // joined by newlines.
            Assert.Equal("East\nWest", t.Rows[4]["PickList"]);
            // a new tab's grid starts at the top left, also after the sales tab
            Assert.Equal(new object[] { "PORef", 1, 0, 0, 0, "" }, db.Run(string.Format(fields, 6, "Standard")).Rows[0].ItemArray);
            // ContractLabel2 'PO Ref' and CustEQLabel1 'Asset Tag' lose their spaces in the same
            // way, and each field heads its own module's Standard tab.
            Assert.Equal(new object[] { "AssetTag", 1, 0, 0, 0, "" }, db.Run(string.Format(fields, 35, "Standard")).Rows[0].ItemArray);
            Assert.Equal(4, db.Run(string.Format(fields, 8, "Standard")).Rows.Count);
            // Territories, LeadStatus and the old cServiceTable are dropped.
            Assert.Equal(0, db.Value("select count(*) from sysobjects where name in ('Territories', 'LeadStatus', 'cServiceTable')"));
        }

        // The custom tables that the custom-field setup makes from the layouts of DoCustomConvert.
        const string CustomTables = @"update CustDefaults set Label1 = 'Gate Code', Label3 = 'Alarm #', ContractLabel2 = 'PO Ref', CustEQLabel3 = 'Room'
            create table cCust (UID varchar(20), MasterUID varchar(20), Software varchar(40), InstallDate datetime, SellingPrice money, BusinessHours varchar(20), Source varchar(40), Revenue money, GateCode varchar(40), Alarm varchar(40))
            create table cSales (UID varchar(20), MasterUID varchar(20), Source varchar(40), Revenue money, County varchar(30), Territory varchar(40), LeadStatus varchar(40))
            create table cMaint (UID varchar(20), MasterUID varchar(20), PORef varchar(40))
            create table cCustEQ (UID varchar(20), MasterUID varchar(20), Room varchar(40))
            create table cService (UID varchar(20), MasterUID varchar(20), DispatchDateTime datetime, StartDate datetime, EndDate datetime, WorkOrderStatusDate datetime, IsDownloadedByTechnician bit, DateDownloaded datetime)
            ";

        /// <summary>
        /// FillCustCustom copies Cust into cCust with MasterUID equal to UID. Columns with matching
        /// names copy directly. Field1 goes to GateCode under Label1 'Gate Code', and Field3 goes
        /// to Alarm under Label3 'Alarm #', with spaces and '#' dropped.
        /// </summary>
        [Fact]
        public void FillCustCustomCopiesLabelledFieldsAndDetailRows()
        {
            using Db db = OldDb(CustomTables + @"insert into Cust (UID, Name, Software, Revenue, Field1, Field3) values ('C1', 'Acme', 'SW1', 10, '1234', 'A-9')
                insert into cfLayout (UID, ModuleID, FieldName, AsDetail) values ('F1', 5, 'Color', 1)
                alter table CustCustomTable add Color varchar(20)
                insert into CustCustomTable (UID, CustUID, CustName, Color) values ('CC1', 'C1', 'Acme', 'Red')
                create table cCustd (UID varchar(20), CustUID varchar(20), CustName varchar(255), MasterUID varchar(20), Color varchar(20))");
            DataTable t = db.Run("exec dbo.FillCustCustom\nselect UID, MasterUID, Software, Revenue, GateCode, Alarm from cCust");
            Assert.Equal(new object[] { "C1", "C1", "SW1", 10m, "1234", "A-9" }, t.Rows[0].ItemArray);
            t = db.Run("select * from cCustd");
            // Color is a cfLayout field marked AsDetail, so CustCustomTable rows are copied into
            // cCustd, with MasterUID set from CustUID.
            Assert.Equal(new object[] { "CC1", "C1", "Acme", "C1", "Red" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void FillSalesCustomCopiesLeadFields()
        {
            using Db db = OldDb(CustomTables + "insert into Sales (UID, Source, County, Territory, LeadStatus) values ('L1', 'Web', 'Cook', 'East', 'Hot')");
            DataTable t = db.Run("exec dbo.FillSalesCustom\nselect * from cSales");
            // Lead columns with matching names are copied; Revenue stays null because the lead
            // sets none.
            Assert.Equal(new object[] { "L1", "L1", "Web", DBNull.Value, "Cook", "East", "Hot" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void FillContractCustomCopiesLabelledContractFields()
        {
            using Db db = OldDb(CustomTables + "insert into Maint (UID, CustField1, CustField2) values ('M1', 'x', 'PO-77')");
            DataTable t = db.Run("exec dbo.FillContractCustom\nselect * from cMaint");
            // Only CustField2 has a label, ContractLabel2 'PO Ref', so its value lands in PORef.
            Assert.Equal(new object[] { "M1", "M1", "PO-77" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void FillCustEQCustomCopiesLabelledEquipmentFields()
        {
            using Db db = OldDb(CustomTables + "insert into CustEquip (UID, CustField1, CustField3) values ('E1', 'x', 'R12')");
            DataTable t = db.Run("exec dbo.FillCustEQCustom\nselect * from cCustEQ");
            // CustEQLabel3 'Room' maps CustField3 into the Room column.
            Assert.Equal(new object[] { "E1", "E1", "R12" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void FillServiceCustomCopiesDispatchFields()
        {
            using Db db = OldDb(CustomTables + "insert into Service (UID, DispatchDateTime, IsDownloadedbyTechnician) values ('S1', '2024-01-02 03:04', 1)");
            DataTable t = db.Run("exec dbo.FillServiceCustom\nselect UID, MasterUID, DispatchDateTime, IsDownloadedByTechnician from cService");
            // IsDownloadedbyTechnician differs from the target column only in letter case and is
            // still copied.
            Assert.Equal(new object[] { "S1", "S1", new DateTime(2024, 1, 2, 3, 4, 0), true }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void FillInstallCustomCopiesDispatchFieldsOnlyWhenTheTableExists()
        {
            using Db db = OldDb("insert into Install (UID, DateDownloaded) values ('I1', '2024-02-02')");
            // Runs before cInstall exists and is expected to complete without copying anything.
            db.Run("exec dbo.FillInstallCustom");
            db.Run("create table cInstall (UID varchar(20), MasterUID varchar(20), DispatchDateTime datetime, StartDate datetime, EndDate datetime, WorkOrderStatusDate datetime, IsDownloadedByTechnician bit, DateDownloaded datetime)");
            DataTable t = db.Run("exec dbo.FillInstallCustom\nselect UID, MasterUID, DateDownloaded from cInstall");
            Assert.Equal(new object[] { "I1", "I1", new DateTime(2024, 2, 2) }, t.Rows[0].ItemArray);
        }

        /// <summary>
        /// Process708 resolves the ParentID text to the UID of the row whose InventoryID, or
        /// ServiceID for ServiceItem, equals it. It builds FullName as the parent's name, a colon,
        /// then the row's own name.
        /// </summary>
        [Fact]
        public void Process708SetsParentsAndFullNames()
        {
            using Db db = OldDb(@"insert into Inventory (UID, Name, InventoryID, ParentID) values ('IP', 'Cables', 'CAB', null), ('IC', 'Cat6', 'CAT6', 'CAB'), ('IS', 'Self', 'SELF', 'SELF')
                insert into ServiceItem (UID, Name, ServiceID, ParentID) values ('SP', 'Labor', 'LAB', null), ('SC', 'Install', 'INS', 'LAB')");
            // ServiceItem's own trigger also fills parents; without it the job's statement has to
            DataTable t = db.Run(@"disable trigger all on ServiceItem
                exec dbo.Process708
                select UID, ParentUID, FullName from Inventory union all select UID, ParentUID, FullName from ServiceItem order by UID");
            Assert.Equal(new object[] { "IC", "IP", "Cables:Cat6" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "IP", DBNull.Value, "Cables" }, t.Rows[1].ItemArray);
            // IS names itself as its parent, so ParentUID stays null and FullName is just its own
            // name.
            Assert.Equal(new object[] { "IS", DBNull.Value, "Self" }, t.Rows[2].ItemArray);
            Assert.Equal(new object[] { "SC", "SP", "Labor:Install" }, t.Rows[3].ItemArray);
            Assert.Equal(new object[] { "SP", DBNull.Value, "Labor" }, t.Rows[4].ItemArray);
        }

        /// <summary>
        /// convertCustHour collapses each customer's prepaid hours into one never-expiring balance
        /// on the given ServiceItem. C1 bought 6 + 4 = 10 hours and used 3 + 1.5 = 4.5 on tasks,
        /// which leaves 5.5.
        /// </summary>
        [Fact]
        public void ConvertCustHourLeavesOneNeverExpiringBalanceOfPurchasedMinusUsed()
        {
            using Db db = OldDb(@"insert into Cust (UID, Name) values ('C1', 'Acme'), ('C2', 'Best')
                insert into ServiceItem (UID, Name) values ('SI1', 'Prepaid Support')
                insert into CustHours (UID, CustUID, Quantity, Remaining, isExpired, ServiceItemUID) values ('H1', 'C1', 6, 6, 0, 'OLD'), ('H2', 'C1', 4, 1, 0, 'OLD'), ('H3', 'C2', 2, 2, 0, 'OLD')
                insert into OrderTask (UID, CustUID, OrderUID, DateIn, PrepaidHours) values ('T1', 'C1', 'O1', '2024-01-05', 3), ('T2', 'C1', 'O2', '2024-02-05', 1.5), ('T3', 'C2', 'O3', '2024-03-05', 2)");
            DataTable t = db.Run(@"exec dbo.convertCustHour 'SI1'
                select CustName, Quantity, Remaining, isExpired, NeverExpire, ServiceItemUID, ServiceItem from CustHours where isExpired = 0");
            // Only C1 has an active row, since C2's 2 hours bought and 2 used net to 0.
            Assert.Single(t.Rows);
            Assert.Equal(new object[] { "Acme", 10m, 5.5m, false, true, "SI1", "Prepaid Support" }, t.Rows[0].ItemArray);
            // The old rows are expired, each with Remaining set to 0.
            Assert.Equal(0m, db.Value("select sum(Remaining) from CustHours where isExpired = 1"));
            t = db.Run("select TransAmount, EndAmount, DetailUID from CustHourTrans order by TransAmount desc");
            // The transactions are a +10 purchase with an empty DetailUID, ending at 5.5, then one
            // debit per task carrying that task's UID. The descending order leaves no place for
            // any C2 row, so C2 gets no transactions.
            Assert.Equal(new object[] { 10m, 5.5m, "" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { -1.5m, 0m, "T2" }, t.Rows[1].ItemArray);
            Assert.Equal(new object[] { -3m, 0m, "T1" }, t.Rows[2].ItemArray);
        }

        /// <summary>
        /// Seed rows for both search tests: three records that can match, plus the mSearch rows
        /// that tie Cust, CustCont and Service fields to search types and module texts.
        /// </summary>
        const string SearchRows = @"insert into Cust (UID, Name, Phone, Contact, Notes) values ('C1', 'Acme Corp', '5551234', 'Ann', 'gate code is 1234'), ('C2', 'Best Ltd', '5559999', 'Bob', null)
            insert into CustCont (UID, CustUID, Name) values ('K1', 'C2', 'Acme Liaison')
            insert into Service (UID, CustName, OrderNumber, DateTimeIn) values ('S1', 'Acme Corp', 1001, '2024-01-05 10:30')
            insert into mSearch (TABLENAME, FieldName, sType, mMod) values ('Cust', 'Name', 1, '5'), ('Cust', 'Phone', 3, '5'), ('Service', 'CustName', 1, '8'),
                ('CustCont', 'Name', 1, '5'), ('Service', 'OrderNumber', 7, '8'), ('Cust', 'Notes', 6, '5')";

        [Fact]
        public void BuildMSearchQueryFindsMatchesAndDescribesThem()
        {
            using Db db = OldDb(SearchRows);
            // The return value, read through exec @r, is 4 for 'acme' with these arguments. The
            // described results are read from tSrch2, which is the given name with 2 appended.
            Assert.Equal(4, db.Value("declare @r int\nexec @r = dbo.BuildMSearchQuery 'tSrch', 0, 'acme', 0, 0, 1, 0, 1, 0, 0, 0, 'order by UID'\nselect @r"));
            DataTable t = db.Run("select UID, JumpMod, MasterUID, CustName, iDesc from tSrch2 order by UID");
            Assert.Equal(new object[] { "C1", "Customers", "C1", "", "Customer" }, t.Rows[0].ItemArray);
            // K1 matched as a customer contact: its JumpMod is 'Cust.Contacts', its MasterUID is
            // its customer C2, and CustName names that customer.
            Assert.Equal(new object[] { "K1", "Cust.Contacts", "C2", "(Customer: Best Ltd)", "Customer" }, t.Rows[1].ItemArray);
            // The service row's iDesc joins the customer name, the order number and DateTimeIn in
            // the server's default text form for datetimes.
            Assert.Equal(new object[] { "S1", "Service", "S1", " (Customer: Acme Corp)", "Acme Corp, Service #1001,Jan  5 2024 10:30AM" }, t.Rows[2].ItemArray);
            // In tSrch, the customer's iDesc lists Name, Contact and Phone.
            Assert.Equal("Name : Acme Corp Contact: Ann Phone: 5551234", db.Value("select iDesc from tSrch where UID = 'C1'"));
            // The last argument is an order clause. With a second statement appended to it the
            // call fails, and both Cust rows remain.
            db.Fails("exec dbo.BuildMSearchQuery 'tSrch', 0, 'acme', 0, 0, 1, 0, 1, 0, 0, 0, 'order by UID; delete from Cust'");
            Assert.Equal(2, db.Value("select count(*) from Cust"));
        }

        [Fact]
        public void BuildMSearchQueryLimitsNumbersNotesAndExactMatches()
        {
            using Db db = OldDb(SearchRows);
            // With 1 as the second argument and a single 'a', three rows come back.
            db.Run("exec dbo.BuildMSearchQuery 'tSrch', 1, 'a', 0, 1, 0, 0, 0, 0, 0, 0, ''");
            Assert.Equal(3, db.Value("select count(*) from tSrch"));
            // With 7 as the fifth argument, 'x|100' finds only S1, the one row with an
            // OrderNumber.
            db.Run("exec dbo.BuildMSearchQuery 'tSrch', 0, 'x|100', 0, 7, 0, 0, 0, 0, 0, 0, ''");
            Assert.Equal("S1", db.Value("select UID from tSrch"));
            // With 6 as the fifth argument, 'gate code' finds C1 through its Notes.
            db.Run("exec dbo.BuildMSearchQuery 'tSrch', 0, 'gate code', 0, 6, 0, 0, 0, 0, 0, 0, ''");
            Assert.Equal("C1", db.Value("select UID from tSrch"));
            // With 1 in the fourth place, only whole values match: 'acme' finds nothing, while
            // 'Best Ltd' finds C2.
            db.Run("exec dbo.BuildMSearchQuery 'tSrch', 0, 'acme', 1, 1, 0, 0, 0, 0, 0, 0, ''");
            Assert.Equal(0, db.Value("select count(*) from tSrch"));
            db.Run("exec dbo.BuildMSearchQuery 'tSrch', 0, 'Best Ltd', 1, 1, 0, 0, 0, 0, 0, 0, ''");
            Assert.Equal("C2", db.Value("select UID from tSrch"));
            // With 7 as the fifth argument, the text 'abc' makes the call fail.
            db.Fails("exec dbo.BuildMSearchQuery 'tSrch', 0, 'abc', 0, 7, 0, 0, 0, 0, 0, 0, ''");
        }

        /// <summary>
        /// CreateAnswerTable makes the given table with UID, JumpMod, MasterUID, Name, mMod and
        /// iDesc; calling it again on an existing name leaves the table empty.
        /// </summary>
        [Fact]
        public void CreateAnswerTableMakesAnEmptyTableAnew()
        {
            using Db db = new Db();
            db.Run("exec dbo.CreateAnswerTable 'tAns'\ninsert into tAns (UID, JumpMod, MasterUID, Name, mMod, iDesc) values ('X', 'Customers', 'C1', 'Acme', '5', 'Customer')");
            Assert.Equal(1, db.Value("select count(*) from tAns"));
            db.Run("exec dbo.CreateAnswerTable 'tAns'");
            Assert.Equal(0, db.Value("select count(*) from tAns"));
        }

        /// <summary>
        /// Returns the first column of each row as text, in row order; Convert.ToString turns
        /// DBNull and null into empty strings.
        /// </summary>
        static string[] Column(DataTable t)
        {
            string[] values = new string[t.Rows.Count];
            for (int i = 0; i < values.Length; i++) values[i] = Convert.ToString(t.Rows[i][0]);
            return values;
        }
    }
}
