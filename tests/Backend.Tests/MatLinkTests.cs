/*
 * Runs SQL batches against the Setup rows to check the CustEquip trigger and the material link
 * procedures, and compares the rows they leave with quantities worked out from that stock: MD1
 * holds 6 at cost 4, MD2 holds 2 at 4.5, ID1 has 8 unallocated. Each test calls Open and then runs
 * one or more batches. A batch prefixes D when a procedure answers through output variables, calls
 * procedures such as CreateMatLink, ApplyHold, the MatView family, BuildCustEQ or SplitMatLink,
 * and selects the results. Every test that uses a temporary view creates it with BuildMatView
 * before filling, editing, summing or processing it. Dec turns each numeric cell into a decimal,
 * so the checks do not depend on the column's SQL type.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/MatLink.cs with src/LinkFunctions.cs: the CustEquip trigger and the material link procedures.</summary>
    public class MatLinkTests
    {
        // An item I1 stocked at L1 (8 on hand, details MD1 of 6 at cost 4 and MD2 of 2 at cost 4.5),
        // an item I2 stocked at L2, and a service order S1 with material lines OM1 (I1) and OM2 (I2).
        const string Setup = @"disable trigger ServiceUpdate on Service
            insert into Inventory (UID, Number, Name, Cost, NonInventory, Serialized, DefaultLocationUID) values ('I1','N1','Widget',5,0,0,'L1'), ('I2','N2','Bolt',1,0,0,null)
            insert into Location (UID, Name, IsActive, IsDefault) values ('L1','Main',1,1), ('L2','Van',1,0)
            insert into Cust (UID, Name) values ('C1','Acme')
            insert into Service (UID, CustUID, CustName, OrderNumber) values ('S1','C1','Acme',100)
            insert into InvenDetail (UID, ItemUID, LocationUID, Quantity, Available, Unallocated) values ('ID1','I1','L1',8,8,8), ('ID2','I2','L2',10,10,10)
            insert into MatDetail (UID, ItemUID, LocationUID, InvenDUID, Quantity, Available, ItemCost, SerialNumber) values ('MD1','I1','L1','ID1',6,6,4,''), ('MD2','I1','L1','ID1',2,2,4.5,''), ('MD3','I2','L2','ID2',10,10,1,'')
            insert into OrderMat (UID, OrderUID, CustUID, ItemUID, ItemName, Quantity, Cost, Retail, CostOverride) values ('OM1','S1','C1','I1','Widget',5,0,9,0), ('OM2','S1','C1','I2','Bolt',4,0,2,0)";
        // the OUTPUT variables the procedures answer in
        const string D = "declare @c varchar(20), @r varchar(20), @ok bit\n";

        /// <summary>
        /// Every test starts from Open, so it sees only the Setup rows plus its own inserts. The
        /// test's using declaration disposes the returned object at the end of the test.
        /// </summary>
        static Db Open()
        {
            Db db = new Db();
            // Setup disables only the ServiceUpdate trigger, which lets S1 be inserted without it
            // firing; the CustEquip trigger under test stays active.
            db.Run(Setup);
            return db;
        }

        /// <summary>
        /// Convert.ToDecimal throws on DBNull, so Dec must only be applied to cells that hold a
        /// value.
        /// </summary>
        static decimal Dec(object v) => Convert.ToDecimal(v);

        /// <summary>
        /// Inserting an equipment row should set its status texts and install date, log one
        /// transaction and copy the item's kit into CustEQBOM; deleting the row should clear the
        /// BOM and log a deletion.
        /// </summary>
        [Fact]
        public void CustEquipInsertLogsTheLinkAndBuildsTheKitBom()
        {
            using Db db = Open();
            // I1 gets two kit lines: I2 with LinkTypeCode 1 and IX with LinkTypeCode 2 (IX has no
            // Inventory row). E1 is linked to OM1 with quantity 2.
            DataTable t = db.Run(@"insert into InvKits (ItemUID, LinkUID, ItemQty, LinkTypeCode) values ('I1','I2',2,1), ('I1','IX',1,2)
                insert into CustEquip (UID, CustUID, ItemUID, MatUID, Quantity, LinkStatusCode, EQStatCode, IsEquipment) values ('E1','C1','I1','OM1',2,7,1,1)
                select e.LinkStatus, e.EQStatus, e.InstallDate, t.TransQty, t.TransType, t.TransProc, b.ItemUID as BomItem, b.ItemNum, b.Quantity as BomQty
                from CustEquip e, CustEQTrans t, CustEQBOM b where t.CustEQUID = e.UID and b.CustEQUID = e.UID");
            // The three-way join returns exactly one row, so E1 has exactly one transaction and
            // one BOM row; the IX kit line adds nothing to the BOM.
            Assert.Single(t.Rows);
            DataRow r = t.Rows[0];
            Assert.Equal("Unlinked EQ.", r["LinkStatus"]);
            Assert.Equal("Installed/In Use", r["EQStatus"]);
            Assert.NotEqual(DBNull.Value, r["InstallDate"]);
            Assert.Equal(2m, Dec(r["TransQty"]));
            // TransType is compared as text against the integer value of iCustEQIn.
            Assert.Equal(((int)globals.tInvAction.iCustEQIn).ToString(), r["TransType"].ToString());
            Assert.Equal("Add CustEQ Mat Link", r["TransProc"]);
            Assert.Equal("I2", r["BomItem"]);
            Assert.Equal("N2", r["ItemNum"]);
            // BomQty 2 is the kit line's ItemQty. It is not 2 times the link quantity of 2, which
            // would give 4.
            Assert.Equal(2m, Dec(r["BomQty"]));

            // The deletion transaction is looked up by the integer value of iDeleted, built into
            // the SQL text.
            t = db.Run(@"delete from CustEquip where UID = 'E1'
                select (select count(*) from CustEQBOM) as bom, (select TransString from CustEQTrans where TransType = '" + (int)globals.tInvAction.iDeleted + "') as ts");
            Assert.Equal(0, t.Rows[0]["bom"]);
            Assert.Equal("Record Deleted", t.Rows[0]["ts"]);
        }

        /// <summary>
        /// Status updates on CustEquip should take delivered stock out of the MatDetail row, and
        /// deleting a held link should give its quantity back. Moving a link with no location to
        /// status 13 should find stock at another location.
        /// </summary>
        [Fact]
        public void CustEquipStatusChangesMoveStock()
        {
            using Db db = Open();
            // hold 4 (from MD1, the detail with most available), then deliver it: the stock leaves MD1
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', '', '', 4, 1, 0, 0, 'OM1', @c output, '', 0
                update CustEquip set LinkStatusCode = 2 where UID = @c
                select e.LinkStatus, e.OldStatusCode, m.Quantity, m.Available, m.Reserved from CustEquip e, MatDetail m where m.UID = e.MatDetailUID");
            // After the hold of 4 is delivered, MD1 drops from 6 to 2 in both Quantity and
            // Available, and OldStatusCode keeps the previous status 1.
            Assert.Equal("Delivered", t.Rows[0]["LinkStatus"]);
            Assert.Equal(1, t.Rows[0]["OldStatusCode"]);
            Assert.Equal(2m, Dec(t.Rows[0]["Quantity"]));
            Assert.Equal(2m, Dec(t.Rows[0]["Available"]));

            // deleting a held link gives its quantity back to the detail
            t = db.Run(D + @"exec dbo.CreateMatLink 'MD1', '', '', 2, 1, 0, 0, 'OM1', @c output, '', 0
                declare @before decimal(18,4) = (select Available from MatDetail where UID = 'MD1')
                delete from CustEquip where UID = @c
                select @before as before, Available from MatDetail where UID = 'MD1'");
            // MD1 had 2 available after the delivery; the explicit hold of 2 on MD1 brings it to
            // 0, and the delete brings it back to 2.
            Assert.Equal(0m, Dec(t.Rows[0]["before"]));
            Assert.Equal(2m, Dec(t.Rows[0]["Available"]));

            // allocating a link with no location: the default location L1 has no Bolt, so the stock at L2 is taken
            t = db.Run(@"insert into CustEquip (UID, CustUID, ItemUID, OrderUID, Quantity, LinkStatusCode, LocationUID) values ('E9','C1','I2','S1',3,7,'')
                update CustEquip set LinkStatusCode = 13 where UID = 'E9'
                select LinkStatusCode, InvenDUID, LocationUID, Quantity from CustEquip where UID = 'E9'");
            // Boxed values are compared through object arrays, so LinkStatusCode must come back as
            // an int and the quantity goes through Dec to match 3m.
            Assert.Equal(new object[] { 13, "ID2", "L2", 3m }, new[] { t.Rows[0][0], t.Rows[0][1], t.Rows[0][2], Dec(t.Rows[0][3]) });
        }

        /// <summary>
        /// Raising a link's ItemCost should pass the new cost to linked child links through
        /// MatLinkD and set doCogs. On invoices that doCogs is set only for the exported invoice,
        /// while it is set on every OrderInvLink row of the material line.
        /// </summary>
        [Fact]
        public void CustEquipCostChangeFlagsExportedInvoicesAndChildLinks()
        {
            using Db db = Open();
            // The Invoice and OrderInvLink triggers are disabled here, so the inserts and the
            // doCogs changes run without them. INV1 is exported (qbExported 1) and INV2 is not,
            // and both are linked to OM1.
            DataTable t = db.Run(@"disable trigger InvoiceUpdate on Invoice
                disable trigger OrderInvUpdate on OrderInvLink
                insert into Invoice (UID, qbExported, qbExport, doCogs, InvoiceDate, InvoiceTypeCode) values ('INV1', 1, 0, 0, getdate(), 0), ('INV2', 0, 0, 0, getdate(), 0)
                insert into OrderInvLink (UID, OrderUID, InvoiceUID, dUID, GLID, InvoicedDate, doCogs) values ('OL1','S1','INV1','OM1','4000', getdate(), 0), ('OL2','S1','INV2','OM1','4000', getdate(), 0)
                insert into CustEquip (UID, CustUID, ItemUID, MatUID, OrderUID, Quantity, LinkStatusCode, ItemCost) values ('E1','C1','I1','OM1','S1',1,7,3), ('E2','C1','I2','OM2','S1',1,7,3)
                insert into MatLinkD (UID, MatLinkUID, iMatLinkUID) values ('MLD1', 'E1', 'E2')
                update CustEquip set ItemCost = 7 where UID = 'E1'
                select (select ItemCost from CustEquip where UID = 'E2') as child, (select doCogs from Invoice where UID = 'INV1') as i1,
                    (select doCogs from Invoice where UID = 'INV2') as i2, (select count(*) from OrderInvLink where doCogs = 1) as links");
            // E2 is E1's child through MatLinkD, so it follows E1's cost change from 3 to 7.
            Assert.Equal(7m, Dec(t.Rows[0]["child"]));
            Assert.True((bool)t.Rows[0]["i1"]);
            Assert.False((bool)t.Rows[0]["i2"]);
            // Both OrderInvLink rows are flagged, which gives a count of 2, although only INV1 is
            // flagged among the invoices.
            Assert.Equal(2, t.Rows[0]["links"]);
        }

        /// <summary>
        /// A hold request of 10 on OM1 with 3 invoiced should take MD1 first, then MD2, and put the
        /// shortfall on a JIT link.
        /// </summary>
        [Fact]
        public void CreateMatLinkHoldsLargestDetailFirstAndJitsTheShortfall()
        {
            using Db db = Open();
            // The arguments are quantity 10, status 1 (hold) and an invoiced quantity of 3 in the
            // last place. Only 8 are available for I1 (6 + 2), so 2 are left over.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', '', '', 10, 1, 0, 0, 'OM1', @c output, '', 3
                select UID, Quantity, LinkStatusCode, MatDetailUID, JitCount, ItemCost, case when UID = @c then 1 else 0 end as last
                from CustEquip order by RecUID");
            // the 3 invoiced stay on the first link only
            Assert.Equal(new[] { 3m, 0m, 0m }, db.Run("select InvoicedQty from CustEquip order by RecUID").Rows.Cast<DataRow>().Select(r => Dec(r[0])));
            // The expected rows are MD1 with 6 at its cost of 4, MD2 with 2 at 4.5, and the
            // remaining 10 − 8 = 2 as a JIT link. @c returns the UID of that last row.
            Assert.Equal(3, t.Rows.Count);
            Assert.Equal(("MD1", 6m, 4m), ((string)t.Rows[0]["MatDetailUID"], Dec(t.Rows[0]["Quantity"]), Dec(t.Rows[0]["ItemCost"])));
            Assert.Equal(("MD2", 2m, 4.5m), ((string)t.Rows[1]["MatDetailUID"], Dec(t.Rows[1]["Quantity"]), Dec(t.Rows[1]["ItemCost"])));
            Assert.Equal((int)globals.tMatLinkStatus.tMatHasJit, t.Rows[2]["LinkStatusCode"]);
            Assert.Equal(2m, Dec(t.Rows[2]["JitCount"]));
            Assert.Equal(1, t.Rows[2]["last"]);
            // Both I1 details end with nothing available, because all 8 units are held.
            Assert.Equal(0m, Dec(db.Value("select sum(Available) from MatDetail where ItemUID = 'I1'")));
        }

        /// <summary>
        /// Status 13 should take unallocated stock from InvenDetail and leave the rest on a second
        /// row. With AutoReserve on, a status 13 request should come back with a different status.
        /// </summary>
        [Fact]
        public void CreateMatLinkAllocatesUnallocatedStockOrHoldsWithAutoReserve()
        {
            using Db db = Open();
            // ID1 has 8 unallocated, so a request for 10 gives one row of 8 at status 13 and a
            // second row of 2 at status 9. The 3 invoiced go on the first row only.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', '', '', 10, 13, 0, 0, 'OM1', @c output, '', 3
                select Quantity, LinkStatusCode, InvenDUID, JitCount, InvoicedQty from CustEquip order by RecUID");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal((8m, 13, 3m), (Dec(t.Rows[0]["Quantity"]), (int)t.Rows[0]["LinkStatusCode"], Dec(t.Rows[0]["InvoicedQty"])));
            Assert.Equal("ID1", t.Rows[0]["InvenDUID"]);
            Assert.Equal((2m, 9, 0m), (Dec(t.Rows[1]["Quantity"]), (int)t.Rows[1]["LinkStatusCode"], Dec(t.Rows[1]["InvoicedQty"])));
            // The allocation of 8 brings ID1's Unallocated from 8 to 0.
            Assert.Equal(0m, Dec(db.Value("select Unallocated from InvenDetail where UID = 'ID1'")));

            t = db.Run(D + @"update Defaults set AutoReserve = 1
                exec dbo.CreateMatLink '', '', '', 2, 13, 0, 0, 'OM2', @c output, '', 0
                select LinkStatusCode from CustEquip where UID = @c");
            // The test only checks that the status is not 13; it does not check which status
            // replaces it.
            Assert.NotEqual(13, t.Rows[0]["LinkStatusCode"]);
        }

        /// <summary>
        /// Statuses 7 and 8 should each insert a single row, filled in from the order, the location
        /// and the item.
        /// </summary>
        [Fact]
        public void CreateMatLinkInsertsOtherStatusesAsOneRow()
        {
            using Db db = Open();
            // The first call passes location L2 and 1 in the seventh place with status 7. The
            // second call asks for status 8 with no location.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L2', '', 1, 7, 0, 1, 'OM1', @c output, '', 3
                exec dbo.CreateMatLink '', '', '', 1, 8, 0, 0, 'OM1', @r output, '', 0
                select UID, LinkStatusCode, IsEquipment, Location, CustUID, ItemName, InvoicedQty, ItemCost, MatDetailUID from CustEquip where UID in (@c, @r) order by RecUID");
            Assert.Equal(2, t.Rows.Count);
            DataRow e = t.Rows[0];
            Assert.Equal(7, e["LinkStatusCode"]);
            Assert.True((bool)e["IsEquipment"]);
            Assert.Equal(("Van", "C1", "Widget"), ((string)e["Location"], (string)e["CustUID"], (string)e["ItemName"]));
            // ItemCost 5 comes from I1's Inventory cost, not from a MatDetail cost, because no
            // detail is held for this row.
            Assert.Equal((3m, 5m), (Dec(e["InvoicedQty"]), Dec(e["ItemCost"])));
            // The status 7 request makes exactly one row, even though its quantity could have been
            // split across details.
            Assert.Equal(1, db.Value("select count(*) from CustEquip where LinkStatusCode = 7"));
            // a linked-equipment request is held from stock
            Assert.Equal((1, "MD1"), ((int)t.Rows[1]["LinkStatusCode"], (string)t.Rows[1]["MatDetailUID"]));
            Assert.False((bool)t.Rows[1]["IsEquipment"]);
        }

        [Fact]
        public void ApplyHoldHoldsTheChosenDetailAndAnswersByTheRequestedQuantity()
        {
            using Db db = Open();
            // ForceJit is set to 1 first, so the test can show that ApplyHold resets it.
            DataTable t = db.Run(D + @"update OrderMat set ForceJit = 1 where UID = 'OM1'
                exec dbo.ApplyHold 2, 1, 'MD2', 0, 'OM1', @ok output, @c output, '', '', 0
                select @ok as ok, e.MatDetailUID, e.Quantity, (select ForceJit from OrderMat where UID = 'OM1') as fj from CustEquip e where e.UID = @c");
            // @ok is false here, yet a full 2-unit link on MD2 is created.
            Assert.False((bool)t.Rows[0]["ok"]);
            Assert.Equal("MD2", t.Rows[0]["MatDetailUID"]);
            Assert.Equal(2m, Dec(t.Rows[0]["Quantity"]));
            Assert.False((bool)t.Rows[0]["fj"]);

            // The first call asks for 0 on OM2; the second names a line that does not exist.
            t = db.Run(D + @"exec dbo.ApplyHold 0, 1, '', 0, 'OM2', @ok output, @c output, '', '', 0
                select @ok as ok, @c as c
                exec dbo.ApplyHold 2, 1, '', 0, 'nope', @ok output, @c output, '', '', 0
                select @ok as ok2, @c as c2, (select count(*) from CustEquip) as n");
            // a zero quantity links nothing and answers true; an unknown line links nothing
            Assert.True((bool)t.Rows[0]["ok"]);
            Assert.Equal("", t.Rows[0]["c"]);
            // The second select's results are read from Tables[1]. The count of 1 is the link left
            // over from the first batch.
            t = db.Shell.Tables[1];
            Assert.False((bool)t.Rows[0]["ok2"]);
            Assert.Equal("", t.Rows[0]["c2"]);
            Assert.Equal(1, t.Rows[0]["n"]);
        }

        /// <summary>
        /// SumMatView should report each detail's stock after applying the view's pending changes:
        /// an existing hold moved to delivered and a new hold.
        /// </summary>
        [Fact]
        public void SumMatViewTotalsStockByZoneLessPendingLinks()
        {
            using Db db = Open();
            // one held link of 3 on MD1, changed in the view to delivered; a new hold of 1 on MD2
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 3, 1, 0, 0, 'OM1', @c output, '', 0
                exec dbo.BuildMatView '#mv'
                exec dbo.FillMatView '#mv', 'OM1', 1
                update #mv set LinkStatusCode = 2, IsModified = 1
                insert into #mv (UID, MatUID, MatDetailUID, ItemUID, Quantity, LinkStatusCode, OldStatusCode, IsNew) values ('N1', 'OM1', 'MD2', 'I1', 1, 1, 0, 1)
                exec dbo.SumMatView '#mv', '#sum', 'I1', ''
                select UID, Quantity, Available, Reserved from #sum order by UID");
            // For MD1, delivering the 3 held units gives Quantity 6 − 3 = 3, Reserved 3 − 3 = 0
            // and Available 3.
            Assert.Equal(("MD1", 3m, 3m, 0m), ((string)t.Rows[0]["UID"], Dec(t.Rows[0]["Quantity"]), Dec(t.Rows[0]["Available"]), Dec(t.Rows[0]["Reserved"])));
            // For MD2, the new hold of 1 gives Available 2 − 1 = 1 and Reserved 1, and Quantity
            // stays 2.
            Assert.Equal(("MD2", 2m, 1m, 1m), ((string)t.Rows[1]["UID"], Dec(t.Rows[1]["Quantity"]), Dec(t.Rows[1]["Available"]), Dec(t.Rows[1]["Reserved"])));
        }

        /// <summary>
        /// SumMatView for zone Z1 should keep details in that zone and at the default location, and
        /// should add no-zone locations only when IncludeNoZone is set.
        /// </summary>
        [Fact]
        public void SumMatViewKeepsZoneDefaultAndOptionallyNoZoneLocations()
        {
            using Db db = Open();
            // L2 is put in Z1, L3 in Z2, and L4 has no zone. MD7 is in Z1 but holds 0.
            DataTable t = db.Run(@"update Location set ZoneUID = 'Z1' where UID = 'L2'
                insert into Location (UID, Name, ZoneUID) values ('L3', 'Far', 'Z2'), ('L4', 'Nozone', '')
                insert into MatDetail (UID, ItemUID, LocationUID, Quantity, Available) values ('MD4','I1','L2',5,5), ('MD5','I1','L3',7,7), ('MD6','I1','L4',1,1), ('MD7','I1','L2',0,0)
                exec dbo.BuildMatView '#mv'
                exec dbo.SumMatView '#mv', '#a', 'I1', 'Z1'
                update Defaults set IncludeNoZone = 1
                exec dbo.SumMatView '#mv', '#b', 'I1', 'Z1'
                select UID from #a order by UID
                select UID from #b order by UID");
            // MD1 and MD2 stay because they are at L1, the default location. MD4 is in Z1. MD5
            // (zone Z2), MD6 (no zone) and MD7 (zero quantity) are left out.
            Assert.Equal("MD1,MD2,MD4", string.Join(",", t.AsEnumerable().Select(r => r["UID"])));
            // With IncludeNoZone set, only MD6 at the no-zone location L4 is added.
            Assert.Equal("MD1,MD2,MD4,MD6", string.Join(",", db.Shell.Tables[1].AsEnumerable().Select(r => r["UID"])));
        }

        /// <summary>
        /// SumMatViewForOrder should apply the view's changes to reserved stock and leave out a
        /// location with Site set, unless that location is the customer's own.
        /// </summary>
        [Fact]
        public void SumMatViewForOrderMovesReservedAndSkipsOtherSites()
        {
            using Db db = Open();
            // 3 held on MD1; the view takes 1 of them out of hold and holds 1 new on MD2
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 3, 1, 0, 0, 'OM1', @c output, '', 0
                insert into Location (UID, Name, Site) values ('L9', 'Other site', 1)
                insert into MatDetail (UID, ItemUID, LocationUID, Quantity, Available) values ('MD9','I1','L9',4,4)
                exec dbo.BuildMatView '#mv'
                exec dbo.FillMatView '#mv', 'OM1', 1
                update #mv set Quantity = 1, LinkStatusCode = 9, IsModified = 1
                insert into #mv (UID, MatUID, MatDetailUID, ItemUID, Quantity, LinkStatusCode, OldStatusCode, IsNew) values ('N1', 'OM1', 'MD2', 'I1', 1, 1, 0, 1)
                exec dbo.SumMatViewForOrder '#mv', '#sum', 'I1', '', 'C1'
                select UID, Quantity, Available, Reserved from #sum order by UID");
            // Only two rows come back, because MD9 at the site location L9 is skipped.
            Assert.Equal(2, t.Rows.Count);
            // MD1 keeps its Quantity of 6. Reserved goes from 3 to 2 and Available from 3 to 4, as
            // 1 unit leaves the hold.
            Assert.Equal(("MD1", 6m, 4m, 2m), ((string)t.Rows[0]["UID"], Dec(t.Rows[0]["Quantity"]), Dec(t.Rows[0]["Available"]), Dec(t.Rows[0]["Reserved"])));
            // MD2 has its Available and Reserved checked, but not its Quantity.
            Assert.Equal(("MD2", 1m, 1m), ((string)t.Rows[1]["UID"], Dec(t.Rows[1]["Available"]), Dec(t.Rows[1]["Reserved"])));

            // the customer's own site counts
            Assert.Equal(3, db.Value(@"update Cust set LocationUID = 'L9' where UID = 'C1'
                exec dbo.SumMatViewForOrder '#mv', '#sum', 'I1', '', 'C1'
                select count(*) from #sum"));
        }

        /// <summary>
        /// AddMatViewPackItems should add a package's inventory lines to the view, with quantities
        /// multiplied by the package count. Non-inventory items and lines with UpdateInventory 0
        /// are skipped, and an unknown package adds nothing.
        /// </summary>
        [Fact]
        public void AddMatViewPackItemsAddsInventoryComponentsScaled()
        {
            using Db db = Open();
            // I2 gets Retail1 2 for pricing through PB1. PI2 has ManualPull set, PI3 is a
            // non-inventory item and PI4 has UpdateInventory 0.
            DataTable t = db.Run(@"insert into Inventory (UID, Number, Name, Cost, NonInventory) values ('I3','N3','Service kit',2,1)
                update Inventory set Retail1 = 2 where UID = 'I2'
                insert into PriceBook (UID, pbType, BaseCost, pbPct, RoundTo, Lower) values ('PB1', 0, 0, 10, 0, 0)
                insert into Package (UID, Number, Name) values ('P1','PK1','Kit')
                insert into PackItem (UID, PackUID, ItemUID, ItemName, ItemNum, Description, Quantity, UpdateInventory, ManualPull) values
                    ('PI1','P1','I1','Widget','N1','A widget',2,1,0), ('PI2','P1','I2','Bolt','N2','A bolt',4,1,1),
                    ('PI3','P1','I3','Service kit','N3','',1,1,0), ('PI4','P1','I2','Bolt','N2','skip',1,0,0)
                exec dbo.BuildMatView '#mv'
                exec dbo.AddMatViewPackItems 'P1', 3, 'OM1', '#mv', '', 'PB1', '1', 1
                exec dbo.AddMatViewPackItems 'P1', 1, 'OM1', '#mv', '', 'PB1', '1', 0
                exec dbo.AddMatViewPackItems 'nope', 1, 'OM1', '#mv', '', '', '', 0
                select ItemUID, ItemDesc, MatUID, PackUID, Quantity, ItemCost, ItemRetail, JitCount, LinkStatusCode, IsNew from #mv order by RecID");
            // Each of the two P1 calls adds two rows (I1 and I2), which gives 4; the call with
            // 'nope' adds none.
            Assert.Equal(4, t.Rows.Count);
            DataRow w = t.Rows[0], b = t.Rows[1], b2 = t.Rows[3];
            Assert.Equal(("I1", "A widget", "OM1", "P1"), ((string)w["ItemUID"], (string)w["ItemDesc"], (string)w["MatUID"], (string)w["PackUID"]));
            // With 3 packages, PI1's 2 becomes 6. The row comes in at status 9 with a JitCount of
            // 6.
            Assert.Equal((6m, 6m, 9), (Dec(w["Quantity"]), Dec(w["JitCount"]), (int)w["LinkStatusCode"]));
            Assert.True((bool)w["IsNew"]);
            // PI2's 4 × 3 = 12 comes in at status 13. Its retail is 0 because the first call
            // passes 1 as the last argument.
            Assert.Equal((12m, 13, 0m), (Dec(b["Quantity"]), (int)b["LinkStatusCode"], Dec(b["ItemRetail"])));
            // The second call, for 1 package with a last argument of 0, prices the bolt: cost 1,
            // retail 2.2.
            Assert.Equal((4m, 1m, 2.2m), (Dec(b2["Quantity"]), Dec(b2["ItemCost"]), Dec(b2["ItemRetail"])));
        }

        /// <summary>
        /// BuildCustEQ should number a customer's equipment rows and turn each ParentUID into the
        /// parent row's number.
        /// </summary>
        [Fact]
        public void BuildCustEQNumbersTheCustomersEquipmentWithParents()
        {
            using Db db = Open();
            // E4 is not equipment and E5 belongs to C2, so neither should appear. E1 → E2 → E3
            // form a chain of parents.
            DataTable t = db.Run(@"insert into CustEquip (UID, CustUID, ItemUID, Quantity, LinkStatusCode, IsEquipment, RefNo, ParentUID) values
                    ('E1','C1','I1',1,7,1,'A',null), ('E2','C1','I1',1,7,1,'B','E1'), ('E3','C1','I1',1,7,1,'C','E2'), ('E4','C1','I1',1,7,0,'D',null), ('E5','C2','I1',1,7,1,'E',null)
                exec dbo.BuildCustEQ '#ce', 'C1'
                select UID, ID, ParentID, IsNew from #ce order by ID");
            Assert.Equal(3, t.Rows.Count);
            // A row with no parent gets ParentID 0; E2's parent E1 is number 1, and E3's parent E2
            // is number 2.
            Assert.Equal(("E1", 1L, 0), ((string)t.Rows[0]["UID"], Convert.ToInt64(t.Rows[0]["ID"]), Convert.ToInt32(t.Rows[0]["ParentID"])));
            Assert.Equal(("E2", 2L, 1), ((string)t.Rows[1]["UID"], Convert.ToInt64(t.Rows[1]["ID"]), Convert.ToInt32(t.Rows[1]["ParentID"])));
            Assert.Equal(("E3", 3L, 2), ((string)t.Rows[2]["UID"], Convert.ToInt64(t.Rows[2]["ID"]), Convert.ToInt32(t.Rows[2]["ParentID"])));
            // With an empty customer the view comes back empty.
            Assert.Equal(0, db.Value("exec dbo.BuildCustEQ '#ce', '' select count(*) from #ce"));
        }

        /// <summary>
        /// FillMatView should replace the view's contents with the links chosen by a key of the
        /// kind given by each mode number.
        /// </summary>
        [Fact]
        public void BuildAndFillMatViewByEachMode()
        {
            using Db db = Open();
            // OM1 gets a hold of 3 on MD1 plus an allocation of 9, which splits into 8 and 1, so
            // OM1 has 3 rows totalling 12. OM2 holds 2 on MD3. E1 is a status 7 row on S1 with no
            // material line.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 3, 1, 0, 0, 'OM1', @c output, '', 0
                exec dbo.CreateMatLink '', '', '', 9, 13, 0, 0, 'OM1', @c output, '', 0
                exec dbo.CreateMatLink '', 'L2', '', 2, 1, 0, 0, 'OM2', @c output, '', 0
                insert into CustEquip (UID, CustUID, ItemUID, Quantity, LinkStatusCode, OrderUID) values ('E1','C1','I1',1,7,'S1')
                insert into OrderInvLink (UID, OrderUID, InvoiceUID) values ('OL1','S1','INV1')
                insert into POItem (UID, POUID, ItemUID) values ('POI1','PO1','I2')
                create table #n (m int, n int, q decimal(18,4))
                exec dbo.BuildMatView '#mv'
                exec dbo.FillMatView '#mv', 'OM1', 1
                insert into #n select 1, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'S1', 2
                insert into #n select 2, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'I1', 3
                insert into #n select 3, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'INV1', 4
                insert into #n select 4, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', '', 5
                insert into #n select 5, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'PO1', 6
                insert into #n select 6, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'MD1', 7
                insert into #n select 7, count(*), sum(OldQty) from #mv
                exec dbo.FillMatView '#mv', 'nope', 1
                insert into #n select 8, count(*), sum(OldQty) from #mv
                select m, n, q from #n order by m");
            // The counts are not cumulative, which shows that each fill empties the view first.
            // The S1 fill gives 5 rows, 12 + 2 + 1 = 15, including E1. The I1 and INV1 fills leave
            // E1 out, and the unknown key fills nothing.
            int[] counts = { 3, 5, 3, 4, 4, 1, 1, 0 };
            // There are only seven sums because the empty eighth fill has a null sum, which Dec
            // could not convert.
            decimal[] sums = { 12, 15, 12, 14, 14, 2, 3 };
            for (int i = 0; i < counts.Length; i++)
                Assert.Equal(counts[i], t.Rows[i]["n"]);
            for (int i = 0; i < sums.Length; i++)
                Assert.Equal(sums[i], Dec(t.Rows[i]["q"]));
        }

        /// <summary>
        /// ProcessMatView should save a changed quantity and a new row from the view back to
        /// CustEquip and MatDetail.
        /// </summary>
        [Fact]
        public void ProcessMatViewSavesNewAndChangedRows()
        {
            using Db db = Open();
            // The held 3 on MD1 are raised to 4 in the view. N1 adds a new hold of 1 on MD2. A
            // second call keyed by an unknown line follows.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 3, 1, 0, 0, 'OM1', @c output, '', 0
                exec dbo.BuildMatView '#mv'
                exec dbo.FillMatView '#mv', 'OM1', 1
                update #mv set Quantity = 4, IsModified = 1
                insert into #mv (UID, MatUID, OrderUID, MatDetailUID, ItemUID, LocationUID, Quantity, LinkStatusCode, IsNew, IsModified, IsDeleted, InvoicedQty, ZoneUID) values ('N1', 'OM1', 'S1', 'MD2', 'I1', '', 1, 1, 1, 0, 0, 0, '')
                exec dbo.ProcessMatView 'OrderMat', 'OrderPack', 'OrderServices', 'OrderTask', 'OrderDetail', 'OM1', '#mv', ''
                exec dbo.ProcessMatView 'OrderMat', 'OrderPack', 'OrderServices', 'OrderTask', 'OrderDetail', 'nope', '#mv', ''
                select e.MatDetailUID, e.Quantity, e.LinkStatusCode, m.Reserved from CustEquip e, MatDetail m where m.UID = e.MatDetailUID order by e.MatDetailUID");
            // Both rows reflect the first call: MD1's link is 4 with 4 reserved, and MD2's new
            // link is 1 with 1 reserved.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal(("MD1", 4m, 4m), ((string)t.Rows[0]["MatDetailUID"], Dec(t.Rows[0]["Quantity"]), Dec(t.Rows[0]["Reserved"])));
            Assert.Equal(("MD2", 1m, 1m), ((string)t.Rows[1]["MatDetailUID"], Dec(t.Rows[1]["Quantity"]), Dec(t.Rows[1]["Reserved"])));
        }

        /// <summary>
        /// dupMatView should copy a view row onto a new detail, location and serial number, and
        /// ProcessOrderMatView should save the changes across material lines.
        /// </summary>
        [Fact]
        public void DupMatViewAndProcessOrderMatViewAcrossMaterials()
        {
            using Db db = Open();
            // The arguments after the serial number are quantity 2 and cost 1; @r returns the UID
            // of the copy.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 3, 1, 0, 0, 'OM1', @c output, '', 0
                exec dbo.BuildMatView '#mv'
                exec dbo.FillMatView '#mv', 'S1', 2
                update #mv set InvoicedQty = 3
                exec dbo.dupMatView @c, '#mv', 'L2', 'MD3', 'SN1', 2, 1, @r output
                select OldUID, MatDetailUID, Quantity, OldQty, LocationUID, OldLocation, SerialNumber, ItemCost, InvoicedQty, IsNew, POCount from #mv where UID = @r");
            DataRow d = t.Rows[0];
            // OldUID points back to the single CustEquip link the copy came from.
            Assert.Equal(db.Value("select UID from CustEquip"), d["OldUID"]);
            Assert.Equal(("MD3", "L2", "L2", "SN1"), ((string)d["MatDetailUID"], (string)d["LocationUID"], (string)d["OldLocation"], (string)d["SerialNumber"]));
            // The copy's InvoicedQty comes out as 2, not the source row's 3.
            Assert.Equal((2m, 2m, 1m, 2m), (Dec(d["Quantity"]), Dec(d["OldQty"]), Dec(d["ItemCost"]), Dec(d["InvoicedQty"])));
            Assert.True((bool)d["IsNew"]);

            // the old row is deleted, the copy becomes a hold on OM2
            t = db.Run(@"update #mv set IsDeleted = 1, IsModified = 1 where IsNew = 0
                update #mv set MatUID = 'OM2', ItemUID = 'I2', InvoicedQty = 0 where IsNew = 1
                exec dbo.ProcessOrderMatView '#mv'
                select MatUID, MatDetailUID, Quantity, LinkStatusCode from CustEquip");
            // Only the copy survives, now as a hold of 2 on MD3 for OM2.
            Assert.Single(t.Rows);
            Assert.Equal(("OM2", "MD3", 2m, 1), ((string)t.Rows[0]["MatUID"], (string)t.Rows[0]["MatDetailUID"], Dec(t.Rows[0]["Quantity"]), (int)t.Rows[0]["LinkStatusCode"]));
            // Deleting the hold of 3 brings MD1's Available from 3 back to 6.
            Assert.Equal(6m, Dec(db.Value("select Available from MatDetail where UID = 'MD1'")));
        }

        /// <summary>
        /// SplitMatLink should give the requested quantity to a new link at the new status and put
        /// the rest back at the old status. Splitting the whole quantity, or an unknown link,
        /// returns an empty UID.
        /// </summary>
        [Fact]
        public void SplitMatLinkLeavesTheRestAtTheOldStatus()
        {
            using Db db = Open();
            // All 6 units on MD1 are held and then delivered, which empties MD1. The split then
            // takes 2 at status 2.
            DataTable t = db.Run(D + @"exec dbo.CreateMatLink '', 'L1', '', 6, 1, 0, 0, 'OM1', @c output, '', 0
                update CustEquip set LinkStatusCode = 2 where UID = @c
                exec dbo.SplitMatLink @c, 2, 2, '', 0, @r output
                select UID, Quantity, LinkStatusCode, MatDetailUID, case when UID = @r then 1 else 0 end as isNew from CustEquip order by Quantity desc");
            Assert.Equal(2, t.Rows.Count);
            // The original row keeps the rest, 6 − 2 = 4, and goes back to its old status 1. The
            // new row holds the 2 delivered.
            Assert.Equal((4m, 1, 0), (Dec(t.Rows[0]["Quantity"]), (int)t.Rows[0]["LinkStatusCode"], (int)t.Rows[0]["isNew"]));
            Assert.Equal((2m, 2, 1), (Dec(t.Rows[1]["Quantity"]), (int)t.Rows[1]["LinkStatusCode"], (int)t.Rows[1]["isNew"]));
            // 2 delivered left the detail; the other 4 are held on it again
            Assert.Equal((4m, 4m), (Dec(db.Value("select Quantity from MatDetail where UID = 'MD1'")), Dec(db.Value("select Reserved from MatDetail where UID = 'MD1'"))));

            // splitting the whole quantity, or an unknown link, splits nothing
            t = db.Run(D + @"declare @u varchar(20) = (select UID from CustEquip where Quantity = 4)
                exec dbo.SplitMatLink @u, 4, 2, '', 0, @r output
                select @r as whole
                exec dbo.SplitMatLink 'nope', 1, 2, '', 0, @r output
                select @r as unknown, (select count(*) from CustEquip) as n");
            // A split of 4 out of 4 leaves nothing for the old row, so no new link is made.
            Assert.Equal("", t.Rows[0]["whole"]);
            // Both empty answers and the unchanged count of 2 are read from the second select's
            // results.
            Assert.Equal("", db.Shell.Tables[1].Rows[0]["unknown"]);
            Assert.Equal(2, db.Shell.Tables[1].Rows[0]["n"]);
        }
    }
}
