/*
 * Drives the inventory procedures and triggers with T-SQL batches, each against the test's own
 * database copy, then reads rows back to assert quantities, totals, names and log entries. Most
 * tests start from Items and build stock with Add, concatenating everything into one batch that
 * Db.Run fails on any error. Where seed rows must be stored exactly as written, a test disables a
 * table's triggers around those inserts and re-enables them before the step under test. Decimal
 * columns are compared with decimal literals such as 8m, because Assert.Equal against a boxed
 * column value needs the exact type.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/Inventory.cs: stock, detail and vendor triggers and procedures, through T-SQL.</summary>
    public class InventoryTests
    {
        /// <summary>
        /// L1 "Main" and L2 "Van" are locations; I1 costs 5, retails 9 and defaults to L1, while I2
        /// costs 7, retails 12 and defaults to L2. Many expected numbers and names below are
        /// derived from these values.
        /// </summary>
        const string Items = @"insert into Location (UID, Name, IsActive) values ('L1', 'Main', 1), ('L2', 'Van', 1)
            insert into Inventory (UID, Name, Number, Cost, Retail1, DefaultLocationUID) values ('I1', 'Widget', 'W-1', 5, 9, 'L1'), ('I2', 'Gadget', 'G-1', 7, 12, 'L2')
            ";

        /// <summary>AddToInventory of qty units of an item at a location, creating its stock records.</summary>
        static string Add(string item, string location, decimal qty)
        {
            // Ends in a newline so that several calls can be concatenated into one batch. The
            // value after qty is the unit cost, as AddToInventoryReceivesStockAndPricesTheItem
            // shows with 8 becoming Cost. qty is formatted with the current culture, so the tests
            // pass whole numbers only.
            return "exec dbo.AddToInventory '" + item + "', '', '" + location + "', '', 0, " + qty + ", 5, 1, '', 1, '', '', '', '', '', '', '', '', '', 0\n";
        }

        [Fact]
        public void InventoryWriteRecomputesTotalsAndCodeNames()
        {
            using Db db = new Db();
            // 6 + 2 units are added, and then Quantity is written as 0. The expected 8 shows that
            // the stored total is recomputed from stock. SumCost 40 = 8 × 5 and SumRetail 72 = 8 ×
            // 9, while Vendor and DefaultLocation come from the names of V1 and L1.
            db.Run(Items + Add("I1", "L1", 6) + Add("I1", "L1", 2)
                + "insert into Vendor (UID, Name) values ('V1', 'Acme') update Inventory set Quantity = 0, VendorUID = 'V1' where UID = 'I1'");
            DataTable t = db.Run("select Quantity, Available, SumCost, SumRetail, Vendor, DefaultLocation from Inventory where UID = 'I1'");
            Assert.Equal(8m, t.Rows[0]["Quantity"]);
            Assert.Equal(8m, t.Rows[0]["Available"]);
            Assert.Equal(40m, t.Rows[0]["SumCost"]);
            Assert.Equal(72m, t.Rows[0]["SumRetail"]);
            Assert.Equal("Acme", t.Rows[0]["Vendor"]);
            Assert.Equal("Main", t.Rows[0]["DefaultLocation"]);
        }

        [Fact]
        public void InventoryDeleteRemovesDetailsAndUnlinksStock()
        {
            using Db db = new Db();
            // After I1 is deleted, only I1's detail rows should go and I2's should stay; I1's
            // MatDetail row remains with an empty InvenDUID.
            db.Run(Items + Add("I1", "L1", 4) + Add("I2", "L2", 1) + "delete from Inventory where UID = 'I1'");
            Assert.Equal(0, db.Value("select count(*) from InvenDetail where ItemUID = 'I1'"));
            Assert.Equal(1, db.Value("select count(*) from InvenDetail where ItemUID = 'I2'"));
            Assert.Equal("", db.Value("select InvenDUID from MatDetail where ItemUID = 'I1'"));
        }

        [Fact]
        public void SnapshotsAreTakenDailyPerItemAndDetail()
        {
            using Db db = new Db();
            // SnapShots is switched on before stock is added, and then the cost changes from 5 to
            // 6. Ordering by InvenDetailUID puts the item row, whose UID is empty, first. That row
            // carries the new cost 6, while the detail row keeps Quantity 10 and SumCost 50 = 10 ×
            // 5.
            db.Run(Items + "update Defaults set SnapShots = 1\n" + Add("I1", "L1", 10) + "update Inventory set Cost = 6 where UID = 'I1'");
            DataTable t = db.Run("select InvenDetailUID, Quantity, Cost, SumCost from InvenSnap where ItemUID = 'I1' order by InvenDetailUID");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("", t.Rows[0]["InvenDetailUID"]);
            Assert.Equal(6m, t.Rows[0]["Cost"]);
            Assert.Equal(10m, t.Rows[1]["Quantity"]);
            Assert.Equal(50m, t.Rows[1]["SumCost"]);
        }

        [Fact]
        public void VendItemStoresVendorZoneAndSystemNames()
        {
            using Db db = new Db();
            // VI2 has no zone, so only its vendor name is checked.
            db.Run(Items + @"insert into Vendor (UID, Name) values ('V1', 'Acme'), ('V2', 'Bolt')
                insert into Zones (UID, Name) values ('Z1', 'North')
                insert into VendItem (UID, ItemUID, VendorUID, ZoneUID) values ('VI1', 'I1', 'V1', 'Z1'), ('VI2', 'I1', 'V2', '')");
            DataTable t = db.Run("select VendorName, Zone from VendItem order by UID");
            Assert.Equal("Acme", t.Rows[0]["VendorName"]);
            Assert.Equal("North", t.Rows[0]["Zone"]);
            Assert.Equal("Bolt", t.Rows[1]["VendorName"]);
        }

        [Fact]
        public void InvenDetailLocationChangeRenamesAndMovesOpenLines()
        {
            using Db db = new Db();
            // CE9 (status 9) and CE2 (status 2) are linked to the only detail row at L1 while
            // CustEquip's triggers are off. Moving the detail to L2 is expected to rename its
            // Location to "Van" and to move CE9 but not CE2.
            db.Run(Items + Add("I1", "L1", 4) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, InvenDUID, LinkStatusCode, Quantity, LocationUID) select 'CE9', 'I1', UID, 9, 1, 'L1' from InvenDetail
                insert into CustEquip (UID, ItemUID, InvenDUID, LinkStatusCode, Quantity, LocationUID) select 'CE2', 'I1', UID, 2, 1, 'L1' from InvenDetail
                alter table CustEquip enable trigger all
                update InvenDetail set LocationUID = 'L2'");
            Assert.Equal("Van", db.Value("select Location from InvenDetail"));
            Assert.Equal("L2", db.Value("select LocationUID from CustEquip where UID = 'CE9'"));
            Assert.Equal("L1", db.Value("select LocationUID from CustEquip where UID = 'CE2'"));
        }

        [Fact]
        public void InvenDetailReleasesAllocationsBeyondAvailable()
        {
            using Db db = new Db();
            // Against 5 in stock, CE1 allocates 5 and CE2 allocates 2, both with status 13. The
            // update UID = UID changes nothing, but it fires the InvenDetail trigger. Expected:
            // CE1 goes to status 9 with JitCount 5, CE2 keeps 13, and Allocated ends at 2.
            db.Run(Items + Add("I1", "L1", 5) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, InvenDUID, LinkStatusCode, Quantity) select 'CE1', 'I1', UID, 13, 5 from InvenDetail
                insert into CustEquip (UID, ItemUID, InvenDUID, LinkStatusCode, Quantity) select 'CE2', 'I1', UID, 13, 2 from InvenDetail
                alter table CustEquip enable trigger all
                update InvenDetail set UID = UID");
            DataTable t = db.Run("select UID, LinkStatusCode, JitCount from CustEquip order by UID");
            Assert.Equal(9, t.Rows[0]["LinkStatusCode"]);
            Assert.Equal(5m, t.Rows[0]["JitCount"]);
            Assert.Equal(13, t.Rows[1]["LinkStatusCode"]);
            Assert.Equal(2m, db.Value("select Allocated from InvenDetail"));
        }

        [Fact]
        public void ServiceItemNamesClassAndParent()
        {
            using Db db = new Db();
            // Setting SV2's parent gives the FullName "Repair:Plus"; once SV1 is deleted, SV2's
            // FullName is expected to fall back to its own name.
            db.Run(@"insert into Classes (UID, Name) values ('C1', 'Parts')
                insert into ServiceItem (UID, Name, ClassUID, ServiceID) values ('SV1', 'Repair', 'C1', 'REP'), ('SV2', 'Plus', '', 'RP')
                update ServiceItem set ParentUID = 'SV1' where UID = 'SV2'");
            DataTable t = db.Run("select Class, FullName, ParentName from ServiceItem order by UID");
            Assert.Equal("Parts", t.Rows[0]["Class"]);
            Assert.Equal("Repair:Plus", t.Rows[1]["FullName"]);
            db.Run("delete from ServiceItem where UID = 'SV1'");
            Assert.Equal("Plus", db.Value("select FullName from ServiceItem where UID = 'SV2'"));
        }

        [Fact]
        public void MatDetailInsertLinksDetailDerivesQuantityAndLogs()
        {
            using Db db = new Db();
            // The last argument is a literal, not an output variable, so the new detail's UID is
            // not kept. M1 is inserted with Available 4 and Reserved 9, and M2 with Available 2.
            // Expected: M1 gets Quantity 4, has Reserved cleared and is linked to the detail. The
            // detail and item totals are 6 = 4 + 2, and there is one "Record Created" log row for
            // each inserted record.
            db.Run(Items + "exec dbo.CreateInvDetail 'I1', 'L1', '', ''\n"
                + "insert into MatDetail (UID, ItemUID, LocationUID, Available, Reserved, ItemCost, ItemRetail) values ('M1', 'I1', 'L1', 4, 9, 5, 9), ('M2', 'I1', 'L1', 2, 0, 5, 9)");
            DataTable m = db.Run("select m.Quantity, m.Reserved, m.Location, d.UID as d from MatDetail m, InvenDetail d where m.UID = 'M1' and d.UID = m.InvenDUID");
            Assert.Equal(4m, m.Rows[0]["Quantity"]);
            Assert.Equal(0m, m.Rows[0]["Reserved"]);
            Assert.Equal("Main", m.Rows[0]["Location"]);
            Assert.Equal(6m, db.Value("select Quantity from InvenDetail"));
            Assert.Equal(6m, db.Value("select Quantity from Inventory where UID = 'I1'"));
            Assert.Equal(2, db.Value("select count(*) from InvenTrans where TransProc = 'Record Created' and TransType = 11"));
        }

        [Fact]
        public void MatDetailDeleteResetsIssuedLinesToJit()
        {
            using Db db = new Db();
            // The MatDetail delete runs before CustEquip's triggers are re-enabled, so only the
            // MatDetail delete trigger acts. CE1 (status 1, 10 units, POCount 2, InvoicedQty 3)
            // should become status 9 with JitCount 5 = 10 − 2 − 3 and lose its link. CE2 with
            // status 2 is left alone, which is why the log says 1 record.
            db.Run(Items + Add("I1", "L1", 10) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, MatDetailUID, LinkStatusCode, Quantity, POCount, InvoicedQty, LocationUID) select 'CE1', 'I1', UID, 1, 10, 2, 3, 'L1' from MatDetail
                insert into CustEquip (UID, ItemUID, MatDetailUID, LinkStatusCode, Quantity, POCount, InvoicedQty) select 'CE2', 'I1', UID, 2, 1, 0, 0 from MatDetail
                delete from MatDetail
                alter table CustEquip enable trigger all");
            DataTable t = db.Run("select LinkStatusCode, JitCount, MatDetailUID, LocationUID from CustEquip order by UID");
            Assert.Equal(9, t.Rows[0]["LinkStatusCode"]);
            Assert.Equal(5m, t.Rows[0]["JitCount"]);
            Assert.Equal("", t.Rows[0]["MatDetailUID"]);
            Assert.Equal(2, t.Rows[1]["LinkStatusCode"]);
            Assert.Equal("1 Records Reset to Jit", db.Value("select TransProc from InvenTrans where TransStatus = 'Mat Detail Deleted'"));
            Assert.Equal(0m, db.Value("select Quantity from Inventory where UID = 'I1'"));
        }

        [Fact]
        public void VendorFormatsAddressAndPushesRenames()
        {
            using Db db = new Db();
            // Renaming V1 is expected to reach Inventory.Vendor, VendItem.VendorName and PO.vName;
            // the address block is rebuilt with the new name on its first line.
            db.Run(Items + @"insert into Vendor (UID, Name, Address1, City, St, Zip, FTollFree) values ('V1', 'Acme', '1 Road', 'Town', 'IL', '60000', '8005551212')
                update Inventory set VendorUID = 'V1' where UID = 'I1'
                insert into VendItem (UID, ItemUID, VendorUID) values ('VI1', 'I1', 'V1')
                insert into PO (UID, VendorUID) values ('PO1', 'V1')
                update Vendor set Name = 'Acme Parts' where UID = 'V1'");
            DataTable t = db.Run("select AddressBlock, FTollFree, TollFree from Vendor");
            // Both line-break styles are normalised before comparing, so the check holds whatever
            // break the stored block uses.
            Assert.Equal("Acme Parts" + Environment.NewLine + "1 Road" + Environment.NewLine + "Town, IL 60000", ((string)t.Rows[0]["AddressBlock"]).Replace("\r\n", Environment.NewLine).Replace("\n", Environment.NewLine));
            Assert.Equal("(800)555-1212", t.Rows[0]["FTollFree"]);
            Assert.Equal("8005551212", t.Rows[0]["TollFree"]);
            Assert.Equal("Acme Parts", db.Value("select Vendor from Inventory where UID = 'I1'"));
            Assert.Equal("Acme Parts", db.Value("select VendorName from VendItem"));
            Assert.Equal("Acme Parts", db.Value("select vName from PO"));
            // Deleting the vendor should remove its VendItem rows and set the item's VendorUID to
            // NULL, not to an empty string.
            db.Run("delete from Vendor where UID = 'V1'");
            Assert.Equal(0, db.Value("select count(*) from VendItem"));
            Assert.Equal(DBNull.Value, db.Value("select VendorUID from Inventory where UID = 'I1'"));
        }

        [Fact]
        public void CalcMatDetailRecomputesReserved()
        {
            using Db db = new Db();
            // With MatDetail's triggers off, Reserved is forced to 7 and Quantity to 0. A call by
            // item UID with flag 0 is expected to leave Reserved at 7.
            db.Run(Items + Add("I1", "L1", 4) + @"alter table MatDetail disable trigger all
                update MatDetail set Reserved = 7, Quantity = 0
                alter table MatDetail enable trigger all
                exec dbo.CalcMatDetail '', 'I1', 0");
            Assert.Equal(7m, db.Value("select Reserved from MatDetail"));
            // Called by record UID with flag 1, it should reset Reserved to 0 and rebuild Quantity
            // as 4.
            db.Run("exec dbo.CalcMatDetail '" + db.Value("select UID from MatDetail") + "', '', 1");
            Assert.Equal(0m, db.Value("select Reserved from MatDetail"));
            Assert.Equal(4m, db.Value("select Quantity from MatDetail"));
        }

        [Fact]
        public void ReCalcInventoryTotalsCountsOpenOrdersSalesAndRmas()
        {
            using Db db = new Db();
            // Triggers are off, so the seed rows stay as written. Sold 2 counts only C1, whose
            // order S1 was invoiced today, and not C2, whose order was invoiced in 2001. OnOrder 6
            // matches P1's 10 ordered less 4 received, with the cancelled P2 left out. OnBO is
            // P1's 1, JitCount is C1's 1, and RMAOut 2 = 3 − 1. The call for 'NOPE' must simply
            // not raise an error.
            db.Run(Items + @"alter table CustEquip disable trigger all
                alter table POItem disable trigger all
                alter table RMAItem disable trigger all
                alter table Service disable trigger all
                insert into Service (UID, InvoicedDate) values ('S1', getdate()), ('S0', '2001-01-01')
                insert into CustEquip (UID, ItemUID, OrderUID, InvoicedQty, Quantity, LinkStatusCode, JitCount) values ('C1', 'I1', 'S1', 2, 2, 5, 1), ('C2', 'I1', 'S0', 4, 4, 5, 0)
                insert into POItem (UID, ItemUID, Quantity, ActualQty, BOQty, Canceled, Received, DateIn) values ('P1', 'I1', 10, 4, 1, 0, 0, '2024-02-02'), ('P2', 'I1', 5, 0, 0, 1, 0, '2024-03-03')
                insert into RMAItem (UID, ItemUID, Quantity, ActualQty, Cancelled) values ('R1', 'I1', 3, 1, 0)
                exec dbo.ReCalcInventoryTotals 'I1'
                exec dbo.ReCalcInventoryTotals 'NOPE'");
            DataTable t = db.Run("select Sold, OnOrder, OnBO, JitCount, RMAOut, LastOrder, LastSold from Inventory where UID = 'I1'");
            Assert.Equal(2m, t.Rows[0]["Sold"]);
            Assert.Equal(6m, t.Rows[0]["OnOrder"]);
            Assert.Equal(1m, t.Rows[0]["OnBO"]);
            Assert.Equal(1m, t.Rows[0]["JitCount"]);
            Assert.Equal(2m, t.Rows[0]["RMAOut"]);
            // LastOrder is P2's DateIn even though P2 is cancelled.
            Assert.Equal(new DateTime(2024, 3, 3), t.Rows[0]["LastOrder"]);
            Assert.Equal(DateTime.Today, ((DateTime)t.Rows[0]["LastSold"]).Date);
        }

        [Fact]
        public void CalcInventoryAndDetailTotalsReportWhetherTheRowExists()
        {
            using Db db = new Db();
            // Inventory's triggers are off while Quantity is zeroed, so only CalcInventoryTotals
            // can bring it back to 3. The output bit is expected to be true for an existing item
            // or detail, and false for 'NOPE' or an empty UID.
            DataTable t = db.Run(Items + Add("I1", "L1", 3) + @"alter table Inventory disable trigger all
                update Inventory set Quantity = 0
                alter table Inventory enable trigger all
                declare @a bit, @b bit, @c bit, @d bit, @u varchar(20)
                select @u = UID from InvenDetail
                exec dbo.CalcInventoryTotals 'I1', @a output
                exec dbo.CalcInventoryTotals 'NOPE', @b output
                exec dbo.CalcInvDetailTotals @u, @c output
                exec dbo.CalcInvDetailTotals '', @d output
                select @a as a, @b as b, @c as c, @d as d");
            Assert.Equal(true, t.Rows[0]["a"]);
            Assert.Equal(false, t.Rows[0]["b"]);
            Assert.Equal(true, t.Rows[0]["c"]);
            Assert.Equal(false, t.Rows[0]["d"]);
            Assert.Equal(3m, db.Value("select Quantity from Inventory where UID = 'I1'"));
        }

        [Fact]
        public void CreateInvDetailFallsBackFromZoneToItemToGlobalLocation()
        {
            using Db db = new Db();
            // LZ is the default for zone Z1, and LG is the default for no zone. Expected: an
            // explicit location (L2) wins; with only a zone, the zone default "Zone" is used; with
            // neither, the item's default L1 "Main" is used. For I2, whose default location is
            // cleared, "Global" is used. Concatenating ItemName into d also checks that the item
            // name is copied.
            DataTable t = db.Run(Items + @"insert into Location (UID, Name, IsActive, ZoneUID, DefaultForZone) values ('LZ', 'Zone', 1, 'Z1', 1), ('LG', 'Global', 1, '', 1)
                declare @a varchar(20), @b varchar(20), @c varchar(20), @d varchar(20)
                exec dbo.CreateInvDetail 'I1', 'L2', 'Z1', @a output
                exec dbo.CreateInvDetail 'I1', '', 'Z1', @b output
                exec dbo.CreateInvDetail 'I1', '', '', @c output
                update Inventory set DefaultLocationUID = '' where UID = 'I2'
                exec dbo.CreateInvDetail 'I2', '', '', @d output
                select (select Location from InvenDetail where UID = @a) as a, (select Location from InvenDetail where UID = @b) as b,
                    (select Location from InvenDetail where UID = @c) as c, (select Location + ItemName from InvenDetail where UID = @d) as d");
            Assert.Equal("Van", t.Rows[0]["a"]);
            Assert.Equal("Zone", t.Rows[0]["b"]);
            Assert.Equal("Main", t.Rows[0]["c"]);
            Assert.Equal("GlobalGadget", t.Rows[0]["d"]);
        }

        [Fact]
        public void CreateMatDetailMergesMatchingStockOnly()
        {
            using Db db = new Db();
            // @a and @b are for the same item and location at cost 5, so the 2 units are expected
            // to merge into @a's record. @c, at cost 6, gets a new record. An unknown item and a
            // NonInventory item return an empty UID.
            DataTable t = db.Run(Items + @"insert into InvenStatus (UID, Name) values ('S1', 'New')
                update Inventory set Shelf = 'A', Bin = '3', InvStatusUID = 'S1' where UID = 'I1'
                declare @a varchar(20), @b varchar(20), @c varchar(20), @d varchar(20), @e varchar(20)
                exec dbo.CreateMatDetail 'I1', '', '', '', 'L1', '', '', 'VP', '', '', 'T1', '', '', 6, 5, 9, '', 0, '', @a output, '', 'hw', 'sw'
                exec dbo.CreateMatDetail 'I1', '', '', '', 'L1', '', '', 'VP', '', '', 'T2', '', '', 2, 5, 9, '', 0, '', @b output, '', '', ''
                exec dbo.CreateMatDetail 'I1', '', '', '', 'L1', '', '', 'VP', '', '', 'T3', '', '', 1, 6, 9, '', 0, '', @c output, '', '', ''
                exec dbo.CreateMatDetail 'NOPE', '', '', '', 'L1', '', '', '', '', '', '', '', '', 1, 6, 9, '', 0, '', @d output, '', '', ''
                update Inventory set NonInventory = 1 where UID = 'I2'
                exec dbo.CreateMatDetail 'I2', '', '', '', 'L1', '', '', '', '', '', '', '', '', 1, 6, 9, '', 0, '', @e output, '', '', ''
                select @a as a, @b as b, @c as c, @d as d, @e as e");
            Assert.Equal(t.Rows[0]["a"], t.Rows[0]["b"]);
            Assert.NotEqual(t.Rows[0]["a"], t.Rows[0]["c"]);
            Assert.Equal("", t.Rows[0]["d"]);
            Assert.Equal("", t.Rows[0]["e"]);
            // The merged record holds 8 = 6 + 2, the item's shelf, bin and status name, and the
            // TransUID of the latest call, T2.
            DataTable m = db.Run("select Available, Shelf, Bin, InvStatus, TransUID from MatDetail where UID = '" + t.Rows[0]["a"] + "'");
            Assert.Equal(8m, m.Rows[0]["Available"]);
            Assert.Equal("A", m.Rows[0]["Shelf"]);
            Assert.Equal("3", m.Rows[0]["Bin"]);
            Assert.Equal("New", m.Rows[0]["InvStatus"]);
            Assert.Equal("T2", m.Rows[0]["TransUID"]);
        }

        [Fact]
        public void AddTransLogsItemTotalsAndLinkedLocation()
        {
            using Db db = new Db();
            // Four units of I1 are stocked at L2. AddTrans is linked to that MatDetail, so its row
            // is expected to show "Van", the item total 4 and TransType 31 as "Stock Adjustment".
            // The AddInvTrans row shows U1's UserName "ann". An unknown user leaves EditUID empty.
            db.Run(Items + Add("I1", "L2", 4) + @"insert into SMPUser (UID, Name, UserName) values ('U1', 'Ann Lee', 'ann')
                declare @m varchar(20)
                select @m = UID from MatDetail
                exec dbo.AddTrans 'I1', 'O9', 12, -1, 31, 'Adj', 'Manual', 0, 0, '', @m
                exec dbo.AddInvTrans 'I1', 'O9', 12, 2, 31, 'Adj', 'ByUser', 0, 0, '', '', 'U1'
                exec dbo.AddInvTrans 'I2', '', 0, 1, 31, '', 'NoUser', 0, 0, '', '', 'NOPE'");
            DataTable t = db.Run("select TransQty, TransType, TransString, Quantity, LocationUID, Location, OrderNumber, EditUID, WhoEdit from InvenTrans where TransProc in ('Manual', 'ByUser', 'NoUser') order by RecUID");
            Assert.Equal(-1m, t.Rows[0]["TransQty"]);
            Assert.Equal(31, t.Rows[0]["TransType"]);
            Assert.Equal("Stock Adjustment", t.Rows[0]["TransString"]);
            Assert.Equal(4m, t.Rows[0]["Quantity"]);
            Assert.Equal("Van", t.Rows[0]["Location"]);
            Assert.Equal(12, t.Rows[0]["OrderNumber"]);
            Assert.Equal("L1", t.Rows[1]["LocationUID"]);
            Assert.Equal("ann", t.Rows[1]["WhoEdit"]);
            Assert.Equal("", t.Rows[2]["EditUID"]);
        }

        [Fact]
        public void AddToInventoryReceivesStockAndPricesTheItem()
        {
            using Db db = new Db();
            // With AutoMarkup and Markup1 50, the cost of 8 gives Retail1 12 = 8 × 1.5. Quantity 4
            // = 3 + 1 from the two I1 calls. I2 has NoCostUpdate set, so it keeps Cost 7.
            db.Run(Items + @"update Inventory set AutoMarkup = 1, UseMarkup1 = 1, Markup1 = 50 where UID = 'I1'
                update Inventory set NoCostUpdate = 1 where UID = 'I2'
                exec dbo.AddToInventory 'I1', '', 'L1', 'O1', 7, 3, 8, 9, '', 1, '', '', '', '', '', '', '', '', '', 1
                exec dbo.AddToInventory 'I1', 'SN1', 'L1', '', 0, 1, 8, 9, '', 1, '', '', '', '', '', '', '', '', '', 0
                exec dbo.AddToInventory 'I2', '', 'L2', '', 0, 0, 9, 9, '', 1, '', '', '', '', '', '', '', '', '', 1");
            DataTable t = db.Run("select UID, Cost, Retail1, Quantity, LastReceived from Inventory order by UID");
            Assert.Equal(8m, t.Rows[0]["Cost"]);
            Assert.Equal(12m, t.Rows[0]["Retail1"]);
            Assert.Equal(4m, t.Rows[0]["Quantity"]);
            Assert.Equal(DateTime.Today, t.Rows[0]["LastReceived"]);
            Assert.Equal(7m, t.Rows[1]["Cost"]);
            Assert.Equal(DBNull.Value, t.Rows[1]["LastReceived"]);
            // The second I1 call, which carries a serial number, is expected to create its own
            // stock record rather than merge.
            Assert.Equal(2, db.Value("select count(*) from MatDetail where ItemUID = 'I1'"));
            Assert.Equal(3m, db.Value("select TransQty from InvenTrans where TransProc = 'Create Mat Detail' and OrderUID = 'O1' and OrderNumber = 7 and TransType = 9"));
        }

        [Fact]
        public void RemoveAndDepleteTakeStockOut()
        {
            using Db db = new Db();
            db.Run(Items + Add("I1", "L1", 8));
            string mat = (string)db.Value("select UID from MatDetail");
            // From 8 units, depleting 3 leaves 5. The request for 30 is expected to change
            // nothing, and removing 1 leaves 4. Removing 'NOPE' must not raise an error.
            db.Run("exec dbo.DepleteInventory 3, 'O1', '" + mat + "' exec dbo.DepleteInventory 30, 'O1', '" + mat + "' exec dbo.RemoveFromInventory '" + mat + "', 1, 14 exec dbo.RemoveFromInventory 'NOPE', 1, 14");
            Assert.Equal(4m, db.Value("select Available from MatDetail"));
            Assert.Equal(4m, db.Value("select Quantity from Inventory where UID = 'I1'"));
            DataTable t = db.Run("select TransQty, TransProc, TransStatus from InvenTrans where TransType = 14 order by RecUID");
            // Only two rows of type 14 are expected: one for the depletion and one for the
            // removal.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("Depleted inventory", t.Rows[0]["TransProc"]);
            Assert.Equal(1m, t.Rows[1]["TransQty"]);
            Assert.Equal("Reconciliation", t.Rows[1]["TransStatus"]);
        }

        [Fact]
        public void DeleteFromInventoryRemovesTheLocationAndLogsNegative()
        {
            using Db db = new Db();
            // I1 has 4 units at L1 and 2 at L2. Deleting the L1 detail should remove that
            // location's stock, leave a total of 2 and log −4 with the status text passed in.
            db.Run(Items + Add("I1", "L1", 4) + Add("I1", "L2", 2));
            string d = (string)db.Value("select UID from InvenDetail where LocationUID = 'L1'");
            db.Run("exec dbo.DeleteFromInventory '" + d + "', 'Cleanup' exec dbo.DeleteFromInventory 'NOPE', 'Cleanup'");
            Assert.Equal(1, db.Value("select count(*) from MatDetail"));
            Assert.Equal(1, db.Value("select count(*) from InvenDetail"));
            Assert.Equal(2m, db.Value("select Quantity from Inventory where UID = 'I1'"));
            Assert.Equal(-4m, db.Value("select TransQty from InvenTrans where TransProc = 'Delete From Inventory' and TransStatus = 'Cleanup' and TransType = 54"));
        }

        [Fact]
        public void TransferDeliveredInReturnsWhatCameFromStock()
        {
            using Db db = new Db();
            // CE1 has 10 units, JitCount 3 and POCount 2, so 5 = 10 − 3 − 2 are expected to return
            // to stock at L2. An unknown line returns an empty UID.
            DataTable t = db.Run(Items + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, Quantity, JitCount, POCount, ItemCost, ItemRetail, LinkStatusCode) values ('CE1', 'I1', 10, 3, 2, 5, 9, 2)
                declare @r varchar(20), @n varchar(20)
                exec dbo.TransferDeliveredIn 'L2', 'CE1', @r output
                exec dbo.TransferDeliveredIn 'L2', 'NOPE', @n output
                select @r as r, @n as n");
            Assert.Equal("", t.Rows[0]["n"]);
            DataTable m = db.Run("select LocationUID, Available from MatDetail where UID = '" + t.Rows[0]["r"] + "'");
            Assert.Equal("L2", m.Rows[0]["LocationUID"]);
            Assert.Equal(5m, m.Rows[0]["Available"]);
        }

        [Fact]
        public void RecreateInventoryRebuildsStockFromIssuedLines()
        {
            using Db db = new Db();
            // The Add record holds 10 units, CE1 (status 1, 4 units) points at MDKEEP, and CE3
            // (status 13, 2 units) has no record. Afterwards only MDKEEP should remain, with 4
            // reserved and ItemRetail 9 taken from OrderMat, and the item total should be 4. CE3
            // is expected to become status 9 with JitCount 2.
            db.Run(Items + Add("I1", "L1", 10) + @"alter table CustEquip disable trigger all
                alter table OrderMat disable trigger all
                alter table Service disable trigger all
                insert into Service (UID) values ('S1')
                insert into OrderMat (UID, OrderUID, ItemUID, ItemName, Retail) values ('OM1', 'S1', 'I1', 'Widget', 9)
                insert into CustEquip (UID, ItemUID, MatUID, OrderUID, Quantity, ItemCost, LinkStatusCode, LocationUID, MatDetailUID) values
                    ('CE1', 'I1', 'OM1', 'S1', 4, 5, 1, 'L1', 'MDKEEP'), ('CE3', 'I1', 'OM1', 'S1', 2, 5, 13, 'L1', '')
                alter table CustEquip enable trigger all
                alter table OrderMat enable trigger all
                alter table Service enable trigger all
                exec dbo.RecreateInventory");
            DataTable t = db.Run("select Available, Reserved, Quantity, ItemRetail from MatDetail where UID = 'MDKEEP'");
            Assert.Equal(0m, t.Rows[0]["Available"]);
            Assert.Equal(4m, t.Rows[0]["Reserved"]);
            Assert.Equal(9m, t.Rows[0]["ItemRetail"]);
            Assert.Equal(1, db.Value("select count(*) from MatDetail"));
            Assert.Equal(4m, db.Value("select Quantity from Inventory where UID = 'I1'"));
            Assert.Equal(2m, db.Value("select JitCount from CustEquip where UID = 'CE3' and LinkStatusCode = 9"));
            Assert.Equal(2, db.Value("select count(*) from InvenTrans where TransType = 37 and OrderNumber = -10"));
            // The test re-enables its own triggers before the exec, so any trigger still disabled
            // was left that way by the procedure.
            Assert.Equal(0, db.Value("select count(*) from sys.triggers where is_disabled = 1"));
        }

        [Fact]
        public void CheckForJitComparesAvailableWithTheQuantityAsked()
        {
            using Db db = new Db();
            // With 4 in stock, asking for 5 gives true, asking for exactly 4 gives false, and an
            // unknown item gives false.
            DataTable t = db.Run(Items + Add("I1", "L1", 4) + @"declare @a bit, @b bit, @c bit
                exec dbo.CheckForJit 'I1', 5, @a output
                exec dbo.CheckForJit 'I1', 4, @b output
                exec dbo.CheckForJit 'NOPE', 4, @c output
                select @a as a, @b as b, @c as c");
            Assert.Equal(true, t.Rows[0]["a"]);
            Assert.Equal(false, t.Rows[0]["b"]);
            Assert.Equal(false, t.Rows[0]["c"]);
        }

        [Fact]
        public void RecreateMissingRebuildsLostStockRecords()
        {
            using Db db = new Db();
            // CE1 (status 1) points at a missing record, so a new empty record at L2 is expected
            // to be created and linked to it. CE2 (status 2) keeps its dangling UID.
            db.Run(Items + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, Quantity, ItemCost, LinkStatusCode, LocationUID, MatDetailUID) values ('CE1', 'I2', 2, 7, 1, 'L2', 'GONE'), ('CE2', 'I1', 3, 5, 2, 'L1', 'GONE')
                exec dbo.RecreateMissing");
            string m = (string)db.Value("select MatDetailUID from CustEquip where UID = 'CE1'");
            Assert.NotEqual("GONE", m);
            Assert.Equal("L2", db.Value("select LocationUID from MatDetail where UID = '" + m + "'"));
            Assert.Equal(0m, db.Value("select Available from MatDetail where UID = '" + m + "'"));
            Assert.Equal("GONE", db.Value("select MatDetailUID from CustEquip where UID = 'CE2'"));
        }

        [Fact]
        public void TransferReservedSplitsAndLogsOutNegative()
        {
            using Db db = new Db();
            // Of the 10 units at L1, CE1 reserves 3 while its triggers are off, so the record
            // itself is not recomputed.
            db.Run(Items + Add("I1", "L1", 10) + @"alter table CustEquip disable trigger all
                insert into CustEquip (UID, ItemUID, MatDetailUID, LinkStatusCode, Quantity, LocationUID) select 'CE1', 'I1', UID, 1, 3, 'L1' from MatDetail
                alter table CustEquip enable trigger all");
            string src = (string)db.Value("select UID from MatDetail");
            // Moving 3 of the 10 should split them into a new record at L2 with Reserved 3, relink
            // CE1, and log −3 out (with order number 77) and +3 in at L2.
            DataTable t = db.Run("declare @r varchar(20) exec dbo.TransferReserved 'L1', 'L2', 3, '" + src + "', 'O1', 77, @r output, 'CE1' select @r as r");
            string moved = (string)t.Rows[0]["r"];
            Assert.NotEqual(src, moved);
            Assert.Equal("L2", db.Value("select LocationUID from MatDetail where UID = '" + moved + "'"));
            Assert.Equal(3m, db.Value("select Reserved from MatDetail where UID = '" + moved + "'"));
            Assert.Equal(moved, db.Value("select MatDetailUID from CustEquip where UID = 'CE1'"));
            Assert.Equal(-3m, db.Value("select TransQty from InvenTrans where TransProc = 'Transfer Reserved Out' and OrderNumber = 77"));
            Assert.Equal(3m, db.Value("select TransQty from InvenTrans where TransProc = 'Transfer Reserved In' and LocationUID = 'L2'"));
        }

        [Fact]
        public void TransferReservedMovesAWholeRecord()
        {
            using Db db = new Db();
            db.Run(Items + Add("I1", "L1", 3));
            string src = (string)db.Value("select UID from MatDetail");
            // When all 3 units move, the same UID is expected back, and the record itself moves to
            // L2.
            Assert.Equal(src, db.Value("declare @r varchar(20) exec dbo.TransferReserved 'L1', 'L2', 3, '" + src + "', '', 0, @r output, '' select @r"));
            Assert.Equal("L2", db.Value("select LocationUID from MatDetail"));
            Assert.Equal("Location Changed", db.Value("select TransProc from InvenTrans where TransType = 11 and LocationUID = 'L2' and TransStatus = 'Reserved'"));
        }

        [Fact]
        public void TransferReservedOfPartOfIssuedStockKeepsTheTotal()
        {
            using Db db = new Db();
            // Here CustEquip's triggers stay on, so the 6 units are reserved as 4 and 2 through
            // them.
            db.Run(Items + Add("I1", "L1", 6) + @"insert into CustEquip (UID, ItemUID, MatDetailUID, LinkStatusCode, Quantity, LocationUID) select 'CE1', 'I1', UID, 1, 4, 'L1' from MatDetail
                insert into CustEquip (UID, ItemUID, MatDetailUID, LinkStatusCode, Quantity, LocationUID) select 'CE2', 'I1', UID, 1, 2, 'L1' from MatDetail");
            string src = (string)db.Value("select UID from MatDetail");
            // An unknown source record returns the text "-1".
            Assert.Equal("-1", db.Value("declare @r varchar(20) exec dbo.TransferReserved 'L1', 'L2', 2, 'NOPE', '', 0, @r output, '' select @r"));
            db.Run("declare @r varchar(20) exec dbo.TransferReserved 'L1', 'L2', 2, '" + src + "', '', 0, @r output, 'CE2'");
            DataTable t = db.Run("select Available, Reserved from MatDetail order by LocationUID");
            // Rows are ordered by location, L1 before L2. Moving CE2's 2 units should leave 4
            // reserved at L1 and 2 at L2, while the item total stays 6.
            Assert.Equal((0m, 4m), ((decimal)t.Rows[0]["Available"], (decimal)t.Rows[0]["Reserved"]));
            Assert.Equal((0m, 2m), ((decimal)t.Rows[1]["Available"], (decimal)t.Rows[1]["Reserved"]));
            Assert.Equal(6m, db.Value("select Quantity from Inventory where UID = 'I1'"));
        }

        [Fact]
        public void TransferInventoryMovesWholeRecordsAndSplitsParts()
        {
            using Db db = new Db();
            db.Run(Items + Add("I1", "L1", 10) + Add("I2", "L2", 4));
            string m1 = (string)db.Value("select UID from MatDetail where ItemUID = 'I1'");
            string m2 = (string)db.Value("select UID from MatDetail where ItemUID = 'I2'");
            // The first call moves 3 of m1's 10 units to L2, shelf S, bin B, as a split. The
            // second moves all 4 of m2's units to L1, so the record itself moves. The failing call
            // writes to @n, so its message "Mat Detail not found" is not overwritten.
            DataTable t = db.Run(@"declare @a bit, @b bit, @c bit, @s varchar(2000), @n varchar(100)
                exec dbo.TransferInventory 'L2', 'S', 'B', 3, '" + m1 + @"', 'O1', @a output, @s output
                exec dbo.TransferInventory 'L1', '', '', 4, '" + m2 + @"', 'O1', @b output, @s output
                exec dbo.TransferInventory 'L1', '', '', 4, 'NOPE', '', @c output, @n output
                select @a as a, @b as b, @c as c, @n as n");
            Assert.Equal(true, t.Rows[0]["a"]);
            Assert.Equal(true, t.Rows[0]["b"]);
            Assert.Equal(false, t.Rows[0]["c"]);
            Assert.Equal("Mat Detail not found", t.Rows[0]["n"]);
            Assert.Equal(7m, db.Value("select Available from MatDetail where UID = '" + m1 + "'"));
            Assert.Equal(3m, db.Value("select Available from MatDetail where ItemUID = 'I1' and LocationUID = 'L2' and Shelf = 'S'"));
            Assert.Equal("L1", db.Value("select LocationUID from MatDetail where UID = '" + m2 + "'"));
            // The transfer's log row for I1 at L2 should point at the new split record rather than
            // at m1.
            DataTable add = db.Run("select LocationUID, MatDetailUID from InvenTrans where TransProc = 'Transfer inventory' and TransType = 11 and ItemUID = 'I1'");
            Assert.Equal("L2", add.Rows[0]["LocationUID"]);
            Assert.NotEqual(m1, add.Rows[0]["MatDetailUID"]);
            Assert.Equal(10m, db.Value("select Quantity from Inventory where UID = 'I1'"));
        }
    }
}
