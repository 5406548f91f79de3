/*
 * Drives the database logic of orders, proposals, recurring orders, projects and packages through
 * SQL batches, then checks what the triggers and stored procedures leave behind. Each test builds
 * a Db seeded with Setup and runs its inserts, updates, deletes and exec calls in one Run batch.
 * It reads the outcome from the batch's final select, either as a DataTable or as one value
 * through Value. The asserts compare boxed column values, so each expected literal must carry the
 * column's exact type: decimals with m, counts and codes as int, flags as bool, and DBNull.Value
 * for a null. A test that needs a trigger out of the way disables it inside its own batch.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Orders, order details, proposals, projects and packages (src/Order.cs, OrderDetail.cs, Proposal.cs,
    /// Project.cs, Package.cs): their triggers fired by DML and their procedures run with exec.
    /// </summary>
    public class OrderTests
    {
        // A tax group of 8% on materials, the three default order statuses and two customers.
        const string Setup = @"insert into TaxCodes (UID, Name, TaxRate, TaxMaterials) values ('TX1', 'State', 8, 1)
            insert into TaxGroup (UID, Name) values ('G1', 'Group One')
            insert into TaxGroupL (clink, glink) values ('TX1', 'G1')
            insert into OrderStatus (UID, Name, defaultNew) values ('ST-NEW', 'New', 1)
            insert into OrderStatus (UID, Name, defaultClose) values ('ST-CLS', 'Closed', 1)
            insert into OrderStatus (UID, Name, defaultInvoice) values ('ST-INV', 'Invoiced', 1)
            insert into Cust (UID, Name) values ('C1', 'Acme')
            insert into Cust (UID, Name) values ('C2', 'Beta')
            ";

        // The CustEquip rows of these tests stand for stock links made elsewhere; their own trigger is not under test.
        const string NoCustEquipTrigger = "disable trigger CustEquipUpdate on CustEquip\n";

        /// <summary>
        /// Every test starts here, so tax group G1 (one 8% code that taxes materials), the New,
        /// Closed and Invoiced statuses and customers C1 and C2 exist before the test's own batch
        /// runs; the caller owns the Db and disposes it with using.
        /// </summary>
        static Db NewDb()
        {
            Db db = new Db();
            // Setup must run before any order row is written, because the status names, tax group
            // name and 8% rate that the tests expect all come from these rows.
            db.Run(Setup);
            return db;
        }

        /// <summary>
        /// One insert makes two services: S1 carries a tax group, an SLA and lines, while S2 has
        /// blank tax group and SLA keys, so both the filled and the empty paths of the trigger are
        /// checked.
        /// </summary>
        [Fact]
        public void ServiceTriggerTotalsTaxNumbersAndDueDate()
        {
            using Db db = NewDb();
            DataTable t = db.Run(@"insert into SLACategory (UID, Name, DueType, Hours, DueDays, DueTime) values ('SLA1', 'Two days', 1, 0, 2, '1900-01-01 17:00')
                insert into Service (UID, CustUID, CustName, DateTimeIn, TaxGroupUID, SLACatUID) values
                    ('S1', 'C1', 'Acme', '2024-01-05 10:00', 'G1', 'SLA1'), ('S2', 'C2', 'Beta', '2024-01-06 09:00', '', '')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost, NonTaxable) values ('M2', 'S1', 1, 20, 5, 1)
                insert into OrderTask (UID, OrderUID, BillHours, ScheduledHours, LaborRate, LaborCost) values ('T1', 'S1', 2, 2, 40, 20)
                select UID, OrderNumber, RefNum, BillingUID, OrderStatus, TaxGroup, MatTaxRate, DateTimeDue, Materials, MatTaxable,
                    Labor, SubTotal, SalesTax, Total, (select LastService from Cust where UID = s.CustUID) as LastService from Service s order by UID");
            // Rows are ordered by UID, so S1 is row 0 and S2 is row 1.
            DataRow s1 = t.Rows[0], s2 = t.Rows[1];
            // Order numbers are handed out in insert order starting at 1, and RefNum is that
            // number as plain text because this test leaves markRefNum alone; the install test
            // shows the prefixed form.
            Assert.Equal(1, s1["OrderNumber"]);
            Assert.Equal("1", s1["RefNum"]);
            // BillingUID is filled from CustUID when the insert gives none.
            Assert.Equal("C1", s1["BillingUID"]);
            // The status name is taken from the OrderStatus row marked defaultNew.
            Assert.Equal("New", s1["OrderStatus"]);
            Assert.Equal("Group One", s1["TaxGroup"]);
            Assert.Equal(8m, s1["MatTaxRate"]);
            // DateTimeIn 2024-01-05 10:00 plus the SLA's two DueDays gives 2024-01-07, and the
            // time of day is replaced by DueTime 17:00.
            Assert.Equal(new DateTime(2024, 1, 7, 17, 0, 0), s1["DateTimeDue"]);
            // Materials sums both lines: 2 x 50 + 1 x 20 = 120. MatTaxable leaves out M2, which is
            // flagged NonTaxable, so it is 100.
            Assert.Equal(120m, s1["Materials"]);
            Assert.Equal(100m, s1["MatTaxable"]);
            // Labor is hours times LaborRate: 2 x 40 = 80.
            Assert.Equal(80m, s1["Labor"]);
            // SubTotal is 120 + 80 = 200. SalesTax is 8% of the taxable 100 only, which is 8, and
            // labor is not taxed, so Total is 208.
            Assert.Equal(200m, s1["SubTotal"]);
            Assert.Equal(8m, s1["SalesTax"]);
            Assert.Equal(208m, s1["Total"]);
            // The customer's LastService is set to this service's DateTimeIn.
            Assert.Equal(new DateTime(2024, 1, 5, 10, 0, 0), s1["LastService"]);
            // S2 gets the next number, 2. With no lines its Total is 0, and with no SLA it gets no
            // due date.
            Assert.Equal(2, s2["OrderNumber"]);
            Assert.Equal(0m, s2["Total"]);
            Assert.Equal(DBNull.Value, s2["DateTimeDue"]);
            // The trigger also writes an OrderTax row for TX1 that holds the same 8 of tax.
            Assert.Equal(8m, db.Value("select TaxTotal from OrderTax where OrderUID = 'S1' and TaxUID = 'TX1'"));
        }

        /// <summary>
        /// Walks one service through closing, invoicing, a void attempt and finally deletion.
        /// </summary>
        [Fact]
        public void ServiceStatusFollowsClosingAndInvoicingThenLocksTaxAndDeleteCascades()
        {
            using Db db = NewDb();
            // Setting Closed fires the Service trigger, which moves the status to the row marked
            // defaultClose.
            db.Run(@"insert into Service (UID, CustUID, TaxGroupUID) values ('S1', 'C1', 'G1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                update Service set Closed = 1 where UID = 'S1'");
            Assert.Equal("ST-CLS", db.Value("select OrderStatusUID from Service where UID = 'S1'"));
            // The link copies the detail line's own quantity and price, so the line counts as
            // fully invoiced. The no-op update of UID fires the OrderDetail trigger so the invoice
            // state is recomputed before VoidOrder runs.
            DataTable t = db.Run(@"insert into OrderInvLink (UID, OrderUID, DetailUID, InvoiceUID, InvoicedQty, InvoicedAmt)
                    select 'L1', OrderUID, UID, 'INV1', ItemQuantity, TotalPrice from OrderDetail where OrderUID = 'S1'
                update OrderDetail set UID = UID where OrderUID = 'S1'
                exec dbo.VoidOrder 'S1'
                select Invoiced, InvoiceStatus, OrderStatusUID, LockTax, BillingStatUID, Total from Service where UID = 'S1'");
            // Invoicing switches the status to the defaultInvoice row and sets LockTax.
            Assert.Equal(true, t.Rows[0]["Invoiced"]);
            Assert.Equal("Fully Invoiced", t.Rows[0]["InvoiceStatus"]);
            Assert.Equal("ST-INV", t.Rows[0]["OrderStatusUID"]);
            Assert.Equal(true, t.Rows[0]["LockTax"]);
            // VoidOrder leaves the invoiced order as it was: it has no billing status and Total
            // stays 108, which is 100 of materials plus 8% tax.
            Assert.Equal(DBNull.Value, t.Rows[0]["BillingStatUID"]);
            Assert.Equal(108m, t.Rows[0]["Total"]);
            // Deleting the service removes its material, tax, detail and invoice link rows; the
            // counts come back as int.
            t = db.Run(@"delete from Service where UID = 'S1'
                select (select count(*) from OrderMat) as m, (select count(*) from OrderTax) as x, (select count(*) from OrderDetail) as d, (select count(*) from OrderInvLink) as l");
            Assert.Equal(new object[] { 0, 0, 0, 0 }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void OrderMovedToAnotherProjectIsDroppedFromTheOldOne()
        {
            using Db db = NewDb();
            // At the start P1 holds S1 (100) and S2 (60), and P2 holds I1 (5); three moves and one
            // charge change follow.
            DataTable t = db.Run(@"insert into Projects (UID) values ('P1'), ('P2')
                insert into Service (UID, CustUID, ProjectUID, OtherCharges) values ('S1', 'C1', 'P1', 100), ('S2', 'C1', 'P1', 60)
                insert into Install (UID, CustUID, ProjectUID, OtherCharges) values ('I1', 'C1', 'P2', 5)
                update Service set ProjectUID = 'P2' where UID = 'S1'
                update Service set OtherCharges = 10 where UID = 'S1'
                update Install set ProjectUID = 'P1' where UID = 'I1'
                select (select SubTotal from Service where UID = 'S1') as s1, (select SubTotal from Projects where UID = 'P1') as p1,
                    (select SubTotal from Projects where UID = 'P2') as p2");
            Assert.Equal(10m, t.Rows[0]["s1"]);
            // P1 is S2's 60 plus I1's 5, which is 65, so the moved S1 no longer counts there.
            Assert.Equal(65m, t.Rows[0]["p1"]);
            // P2 holds only S1 at its new 10, which shows the later OtherCharges change reached
            // the new project and the moved-out I1 was dropped.
            Assert.Equal(10m, t.Rows[0]["p2"]);
        }

        [Fact]
        public void InstallTriggerMarksRefNumAndDeleteCascades()
        {
            using Db db = NewDb();
            // With markRefNum on, RefNum gets a prefix per order table and each table numbers on
            // its own, giving installs W 1 and W 2 and the service S 1.
            DataTable t = db.Run(@"update Defaults set markRefNum = 1
                insert into Install (UID, CustUID, TaxGroupUID) values ('I1', 'C1', 'G1'), ('I2', 'C2', '')
                insert into Service (UID, CustUID) values ('S1', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'I1', 1, 40, 10)
                insert into OrderTask (UID, OrderUID, BillHours, ScheduledHours, LaborRate) values ('T1', 'I2', 1, 1, 50)
                select UID, RefNum, OrderStatusUID, SubTotal, SalesTax, Total from Install union all select UID, RefNum, OrderStatusUID, SubTotal, SalesTax, Total from Service order by UID");
            // I1 has 40 of materials taxed at 8%, which is 3.2, for a total of 43.2; both installs
            // get the defaultNew status.
            Assert.Equal(new object[] { "I1", "W 1", "ST-NEW", 40m, 3.2m, 43.2m }, t.Rows[0].ItemArray);
            // I2 has a blank tax group, so its 1 x 50 of labor carries no tax.
            Assert.Equal(new object[] { "I2", "W 2", "ST-NEW", 50m, 0m, 50m }, t.Rows[1].ItemArray);
            Assert.Equal("S 1", t.Rows[2]["RefNum"]);
            t = db.Run(@"delete from Install where UID = 'I1'
                select (select count(*) from OrderMat) as m, (select count(*) from OrderTask) as k");
            // Deleting I1 removes its material M1 but not T1, which belongs to I2.
            Assert.Equal(new object[] { 0, 1 }, t.Rows[0].ItemArray);
            // with email on, the published task of an install order is mailed under the Install module (9)
            db.Run(@"insert into SMPUser (UID, Name, EmailAdd) values ('U9', 'Tom', 'tom@example.com')
                insert into OrderTask (UID, OrderUID, TechUID, Tech, publish) values ('T2', 'I2', 'U9', 'Tom', 1)
                insert into sys.assemblies (name) values ('FieldScheduler')
                update Install set Summary = 'Cams' where UID = 'I2'");
            // The Summary update fires the Install trigger again, and the test expects a RecNotes
            // row for the mail under module 9. The subject has two spaces before the name, and the
            // query must match it exactly.
            Assert.Equal(9, db.Value("select ModuleID from RecNotes where Subject = 'Email Sent to  Tom'"));
        }

        [Fact]
        public void SlaHoursDueDateCountsWorkingHoursOnly()
        {
            using Db db = NewDb();
            // DateTimeIn is 14:00 on the server's current date, so the expected values built from
            // DateTime.Today match only while both clocks are on the same date; StartTime and dHPD
            // set an 08:00 to 16:00 day.
            DataTable t = db.Run(@"update Defaults set StartTime = '1900-01-01 08:00', dHPD = 8
                insert into SLACategory (UID, Name, DueType, Hours) values ('H10', 'Ten hours', 1, 10), ('H3', 'Three hours', 1, 3)
                declare @in datetime = dateadd(hour, 14, cast(cast(getdate() as date) as datetime))
                insert into Service (UID, CustUID, DateTimeIn, SLACatUID) values ('S1', 'C1', @in, 'H10'), ('S2', 'C1', @in, 'H3')
                select DateTimeDue from Service order by UID");
            // Received at 14:00 with an 08:00-16:00 day: 10 hours end at 16:00 the next day, 3 hours spill to 09:00.
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(16), t.Rows[0][0]);
            // For 3 hours, 14:00 to 16:00 uses 2, and the last hour starts the next day at 08:00
            // and ends at 09:00.
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(9), t.Rows[1][0]);
        }

        [Fact]
        public void TillDoneInvoiceCompletesReservedEquipmentAndRemovingItReservesAgain()
        {
            using Db db = NewDb();
            // NoCustEquipTrigger comes first so the CustEquip trigger cannot change the links
            // while they are inserted or updated.
            DataTable t = db.Run(NoCustEquipTrigger + @"insert into Service (UID, CustUID, InvoiceTypeCode) values ('S1', 'C1', 7)
                insert into CustEquip (UID, OrderUID, Quantity, LinkStatusCode) values ('E1', 'S1', 2, 1), ('E2', 'S1', 1, 2)
                update Service set InvoiceUID = 'INV1' where UID = 'S1'
                select LinkStatusCode, InvoicedQty from CustEquip order by UID");
            // Setting InvoiceUID moves only the link at LinkStatusCode 1: it goes to 5 and records
            // its quantity of 2 as InvoicedQty.
            Assert.Equal(new object[] { 5, 2m }, t.Rows[0].ItemArray);
            // E2, at code 2, is untouched and keeps a null InvoicedQty.
            Assert.Equal(new object[] { 2, DBNull.Value }, t.Rows[1].ItemArray);
            t = db.Run(@"update Service set InvoiceUID = '' where UID = 'S1'
                select LinkStatusCode, InvoicedQty from CustEquip where UID = 'E1'");
            // Clearing InvoiceUID to an empty string reverses it: E1 goes back to 1, and
            // InvoicedQty becomes 0 rather than null.
            Assert.Equal(new object[] { 1, 0m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void RecurringOrderNextGenerationIsEarliestDetailDateAndDeleteRemovesLines()
        {
            using Db db = NewDb();
            // The NextGeneration written directly is overwritten by the trigger.
            DataTable t = db.Run(@"insert into ROOrder (UID, CustUID) values ('R1', 'C1'), ('R2', 'C1')
                insert into RODetail (UID, OrderUID, ItemTypeCode, ItemQuantity, NextDate) values ('D1', 'R1', 3, 1, '2024-05-01'), ('D2', 'R1', 3, 1, '2024-03-15')
                update ROOrder set NextGeneration = '2030-01-01'
                select NextGeneration from ROOrder order by UID");
            // R1 takes the earliest NextDate of its lines, 2024-03-15 ahead of 2024-05-01.
            Assert.Equal(new DateTime(2024, 3, 15), t.Rows[0][0]);
            // R2 has no lines, so its NextGeneration is null.
            Assert.Equal(DBNull.Value, t.Rows[1][0]);
            // Deleting a recurring order removes its ROMat rows, so the count returns int 0.
            Assert.Equal(0, db.Value(@"insert into ROMat (UID, OrderUID, Quantity, Retail, NextDate) values ('RM1', 'R2', 1, 10, '2024-08-01')
                delete from ROOrder where UID = 'R2'
                select count(*) from ROMat"));
        }

        [Fact]
        public void VoidOrderZeroesAnUninvoicedOrderAndSkipsUnknownUIDs()
        {
            using Db db = NewDb();
            // S1 has 100 of materials, 2 x 40 = 80 of labor and an 8% tax group; S2 has one 40
            // labor task and no tax group.
            DataTable t = db.Run(NoCustEquipTrigger + @"insert into Service (UID, CustUID, TaxGroupUID) values ('S1', 'C1', 'G1'), ('S2', 'C1', '')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                insert into OrderTask (UID, OrderUID, BillHours, ScheduledHours, LaborRate) values ('T1', 'S1', 2, 2, 40), ('T2', 'S2', 1, 1, 40)
                insert into CustEquip (UID, OrderUID, Quantity, LinkStatusCode) values ('E1', 'S1', 3, 1)
                exec dbo.VoidOrder 'S1'
                exec dbo.VoidOrder 'NOPE'
                exec dbo.VoidOrder ''
                select UID, Closed, BillingStatUID, BillingStat, SalesTax, Total from Service order by UID");
            // VoidOrder closes S1, sets both billing fields to Voided and zeroes its tax and
            // total.
            Assert.Equal(new object[] { "S1", true, "Voided", "Voided", 0m, 0m }, t.Rows[0].ItemArray);
            // The unknown and empty UIDs run without an error and leave S2 open at 1 x 40 = 40.
            Assert.Equal(false, t.Rows[1]["Closed"]);
            Assert.Equal(40m, t.Rows[1]["Total"]);
            t = db.Run(@"select (select Quantity from OrderMat where UID = 'M1') as m, (select BillHours + ScheduledHours from OrderTask where UID = 'T1') as h,
                (select IsLocked from OrderTask where UID = 'T1') as locked, (select Quantity from CustEquip where UID = 'E1') as e");
            // The void also zeroes the material quantity, both hour columns of the task and the
            // linked equipment quantity, and it locks the task.
            Assert.Equal(new object[] { 0m, 0m, true, 0m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void CalcOrderTotalsResavesTheOrderAndAnswersFalseForAnUnknownUID()
        {
            using Db db = NewDb();
            // The OrderMat trigger is disabled around the insert, so the line goes in with
            // TotalRetail and TotalCost given directly and the install's totals are not updated.
            // CalcOrderTotals then has to pick the line up by itself.
            DataTable t = db.Run(@"insert into Install (UID, CustUID) values ('I1', 'C1')
                disable trigger OrderMatTableUpdate on OrderMat
                insert into OrderMat (UID, OrderUID, Quantity, TotalRetail, TotalCost, NonTaxable) values ('M1', 'I1', 1, 30, 10, 0)
                enable trigger OrderMatTableUpdate on OrderMat
                declare @a bit, @b bit
                exec dbo.CalcOrderTotals 'I1', @a output
                exec dbo.CalcOrderTotals 'NOPE', @b output
                select @a as a, @b as b, (select Materials from Install where UID = 'I1') as m");
            // The output flag is true for I1 and false for an unknown UID, and Materials becomes
            // 30 from the line's TotalRetail.
            Assert.Equal(new object[] { true, false, 30m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void AutoCloseOrderReservesDeliveredStockLocksTasksAndKeepsAnEarlierClose()
        {
            using Db db = NewDb();
            // E1 is at code 2 and E2 at code 5, both for the non-serialized INV1; I1 starts
            // already closed by OLD.
            DataTable t = db.Run(NoCustEquipTrigger + @"insert into Inventory (UID, Name, Serialized) values ('INV1', 'Widget', 0)
                insert into Service (UID, CustUID) values ('S1', 'C1')
                insert into Install (UID, CustUID, Closed, ClosedByUID) values ('I1', 'C1', 1, 'OLD')
                insert into OrderTask (UID, OrderUID, ScheduledHours, LaborRate) values ('T1', 'S1', 1, 40)
                insert into CustEquip (UID, OrderUID, ItemUID, Quantity, LinkStatusCode) values ('E1', 'S1', 'INV1', 1, 2), ('E2', 'S1', 'INV1', 1, 5)
                exec dbo.AutoCloseOrder 'S1', 'U1'
                exec dbo.AutoCloseOrder 'I1', 'U2'
                exec dbo.AutoCloseOrder 'NOPE', 'U1'
                select Closed, ClosedByUID, OrderStatusUID, OrderStatus from Service union all select Closed, ClosedByUID, OrderStatusUID, OrderStatus from Install");
            // S1 closes under U1 and takes the defaultClose status and its name.
            Assert.Equal(new object[] { true, "U1", "ST-CLS", "Closed" }, t.Rows[0].ItemArray);
            // An order that is already closed keeps its earlier ClosedByUID, and the unknown UID
            // passes without an error.
            Assert.Equal("OLD", t.Rows[1]["ClosedByUID"]);
            t = db.Run("select (select LinkStatusCode from CustEquip where UID = 'E1') as e1, (select LinkStatusCode from CustEquip where UID = 'E2') as e2, (select IsLocked from OrderTask) as l");
            // E1 moves from code 2 to 1, E2 stays at 5, and the task is locked.
            Assert.Equal(new object[] { 1, 5, true }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void OrderDetailLinesAreNumberedSubtotalledAndTakeTheirInvoiceStateFromLinks()
        {
            using Db db = NewDb();
            // The OrderMat insert creates its own detail line with DetailUID M1, so coalesce shows
            // M1 for that line and the UID for the lines inserted directly. The Sequence 0 given
            // to the direct lines is renumbered after the existing lines.
            DataTable t = db.Run(@"insert into Service (UID, CustUID) values ('S1', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                insert into OrderDetail (UID, OrderUID, ItemTypeCode, Sequence, ItemText) values ('TX', 'S1', 0, 0, 'note')
                insert into OrderDetail (UID, OrderUID, ItemTypeCode, Sequence) values ('SB', 'S1', 9, 0)
                select coalesce(DetailUID, UID) as u, Sequence, ItemType, TotalPrice, TotalCost from OrderDetail order by Sequence");
            // M1 is priced at 2 x 50 = 100 and costed at 2 x 30 = 60, at sequence 1.
            Assert.Equal(new object[] { "M1", 1m, "Item", 100m, 60m }, t.Rows[0].ItemArray);
            // A text line, type code 0, carries no price and no cost.
            Assert.Equal(new object[] { "TX", 2m, "Text", DBNull.Value, DBNull.Value }, t.Rows[1].ItemArray);
            // The subtotal line, type code 9, sums the lines above it: 100 and 60.
            Assert.Equal(new object[] { "SB", 3m, "SubTotal", 100m, 60m }, t.Rows[2].ItemArray);
            // Each use of this batch sets the invoiced quantity and amount on L1, touches the M1
            // detail line so its trigger recomputes, and reads back the line state and the order's
            // Invoiced flag.
            const string link = @"update OrderInvLink set InvoicedQty = {0}, InvoicedAmt = {1}
                update OrderDetail set UID = UID where DetailUID = 'M1'
                select d.InvoicedCount, d.InvoiceState, s.Invoiced from OrderDetail d, Service s where d.DetailUID = 'M1' and s.UID = d.OrderUID";
            db.Run("insert into OrderInvLink (UID, OrderUID, DetailUID) select 'L1', OrderUID, UID from OrderDetail where DetailUID = 'M1'");
            // one of two units invoiced: the order is partly invoiced too
            Assert.Equal(new object[] { 1m, "Partial Invoiced", true }, db.Run(string.Format(link, 1, 50)).Rows[0].ItemArray);
            // Invoicing 3 of 2 units counts as over invoiced, and InvoicedCount follows
            // InvoicedQty.
            Assert.Equal(new object[] { 3m, "Over Invoiced", true }, db.Run(string.Format(link, 3, 150)).Rows[0].ItemArray);
            // An exact match of 2 units and 100 counts as fully invoiced.
            Assert.Equal(new object[] { 2m, "Fully Invoiced", true }, db.Run(string.Format(link, 2, 100)).Rows[0].ItemArray);
            // Deleting the detail line removes the OrderMat row behind it.
            Assert.Equal(0, db.Value("delete from OrderDetail where DetailUID = 'M1' select count(*) from OrderMat"));
        }

        [Fact]
        public void OrderDetailOfALaborLineDeletedUnderASubtotalLeavesTheSubtotalOfTheRest()
        {
            using Db db = NewDb();
            // The service has 100 of materials, OT1 at 3 x 30 = 90 and OT2 at 1 x 90 = 90,
            // followed by a subtotal line.
            DataTable t = db.Run(@"insert into Service (UID, CustUID) values ('S1', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                insert into OrderTask (UID, OrderUID, TechUID, BillHours, ScheduledHours, LaborRate) values ('OT1', 'S1', 'U1', 3, 3, 30), ('OT2', 'S1', 'U1', 1, 1, 90)
                insert into OrderDetail (UID, OrderUID, ItemTypeCode, Sequence) values ('SB', 'S1', 9, 0)
                delete from OrderDetail where DetailUID = 'OT1'
                select (select TotalPrice from OrderDetail where UID = 'SB') as sb, Total from Service");
            // Deleting OT1's detail line drops its 90, so the subtotal is 100 + 90 = 190. The
            // service Total is also 190 because there is no tax group.
            Assert.Equal(new object[] { 190m, 190m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void PropDetailLinesTakeTheirConvertedStateAndDeleteRemovesTheMaterial()
        {
            using Db db = NewDb();
            // The link's OrderQty 2 and OrderAmt 60 match the line's 2 x 30. The touch update
            // fires the PropDetail trigger, and CalcProposalTotals carries the line state up to
            // the proposal.
            DataTable t = db.Run(@"insert into Proposal (UID, CustUID) values ('PR1', 'C1')
                insert into PropMat (UID, OrderUID, Quantity, Retail, Cost) values ('PM1', 'PR1', 2, 30, 10)
                insert into PropOrderLink (UID, ProposalUID, DetailUID, OrderQty, OrderAmt) select 'POL1', OrderUID, UID, 2, 60 from PropDetail
                update PropDetail set UID = UID
                declare @r bit
                exec dbo.CalcProposalTotals 'PR1', @r output
                select d.Sequence, d.ConvertedCount, d.ConvertedState, p.Converted, p.ConvertedStatus from PropDetail d, Proposal p where p.UID = d.OrderUID");
            // The single line gets sequence 1, and its full conversion is reported on both the
            // line and the proposal.
            Assert.Equal(new object[] { 1m, 2m, "Fully Converted", true, "Fully Converted" }, t.Rows[0].ItemArray);
            // Deleting PropDetail rows removes their PropMat rows as well.
            Assert.Equal(0, db.Value("delete from PropDetail select count(*) from PropMat"));
        }

        [Fact]
        public void RecurDetailLinesAreNumberedAndNamedWithoutInvoiceState()
        {
            using Db db = NewDb();
            // The lines are inserted with no parent order row. ItemTypeCode 3 shows as Item and 1
            // as Labor, the SLA key supplies the category name, and a blank key gives an empty
            // string.
            DataTable t = db.Run(@"insert into SLACategory (UID, Name) values ('SLA1', 'Gold')
                insert into RecurDetail (UID, OrderUID, ItemTypeCode, Sequence, ItemQuantity, SLACatUID) values ('D1', 'RC1', 3, 0, 2, 'SLA1'), ('D2', 'RC1', 1, 0, 1, '')
                select Sequence, ItemType, SLACategory, InvoiceState, InvoicedCount from RecurDetail order by UID");
            // Both lines are numbered from 1 in insert order, and the invoice columns stay null on
            // these lines.
            Assert.Equal(new object[] { 1m, "Item", "Gold", DBNull.Value, DBNull.Value }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2m, "Labor", "", DBNull.Value, DBNull.Value }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void RODetailDateChangeReachesItsMaterialAndTheOrderHeader()
        {
            using Db db = NewDb();
            // R1 gets two monthly materials, one dated June and one dated July.
            DataTable t = db.Run(@"insert into ROOrder (UID, CustUID) values ('R1', 'C1')
                insert into ROMat (UID, OrderUID, Quantity, Retail, NextDate, Duration, FreqIndex, Frequency) values ('RM1', 'R1', 1, 10, '2024-06-01', 1, 2, 'Monthly')
                insert into ROMat (UID, OrderUID, Quantity, Retail, NextDate, Duration, FreqIndex, Frequency) values ('RM2', 'R1', 1, 10, '2024-07-01', 1, 2, 'Monthly')
                update RODetail set NextDate = '2024-04-01', Duration = 3 where DetailUID = 'RM2'
                select m.NextDate, m.Duration, o.NextGeneration from ROMat m, ROOrder o where m.UID = 'RM2' and o.UID = m.OrderUID");
            // The RODetail update is passed on to RM2's NextDate and Duration. Because April 1 is
            // now the earliest date, the order's NextGeneration follows it.
            Assert.Equal(new object[] { new DateTime(2024, 4, 1), 3, new DateTime(2024, 4, 1) }, t.Rows[0].ItemArray);
            // a material without a date yet takes the date given to its line
            Assert.Equal(new DateTime(2024, 5, 1), db.Value(@"insert into ROMat (UID, OrderUID, Quantity, Retail, Duration, FreqIndex, Frequency) values ('RM3', 'R1', 1, 10, 1, 2, 'Monthly')
                update RODetail set NextDate = '2024-05-01' where DetailUID = 'RM3'
                select NextDate from ROMat where UID = 'RM3'"));
        }

        [Fact]
        public void BuildItemSelectTableListsOrderOrProposalLinesUnselected()
        {
            using Db db = NewDb();
            // Calling BuildItemSelectTable twice on '#sel' still leaves two rows, one per line, so
            // the second call does not add to the first.
            DataTable t = db.Run(@"insert into Service (UID, CustUID) values ('S1', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, Cost) values ('M1', 'S1', 2, 50, 30)
                insert into OrderTask (UID, OrderUID, BillHours, ScheduledHours, LaborRate) values ('T1', 'S1', 1, 1, 40)
                exec dbo.BuildItemSelectTable '#sel', 'S1', 0
                exec dbo.BuildItemSelectTable '#sel', 'S1', 0
                select Include, ItemType, ItemQuantity, TotalPrice, InvoiceState from #sel order by RecUID");
            Assert.Equal(2, t.Rows.Count);
            // Lines start with Include false, and the first row by RecUID is the material at 2 x
            // 50.
            Assert.Equal(new object[] { false, "Item", 2m, 100m, "Not Invoiced" }, t.Rows[0].ItemArray);
            // A third argument of 1 reads a proposal instead, and the state column then reports
            // conversion.
            t = db.Run(@"insert into Proposal (UID, CustUID) values ('PR1', 'C1')
                insert into PropMat (UID, OrderUID, Quantity, Retail, Cost) values ('PM1', 'PR1', 1, 30, 10)
                exec dbo.BuildItemSelectTable '#psel', 'PR1', 1
                select ItemType, TotalPrice, InvoiceState from #psel");
            Assert.Equal(new object[] { "Item", 30m, "Not Converted" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void ProposalTriggerTotalsTaxCommissionAndProjectAndDeleteCascades()
        {
            using Db db = NewDb();
            // PR1 has 2 x 50 = 100 of materials taxed at 8% and 2 x 40 = 80 of labor; PR2 adds
            // nothing.
            DataTable t = db.Run(@"update Defaults set markRefNum = 1
                insert into Projects (UID) values ('P1')
                insert into Proposal (UID, CustUID, Name, TaxGroupUID, ProjectUID, CommissionRate) values ('PR1', 'C1', 'Acme', 'G1', 'P1', 10), ('PR2', 'C2', 'Beta', '', 'P1', 0)
                insert into PropMat (UID, OrderUID, Quantity, Retail, Cost) values ('PM1', 'PR1', 2, 50, 30)
                insert into PropTask (UID, OrderUID, BillHours, ScheduledHours, LaborRate, LaborCost) values ('PT1', 'PR1', 2, 2, 40, 20)
                select p.RefNum, p.BillingUID, p.SubTotal, p.SalesTax, p.Total, p.CommissionAmt, p.ConvertedStatus, j.Total as ProjectTotal, j.ProposalHours
                    from Proposal p, Projects j where p.UID = 'PR1' and j.UID = p.ProjectUID");
            // SubTotal is 180, tax 8 and Total 188. CommissionAmt is 10% of 188, which is 18.8, so
            // it is computed on the total including tax. The project takes the proposal total of
            // 188 and the task's 2 hours.
            Assert.Equal(new object[] { "P 1", "C1", 180m, 8m, 188m, 18.8m, "Not Converted", 188m, 2m }, t.Rows[0].ItemArray);
            t = db.Run(@"delete from Proposal where UID = 'PR1'
                select (select count(*) from PropDetail) as d, (select count(*) from PropTax) as x, (select Total from Projects) as j");
            // Deleting PR1 removes its detail and tax rows and brings the project total down to 0.
            Assert.Equal(new object[] { 0, 0, 0m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void ProposalMovedToAnotherProjectIsDroppedFromTheOldOne()
        {
            using Db db = NewDb();
            // PR1 has 2 x 10 = 20 and PR2 has 3 x 122 = 366; PR1 then moves to P2.
            DataTable t = db.Run(@"insert into Projects (UID) values ('P1'), ('P2')
                insert into Proposal (UID, CustUID, ProjectUID) values ('PR1', 'C1', 'P1'), ('PR2', 'C1', 'P1')
                insert into PropMat (UID, OrderUID, Quantity, Retail, Cost) values ('PM1', 'PR1', 2, 10, 5), ('PM2', 'PR2', 3, 122, 50)
                update Proposal set ProjectUID = 'P2' where UID = 'PR1'
                select Total from Projects order by UID");
            // P1 keeps only PR2's 366.
            Assert.Equal(366m, t.Rows[0][0]);
            // P2 holds PR1's 20.
            Assert.Equal(20m, t.Rows[1][0]);
        }

        [Fact]
        public void CalcProposalTotalsResavesTheProposalAndAnswersFalseForAnUnknownUID()
        {
            using Db db = NewDb();
            // The PropMat trigger is disabled around the insert, so only CalcProposalTotals can
            // bring the line's 30 into the proposal.
            DataTable t = db.Run(@"insert into Proposal (UID, CustUID) values ('PR1', 'C1')
                disable trigger PropMatTableUpdate on PropMat
                insert into PropMat (UID, OrderUID, Quantity, TotalRetail, TotalCost, NonTaxable) values ('PM1', 'PR1', 1, 30, 10, 0)
                enable trigger PropMatTableUpdate on PropMat
                declare @a bit, @b bit
                exec dbo.CalcProposalTotals 'PR1', @a output
                exec dbo.CalcProposalTotals 'NOPE', @b output
                select @a as a, @b as b, (select Materials from Proposal) as m");
            Assert.Equal(new object[] { true, false, 30m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void ProjectSumsEverySourceRowAndCountsHours()
        {
            using Db db = NewDb();
            // The closed S1 and the open I1 each carry 50, and the tasks give 3 hours on S1, 1
            // hour on I1 and 2 proposal hours on PR1.
            DataTable t = db.Run(@"insert into Projects (UID) values ('P1')
                insert into Service (UID, CustUID, ProjectUID, OtherCharges, Closed) values ('S1', 'C1', 'P1', 50, 1)
                insert into Install (UID, CustUID, ProjectUID, OtherCharges) values ('I1', 'C1', 'P1', 50)
                insert into Proposal (UID, CustUID, ProjectUID) values ('PR1', 'C1', 'P1')
                insert into OrderTask (UID, OrderUID, ScheduledHours) values ('T1', 'S1', 3), ('T2', 'I1', 1)
                insert into PropTask (UID, OrderUID, ScheduledHours) values ('PT1', 'PR1', 2)
                declare @a bit, @b bit
                exec dbo.CalcProjectTotals 'P1', @a output
                exec dbo.CalcProjectTotals '', @b output
                select @a as a, @b as b, SubTotal, CommittedHours, CompletedTime, ProposalHours, TotalTime, RemainingTime, PercentComplete, IsDirty from Projects");
            // SubTotal is 50 + 50 = 100 and CommittedHours is 3 + 1 = 4. CompletedTime is 3, taken
            // from the closed S1. TotalTime is 4 + 2 = 6, RemainingTime is 6 - 3 = 3 and
            // PercentComplete is 3 / 6 = 50. IsDirty is cleared, and a blank UID returns false.
            Assert.Equal(new object[] { true, false, 100m, 4m, 3m, 2m, 6m, 3m, 50m, false }, t.Rows[0].ItemArray);
            // Deleting the project sets the service's ProjectUID to null instead of deleting the
            // service.
            Assert.Equal(DBNull.Value, db.Value("delete from Projects select ProjectUID from Service"));
        }

        [Fact]
        public void PackageTotalsFollowItsLinesOnlyWhenGenerated()
        {
            using Db db = NewDb();
            // PI1 is cut to a quantity of 1 and PI2 is deleted before the select, so PK1's sums
            // cover only PI1, PI3 and PI4: cost 10 + 45 + 7 = 62 and retail 25 + 90 + 15 = 130. A
            // line with VItemUID is priced from the vendor item, and Class is the name behind
            // ClassUID.
            DataTable t = db.Run(@"insert into Classes (UID, Name) values ('CL1', 'Hardware')
                insert into Inventory (UID, Name, Cost, Retail1) values ('INV1', 'Widget', 10, 25), ('INV2', 'Gadget', 4, 9)
                insert into ServiceItem (UID, Name, Cost, Retail) values ('SI1', 'Labor', 30, 60)
                insert into VendItem (UID, Cost, Retail) values ('VI1', 7, 15)
                insert into Package (UID, Name, Generate, ClassUID, Retail1) values ('PK1', 'Kit', 1, 'CL1', 0), ('PK2', 'Fixed', 0, '', 99)
                insert into PackItem (UID, PackUID, ItemUID, Quantity) values ('PI1', 'PK1', 'INV1', 2), ('PI2', 'PK1', 'INV2', 1), ('PI5', 'PK2', 'INV1', 3)
                insert into PackItem (UID, PackUID, ItemUID, Quantity, isLabor) values ('PI3', 'PK1', 'SI1', 1.5, 1)
                insert into PackItem (UID, PackUID, ItemUID, VItemUID, Quantity) values ('PI4', 'PK1', 'INV1', 'VI1', 1)
                update PackItem set Quantity = 1 where UID = 'PI1'
                delete from PackItem where UID = 'PI2'
                select SumCost, SumRetail, Class from Package order by UID");
            // 1 x 10/25 from inventory, 1.5 x 30/60 from the service item, 1 x 7/15 from the vendor item
            Assert.Equal(new object[] { 62m, 130m, "Hardware" }, t.Rows[0].ItemArray);
            // PK2 has Generate 0, so changes to its lines leave its totals null.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value }, t.Rows[1].ItemArray);
            // udpatePackageTotals computes PK2 when asked: cost 3 x 10 = 30, with SumRetail kept
            // at the package's fixed Retail1 of 99.
            t = db.Run("exec dbo.udpatePackageTotals 'PK2' select SumCost, SumRetail from Package where UID = 'PK2'");
            Assert.Equal(new object[] { 30m, 99m }, t.Rows[0].ItemArray);
            // Deleting PK1 removes its lines, so only PK2's PI5 remains.
            Assert.Equal(1, db.Value("delete from Package where UID = 'PK1' select count(*) from PackItem"));
        }

        // A non-generated package of 3 widgets, 2 task hours and 1.5 service units, put on service S1 twice over.
        const string PackageOnOrder = @"insert into Inventory (UID, Name, Cost, Retail1) values ('INV1', 'Widget', 10, 25)
            insert into ServiceItem (UID, Name, Cost, Retail) values ('SI1', 'Labor', 30, 60)
            insert into Package (UID, Name) values ('PK1', 'Kit')
            insert into PackItem (UID, PackUID, ItemUID, Quantity, UpdateInventory) values ('PI1', 'PK1', 'INV1', 3, 1)
            insert into PackItem (UID, PackUID, ItemUID, Quantity, isTask) values ('PI2', 'PK1', 'SI1', 2, 1)
            insert into PackItem (UID, PackUID, ItemUID, Quantity, isLabor) values ('PI3', 'PK1', 'SI1', 1.5, 1)
            insert into Service (UID, CustUID) values ('S1', 'C1')
            ";

        [Fact]
        public void AddMatPackItemsBreaksAPackageLineIntoTaskServiceAndMaterialRecords()
        {
            using Db db = NewDb();
            // The package line has a quantity of 2. The procedure takes positional arguments, and
            // the two calls differ only in the line UID and the output variable.
            DataTable t = db.Run(PackageOnOrder + @"insert into OrderMat (UID, OrderUID, ItemUID, IsPackage, Quantity, Retail, Cost, CustUID) values ('PM', 'S1', 'PK1', 1, 2, 100, 50, 'C1')
                declare @r bit, @n bit
                exec dbo.AddMatPackItems 'OrderMat', 'OrderPack', 'OrderServices', 'OrderTask', 'OrderDetail', 2, 1, 0, 0, 'PM', @r output, 0, '', '', 1
                exec dbo.AddMatPackItems 'OrderMat', 'OrderPack', 'OrderServices', 'OrderTask', 'OrderDetail', 2, 1, 0, 0, 'NOPE', @n output, 0, '', '', 1
                select @r as r, @n as n, (select ScheduledHours from OrderTask where MatUID = 'PM') as hours, (select Quantity from OrderServices where MatUID = 'PM') as svc,
                    (select Quantity from OrderMat where PackDetail = 'PM') as mat, (select Retail from OrderMat where PackDetail = 'PM') as retail,
                    (select IsSubTotal from OrderDetail where DetailUID = 'PM') as sub");
            // Task hours are 2 x 2 = 4, service units 1.5 x 2 = 3 and materials 3 x 2 = 6 at the
            // inventory Retail1 of 25. The package's detail line becomes a subtotal, and an
            // unknown UID returns false.
            Assert.Equal(new object[] { true, false, 4m, 3m, 6m, 25m, true }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void ReserveMatPackItemsHoldsAtTheGivenLocationAndGroupsCarryNoRetail()
        {
            using Db db = NewDb();
            // The package line is marked AsGroup with a quantity of 1, and 'LOC1' is passed as the
            // last argument.
            DataTable t = db.Run(PackageOnOrder + @"insert into OrderMat (UID, OrderUID, ItemUID, IsPackage, AsGroup, Quantity, Retail, Cost, CustUID) values ('PM', 'S1', 'PK1', 1, 1, 1, 100, 50, 'C1')
                declare @r bit
                exec dbo.ReserveMatPackItems 'OrderMat', 'OrderPack', 'OrderServices', 'OrderTask', 'OrderDetail', 1, 1, 0, 0, 'PM', @r output, 0, '', '', 1, 'LOC1'
                select @r as r, (select Retail from OrderMat where PackDetail = 'PM') as retail, (select Retail from OrderServices where MatUID = 'PM') as svc,
                    (select IsSubTotal from OrderDetail where DetailUID = 'PM') as sub,
                    (select c.LocationUID from CustEquip c, OrderMat m where c.MatUID = m.UID and m.PackDetail = 'PM') as loc");
            // A grouped package carries no retail on its material or service rows, and its detail
            // line is not a subtotal. The reserved equipment of the material is recorded at LOC1.
            Assert.Equal(new object[] { true, 0m, 0m, false, "LOC1" }, t.Rows[0].ItemArray);
        }
    }
}
