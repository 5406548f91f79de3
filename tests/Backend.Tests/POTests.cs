/*
 * Runs T-SQL scripts that exercise the PO triggers and stored procedures, then reads the resulting
 * rows back and checks them. The setup strings build on one another. Setup seeds zones, locations,
 * vendors, PO statuses, a user, a service item and two items. Po, Order and Mins each append their
 * own rows to Setup, and Kit extends Po. Each test creates and disposes its own Db. It sends a
 * fixture plus the statements under test through Run, which also fails the test on an error
 * message, and then checks results with plain queries or single values.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/PO.cs: purchase order triggers and procedures, run through T-SQL.</summary>
    public class POTests
    {
        // Two vendors, two stocked items (I2 serialized), two locations in one zone, the PO statuses and a user.
        // The order header's own trigger is not the subject here, so it is switched off.
        const string Setup = @"alter table Service disable trigger all
            insert into Zones (UID, Name) values ('Z1', 'North')
            insert into Location (UID, Name, ZoneUID, Zone, Address1, City, St, Zip) values ('L1', 'Main WH', 'Z1', 'North', '1 Dock Rd', 'Springfield', 'IL', '62701')
            insert into Location (UID, Name, ZoneUID, Zone) values ('L2', 'Van 2', 'Z1', 'North')
            insert into Vendor (UID, Name, AccountNum, ZoneUID, POEmail) values ('V1', 'Acme Supply', 'AC-1', 'Z1', 'po@acme.test')
            insert into Vendor (UID, Name, AccountNum, ZoneUID) values ('V2', 'Bolt Co', 'BC-2', 'Z1')
            insert into POStatus (UID, Name, defaultNew, defaultClose) values ('S1', 'Open', 1, 0), ('S2', 'Closed', 0, 1)
            insert into SMPUser (UID, Name, UserName) values ('U1', 'Jane Doe', 'jdoe')
            insert into InvenCondition (UID, Name) values ('C1', 'New')
            insert into ServiceItem (UID, Name, Cost) values ('SI1', 'Install labor', 30)
            insert into Inventory (UID, Name, Number, Description, Cost, Retail1, VendorUID, DefaultLocationUID, DefaultLocation, Reorder, NonInventory, Serialized)
              values ('I1', 'Widget', 'W-1', 'A widget', 10, 20, 'V1', 'L1', 'Main WH', 5, 0, 0), ('I2', 'Gadget', 'G-2', 'A gadget', 4, 9, 'V2', 'L1', 'Main WH', 10, 0, 1)
            ";

        // PO P1 from V1: 3 widgets at 10 and 2 gadgets at 4.50.
        const string Po = Setup + @"insert into PO (UID, VendorUID, LocationUID, TakenByUID, ZoneUID, fShipPhone) values ('P1', 'V1', 'L1', 'U1', 'Z1', '5551234567')
            insert into POItem (UID, POUID, ItemUID, ItemNum, ItemName, VendorUID, LocationUID, Quantity, ItemCost, PONumber)
              values ('PI1', 'P1', 'I1', 'W-1', 'Widget', 'V1', 'L1', 3, 10, 1), ('PI2', 'P1', 'I2', 'G-2', 'Gadget', 'V1', 'L1', 2, 4.5, 1)
            ";

        // Service order SV1: 2 widgets from V1 waiting as JIT at L1 (CE1), 3 gadgets from V2 with no location (CE2).
        const string Order = Setup + @"insert into Service (UID, OrderNumber, CustUID, CustName, ZoneUID, Zone, RefNum, AssignedToUID) values ('SV1', 101, 'CU1', 'Jones', 'Z1', 'North', 'REF-101', 'U1')
            insert into OrderMat (UID, OrderUID, OrderNumber, CustUID, CustName, ItemUID, ItemName, ItemNum, ItemDesc, VendorUID, Cost, Quantity, IsPackage, IsBreakOut, CostAsPackage, AsGroup)
              values ('M1', 'SV1', 101, 'CU1', 'Jones', 'I1', 'Widget', 'W-1', 'A widget', 'V1', 10, 2, 0, 0, 0, 0)
            insert into OrderMat (UID, OrderUID, OrderNumber, CustUID, CustName, ItemUID, ItemName, ItemNum, ItemDesc, VendorUID, Cost, Quantity, IsPackage, IsBreakOut, CostAsPackage, AsGroup)
              values ('M2', 'SV1', 101, 'CU1', 'Jones', 'I2', 'Gadget', 'G-2', 'A gadget', 'V2', 4, 3, 0, 0, 0, 0)
            insert into CustEquip (UID, MatUID, OrderUID, OrderNumber, ItemUID, ItemName, ItemNum, LocationUID, Quantity, JitCount, POCount, LinkStatusCode, ItemCost)
              values ('CE1', 'M1', 'SV1', 101, 'I1', 'Widget', 'W-1', 'L1', 2, 2, 0, 9, 10)
            insert into CustEquip (UID, MatUID, OrderUID, OrderNumber, ItemUID, ItemName, ItemNum, LocationUID, Quantity, JitCount, POCount, LinkStatusCode, ItemCost)
              values ('CE2', 'M2', 'SV1', 101, 'I2', 'Gadget', 'G-2', '', 3, 0, 0, 0, 4)
            ";

        // Minimum levels at L1 (widget 12, gadget 5) and L2 (widget 0); the widget has a preferred vendor item in the zone.
        const string Mins = Setup + @"insert into VendItem (UID, ItemUID, VendorUID, ZoneUID, POCost, Cost, Preferred, MPartNum, VPartNum, Description)
              values ('VI1', 'I1', 'V1', 'Z1', 8, 8, 1, 'MP-W', 'VP-W', 'Widget from Acme')
            insert into InvenDetail (UID, ItemUID, LocationUID, MinLevel) values ('D1', 'I1', 'L1', 12), ('D2', 'I2', 'L1', 5), ('D3', 'I1', 'L2', 0)
            ";

        // Kit K1 on P1 as package line PKL: 2 widgets, 1 gadget and 1 hour of labor per kit.
        const string Kit = Po + @"insert into VendItem (UID, ItemUID, VendorUID, ZoneUID, POCost, Cost) values ('VI1', 'I1', 'V1', 'Z1', 8, 8)
            insert into Inventory (UID, Name, Number, Cost, VendorUID, NonInventory) values ('K1', 'Kit', 'K-1', 0, 'V1', 1)
            insert into PackItem (UID, PackUID, ItemUID, ItemName, ItemNum, Description, Quantity, isLabor, UpdateInventory)
              values ('K1A', 'K1', 'I1', 'Widget', 'W-1', 'Kit widget', 2, 0, 1), ('K1B', 'K1', 'I2', 'Gadget', 'G-2', 'Kit gadget', 1, 0, 1), ('K1C', 'K1', 'SI1', 'Install labor', '', 'Kit labor', 1, 1, 0)
            insert into POItem (UID, POUID, ItemUID, ItemName, VendorUID, LocationUID, Quantity, ItemCost, IsPackage, IsBreakOut, CostAsPackage, AsGroup)
              values ('PKL', 'P1', 'K1', 'Kit', 'V1', 'L1', 3, 50, 1, 0, 0, 1)
            ";

        /// <summary>Runs T-SQL that must neither fail nor report a failed query.</summary>
        static DataTable Run(Db db, string sql)
        {
            // Executes the whole script first and inspects the shell's messages afterwards.
            DataTable t = db.Run(sql);
            // A message starting with "Error" fails the test right here. A broken statement is
            // then reported at its source, not later as a mismatched value.
            Assert.DoesNotContain(db.Shell.Messages, m => m.StartsWith("Error"));
            // Callers read the returned table when their script ends in a select of output
            // parameters.
            return t;
        }

        // ---------- triggers ----------

        [Fact]
        public void POUpdateNumbersANewPOAndFillsItsCodesAndTotal()
        {
            using Db db = new Db();
            // P1 is inserted with no number, reference, status, names or total. Every value
            // asserted below must therefore be filled in when the PO and its lines are written.
            Run(db, Po);
            DataRow r = db.Run("select PONumber, RefNum, POStatus, vName, TakenBy, Location, Total, SHIPPHONE from PO where UID = 'P1'").Rows[0];
            // P1 is the first PO, so it gets number 1, and RefNum holds the same number as text.
            Assert.Equal(1, r["PONumber"]);
            Assert.Equal("1", r["RefNum"]);
            // The status name is "Open", the POStatus row flagged defaultNew. vName, TakenBy and
            // Location are the names of V1, U1 and L1.
            Assert.Equal("Open", r["POStatus"]);
            Assert.Equal("Acme Supply", r["vName"]);
            Assert.Equal("Jane Doe", r["TakenBy"]);
            Assert.Equal("Main WH", r["Location"]);
            // 39 = 3 widgets × 10 on PI1 + 2 gadgets × 4.50 on PI2.
            Assert.Equal(39m, r["Total"]);
            // The phone inserted as fShipPhone is expected back in the SHIPPHONE column.
            Assert.Equal("5551234567", r["SHIPPHONE"]);
        }

        [Fact]
        public void POUpdateClosesAPOWithNoOpenLinesAndReopensIt()
        {
            using Db db = new Db();
            // Canceling both lines leaves no open line. The PO closes and takes the name of the
            // defaultClose status.
            Run(db, Po + "update POItem set Canceled = 1");
            DataRow r = db.Run("select Closed, POStatus from PO").Rows[0];
            Assert.Equal(true, r["Closed"]);
            Assert.Equal("Closed", r["POStatus"]);
            // Uncanceling a single line is enough to reopen the PO.
            Run(db, "update POItem set Canceled = 0 where UID = 'PI2'");
            Assert.Equal(false, db.Value("select Closed from PO"));
            // With Defaults.NoPOAutoclose set, canceling the last open line again leaves the PO
            // open. The two statements share one batch, separated only by spaces.
            Run(db, "update Defaults set NoPOAutoclose = 1  update POItem set Canceled = 1 where UID = 'PI2'");
            Assert.Equal(false, db.Value("select Closed from PO"));
        }

        [Fact]
        public void POUpdateDeletesTheLinesOfADeletedPO()
        {
            using Db db = new Db();
            // Deleting the header must take its lines with it, so no POItem rows are left.
            Run(db, Po + "delete from PO where UID = 'P1'");
            Assert.Equal(0, db.Value("select count(*) from POItem"));
        }

        [Fact]
        public void POItemUpdateTotalsALineAndReceivesItFromItsLinks()
        {
            using Db db = new Db();
            // One link of 4 units marked "Added to Inventory" is placed against PI1, which orders
            // 3.
            Run(db, Po + "insert into POLink (UID, POUID, POItemUID, DestType, Qty) values ('PL1', 'P1', 'PI1', 'Added to Inventory', 4)");
            DataRow r = db.Run("select TotalCost, ActualQty, Received, BackOrder from POItem where UID = 'PI1'").Rows[0];
            // TotalCost 30 = 3 × 10. ActualQty is the sum of the link quantities, here the single
            // 4.
            Assert.Equal(30m, r["TotalCost"]);
            Assert.Equal(4m, r["ActualQty"]);
            // 4 received covers the 3 ordered, so the line counts as received with no back order.
            Assert.Equal(true, r["Received"]);
            Assert.Equal(false, r["BackOrder"]);
            // 3 ordered <= 4 received - 2 back-ordered fails
            Run(db, "update POItem set BOQty = 2 where UID = 'PI1'");
            // Changing BOQty alone makes the line reevaluate, and both flags swap.
            r = db.Run("select Received, BackOrder from POItem where UID = 'PI1'").Rows[0];
            Assert.Equal(false, r["Received"]);
            Assert.Equal(true, r["BackOrder"]);
        }

        [Fact]
        public void POItemUpdateCopiesGroupingToComponentsAndRepricesReceivedStock()
        {
            using Db db = new Db();
            // C1a becomes a component of PI2 through PackDetail, and PI2 is then switched to
            // grouped, package costing. Separately, 2 units of PI1 are received at 10. The link is
            // then billed and PI1's cost is changed twice, to 12 and then to 9.
            Run(db, Po + @"insert into POItem (UID, POUID, ItemUID, Quantity, PackDetail) values ('C1a', 'P1', 'I1', 1, 'PI2')
                update POItem set AsGroup = 1, CostAsPackage = 1 where UID = 'PI2'
                exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 2, 'Z1'
                update POLink set BillID = 'B-1' where POItemUID = 'PI1'
                update POItem set ItemCost = 12 where UID = 'PI1'
                update POItem set ItemCost = 9 where UID = 'PI1'");
            // The component picks up AsGroup and CostAsPackage from its parent PI2 after the
            // parent is updated.
            DataRow c = db.Run("select AsGroup, CostAsPackage from POItem where UID = 'C1a'").Rows[0];
            Assert.Equal(true, c["AsGroup"]);
            Assert.Equal(true, c["CostAsPackage"]);
            // The received stock detail follows the line cost to its latest value, 9.
            Assert.Equal(9m, db.Value("select ItemCost from MatDetail where ItemUID = 'I1'"));
            // 10 -> 12 is an increase of 2, 12 -> 9 a decrease of 3, each for the 2 received units
            DataTable q = db.Run("select TransType, TransCost, TransQty from qbAdjusts order by RecUID");
            // Each cost change on billed, received stock writes one qbAdjusts row, so two changes
            // give 2 rows.
            Assert.Equal(2, q.Rows.Count);
            // Read in RecUID order, the first row has type "1" and a cost difference of 2, for 12
            // − 10.
            Assert.Equal(("1", 2m, 2m), ((string)q.Rows[0][0], (decimal)q.Rows[0][1], (decimal)q.Rows[0][2]));
            // The second row has type "2" and a cost difference of 3, for 12 − 9. Both rows cover
            // the 2 received units.
            Assert.Equal(("2", 3m, 2m), ((string)q.Rows[1][0], (decimal)q.Rows[1][1], (decimal)q.Rows[1][2]));
        }

        [Fact]
        public void POItemUpdateRepricesAReceiptInTwoPartsWithoutAddingStock()
        {
            using Db db = new Db();
            // Two receipts of 2 and 1 units at cost 10 are followed by a single change of PI1's
            // cost to 12.
            Run(db, Po + @"exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 2, 'Z1'
                exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 1, 'Z1'
                update POItem set ItemCost = 12 where UID = 'PI1'");
            // On-hand quantity stays at 3 = 2 + 1. Repricing must not add the received units a
            // second time.
            Assert.Equal(3m, db.Value("select Quantity from Inventory where UID = 'I1'"));
            // Every available unit from both receipts carries the new cost: 2 + 1 = 3 at 12.
            Assert.Equal(3m, db.Value("select sum(Available) from MatDetail where ItemCost = 12"));
        }

        [Fact]
        public void POLinkUpdateMarksBillAndPOIdsExported()
        {
            using Db db = new Db();
            // A link inserted already holding a BillID is flagged BillExported. POExported stays
            // false because POID is not set yet.
            Run(db, Po + "insert into POLink (UID, POUID, POItemUID, DestType, Qty, BillID) values ('PL1', 'P1', 'PI1', 'Service Item', 1, 'B-7')");
            DataRow r = db.Run("select BillExported, POExported from POLink").Rows[0];
            Assert.Equal(true, r["BillExported"]);
            Assert.Equal(false, r["POExported"]);
            // Setting POID on the existing link turns POExported on.
            Run(db, "update POLink set POID = 'Q-9'");
            Assert.Equal(true, db.Value("select POExported from POLink"));
        }

        // ---------- procedures ----------

        [Fact]
        public void CalcPOTotalsRecalculatesAnExistingPO()
        {
            using Db db = new Db();
            // TotalCost on PI1 is forced to 60 with the line triggers off, so they cannot put it
            // back to 30. They are switched on again so the later calls behave as usual.
            Run(db, Po + @"alter table POItem disable trigger all
                update POItem set TotalCost = 60 where UID = 'PI1'
                alter table POItem enable trigger all");
            // The output bit is true when the PO exists (P1) and false for the unknown "NOPE".
            DataTable t = Run(db, @"declare @a bit, @b bit
                exec dbo.CalcPOTotals 'P1', @a output
                exec dbo.CalcPOTotals 'NOPE', @b output
                select @a as a, @b as b, (select Total from PO) as total");
            Assert.Equal(true, t.Rows[0]["a"]);
            Assert.Equal(false, t.Rows[0]["b"]);
            // 69 = the forced 60 on PI1 + 9 on PI2. The header total is summed from the stored
            // line totals, not from quantity × cost.
            Assert.Equal(69m, t.Rows[0]["total"]);
        }

        [Fact]
        public void ApplyPOStatusMovesJitToThePOAndBack()
        {
            using Db db = new Db();
            // PX1 is a free-standing line for 2 widgets at 12.5 going to L2. In the first
            // ApplyPOStatus call the last argument is 0.
            Run(db, Order + @"insert into POItem (UID, ItemUID, Quantity, ItemCost, LocationUID) values ('PX1', 'I1', 2, 12.5, 'L2')
                exec dbo.ApplyPOStatus 'CE1', '', 'PX1', 1, 'SV1', 101, 0");
            // With 0 as the last argument, none of CE1's units move onto the PO.
            Assert.Equal(0m, db.Value("select POCount from CustEquip where UID = 'CE1'"));
            // With 2 as the last argument, the 2 JIT units move onto the PO.
            Run(db, "exec dbo.ApplyPOStatus 'CE1', '', 'PX1', 1, 'SV1', 101, 2");
            DataRow r = db.Run("select JitCount, POCount, LinkStatusCode, POStatusCode, ItemCost, POItemUID from CustEquip where UID = 'CE1'").Rows[0];
            // After the move: JitCount 2 → 0, POCount 0 → 2, link code 9 → 10 and PO status code
            // 1.
            Assert.Equal((0m, 2m, 10, 1), ((decimal)r["JitCount"], (decimal)r["POCount"], (int)r["LinkStatusCode"], (int)r["POStatusCode"]));
            // CE1 takes over PX1's cost of 12.5 in place of its own 10.
            Assert.Equal(12.5m, r["ItemCost"]);
            Assert.Equal("PX1", r["POItemUID"]);
            // A status of 3 sends the 2 units back from POCount to JitCount and returns the link
            // code to 9.
            Run(db, "exec dbo.ApplyPOStatus 'CE1', '', 'PX1', 3, 'SV1', 101, 2");
            r = db.Run("select JitCount, POCount, LinkStatusCode, POStatusCode, LocationUID from CustEquip where UID = 'CE1'").Rows[0];
            Assert.Equal((2m, 0m, 9, 3), ((decimal)r["JitCount"], (decimal)r["POCount"], (int)r["LinkStatusCode"], (int)r["POStatusCode"]));
            // CE1's location becomes PX1's L2, replacing its own L1.
            Assert.Equal("L2", r["LocationUID"]);
        }

        [Fact]
        public void ApplyPOStatusOfPartOfTheJitLeavesTheRestWaiting()
        {
            using Db db = new Db();
            // CE1 now waits for 5 units while PX1 orders only 3. The apply call passes 3 as its
            // last argument.
            Run(db, Order + @"update CustEquip set Quantity = 5, JitCount = 5 where UID = 'CE1'
                insert into POItem (UID, ItemUID, Quantity, ItemCost, LocationUID) values ('PX1', 'I1', 3, 12.5, 'L1')
                exec dbo.ApplyPOStatus 'CE1', '', 'PX1', 1, 'SV1', 101, 3");
            DataRow r = db.Run("select JitCount, POCount, LinkStatusCode from CustEquip where UID = 'CE1'").Rows[0];
            // 5 − 3 = 2 units stay JIT and 3 go on the PO. The row shows link code 10 even though
            // part of it still waits.
            Assert.Equal((2m, 3m, 10), ((decimal)r["JitCount"], (decimal)r["POCount"], (int)r["LinkStatusCode"]));
        }

        [Fact]
        public void ReversePOStatusCancelsAnOrderedJitRow()
        {
            using Db db = new Db();
            // CE1 is first put onto PX1, as in the apply test, and then reversed with the same
            // arguments. The output bit is true for the row found and false for "NOPE".
            DataTable t = Run(db, Order + @"insert into POItem (UID, ItemUID, Quantity, ItemCost) values ('PX1', 'I1', 2, 10)
                exec dbo.ApplyPOStatus 'CE1', '', 'PX1', 1, 'SV1', 101, 2
                declare @a bit, @b bit
                exec dbo.ReversePOStatus 'CE1', '', 'PX1', 1, 'SV1', 101, 2, @a output
                exec dbo.ReversePOStatus 'NOPE', '', 'PX1', 1, 'SV1', 101, 2, @b output
                select @a as a, @b as b");
            Assert.Equal(true, t.Rows[0]["a"]);
            Assert.Equal(false, t.Rows[0]["b"]);
            DataRow r = db.Run("select JitCount, LinkStatusCode, POStatusCode from CustEquip where UID = 'CE1'").Rows[0];
            // The reversal gives the 2 units back to JitCount, restores link code 9 and sets PO
            // status code 4.
            Assert.Equal((2m, 9, 4), ((decimal)r["JitCount"], (int)r["LinkStatusCode"], (int)r["POStatusCode"]));
            // One inventory transaction of type "19" records the 2 units with a negative quantity.
            Assert.Equal(-2m, db.Value("select TransQty from InvenTrans where TransType = '19'"));
        }

        [Fact]
        public void AddPackageToPOAddsScaledComponentLines()
        {
            using Db db = new Db();
            // K1 is expanded onto P1 under package line PKL for 3 kits, with 0 as the final
            // argument.
            Run(db, Kit + "exec dbo.AddPackageToPO 'K1', 1, 3, 'P1', 'PKL', 'Z1', 0");
            // Component lines are the ones whose PackDetail points at PKL. The expected order is
            // widget, gadget, labor.
            DataTable t = db.Run("select ItemUID, ItemDesc, Quantity, ItemCost, TotalCost, IsBreakOut, AsGroup from POItem where PackDetail = 'PKL' order by RecUID");
            // One line for each PackItem row, labor included, so 3.
            Assert.Equal(3, t.Rows.Count);
            // the widget takes the vendor's zone price, the gadget the item's cost, the labor the service item's cost
            Assert.Equal(("I1", "Kit widget", 6m, 8m, 48m), ((string)t.Rows[0][0], (string)t.Rows[0][1], (decimal)t.Rows[0][2], (decimal)t.Rows[0][3], (decimal)t.Rows[0][4]));
            // Gadget: 1 per kit × 3 kits = 3 units at the item's cost of 4.
            Assert.Equal(("I2", 3m, 4m), ((string)t.Rows[1][0], (decimal)t.Rows[1][2], (decimal)t.Rows[1][3]));
            // Labor: 1 hour × 3 kits = 3 at the service item's cost of 30, totalling 90. Widget: 2
            // × 3 = 6 at 8, totalling 48.
            Assert.Equal(("SI1", 3m, 90m), ((string)t.Rows[2][0], (decimal)t.Rows[2][2], (decimal)t.Rows[2][4]));
            // The component carries the AsGroup flag that PKL was inserted with.
            Assert.Equal(true, t.Rows[2]["AsGroup"]);
            // With the components priced, the package line's own cost is cleared to 0, so the kit
            // is not counted twice in the total.
            Assert.Equal(0m, db.Value("select ItemCost from POItem where UID = 'PKL'"));
            // the gadget is on order for P1's 2 and the kit's 3, not for the labor line
            Assert.Equal(5m, db.Value("select OnOrder from Inventory where UID = 'I2'"));
            // 189 = P1's original 39 + 48 (widgets) + 12 (gadgets) + 90 (labor), with PKL
            // contributing 0.
            Assert.Equal(189m, db.Value("select Total from PO"));
        }

        [Fact]
        public void AddPackageToPOWithoutCostKeepsThePackagePrice()
        {
            using Db db = new Db();
            // A final argument of 1 adds the components without prices.
            Run(db, Kit + "exec dbo.AddPackageToPO 'K1', 1, 1, 'P1', 'PKL', 'Z1', 1");
            // All component costs are 0, so the sum is 0.
            Assert.Equal(0m, db.Value("select sum(ItemCost) from POItem where PackDetail = 'PKL'"));
            // PKL keeps its own price of 50, which stays the only cost for the kit.
            Assert.Equal(50m, db.Value("select ItemCost from POItem where UID = 'PKL'"));
        }

        [Fact]
        public void ReceivePOItemPutsTheLineIntoStock()
        {
            using Db db = new Db();
            // 2 of PI1's 3 widgets are received in condition C1. The second call names a missing
            // line and must still finish without an error message.
            Run(db, Po + @"exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 2, 'Z1'
                exec dbo.ReceivePOItem 'NOPE', '', 'C1', '', 2, 'Z1'");
            DataRow d = db.Run("select LocationUID, Quantity, Available, ItemCost, InvConditionUID from MatDetail").Rows[0];
            // One stock detail at the line's location L1: 2 units, all available, at the line cost
            // 10, in condition C1.
            Assert.Equal(("L1", 2m, 2m, 10m, "C1"), ((string)d[0], (decimal)d[1], (decimal)d[2], (decimal)d[3], (string)d[4]));
            DataRow l = db.Run("select DestType, Qty from POLink").Rows[0];
            // Assert.Equal compares case-sensitively, so the stored DestType is exactly "Added to
            // inventory".
            Assert.Equal("Added to inventory", l["DestType"]);
            Assert.Equal(2m, l["Qty"]);
            DataRow i = db.Run("select ActualQty, Received from POItem where UID = 'PI1'").Rows[0];
            Assert.Equal(2m, i["ActualQty"]);
            // Only 2 of 3 have arrived, so the line is not yet received.
            Assert.Equal(false, i["Received"]);
            DataRow v = db.Run("select Quantity, OnOrder, LastReceived from Inventory where UID = 'I1'").Rows[0];
            Assert.Equal(2m, v["Quantity"]);
            // OnOrder = 3 ordered − 2 received = 1. Quantity rises from 0 to 2.
            Assert.Equal(1m, v["OnOrder"]);
            // LastReceived is stored as a date with no time, matching DateTime.Now.Date.
            Assert.Equal(DateTime.Now.Date, v["LastReceived"]);
        }

        [Fact]
        public void ReceivePOItemOfAServiceLineOnlyLinksIt()
        {
            using Db db = new Db();
            // SVL is a service line for 4 at 30. It is received with a quantity of 1 and no
            // condition.
            Run(db, Po + @"insert into POItem (UID, POUID, ItemUID, Quantity, ItemCost, IsService) values ('SVL', 'P1', 'SI1', 4, 30, 1)
                exec dbo.ReceivePOItem 'SVL', '', '', '', 1, 'Z1'");
            DataRow l = db.Run("select DestType, Qty from POLink").Rows[0];
            // The link records the line's full 4 rather than the 1 passed.
            Assert.Equal(("Service Item", 4m), ((string)l[0], (decimal)l[1]));
            // A service line creates no stock detail.
            Assert.Equal(0, db.Value("select count(*) from MatDetail"));
        }

        [Fact]
        public void ReceivePOItemBreaksAnUnbrokenPackageIntoItsStockedParts()
        {
            using Db db = new Db();
            // PKL was inserted with IsBreakOut 0, and receiving 2 kits splits it into its stocked
            // parts.
            Run(db, Kit + "exec dbo.ReceivePOItem 'PKL', '', 'C1', '', 2, 'Z1'");
            DataTable t = db.Run("select ItemUID, LocationUID, Quantity from MatDetail order by ItemUID");
            // Only the two parts flagged UpdateInventory are stocked. The labor part SI1 creates
            // no detail.
            Assert.Equal(2, t.Rows.Count);
            // Widgets: 2 per kit × 2 kits = 4, placed at the package line's location L1.
            Assert.Equal(("I1", "L1", 4m), ((string)t.Rows[0][0], (string)t.Rows[0][1], (decimal)t.Rows[0][2]));
            // Gadgets: 1 per kit × 2 kits = 2.
            Assert.Equal(("I2", 2m), ((string)t.Rows[1][0], (decimal)t.Rows[1][2]));
            // One "PO Receive" transaction per stocked part, each recorded against P1.
            Assert.Equal(2, db.Value("select count(*) from InvenTrans where TransProc = 'PO Receive' and OrderUID = 'P1' and ItemUID in ('I1', 'I2')"));
        }

        [Fact]
        public void ReceivePOItemOfAJitLineServesTheWaitingCustomerRow()
        {
            using Db db = new Db();
            // A 1 as the second argument orders only JIT rows, so the new PO has a line for CE1.
            // That line is found through CustEQUID and fully received.
            Run(db, Order + @"declare @r int, @pi varchar(20)
                exec dbo.CreatePOFromOrder 'SV1', 1, 'U1', @r output
                select @pi = UID from POItem where CustEQUID = 'CE1'
                exec dbo.ReceivePOItem @pi, '', 'C1', '', 2, 'Z1'");
            DataRow c = db.Run("select LinkStatusCode, POStatusCode, POCount, MatDetailUID from CustEquip where UID = 'CE1'").Rows[0];
            // CE1 ends with link code 1, PO status code 2 and nothing left on order.
            Assert.Equal((1, 2, 0m), ((int)c[0], (int)c[1], (decimal)c[2]));
            // CE1 points at the single stock detail created by the receipt.
            Assert.Equal(db.Value("select UID from MatDetail"), c["MatDetailUID"]);
            // Two links are made, counted across both DestType values, for the stock added and the
            // JIT served.
            Assert.Equal(2, db.Value("select count(*) from POLink where DestType in ('Added to Inventory', 'Cleared Jit')"));
            DataRow i = db.Run("select JitCount, ActualQty, Received from POItem").Rows[0];
            // The line's own JitCount drops to 0 and all 2 units count as received.
            Assert.Equal((0m, 2m, true), ((decimal)i[0], (decimal)i[1], (bool)i[2]));
        }

        [Fact]
        public void ReceivePOItemBySerialReportsEachMistake()
        {
            using Db db = new Db();
            // Each call receives one serial by PO UID and item number. The later calls try a
            // repeat serial, an unknown PO and an item number that is not on P1.
            DataTable t = Run(db, Po + @"declare @ok int, @dup int, @po int, @item int
                exec dbo.ReceivePOItemBySerial 'P1', 'G-2', 'SN1', 1, '', @ok output
                exec dbo.ReceivePOItemBySerial 'P1', 'G-2', 'SN1', 1, '', @dup output
                exec dbo.ReceivePOItemBySerial 'NOPE', 'G-2', 'SN2', 1, '', @po output
                exec dbo.ReceivePOItemBySerial 'P1', 'X-9', 'SN2', 1, '', @item output
                select @ok as ok, @dup as dup, @po as po, @item as item");
            // Results: 0 for success, −3 for the duplicate serial, −1 for the unknown PO and −2
            // for the unknown item number.
            Assert.Equal((0, -3, -1, -2), ((int)t.Rows[0]["ok"], (int)t.Rows[0]["dup"], (int)t.Rows[0]["po"], (int)t.Rows[0]["item"]));
            // an empty location takes the item's default location
            DataRow d = db.Run("select SerialNumber, LocationUID, Quantity from MatDetail").Rows[0];
            // The serial detail holds 1 unit at the gadget's default location L1.
            Assert.Equal(("SN1", "L1", 1m), ((string)d[0], (string)d[1], (decimal)d[2]));
            // The line's Location text is filled with the name of that default location.
            Assert.Equal("Main WH", db.Value("select Location from POItem where UID = 'PI2'"));
        }

        [Fact]
        public void ReceivePOItemListReceivesOneUnitPerSerial()
        {
            using Db db = new Db();
            // The semicolon-separated list gives one received unit per serial, 2 in all.
            Run(db, Po + "exec dbo.ReceivePOItemList 'PI2', 'SN1;SN2', 'C1', '', 'Z1'");
            DataTable t = db.Run("select SerialNumber, Quantity from MatDetail order by SerialNumber");
            Assert.Equal(2, t.Rows.Count);
            // Each serial gets its own detail row of quantity 1.
            Assert.Equal(("SN1", 1m), ((string)t.Rows[0][0], (decimal)t.Rows[0][1]));
            Assert.Equal("SN2", t.Rows[1][0]);
            // 2 serials cover PI2's 2 ordered units, so the line is received.
            Assert.Equal(true, db.Value("select Received from POItem where UID = 'PI2'"));
        }

        [Fact]
        public void AutoReceivePOItemReceivesWhatIsOutstandingAndClosesThePO()
        {
            using Db db = new Db();
            // 1 of PI1's 3 widgets is received by hand. AutoReceivePOItem then receives whatever
            // is still outstanding.
            Run(db, Po + @"exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 1, 'Z1'
                exec dbo.AutoReceivePOItem 'PI1', 'Z1'");
            // The links add up to 1 + 2 = 3, the full order.
            Assert.Equal(3m, db.Value("select sum(Qty) from POLink where POItemUID = 'PI1'"));
            // PI2 is still open, so P1 stays open.
            Assert.Equal(false, db.Value("select Closed from PO"));
            // Once PI2 is auto-received there is no open line left, and the PO closes with the
            // defaultClose status name.
            Run(db, "exec dbo.AutoReceivePOItem 'PI2', 'Z1'");
            DataRow r = db.Run("select Closed, POStatus from PO").Rows[0];
            Assert.Equal(true, r["Closed"]);
            Assert.Equal("Closed", r["POStatus"]);
            // The auto-received line gets today's date as its ReceivedDate.
            Assert.Equal(DateTime.Now.Date, db.Value("select ReceivedDate from POItem where UID = 'PI2'"));
        }

        [Fact]
        public void CreatePOFromOrderWithJitOnlyOrdersTheWaitingRows()
        {
            using Db db = new Db();
            // With 1 as the second argument, only rows waiting as JIT are ordered. CE1 waits for
            // 2, and CE2 has none.
            DataTable t = Run(db, Order + @"declare @r int, @none int
                exec dbo.CreatePOFromOrder 'SV1', 1, 'U1', @r output
                exec dbo.CreatePOFromOrder 'NOPE', 1, 'U1', @none output
                select @r as r, @none as none");
            // The output is 1 for SV1 and 0 for an order that does not exist.
            Assert.Equal((1, 0), ((int)t.Rows[0]["r"], (int)t.Rows[0]["none"]));
            DataRow p = db.Run("select VendorUID, LocationUID, OrderNumber, RefNum, RequestedByUID, ShipEmail, Total from PO").Rows[0];
            // Header values: vendor V1 from the material, location L1 from CE1, SV1's number and
            // RefNum, U1 as requester and V1's POEmail. Total 20 = 2 × 10.
            Assert.Equal(("V1", "L1", 101, "REF-101", "U1", "po@acme.test", 20m), ((string)p[0], (string)p[1], (int)p[2], (string)p[3], (string)p[4], (string)p[5], (decimal)p[6]));
            DataRow i = db.Run("select ItemUID, Quantity, JitCount, CustEQUID from POItem").Rows[0];
            // The single line is tied back to CE1 and carries its 2 JIT units.
            Assert.Equal(("I1", 2m, 2m, "CE1"), ((string)i[0], (decimal)i[1], (decimal)i[2], (string)i[3]));
            DataRow c = db.Run("select JitCount, POCount, LinkStatusCode from CustEquip where UID = 'CE1'").Rows[0];
            // CE1 moves its 2 units from JIT onto the PO with link code 10.
            Assert.Equal((0m, 2m, 10), ((decimal)c[0], (decimal)c[1], (int)c[2]));
        }

        [Fact]
        public void CreatePOFromOrderOrdersEachMaterialOnceFromItsVendor()
        {
            using Db db = new Db();
            // the gadget's own vendor differs from the one on the order material; the material's vendor wins
            Run(db, Order + @"update Inventory set VendorUID = 'V1' where UID = 'I2'
                declare @r int
                exec dbo.CreatePOFromOrder 'SV1', 0, 'U1', @r output");
            // Joining each line to its header gives one row per material, ordered by item.
            DataTable t = db.Run("select p.VendorUID, i.ItemUID, i.Quantity, p.LocationUID from POItem i, PO p where p.UID = i.POUID order by i.ItemUID");
            Assert.Equal(2, t.Rows.Count);
            // CE1's 2 widgets are ordered from V1, the vendor on material M1.
            Assert.Equal(("V1", "I1", 2m), ((string)t.Rows[0][0], (string)t.Rows[0][1], (decimal)t.Rows[0][2]));
            // no location on the customer row: the item's default location
            Assert.Equal(("V2", "I2", 3m, "L1"), ((string)t.Rows[1][0], (string)t.Rows[1][1], (decimal)t.Rows[1][2], (string)t.Rows[1][3]));
            // a material with no vendor is ordered from the item's vendor
            Run(db, @"delete from PO  update OrderMat set VendorUID = '' where UID = 'M2'
                declare @r int
                exec dbo.CreatePOFromOrder 'SV1', 0, 'U1', @r output");
            // With M2's vendor blanked, the gadget falls back to Inventory.VendorUID, which was
            // set to V1 above.
            Assert.Equal("V1", db.Value("select p.VendorUID from POItem i, PO p where p.UID = i.POUID and i.ItemUID = 'I2'"));
            // The delete from PO also removes its lines, so a count of 1 shows the gadget was
            // ordered only once on the second run.
            Assert.Equal(1, db.Value("select count(*) from POItem where ItemUID = 'I2'"));
        }

        [Fact]
        public void UpdatePOItemRebuildsPackageComponentsOrCancelsTheJit()
        {
            using Db db = new Db();
            // PKL is expanded for 3 kits, its quantity is cut to 1, and UpdatePOItem is called
            // with 1 and 58.
            Run(db, Kit + @"exec dbo.AddPackageToPO 'K1', 1, 3, 'P1', 'PKL', 'Z1', 0
                update POItem set Quantity = 1 where UID = 'PKL'
                exec dbo.UpdatePOItem 'PKL', 1, 58");
            // The rebuilt components total 2 + 1 + 1 = 4 units, one kit's worth.
            Assert.Equal(4m, db.Value("select sum(Quantity) from POItem where PackDetail = 'PKL'"));
            // One transaction whose type matches the 58 passed in records a quantity of 1.
            Assert.Equal(1m, db.Value("select TransQty from InvenTrans where TransType = '58'"));
            // PJ is a line tied to CE1 with 2 units on the PO. UpdatePOItem is called on it with 2
            // and 42.
            Run(db, @"insert into Service (UID, OrderNumber) values ('SV1', 101)
                insert into OrderMat (UID, OrderUID, ItemUID, Cost, Quantity) values ('M1', 'SV1', 'I1', 10, 2)
                insert into CustEquip (UID, MatUID, OrderUID, ItemUID, LocationUID, Quantity, JitCount, POCount, LinkStatusCode, ItemCost) values ('CE1', 'M1', 'SV1', 'I1', 'L1', 2, 0, 2, 10, 10)
                insert into POItem (UID, POUID, ItemUID, Quantity, JitCount, CustEQUID) values ('PJ', 'P1', 'I1', 2, 2, 'CE1')
                exec dbo.UpdatePOItem 'PJ', 2, 42");
            DataRow c = db.Run("select JitCount, POCount, LinkStatusCode from CustEquip where UID = 'CE1'").Rows[0];
            // CE1 gets its 2 units back as JIT with nothing on the PO, and the link code returns
            // to 9.
            Assert.Equal((2m, 0m, 9), ((decimal)c[0], (decimal)c[1], (int)c[2]));
        }

        [Fact]
        public void BuildPOTableListsTheOrderAndStartsEmptyEachRun()
        {
            using Db db = new Db();
            // A service subcontracted to V2 is added. BuildPOTable then runs twice into the same
            // global temporary table.
            Run(db, Order + @"insert into OrderServices (UID, OrderUID, OrderNumber, ServiceUID, ServiceName, InvoiceDesc, SubUID, Cost, Quantity) values ('OS1', 'SV1', 101, 'SI1', 'Install labor', 'Install', 'V2', 25, 2)
                exec dbo.BuildPOTable '##pick1', 'SV1'
                exec dbo.BuildPOTable '##pick1', 'SV1'");
            DataTable t = db.Run("select ItemSource, SourceUID, Qty, Jit, VendorUID, LocationUID, IsSerialized, POCost, ZoneUID from ##pick1 order by ItemSource, SourceUID");
            // 3 rows, not 6, so the second run rebuilt the table instead of appending to it.
            Assert.Equal(3, t.Rows.Count);
            // Source 1 is a CustEquip row: CE1 with 2 units, all JIT, from vendor V1 at location
            // L1.
            Assert.Equal((1, "CE1", 2m, 2m, "V1", "L1"), ((int)t.Rows[0][0], (string)t.Rows[0][1], (decimal)t.Rows[0][2], (decimal)t.Rows[0][3], (string)t.Rows[0][4], (string)t.Rows[0][5]));
            // CE2's blank location falls back to the item default L1, and the gadget shows as
            // serialized.
            Assert.Equal(("CE2", "L1", true), ((string)t.Rows[1][1], (string)t.Rows[1][5], (bool)t.Rows[1][6]));
            // Source 2 is an OrderServices row: vendor is the subcontractor V2, location is the
            // literal "default", cost is the service cost 25 and zone is the order's Z1.
            Assert.Equal((2, "V2", "default", 25m, "Z1"), ((int)t.Rows[2][0], (string)t.Rows[2][4], (string)t.Rows[2][5], (decimal)t.Rows[2][7], (string)t.Rows[2][8]));
        }

        [Fact]
        public void CreateSelectedPOFromOrderOrdersTheIncludedRows()
        {
            using Db db = new Db();
            // After the table is built, only CE1 and OS1 are marked Include, so CE2 is left out.
            DataTable t = Run(db, Order + @"insert into OrderServices (UID, OrderUID, OrderNumber, ServiceUID, ServiceName, Description, SubUID, Cost, Quantity) values ('OS1', 'SV1', 101, 'SI1', 'Install labor', 'Install it', 'V2', 25, 2)
                exec dbo.BuildPOTable '##pick2', 'SV1'
                update ##pick2 set Include = 1 where SourceUID in ('CE1', 'OS1')
                declare @r int
                exec dbo.CreateSelectedPOFromOrder '##pick2', 'SV1', 'U1', @r output
                select @r as r");
            // 2 here, with the two included rows going to two different vendors.
            Assert.Equal(2, t.Rows[0]["r"]);
            DataTable i = db.Run("select p.VendorUID, i.ItemUID, i.Quantity, i.JitCount, i.IsService, i.ItemDesc, p.RefNum from POItem i, PO p where p.UID = i.POUID order by p.VendorUID");
            // The widget line from V1 carries CE1's 2 units as JIT and is not a service.
            Assert.Equal(("V1", "I1", 2m, 2m, false), ((string)i.Rows[0][0], (string)i.Rows[0][1], (decimal)i.Rows[0][2], (decimal)i.Rows[0][3], (bool)i.Rows[0][4]));
            // The service line from V2 takes the service's Description as ItemDesc, and its header
            // carries the order's RefNum.
            Assert.Equal(("V2", "SI1", true, "Install it", "REF-101"), ((string)i.Rows[1][0], (string)i.Rows[1][1], (bool)i.Rows[1][4], (string)i.Rows[1][5], (string)i.Rows[1][6]));
            DataRow c = db.Run("select POCount, LinkStatusCode, POItemUID from CustEquip where UID = 'CE1'").Rows[0];
            // CE1 moves onto the PO, with 2 on order and link code 10.
            Assert.Equal((2m, 10), ((decimal)c[0], (int)c[1]));
            // CE1 points at the new widget line.
            Assert.Equal(db.Value("select UID from POItem where ItemUID = 'I1'"), c["POItemUID"]);
        }

        [Fact]
        public void CreatePOForMinsOrdersInReorderStepsFromThePreferredVendor()
        {
            using Db db = new Db();
            // Z1 holds the three InvenDetail rows. "NOZONE" matches nothing.
            DataTable t = Run(db, Mins + @"declare @r int, @none int
                exec dbo.CreatePOForMins 'U1', 'Z1', @r output
                exec dbo.CreatePOForMins 'U1', 'NOZONE', @none output
                select @r as r, @none as none");
            // 3 for Z1, covering both widget rows and the gadget, and 0 for the empty zone.
            Assert.Equal((3, 0), ((int)t.Rows[0]["r"], (int)t.Rows[0]["none"]));
            // Ordered by location, then item: L1's widget, L1's gadget, then L2's widget.
            DataTable i = db.Run("select p.VendorUID, i.LocationUID, i.ItemUID, i.Quantity, i.ItemCost, i.VPartNum from POItem i, PO p where p.UID = i.POUID order by i.LocationUID, i.ItemUID");
            // widget at L1: 0 available, minimum 12, reorder 5 -> 15 from the preferred V1 at 8
            Assert.Equal(("V1", "L1", "I1", 15m, 8m, "VP-W"), ((string)i.Rows[0][0], (string)i.Rows[0][1], (string)i.Rows[0][2], (decimal)i.Rows[0][3], (decimal)i.Rows[0][4], (string)i.Rows[0][5]));
            // gadget: no preferred vendor item, so the item's vendor and cost; one reorder step of 10 covers 5
            Assert.Equal(("V2", "I2", 10m, 4m), ((string)i.Rows[1][0], (string)i.Rows[1][2], (decimal)i.Rows[1][3], (decimal)i.Rows[1][4]));
            // L2's widget has minimum 0 and nothing in stock, yet it still gets one reorder step
            // of 5.
            Assert.Equal(("L2", 5m), ((string)i.Rows[2][1], (decimal)i.Rows[2][3]));
        }

        [Fact]
        public void CreatePOForMinsByLocationOrdersOneLocation()
        {
            using Db db = new Db();
            // L1 holds two of the minimum rows. "NOLOC" matches none.
            DataTable t = Run(db, Mins + @"declare @r int, @none int
                exec dbo.CreatePOForMinsByLocation 'U1', 'L1', @r output
                exec dbo.CreatePOForMinsByLocation 'U1', 'NOLOC', @none output
                select @r as r, @none as none");
            // 2 for L1's widget and gadget, and 0 for the unknown location.
            Assert.Equal((2, 0), ((int)t.Rows[0]["r"], (int)t.Rows[0]["none"]));
            // Nothing is ordered for L2 or for any other location.
            Assert.Equal(0, db.Value("select count(*) from POItem where LocationUID <> 'L1'"));
            DataRow p = db.Run("select LocationUID, ShipName, Total from PO where VendorUID = 'V1'").Rows[0];
            // ShipName takes L1's name. Total 120 = 15 widgets × 8 from the preferred vendor item.
            Assert.Equal(("L1", "Main WH", 120m), ((string)p[0], (string)p[1], (decimal)p[2]));
        }

        [Fact]
        public void CreatePOForMinsSkipsMinimumsCoveredByStockOnOrder()
        {
            using Db db = new Db();
            // The first zone run orders 3 lines. The second zone run and the run for L1 find every
            // minimum covered by stock on order.
            DataTable t = Run(db, Mins + @"declare @a int, @b int, @c int
                exec dbo.CreatePOForMins 'U1', 'Z1', @a output
                exec dbo.CreatePOForMins 'U1', 'Z1', @b output
                exec dbo.CreatePOForMinsByLocation 'U1', 'L1', @c output
                select @a as a, @b as b, @c as c");
            // Only the first run orders anything: 3, then 0 and 0.
            Assert.Equal((3, 0, 0), ((int)t.Rows[0]["a"], (int)t.Rows[0]["b"], (int)t.Rows[0]["c"]));
        }

        [Fact]
        public void ClonePOCopiesTheLinesToAnotherVendor()
        {
            using Db db = new Db();
            // Before cloning, P1 holds PI1, PI2, PKL and PKL's 3 components, and 2 units of PI1
            // are already received. P1 is then cloned to V2.
            DataTable t = Run(db, Kit + @"exec dbo.AddPackageToPO 'K1', 1, 1, 'P1', 'PKL', 'Z1', 0
                exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 2, 'Z1'
                declare @c varchar(20)
                exec dbo.ClonePO 'P1', 'V2', 'U1', @c output
                select @c as c");
            // The output parameter holds the new PO's UID, which is spliced into the queries
            // below.
            string c = (string)t.Rows[0]["c"];
            DataRow p = db.Run("select PONumber, vName, VACCOUNTNUM, Closed, Total from PO where UID = '" + c + "'").Rows[0];
            // The clone gets the next number, 2, and V2's name and account. It starts open.
            Assert.Equal((2, "Bolt Co", "BC-2", false), ((int)p[0], (string)p[1], (string)p[2], (bool)p[3]));
            // The clone's total matches P1's.
            Assert.Equal(db.Value("select Total from PO where UID = 'P1'"), p["Total"]);
            // 6 lines: PI1, PI2, PKL and its 3 components.
            Assert.Equal(6, db.Value("select count(*) from POItem where POUID = '" + c + "'"));
            // Receipt quantities are not copied, so every cloned line starts at 0.
            Assert.Equal(0m, db.Value("select sum(ActualQty) from POItem where POUID = '" + c + "'"));
            // The plain widget line, the one with no PackDetail, records U1's UserName as its
            // editor.
            Assert.Equal("jdoe", db.Value("select WhoEdit from POItem where POUID = '" + c + "' and ItemUID = 'I1' and PackDetail is null"));
            // the components hang under the cloned package line
            Assert.Equal(3, db.Value("select count(*) from POItem a, POItem b where a.POUID = '" + c + "' and b.UID = a.PackDetail and b.POUID = a.POUID"));
        }

        [Fact]
        public void RemovePOItemGivesTheJitBackAndDeletesTheLine()
        {
            using Db db = new Db();
            Run(db, Order + @"declare @r int, @pi varchar(20)
                exec dbo.CreatePOFromOrder 'SV1', 1, 'U1', @r output
                select @pi = UID from POItem where CustEQUID = 'CE1'
                exec dbo.RemovePOItem @pi");
            DataRow c = db.Run("select JitCount, LinkStatusCode, POStatusCode from CustEquip where UID = 'CE1'").Rows[0];
            // CE1 returns to the state ReversePOStatus leaves: 2 JIT, link code 9, PO status code
            // 4.
            Assert.Equal((2m, 9, 4), ((decimal)c[0], (int)c[1], (int)c[2]));
            // The removed line was the PO's only one, so no POItem rows remain.
            Assert.Equal(0, db.Value("select count(*) from POItem"));
            // The header total is recomputed to 0 with no lines left.
            Assert.Equal(0m, db.Value("select Total from PO"));
        }

        [Fact]
        public void RemovePOItemOfAGroupedPackageDeletesItsComponents()
        {
            using Db db = new Db();
            // PKL is expanded for 1 kit with grouping on, then removed.
            Run(db, Kit + @"exec dbo.AddPackageToPO 'K1', 1, 1, 'P1', 'PKL', 'Z1', 0
                exec dbo.RemovePOItem 'PKL'");
            // Only PI1 and PI2 are left, because PKL's 3 components went with it.
            Assert.Equal(2, db.Value("select count(*) from POItem"));
            // The total returns to the original 39.
            Assert.Equal(39m, db.Value("select Total from PO"));
        }

        [Fact]
        public void AddItemFromOrderAddsAMaterialAServiceOrATask()
        {
            using Db db = new Db();
            // P9 starts empty. AddItemFromOrder receives a CustEquip UID, then an OrderServices
            // UID, then an OrderTask UID.
            Run(db, Order + @"insert into PO (UID, VendorUID, LocationUID, ZoneUID) values ('P9', 'V1', 'L1', 'Z1')
                insert into OrderServices (UID, OrderUID, ServiceUID, ServiceName, Description, SubUID, SubName, Cost, Quantity) values ('OS1', 'SV1', 'SI1', 'Install labor', 'Install it', 'V1', 'Acme sub', 25, 2)
                insert into OrderTask (UID, OrderUID, ServiceItemUID, ServiceName, LaborCost, ScheduledHours, TechUID, IsSub) values ('OT1', 'SV1', 'SI1', 'Task labor', 40, 3, 'V1', 1)
                exec dbo.AddItemFromOrder 'CE1', 'P9'
                exec dbo.AddItemFromOrder 'OS1', 'P9'
                exec dbo.AddItemFromOrder 'OT1', 'P9'");
            DataTable t = db.Run("select ItemUID, ItemName, ItemDesc, Quantity, TotalCost, IsService, CustEQUID from POItem order by RecUID");
            // One line per call, in insertion order.
            Assert.Equal(3, t.Rows.Count);
            // Material: CE1's 2 widgets at 10 = 20, tied back to CE1 and not a service.
            Assert.Equal(("I1", 2m, 20m, false, "CE1"), ((string)t.Rows[0][0], (decimal)t.Rows[0][3], (decimal)t.Rows[0][4], (bool)t.Rows[0][5], (string)t.Rows[0][6]));
            // a subcontracted service is described by its subcontractor
            Assert.Equal(("SI1", "Acme sub", 50m, true), ((string)t.Rows[1][0], (string)t.Rows[1][2], (decimal)t.Rows[1][4], (bool)t.Rows[1][5]));
            // Task: 3 scheduled hours × labor cost 40 = 120, added as a service line.
            Assert.Equal(("Task labor", 3m, 120m, true), ((string)t.Rows[2][1], (decimal)t.Rows[2][3], (decimal)t.Rows[2][4], (bool)t.Rows[2][5]));
            // 190 = 20 (material) + 50 (2 × 25 for the service) + 120 (task).
            Assert.Equal(190m, db.Value("select Total from PO"));
        }

        [Fact]
        public void FillBatchPOProposesOrderQuantities()
        {
            using Db db = new Db();
            // The gadget's reorder step is set to 0 before BatchPO is filled for L1.
            Run(db, Mins + "update Inventory set Reorder = 0 where UID = 'I2'  exec dbo.FillBatchPO 'L1'");
            DataTable t = db.Run("select InvenDetailUID, VendorUID, VItemUID, POCost, OrderQty, ItemDesc from BatchPO order by InvenDetailUID");
            // One row per InvenDetail at L1: D1 and D2. D3 belongs to L2 and is left out.
            Assert.Equal(2, t.Rows.Count);
            // D1 takes the preferred vendor item VI1: vendor V1, cost 8, 15 to order and its
            // description.
            Assert.Equal(("D1", "V1", "VI1", 8m, 15m, "Widget from Acme"), ((string)t.Rows[0][0], (string)t.Rows[0][1], (string)t.Rows[0][2], (decimal)t.Rows[0][3], (decimal)t.Rows[0][4], (string)t.Rows[0][5]));
            // no preferred vendor item: the item's vendor and cost; no reorder step: nothing to order
            Assert.Equal(("D2", "V2", 4m, 0m), ((string)t.Rows[1][0], (string)t.Rows[1][1], (decimal)t.Rows[1][3], (decimal)t.Rows[1][4]));
        }

        [Fact]
        public void GenerateBatchPOMakesOnePOPerVendorAndMarksTheRows()
        {
            using Db db = new Db();
            // BatchPO is filled for L1 and then generated twice with the same arguments.
            DataTable t = Run(db, Mins + @"exec dbo.FillBatchPO 'L1'
                declare @r int, @t varchar(40), @again int, @t2 varchar(40)
                exec dbo.GenerateBatchPO 'L1', 'U1', @r output, @t output
                exec dbo.GenerateBatchPO 'L1', 'U1', @again output, @t2 output
                select @r as r, @t as t, @again as again");
            // 2 POs, one for V1 and one for V2. The rerun creates 0, because the rows are already
            // generated.
            Assert.Equal((2, 0), ((int)t.Rows[0]["r"], (int)t.Rows[0]["again"]));
            // The second output names a table whose UIDs match the two PO headers created.
            Assert.Equal(2, db.Value("select count(*) from " + t.Rows[0]["t"] + " t, PO p where p.UID = t.UID"));
            // Each BatchPO row is joined to the line and header it produced.
            DataTable b = db.Run("select b.Generated, b.PONumber, i.Quantity, i.ItemCost, i.LocationUID from BatchPO b, POItem i where i.UID = b.POItemUID and i.POUID = b.POUID order by b.PONumber");
            Assert.Equal(2, b.Rows.Count);
            // V1's row is generated as PO 1 with 15 widgets at 8 for L1.
            Assert.Equal((true, 1, 15m, 8m, "L1"), ((bool)b.Rows[0][0], (int)b.Rows[0][1], (decimal)b.Rows[0][2], (decimal)b.Rows[0][3], (string)b.Rows[0][4]));
            // V2's row becomes PO 2 with 10 gadgets, one reorder step.
            Assert.Equal((2, 10m), ((int)b.Rows[1][1], (decimal)b.Rows[1][2]));
        }

        [Fact]
        public void GenerateFilteredBatchPOOrdersOnlyThePickedRows()
        {
            using Db db = new Db();
            // The pick table lists only V2's BatchPO row. The table name and location are passed
            // in.
            DataTable t = Run(db, Mins + @"exec dbo.FillBatchPO 'L1'
                create table ##batchPick (UID varchar(20))
                insert into ##batchPick select UID from BatchPO where VendorUID = 'V2'
                declare @r int, @t varchar(40)
                exec dbo.GenerateFilteredBatchPO 'L1', '##batchPick', 'U1', @r output, @t output
                select @r as r");
            // Only one PO is generated, for the single picked row.
            Assert.Equal(1, t.Rows[0]["r"]);
            DataRow p = db.Run("select VendorUID, Total from PO").Rows[0];
            // 40 = 10 gadgets × 4, the item cost.
            Assert.Equal(("V2", 40m), ((string)p[0], (decimal)p[1]));
            // V1's row was not picked, so it remains ungenerated.
            Assert.Equal(false, db.Value("select Generated from BatchPO where VendorUID = 'V1'"));
        }

        [Fact]
        public void ReverseReceiveTakesTheStockBackAndResetsTheLine()
        {
            using Db db = new Db();
            // PI1 gets 2 plain units and a billed link, and PI2 gets serial SN1. Both are
            // reversed, and the unknown UID must run without an error message.
            Run(db, Po + @"exec dbo.ReceivePOItem 'PI1', '', 'C1', '', 2, 'Z1'
                exec dbo.ReceivePOItemList 'PI2', 'SN1', 'C1', '', 'Z1'
                update POLink set BillID = 'B-1' where POItemUID = 'PI1'
                exec dbo.ReverseReceive 'PI1'
                exec dbo.ReverseReceive 'PI2'
                exec dbo.ReverseReceive 'NOPE'");
            // Every link from both receipts is deleted.
            Assert.Equal(0, db.Value("select count(*) from POLink"));
            DataRow i = db.Run("select ActualQty, Received, ReceivedDate from POItem where UID = 'PI1'").Rows[0];
            // The line is reset: no quantity received, not received, and ReceivedDate back to
            // NULL.
            Assert.Equal((0m, false, DBNull.Value), ((decimal)i[0], (bool)i[1], i[2]));
            // the plain stock is taken out of its detail, the serial's detail is deleted
            Assert.Equal(0m, db.Value("select Available from MatDetail where ItemUID = 'I1'"));
            // The serialized detail row for SN1 is removed outright.
            Assert.Equal(0, db.Value("select count(*) from MatDetail where ItemUID = 'I2'"));
            // One type "62" transaction per reversed line, 2 in all.
            Assert.Equal(2, db.Value("select count(*) from InvenTrans where TransType = '62'"));
            // only the billed link is credited back
            DataRow q = db.Run("select MasterUID, TransQty, TransCost from qbAdjusts").Rows[0];
            // The credit names PI1 and covers its 2 units at the cost of 10.
            Assert.Equal(("PI1", 2m, 10m), ((string)q[0], (decimal)q[1], (decimal)q[2]));
        }
    }
}
