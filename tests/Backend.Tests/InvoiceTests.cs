/*
 * Exercises the invoice database logic end to end: each test opens a fresh disposable Db, runs
 * T-SQL that builds a fixture and fires the triggers, then reads columns back and compares them
 * with hand-worked totals. The shared Setup string supplies one 8% tax code that taxes materials
 * and labor, a tax group, net-30 terms and two customers. Invoice1 adds invoice I1 on top of it.
 * Run returns a DataTable, Value returns a single scalar and Fails returns the error text. Several
 * tests insert child rows before their parent so that the parent's insert trigger finds them
 * already keyed to it.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/Invoice.cs: invoice, order-link, recurring, payment and pay-detail triggers and procedures.</summary>
    public class InvoiceTests
    {
        // An 8% tax on materials and labor, net-30 terms and customer C1 billed to itself.
        const string Setup = @"insert into TaxCodes (UID, Name, TaxRate, TaxMaterials, TaxLabor) values ('TX1', 'State', 8, 1, 1)
            insert into TaxGroup (UID, Name) values ('TG1', 'Local')
            insert into TaxGroupL (clink, gLink) values ('TX1', 'TG1')
            insert into Terms (UID, Name, NETDays) values ('T30', 'Net 30', 30)
            insert into Cust (UID, Name, TaxGroupUID) values ('C1', 'Acme', 'TG1'), ('C2', 'Beta', 'TG1')";

        // Invoice I1: 100 taxable and 50 non-taxable material, so 150 + 8 tax = 158.
        const string Invoice1 = Setup + @"
            insert into OrderMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('M1', 'I1', 2, 50, 100, 0), ('M2', 'I1', 1, 50, 50, 1)
            insert into Invoice (UID, CustUID, InvoiceDate, InvoiceTypeCode, TaxGroupUID, TermUID) values ('I1', 'C1', '2024-01-01', 1, 'TG1', 'T30')";

        /// <summary>
        /// Covers what the invoice insert trigger derives on its own: totals, tax, numbering, due
        /// date, denormalized names and the customer's balance.
        /// </summary>
        [Fact]
        public void InvoiceInsertComputesTotalsTaxDueDateAndCustomerBalance()
        {
            using Db db = new Db();
            // The material rows are inserted before the invoice, so the insert trigger finds both
            // M1 and M2 already keyed to I1 and totals them in the same batch.
            db.Run(Invoice1);
            // Reads back every column that the insert trigger fills in, though the insert gave
            // none of them.
            DataRow r = db.Run("select SubTotal, SalesTax, Total, Balance, Closed, InvoiceNumber, RefNum, DueDate, BillingUID, TaxGroup, Terms from Invoice").Rows[0];
            // 150 is the taxable 100 plus the non-taxable 50.
            Assert.Equal(150m, r["SubTotal"]);
            // Tax is 8% of the taxable 100 only; M2 has NonTaxable = 1, so its 50 adds nothing.
            Assert.Equal(8m, r["SalesTax"]);
            Assert.Equal(158m, r["Total"]);
            // With no payments or credits yet, the balance equals the total.
            Assert.Equal(158m, r["Balance"]);
            Assert.Equal(false, r["Closed"]);
            // On a fresh database the first invoice is numbered 1, and RefNum carries the same
            // number as text.
            Assert.Equal("1", r["RefNum"]);
            Assert.Equal(1, r["InvoiceNumber"]);
            // The due date is InvoiceDate 2024-01-01 plus the 30 NETDays of terms T30, which gives
            // 2024-01-31.
            Assert.Equal(new DateTime(2024, 1, 31), r["DueDate"]);
            // No BillingUID was given on insert, so the billing customer falls back to CustUID.
            Assert.Equal("C1", r["BillingUID"]);
            // TaxGroup and Terms hold the names looked up from TaxGroupUID and TermUID.
            Assert.Equal("Local", r["TaxGroup"]);
            Assert.Equal("Net 30", r["Terms"]);
            // The same tax is also stored per order in OrderTax, keyed by the invoice UID.
            Assert.Equal(8m, db.Value("select TaxTotal from OrderTax where OrderUID = 'I1'"));
            // The customer's balance is raised by the open invoice's balance.
            Assert.Equal(158m, db.Value("select Balance from Cust where UID = 'C1'"));
        }

        /// <summary>
        /// Moving the billing customer must move the balance between customers, and deleting the
        /// invoice must remove its child rows and record the delete.
        /// </summary>
        [Fact]
        public void InvoiceBillingChangeAndDeleteRefreshBalancesAndCascade()
        {
            using Db db = new Db();
            // Setting InvoiceID and GLID here gives the invoice external ids before it is deleted
            // further down.
            db.Run(Invoice1 + @"
                update Invoice set BillingUID = 'C2', InvoiceID = 'QB-1', GLID = 'GL-1' where UID = 'I1'");
            DataRow r = db.Run("select (select Balance from Cust where UID = 'C1') as c1, (select Balance from Cust where UID = 'C2') as c2").Rows[0];
            // C1 no longer bills the invoice, so its balance drops back to 0 while C2 takes on the
            // 158.
            Assert.Equal(0m, r["c1"]);
            Assert.Equal(158m, r["c2"]);
            // The late-fee row is added just before the delete so the cascade into InvoiceD is
            // tested too.
            db.Run("insert into InvoiceD (InvoiceUID, LateFeeAmount) values ('I1', 5) delete from Invoice where UID = 'I1'");
            r = db.Run(@"select (select count(*) from OrderMat) as m, (select count(*) from OrderTax) as t, (select count(*) from InvoiceD) as d,
                (select count(*) from qbDeletes where ModID = 12) as q, (select Balance from Cust where UID = 'C2') as c2").Rows[0];
            // Deleting the invoice removes its materials, its OrderTax row and its late-fee rows.
            Assert.Equal(0, r["m"]);
            Assert.Equal(0, r["t"]);
            Assert.Equal(0, r["d"]);
            // One invoice delete is expected to leave two qbDeletes rows with ModID 12, once
            // InvoiceID and GLID have been set.
            Assert.Equal(2, r["q"]);
            // C2's balance returns to 0 once the invoice it billed is gone.
            Assert.Equal(0m, r["c2"]);
        }

        /// <summary>
        /// Late fees count as non-taxable unless the TaxLateFees default is turned on.
        /// </summary>
        [Fact]
        public void LateFeesAreTaxedByDefaultsAndAddedToTheTotal()
        {
            using Db db = new Db();
            // Late-fee rows do not retotal the invoice by themselves, so CalcInvoiceTotals is run
            // explicitly after inserting them.
            db.Run(Invoice1 + @"
                insert into InvoiceD (InvoiceUID, LateFeeAmount) values ('I1', 5), ('I1', 2)
                exec dbo.CalcInvoiceTotals 'I1', 0");
            DataRow r = db.Run("select LateFees, NonTaxSubTotal, Total, Balance from Invoice").Rows[0];
            // LateFees is 5 + 2 = 7.
            Assert.Equal(7m, r["LateFees"]);
            // The non-taxable subtotal is the 50 of material plus the 7 of late fees, which gives
            // 57.
            Assert.Equal(57m, r["NonTaxSubTotal"]);
            // The total is 150 + 7 + 8 = 165, and the tax stays 8 because the fees are untaxed by
            // default.
            Assert.Equal(165m, r["Total"]);
            Assert.Equal(165m, r["Balance"]);
            // With TaxLateFees on and a second recalculation, the fees move into the taxable base.
            db.Run("update Defaults set TaxLateFees = 1 exec dbo.CalcInvoiceTotals 'I1', 0");
            // The taxable base becomes 100 + 7 = 107.
            Assert.Equal(107m, db.Value("select TaxSubTotal from Invoice"));
        }

        /// <summary>
        /// Each PayDetail row is sorted into a bucket by its PayTypeID and Credit flag, and the
        /// invoice's total and balance are reduced in two separate stages.
        /// </summary>
        [Fact]
        public void PaymentsSplitIntoDepositPaymentsRefundsAndCredit()
        {
            using Db db = new Db();
            // I3 has no tax group, and its only material is 60 non-taxable, so tax plays no part
            // in the figures that follow.
            db.Run(Setup + @"
                insert into OrderMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('M4', 'I3', 1, 60, 60, 1)
                insert into Invoice (UID, CustUID, InvoiceDate, InvoiceTypeCode) values ('I3', 'C1', '2024-03-01', 1)
                insert into PayDetail (UID, PaymentUID, InvoiceUID, PayTypeID, Credit, AppliedAmt, DateIn) values
                    ('X1', 'PA', 'I3', 4, 0, 10, '2024-03-02'), ('X2', 'PB', 'I3', 1, 0, 15, '2024-03-03'), ('X3', 'PC', 'I3', 6, 0, 5, '2024-03-04'),
                    ('X4', 'PD', 'I3', 5, 1, 8, '2024-03-05'), ('X5', 'PE', 'I3', 10, 1, 3, '2024-03-06')");
            DataRow r = db.Run("select Deposit, DepositUID, Payments, Refunds, CreditAmt, Total, Balance, Closed from Invoice").Rows[0];
            // The pay-type 4 row X1 is the deposit: its 10 is the Deposit amount and its
            // PaymentUID PA becomes DepositUID.
            Assert.Equal(10m, r["Deposit"]);
            Assert.Equal("PA", r["DepositUID"]);
            // Only X2, with pay type 1, counts as a payment.
            Assert.Equal(15m, r["Payments"]);
            // The pay-type 6 row X3 counts as a refund.
            Assert.Equal(5m, r["Refunds"]);
            // CreditAmt is expected to be 5 from the two credit rows X4 (8) and X5 (3).
            Assert.Equal(5m, r["CreditAmt"]);
            // 60 less credit 5 and refunds 5; the balance then less payments 15 and deposit 10
            Assert.Equal(50m, r["Total"]);
            Assert.Equal(25m, r["Balance"]);
            // A balance of 25 is still owing, so the invoice stays open.
            Assert.Equal(false, r["Closed"]);
        }

        /// <summary>
        /// Setting BillingStatusUID to Voided must undo the invoice's effects while keeping the
        /// invoice row itself.
        /// </summary>
        [Fact]
        public void VoidingAnInvoiceRollsItBack()
        {
            using Db db = new Db();
            // The late-fee row is added before the void so that the void is seen to remove it.
            db.Run(Invoice1 + @"
                insert into InvoiceD (InvoiceUID, LateFeeAmount) values ('I1', 5)
                update Invoice set BillingStatusUID = 'Voided' where UID = 'I1'");
            DataRow r = db.Run("select BillingStatus, Closed, SubTotal, Total, Balance, LockTax from Invoice").Rows[0];
            Assert.Equal("Voided", r["BillingStatus"]);
            // A voided invoice is closed and its tax is locked.
            Assert.Equal(true, r["Closed"]);
            Assert.Equal(0m, r["Total"]);
            Assert.Equal(0m, r["Balance"]);
            Assert.Equal(true, r["LockTax"]);
            // Voiding sets the material quantities to zero instead of deleting the material rows.
            Assert.Equal(0m, db.Value("select sum(Quantity) from OrderMat"));
            Assert.Equal(0, db.Value("select count(*) from InvoiceD"));
            // With the invoice zeroed, customer C1's balance falls back to 0.
            Assert.Equal(0m, db.Value("select Balance from Cust where UID = 'C1'"));
        }

        /// <summary>
        /// CalcInvoiceTotals reports through its output bit whether the UID matched an invoice.
        /// </summary>
        [Fact]
        public void CalcInvoiceTotalsReportsWhetherTheInvoiceExists()
        {
            using Db db = new Db();
            // The 10 late fee is inserted without a recalculation, so the stored total stays 158
            // until the procedure runs.
            db.Run(Invoice1 + " insert into InvoiceD (InvoiceUID, LateFeeAmount) values ('I1', 10)");
            Assert.Equal(158m, db.Value("select Total from Invoice"));
            Assert.Equal(true, db.Value("declare @r bit exec dbo.CalcInvoiceTotals 'I1', @r output select @r"));
            // After the recalculation the untaxed fee is added: 158 + 10 = 168.
            Assert.Equal(168m, db.Value("select Total from Invoice"));
            // An unknown UID sets the output bit to false.
            Assert.Equal(false, db.Value("declare @r bit exec dbo.CalcInvoiceTotals 'NOPE', @r output select @r"));
        }

        /// <summary>
        /// Rolling back an invoice made from an order must release what that order linked: detail
        /// counts, equipment quantities and equipment status.
        /// </summary>
        [Fact]
        public void RollBackInvoiceFromOrderReleasesLinksAndEquipment()
        {
            using Db db = new Db();
            // The OrderInvLink insert raises D5's InvoicedCount to 2, and the MatLinkD insert
            // raises E5's InvoicedQty to 2, so the rollback has real counts to undo.
            db.Run(Invoice1 + @"
                update Invoice set IsFromOrder = 1 where UID = 'I1'
                insert into OrderDetail (UID, OrderUID, InvoicedCount) values ('D5', 'S5', 0)
                insert into OrderInvLink (UID, InvoiceUID, OrderUID, DetailUID, InvoicedQty, InvoicedAmt) values ('L6', 'I1', 'S5', 'D5', 2, 60)
                insert into CustEquip (UID, CustUID, OrderUID, Quantity, InvoicedQty, LinkStatusCode) values ('E5', 'C1', 'S5', 2, 0, 5)
                insert into MatLinkD (UID, MatLinkUID, InvoiceUID, OrderUID, InvoicedQty) values ('ML5', 'E5', 'I1', 'S5', 2)");
            // RollBackInvoice returns true through its output bit when the invoice exists.
            Assert.Equal(true, db.Value("declare @r bit exec dbo.RollBackInvoice 'I1', 0, @r output select @r"));
            DataRow r = db.Run(@"select (select InvoicedCount from OrderDetail where UID = 'D5') as cnt, (select doCogs from OrderInvLink) as cogs,
                (select InvoicedQty from CustEquip) as qty, (select LinkStatusCode from CustEquip) as st, (select BillingStatusUID from Invoice) as bs").Rows[0];
            // Releasing the link brings D5's invoiced count back from 2 to 0.
            Assert.Equal(0m, r["cnt"]);
            Assert.Equal(true, r["cogs"]);
            Assert.Equal(0m, r["qty"]);
            // The equipment's LinkStatusCode changes from the 5 it was inserted with to 2.
            Assert.Equal(2, r["st"]);
            // A rollback also leaves the invoice marked Voided.
            Assert.Equal("Voided", r["bs"]);
            // An unknown invoice returns false through the output bit.
            Assert.Equal(false, db.Value("declare @r bit exec dbo.RollBackInvoice 'NOPE', 0, @r output select @r"));
        }

        /// <summary>
        /// A type-7 invoice totals the materials of every Service and Install order whose
        /// InvoiceUID points at it, instead of materials keyed to the invoice itself.
        /// </summary>
        [Fact]
        public void CombinedInvoiceSumsItsOrdersAndRollBackReleasesThem()
        {
            using Db db = new Db();
            // The orders are linked to I7 before the invoice is inserted, so the insert trigger
            // finds both orders.
            db.Run(Setup + @"
                insert into Service (UID, CustUID, TaxGroupUID) values ('S7', 'C1', 'TG1')
                insert into Install (UID, CustUID) values ('N7', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('M7', 'S7', 1, 100, 100, 0), ('M8', 'N7', 1, 50, 50, 1)
                update Service set InvoiceUID = 'I7', Invoiced = 1 where UID = 'S7'
                update Install set InvoiceUID = 'I7', Invoiced = 1 where UID = 'N7'
                insert into Invoice (UID, CustUID, InvoiceDate, InvoiceTypeCode) values ('I7', 'C1', '2024-05-01', 7)");
            DataRow r = db.Run("select SubTotal, SalesTax, Total from Invoice").Rows[0];
            // Service S7 gives 100 taxable and Install N7 gives 50 non-taxable, which makes 150.
            Assert.Equal(150m, r["SubTotal"]);
            Assert.Equal(8m, r["SalesTax"]);
            Assert.Equal(158m, r["Total"]);
            Assert.Equal(8m, db.Value("select TaxTotal from OrderTax where OrderUID = 'I7'"));
            // credit before tax: a credit of 15 on 150 takes 10 off the 100 taxed
            db.Run("update Defaults set CreditBeforeTax = 1 insert into PayDetail (UID, PaymentUID, InvoiceUID, PayTypeID, Credit, AppliedAmt) values ('CR1', 'PX', 'I7', 5, 1, 15)");
            r = db.Run("select SalesTax, Total from Invoice").Rows[0];
            // The taxed base becomes 100 - 10 = 90, and 8% of 90 is 7.2.
            Assert.Equal(7.2m, r["SalesTax"]);
            // The total is 150 - 15 + 7.2 = 142.2.
            Assert.Equal(142.2m, r["Total"]);
            db.Run("declare @r bit exec dbo.RollBackInvoice 'I7', 0, @r output");
            // The rollback must clear InvoiceUID and Invoiced on both orders, so the count of
            // freed orders is 2.
            r = db.Run("select (select count(*) from Service where InvoiceUID is null and Invoiced = 0) + (select count(*) from Install where InvoiceUID is null and Invoiced = 0) as n, (select Balance from Invoice) as t").Rows[0];
            Assert.Equal(2, r["n"]);
            Assert.Equal(0m, r["t"]);
        }

        /// <summary>
        /// Two linked orders with identical totals must both be counted, not merged into one.
        /// </summary>
        [Fact]
        public void CombinedInvoiceCountsTwoEqualOrdersBoth()
        {
            using Db db = new Db();
            db.Run(Setup + @"
                insert into Service (UID, CustUID) values ('S7', 'C1')
                insert into Install (UID, CustUID) values ('N7', 'C1')
                insert into OrderMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('M7', 'S7', 1, 100, 100, 1), ('M8', 'N7', 1, 100, 100, 1)
                update Service set InvoiceUID = 'I7', Invoiced = 1 where UID = 'S7'
                update Install set InvoiceUID = 'I7', Invoiced = 1 where UID = 'N7'
                insert into Invoice (UID, CustUID, InvoiceDate, InvoiceTypeCode) values ('I7', 'C1', '2024-05-01', 7)");
            // The total is 100 + 100 = 200, with no tax because both materials are non-taxable.
            Assert.Equal(200m, db.Value("select Total from Invoice"));
        }

        /// <summary>
        /// OrderInvLink triggers keep three figures in step on insert, update and delete:
        /// per-detail invoiced counts, per-order invoiced totals and the invoice's doCogs flag.
        /// </summary>
        [Fact]
        public void OrderInvLinksKeepDetailCountsOrderTotalsAndCogs()
        {
            using Db db = new Db();
            // L1 to L3 carry quantities against details, while L4 and L5 carry amounts against
            // order S2.
            db.Run(Invoice1 + @"
                insert into OrderDetail (UID, OrderUID, InvoicedCount) values ('D1', 'S0', 0), ('D2', 'S0', 0)
                insert into Service (UID, CustUID) values ('S2', 'C1')
                insert into OrderInvLink (UID, InvoiceUID, OrderUID, DetailUID, InvoicedQty) values ('L1', 'I1', 'S0', 'D1', 2), ('L2', 'I1', 'S0', 'D1', 3), ('L3', 'I1', 'S0', 'D2', 1)
                insert into OrderInvLink (UID, InvoiceUID, OrderUID, InvoicedAmt, doCogs) values ('L4', 'I1', 'S2', 25, 0), ('L5', 'I1', 'S2', 15, 0)");
            const string read = "select (select InvoicedCount from OrderDetail where UID = 'D1') as d1, (select InvoicedCount from OrderDetail where UID = 'D2') as d2, (select InvoicedTotal from Service where UID = 'S2') as s2, (select doCogs from Invoice) as cogs";
            DataRow r = db.Run(read).Rows[0];
            // D1 has two links, so its count is 2 + 3 = 5.
            Assert.Equal(5m, r["d1"]);
            Assert.Equal(1m, r["d2"]);
            // S2's invoiced total is 25 + 15 = 40.
            Assert.Equal(40m, r["s2"]);
            // The invoice's doCogs is false while L4 and L5 both carry doCogs = 0.
            Assert.Equal(false, r["cogs"]);
            // One statement changes a quantity and a second changes an amount together with
            // doCogs, so the update path is checked for both kinds of link.
            db.Run("update OrderInvLink set InvoicedQty = 1 where UID = 'L1' update OrderInvLink set InvoicedAmt = 5, doCogs = 1 where UID = 'L5'");
            r = db.Run(read).Rows[0];
            // D1's count is now 1 + 3 = 4.
            Assert.Equal(4m, r["d1"]);
            // S2's total is now 25 + 5 = 30.
            Assert.Equal(30m, r["s2"]);
            // With L5's doCogs now 1, the invoice's doCogs becomes true.
            Assert.Equal(true, r["cogs"]);
            // A single delete removes one detail link and one amount link at once.
            db.Run("delete from OrderInvLink where UID in ('L2', 'L4')");
            r = db.Run(read).Rows[0];
            // D1 keeps only L1's 1, while D2 is untouched at 1.
            Assert.Equal(1m, r["d1"]);
            Assert.Equal(1m, r["d2"]);
            // S2 keeps only L5's 5.
            Assert.Equal(5m, r["s2"]);
        }

        /// <summary>
        /// PropOrderLink mirrors the order-link logic for proposals, maintaining ConvertedCount per
        /// proposal detail and InvoicedTotal per proposal.
        /// </summary>
        [Fact]
        public void PropOrderLinksKeepConvertedCountsAndProposalTotals()
        {
            using Db db = new Db();
            db.Run(Setup + @"
                insert into Proposal (UID, CustUID, InvoicedTotal) values ('Q1', 'C1', 0)
                insert into PropDetail (UID, OrderUID, ConvertedCount) values ('PD1', 'Q1', 0)
                insert into PropOrderLink (UID, ProposalUID, OrderUID, DetailUID, OrderQty) values ('PL1', 'Q1', 'S1', 'PD1', 2), ('PL2', 'Q1', 'S1', 'PD1', 3)
                insert into PropOrderLink (UID, ProposalUID, OrderUID, OrderAmt) values ('PL4', 'Q1', 'S1', 25), ('PL5', 'Q1', 'S1', 15)");
            const string read = "select (select ConvertedCount from PropDetail) as c, (select InvoicedTotal from Proposal) as t";
            DataRow r = db.Run(read).Rows[0];
            // PD1's converted count is 2 + 3 = 5.
            Assert.Equal(5m, r["c"]);
            // Q1's total is the amount links 25 + 15 = 40.
            Assert.Equal(40m, r["t"]);
            db.Run("update PropOrderLink set OrderQty = 1 where UID = 'PL1' delete from PropOrderLink where UID = 'PL4'");
            r = db.Run(read).Rows[0];
            // After the edits, the count is 1 + 3 = 4 and the total is the remaining 15.
            Assert.Equal(4m, r["c"]);
            Assert.Equal(15m, r["t"]);
        }

        /// <summary>
        /// CalcRecurringTotals adds labor hours as untaxed service, and deleting a recurring order
        /// removes its child rows.
        /// </summary>
        [Fact]
        public void RecurringTotalsAddUntaxedHoursAndDeleteCascades()
        {
            using Db db = new Db();
            db.Run(Setup + @"
                insert into Recurring (UID, CustUID, TaxGroupUID) values ('R1', 'C1', 'TG1')
                insert into RecurMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('RM1', 'R1', 2, 50, 100, 0), ('RM2', 'R1', 1, 30, 30, 1)
                insert into RecurHours (UID, RecurringUID, Quantity, Rate) values ('RH1', 'R1', 3, 40)");
            // The procedure returns true through its output bit for an existing recurring order.
            Assert.Equal(true, db.Value("declare @r bit exec dbo.CalcRecurringTotals 'R1', @r output select @r"));
            DataRow r = db.Run("select Materials, Service, SubTotal, SalesTax, Total, BillingUID, CustName, InvoiceTypeCode, InvoiceType from Recurring").Rows[0];
            // Materials are 100 + 30 = 130.
            Assert.Equal(130m, r["Materials"]);
            // Service comes from RecurHours: 3 hours at a rate of 40 gives 120.
            Assert.Equal(120m, r["Service"]);
            Assert.Equal(250m, r["SubTotal"]);
            // Only the taxable 100 of material is taxed, so 8% of 100 gives 8, and the hours add
            // no tax.
            Assert.Equal(8m, r["SalesTax"]);
            Assert.Equal(258m, r["Total"]);
            Assert.Equal("C1", r["BillingUID"]);
            Assert.Equal("Acme", r["CustName"]);
            // Recurring orders are given invoice type code 9 with the type name Recurring.
            Assert.Equal(9, r["InvoiceTypeCode"]);
            Assert.Equal("Recurring", r["InvoiceType"]);
            Assert.Equal(false, db.Value("declare @r bit exec dbo.CalcRecurringTotals 'NOPE', @r output select @r"));
            // The RecurTask row is added first so the delete is seen to clear both RecurMat and
            // RecurTask.
            db.Run("insert into RecurTask (UID, OrderUID) values ('RT1', 'R1') delete from Recurring where UID = 'R1'");
            Assert.Equal(0, db.Value("select (select count(*) from RecurMat) + (select count(*) from RecurTask)"));
        }

        /// <summary>
        /// With DTLOnly set, task labor on a recurring order is taxed only when the order also has
        /// taxable materials.
        /// </summary>
        [Fact]
        public void RecurringLaborIsTaxedOnlyWithMaterialsUnderDTLOnly()
        {
            using Db db = new Db();
            // R1 and R2 have identical tasks, but only R1 has material, so the two orders differ
            // only in that one respect.
            db.Run(Setup + @"
                update Defaults set DTLOnly = 1
                insert into Recurring (UID, CustUID, TaxGroupUID) values ('R1', 'C1', 'TG1'), ('R2', 'C1', 'TG1')
                insert into RecurMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('RM1', 'R1', 2, 50, 100, 0)
                insert into RecurTask (UID, OrderUID, BillHours, Quantity, LaborRate, Retail, NonTaxable) values ('RT1', 'R1', 2, 2, 40, 40, 0), ('RT2', 'R2', 2, 2, 40, 40, 0)");
            DataTable t = db.Run("select Labor, SalesTax from Recurring order by UID");
            // Each task's 2 and 40 values give 80 of labor.
            Assert.Equal(80m, t.Rows[0]["Labor"]);
            // R1 taxes material and labor together: 8% of (100 + 80) gives 14.4.
            Assert.Equal(14.4m, t.Rows[0]["SalesTax"]);
            Assert.Equal(80m, t.Rows[1]["Labor"]);
            // R2 has no materials, so its labor is left untaxed.
            Assert.Equal(0m, t.Rows[1]["SalesTax"]);
        }

        [Fact]
        public void CanadianRecurringTaxesTheDiscountedAmount()
        {
            using Db db = new Db();
            // 100 material, 10 other charges and a 10 discount leave 100 taxable at 8%.
            db.Run(Setup + @"
                update smplinksetup set CountryCode = 'CA'
                insert into Recurring (UID, CustUID, TaxGroupUID, DiscountAmt, OtherCharges) values ('R1', 'C1', 'TG1', 10, 10)
                insert into RecurMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('RM1', 'R1', 2, 50, 100, 0)");
            // The CA country code on smplinksetup selects the rule under which the discount is
            // taken off the taxable base.
            DataRow r = db.Run("select SubTotal, TaxSubTotal, SalesTax from Recurring").Rows[0];
            // The subtotal includes the 10 of other charges but not the discount: 100 + 10 = 110.
            Assert.Equal(110m, r["SubTotal"]);
            Assert.Equal(100m, r["TaxSubTotal"]);
            Assert.Equal(8m, r["SalesTax"]);
        }

        /// <summary>
        /// The PayDetail triggers derive each line's share of tax and its ending invoice balance,
        /// and they update the payment's and the invoice's balances.
        /// </summary>
        [Fact]
        public void PayDetailsSetTaxAppliedEndBalanceAndPaymentBalance()
        {
            using Db db = new Db();
            // PD1 has a payable amount of 158, while PD2 has a payable amount of 0.
            db.Run(Invoice1 + @"
                insert into Payment (UID, CustUID, PaymentAmount, PayTypeID, QBExport) values ('P1', 'C1', 100, 1, 1)
                insert into PayDetail (UID, PaymentUID, InvoiceUID, PayTypeID, DateIn, InvoiceBalance, InvoiceTotal, InvPayable, InvSalesTax, AppliedAmt, Applied)
                    values ('PD1', 'P1', 'I1', 1, '2024-02-01', 158, 158, 158, 8, 79, 1), ('PD2', 'P1', 'I1', 1, '2024-02-02', 79, 158, 0, 8, 10, 1)");
            DataRow r = db.Run("select SalesTaxApplied, InvEndBalance from PayDetail where UID = 'PD1'").Rows[0];
            // The tax applied is in proportion to the amount applied: 79 / 158 x 8 = 4.
            Assert.Equal(4m, r["SalesTaxApplied"]);
            // The ending balance is the invoice balance before the line less the amount applied:
            // 158 - 79 = 79.
            Assert.Equal(79m, r["InvEndBalance"]);
            // no payable amount: no tax applied, and no division by zero
            Assert.Equal(0m, db.Value("select SalesTaxApplied from PayDetail where UID = 'PD2'"));
            r = db.Run("select (select Balance from Payment) as pb, (select IsDistributed from Payment) as d, (select Balance from Invoice) as ib, (select DatePaid from Invoice) as dp").Rows[0];
            // The payment's balance is 100 - 79 - 10 = 11, and money is still left, so the payment
            // is not yet distributed.
            Assert.Equal(11m, r["pb"]);
            Assert.Equal(false, r["d"]);
            // The invoice's balance is 158 - 79 - 10 = 69.
            Assert.Equal(69m, r["ib"]);
            // DatePaid takes the later of the two DateIn values.
            Assert.Equal(new DateTime(2024, 2, 2), r["dp"]);
            db.Run("delete from PayDetail where UID = 'PD2'");
            // Deleting PD2 gives its 10 back to the invoice (69 + 10 = 79) and to the payment (11
            // + 10 = 21).
            Assert.Equal(79m, db.Value("select Balance from Invoice"));
            Assert.Equal(21m, db.Value("select Balance from Payment"));
        }

        /// <summary>
        /// Applying more than the invoice balance must flag the payment and stop it from exporting,
        /// and deleting the payment must undo its lines.
        /// </summary>
        [Fact]
        public void OverpaymentIsFlaggedNotExportedAndDeletingThePaymentRemovesItsLines()
        {
            using Db db = new Db();
            // The payment of 200 is applied in full against a balance of 158.
            db.Run(Invoice1 + @"
                insert into Payment (UID, CustUID, PaymentAmount, PayTypeID, QBExport) values ('P1', 'C1', 200, 2, 1)
                insert into PayDetail (UID, PaymentUID, InvoiceUID, PayTypeID, InvoiceBalance, AppliedAmt, Applied) values ('PD1', 'P1', 'I1', 2, 158, 200, 1)");
            DataRow r = db.Run("select PayType, Balance, IsDistributed, Overpayment, QBExport from Payment").Rows[0];
            // The pay-type name is looked up from PayTypeID 2.
            Assert.Equal("Check", r["PayType"]);
            Assert.Equal(0m, r["Balance"]);
            Assert.Equal(true, r["IsDistributed"]);
            Assert.Equal(true, r["Overpayment"]);
            // QBExport was inserted as 1 and is cleared because of the overpayment.
            Assert.Equal(false, r["QBExport"]);
            // The ending balance goes negative: 158 - 200 = -42.
            Assert.Equal(-42m, db.Value("select InvEndBalance from PayDetail"));
            db.Run("delete from Payment where UID = 'P1'");
            // Deleting the payment removes its PayDetail rows, and the invoice returns to its full
            // 158.
            Assert.Equal(0, db.Value("select count(*) from PayDetail"));
            Assert.Equal(158m, db.Value("select Balance from Invoice"));
        }

        /// <summary>
        /// MatLinkD triggers keep each CustEquip row's InvoicedQty equal to the sum of its detail
        /// lines on insert, update and delete.
        /// </summary>
        [Fact]
        public void MatLinkDetailsKeepEquipmentInvoicedQuantity()
        {
            using Db db = new Db();
            // ML1 is inserted as 1 and then updated to 3, so the update path replaces its share
            // rather than adding to it.
            db.Run(Setup + @"
                insert into CustEquip (UID, CustUID, OrderUID, Quantity, InvoicedQty) values ('E1', 'C1', 'S1', 4, 0), ('E2', 'C1', 'S1', 2, 0)
                insert into MatLinkD (UID, MatLinkUID, InvoiceUID, OrderUID, InvoicedQty) values ('ML1', 'E1', 'I5', 'S1', 1), ('ML2', 'E1', 'I5', 'S1', 2), ('ML3', 'E2', 'I5', 'S1', 2)
                update MatLinkD set InvoicedQty = 3 where UID = 'ML1'");
            const string read = "select (select InvoicedQty from CustEquip where UID = 'E1') as e1, (select InvoicedQty from CustEquip where UID = 'E2') as e2";
            DataRow r = db.Run(read).Rows[0];
            // E1 is 3 + 2 = 5, and E2 is 2.
            Assert.Equal(5m, r["e1"]);
            Assert.Equal(2m, r["e2"]);
            // two rows of two equipment items in one statement
            db.Run("delete from MatLinkD where UID in ('ML2', 'ML3')");
            r = db.Run(read).Rows[0];
            // E1 keeps only ML1's 3, while E2 loses its only line and drops to 0.
            Assert.Equal(3m, r["e1"]);
            Assert.Equal(0m, r["e2"]);
        }

        /// <summary>
        /// CreateBalancingPayment posts one payment for the whole open balance, and it does nothing
        /// when there is no balance or no such invoice.
        /// </summary>
        [Fact]
        public void BalancingPaymentClearsTheBalanceOnce()
        {
            using Db db = new Db();
            // The user's name and the two account ids are set up first, because the payment's
            // PostedBy and account names are looked up from them.
            db.Run(Invoice1 + @"
                insert into SMPUser (UID, Name) values ('U1', 'Bob')
                insert into Accounts (AccountID, Name) values ('4000', 'Income'), ('1200', 'AR')
                update SMPLinkSetup set BalancingIAccount = '4000', BalancingDAccount = '1200'
                exec dbo.CreateBalancingPayment 'I1', 'U1', 1");
            DataRow r = db.Run("select PaymentAmount, Balance, PayTypeID, PayType, PostedBy, PAccountName, DAccountName, QBExport, IsDistributed from Payment").Rows[0];
            // The payment amount is the invoice's full open balance of 158.
            Assert.Equal(158m, r["PaymentAmount"]);
            Assert.Equal(0m, r["Balance"]);
            Assert.Equal(11, r["PayTypeID"]);
            Assert.Equal("Balancing", r["PayType"]);
            // PostedBy holds the user's name, looked up from the 'U1' argument.
            Assert.Equal("Bob", r["PostedBy"]);
            // The account names come from Accounts through the BalancingIAccount and
            // BalancingDAccount ids on SMPLinkSetup.
            Assert.Equal("Income", r["PAccountName"]);
            Assert.Equal("AR", r["DAccountName"]);
            Assert.Equal(true, r["QBExport"]);
            Assert.Equal(true, r["IsDistributed"]);
            r = db.Run("select Balance, Closed, Payments from Invoice").Rows[0];
            Assert.Equal(0m, r["Balance"]);
            // The invoice is closed because its balance is now 0.
            Assert.Equal(true, r["Closed"]);
            Assert.Equal(158m, r["Payments"]);
            // The repeat call finds a balance of 0 and the unknown invoice finds nothing, so
            // neither adds a payment.
            db.Run("exec dbo.CreateBalancingPayment 'I1', 'U1', 1 exec dbo.CreateBalancingPayment 'NOPE', 'U1', 1");
            Assert.Equal(1, db.Value("select count(*) from Payment"));
        }

        /// <summary>
        /// CreateBatchBalancingPayment takes a semicolon-separated list of invoice UIDs and an
        /// existing payment, then creates a new payment that pays off each invoice in the list.
        /// </summary>
        [Fact]
        public void BatchBalancingPaymentCoversEachInvoice()
        {
            using Db db = new Db();
            db.Run(Setup + @"
                insert into OrderMat (UID, OrderUID, Quantity, Retail, TotalRetail, NonTaxable) values ('M3', 'I3', 1, 60, 60, 1), ('M4', 'I4', 1, 40, 40, 1)
                insert into Invoice (UID, CustUID, InvoiceDate, InvoiceTypeCode) values ('I3', 'C1', '2024-03-01', 1), ('I4', 'C1', '2024-03-02', 1)
                insert into Payment (UID, CustUID, PaymentAmount, PayTypeID, CheckNumber) values ('P1', 'C1', 0, 1, '123')");
            // The procedure returns the UID of the payment it created through its output
            // parameter.
            string uid = (string)db.Value("declare @r varchar(20) exec dbo.CreateBatchBalancingPayment 'I3;I4', 'U1', 'P1', @r output, 1 select @r");
            DataRow r = db.Run("select PaymentAmount, Balance, PayTypeID, CheckNumber, QBExport, CustUID from Payment where UID = '" + uid + "'").Rows[0];
            // The amount is the sum of the balances: 60 + 40 = 100.
            Assert.Equal(100m, r["PaymentAmount"]);
            Assert.Equal(0m, r["Balance"]);
            Assert.Equal(11, r["PayTypeID"]);
            // The new payment gets an empty CheckNumber, not the '123' held by P1.
            Assert.Equal("", r["CheckNumber"]);
            Assert.Equal(true, r["QBExport"]);
            Assert.Equal("C1", r["CustUID"]);
            DataTable t = db.Run("select InvoiceUID, AppliedAmt, PaymentBalance from PayDetail order by InvoiceUID");
            // The lines run in InvoiceUID order, so I3 leaves 100 - 60 = 40 on the payment, and I4
            // then takes the last 40, leaving 0.
            Assert.Equal(40m, t.Rows[0]["PaymentBalance"]);
            Assert.Equal(0m, t.Rows[1]["PaymentBalance"]);
            Assert.Equal(0m, db.Value("select sum(Balance) from Invoice"));
            // When the given payment is unknown, the returned UID is an empty string and no new
            // payment is made.
            Assert.Equal("", db.Value("declare @r varchar(20) exec dbo.CreateBatchBalancingPayment 'I3', 'U1', 'NOPE', @r output, 1 select @r"));
        }

        /// <summary>
        /// PayDetail rows can be edited in bulk through a work table: Build creates it, Fill loads
        /// one payment's lines, and Process writes the new, modified and deleted flags back.
        /// </summary>
        [Fact]
        public void PayDetailWorkTableLoadsEditsAndAppliesBack()
        {
            using Db db = new Db();
            db.Run(Invoice1 + @"
                insert into Payment (UID, CustUID, PaymentAmount, PayTypeID) values ('P1', 'C1', 120, 1)
                insert into PayDetail (UID, PaymentUID, InvoiceUID, PayTypeID, InvoiceBalance, AppliedAmt, Applied) values ('PD1', 'P1', 'I1', 1, 158, 79, 1), ('PD2', 'P1', 'I1', 1, 79, 20, 1)
                exec dbo.BuildpDetailTable '##pd'
                exec dbo.FillpDetailTable '##pd', 'P1'");
            // Fill loads both existing lines with all three flags cleared.
            Assert.Equal(2, db.Value("select count(*) from ##pd where IsNew = 0 and IsModified = 0 and IsDeleted = 0"));
            // The edits change PD1 to 50, mark PD2 deleted, add PDN1 as applied and add PDN2 with
            // Applied = 0.
            db.Run(@"update ##pd set AppliedAmt = 50, IsModified = 1 where UID = 'PD1'
                update ##pd set IsDeleted = 1 where UID = 'PD2'
                insert into ##pd (UID, PaymentUID, InvoiceUID, PayTypeID, InvoiceBalance, AppliedAmt, Applied, IsNew, IsModified, IsDeleted)
                    values ('PDN1', 'P1', 'I1', 1, 108, 30, 1, 1, 0, 0), ('PDN2', 'P1', 'I1', 1, 108, 99, 0, 1, 0, 0)
                exec dbo.ProcesspDetailTable '##pd'");
            DataTable t = db.Run("select UID, AppliedAmt, InvEndBalance, IsDistributed from PayDetail order by UID");
            // Only PD1 and PDN1 remain: PD2 is deleted and the unapplied PDN2 is not saved.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("PD1", t.Rows[0]["UID"]);
            // PD1's ending balance is its invoice balance of 158 less the new 50, which gives 108.
            Assert.Equal(108m, t.Rows[0]["InvEndBalance"]);
            Assert.Equal("PDN1", t.Rows[1]["UID"]);
            Assert.Equal(true, t.Rows[1]["IsDistributed"]);
            // The payment's balance is 120 - 50 - 30 = 40.
            Assert.Equal(40m, db.Value("select Balance from Payment"));
            // The invoice's balance is 158 - 50 - 30 = 78.
            Assert.Equal(78m, db.Value("select Balance from Invoice"));
            // building again starts empty; a name that is not a plain table name is refused
            db.Run("exec dbo.BuildpDetailTable '##pd'");
            // Building over an existing work table leaves it empty.
            Assert.Equal(0, db.Value("select count(*) from ##pd"));
            // Fails returns the error text, which must report an invalid table name when the
            // argument is not a plain table name.
            Assert.Contains("Invalid table name", db.Fails("exec dbo.BuildpDetailTable 'x; drop table Cust'"));
        }
    }
}
