/*
 * Runs the back end's conversion, invoicing, cloning and generation procedures end to end. Each
 * test opens its own Db and seeds it from the SQL text constants below. It then calls a procedure
 * the way its callers do, with an OUTPUT variable that a trailing select hands back as the batch's
 * value, and reads back the tables the procedure touched. Every fixture starts from the same two
 * customers and one user, so each expected name, rate and total can be traced by hand from the
 * constants.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// src/Clone*.cs: converting proposals and orders, invoicing, cloning and generating documents, run as
    /// their callers run them (exec with OUTPUT values) on rows made here.
    /// </summary>
    public class CloneTests
    {
        /// <summary>
        /// Shared start of every fixture. C2 is the second customer that the clone tests copy onto,
        /// and U1 is the user whose name converted orders record as TakenBy. Each fixture ends with
        /// a line break, so a test can append further statements to it.
        /// </summary>
        const string Customers = @"insert into Cust (UID, Name, Address1, City, ST, Zip) values ('C1', 'Acme', '12 Main St', 'Springfield', 'IL', '62701')
            insert into Cust (UID, Name, Address1, City, ST, Zip) values ('C2', 'Beta', '1 Oak Ave', 'Dayton', 'OH', '45402')
            insert into SMPUser (UID, Name, LaborRate, LaborCost) values ('U1', 'Pat Tech', 80, 30)
            ";

        // a proposal of 10 hours at 50, 4 widgets at 12.50 and 2 inspections at 25, with freight 40
        const string Proposal = Customers + @"insert into Proposal (UID, OrderNumber, CustUID, Name, Freight) values ('P1', 500, 'C1', 'Acme', 40)
            insert into PropTask (UID, OrderUID, OrderNumber, TechUID, BillHours, ScheduledHours, LaborRate) values ('PT1', 'P1', 500, 'U1', 10, 10, 50)
            insert into PropMat (UID, OrderUID, OrderNumber, ItemName, Quantity, Retail, Cost) values ('PM1', 'P1', 500, 'Widget', 4, 12.5, 5)
            insert into PropServices (UID, OrderUID, OrderNumber, Quantity, Retail, ServiceDesc) values ('PS1', 'P1', 500, 2, 25, 'Inspection')
            ";

        // a service order of 8 hours at 60, 3 gadgets at 20 and a checkup at 30 (total 590 with freight 20)
        const string Order = Customers + @"insert into Service (UID, OrderNumber, CustUID, CustName, Freight) values ('S1', 100, 'C1', 'Acme', 20)
            insert into OrderTask (UID, OrderUID, OrderNumber, TechUID, BillHours, ScheduledHours, LaborRate) values ('OT1', 'S1', 100, 'U1', 8, 8, 60)
            insert into OrderMat (UID, OrderUID, OrderNumber, ItemName, Quantity, Retail, Cost) values ('OM1', 'S1', 100, 'Gadget', 3, 20, 8)
            insert into OrderServices (UID, OrderUID, OrderNumber, Quantity, Retail, ServiceDesc) values ('OS1', 'S1', 100, 1, 30, 'Checkup')
            ";

        // monthly recurring billing of 150 from 2090-01-01 to the end of 2090: 2 hours at 45 and 2 cartridges at 30
        const string Recurring = Customers + @"insert into Recurring (UID, OrderNumber, CustUID, CustName, Frequency, NextInvoiceDate, EndDate, Total, Closed, ContractNumber) values ('R1', 700, 'C1', 'Acme', 'Monthly', '2090-01-01', '2090-12-31', 150, 0, 77)
            insert into RecurTask (UID, OrderUID, OrderNumber, TechUID, BillHours, ScheduledHours, LaborRate) values ('RCT1', 'R1', 700, 'U1', 2, 2, 45)
            insert into RecurMat (UID, OrderUID, OrderNumber, ItemName, Quantity, Retail, Cost) values ('RCM1', 'R1', 700, 'Cartridge', 2, 30, 12)
            ";

        // a recurring order template with a monthly task and filter, next due 2090-01-02
        const string Template = Customers + @"insert into ROOrder (UID, OrderNumber, CustUID, CustName) values ('RO1', 0, 'C1', 'Acme')
            insert into ROTask (UID, OrderUID, TechUID, BillHours, ScheduledHours, LaborRate, NextDate, FreqIndex, Duration) values ('RT1', 'RO1', 'U1', 2, 2, 40, '2090-01-02', 2, 1)
            insert into ROMat (UID, OrderUID, ItemName, Quantity, Retail, Cost, NextDate, FreqIndex, Duration) values ('RM1', 'RO1', 'Filter', 2, 15, 6, '2090-01-02', 2, 1)
            ";

        static decimal Dec(object v) { return Convert.ToDecimal(v); }

        // ---------- Clone.cs ----------

        [Fact]
        public void ConvertProposalToOrderMakesTheOrderAndMarksTheProposal()
        {
            using Db db = new Db();
            // The fixture inserts no PropDetail row, yet this update finds one keyed by the
            // PropTask UID, so the database has made it from the task row. The line number set on
            // it is what the converted order line must carry.
            db.Run(Proposal + "update PropDetail set LineNumber = '7' where DetailUID = 'PT1'");
            // The OUTPUT variable is selected last, so the new order's UID comes back as the
            // value. With the second argument 1 the conversion writes to Service and, as checked
            // below, leaves OrderType 1 on the proposal.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'P1', 1, 0, 'U1', 0, 100, @r output select @r");
            Assert.Equal("7", db.Value("select LineNumber from OrderDetail where ItemTypeCode = 1 and OrderUID = '" + r + "'"));
            DataRow o = db.Run("select * from Service where UID = '" + r + "'").Rows[0];
            Assert.Equal("P1", o["ProposalUID"]);
            Assert.Equal(500, o["ProposalNumber"]);
            // TakenBy is the name of the user passed in, U1, not a column copied from the
            // proposal.
            Assert.Equal("Pat Tech", o["TakenBy"]);
            Assert.Equal(7, o["InvoiceTypeCode"]);
            Assert.Equal(40m, o["Freight"]);
            // One order line for each proposal line: the task, the widgets and the inspection.
            Assert.Equal(3, db.Value("select count(*) from OrderDetail where OrderUID = '" + r + "'"));
            // 10 billed hours at the proposal's rate of 50 give 500.
            Assert.Equal(500m, db.Value("select TotalCharge from OrderTask where OrderUID = '" + r + "'"));
            DataRow p = db.Run("select ProgressUID, OrderType, (select sum(ConvertedCount) from PropDetail) as c from Proposal").Rows[0];
            Assert.Equal(r, p["ProgressUID"]);
            Assert.Equal(1, p["OrderType"]);
            // ConvertedCount adds up the full quantities converted: 10 hours + 4 widgets + 2
            // inspections = 16.
            Assert.Equal(16m, p["c"]);
        }

        [Fact]
        public void ConvertProposalToOrderFollowsValidateProposal()
        {
            using Db db = new Db();
            // The test defines its own ValidateProposal, which refuses by setting @DoIt to 0.
            // T-SQL needs create procedure to be first in its batch, hence the GO before it.
            db.Run(Proposal + "GO\ncreate procedure dbo.ValidateProposal @UID varchar(20), @User varchar(20), @DoIt bit output as set @DoIt = 0");
            // A refused conversion returns an empty UID and writes no Service row.
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'P1', 1, 0, 'U1', 0, 100, @r output select @r"));
            Assert.Equal(0, db.Value("select count(*) from Service"));
            db.Run("drop procedure dbo.ValidateProposal");
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'NOPE', 1, 0, 'U1', 0, 100, @r output select @r"));
            // With the second argument 0 the conversion writes to Install instead, and the
            // proposal's OrderType becomes 2 rather than 1.
            Assert.NotEqual("", db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'P1', 0, 0, 'U1', 0, 100, @r output select @r"));
            Assert.Equal(2, db.Value("select OrderType from Proposal"));
            Assert.Equal(1, db.Value("select count(*) from Install"));
        }

        [Fact]
        public void FixedPriceProposalMakesAFixedOrder()
        {
            using Db db = new Db();
            // With InvoiceTypeCode 5 and a 10 percent discount on the proposal, the order comes
            // out fixed, as the IsFixed checks below show.
            db.Run(Proposal + "update Proposal set InvoiceTypeCode = 5, DiscountRate = 0.1");
            // The fifth argument, 4242, becomes the order number; the first test passed 0 in that
            // place.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'P1', 1, 0, 'U1', 4242, 100, @r output select @r");
            DataRow o = db.Run("select OrderNumber, IsFixed, DiscountRate, UseDiscountRate, InvoiceTypeCode from Service").Rows[0];
            Assert.Equal(4242, o["OrderNumber"]);
            Assert.Equal(true, o["IsFixed"]);
            Assert.Equal(true, o["UseDiscountRate"]);
            Assert.Equal(0.1m, o["DiscountRate"]);
            Assert.Equal(5, o["InvoiceTypeCode"]);
            // Counts the task, material and service lines that are not fixed; 0 means every line
            // was marked fixed as well.
            Assert.Equal(0, db.Value("select (select count(*) from OrderTask where IsFixed = 0) + (select count(*) from OrderMat where IsFixed = 0) + (select count(*) from OrderServices where IsFixed = 0)"));
        }

        [Fact]
        public void ConvertProposalToInvoiceTakesThePercentOfTheCharges()
        {
            using Db db = new Db();
            db.Run(Proposal + "update PropDetail set LineNumber = '7' where DetailUID = 'PT1'");
            // The fifth argument is 50, and the proposal's freight of 40 comes out as 20 on the
            // invoice.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertProposalToInvoice 'P1', 'U1', 0, 0, 50, @r output select @r");
            Assert.Equal("7", db.Value("select LineNumber from OrderDetail where ItemTypeCode = 1 and OrderUID = '" + r + "'"));
            DataRow i = db.Run("select * from Invoice where UID = '" + r + "'").Rows[0];
            Assert.Equal("P1", i["ProposalUID"]);
            Assert.Equal(false, i["IsFromOrder"]);
            Assert.Equal(20m, i["Freight"]);
            Assert.Equal(500m, i["Labor"]);
            Assert.Equal(3, db.Value("select count(*) from OrderDetail where OrderUID = '" + r + "'"));
            // Each of the three invoice lines is linked back to its proposal line through
            // PropOrderLink.
            Assert.Equal(3, db.Value("select count(*) from PropOrderLink where OrderUID = '" + r + "'"));
            // An invoice conversion leaves OrderType 3 on the proposal, beside the 1 and 2 left by
            // the two kinds of order.
            Assert.Equal(3, db.Value("select OrderType from Proposal"));
        }

        [Fact]
        public void ConvertOrderToInvoiceInvoicesTheOrder()
        {
            using Db db = new Db();
            db.Run(Order);
            // Invoices 100 percent of S1: 8 hours at 60 (480) + 3 gadgets at 20 (60) + the 30
            // checkup + 20 freight = 590.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertOrderToInvoice 'S1', 1, 0, 0, 100, 'U1', @r output select @r");
            DataRow i = db.Run("select * from Invoice where UID = '" + r + "'").Rows[0];
            Assert.Equal(true, i["IsFromOrder"]);
            Assert.Equal(590m, i["Total"]);
            DataRow o = db.Run("select Invoiced, InvoiceUID, InvoiceTotalRate, Closed from Service").Rows[0];
            Assert.Equal(true, o["Invoiced"]);
            Assert.Equal(r, o["InvoiceUID"]);
            Assert.Equal(100m, o["InvoiceTotalRate"]);
            // The order records 100 percent invoiced but stays open; the next test turns autoclose
            // on and sees it close.
            Assert.Equal(false, o["Closed"]);
            // Every order line counts as fully invoiced, with InvoicedCount equal to ItemQuantity.
            Assert.Equal(0, db.Value("select count(*) from OrderDetail where OrderUID = 'S1' and InvoicedCount <> ItemQuantity"));
        }

        [Fact]
        public void AutoCloseOnlyWhenTheOrderIsFullyInvoiced()
        {
            using Db db = new Db();
            // Two 50 percent invoices. The first leaves InvoiceTotalRate at 50 and the order open
            // even with autoclose on. The second, whose third argument is 1, closes the order, and
            // the two invoice totals together make the whole 590.
            db.Run(Order + "update Defaults set autoclose = 1");
            db.Run("declare @r varchar(20) exec dbo.ConvertOrderToInvoice 'S1', 1, 0, 0, 50, 'U1', @r output");
            Assert.Equal(false, db.Value("select Closed from Service"));
            Assert.Equal(50m, db.Value("select InvoiceTotalRate from Service"));
            db.Run("declare @r varchar(20) exec dbo.ConvertOrderToInvoice 'S1', 1, 1, 0, 50, 'U1', @r output");
            Assert.Equal(true, db.Value("select Closed from Service"));
            Assert.Equal(590m, db.Value("select sum(Total) from Invoice"));
        }

        [Fact]
        public void ValidateOrderCanStopInvoicing()
        {
            using Db db = new Db();
            db.Run(Order + "GO\ncreate procedure dbo.ValidateOrder @UID varchar(20), @IsService bit, @User varchar(20), @DoIt bit output as set @DoIt = 0");
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.ConvertOrderToInvoice 'S1', 1, 0, 0, 100, 'U1', @r output select @r"));
            // The quick combined invoice consults the same ValidateOrder hook, so it is refused
            // too.
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.CreateQuickCombinedInvoice 'S1', 0, 1, 'U1', @r output select @r"));
            Assert.Equal(0, db.Value("select count(*) from Invoice"));
            Assert.Equal(false, db.Value("select Invoiced from Service"));
        }

        [Fact]
        public void CreateOrderFromProposalUsesTheSelectionTables()
        {
            using Db db = new Db();
            db.Run(Proposal);
            // FillPropSelectTable fills the global temporary selection tables ##tdC and ##tpC, and
            // CreateOrderFromProposal then reads them. With the second argument 0 the new order
            // lands in Install.
            string r = (string)db.Value(@"exec dbo.FillPropSelectTable 100, 1, '##tdC', '##tpC', 1, 'P1'
                declare @r varchar(20) exec dbo.CreateOrderFromProposal 'P1', 0, 100, '##tdC', '##tpC', 'U1', 4242, @r output select @r");
            Assert.Equal(4242, db.Value("select OrderNumber from Install where UID = '" + r + "'"));
            Assert.Equal(3, db.Value("select count(*) from OrderDetail where OrderUID = '" + r + "'"));
            // object_id on tempdb returns NULL here, so the selection table is dropped once the
            // order is made.
            Assert.Equal(DBNull.Value, db.Value("select object_id('tempdb..##tdC')"));
            // An unknown proposal returns an empty UID, even though its selection tables were
            // never filled.
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.CreateOrderFromProposal 'NOPE', 1, 100, '##x', '##y', 'U1', 0, @r output select @r"));
        }

        [Fact]
        public void CreateInvoiceFromProposalUsesTheSelectionTables()
        {
            using Db db = new Db();
            db.Run(Proposal);
            string r = (string)db.Value(@"exec dbo.FillPropSelectTable 50, 1, '##tdI', '##tpI', 0, 'P1'
                declare @r varchar(20) exec dbo.CreateInvoiceFromProposal 'P1', 50, '##tdI', '##tpI', 900, @r output select @r");
            // At 50 percent the proposal's freight of 40 becomes 20, while Materials is 50, which
            // is 4 widgets at 12.50.
            DataRow i = db.Run("select InvoiceNumber, Freight, Materials from Invoice where UID = '" + r + "'").Rows[0];
            Assert.Equal(900, i["InvoiceNumber"]);
            Assert.Equal(20m, i["Freight"]);
            Assert.Equal(50m, i["Materials"]);
            // The proposal's ProgressUID now points at the new invoice.
            Assert.Equal(r, db.Value("select ProgressUID from Proposal"));
        }

        // ---------- Clone.Invoices.cs ----------

        [Fact]
        public void CreateQuickCombinedInvoiceBillsTheWholeOrder()
        {
            using Db db = new Db();
            // Sets the order's invoice type and billing status and gives C1 a mail address flagged
            // for invoices, so the checks below can see each of them copied onto the invoice.
            db.Run(Order + @"update Service set InvoiceTypeCode = 7, BillingStatUID = 'BS1' where UID = 'S1'
                update Cust set MailAddInvoice = 1, MailAddress1 = '55 Mail Ln', MailCity = 'Peoria', MailAddressBlock = '55 Mail Ln' where UID = 'C1'");
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CreateQuickCombinedInvoice 'S1', 0, 1, 'U1', @r output select @r");
            DataRow i = db.Run("select * from Invoice where UID = '" + r + "'").Rows[0];
            Assert.Equal(7, i["InvoiceTypeCode"]);
            Assert.Equal("BS1", i["BillingStatusUID"]);
            Assert.Equal("55 Mail Ln", i["Address1"]);
            // A new invoice's Balance equals its total of 590.
            Assert.Equal(590m, i["Balance"]);
            Assert.Equal(r, db.Value("select InvoiceUID from Service"));
            // One OrderInvLink row for each of the three order lines.
            Assert.Equal(3, db.Value("select count(*) from OrderInvLink where InvoiceUID = '" + r + "'"));
        }

        [Fact]
        public void AddOrderToCombinedAttachesAndClosesTheOrder()
        {
            using Db db = new Db();
            // S2 is a second order for C1 with only 3 hours at 60, which is 180. The combined
            // invoice is made from S1 first.
            db.Run(Order + @"update Service set InvoiceTypeCode = 7 where UID = 'S1'
                insert into Service (UID, OrderNumber, CustUID, CustName, BillingStatUID) values ('S2', 101, 'C1', 'Acme', 'BS2')
                insert into OrderTask (UID, OrderUID, OrderNumber, TechUID, BillHours, ScheduledHours, LaborRate) values ('OT2', 'S2', 101, 'U1', 3, 3, 60)
                declare @r varchar(20) exec dbo.CreateQuickCombinedInvoice 'S1', 0, 1, 'U1', @r output");
            string inv = (string)db.Value("select UID from Invoice");
            // The sixth argument, 55, is the invoice number written onto the attached order, and
            // the OUTPUT bit reports success.
            Assert.Equal(true, db.Value("declare @ok bit exec dbo.AddOrderToCombined '" + inv + "', 'S2', 1, 'U1', @ok output, 55 select @ok"));
            DataRow o = db.Run("select InvoiceUID, InvoiceNumber, InvoiceTypeCode, Closed from Service where UID = 'S2'").Rows[0];
            Assert.Equal(inv, o["InvoiceUID"]);
            Assert.Equal(55, o["InvoiceNumber"]);
            Assert.Equal(7, o["InvoiceTypeCode"]);
            Assert.Equal(true, o["Closed"]);
            // 590 from S1 plus 180 from S2 gives 770.
            Assert.Equal(770m, db.Value("select Total from Invoice"));
            // An unknown order is refused, with @ok false.
            Assert.Equal(false, db.Value("declare @ok bit exec dbo.AddOrderToCombined '" + inv + "', 'NOPE', 1, 'U1', @ok output, 55 select @ok"));
        }

        [Fact]
        public void AddOrderToCombinedReopensAVoidedInvoice()
        {
            using Db db = new Db();
            // The invoice is inserted directly with billing status 'Voided'. Attaching S1 replaces
            // that status with the order's BS7.
            db.Run(Order + @"update Service set BillingStatUID = 'BS7' where UID = 'S1'
                insert into Invoice (UID, InvoiceNumber, CustUID, BillingStatusUID) values ('IV', 9, 'C1', 'Voided')");
            db.Run("declare @ok bit exec dbo.AddOrderToCombined 'IV', 'S1', 1, 'U1', @ok output, 9");
            Assert.Equal("BS7", db.Value("select BillingStatusUID from Invoice"));
            Assert.Equal("IV", db.Value("select InvoiceUID from Service"));
        }

        [Fact]
        public void CreateInvoiceFromRecurringBillsThePeriodAndMovesTheSchedule()
        {
            using Db db = new Db();
            db.Run(Recurring);
            // R1 totals 2 hours at 45 (90) + 2 cartridges at 30 (60) = 150, and it is billed for
            // its NextInvoiceDate, 2090-01-01.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CreateInvoiceFromRecurring 'R1', @r output select @r");
            DataRow i = db.Run("select * from Invoice where UID = '" + r + "'").Rows[0];
            Assert.Equal(9, i["InvoiceTypeCode"]);
            Assert.Equal(new DateTime(2090, 1, 1), i["InvoiceDate"]);
            // RefNum takes the contract number 77 as text.
            Assert.Equal("77", i["RefNum"]);
            Assert.Equal(150m, i["Total"]);
            Assert.Equal(2, db.Value("select count(*) from OrderDetail where OrderUID = '" + r + "'"));
            // The monthly frequency moves the schedule on by one month.
            Assert.Equal(new DateTime(2090, 2, 1), db.Value("select NextInvoiceDate from Recurring"));
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.CreateInvoiceFromRecurring 'NOPE', @r output select @r"));
            // a schedule with no end date is invoiced when due
            Assert.Equal(1, db.Value("update Recurring set EndDate = null declare @n int, @t varchar(30) exec dbo.GenerateRecurring '2090-01-01', '2090-02-10', '', @n output, @t output select @n"));
            // From 2090-02-01 the range up to 2090-02-10 holds one due date, and billing it moves
            // the schedule to 2090-03-01.
            Assert.Equal(new DateTime(2090, 3, 1), db.Value("select NextInvoiceDate from Recurring"));
        }

        [Fact]
        public void RecurringScheduleClosesAtItsEndDate()
        {
            using Db db = new Db();
            // The end date 2090-01-15 falls before the next monthly date, 2090-02-01. So after the
            // January invoice the schedule closes, and NextInvoiceDate stays on the date just
            // billed.
            db.Run(Recurring + "update Recurring set EndDate = '2090-01-15'");
            db.Run("declare @r varchar(20) exec dbo.CreateInvoiceFromRecurring 'R1', @r output");
            DataRow r = db.Run("select Closed, NextInvoiceDate from Recurring").Rows[0];
            Assert.Equal(true, r["Closed"]);
            Assert.Equal(new DateTime(2090, 1, 1), r["NextInvoiceDate"]);
        }

        [Fact]
        public void InvoicedLinesKeepTheTemplateLineNumber()
        {
            using Db db = new Db();
            // The task row and its RecurDetail row get different line numbers. The invoice line
            // must take 'A1' from the detail row, not 'T9'.
            db.Run(Recurring + @"update RecurTask set LineNumber = 'T9'
                update RecurDetail set LineNumber = 'A1' where DetailUID = 'RCT1'");
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CreateInvoiceFromRecurring 'R1', @r output select @r");
            Assert.Equal("A1", db.Value("select LineNumber from OrderDetail where ItemTypeCode = 1 and OrderUID = '" + r + "'"));
        }

        // ---------- Clone.OrderInvoicesAndCopies.cs ----------

        [Fact]
        public void CreateInvoiceFromOrderInvoicesTheSelectedPart()
        {
            using Db db = new Db();
            db.Run(Order + "update OrderDetail set LineNumber = '7' where DetailUID = 'OT1'");
            // FillOrderSelectTable presets 50 percent of each line into ##tdO and ##tmO, and
            // CreateInvoiceFromOrder bills that selection.
            string r = (string)db.Value(@"exec dbo.FillOrderSelectTable 50, 1, 1, '##tdO', '##tmO', 0, 'S1'
                declare @r varchar(20) exec dbo.CreateInvoiceFromOrder 'S1', 50, 1, '##tdO', '##tmO', 0, @r output select @r");
            Assert.Equal("7", db.Value("select LineNumber from OrderDetail where ItemTypeCode = 1 and OrderUID = '" + r + "'"));
            DataRow i = db.Run("select Labor, Materials, Service, Freight from Invoice where UID = '" + r + "'").Rows[0];
            // Half of each charge: 4 of 8 hours at 60 = 240, 1.5 of 3 gadgets at 20 = 30, half the
            // 30 checkup = 15 and half the 20 freight = 10.
            Assert.Equal(240m, i["Labor"]);
            Assert.Equal(30m, i["Materials"]);
            Assert.Equal(15m, i["Service"]);
            Assert.Equal(10m, i["Freight"]);
            Assert.Equal(50m, db.Value("select InvoiceTotalRate from Service"));
            // The task line records 4 hours invoiced, which leaves 4 for a later invoice.
            Assert.Equal(4m, db.Value("select InvoicedCount from OrderDetail where DetailUID = 'OT1'"));
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.CreateInvoiceFromOrder 'NOPE', 50, 1, '##x', '##y', 0, @r output select @r"));
        }

        [Fact]
        public void CloneOrderCopiesTheOrderForAnotherCustomer()
        {
            using Db db = new Db();
            // The source order is marked invoiced and closed, so the clone can be seen resetting
            // those fields.
            db.Run(Order + "update Service set Invoiced = 1, InvoiceUID = 'IX', InvoiceNumber = 9, Closed = 1 where UID = 'S1'");
            // The third argument names the customer to copy onto, C2; the fourth, 1, becomes the
            // clone's order number.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CloneOrder 'S1', @r output, 'C2', 1 select @r");
            DataRow o = db.Run("select * from Service where UID = '" + r + "'").Rows[0];
            Assert.Equal("C2", o["CustUID"]);
            Assert.Equal("Beta", o["CustName"]);
            Assert.Equal(1, o["OrderNumber"]);
            Assert.Equal(false, o["Invoiced"]);
            Assert.Equal(false, o["Closed"]);
            Assert.Equal("", o["InvoiceUID"]);
            Assert.Equal(3, db.Value("select count(*) from OrderDetail where OrderUID = '" + r + "'"));
            // Every copied task takes the new customer's UID.
            Assert.Equal(0, db.Value("select count(*) from OrderTask where OrderUID = '" + r + "' and CustUID <> 'C2'"));
            // Cloning an unknown order adds nothing, so the only Service row besides S1 is still
            // the clone made above.
            Assert.Equal(1, db.Value("declare @r varchar(20) exec dbo.CloneOrder 'NOPE', @r output, 'C2', 1 select count(*) from Service where UID <> 'S1'"));
        }

        [Fact]
        public void CloneProposalForASalesLeadTakesItsMailAddress()
        {
            using Db db = new Db();
            // L1 is a sales lead, not a customer, with MailAddProposal set, and dExportProposal is
            // switched on in Defaults. The clone's name, first address line and QBExport flag come
            // from these.
            db.Run(Proposal + @"insert into Sales (UID, Company, Address1, City, MailAddProposal, MailAddress1, MailCity) values ('L1', 'Lead Inc', '3 Elm', 'Akron', 1, 'PO 3', 'Akron')
                update Defaults set dExportProposal = 1");
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CloneProposal 'P1', @r output, 'L1' select @r");
            DataRow p = db.Run("select * from Proposal where UID = '" + r + "'").Rows[0];
            Assert.Equal("Lead Inc", p["Name"]);
            Assert.Equal("PO 3", p["Address1"]);
            Assert.Equal(true, p["QBExport"]);
            Assert.Equal(3, db.Value("select count(*) from PropDetail where OrderUID = '" + r + "'"));
        }

        [Fact]
        public void CloneROCopiesTheTemplateWithItsDueDates()
        {
            using Db db = new Db();
            db.Run(Template);
            // The template's task and material keep their next due date, 2090-01-02, in the copy.
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CloneRO 'RO1', @r output, 'C2' select @r");
            Assert.Equal("C2", db.Value("select CustUID from ROOrder where UID = '" + r + "'"));
            Assert.Equal(2, db.Value("select count(*) from RODetail where OrderUID = '" + r + "'"));
            Assert.Equal(new DateTime(2090, 1, 2), db.Value("select NextDate from ROTask where OrderUID = '" + r + "'"));
        }

        [Fact]
        public void CloneRIKeepsTheNumberAndDropsTheContract()
        {
            using Db db = new Db();
            db.Run(Recurring);
            string r = (string)db.Value("declare @r varchar(20) exec dbo.CloneRI 'R1', @r output, 'C2' select @r");
            DataRow c = db.Run("select * from Recurring where UID = '" + r + "'").Rows[0];
            Assert.Equal(700, c["OrderNumber"]);
            // The clone keeps order number 700 but sets the contract number, 77 in the source, to
            // 0.
            Assert.Equal(0, c["ContractNumber"]);
            Assert.Equal("C2", c["CustUID"]);
            Assert.Equal(2, db.Value("select count(*) from RecurDetail where OrderUID = '" + r + "'"));
        }

        // ---------- Clone.SelectionTables.cs ----------

        [Fact]
        public void ProcessOrderInvoicedLinksAndMarksTheOrder()
        {
            using Db db = new Db();
            // The status flagged DefaultInvoice is the one the invoiced order moves to.
            db.Run(Order + "insert into OrderStatus (UID, Name, DefaultInvoice) values ('ST9', 'Invoiced', 1)");
            // With first argument 0, ProcessOrderInvoiced writes one OrderInvLink row for the
            // whole order, with quantity 0 and an amount of 590. The second run below, with 1,
            // links each of the three lines with a quantity.
            db.Run(@"exec dbo.FillOrderSelectTable 100, 0, 1, '##tdQ', '##tmQ', 0, 'S1'
                exec dbo.ProcessOrderInvoiced 0, 0, '##tdQ', '##tmQ', 'IX', 'S1', 1, 77");
            DataRow o = db.Run("select Invoiced, InvoiceUID, InvoiceNumber, OrderStatusUID from Service").Rows[0];
            Assert.Equal(true, o["Invoiced"]);
            Assert.Equal("IX", o["InvoiceUID"]);
            Assert.Equal(77, o["InvoiceNumber"]);
            Assert.Equal("ST9", o["OrderStatusUID"]);
            DataRow l = db.Run("select InvoicedQty, InvoicedAmt, DetailUID from OrderInvLink").Rows[0];
            Assert.Equal(0m, l["InvoicedQty"]);
            Assert.Equal(590m, l["InvoicedAmt"]);
            // The selection table has been dropped after processing.
            Assert.Equal(DBNull.Value, db.Value("select object_id('tempdb..##tdQ')"));
            db.Run(@"exec dbo.FillOrderSelectTable 100, 0, 1, '##tdR', '##tmR', 0, 'S1'
                exec dbo.ProcessOrderInvoiced 1, 0, '##tdR', '##tmR', 'IY', 'S1', 1, 78");
            Assert.Equal(3, db.Value("select count(*) from OrderInvLink where InvoiceUID = 'IY' and InvoicedQty > 0"));
        }

        [Fact]
        public void FillOrderSelectTablePresetsThePercentOfWhatIsLeft()
        {
            using Db db = new Db();
            // CE9 is equipment on S1 linked to the gadget line: 2 units, none of them invoiced.
            db.Run(Order + "insert into CustEquip (UID, CustUID, OrderUID, MatUID, ItemName, Quantity, InvoicedQty, LinkStatusCode) values ('CE9', 'C1', 'S1', 'OM1', 'Gadget', 2, 0, 1)");
            DataTable t = db.Run(@"exec dbo.FillOrderSelectTable 50, 1, 1, '##td1', '##tm1', 0, 'S1'
                select DetailUID, Include, IncludeCount, Available, IncTotal from ##td1 order by Sequence");
            // At 50 percent the task gets 4 of its 8 hours, which at 60 makes 240.
            Assert.Equal(4m, t.Rows[0]["IncludeCount"]);
            Assert.Equal(240m, t.Rows[0]["IncTotal"]);
            // 1.5 of the 3 gadgets, so preset quantities keep their fractions.
            Assert.Equal(1.5m, t.Rows[1]["IncludeCount"]);
            Assert.Equal(true, t.Rows[2]["Include"]);
            // The equipment table gets half of the 2 units.
            Assert.Equal(1m, db.Value("select IncCount from ##tm1 where UID = 'CE9'"));
            // Records 6 of the task's 8 hours as already invoiced against OT1's detail row.
            db.Run("insert into OrderInvLink (UID, OrderUID, InvoiceUID, DetailUID, InvoicedQty) select 'L6', 'S1', 'IX', UID, 6 from OrderDetail where DetailUID = 'OT1'");
            t = db.Run(@"exec dbo.FillOrderSelectTable 50, 0, 1, '##td2', '##tm2', 0, 'S1'
                select IncludeCount, Available from ##td2 where DetailUID = 'OT1'");
            // Available is 8 - 6 = 2. With the second argument 0, IncludeCount takes all 2 that
            // are left, not half of them.
            Assert.Equal(2m, t.Rows[0]["Available"]);
            Assert.Equal(2m, t.Rows[0]["IncludeCount"]);
            t = db.Run(@"exec dbo.FillOrderSelectTable 50, 1, 0, '##td3', '##tm3', 1, 'S1'
                select Include, IncludeCount, IncTotal from ##td3 where DetailUID = 'OT1'");
            // With the sixth argument 1 the line is offered unchecked: IncludeCount still shows
            // the 2 left, while IncTotal is 0.
            Assert.Equal(false, t.Rows[0]["Include"]);
            Assert.Equal(2m, t.Rows[0]["IncludeCount"]);
            Assert.Equal(0m, t.Rows[0]["IncTotal"]);
        }

        [Fact]
        public void FillPropSelectTableSelectsWhatIsLeftAndSkipsEmptyLines()
        {
            using Db db = new Db();
            // PM0 has quantity 0; the comment below covers that case.
            db.Run(Proposal + "insert into PropMat (UID, OrderUID, OrderNumber, ItemName, Quantity, Retail) values ('PM0', 'P1', 500, 'Nothing', 0, 9)");
            DataTable t = db.Run(@"exec dbo.FillPropSelectTable 50, 1, '##tdP', '##tpP', 0, 'P1'
                select DetailUID, Include, IncludeCount, IncTotal from ##tdP order by Sequence");
            // With the second argument 1 the task's full 10 hours at 50 are preset, making 500.
            Assert.Equal(10m, t.Rows[0]["IncludeCount"]);
            Assert.Equal(500m, t.Rows[0]["IncTotal"]);
            // a line of quantity 0 counts as fully converted, so it is not offered
            Assert.Equal(0, db.Value("select count(*) from ##tdP where DetailUID = 'PM0'"));
            t = db.Run(@"exec dbo.FillPropSelectTable 50, 0, '##tdQ', '##tpQ', 0, 'P1'
                select Include, IncludeCount from ##tdQ where DetailUID = 'PT1'");
            Assert.Equal(false, t.Rows[0]["Include"]);
            // With the second argument 0 the task is offered unchecked with 5 hours, half of its
            // 10.
            Assert.Equal(5m, t.Rows[0]["IncludeCount"]);
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertProposalToOrder 'P1', 1, 0, 'U1', 0, 100, @r output select @r");
            // The zero-quantity material is not carried into the converted order either.
            Assert.Equal(0, db.Value("select count(*) from OrderMat where ItemName = 'Nothing' and OrderUID = '" + r + "'"));
        }

        // ---------- Clone.RecurringGeneration.cs ----------

        [Fact]
        public void GenerateRecurOrdersMakesAnOrderPerDueDate()
        {
            using Db db = new Db();
            db.Run(Template);
            // The monthly template is due 2090-01-02, so the range up to 2090-02-15 holds
            // 2090-01-02 and 2090-02-02: two orders. @t returns the name of a global temporary
            // table that lists the generated UIDs.
            DataRow r = db.Run("declare @n int, @t varchar(30) exec dbo.GenerateRecurOrders '2090-01-01', '2090-02-15', '', 'U1', @n output, @t output select @n as n, @t as t").Rows[0];
            Assert.Equal(2, r["n"]);
            Assert.StartsWith("##RO", (string)r["t"]);
            Assert.Equal(2, db.Value("select count(*) from " + r["t"] + " a join Service b on b.UID = a.UID where b.ROUID = 'RO1'"));
            // Each of the two orders gets the template's task and filter lines: 2 × 2 = 4.
            Assert.Equal(4, db.Value("select count(*) from OrderDetail where OrderUID in (select UID from Service)"));
            // NextDate moves to one month after the last generated date, 2090-02-02.
            Assert.Equal(new DateTime(2090, 3, 2), db.Value("select NextDate from ROTask"));
            Assert.Equal("Pat Tech", db.Value("select top 1 TakenBy from Service"));
            // a daily template is due on each of four days
            db.Run("update ROTask set FreqIndex = 0 update ROMat set FreqIndex = 0, NextDate = '2090-03-02'");
            // FreqIndex 0 makes both lines daily. 2090-03-02 to 2090-03-05 inclusive is four days,
            // one order each, and NextDate moves to the day after.
            Assert.Equal(4, db.Value("declare @n int, @t varchar(30) exec dbo.GenerateRecurOrders '2090-03-02', '2090-03-05', '', 'U1', @n output, @t output select @n"));
            Assert.Equal(new DateTime(2090, 3, 6), db.Value("select NextDate from ROTask"));
            // a generated group package is priced from all its members: vendor 3/5, inventory 4/7, service 10/20
            db.Run(@"insert into Inventory (UID, Name, Cost, Retail1) values ('I1', 'Widget', 4, 7)
                insert into VendItem (UID, Cost, Retail) values ('VI1', 3, 5)
                insert into ServiceItem (UID, Name, Cost, Retail) values ('SV1', 'Fit', 10, 20)
                insert into Package (UID, Name, Generate, AsGroup) values ('PK1', 'Kit', 1, 1)
                insert into PackItem (UID, PackUID, VItemUID, ItemUID, isLabor, Quantity) values ('PI1', 'PK1', 'VI1', null, 0, 1), ('PI2', 'PK1', null, 'I1', 0, 1), ('PI3', 'PK1', null, 'SV1', 1, 1)
                insert into ROMat (UID, OrderUID, ItemName, ItemUID, IsPackage, AsGroup, GeneratePrice, PriceLevel, Quantity, NextDate, FreqIndex, Duration) values ('RM2', 'RO1', 'Kit', 'PK1', 1, 1, 1, 1, 1, '2090-04-02', 2, 1)
                declare @n int, @t varchar(30) exec dbo.GenerateRecurOrders '2090-04-02', '2090-04-02', '', 'U1', @n output, @t output");
            DataRow p = db.Run("select Cost, Retail from OrderMat where IsPackage = 1").Rows[0];
            // The group package is priced from one of each member. Cost is 3 + 4 + 10 = 17, and
            // retail is 5 + 7 + 20 = 32, with the inventory member giving its Retail1 of 7.
            Assert.Equal(17m, p["Cost"]);
            Assert.Equal(32m, p["Retail"]);
        }

        [Fact]
        public void GenerateRecurOrdersForOneTemplateTakesTheGenerateNowLines()
        {
            using Db db = new Db();
            // AsInstall sends the generated order to Install, and only the task line is flagged
            // GenerateNow.
            db.Run(Template + "update ROOrder set AsInstall = 1 update RODetail set GenerateNow = 1 where DetailUID = 'RT1'");
            // Naming one template generates one order from its GenerateNow line, though the task's
            // next date, 2090-01-02, lies outside the one-day range.
            Assert.Equal(1, db.Value("declare @n int, @t varchar(30) exec dbo.GenerateRecurOrders '2090-01-01', '2090-01-01', 'RO1', 'U1', @n output, @t output select @n"));
            // Only the flagged task line is copied, so the order has one detail row.
            Assert.Equal(1, db.Value("select count(*) from OrderDetail where OrderUID in (select UID from Install)"));
            // Naming an unknown template generates nothing.
            Assert.Equal(0, db.Value("declare @n int, @t varchar(30) exec dbo.GenerateRecurOrders '2090-01-01', '2090-01-01', 'NOPE', 'U1', @n output, @t output select @n"));
        }

        [Fact]
        public void GenerateRecurringInvoicesEachPeriodAndRenewsPrepaidHours()
        {
            using Db db = new Db();
            // RH1 is a prepaid block of 5 hours at 60 attached to R1.
            db.Run(Recurring + "insert into RecurHours (UID, Recurringuid, Quantity, Rate, CustUID) values ('RH1', 'R1', 5, 60, 'C1')");
            // 2090-01-01, 02-01 and 03-01 fall in the range, so three invoices are made and the
            // schedule moves to 2090-04-01.
            DataRow r = db.Run("declare @n int, @t varchar(30) exec dbo.GenerateRecurring '2090-01-01', '2090-03-15', '', @n output, @t output select @n as n, @t as t").Rows[0];
            Assert.Equal(3, r["n"]);
            Assert.Equal(3, db.Value("select count(*) from " + r["t"] + " a join Invoice b on b.UID = a.UID"));
            Assert.Equal(new DateTime(2090, 4, 1), db.Value("select NextInvoiceDate from Recurring"));
            // Each invoice carries the prepaid block as a service line of 5 at 60.
            Assert.Equal(3, db.Value("select count(*) from OrderServices where Quantity = 5 and Retail = 60"));
            // Three hour pools sorted by expiry: the oldest drawn down to 0, the middle one
            // expired, and the newest still open with all 5 hours.
            DataTable h = db.Run("select isExpired, Remaining, ExpireDate from CustHours where CustUID = 'C1' order by ExpireDate");
            Assert.Equal(3, h.Rows.Count);
            Assert.Equal(0m, h.Rows[0]["Remaining"]);
            Assert.Equal(true, h.Rows[1]["isExpired"]);
            Assert.Equal(false, h.Rows[2]["isExpired"]);
            Assert.Equal(5m, h.Rows[2]["Remaining"]);
            // the next invoice's labor draws 2 of the 5 hours; the 3 left are cleared when the pool is renewed
            Assert.Equal(2, db.Value("select count(*) from CustHourTrans where TransType = 'Recurring cleared' and TransAmount = -3"));
        }

        // ---------- Clone.PMsAndRecurringOrders.cs ----------

        [Fact]
        public void GeneratePMsMakesOrdersUntilTheScheduleIsPastTheEnd()
        {
            using Db db = new Db();
            // PM1 repeats every 30 days from 2090-01-03 with 2 expected hours, and it covers one
            // boiler through PMEQ.
            db.Run(Customers + @"insert into PM (UID, CustUID, CustName, RecurType, REPEATDAYS, NextDate, TechUID, TechName, EXPHOURS, PRINTTICKET, GeneratedCount) values ('PM1', 'C1', 'Acme', 2, 30, '2090-01-03', 'U1', 'Pat Tech', 2, 1, 0)
                insert into CustEquip (UID, CustUID, ItemName, Quantity) values ('CE1', 'C1', 'Boiler', 1)
                insert into PMEQ (CustEQUID, ItemName, PMUID, SERVICEDESCRIPTION) values ('CE1', 'Boiler', 'PM1', 'Boiler check')");
            DataRow r = db.Run("declare @n int, @t varchar(30) exec dbo.GeneratePMs '2090-01-01', '2090-02-10', '', @n output, @t output select @n as n, @t as t").Rows[0];
            // 2090-01-03 and 2090-02-02, 30 days later, both fall before 2090-02-10, so two orders
            // are made.
            Assert.Equal(2, r["n"]);
            Assert.Equal(2, db.Value("select count(*) from " + r["t"] + " a join Service b on b.UID = a.UID where b.PMUID = 'PM1'"));
            DataRow pm = db.Run("select NextDate, GeneratedCount from PM").Rows[0];
            // 30 days on from 2090-02-02 is 2090-03-04, since February 2090 has 28 days.
            Assert.Equal(new DateTime(2090, 3, 4), pm["NextDate"]);
            Assert.Equal(2, pm["GeneratedCount"]);
            // The first order is dated on the PM's start date.
            Assert.Equal(new DateTime(2090, 1, 3), db.Value("select min(DateTimeIn) from Service"));
            // Each order gets a task with the PM's 2 expected hours.
            Assert.Equal(2, db.Value("select count(*) from OrderTask where ScheduledHours = 2"));
            Assert.Equal(2, db.Value("select count(*) from OrderServices where ServiceDesc = 'Boiler check' and CustEQItem = 'Boiler'"));
            // Each order gets one service line and one Repair row for the covered boiler.
            Assert.Equal(2, db.Value("select count(*) from Repair"));
            Assert.Equal(0, db.Value("declare @n int, @t varchar(30) exec dbo.GeneratePMs '2090-01-01', '2090-02-10', 'NOPE', @n output, @t output select @n"));
            // one-offs in the range, one never generated yet, are generated once though the range starts after today (the index fails a repeat instead of looping)
            db.Run("create unique index PMDate on Service (PMUID, DateTimeIn) insert into PM (UID, CustUID, RecurType, SpecDate, NextDate, LastDate, GeneratedCount) values ('PM5', 'C2', 1, '2090-01-15', '2090-01-15', '2020-01-01', 0), ('PM6', 'C2', 1, '2090-01-20', '2090-01-20', null, 0)");
            // PM5 and PM6 are one-offs dated inside the range, and each is generated once.
            Assert.Equal(2, db.Value("declare @n int, @t varchar(30) exec dbo.GeneratePMs '2090-01-01', '2090-02-10', '', @n output, @t output select @n"));
        }

        [Fact]
        public void PMNextDateFollowsItsRecurType()
        {
            using Db db = new Db();
            // PM4 starts on the last day of January with LASTDAY set. PM3 starts on 2090-01-04, a
            // Wednesday, with Wednesday set.
            db.Run(Customers + @"insert into PM (UID, CustUID, RecurType, NextDate, LASTDAY, GeneratedCount) values ('PM4', 'C2', 4, '2090-01-31', 1, 0)
                insert into PM (UID, CustUID, RecurType, NextDate, WeekType, Wednesday, GeneratedCount) values ('PM3', 'C2', 3, '2090-01-04', 2, 1, 0)");
            db.Run(@"declare @n int, @t varchar(30)
                exec dbo.GeneratePMs '2090-01-01', '2090-01-01', 'PM4', @n output, @t output
                exec dbo.GeneratePMs '2090-01-01', '2090-01-01', 'PM3', @n output, @t output");
            // The next last day of a month: 2090-02-28.
            Assert.Equal(new DateTime(2090, 2, 28), db.Value("select NextDate from PM where UID = 'PM4'"));
            // 2090-02-01 is the first Wednesday of February, as 2090-01-04 was the first of
            // January.
            Assert.Equal(new DateTime(2090, 2, 1), db.Value("select NextDate from PM where UID = 'PM3'"));
        }

        [Fact]
        public void ConvertProposalToROMovesTheRecurringLinesOnce()
        {
            using Db db = new Db();
            // Only the task line gets a due date, duration and frequency, so it is the only line
            // that becomes a template line.
            db.Run(Proposal + "update PropDetail set NextDate = '2090-03-10', Duration = 1, FreqIndex = 2, LineNumber = '7' where DetailUID = 'PT1'");
            string r = (string)db.Value("declare @r varchar(20) exec dbo.ConvertProposalToRO 'P1', 'U1', @r output select @r");
            Assert.Equal("7", db.Value("select LineNumber from RODetail where OrderUID = '" + r + "'"));
            Assert.Equal("C1", db.Value("select CustUID from ROOrder where UID = '" + r + "'"));
            Assert.Equal(10m, db.Value("select BillHours from ROTask where OrderUID = '" + r + "'"));
            Assert.Equal(1, db.Value("select count(*) from RODetail where OrderUID = '" + r + "'"));
            // The task's full 10 hours count as converted.
            Assert.Equal(10m, db.Value("select ConvertedCount from PropDetail where DetailUID = 'PT1'"));
            Assert.Equal(1, db.Value("select count(*) from PropOrderLink where OrderUID = '" + r + "'"));
            // A second conversion finds nothing left to convert and returns an empty UID.
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.ConvertProposalToRO 'P1', 'U1', @r output select @r"));
        }
    }
}
