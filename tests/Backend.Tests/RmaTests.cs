/*
 * Tests the database side of returns (RMA) by running T-SQL batches. Each test opens its own Db
 * and seeds a location, user, customer and stocked item with Stock, or the sold-invoice fixture
 * Sold for the credit tests. It then builds RMA R1 and its lines as SQL text with Rma or Line,
 * runs an edit or a procedure, and reads tables back to check what the triggers and procedures
 * wrote. The statements of a test run in order against one Db, so each batch sees the rows and
 * trigger settings left by the batches before it. Most stock checks read the one MatDetail row
 * that AddToInventory creates, so expected quantities are 10 less whatever lines are still out.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/rma.cs: returns (RMA) triggers and procedures, through T-SQL.</summary>
    public class RmaTests
    {
        /// <summary>An item with 10 in stock at L1 (one MatDetail), a customer and a user.</summary>
        const string Stock = @"insert into Location (UID, Name, IsActive) values ('L1', 'Main', 1), ('L2', 'Van', 1)
            insert into SMPUser (UID, Name, UserName) values ('U1', 'Ann Lee', 'ann')
            insert into Cust (UID, Name, DepositOnAccount) values ('C1', 'Bob Co', 5)
            insert into Inventory (UID, Name, Number, Cost, Retail1, DefaultLocationUID) values ('I1', 'Widget', 'W-1', 5, 9, 'L1')
            exec dbo.AddToInventory 'I1', '', 'L1', '', 0, 10, 5, 1, '', 1, '', '', '', '', '', '', '', '', '', 0
            ";

        /// <summary>An RMA R1 of the given type with a stock line RI1 (and RI2 when qty2 > 0) drawn from the MatDetail.</summary>
        static string Rma(int type, decimal qty1, decimal qty2, string flags = "")
        {
            // Each RMAItem insert selects from MatDetail, so it adds one line per MatDetail row;
            // with the single row Stock creates, RI1 (and RI2) draw from that stock. The type and
            // quantities are spliced in as text from their C# ToString. RI1 carries CostOfRepair
            // 20 and RI2 carries 15.
            string sql = "insert into RMA (UID, RMAType, CustUID) values ('R1', " + type + ", 'C1')\n"
                + "insert into RMAItem (UID, RMAUID, ItemUID, StockUID, Quantity, ActualQty, CostOfRepair, RMANumber) select 'RI1', 'R1', 'I1', UID, " + qty1 + ", 0, 20, 1 from MatDetail\n";
            // A qty2 of zero or less leaves out RI2, so the RMA has only RI1.
            if (qty2 > 0)
                sql += "insert into RMAItem (UID, RMAUID, ItemUID, StockUID, Quantity, ActualQty, CostOfRepair, RMANumber) select 'RI2', 'R1', 'I1', UID, " + qty2 + ", 0, 15, 1 from MatDetail\n";
            // flags is raw SET text such as "IsReturn = 1" and applies to RI1 only. It runs after
            // the inserts, so the insert triggers have already handled the line without it.
            if (flags.Length > 0)
                sql += "update RMAItem set " + flags + " where UID = 'RI1'\n";
            return sql;
        }

        [Fact]
        public void RmaGetsNumberReferenceNamesAndAddress()
        {
            using Db db = new Db();
            // R1 supplies vendor, ship method and ship fields with an empty RefNum; R2 supplies
            // only the customer and its own RefNum.
            db.Run(@"insert into Vendor (UID, Name) values ('V1', 'Acme')
                insert into Cust (UID, Name) values ('C1', 'Bob Co')
                insert into ShipMeth (UID, Name) values ('SM1', 'UPS')
                insert into RMA (UID, RMAType, VendorUID, ShipMethodUID, CustUID, ShipName, ShipAddress1, ShipCity, ShipSt, ShipZip, FShipPhone, RefNum)
                    values ('R1', 2, 'V1', 'SM1', 'C1', 'Acme', '1 Rd', 'Town', 'IL', '60000', '5551234567', ''), ('R2', 1, '', '', 'C1', '', '', '', '', '', '', 'MYREF')");
            DataTable t = db.Run("select RMANumber, RefNum, vName, ShipMethod, CustName, ShipAddressBlock, FShipPhone, ShipPhone from RMA order by UID");
            // RMANumber follows UID order here: R1 gets 1 and R2 gets 2. R1's empty RefNum takes
            // its number as text ("1"), while R2 keeps MYREF.
            Assert.Equal(1, t.Rows[0]["RMANumber"]);
            Assert.Equal("1", t.Rows[0]["RefNum"]);
            Assert.Equal("Acme", t.Rows[0]["vName"]);
            Assert.Equal("UPS", t.Rows[0]["ShipMethod"]);
            Assert.Equal("Bob Co", t.Rows[0]["CustName"]);
            Assert.StartsWith("Acme", (string)t.Rows[0]["ShipAddressBlock"]);
            // FShipPhone is written as bare digits and reads back formatted, while ShipPhone reads
            // back the digits, so both columns come from the one value written.
            Assert.Equal("(555)123-4567", t.Rows[0]["FShipPhone"]);
            Assert.Equal("5551234567", t.Rows[0]["ShipPhone"]);
            Assert.Equal(2, t.Rows[1]["RMANumber"]);
            Assert.Equal("MYREF", t.Rows[1]["RefNum"]);
        }

        [Fact]
        public void TotalRepairFollowsTheItems()
        {
            using Db db = new Db();
            db.Run(Stock + Rma(2, 3, 2));
            // TotalRepair sums CostOfRepair without weighting by Quantity: 20 + 15 = 35, where 3 ×
            // 20 + 2 × 15 would give 90.
            Assert.Equal(35m, db.Value("select TotalRepair from RMA"));
            db.Run("update RMAItem set CostOfRepair = 5 where UID = 'RI2'");
            // After RI2's cost drops to 5, the total is 20 + 5 = 25.
            Assert.Equal(25m, db.Value("select TotalRepair from RMA"));
            db.Run("delete from RMAItem");
            // With no lines left the total is 0, not NULL.
            Assert.Equal(0m, db.Value("select TotalRepair from RMA"));
        }

        [Fact]
        public void ItemsTakeStockOutAndLogTheQuantitySent()
        {
            using Db db = new Db();
            db.Run(Stock + Rma(2, 3, 2));
            // Each line takes its quantity out of the MatDetail: 10 − 3 − 2 = 5. Inventory.RMAOut
            // counts the 5 that are out.
            Assert.Equal(5m, db.Value("select Available from MatDetail"));
            Assert.Equal(5m, db.Value("select RMAOut from Inventory"));
            // One TransType 17 row is written per line; ordering by RecUID expects RI1's 3 before
            // RI2's 2.
            DataTable t = db.Run("select TransQty, TransString from InvenTrans where TransType = 17 order by RecUID");
            Assert.Equal(3m, t.Rows[0]["TransQty"]);
            Assert.Equal(2m, t.Rows[1]["TransQty"]);
            Assert.Equal("RMA Out", t.Rows[0]["TransString"]);
            db.Run("update RMAItem set Quantity = 20 where UID = 'RI1'");
            // Raising RI1 from 3 to 20 asks for 17 more against the 5 available. The expected 0,
            // rather than −12, shows Available is not driven below zero.
            Assert.Equal(0m, db.Value("select Available from MatDetail"));
        }

        [Fact]
        public void ReceivedFollowsTheQuantities()
        {
            using Db db = new Db();
            db.Run(Stock + Rma(2, 3, 0) + "update RMAItem set ActualQty = 3");
            // Received turns true once ActualQty reaches the line's Quantity of 3, and the 3 taken
            // out on insert are back in stock (Available 10).
            Assert.Equal(true, db.Value("select Received from RMAItem"));
            Assert.Equal(10m, db.Value("select Available from MatDetail"));
            db.Run("update RMAItem set ActualQty = 1");
            // Dropping ActualQty below Quantity clears Received again.
            Assert.Equal(false, db.Value("select Received from RMAItem"));
        }

        [Fact]
        public void DeletingTheRmaRemovesItemsAndRestoresStockAndEquipment()
        {
            using Db db = new Db();
            // CustEquip triggers are off only around CE1's insert, so CE1 starts with the given
            // status codes and OutForRMA set. The RMAItem insert and the delete that follow run
            // with those triggers on.
            db.Run(Stock + Rma(2, 3, 0) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, LinkStatusCode, OldStatusCode, OutForRMA) values ('CE1', 'I1', 3, 2, 1)
                alter table CustEquip enable trigger all
                insert into RMAItem (UID, RMAUID, ItemUID, CustEQ, CustEQUID, Quantity, ActualQty) values ('RI9', 'R1', 'I1', 1, 'CE1', 1, 0)
                delete from RMA");
            // Deleting the RMA removes its lines and gives back RI1's 3. It also sets CE1's
            // LinkStatusCode back to its OldStatusCode 2 and clears OutForRMA.
            Assert.Equal(0, db.Value("select count(*) from RMAItem"));
            Assert.Equal(10m, db.Value("select Available from MatDetail"));
            DataTable t = db.Run("select LinkStatusCode, OutForRMA from CustEquip");
            Assert.Equal(2, t.Rows[0]["LinkStatusCode"]);
            Assert.Equal(false, t.Rows[0]["OutForRMA"]);
            // A line deleted while 2 of the stock are reserved gives back only its own 3.
            db.Run(Rma(2, 3, 0) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, LinkStatusCode, Quantity, MatDetailUID) select 'CE2', 'I1', 1, 2, UID from MatDetail
                alter table CustEquip enable trigger all
                update MatDetail set Available = Available - 2
                delete from RMAItem");
            // 10 − 3 for the new line − 2 reserved leaves 5, and deleting the line adds back 3,
            // giving 8.
            Assert.Equal(8m, db.Value("select Available from MatDetail"));
        }

        [Fact]
        public void ReceiveRmaItemAddsUpPartialReceipts()
        {
            using Db db = new Db();
            // ReceiveRMAItem's last argument is stored as the RMALink SourceUID. The receipts of 2
            // and 1 add up in ActualQty, and the call for unknown line NOPE does not fail the
            // batch.
            db.Run(Stock + Rma(2, 3, 0) + @"exec dbo.ReceiveRMAItem 'RI1', '', 'L1', '', '', 'SRC', 2
                exec dbo.ReceiveRMAItem 'RI1', '', 'L1', '', '', 'SRC', 1
                exec dbo.ReceiveRMAItem 'NOPE', '', 'L1', '', '', 'SRC', 1");
            DataTable t = db.Run("select ActualQty, Received from RMAItem");
            Assert.Equal(3m, t.Rows[0]["ActualQty"]);
            Assert.Equal(true, t.Rows[0]["Received"]);
            Assert.Equal(10m, db.Value("select Available from MatDetail"));
            Assert.Equal(3m, db.Value("select sum(Qty) from RMALink where DestType = 'Added to inventory' and SourceUID = 'SRC'"));
            // Two TransType 26 rows, one per real receipt, show that the NOPE call logged no such
            // row.
            Assert.Equal(2, db.Value("select count(*) from InvenTrans where TransType = 26 and TransProc = 'RMA Update'"));
        }

        [Fact]
        public void ReceiveRmaItemPutsReturnsIntoNewStock()
        {
            using Db db = new Db();
            // RI1 takes 2 from L1 on insert and is then flagged IsReturn; the 2 are received at L2
            // with serial SN9.
            db.Run(Stock + Rma(2, 2, 0, "IsReturn = 1") + "exec dbo.ReceiveRMAItem 'RI1', 'SN9', 'L2', '', '', 'SRC', 2");
            // Returned goods come back as a new MatDetail at the receiving location, tagged with
            // the serial and the RMA UID. L1 stays at 8 instead of being refilled.
            DataTable t = db.Run("select Available, SerialNumber, TransUID from MatDetail where LocationUID = 'L2'");
            Assert.Equal(2m, t.Rows[0]["Available"]);
            Assert.Equal("SN9", t.Rows[0]["SerialNumber"]);
            Assert.Equal("R1", t.Rows[0]["TransUID"]);
            Assert.Equal(8m, db.Value("select Available from MatDetail where LocationUID = 'L1'"));
            Assert.Equal(2m, db.Value("select TransQty from InvenTrans where TransProc = 'RMA Receive' and OrderUID = 'R1'"));
        }

        [Fact]
        public void ReceiveRmaItemOfCustomerEquipmentUsesItsStock()
        {
            using Db db = new Db();
            // This line points at customer equipment CE1, whose MatDetailUID is the Stock row,
            // instead of drawing stock through Rma.
            db.Run(Stock + @"insert into RMA (UID, RMAType, CustUID) values ('R1', 1, 'C1')
                alter table CustEquip disable trigger all
                insert into CustEquip (UID, CustUID, ItemUID, LinkStatusCode, MatDetailUID) select 'CE1', 'C1', 'I1', 5, UID from MatDetail
                alter table CustEquip enable trigger all
                insert into RMAItem (UID, RMAUID, ItemUID, CustEQ, CustEQUID, Quantity, ActualQty) values ('RI1', 'R1', 'I1', 1, 'CE1', 1, 0)
                exec dbo.ReceiveRMAItem 'RI1', '', 'L1', '', '', 'SRC', 1");
            Assert.Equal(10m, db.Value("select Available from MatDetail"));
            // The receipt is linked to the equipment's own MatDetail: RMALink.CreditUID equals
            // that row's UID.
            Assert.Equal(db.Value("select UID from MatDetail"), db.Value("select CreditUID from RMALink"));
            Assert.Equal(true, db.Value("select Received from RMAItem"));
        }

        [Fact]
        public void ApplyRmaStatusReversesRemovalsOnly()
        {
            using Db db = new Db();
            db.Run(Stock + Rma(2, 4, 0, "PRemoval = 1") + "exec dbo.ReceiveRMAItem 'RI1', '', 'L1', '', '', 'SRC', 4");
            // With PRemoval set on RI1, receiving all 4 leaves Available at 6, whereas the
            // ordinary receipts in ReceiveRmaItemAddsUpPartialReceipts restore stock.
            Assert.Equal(6m, db.Value("select Available from MatDetail"));
            // Status 26, and the unknown line NOPE even with 30, change nothing.
            db.Run("exec dbo.ApplyRMAStatus 'RI1', 26 exec dbo.ApplyRMAStatus 'NOPE', 30");
            Assert.Equal(6m, db.Value("select Available from MatDetail"));
            db.Run("exec dbo.ApplyRMAStatus 'RI1', 30");
            // Status 30 puts the 4 back (6 + 4 = 10), records a Reversed Removal link and logs an
            // InvenTrans row whose TransType is that same 30.
            Assert.Equal(10m, db.Value("select Available from MatDetail"));
            Assert.Equal(4m, db.Value("select Qty from RMALink where DestType = 'Reversed Removal'"));
            Assert.Equal(4m, db.Value("select TransQty from InvenTrans where TransType = 30"));
        }

        [Fact]
        public void UpdateRmaItemLogsTheChange()
        {
            using Db db = new Db();
            // UpdateRMAItem's second argument is logged as TransQty and its third as TransType.
            db.Run(Stock + Rma(2, 2, 0) + "exec dbo.UpdateRMAItem 'RI1', 1.5, 59");
            DataTable t = db.Run("select TransQty, TransString, ItemName, Quantity from InvenTrans where TransType = 59");
            Assert.Equal(1.5m, t.Rows[0]["TransQty"]);
            Assert.Equal("RMA Modified", t.Rows[0]["TransString"]);
            Assert.Equal("Widget", t.Rows[0]["ItemName"]);
            // Quantity 8 matches the 10 stocked less the 2 on RI1 when the change is logged.
            Assert.Equal(8m, t.Rows[0]["Quantity"]);
        }

        /// <summary>A sold line CE1 (OrderMat OM1 on invoice N1 of C1, taxed at 8%) and RMA R1 for it.</summary>
        const string Sold = Stock + @"insert into PayMethod (UID, Name) values ('PM1', 'Refund')
            insert into TaxGroup (UID, Name) values ('TG1', 'State')
            insert into TaxCodes (UID, Name, TaxRate, TaxMaterials) values ('TC1', 'IL', 0.08, 1)
            insert into TaxGroupL (clink, gLink) values ('TC1', 'TG1')
            alter table Invoice disable trigger all
            alter table CustEquip disable trigger all
            insert into Invoice (UID, CustUID, InvoiceNumber, TaxGroupUID, Total, Balance, Deposit, PrepaidUsed, SalesTax) values ('N1', 'C1', 500, 'TG1', 100, 100, 20, 5, 8)
            insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Retail) values ('OM1', 'N1', 'I1', 3, 9)
            insert into CustEquip (UID, CustUID, ItemUID, MatUID, OrderUID, Quantity, LinkStatusCode) values ('CE1', 'C1', 'I1', 'OM1', 'N1', 3, 5)
            insert into RMA (UID, RMAType, CustUID) values ('R1', 1, 'C1')
            ";

        /// <summary>
        /// Builds one line on R1 for all 3 units of sold equipment CE1. credit becomes
        /// CreditAmount, invoice the Invoice flag, invoiceUID the invoice to credit (empty for
        /// none) and asCredit the Credit flag. EditUID U1 is the user whose Name or UserName shows
        /// up as PostedBy.
        /// </summary>
        static string Line(string uid, decimal credit, int invoice, string invoiceUID, int asCredit)
        {
            return "insert into RMAItem (UID, RMAUID, ItemUID, CustEQ, CustEQUID, Quantity, ActualQty, CreditAmount, Invoice, InvoiceUID, Credit, EditUID, RMANumber) values ('"
                + uid + "', 'R1', 'I1', 1, 'CE1', 3, 0, " + credit + ", " + invoice + ", '" + invoiceUID + "', " + asCredit + ", 'U1', 1)\n";
        }

        [Fact]
        public void DoRmaCreditCreditsTheInvoiceWithTax()
        {
            using Db db = new Db();
            // Sold leaves Invoice and CustEquip triggers disabled for the rest of the test, so
            // rows DoRMACredit writes to those tables fire no triggers.
            db.Run(Sold + Line("RI1", 30, 1, "N1", 0) + "exec dbo.DoRMACredit 'RI1'");
            // The credit number is the credited invoice's InvoiceNumber, 500.
            Assert.Equal(500, db.Value("select CreditNumber from RMAItem"));
            DataTable p = db.Run("select PaymentAmount, PayTypeID, QBExport, Paymethod, PaymethodUID from Payment");
            // The credit of 30 gets TC1's 8% from the invoice's TaxGroup TG1 added: 30 × 1.08 =
            // 32.4.
            Assert.Equal(32.4m, p.Rows[0]["PaymentAmount"]);
            Assert.Equal(3, p.Rows[0]["PayTypeID"]);
            Assert.Equal(false, p.Rows[0]["QBExport"]);
            Assert.Equal("PM1", p.Rows[0]["PaymethodUID"]);
            DataTable d = db.Run("select InvoiceUID, AppliedAmt, InvPayable, InvSalesTax, PostedBy from PayDetail");
            Assert.Equal("N1", d.Rows[0]["InvoiceUID"]);
            // 75 is the invoice's 100 less its Deposit 20 and PrepaidUsed 5. PostedBy takes the
            // Name of the line's EditUID user.
            Assert.Equal(75m, d.Rows[0]["InvPayable"]);
            Assert.Equal(8m, d.Rows[0]["InvSalesTax"]);
            Assert.Equal("Ann Lee", d.Rows[0]["PostedBy"]);
            Assert.Equal("N1", db.Value("select SourceUID from RMALink where DestType = 'Invoice Credited' and SourceNumber = 500"));
        }

        [Fact]
        public void DoRmaCreditWithoutAnInvoiceCreatesACreditInvoice()
        {
            using Db db = new Db();
            // With the Invoice flag set but an empty InvoiceUID, DoRMACredit creates a new invoice
            // for the customer instead of crediting N1.
            db.Run(Sold + Line("RI1", 30, 1, "", 0) + "exec dbo.DoRMACredit 'RI1'");
            DataTable n = db.Run("select UID, InvoiceNumber, InvoiceTypeCode, CustName from Invoice where UID <> 'N1'");
            string inv = (string)n.Rows[0]["UID"];
            Assert.Equal(8, n.Rows[0]["InvoiceTypeCode"]);
            Assert.Equal("Bob Co", n.Rows[0]["CustName"]);
            Assert.Equal(n.Rows[0]["InvoiceNumber"], db.Value("select CreditNumber from RMAItem"));
            // The new invoice's OrderMat carries the credit spread over the line quantity: 30 / 3
            // = 10.
            Assert.Equal(10m, db.Value("select Retail from OrderMat where OrderUID = '" + inv + "'"));
            Assert.Equal(11, db.Value("select LinkStatusCode from CustEquip where OrderUID = '" + inv + "'"));
            DataTable p = db.Run("select PaymentAmount, PayTypeID, CustUID from Payment");
            // Unlike the N1 case, no tax is added, so the payment is the plain 30, booked to
            // customer C1.
            Assert.Equal(30m, p.Rows[0]["PaymentAmount"]);
            Assert.Equal(8, p.Rows[0]["PayTypeID"]);
            Assert.Equal("C1", p.Rows[0]["CustUID"]);
            Assert.Equal(inv, db.Value("select CreditUID from RMALink where DestType = 'Created Invoice'"));
        }

        [Fact]
        public void DoRmaCreditPutsADepositOnAccountOrNothing()
        {
            using Db db = new Db();
            // RI1 has a credit of 12 with Credit set and no invoice. RI2 has Credit and Invoice
            // set but a zero amount. RI3 has 9 with neither flag.
            db.Run(Sold + Line("RI1", 12, 0, "", 1) + Line("RI2", 0, 1, "N1", 1) + Line("RI3", 9, 0, "", 0)
                + "exec dbo.DoRMACredit 'RI1' exec dbo.DoRMACredit 'RI2' exec dbo.DoRMACredit 'RI3'");
            DataTable d = db.Run("select CustUID, CustName, Amount, Notes, PostedBy from Deposit");
            // Only RI1 produces a deposit, and none of the three makes a Payment.
            Assert.Equal(1, d.Rows.Count);
            Assert.Equal("Bob Co", d.Rows[0]["CustName"]);
            Assert.Equal(12m, d.Rows[0]["Amount"]);
            // Deposit.PostedBy takes the user name "ann", where PayDetail.PostedBy took the full
            // Name.
            Assert.Equal("ann", d.Rows[0]["PostedBy"]);
            // The customer's DepositOnAccount goes from 5 to 5 + 12 = 17.
            Assert.Equal(17m, db.Value("select DepositOnAccount from Cust"));
            Assert.Equal(0, db.Value("select count(*) from Payment"));
        }
    }
}
