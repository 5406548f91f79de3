/*
 * Tests the triggers and procedures behind order lines: materials, labor tasks, time entries and
 * service items on service orders, proposals, recurring orders and repair orders, plus the
 * procedures that price, pick stock for, find and add items. Make starts every test from the same
 * Setup of customers, orders, stock items, a vendor item, a tech, a subcontractor, a service item
 * and a package, so every price and cost asserted below traces back to those rows. AddLine, Pick
 * and Find are SQL templates filled with string.Format, each ending in a select of its output
 * parameters so their values come back as one row.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Order materials, labor and services (src/OrderMat.cs, src/OrderTask.cs, src/OrderService.cs) and adding items (src/AddItem.cs).</summary>
    public class OrderMatTests
    {
        // A customer at price level 2, two service orders, stock items, a vendor item, a tech, a
        // subcontractor, a service item and a package of two widgets.
        const string Setup = @"insert into Cust (UID, Name, matPriceLvl, LaborRate, UseCustRates, QBNonTaxed) values ('C1', 'Acme', 2, 95, 0, 1), ('C2', 'Beta', 0, 120, 1, 0)
            insert into Service (UID, CustUID, CustName, OrderNumber) values ('S1', 'C1', 'Acme', 1001), ('S2', 'C1', 'Acme', 1002)
            insert into Inventory (UID, Name, Number, Cost, Retail1, Retail2, LaborHours, IsActive, NonInventory) values ('I1', 'Widget', 'W-100', 10, 20, 18, 0, 1, 0),
                ('I2', 'Gadget', 'G-200', 4, 9, 8, 1.5, 1, 0), ('I9', 'Fee', 'F-1', 3, 5, 5, 0, 1, 1)
            insert into VendItem (UID, ItemUID, VendorUID, Cost, Retail, Description, VPartNum) values ('V1', 'I1', 'VN1', 7, 15, 'vendor widget', 'VP-1')
            insert into SMPUser (UID, Name, empID, IsActive, IsTech, HideOnLabor, LaborCost, LaborRate) values ('U1', 'Tom', 'E1', 1, 1, 0, 30, 80)
            insert into Vendor (UID, Name, IsActive, UseAsTech, LaborRate) values ('VN1', 'Subco', 1, 1, 50)
            insert into ServiceItem (UID, Name, Cost, Retail, IsActive) values ('SI1', 'Tuneup', 25, 70, 1)
            insert into Package (UID, Name, Number, SumCost, Retail1, AsGroup, IsActive, BREAKDOWN) values ('PK1', 'Kit', 'K-1', 15, 50, 0, 1, 1)
            insert into PackItem (UID, PackUID, ItemUID, Quantity) values ('PI1', 'PK1', 'I1', 2)
            GO
            ";

        /// <summary>
        /// Every test starts from Setup; the caller owns the returned Db and disposes it with
        /// using.
        /// </summary>
        static Db Make()
        {
            Db db = new Db();
            db.Run(Setup);
            return db;
        }

        /// <summary>
        /// Fills {0} with the item, {1} with the order and {2} with the quantity; U1 is the user,
        /// and the final select returns the result code r, the message e and the new line's UID l.
        /// </summary>
        const string AddLine = "declare @r int, @e varchar(200), @l varchar(400) exec dbo.addItemToOrder '{0}', '{1}', 'U1', {2}, 0, @r output, @e output, @l output, '' select @r as r, @e as e, @l as l";

        // ---- OrderMat.cs ----

        [Fact]
        public void OrderMatLinesTotalTheirOrderAndDeleteRemovesDependents()
        {
            using Db db = Make();
            // M1 is 3 widgets at cost 10 and retail 20 with a 10% discount, M2 is 2 gadgets at 4
            // and 9; CE1 links to M2 with LinkStatusCode 13, MatLinkD hangs off CE1 and OrderPack
            // names M2, so all three depend on M2.
            db.Run(@"insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail, ItemDiscountRate) values ('M1', 'S1', 'I1', 3, 10, 20, 10), ('M2', 'S1', 'I2', 2, 4, 9, 0)
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, ItemCost, LinkStatusCode) values ('CE1', 'M2', 'S1', 'I2', 2, 4, 13)
                insert into MatLinkD (UID, MatLinkUID) values ('ML1', 'CE1')
                insert into OrderPack (UID, PackDetail, OrderUID) values ('OP1', 'M2', 'S1')");
            // Reads M1's totals together with the order's sums and the detail count in one row.
            DataRow r = db.Run("select TotalRetail, TotalCost, TotalProfit, TotalDiscount, (select Materials from Service where UID = 'S1') as mat, (select CostMaterials from Service where UID = 'S1') as cm, (select count(*) from OrderDetail) as od from OrderMat where UID = 'M1'").Rows[0];
            // TotalRetail is 3 × 20 = 60 and TotalCost 3 × 10 = 30.
            Assert.Equal(60m, r["TotalRetail"]);
            Assert.Equal(30m, r["TotalCost"]);
            // Profit is 60 − 30 = 30, taken before the 6 discount (10% of 60) comes off.
            Assert.Equal(30m, r["TotalProfit"]);
            Assert.Equal(6m, r["TotalDiscount"]);
            // Order Materials adds the lines' TotalRetail, 60 + 2 × 9 = 78, without taking the
            // discount off; CostMaterials is 30 + 2 × 4 = 38.
            Assert.Equal(78m, r["mat"]);
            Assert.Equal(38m, r["cm"]);
            // Each line gets one OrderDetail row.
            Assert.Equal(2, r["od"]);
            // The status-13 link CE1 marks M2 as allocated.
            Assert.Equal(true, db.Value("select hasAllocated from OrderMat where UID = 'M2'"));

            db.Run("update OrderMat set Quantity = 5 where UID = 'M1'");
            // M1 at 5 × 20 = 100 plus M2's 18 gives 118.
            Assert.Equal(118m, db.Value("select Materials from Service where UID = 'S1'"));
            db.Run("delete from OrderMat where UID = 'M2'");
            r = db.Run("select (select Materials from Service where UID = 'S1') as mat, (select count(*) from CustEquip) as ce, (select count(*) from MatLinkD) as ml, (select count(*) from OrderPack) as op, (select count(*) from OrderDetail) as od").Rows[0];
            // Deleting M2 leaves only M1's 100 and removes its CustEquip link, the MatLinkD row
            // under that link, the OrderPack row and M2's OrderDetail row.
            Assert.Equal(100m, r["mat"]);
            Assert.Equal(0, r["ce"]);
            Assert.Equal(0, r["ml"]);
            Assert.Equal(0, r["op"]);
            Assert.Equal(1, r["od"]);
        }

        /// <summary>
        /// A cost change on a line is copied to its CustEquip link and sets doCogs on the
        /// OrderInvLink rows that have a GL id and an invoice date in the current fiscal year,
        /// whether they point at the line or at its package.
        /// </summary>
        [Fact]
        public void OrderMatCostChangeReachesHeldLinksAndFlagsCogsInTheFiscalYear()
        {
            using Db db = Make();
            // The fiscal year starts 2020-03-01 with RollYTD on; L1 is invoiced today with a GL
            // id, L2 in 2001, L3 has an empty GLID, and L4 points at P0, the PackDetail of M1.
            db.Run(@"update Defaults set RollYTD = 1, FiscalYear = '2020-03-01'
                insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail, PackDetail) values ('M1', 'S1', 'I1', 2, 10, 20, 'P0')
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, ItemCost, LinkStatusCode) values ('CE1', 'M1', 'S1', 'I1', 2, 10, 9)
                insert into OrderInvLink (UID, dUID, GLID, InvoicedDate, doCogs) values ('L1', 'M1', 'G', getdate(), 0), ('L2', 'M1', 'G', '2001-01-01', 0), ('L3', 'M1', '', getdate(), 0), ('L4', 'P0', 'G', getdate(), 0)
                update OrderMat set Cost = 12, ItemDesc = 'new' where UID = 'M1'");
            DataRow r = db.Run("select ItemCost, ItemDesc, (select doCogs from OrderInvLink where UID = 'L1') as l1, (select doCogs from OrderInvLink where UID = 'L2') as l2, (select doCogs from OrderInvLink where UID = 'L3') as l3, (select doCogs from OrderInvLink where UID = 'L4') as l4 from CustEquip").Rows[0];
            // The new cost 12 and description reach the link.
            Assert.Equal(12m, r["ItemCost"]);
            Assert.Equal("new", r["ItemDesc"]);
            // Only L1 and L4 are flagged: L2 is dated before the fiscal year and L3 has no GL id.
            Assert.Equal(true, r["l1"]);
            Assert.Equal(false, r["l2"]);
            Assert.Equal(false, r["l3"]);
            Assert.Equal(true, r["l4"]);
        }

        /// <summary>
        /// Materials on proposals, recurring orders and repair orders total their own documents and
        /// keep their own detail tables, as order lines do.
        /// </summary>
        [Fact]
        public void ProposalRecurringAndRepairLinesTotalTheirDocuments()
        {
            using Db db = Make();
            db.Run(@"insert into Proposal (UID, CustUID, Name) values ('PR1', 'C1', 'Acme')
                insert into Recurring (UID, CustUID, CustName) values ('RC1', 'C1', 'Acme')
                insert into ROOrder (UID, CustUID, CustName) values ('RO1', 'C1', 'Acme')
                GO
                insert into PropMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('PM1', 'PR1', 'I1', 2, 10, 20), ('PM2', 'PR1', 'I2', 1, 4, 9)
                insert into RecurMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('RM1', 'RC1', 'I1', 2, 10, 20), ('RM2', 'RC1', 'I2', 1, 4, 9)
                insert into ROMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('OM1', 'RO1', 'I1', 2, 10, 20), ('OM2', 'RO1', 'I2', 1, 4, 9)");
            DataRow r = db.Run(@"select (select Materials from Proposal) as p, (select CostMaterials from Recurring) as rc, (select TotalRetail from ROMat where UID = 'OM1') as ro,
                (select count(*) from PropDetail) + (select count(*) from RecurDetail) + (select count(*) from RODetail) as d").Rows[0];
            // Proposal Materials is 2 × 20 + 1 × 9 = 49; Recurring CostMaterials is 2 × 10 + 1 × 4
            // = 24; OM1 totals 2 × 20 = 40.
            Assert.Equal(49m, r["p"]);
            Assert.Equal(24m, r["rc"]);
            Assert.Equal(40m, r["ro"]);
            // Two detail rows in each of PropDetail, RecurDetail and RODetail.
            Assert.Equal(6, r["d"]);
            db.Run("update PropMat set Quantity = 3 where UID = 'PM1' delete from PropMat where UID = 'PM2' delete from RecurMat where UID = 'RM2' delete from ROMat where UID = 'OM2'");
            r = db.Run("select (select Materials from Proposal) as p, (select Materials from Recurring) as rc, (select count(*) from PropDetail) + (select count(*) from RecurDetail) + (select count(*) from RODetail) as d").Rows[0];
            // PM1 at 3 × 20 = 60 with PM2 gone; Recurring keeps RM1's 2 × 20 = 40, and one detail
            // row is left per document.
            Assert.Equal(60m, r["p"]);
            Assert.Equal(40m, r["rc"]);
            Assert.Equal(3, r["d"]);
        }

        /// <summary>
        /// Changing an SLA category does not reprice the lines already under it; CalcOrderMatTotals
        /// recalculates one line, and with the category's Materials flag now 0 both the line and
        /// the order come to 0.
        /// </summary>
        [Fact]
        public void CalcOrderMatTotalsRecalculatesALine()
        {
            using Db db = Make();
            db.Run(@"insert into SLACategory (UID, Name, Materials, Labor) values ('SLA1', 'Covered', 1, 1)
                insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail, SLACatUID) values ('M1', 'S1', 'I1', 2, 10, 20, 'SLA1')
                update SLACategory set Materials = 0");
            // Still 2 × 20 = 40 after the category update, since only the explicit recalculation
            // below reprices the line.
            Assert.Equal(40m, db.Value("select TotalRetail from OrderMat"));
            DataRow r = db.Run(@"declare @a bit, @b bit
                exec dbo.CalcOrderMatTotals 'OrderMat', 'M1', @a output
                exec dbo.CalcOrderMatTotals 'OrderMat', 'NOPE', @b output
                select @a as a, @b as b, (select TotalRetail from OrderMat) as t, (select Materials from Service where UID = 'S1') as m, (select SLACategory from OrderMat) as n").Rows[0];
            // The output is true for the line it found and false for the unknown UID NOPE.
            Assert.Equal(true, r["a"]);
            Assert.Equal(false, r["b"]);
            Assert.Equal(0m, r["t"]);
            Assert.Equal(0m, r["m"]);
            // The recalculation also copies the category's name, Covered, onto the line.
            Assert.Equal("Covered", r["n"]);
        }

        /// <summary>
        /// getMCost averages the cost of a line's links or takes a non-inventory item's cost;
        /// getMRetail picks the retail by price level, vendor item or price book.
        /// </summary>
        [Fact]
        public void GetMCostAndGetMRetail()
        {
            using Db db = Make();
            db.Run(@"insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('M1', 'S1', 'I1', 5, 10, 20)
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, ItemCost, LinkStatusCode) values ('CE1', 'M1', 'S1', 'I1', 2, 10, 9), ('CE2', 'M1', 'S1', 'I1', 3, 20, 9)
                insert into PriceBook (UID, Name, pbType, BaseCost, pbPct, Lower) values ('PB1', 'Gold', 0, 0, 10, 1)
                insert into pbDetail (PriceBookUID, ItemUID, Price) values ('PB1', 'I2', 7.5)");
            // getMRetail takes the item, then a vendor item id and a price book id, with the price
            // level as its sixth argument.
            DataRow r = db.Run(@"declare @a decimal(18,4), @b decimal(18,4), @c decimal(18,4), @d decimal(18,4), @e decimal(18,4), @f decimal(18,4), @g decimal(18,4)
                exec dbo.getMCost 'M1', 'I1', '', @a output
                exec dbo.getMCost '', 'I9', '', @b output
                exec dbo.getMRetail '', 'I1', '', '', 10, 2, @c output
                exec dbo.getMRetail '', 'I1', '', '', 10, 0, @d output
                exec dbo.getMRetail '', 'I1', 'V1', '', 10, 1, @e output
                exec dbo.getMRetail '', 'I2', '', 'PB1', 4, 1, @f output
                exec dbo.getMRetail '', 'I1', '', 'PB1', 10, 1, @g output
                select @a as a, @b as b, @c as c, @d as d, @e as e, @f as f, @g as g").Rows[0];
            // (2 × 10 + 3 × 20) / 5 = 80 / 5 = 16, weighted by link quantity over the line's 5.
            Assert.Equal(16m, r["a"]);     // links of 2 at 10 and 3 at 20
            Assert.Equal(3m, r["b"]);      // non-inventory: the item's cost
            Assert.Equal(18m, r["c"]);     // price level 2
            Assert.Equal(20m, r["d"]);     // level 0 reads level 1
            Assert.Equal(15m, r["e"]);     // vendor item
            Assert.Equal(7.5m, r["f"]);    // price book entry
            // PB1 has pbPct 10 with Lower set and no entry for I1, so the price is the level 1
            // retail 20 less 10%, 18.
            Assert.Equal(18m, r["g"]);     // price book 10% below retail
        }

        /// <summary>
        /// RemoveItem on a grouped package removes its children, the task tied to it and its detail
        /// row; an unknown UID changes nothing.
        /// </summary>
        [Fact]
        public void RemoveItemDeletesAGroupedPackageWithItsChildren()
        {
            using Db db = Make();
            db.Run(@"insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Retail, IsPackage, AsGroup, IsBreakOut) values ('P1', 'S1', 'PK1', 1, 50, 1, 1, 1)
                insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail, PackDetail, AsGroup, IsBreakOut) values ('P1a', 'S1', 'I1', 2, 10, 20, 'P1', 1, 1), ('P1b', 'S1', 'I2', 1, 4, 9, 'P1', 1, 1)
                insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('M1', 'S1', 'I1', 1, 10, 20)
                insert into OrderTask (UID, OrderUID, MatUID, ScheduledHours, LaborCost) values ('T1', 'S1', 'P1', 1, 30)");
            // Materials is 50 for the package plus 20 for M1; the grouped children P1a and P1b,
            // worth 49, add nothing.
            Assert.Equal(70m, db.Value("select Materials from Service where UID = 'S1'"));
            DataRow r = db.Run(@"exec dbo.RemoveItem 'OrderMat', 'NOPE'
                exec dbo.RemoveItem 'OrderMat', 'P1'
                select (select count(*) from OrderMat) as m, (select count(*) from OrderDetail) as d, (select count(*) from OrderTask) as t, (select Materials from Service where UID = 'S1') as s").Rows[0];
            // Only M1 remains with its one detail row, T1 went with its MatUID P1, and Materials
            // drops to M1's 20.
            Assert.Equal(1, r["m"]);
            Assert.Equal(1, r["d"]);
            Assert.Equal(0, r["t"]);
            Assert.Equal(20m, r["s"]);
        }

        /// <summary>
        /// Stock for I1: 3 at Main (L1) and 10 at Truck (L2), each with a MatDetail row at its own
        /// cost; M5 (2) and M7 (5) have status-9 links for their full quantity, M9 is the
        /// non-inventory item and MP the package.
        /// </summary>
        const string Stock = @"insert into Location (UID, Name) values ('L1', 'Main'), ('L2', 'Truck')
            insert into InvenDetail (UID, ItemUID, LocationUID, Quantity, Available, Unallocated, Allocated) values ('ID1', 'I1', 'L1', 3, 3, 3, 0), ('ID2', 'I1', 'L2', 10, 10, 10, 0)
            insert into MatDetail (UID, ItemUID, LocationUID, Available, Quantity, ItemCost, InvenDUID) values ('MD1', 'I1', 'L1', 3, 3, 9, 'ID1'), ('MD2', 'I1', 'L2', 10, 10, 11, 'ID2')
            insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('M5', 'S1', 'I1', 2, 10, 20), ('M7', 'S1', 'I1', 5, 10, 20), ('M9', 'S1', 'I9', 1, 3, 5), ('MP', 'S1', 'PK1', 1, 0, 0)
            GO
            insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, ItemCost, LinkStatusCode) values ('CE5', 'M5', 'S1', 'I1', 2, 10, 9), ('CE7', 'M7', 'S1', 'I1', 5, 10, 9)
            GO
            ";

        /// <summary>
        /// Fills the line, quantity, serial number and two locations; the last location is the
        /// target the test names speak of, and the select returns the result code.
        /// </summary>
        const string Pick = "declare @r int exec dbo.PickStockForOrderMat '{0}', {1}, '{2}', '{3}', '{4}', 0, @r output select @r";

        /// <summary>
        /// Picking M5's 2 toward L2 allocates its existing link there.
        /// </summary>
        [Fact]
        public void PickStockForOrderMatAllocatesTheLinkAtTheTarget()
        {
            using Db db = Make();
            db.Run(Stock);
            Assert.Equal(0, db.Value(string.Format(Pick, "M5", 2, "", "L1", "L2")));
            DataRow r = db.Run("select Quantity, LinkStatusCode, LocationUID, InvenDUID, (select Unallocated from InvenDetail where UID = 'ID2') as u from CustEquip where UID = 'CE5'").Rows[0];
            Assert.Equal(2m, r["Quantity"]);
            // The link moves from status 9 to 13 and takes L2's InvenDetail row ID2.
            Assert.Equal(13, r["LinkStatusCode"]);
            Assert.Equal("L2", r["LocationUID"]);
            Assert.Equal("ID2", r["InvenDUID"]);
            // ID2 had 10 unallocated; 2 go to the link, leaving 8.
            Assert.Equal(8m, r["u"]);
        }

        /// <summary>
        /// Picking more than a location holds splits the link instead of failing.
        /// </summary>
        [Fact]
        public void PickStockForOrderMatSplitsOffTheShortfall()
        {
            using Db db = Make();
            db.Run(Stock);
            // a link of 5 against 3 available at L1: 3 stay on the link, 2 go to a new JIT link
            Assert.Equal(-7, db.Value(string.Format(Pick, "M7", 5, "", "L1", "L1")));
            // Sorting by Quantity puts the allocated 3 first and the split-off 2 second.
            DataTable t = db.Run("select Quantity, LinkStatusCode from CustEquip where MatUID = 'M7' order by Quantity desc");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal(3m, t.Rows[0]["Quantity"]);
            Assert.Equal(13, t.Rows[0]["LinkStatusCode"]);
            Assert.Equal(2m, t.Rows[1]["Quantity"]);
            Assert.Equal(9, t.Rows[1]["LinkStatusCode"]);
        }

        /// <summary>
        /// A pick counts stock already allocated to other lines at the same location.
        /// </summary>
        [Fact]
        public void PickStockForOrderMatLinksNoMoreThanTheLineBesideOtherAllocations()
        {
            using Db db = Make();
            db.Run(Stock + @"insert into OrderMat (UID, OrderUID, ItemUID, Quantity, Cost, Retail) values ('M12', 'S1', 'I1', 12, 10, 20)
                GO
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, ItemCost, LinkStatusCode) values ('CE12', 'M12', 'S1', 'I1', 12, 10, 9)");
            // M5 takes 2 of the 10 at L2 first.
            Assert.Equal(0, db.Value(string.Format(Pick, "M5", 2, "", "L2", "L2")));
            // 10 at L2 with 2 allocated to M5: 8 are allocated to the line, the other 4 wait as JIT
            Assert.Equal(-7, db.Value(string.Format(Pick, "M12", 12, "", "L2", "L2")));
            // The split keeps the line's total at 12 across its links.
            Assert.Equal(12m, db.Value("select sum(Quantity) from CustEquip where MatUID = 'M12'"));
            Assert.Equal(8m, db.Value("select Quantity from CustEquip where UID = 'CE12' and LinkStatusCode = 13"));
        }

        /// <summary>
        /// Maps each kind of bad pick to its result code; the calls run in order, and the M8 calls
        /// depend on the move that happens between them.
        /// </summary>
        [Fact]
        public void PickStockForOrderMatResultCodes()
        {
            using Db db = Make();
            // MD3 is serial SN1 at L1; M8 is one unit whose status-8 link already holds serial SN8
            // at L1.
            db.Run(Stock + @"insert into MatDetail (UID, ItemUID, LocationUID, Available, Quantity, SerialNumber, InvenDUID) values ('MD3', 'I1', 'L1', 1, 1, 'SN1', 'ID1')
                insert into OrderMat (UID, OrderUID, ItemUID, Quantity) values ('M8', 'S1', 'I1', 1)
                GO
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, Quantity, LinkStatusCode, SerialNumber, LocationUID) values ('CE8', 'M8', 'S1', 'I1', 1, 8, 'SN8', 'L1')");
            // An unknown line gives -1, the package line MP -3 and the non-inventory line M9 -4.
            Assert.Equal(-1, db.Value(string.Format(Pick, "NOPE", 1, "", "", "L2")));
            Assert.Equal(-3, db.Value(string.Format(Pick, "MP", 1, "", "", "L2")));
            Assert.Equal(-4, db.Value(string.Format(Pick, "M9", 1, "", "", "L2")));
            // Picking CE8's serial to L1, where it already is, gives -22; the same pick to L2
            // succeeds and moves the link there.
            Assert.Equal(-22, db.Value(string.Format(Pick, "M8", 1, "SN8", "", "L1")));
            Assert.Equal(0, db.Value(string.Format(Pick, "M8", 1, "SN8", "", "L2")));
            Assert.Equal("L2", db.Value("select LocationUID from CustEquip where UID = 'CE8'"));
            // A serial with no MatDetail row gives -5; SN1, recorded at L1, picked from L2 gives
            // -10.
            Assert.Equal(-5, db.Value(string.Format(Pick, "M5", 1, "NOSUCH", "", "L2")));
            Assert.Equal(-10, db.Value(string.Format(Pick, "M5", 1, "SN1", "L2", "L2")));
            // M8 without a serial from L1, now that its link sits at L2, gives -8; asking 3 on
            // M5's line of 2 gives -9.
            Assert.Equal(-8, db.Value(string.Format(Pick, "M8", 1, "", "L1", "L2")));
            Assert.Equal(-9, db.Value(string.Format(Pick, "M5", 3, "", "L1", "L2")));
        }

        // ---- OrderTask.cs ----

        [Fact]
        public void OrderTaskLinesTotalTheirOrders()
        {
            using Db db = Make();
            // T1 is U1 for 2 scheduled and 2 billed hours at cost 30 and rate 80; T2 is the
            // subcontractor VN1 for 1.5 scheduled and 3 billed hours at cost 50 and rate 100 with
            // a 10% discount, starting 13:30.
            db.Run(@"insert into OrderTask (UID, OrderUID, CustUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate, TimeStart, DateIn) values ('T1', 'S1', 'C1', 'U1', 2, 2, 30, 80, '2024-03-05 09:00', '2024-03-05')
                insert into OrderTask (UID, OrderUID, CustUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate, TimeStart, DateIn, ItemDiscountRate) values ('T2', 'S1', 'C1', 'VN1', 1.5, 3, 50, 100, '2024-03-05 13:30', '2024-03-05', 10)");
            DataRow r = db.Run("select TotalCost, TotalCharge, TotalDiscount, TotalProfit, Tech, EndDateTime, (select Labor from Service where UID = 'S1') as l, (select CostLabor from Service where UID = 'S1') as c from OrderTask where UID = 'T2'").Rows[0];
            // TotalCost uses scheduled hours, 1.5 × 50 = 75, and TotalCharge billed hours, 3 × 100
            // = 300.
            Assert.Equal(75m, r["TotalCost"]);
            Assert.Equal(300m, r["TotalCharge"]);
            // Discount is 10% of 300; profit is 300 − 75 = 225 without taking the discount off.
            Assert.Equal(30m, r["TotalDiscount"]);
            Assert.Equal(225m, r["TotalProfit"]);
            // A vendor tech's name comes from the Vendor row.
            Assert.Equal("Subco", r["Tech"]);
            // EndDateTime is TimeStart plus the scheduled hours: 13:30 + 1.5 h = 15:00.
            Assert.Equal(new DateTime(2024, 3, 5, 15, 0, 0), r["EndDateTime"]);
            // Labor is 2 × 80 + 300 = 460; CostLabor is 2 × 30 + 75 = 135.
            Assert.Equal(460m, r["l"]);
            Assert.Equal(135m, r["c"]);
            db.Run("update OrderTask set OrderUID = 'S2' where UID = 'T2' delete from OrderTask where UID = 'T1'");
            r = db.Run("select (select Labor from Service where UID = 'S1') as s1, (select Labor from Service where UID = 'S2') as s2, (select count(*) from OrderDetail) as d").Rows[0];
            // Moving T2 to S2 takes its 300 there, and deleting T1 leaves S1 at 0 with one detail
            // row left.
            Assert.Equal(0m, r["s1"]);
            Assert.Equal(300m, r["s2"]);
            Assert.Equal(1, r["d"]);
        }

        /// <summary>
        /// With updateAssigned, AutoPublishDispatch and the TechTime and InvBills link settings on,
        /// a task is published, flagged for both exports and moves its order's assignee to its
        /// tech.
        /// </summary>
        [Fact]
        public void OrderTaskFollowsAssigneePublishAndExportSettings()
        {
            using Db db = Make();
            db.Run(@"update Defaults set updateAssigned = 1, AutoPublishDispatch = 1
                update SMPLinkSetup set TechTime = 1, InvBills = 1
                insert into OrderTask (UID, OrderUID, TechUID, ScheduledHours, LaborCost, LaborRate, DateIn) values ('T1', 'S1', 'U1', 2, 30, 80, '2024-03-05')
                update OrderTask set TechUID = 'VN1' where UID = 'T1'");
            DataRow r = db.Run("select Publish, QBExport, QBBillExport, (select AssignedToUID from Service where UID = 'S1') as a from OrderTask").Rows[0];
            Assert.Equal(true, r["Publish"]);
            Assert.Equal(true, r["QBExport"]);
            Assert.Equal(true, r["QBBillExport"]);
            // Changing T1's tech to VN1 made VN1 the assignee of S1.
            Assert.Equal("VN1", r["a"]);
            // in one statement, only the task whose tech changed moves its order's assignee
            db.Run(@"insert into OrderTask (UID, OrderUID, TechUID, ScheduledHours, LaborCost, LaborRate, DateIn) values ('T2', 'S2', 'U1', 1, 30, 80, '2024-03-05')
                update Service set AssignedToUID = 'VN1' where UID = 'S2'
                update OrderTask set TechUID = 'U1', ScheduledHours = 3");
            // T1 changed from VN1 to U1 and moved S1's assignee; T2 already had U1, so S2 keeps
            // the VN1 set by hand although the same update also changed its hours.
            Assert.Equal(new object[] { "U1", "VN1" }, db.Run("select (select AssignedToUID from Service where UID = 'S1'), (select AssignedToUID from Service where UID = 'S2')").Rows[0].ItemArray);
        }

        /// <summary>
        /// Tasks on proposals, recurring orders and repair orders total their own documents.
        /// </summary>
        [Fact]
        public void ProposalRecurringAndRepairTasksTotalTheirDocuments()
        {
            using Db db = Make();
            db.Run(@"insert into Proposal (UID, CustUID, Name) values ('PR1', 'C1', 'Acme')
                insert into Recurring (UID, CustUID, CustName) values ('RC1', 'C1', 'Acme')
                insert into ROOrder (UID, CustUID, CustName) values ('RO1', 'C1', 'Acme')
                GO
                insert into PropTask (UID, OrderUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate) values ('PT1', 'PR1', 'U1', 2, 2, 30, 80), ('PT2', 'PR1', 'U1', 1, 1, 30, 80)
                insert into RecurTask (UID, OrderUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate) values ('RT1', 'RC1', 'U1', 2, 2, 30, 80), ('RT2', 'RC1', 'U1', 1, 1, 30, 80)
                insert into ROTask (UID, OrderUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate) values ('OT1', 'RO1', 'U1', 2, 2, 30, 80), ('OT2', 'RO1', 'U1', 1, 1, 30, 80)");
            DataRow r = db.Run("select (select Labor from Proposal) as p, (select CostLabor from Recurring) as rc, (select TotalCharge from ROTask where UID = 'OT1') as ro, (select count(*) from PropDetail) + (select count(*) from RecurDetail) + (select count(*) from RODetail) as d").Rows[0];
            // Proposal Labor is 2 × 80 + 1 × 80 = 240; Recurring CostLabor is 2 × 30 + 1 × 30 =
            // 90; OT1 charges 2 × 80 = 160.
            Assert.Equal(240m, r["p"]);
            Assert.Equal(90m, r["rc"]);
            Assert.Equal(160m, r["ro"]);
            Assert.Equal(6, r["d"]);
            db.Run("update PropTask set BillHours = 3 where UID = 'PT1' delete from PropTask where UID = 'PT2' delete from RecurTask where UID = 'RT2' delete from ROTask where UID = 'OT2'");
            r = db.Run("select (select Labor from Proposal) as p, (select CostLabor from Recurring) as rc, (select count(*) from PropDetail) + (select count(*) from RecurDetail) + (select count(*) from RODetail) as d").Rows[0];
            // PT1 now bills 3 × 80 = 240 with PT2 gone, so Labor stays 240; Recurring cost drops
            // to RT1's 60.
            Assert.Equal(240m, r["p"]);
            Assert.Equal(60m, r["rc"]);
            Assert.Equal(3, r["d"]);
        }

        /// <summary>
        /// Time entries cost their own hours, fall back to the tech's wage, roll up into their task
        /// and are logged in tdAudit.
        /// </summary>
        [Fact]
        public void TaskDetailEntriesCostTheirTaskAndAreAudited()
        {
            using Db db = Make();
            // TD1 runs 09:00 to 10:45 at cost 40 and rate 80 plus an expense of 10; TD2 runs one
            // hour with no cost given.
            db.Run(@"insert into OrderTask (UID, OrderUID, TechUID, ScheduledHours, BillHours, LaborCost, LaborRate, DateIn) values ('T1', 'S1', 'U1', 2, 2, 30, 80, '2024-03-05')
                GO
                insert into TaskDetail (UID, TaskUID, TechUID, EditUID, Start, Stopped, LaborCost, LaborRate, ExpenseAmt) values ('TD1', 'T1', 'U1', 'U1', '2024-03-05 09:00', '2024-03-05 10:45', 40, 80, 10)
                insert into TaskDetail (UID, TaskUID, TechUID, EditUID, Start, Stopped, LaborRate) values ('TD2', 'T1', 'U1', 'U1', '2024-03-05 11:00', '2024-03-05 12:00', 80)");
            DataRow r = db.Run("select TotalTime, TotalCost, TotalRate, (select LaborCost from TaskDetail where UID = 'TD2') as wage, (select ActualLabor from OrderTask) as al, (select TotalCost from OrderTask) as tc, (select AvgLaborCost from OrderTask) as avg from TaskDetail where UID = 'TD1'").Rows[0];
            // 1.75 hours × 40 = 70 plus the expense 10 is 80; the rate side is 1.75 × 80 = 140.
            Assert.Equal(1.75m, r["TotalTime"]);
            Assert.Equal(80m, r["TotalCost"]);
            Assert.Equal(140m, r["TotalRate"]);
            // TD2 without a LaborCost takes U1's 30.
            Assert.Equal(30m, r["wage"]);
            // ActualLabor 1.75 + 1 = 2.75 and TotalCost 80 + 30 = 110 replace the task's own 2 ×
            // 30.
            Assert.Equal(2.75m, r["al"]);
            Assert.Equal(110m, r["tc"]);
            // AvgLaborCost is the plain mean of the entries' costs, (40 + 30) / 2 = 35, not
            // weighted by hours.
            Assert.Equal(35m, r["avg"]);
            db.Run("update TaskDetail set IsApproved = 1 where UID = 'TD1' delete from TaskDetail where UID = 'TD2'");
            r = db.Run("select ApprovedByUID, (select TotalCost from OrderTask) as tc, (select count(*) from tdAudit where Activity = 'Record Deleted') as del, (select count(*) from tdAudit where Activity = 'Record Modified') as md from TaskDetail").Rows[0];
            // Approving TD1 records U1 as approver.
            Assert.Equal("U1", r["ApprovedByUID"]);
            // With TD2 deleted the task's cost falls back to TD1's 80; the audit holds one delete
            // and the one change from the approval.
            Assert.Equal(80m, r["tc"]);
            Assert.Equal(1, r["del"]);
            Assert.Equal(1, r["md"]);
        }

        /// <summary>
        /// Time entries posted to an order rather than a task create one task per tech and service
        /// item and link to it.
        /// </summary>
        [Fact]
        public void TaskDetailForAnOrderMakesOneTaskPerTechAndServiceItem()
        {
            using Db db = Make();
            // Both entries are for U1 and SI1 on S1, 1.5 and 1 hours long, and carry no TaskUID.
            db.Run(@"insert into TaskDetail (UID, MasterUID, TechUID, EditUID, ServiceItemUID, Start, Stopped, ActivityDate) values ('TD1', 'S1', 'U1', 'U1', 'SI1', '2024-03-06 08:00', '2024-03-06 09:30', '2024-03-06')
                GO
                insert into TaskDetail (UID, MasterUID, TechUID, EditUID, ServiceItemUID, Start, Stopped, ActivityDate) values ('TD2', 'S1', 'U1', 'U1', 'SI1', '2024-03-06 10:00', '2024-03-06 11:00', '2024-03-06')");
            DataRow r = db.Run("select count(*) as n, min(OrderNumber) as num, min(LaborCost) as cost, min(LaborRate) as rate, min(ActualLabor) as al, (select count(distinct TaskUID) from TaskDetail) as links from OrderTask").Rows[0];
            // Both entries share the one new task, which takes S1's number 1001.
            Assert.Equal(1, r["n"]);
            Assert.Equal(1001, r["num"]);
            // Cost 25 and rate 70 come from the service item, not from U1's 30 and 80; ActualLabor
            // is 1.5 + 1 = 2.5.
            Assert.Equal(25m, r["cost"]);
            Assert.Equal(70m, r["rate"]);
            Assert.Equal(2.5m, r["al"]);
            Assert.Equal(1, r["links"]);
            // entries for a proposal and for another order in one statement each get a task of their own
            db.Run(@"insert into Proposal (UID, CustUID, Name, OrderNumber) values ('PR1', 'C1', 'Acme', 501)
                insert into TaskDetail (UID, MasterUID, EditUID, Start, Stopped, ActivityDate) values ('TD3', 'PR1', 'U1', '2024-03-07 08:00', '2024-03-07 09:00', '2024-03-07'),
                    ('TD4', 'S2', 'U1', '2024-03-07 10:00', '2024-03-07 12:00', '2024-03-07')");
            // TD3 names proposal PR1 and TD4 order S2 in the same insert; each gets a task in its
            // own table with its document's number.
            Assert.Equal(new object[] { 501, 1002 }, db.Run("select (select OrderNumber from PropTask) as p, (select OrderNumber from OrderTask where OrderUID = 'S2') as o").Rows[0].ItemArray);
        }

        /// <summary>
        /// Billed hours come from billable time rounded to BillIncrement minutes, with HourRounding
        /// choosing the direction.
        /// </summary>
        [Fact]
        public void BillHoursRoundToTheBillIncrement()
        {
            using Db db = Make();
            // The entry runs 09:00 to 11:18, 138 minutes, on a task whose bill status B2 has
            // BillType 2.
            db.Run(@"update Defaults set BillIncrement = 15, HourRounding = 0
                insert into BillStat (UID, Name, BillType) values ('B2', 'Actual', 2)
                insert into OrderTask (UID, OrderUID, TechUID, BillStatusUID, LaborCost, LaborRate, DateIn) values ('T1', 'S1', 'U1', 'B2', 30, 100, '2024-03-05')
                GO
                insert into TaskDetail (UID, TaskUID, TechUID, EditUID, Start, Stopped, IsBillable) values ('TD1', 'T1', 'U1', 'U1', '2024-03-05 09:00', '2024-03-05 11:18', 1)");
            // With HourRounding 0 the 138 minutes round up to 150, 2.5 hours.
            Assert.Equal(2.5m, db.Value("select BillHours from OrderTask"));
            db.Run("update Defaults set HourRounding = 1 declare @ok bit exec dbo.CalcOrderLaborTotals 'OrderTask', 'T1', @ok output");
            // With HourRounding 1 and a recalculation they become 135 minutes, 2.25 hours.
            Assert.Equal(2.25m, db.Value("select BillHours from OrderTask"));
        }

        /// <summary>
        /// As with materials, clearing the category's Labor flag does not reprice the task until
        /// CalcOrderLaborTotals runs.
        /// </summary>
        [Fact]
        public void CalcOrderLaborTotalsRecalculatesATask()
        {
            using Db db = Make();
            db.Run(@"insert into SLACategory (UID, Name, Materials, Labor) values ('SLA1', 'Covered', 1, 1)
                insert into OrderTask (UID, OrderUID, TechUID, SLACatUID, ScheduledHours, BillHours, LaborCost, LaborRate) values ('T1', 'S1', 'U1', 'SLA1', 2, 2, 30, 80)
                update SLACategory set Labor = 0");
            // Still 2 × 80 = 160.
            Assert.Equal(160m, db.Value("select TotalCharge from OrderTask"));
            DataRow r = db.Run(@"declare @a bit, @b bit
                exec dbo.CalcOrderLaborTotals 'OrderTask', 'T1', @a output
                exec dbo.CalcOrderLaborTotals 'OrderTask', 'NOPE', @b output
                select @a as a, @b as b, (select TotalCharge from OrderTask) as t, (select Labor from Service where UID = 'S1') as l").Rows[0];
            // True for T1, false for the unknown NOPE; the task and its order then charge 0.
            Assert.Equal(true, r["a"]);
            Assert.Equal(false, r["b"]);
            Assert.Equal(0m, r["t"]);
            Assert.Equal(0m, r["l"]);
        }

        /// <summary>
        /// getLCost takes the tech's cost, a payroll wage when a payroll id is given, or for a
        /// vendor tech its rate or the service item cost.
        /// </summary>
        [Fact]
        public void GetLCostFollowsWageServiceItemAndOverride()
        {
            using Db db = Make();
            db.Run("insert into PayWages (PayrollUID, TechUID, WageAmount) values ('PW1', 'U1', 35)");
            const string q = @"declare @a decimal(18,4), @b decimal(18,4), @c decimal(18,4), @d decimal(18,4), @e decimal(18,4), @f decimal(18,4)
                exec dbo.getLCost 'U1', '', '', @a output
                exec dbo.getLCost 'U1', 'SI1', '', @b output
                exec dbo.getLCost 'U1', '', 'PW1', @c output
                exec dbo.getLCost 'VN1', '', '', @d output
                exec dbo.getLCost 'VN1', 'SI1', '', @e output
                exec dbo.getLCost 'NOPE', '', '', @f output
                select @a as a, @b as b, @c as c, @d as d, @e as e, @f as f";
            DataRow r = db.Run(q).Rows[0];
            // U1's LaborCost 30.
            Assert.Equal(30m, r["a"]);
            Assert.Equal(30m, r["b"]);   // employees keep their cost without LaborCostOverride
            // PW1 pays U1 35.
            Assert.Equal(35m, r["c"]);
            // VN1 has only a LaborRate of 50, and that is its cost.
            Assert.Equal(50m, r["d"]);
            Assert.Equal(25m, r["e"]);   // contractors take the service item cost
            // An unknown tech costs 0.
            Assert.Equal(0m, r["f"]);
            db.Run("update Defaults set LaborCostOverride = 1");
            // With LaborCostOverride set, the service item's 25 applies to employees too.
            Assert.Equal(25m, db.Run(q).Rows[0]["b"]);
        }

        /// <summary>
        /// getLRate chooses among the customer's rate, a price book entry, the service item retail
        /// and the tech's rate.
        /// </summary>
        [Fact]
        public void GetLRateFollowsPriceBookServiceItemAndCustomerRates()
        {
            using Db db = Make();
            // PB1 has an entry of 66 for SI1 and 77 under the id 'Labor'.
            db.Run(@"insert into PriceBook (UID, Name, pbType, BaseCost, pbPct) values ('PB1', 'Gold', 0, 0, 0)
                insert into pbDetail (PriceBookUID, ItemUID, Price) values ('PB1', 'SI1', 66), ('PB1', 'Labor', 77)");
            DataRow r = db.Run(@"declare @a decimal(18,4), @b decimal(18,4), @c decimal(18,4), @d decimal(18,4), @e decimal(18,4), @f decimal(18,4)
                exec dbo.getLRate 'U1', '', '', 'C1', 30, '', @a output
                exec dbo.getLRate 'U1', 'SI1', '', 'C1', 30, '', @b output
                exec dbo.getLRate 'U1', 'SI1', '', 'C1', 30, 'PB1', @c output
                exec dbo.getLRate 'U1', '', '', 'C1', 30, 'PB1', @d output
                exec dbo.getLRate 'U1', 'SI1', '', 'C2', 30, 'PB1', @e output
                exec dbo.getLRate 'VN1', '', '', '', 30, '', @f output
                select @a as a, @b as b, @c as c, @d as d, @e as e, @f as f").Rows[0];
            // U1's own 80; C1's 95 is not used since its UseCustRates is 0.
            Assert.Equal(80m, r["a"]);
            // SI1's retail 70 wins over the tech rate.
            Assert.Equal(70m, r["b"]);
            // PB1's entry of 66 for SI1 wins over the retail.
            Assert.Equal(66m, r["c"]);
            // Without a service item the price book's Labor entry, 77, applies.
            Assert.Equal(77m, r["d"]);
            // C2 has UseCustRates set, so its 120 wins over both the price book and the service
            // item.
            Assert.Equal(120m, r["e"]);
            // VN1's rate 50.
            Assert.Equal(50m, r["f"]);
        }

        // ---- OrderService.cs ----

        [Fact]
        public void ServiceLinesTotalTheirDocuments()
        {
            using Db db = Make();
            db.Run(@"insert into Proposal (UID, CustUID, Name) values ('PR1', 'C1', 'Acme')
                insert into Recurring (UID, CustUID, CustName) values ('RC1', 'C1', 'Acme')");
            // Adds two of SI1 to an order, a proposal and a recurring order through
            // addItemToOrder.
            foreach (string order in new[] { "S1", "PR1", "RC1" })
                Assert.Equal(0, db.Run(string.Format(AddLine, "SI1", order, 2)).Rows[0]["r"]);
            DataRow r = db.Run(@"select TotalRetail, TotalProfit, (select TotalPrice from OrderDetail where ItemTypeCode = 2 and DetailUID = OrderServices.UID) as d, (select Total from Service where UID = 'S1') as t,
                (select Service from Proposal) as p, (select Service from Recurring) as rc from OrderServices").Rows[0];
            // 2 × 70 = 140 retail and 140 − 2 × 25 = 90 profit; the line's OrderDetail row, the
            // order's Total and each document's Service all read the same 140.
            Assert.Equal(140m, r["TotalRetail"]);
            Assert.Equal(90m, r["TotalProfit"]);
            Assert.Equal(140m, r["d"]);
            Assert.Equal(140m, r["t"]);
            Assert.Equal(140m, r["p"]);
            Assert.Equal(140m, r["rc"]);
            db.Run("update OrderServices set Quantity = 3 update PropServices set Quantity = 3");
            r = db.Run("select (select Service from Service where UID = 'S1') as s, (select TotalPrice from OrderDetail) as d, (select Service from Proposal) as p").Rows[0];
            // 3 × 70 = 210 on the order, its detail row and the proposal.
            Assert.Equal(210m, r["s"]);
            Assert.Equal(210m, r["d"]);
            Assert.Equal(210m, r["p"]);
            db.Run("delete from OrderServices delete from RecurServices");
            r = db.Run("select (select Total from Service where UID = 'S1') as t, (select Service from Recurring) as rc, (select count(*) from OrderDetail) + (select count(*) from RecurDetail) as d").Rows[0];
            // Deleting the lines zeroes the order and the recurring order and removes their detail
            // rows.
            Assert.Equal(0m, r["t"]);
            Assert.Equal(0m, r["rc"]);
            Assert.Equal(0, r["d"]);
        }

        /// <summary>
        /// InitializeSLA with a category whose Services flag is 0 reprices the order's service
        /// lines to no charge while keeping their cost.
        /// </summary>
        [Fact]
        public void ServiceLinesUnderAnSlaThatCoversServicesChargeNothing()
        {
            using Db db = Make();
            db.Run(@"insert into SLACategory (UID, Name, Materials, Labor, Services) values ('SLA1', 'Covered', 1, 1, 0)
                insert into OrderServices (UID, OrderUID, ServiceName, Quantity, Cost, Retail) values ('OS1', 'S1', 'Tuneup', 2, 25, 70)");
            // Before the SLA the order has 2 × 70 = 140.
            Assert.Equal(140m, db.Value("select Service from Service where UID = 'S1'"));
            DataRow r = db.Run(@"exec dbo.InitializeSLA 'SLA1', 'S1'
                select TotalRetail, TotalCost, (select TotalPrice from OrderDetail) as d, (select Service from Service where UID = 'S1') as s, (select CostService from Service where UID = 'S1') as c from OrderServices").Rows[0];
            // Retail 0 and cost still 2 × 25 = 50, in the line, its detail row, and the order's
            // Service and CostService.
            Assert.Equal(0m, r["TotalRetail"]);
            Assert.Equal(50m, r["TotalCost"]);
            Assert.Equal(0m, r["d"]);
            Assert.Equal(0m, r["s"]);
            Assert.Equal(50m, r["c"]);
        }

        // ---- AddItem.cs ----

        [Fact]
        public void AddItemToOrderAddsAStockLineWithHoldAndLabor()
        {
            using Db db = Make();
            // Adds 3 gadgets to S1, whose customer C1 has price level 2.
            DataRow r = db.Run(string.Format(AddLine, "I2", "S1", 3)).Rows[0];
            Assert.Equal(0, r["r"]);
            Assert.Equal("OK", r["e"]);
            DataRow m = db.Run("select Quantity, PriceLevel, Retail, TotalRetail, EditUID, (select Quantity from CustEquip where MatUID = OrderMat.UID) as held, (select ScheduledHours from OrderTask) as hrs, (select Materials from Service where UID = 'S1') as mat from OrderMat where UID = '" + r["l"] + "'").Rows[0];
            Assert.Equal(3m, m["Quantity"]);
            // Level 2 gives Retail2, 8, and 3 × 8 = 24.
            Assert.Equal(2, m["PriceLevel"]);
            Assert.Equal(8m, m["Retail"]);
            Assert.Equal(24m, m["TotalRetail"]);
            // EditUID is the user passed to addItemToOrder.
            Assert.Equal("U1", m["EditUID"]);
            // A link holds all 3.
            Assert.Equal(3m, m["held"]);
            // A labor task is added for 3 × 1.5 LaborHours = 4.5 hours.
            Assert.Equal(4.5m, m["hrs"]);
            Assert.Equal(24m, m["mat"]);
        }

        /// <summary>
        /// Quantity 0 becomes 1; a negative quantity, an unknown item or order, and the invoice
        /// INV7 are refused with their codes and add nothing.
        /// </summary>
        [Fact]
        public void AddItemToOrderChecksQuantityItemAndOrder()
        {
            using Db db = Make();
            db.Run("insert into Invoice (UID, CustUID, InvoiceNumber, InvoiceTypeCode) values ('INV7', 'C1', 901, 7)");
            DataRow r = db.Run(string.Format(AddLine, "I1", "S1", 0)).Rows[0];
            Assert.Equal(0, r["r"]);
            // A quantity of 0 still adds a line of 1.
            Assert.Equal(1m, db.Value("select Quantity from OrderMat where UID = '" + r["l"] + "'"));
            // -11 for quantity -1, -2 for an unknown item, -1 for an unknown order and -10 for
            // INV7 with InvoiceTypeCode 7.
            Assert.Equal(-11, db.Run(string.Format(AddLine, "I1", "S1", -1)).Rows[0]["r"]);
            Assert.Equal(-2, db.Run(string.Format(AddLine, "NOPE", "S1", 1)).Rows[0]["r"]);
            Assert.Equal(-1, db.Run(string.Format(AddLine, "I1", "NOPE", 1)).Rows[0]["r"]);
            Assert.Equal(-10, db.Run(string.Format(AddLine, "I1", "INV7", 1)).Rows[0]["r"]);
            // Only the first line was added.
            Assert.Equal(1, db.Value("select count(*) from OrderMat"));
        }

        /// <summary>
        /// Adds two of each kind to S1: vendor item, breakout package, generated package, service
        /// item, tech, subcontractor and serialized stock.
        /// </summary>
        [Fact]
        public void AddItemToOrderAddsEachKindOfEntry()
        {
            using Db db = Make();
            // MD3 is one I1 with serial SN77; PK2 is a grouped package with Generate set holding 3
            // gadgets; I1 gets a markup of 25 on level 1.
            db.Run(@"insert into MatDetail (UID, ItemUID, LocationUID, Available, Quantity, ItemCost, SerialNumber) values ('MD3', 'I1', 'L1', 1, 1, 12, 'SN77')
                insert into Package (UID, Name, AsGroup, Generate, IsActive) values ('PK2', 'Built kit', 1, 1, 1)
                insert into PackItem (UID, PackUID, ItemUID, Quantity) values ('PI2', 'PK2', 'I2', 3)
                update Inventory set USEMARKUP1 = 1, MARKUP1 = 25 where UID = 'I1'");
            foreach (string item in new[] { "V1", "PK1", "PK2", "SI1", "U1", "VN1", "MD3" })
                Assert.Equal(0, db.Run(string.Format(AddLine, item, "S1", 2)).Rows[0]["r"]);
            DataRow r = db.Run(@"select (select Cost from OrderMat where VItemUID = 'V1') as vc, (select ItemDesc from OrderMat where VItemUID = 'V1') as vd,
                (select Markup from OrderMat where VItemUID = 'V1') as mk,
                (select IsBreakOut from OrderMat where ItemUID = 'PK1') as pk, (select Quantity from OrderMat where ItemUID = 'I1' and PackDetail <> '') as child,
                (select TotalRetail from OrderMat where ItemUID = 'PK2') as built,
                (select Quantity from OrderServices) as svc, (select count(*) from OrderTask where TechUID = 'U1') as techs, (select min(LaborCost) from OrderTask where TechUID = 'VN1') as sub,
                (select Quantity from OrderMat a where exists (select * from CustEquip b where b.MatUID = a.UID and b.MatDetailUID = 'MD3')) as serial").Rows[0];
            // The vendor line takes V1's cost and description, and the markup of its item I1.
            Assert.Equal(7m, r["vc"]);
            Assert.Equal("vendor widget", r["vd"]);
            Assert.Equal(25m, r["mk"]);
            // PK1 has BREAKDOWN set, so its line is a breakout and its child I1 line holds 2
            // packages × 2 widgets = 4.
            Assert.Equal(true, r["pk"]);
            Assert.Equal(4m, r["child"]);
            Assert.Equal(54m, r["built"]);   // generated price: 3 gadgets at 9, twice
            Assert.Equal(2m, r["svc"]);
            Assert.Equal(2, r["techs"]);
            // The subcontractor task costs VN1's 50.
            Assert.Equal(50m, r["sub"]);
            // A serialized MatDetail gives a line of 1 although 2 were asked.
            Assert.Equal(1m, r["serial"]);
        }

        /// <summary>
        /// Adding to a proposal, recurring order or repair order writes to that kind's own material
        /// and task tables.
        /// </summary>
        [Fact]
        public void AddItemToOrderUsesTheTablesOfEachOrderKind()
        {
            using Db db = Make();
            db.Run(@"insert into Proposal (UID, CustUID, Name) values ('PR1', 'C1', 'Acme')
                insert into Recurring (UID, CustUID, CustName) values ('RC1', 'C1', 'Acme')
                insert into ROOrder (UID, CustUID, CustName) values ('RO1', 'C1', 'Acme')");
            foreach (string order in new[] { "PR1", "RC1", "RO1" })
                Assert.Equal(0, db.Run(string.Format(AddLine, "I2", order, 2)).Rows[0]["r"]);
            DataRow r = db.Run(@"select (select CustName from PropMat) as pn, (select ScheduledHours from PropTask) as ph, (select TotalRetail from RecurMat) as rr,
                (select ScheduledHours from RecurTask) as rh, (select Frequency from ROMat) as rf, (select count(*) from ROTask where NextDate is not null) as rt").Rows[0];
            // CustName comes from the proposal's customer C1.
            Assert.Equal("Acme", r["pn"]);
            // Each task gets 2 × 1.5 = 3 hours.
            Assert.Equal(3m, r["ph"]);
            // 2 × Retail2 8 = 16.
            Assert.Equal(16m, r["rr"]);
            Assert.Equal(3m, r["rh"]);
            // Repair order lines start with the frequency 'Months', and their task gets a
            // NextDate.
            Assert.Equal("Months", r["rf"]);
            Assert.Equal(1, r["rt"]);
        }

        /// <summary>
        /// With techCompliance on, a tech lacking a passed required certificate is refused with -10
        /// and a message naming both; once the certificate is passed the tech is added.
        /// </summary>
        [Fact]
        public void AddItemToOrderChecksTechCertificates()
        {
            using Db db = Make();
            db.Run(@"update Defaults set techCompliance = 1
                insert into Certificates (UID, Name, IsActive, IsRequired) values ('CRT1', 'Gas license', 1, 1)");
            DataRow r = db.Run(string.Format(AddLine, "U1", "S1", 1)).Rows[0];
            Assert.Equal(-10, r["r"]);
            Assert.Equal("Tom compliance failed for Gas license", r["e"]);
            db.Run("insert into techCert (UserUID, CertUID, Passed) values ('U1', 'CRT1', 1)");
            Assert.Equal(0, db.Run(string.Format(AddLine, "U1", "S1", 1)).Rows[0]["r"]);
            // Only the second, passing attempt made a task.
            Assert.Equal(1, db.Value("select count(*) from OrderTask"));
        }

        /// <summary>
        /// r is the number of matches, e the UID of a single match or a message, and t a type code
        /// for the match.
        /// </summary>
        const string Find = "declare @r int, @e varchar(200), @t int exec dbo.findTheItem '{0}', @r output, @e output, @t output select @r as r, @e as e, @t as t";

        /// <summary>
        /// Each search string matches one record; the tuples list the UID and type code expected
        /// for each kind.
        /// </summary>
        [Fact]
        public void FindTheItemReturnsTheOnlyMatch()
        {
            using Db db = Make();
            // a user who is no tech, stored ahead of the tech (the update moves U1's row behind it)
            db.Run("insert into SMPUser (UID, Name, empID, IsActive, IsTech, HideOnLabor) values ('A0', 'Tomas Admin', 'E10', 1, 0, 0) update SMPUser set City = 'X' where UID = 'U1'");
            // 'Tom' and 'E1' also match A0's name and empID E10, but A0 is no tech, so U1 is still
            // the only match.
            foreach ((string s, string uid, int type) in new[] { ("Gadg", "I2", 15), ("VP-", "V1", 56), ("Kit", "PK1", 16), ("Tom", "U1", 32), ("E1", "U1", 32), ("Subc", "VN1", 18), ("Tune", "SI1", 17) })
            {
                DataRow r = db.Run(string.Format(Find, s)).Rows[0];
                Assert.Equal(1, r["r"]);
                Assert.Equal(uid, r["e"]);
                Assert.Equal(type, r["t"]);
            }
        }

        /// <summary>
        /// Several matches give their count, a message and type 0; no match gives 0; an empty
        /// string gives -1.
        /// </summary>
        [Fact]
        public void FindTheItemCountsMultipleNoneAndEmpty()
        {
            using Db db = Make();
            // The serial T-1 adds one more match for 'T'.
            db.Run("insert into MatDetail (UID, ItemUID, Available, Quantity, SerialNumber) values ('MD3', 'I1', 1, 1, 'T-1')");
            DataRow r = db.Run(string.Format(Find, "T")).Rows[0];
            Assert.Equal(3, r["r"]);
            Assert.Equal("Multiple Items found", r["e"]);
            Assert.Equal(0, r["t"]);
            Assert.Equal(0, db.Run(string.Format(Find, "zzz")).Rows[0]["r"]);
            r = db.Run(string.Format(Find, "")).Rows[0];
            Assert.Equal(-1, r["r"]);
            Assert.Equal("Empty search string", r["e"]);
        }

        /// <summary>
        /// findAndAdd adds a line of 1 for a single match and otherwise returns the match count and
        /// adds nothing.
        /// </summary>
        [Fact]
        public void FindAndAddAddsOnlyASingleMatch()
        {
            using Db db = Make();
            const string q = "declare @r int, @e varchar(200), @l varchar(400) exec dbo.findAndAdd '{0}', 'S1', 'U1', @r output, @e output, @l output, '' select @r as r, @e as e, @l as l";
            DataRow r = db.Run(string.Format(q, "Gadg")).Rows[0];
            Assert.Equal(0, r["r"]);
            Assert.Equal("I2", db.Value("select ItemUID from OrderMat where UID = '" + r["l"] + "'"));
            Assert.Equal(1m, db.Value("select Quantity from OrderMat"));
            // Without the serial T-1, 'T' matches two records here; 2 is returned and OrderMat
            // still has its one line.
            Assert.Equal(2, db.Run(string.Format(q, "T")).Rows[0]["r"]);
            Assert.Equal(1, db.Value("select count(*) from OrderMat"));
        }

        /// <summary>
        /// initOrder copies a customer or lead into an order, proposal or invoice, and reports
        /// unknown customers and orders.
        /// </summary>
        [Fact]
        public void InitOrderFillsAnOrderFromItsCustomer()
        {
            using Db db = Make();
            // Default terms are T30 and invoices default to export and printing; S3 has empty
            // terms, S4 its own T10, and LD1 is a lead, not a customer.
            db.Run(@"update CustDefaults set TermUID = 'T30', Terms = 'Net 30'
                update Defaults set dExportInvoice = 1, DefPrint = 1
                insert into Sales (UID, Company, Name) values ('LD1', 'Lead Co', 'Larry')
                insert into Service (UID, OrderNumber, TermUID) values ('S3', 1003, ''), ('S4', 1004, 'T10')
                insert into Proposal (UID) values ('PR1')
                insert into Invoice (UID, InvoiceNumber) values ('INV1', 900)");
            // @m is shared by the first five calls, so it ends with the message of the
            // unknown-customer call; @n belongs to the unknown-order call alone.
            DataRow r = db.Run(@"declare @a int, @b int, @c int, @d int, @e int, @f int, @m varchar(100), @n varchar(100)
                exec dbo.initOrder 'S3', 'C1', @a output, @m output
                exec dbo.initOrder 'S4', 'C1', @b output, @m output
                exec dbo.initOrder 'PR1', 'LD1', @c output, @m output
                exec dbo.initOrder 'INV1', 'C1', @d output, @m output
                exec dbo.initOrder 'S3', 'NOPE', @e output, @m output
                exec dbo.initOrder 'NOPE', 'C1', @f output, @n output
                select @a + @b + @c + @d as ok, @e as e, @m as m, @f as f, @n as n").Rows[0];
            // The four good calls return 0 each.
            Assert.Equal(0, r["ok"]);
            Assert.Equal(-1, r["e"]);
            Assert.Equal("Customer not found", r["m"]);
            Assert.Equal(-2, r["f"]);
            Assert.Equal("Order record not found", r["n"]);
            DataTable s = db.Run("select UID, CustUID, CustName, TermUID, TaxExempt from Service where UID in ('S3', 'S4') order by UID");
            Assert.Equal("C1", s.Rows[0]["CustUID"]);
            Assert.Equal("Acme", s.Rows[0]["CustName"]);
            // S3's empty TermUID took the default T30, C1's QBNonTaxed made it tax exempt, and the
            // later failed call left S3 unchanged.
            Assert.Equal("T30", s.Rows[0]["TermUID"]);
            Assert.Equal(true, s.Rows[0]["TaxExempt"]);
            // S4 kept its own T10.
            Assert.Equal("T10", s.Rows[1]["TermUID"]);
            r = db.Run("select (select Name from Proposal) as p, (select CustUID from Proposal) as pc, (select QBExport from Invoice) as q, (select ToBePrinted from Invoice) as tp").Rows[0];
            // The proposal takes the lead's Company and UID.
            Assert.Equal("Lead Co", r["p"]);
            Assert.Equal("LD1", r["pc"]);
            // The invoice takes QBExport and ToBePrinted from dExportInvoice and DefPrint.
            Assert.Equal(true, r["q"]);
            Assert.Equal(true, r["tp"]);
        }
    }
}
