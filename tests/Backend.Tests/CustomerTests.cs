/*
 * Exercises the database logic for customers, contacts, maintenance contracts, prepaid hours,
 * record notes and classes: each test seeds rows with plain SQL, fires the table triggers or
 * stored procedures under test, then checks the values they derive or copy onto related rows. A
 * test opens its own Db, and whole SQL batches run through it, so setup, action and final select
 * share one connection and the rows checked come from the batch's last select. Tests that touch
 * the order tables prepend QuietOrders so only the customer-side logic shapes the results. Two
 * helpers, Remaining and Column, flatten result tables for array comparisons.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Customers, contacts, contracts, prepaid hours, notes and classes (src/Customer.cs, CustHour.cs, RecNotes.cs).</summary>
    public class CustomerTests
    {
        // Other areas' triggers on the order tables stay out of these tests.
        const string QuietOrders = @"disable trigger all on Service
            disable trigger all on Install
            disable trigger all on Invoice
            disable trigger all on Proposal
            disable trigger all on Sales
            disable trigger all on PM
            disable trigger all on Payment
            ";

        [Fact]
        public void CustUpdateInsertBuildsAddressesNamesAndBillsItself()
        {
            using Db db = new Db();
            // The last insert gives C2 only a BillingUID, so its FullName and billing link must
            // come from the insert logic on Cust, not from the values supplied.
            DataTable t = db.Run(@"insert into Division (UID, Name) values ('D1', 'North')
                insert into SMPUser (UID, Name) values ('U1', 'Ann')
                insert into Vendor (UID, Name) values ('V1', 'Sub Co')
                insert into TaxCodes (UID, Name) values ('TX', 'State')
                insert into Cust (UID, Name, Address1, City, St, Zip, BillName, BillAddress1, BillCity, BillSt, BillZip, MailName, MailAddress1, FPhone,
                    DivisionUID, SalesPersonUID, Tech1UID, TaxGroupUID, IsBillable)
                values ('C1', 'Acme', '12 Main St', 'Springfield', 'IL', '62701', 'Acme AP', 'PO Box 9', 'Springfield', 'IL', '62702', 'Acme Mail', '4 Post Rd', '15551234567',
                    'D1', 'U1', 'V1', 'TX', 1)
                insert into Cust (UID, Name, BillingUID) values ('C2', 'Kid', 'C1')
                select UID, AddressBlock, BillAddressBlock, MailAddressBlock, FPhone, Phone, Division, SalesPerson, Tech1, TaxGroup, BillingUID, FullName from Cust order by UID");
            // Rows come back ordered by UID, so row 0 is C1, the billable parent, and row 1 is C2,
            // the child.
            DataRow c1 = t.Rows[0];
            Assert.Equal(globals.FormatAddressBlock("Acme", "12 Main St", "", "Springfield", "IL", "62701", ""), c1["AddressBlock"]);
            Assert.Equal(globals.FormatAddressBlock("Acme AP", "PO Box 9", "", "Springfield", "IL", "62702", ""), c1["BillAddressBlock"]);
            // MailAddressBlock joins only the non-empty parts with a newline, giving just the name
            // and the one address line here.
            Assert.Equal("Acme Mail\n4 Post Rd", c1["MailAddressBlock"]);
            // The stored FPhone '15551234567' has a leading 1: the formatted FPhone drops it to
            // give (555)123-4567, and Phone keeps the remaining ten digits.
            Assert.Equal("(555)123-4567", c1["FPhone"]);
            Assert.Equal("5551234567", c1["Phone"]);
            Assert.Equal("North", c1["Division"]);
            Assert.Equal("Ann", c1["SalesPerson"]);
            // Tech1UID points at a Vendor row, so Tech1 shows that vendor's name rather than a
            // user's.
            Assert.Equal("Sub Co", c1["Tech1"]);
            Assert.Equal("State", c1["TaxGroup"]);
            // C1 is billable and was inserted with no BillingUID, so it ends up billing itself.
            Assert.Equal("C1", c1["BillingUID"]);
            Assert.Equal("C1", t.Rows[1]["BillingUID"]);
            // FullName chains the billing parent's name and the child's name with a colon.
            Assert.Equal("Acme:Kid", t.Rows[1]["FullName"]);
        }

        [Fact]
        public void CustUpdateDeleteClearsDependentsAndRebillsCustomers()
        {
            using Db db = new Db();
            // C3 is billed by C1 and has ParentID 'AC', which is C1's CustID, so deleting C1 must
            // release both links.
            DataTable t = db.Run(@"insert into Cust (UID, Name, CustID, IsBillable) values ('C1', 'Acme', 'AC', 1), ('C2', 'Beta', '', 1)
                insert into Cust (UID, Name, BillingUID, ParentID) values ('C3', 'Kid', 'C1', 'AC')
                insert into CustCont (UID, CustUID, Name) values ('K1', 'C1', 'Bob'), ('K2', 'C1', 'Sue'), ('K3', 'C2', 'Tim')
                insert into CustHours (UID, CustUID, Quantity) values ('H1', 'C1', 5)
                delete from Cust where UID = 'C1'
                select (select count(*) from CustCont where CustUID = 'C1') as mine, (select count(*) from CustCont) as left_over,
                    (select count(*) from CustHours) as hours, BillingUID, IsBillable, ParentID from Cust where UID = 'C3'");
            Assert.Equal(0, t.Rows[0]["mine"]);
            // Only K3, which belongs to C2, survives, so the delete removes just the deleted
            // customer's contacts.
            Assert.Equal(1, t.Rows[0]["left_over"]);
            Assert.Equal(0, t.Rows[0]["hours"]);
            // With its billing parent gone, C3 is switched to bill itself and made billable, and
            // its ParentID is set to null rather than an empty string.
            Assert.Equal("C3", t.Rows[0]["BillingUID"]);
            Assert.Equal(true, t.Rows[0]["IsBillable"]);
            Assert.Equal(DBNull.Value, t.Rows[0]["ParentID"]);
        }

        [Fact]
        public void ContactUpdateFormatsPropagatesAndClears()
        {
            using Db db = new Db();
            // The bare update points both customers, the inactive C2 included, at contact K1; the
            // services are open S1 and closed S2, so the rename shows which rows follow a contact
            // change.
            DataTable t = db.Run(QuietOrders + @"insert into Cust (UID, Name, IsActive) values ('C1', 'Acme', 1), ('C2', 'Old', 0)
                insert into CustCont (UID, CustUID, Name, FPhone1, Address1, City, St, Zip) values ('K1', 'C1', 'Bob', '5551112222', '3 Elm', 'Springfield', 'IL', '62701')
                update Cust set ContactUID = 'K1', Contact = 'Bob', BillContactUID = 'K1', BillContact = 'Bob'
                insert into Service (UID, CustUID, ContactUID, Contact, Closed, Invoiced) values ('S1', 'C1', 'K1', 'Bob', 0, 0), ('S2', 'C1', 'K1', 'Bob', 1, 0)
                update CustCont set Name = 'Robert', FPhone1 = '5559998888' where UID = 'K1'
                select UID, Contact, FPhone, BillContact, fBillPhone from Cust union all select UID, Contact, FPhone, null, null from Service order by 1");
            // The union is ordered by UID, giving C1, C2, S1, S2; C1 picks up the new name and the
            // reformatted phone in both its contact and billing-contact slots.
            Assert.Equal(new object[] { "C1", "Robert", "(555)999-8888", "Robert", "(555)999-8888" }, t.Rows[0].ItemArray);
            // C2 is inactive and S2 is closed, so both keep the old name 'Bob', while open S1
            // follows the rename.
            Assert.Equal("Bob", t.Rows[1]["Contact"]);
            Assert.Equal("Robert", t.Rows[2]["Contact"]);
            Assert.Equal("Bob", t.Rows[3]["Contact"]);
            t = db.Run("select AddressBlock, Phone1 from CustCont");
            // The contact's own address block is rebuilt from the new name, and Phone1 holds the
            // bare digits of FPhone1.
            Assert.Equal("Robert\n3 Elm\nSpringfield, IL 62701", t.Rows[0]["AddressBlock"]);
            Assert.Equal("5559998888", t.Rows[0]["Phone1"]);
            t = db.Run("delete from CustCont where UID = 'K1' select ContactUID, Contact, BillContactUID from Cust where UID = 'C1' union all select ContactUID, Contact, null from Service where UID = 'S1'");
            // Deleting the contact blanks every slot that pointed at it, as empty strings rather
            // than nulls, on the customer and on the open service.
            Assert.Equal(new object[] { "", "", "" }, t.Rows[0].ItemArray);
            Assert.Equal("", t.Rows[1]["Contact"]);
        }

        [Fact]
        public void MaintUpdateRollsUpTotalsAndDeleteReleasesRecords()
        {
            using Db db = new Db();
            // M1 is linked to two proposals and one each of service, install and invoice, all
            // under contract number 7; M2 has no linked rows.
            DataTable t = db.Run(QuietOrders + @"insert into Maint (UID, CustUID, IsActive) values ('M1', 'C1', 1), ('M2', 'C1', 1)
                insert into Proposal (UID, MaintUID, ContractNumber, Total) values ('P1', 'M1', 7, 100), ('P2', 'M1', 7, 50)
                insert into Service (UID, MaintUID, ContractNumber, Total) values ('S1', 'M1', 7, 150)
                insert into Install (UID, MaintUID, ContractNumber, Total) values ('I1', 'M1', 7, 25)
                insert into Invoice (UID, MaintUID, ContractNumber, Total) values ('N1', 'M1', 7, 80)
                update Maint set UID = UID
                select UID, PropTotal, OrderTotal, InvoiceTotal from Maint order by UID");
            // For M1, PropTotal is 100 + 50 = 150, OrderTotal adds service and install, 150 + 25 =
            // 175, and InvoiceTotal is the one invoice, 80.
            Assert.Equal(new object[] { "M1", 150m, 175m, 80m }, t.Rows[0].ItemArray);
            // With no linked rows, M2 gets null proposal and invoice totals but a zero order
            // total.
            Assert.Equal(new object[] { "M2", DBNull.Value, 0m, DBNull.Value }, t.Rows[1].ItemArray);
            t = db.Run(@"delete from Maint where UID = 'M1'
                select count(*) from (select MaintUID, ContractNumber from Proposal union all select MaintUID, ContractNumber from Service
                    union all select MaintUID, ContractNumber from Install union all select MaintUID, ContractNumber from Invoice) x where MaintUID = '' and ContractNumber = 0");
            // All five rows linked to M1 are released: their MaintUID becomes '' and their
            // ContractNumber 0.
            Assert.Equal(5, t.Rows[0][0]);
        }

        [Fact]
        public void CalcCustBalanceAgesOpenInvoicesOfTheBillingCustomer()
        {
            using Db db = new Db();
            // The invoices carry only an InvoiceDate, and UseInvoiceDate = 1 makes aging follow
            // that date; V5 is closed and V6 is billed to another customer.
            DataTable t = db.Run(QuietOrders + @"update Defaults set UseInvoiceDate = 1, RollYTD = 0
                insert into Cust (UID, Name, IsBillable) values ('B1', 'Bill Co', 1)
                insert into Invoice (UID, BillingUID, Closed, InvoiceDate, Balance, Total) values
                    ('V1', 'B1', 0, dateadd(day, -10, getdate()), 100, 110), ('V2', 'B1', 0, dateadd(day, -45, getdate()), 50, 60),
                    ('V3', 'B1', 0, dateadd(day, -75, getdate()), 20, 20), ('V4', 'B1', 0, dateadd(day, -120, getdate()), 10, 10),
                    ('V5', 'B1', 1, getdate(), 300, 300), ('V6', 'X9', 0, getdate(), 999, 999)
                declare @r bit, @none bit
                exec dbo.CalcCustBalance 'B1', @r output
                exec dbo.CalcCustBalance 'nobody', @none output
                select @r, @none, YTD, Balance, Current30, Net30, net60, net90 from Cust where UID = 'B1'");
            // The output flag is true for B1 and false for 'nobody'. YTD sums every B1 invoice
            // total, closed V5 included: 110+60+20+10+300 = 500. Balance sums only the open
            // balances, 100+50+20+10 = 180. The buckets split them by age: 10 days goes to
            // Current30, 45 to Net30, 75 to net60 and 120 to net90.
            Assert.Equal(new object[] { true, false, 500m, 180m, 100m, 50m, 20m, 10m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void UpdateCustSiteCopiesToOpenRecordsOfEachTable()
        {
            using Db db = new Db();
            // S2 is closed, S3 belongs to A9 and M2 has ended, so these rows must keep 'Old';
            // Sales has no CustUID and is matched on its own UID, which equals the customer's.
            DataTable t = db.Run(QuietOrders + @"insert into Cust (UID, Name, Address1, City, St, Zip, FPhone) values ('A1', 'Acme', '12 Main St', 'Springfield', 'IL', '62701', '5551234567')
                insert into Service (UID, CustUID, CustName, AddressBlock, Closed) values ('S1', 'A1', 'Old', 'old', 0), ('S2', 'A1', 'Old', 'old', 1), ('S3', 'A9', 'Old', 'old', 0)
                insert into Proposal (UID, CustUID, Name, AddressBlock, Closed) values ('P1', 'A1', 'Old', 'old', 0)
                insert into Sales (UID, Company, AddressBlock, Closed) values ('A1', 'Old', 'old', 0)
                insert into PM (UID, CustUID, CustName, AddressBlock, ended) values ('M1', 'A1', 'Old', 'old', 0), ('M2', 'A1', 'Old', 'old', 1)
                exec dbo.UpdateCustSite 'A1', 'Service'
                exec dbo.UpdateCustSite 'A1', 'Proposal'
                exec dbo.UpdateCustSite 'A1', 'Sales'
                exec dbo.UpdateCustSite 'A1', 'PM'
                exec dbo.UpdateCustSite '', 'Service'
                select UID, CustName, FPhone from Service union all select UID, Name, null from Proposal union all select UID, Company, null from Sales
                    union all select UID, CustName, null from PM order by 1");
            // Ordered by UID the rows are A1 (Sales), M1, M2, P1, S1, S2, S3; only the open rows
            // of A1 take the name 'Acme'.
            Assert.Equal(new[] { "Acme", "Acme", "Old", "Acme", "Acme", "Old", "Old" }, Column(t, 1));
            // Row 4 is S1, which also receives the customer's formatted phone.
            Assert.Equal("(555)123-4567", t.Rows[4]["FPhone"]);
        }

        [Fact]
        public void UpdateCustBillingAndMailingReachRecordsByBillingAndSite()
        {
            using Db db = new Db();
            // S1 is billed to A1 but sited at Z1, and S2 is the reverse, so each procedure's
            // matching column can be told apart.
            DataTable t = db.Run(QuietOrders + @"insert into Cust (UID, Name, BillName, BillAddress1, MailName, MailAddress1, IsBillable) values ('A1', 'Acme', 'Acme AP', 'PO Box 9', 'Acme Mail', '4 Post Rd', 1)
                insert into Service (UID, CustUID, BillingUID, BillAddressBlock, MailAddressBlock, Closed) values ('S1', 'Z1', 'A1', 'old', 'old', 0), ('S2', 'A1', 'Z1', 'old', 'old', 0)
                exec dbo.UpdateCustBilling 'A1', 'Service'
                exec dbo.UpdateCustMailing 'A1', 'Service'
                select UID, BillName, MailName from Service order by UID");
            // Billing details reach the row whose BillingUID matches, and mailing details reach
            // the row whose CustUID matches; the other name column stays null.
            Assert.Equal(new object[] { "S1", "Acme AP", DBNull.Value }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "S2", DBNull.Value, "Acme Mail" }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void UpdateRelatedAndAllCustAddressesReachBilledCustomers()
        {
            using Db db = new Db();
            // A2 is billed by A1 while A3 bills itself with an empty BillingUID, and both start
            // with placeholder 'x' billing and mailing names.
            DataTable t = db.Run(QuietOrders + @"insert into Cust (UID, Name, BillName, BillAddress1, MailName, MailAddress1, IsBillable) values ('A1', 'Acme', 'Acme AP', 'PO Box 9', 'Acme Mail', '4 Post Rd', 1)
                insert into Cust (UID, Name, BillingUID, BillName, MailName, IsBillable) values ('A2', 'Kid', 'A1', 'x', 'x', 0), ('A3', 'Self', '', 'x', 'x', 1)
                update Cust set Name = 'Acme Two' where UID = 'A1'
                exec dbo.UpdateRelatedCustBilling 'A1'
                select UID, BillName, MailName, FullName from Cust where UID in ('A2', 'A3') order by UID");
            // UpdateRelatedCustBilling copies A1's billing name to A2 only and leaves its mailing
            // name alone; A2's FullName already reflects A1's rename.
            Assert.Equal(new object[] { "A2", "Acme AP", "x", "Acme Two:Kid" }, t.Rows[0].ItemArray);
            // A3 has no billing parent, so neither procedure touches it.
            Assert.Equal(new object[] { "A3", "x", "x", "Self" }, t.Rows[1].ItemArray);
            t = db.Run(@"exec dbo.UpdateRelatedCustMailing 'A1'
                select MailName from Cust where UID = 'A2'");
            // The mailing counterpart then gives A2 the parent's mail name.
            Assert.Equal("Acme Mail", t.Rows[0][0]);
            t = db.Run(@"insert into Service (UID, CustUID, BillingUID, CustName, AddressBlock, BillAddressBlock, MailAddressBlock, Closed) values ('S1', 'A1', 'A1', 'Old', 'old', 'old', 'old', 0)
                update Cust set BillName = 'Acme Pay' where UID = 'A1'
                exec dbo.UpdateAllCustAddresses 'A1'
                select (select BillName from Cust where UID = 'A2'), CustName, BillName, MailName from Service");
            // UpdateAllCustAddresses pushes the changed billing name to the billed customer A2 and
            // refreshes the open service's site, billing and mailing names in one call.
            Assert.Equal(new object[] { "Acme Pay", "Acme Two", "Acme Pay", "Acme Mail" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void MergeCustomersMovesRecordsDeactivatesAndNotesBoth()
        {
            using Db db = new Db();
            // S2 is sited at the child F2 but billed to F1; the second merge names a target that
            // does not exist.
            DataTable t = db.Run(QuietOrders + @"insert into SMPUser (UID, Name) values ('E1', 'Editor')
                insert into Cust (UID, Name, IsBillable, IsActive) values ('F1', 'From Co', 1, 1), ('T1', 'To Co', 1, 1)
                insert into Cust (UID, Name, BillingUID, IsActive) values ('F2', 'Kid', 'F1', 1)
                insert into CustCont (UID, CustUID, Name) values ('K1', 'F1', 'Ann'), ('K2', 'F1', 'Ben')
                insert into Service (UID, CustUID, BillingUID) values ('S1', 'F1', 'F1'), ('S2', 'F2', 'F1')
                exec dbo.MergeCustomers 'F1', 'T1', 'E1'
                exec dbo.MergeCustomers 'F1', 'nobody', 'E1'
                select (select count(*) from CustCont where CustUID = 'T1') as conts, (select count(*) from Service where BillingUID = 'T1') as billed,
                    (select CustUID from Service where UID = 'S2') as site, (select IsActive from Cust where UID = 'F1') as active,
                    (select FullName from Cust where UID = 'F2') as kid, (select count(*) from RecNotes where WhoEdit = 'Editor' and Note = 'Customer From Co merged into To Co') as notes");
            // Both contacts and both billings move to T1; S2 keeps F2 as its site; F1 is
            // deactivated; the child's FullName now starts with the new parent's name; one
            // matching note is written for each customer, and the merge into 'nobody' adds none.
            Assert.Equal(new object[] { 2, 2, "F2", false, "To Co:Kid", 2 }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void MergeCustomersRecalculatesBothBalances()
        {
            using Db db = new Db();
            // Balance and YTD are seeded to agree with the open invoices, 25 for F1 and 5 for T1.
            DataTable t = db.Run(QuietOrders + @"insert into Cust (UID, Name, IsBillable, IsActive, Balance, YTD) values ('F1', 'From Co', 1, 1, 25, 25), ('T1', 'To Co', 1, 1, 5, 5)
                insert into Invoice (UID, CustUID, BillingUID, Total, Balance, Closed, InvoiceDate, DueDate) values ('I1', 'F1', 'F1', 25, 25, 0, getdate(), getdate()), ('I2', 'T1', 'T1', 5, 5, 0, getdate(), getdate())
                exec dbo.MergeCustomers 'F1', 'T1', 'E1'
                select Balance, YTD from Cust order by UID");
            // After the merge F1 has nothing left, and T1 holds both invoices: 25 + 5 = 30 for
            // balance and for YTD.
            Assert.Equal(new object[] { 0m, 0m }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 30m, 30m }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void UpdateRecContactsRefreshesSlotsAndClearsMissingContacts()
        {
            using Db db = new Db();
            // Triggers on CustCont are off during the rename, so the new contact name never
            // reaches the Cust rows; only updateRecContacts can copy it. BillContactUID 'GONE'
            // matches no contact.
            DataTable t = db.Run(@"insert into Cust (UID, Name, IsActive) values ('R1', 'One', 1), ('R2', 'Two', 0)
                insert into CustCont (UID, CustUID, Name, FPhone1, Email) values ('K1', 'R1', 'Zed', '5550001111', 'z@x.com')
                disable trigger all on CustCont
                update CustCont set Name = 'Zed Two' where UID = 'K1'
                enable trigger all on CustCont
                update Cust set ContactUID = 'K1', Contact = 'Zed', BillContactUID = 'GONE', BillContact = 'Ghost'
                exec dbo.updateRecContacts 42
                select Contact from Cust where UID = 'R1'");
            // Called with 42, the procedure leaves the stale contact name in place.
            Assert.Equal("Zed", t.Rows[0][0]);
            t = db.Run(@"exec dbo.updateRecContacts 1
                select UID, Contact, FPhone, Email, BillContactUID, BillContact from Cust order by UID");
            // Called with 1, the active R1 gets the current contact name, formatted phone and
            // email, and its billing-contact slot, whose contact no longer exists, is cleared to
            // empty strings.
            Assert.Equal(new object[] { "R1", "Zed Two", "(555)000-1111", "z@x.com", "", "" }, t.Rows[0].ItemArray);
            // R2 is inactive and keeps all its old values.
            Assert.Equal(new object[] { "R2", "Zed", "", DBNull.Value, "GONE", "Ghost" }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void CustHourUpdateExpiresBlocksAndKeepsTheBalanceOnItsTransactions()
        {
            using Db db = new Db();
            // H1 expired yesterday, H2 expires in 30 days and H3 has no expiry; only H2 has a
            // starting transaction, and the Notes-only update should log nothing.
            DataTable t = db.Run(@"insert into SMPUser (UID, Name) values ('EU', 'Eddie')
                insert into CustHours (UID, CustUID, Quantity, ExpireDate, EditUID) values ('H1', 'C1', 10, dateadd(day, -1, getdate()), 'EU'),
                    ('H2', 'C1', 8, dateadd(day, 30, getdate()), 'EU'), ('H3', 'C1', 5, null, 'EU')
                insert into CustHourTrans (UID, PrepaidUID, CustUID, StartAmount, TransAmount, EndAmount, TransType) values ('X2', 'H2', 'C1', 0, 8, 8, 'Record Added')
                update CustHours set Quantity = 12 where UID = 'H2'
                update CustHours set Notes = 'seen' where UID = 'H2'
                select UID, Remaining, isExpired from CustHours order by UID");
            // An expired block keeps its full Remaining of 10 but is flagged expired.
            Assert.Equal(new object[] { "H1", 10m, true }, t.Rows[0].ItemArray);
            // Raising H2 from 8 to 12 moves Remaining to 12.
            Assert.Equal(new object[] { "H2", 12m, false }, t.Rows[1].ItemArray);
            Assert.Equal(new object[] { "H3", 5m, false }, t.Rows[2].ItemArray);
            // H1's rows are left out of the check.
            t = db.Run(@"delete from CustHours where UID = 'H3'
                select PrepaidUID, StartAmount, TransAmount, EndAmount, TransType from CustHourTrans where PrepaidUID <> 'H1' order by PrepaidUID, EndAmount");
            Assert.Equal(new object[] { "H2", 0m, 8m, 8m, "Record Added" }, t.Rows[0].ItemArray);
            // The quantity change logs start 8, change +4, end 12, and the type names the editor
            // found through EditUID.
            Assert.Equal(new object[] { "H2", 8m, 4m, 12m, "Quantity Modified - Eddie" }, t.Rows[1].ItemArray);
            // Deleting H3 logs its whole quantity going out: 5, -5, 0.
            Assert.Equal(new object[] { "H3", 5m, -5m, 0m, "Record Deleted" }, t.Rows[2].ItemArray);
            // Exactly three rows means the Notes-only update logged no transaction.
            Assert.Equal(3, t.Rows.Count);
        }

        [Fact]
        public void CustHourUpdateThatFailsLeavesItsStatementUndone()
        {
            using Db db = new Db();
            // There are no SMPUser rows, so EditUID 'NOPE' matches no user.
            db.Run("insert into CustHours (UID, CustUID, Quantity, EditUID) values ('H1', 'C1', 5, 'EU')");
            // The failure message names CustHourUpdate, so the error comes from the update logic
            // on CustHours.
            Assert.Contains("CustHourUpdate", db.Fails("update CustHours set Quantity = 7, EditUID = 'NOPE' where UID = 'H1'"));
            // The whole statement is undone, so both Quantity and Remaining stay at 5.
            Assert.Equal(new object[] { 5m, 5m }, db.Run("select Quantity, Remaining from CustHours").Rows[0].ItemArray);
        }

        [Fact]
        public void OrderLaborDrawsPrepaidBlocksOldestFirstAndReturnsTheNewestDrawFirst()
        {
            using Db db = new Db();
            // H1 has the earlier DateIn, so it is the older block; the task bills 6 hours against
            // customer C1.
            db.Run(@"insert into CustHours (UID, CustUID, Quantity, DateIn) values ('H1', 'C1', 4, '2026-01-01'), ('H2', 'C1', 10, '2026-02-01')
                insert into CustHourTrans (UID, PrepaidUID, CustUID, StartAmount, TransAmount, EndAmount, TransType) values ('X1', 'H1', 'C1', 0, 4, 4, 'Record Added'), ('X2', 'H2', 'C1', 0, 10, 10, 'Record Added')
                insert into Service (UID, OrderNumber, CustUID, CustName, InvoiceTypeCode) values ('S1', 100, 'C1', 'Acme', 7)
                insert into OrderTask (UID, OrderUID, OrderNumber, BillHours, ScheduledHours, LaborRate) values ('T1', 'S1', 100, 6, 6, 50)");
            // The 6 hours take all 4 from H1 first, then 2 from H2, which leaves 0 and 8.
            Assert.Equal(new object[] { 0m, 8m }, Remaining(db));
            // 5 of the 6 hours go back: the 2 drawn last from H2, then 3 of H1's 4
            db.Run("update OrderTask set BillHours = 1 where UID = 'T1'");
            Assert.Equal(new object[] { 3m, 10m }, Remaining(db));
        }

        /// <summary>
        /// Reads Remaining for H1 then H2, in UID order, so tests can compare both blocks in one
        /// array.
        /// </summary>
        static object[] Remaining(Db db)
        {
            DataTable t = db.Run("select Remaining from CustHours order by UID");
            return new object[] { t.Rows[0][0], t.Rows[1][0] };
        }

        [Fact]
        public void RecNoteUpdateStampsOnlyNotesWithoutTime()
        {
            using Db db = new Db();
            // N1 and N2 are inserted without a NoteDateTime; N3 brings its own.
            DataTable t = db.Run(@"insert into RecNotes (UID, Note) values ('N1', 'a'), ('N2', 'b')
                insert into RecNotes (UID, Note, NoteDateTime) values ('N3', 'c', '2020-01-02 03:04:05')
                select UID, datediff(minute, NoteDateTime, getdate()) as age, NoteDateTime from RecNotes order by UID");
            // A zero-minute age shows the unstamped notes received the current time on insert.
            Assert.Equal(0, t.Rows[0]["age"]);
            Assert.Equal(0, t.Rows[1]["age"]);
            // A note that arrives with a time keeps it unchanged.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), t.Rows[2]["NoteDateTime"]);
        }

        [Fact]
        public void ClassUpdateNamesFromParentAndFollowsMovesAndDeletes()
        {
            using Db db = new Db();
            // CL3 is created under CL2, so its ParentID and FullName come from CL2's ClassID and
            // Name.
            DataTable t = db.Run(@"insert into Classes (UID, Name, ClassID) values ('CL1', 'Top', 'T'), ('CL2', 'Mid', 'M')
                insert into Classes (UID, Name, ClassID, ParentUID) values ('CL3', 'Leaf', 'L', 'CL2')
                select ParentID, FullName from Classes where UID = 'CL3'");
            Assert.Equal(new object[] { "M", "Mid:Leaf" }, t.Rows[0].ItemArray);
            t = db.Run(@"update Classes set ParentUID = 'CL1' where UID = 'CL2'
                update Classes set Name = 'Leaf2' where UID = 'CL3'
                select UID, ParentUID, ParentID, FullName from Classes where UID in ('CL2', 'CL3') order by UID");
            // Moving CL2 under CL1 gives it T as its ParentID and Top:Mid as its FullName.
            Assert.Equal(new object[] { "CL2", "CL1", "T", "Top:Mid" }, t.Rows[0].ItemArray);
            // Renaming CL3 rebuilds its FullName through both ancestors, Top, Mid, Leaf2, so the
            // path reflects CL2's earlier move.
            Assert.Equal(new object[] { "CL3", "CL2", "M", "Top:Mid:Leaf2" }, t.Rows[1].ItemArray);
            t = db.Run(@"delete from Classes where UID = 'CL2'
                select ParentUID, ParentName, FullName from Classes where UID = 'CL3'");
            // Deleting the parent detaches CL3: its parent fields become empty strings and its
            // FullName is just its own name.
            Assert.Equal(new object[] { "", "", "Leaf2" }, t.Rows[0].ItemArray);
        }

        /// <summary>
        /// Returns column i of every row as a string so a whole column compares to a string array;
        /// DBNull.Value becomes an empty string through ToString.
        /// </summary>
        static string[] Column(DataTable t, int i)
        {
            string[] r = new string[t.Rows.Count];
            for (int k = 0; k < r.Length; k++) r[k] = t.Rows[k][i].ToString();
            return r;
        }
    }
}
