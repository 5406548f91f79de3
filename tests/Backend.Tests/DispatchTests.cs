/*
 * Tests the dispatch board's stored procedures by running SQL batches through Db. The procedures
 * build the temp work tables, fill them with techs, orders, assets and labor, write labor edits
 * back to the task tables, and classify an order UID. Every test starts from a fresh database
 * seeded by Setup and then calls the procedures in order: a Build*Temp call creates a table, a
 * later call fills it. FillLaborTable takes the filled tech, order and asset tables and copies
 * their TechID, OrderID and AssetID onto each labor row, so those three tables must be filled
 * first. Run returns the batch's first result set, later selects are read from db.Shell.Tables,
 * and Value returns a single scalar.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/Dispatch.cs: the dispatch board's work tables and the labor changes made on it.</summary>
    public class DispatchTests
    {
        // Techs Ann (no zone, 3 hours on S1 and 2 on proposal P1 on May 2), Bob (zone Z1) and a hidden one;
        // a sub SubCo; open orders of each kind; two vehicles.
        const string Setup = @"disable trigger ServiceUpdate on Service
            disable trigger InstallUpdate on Install
            disable trigger InvoiceUpdate on Invoice
            disable trigger ProposalUpdate on Proposal
            update Defaults set dHPD = 8
            insert into SMPUser (UID, Name, IsActive, IsTech, HideOnLabor, ZoneUID, City, TechStatus, TechRating, TechColor) values
                ('T1','Ann',1,1,0,'','Springfield','Lead',5,'Red'), ('T2','Bob',1,1,0,'Z1','','',3,null), ('T3','Hid',1,1,1,'','','',0,null)
            insert into Vendor (UID, Name, IsActive, IsSub, UseAsTech, ShowDispatch, ZoneUID, City) values ('V1','SubCo',1,1,1,1,'','Shelby')
            insert into Cust (UID, Name) values ('C1','Acme')
            insert into Service (UID, CustUID, CustName, OrderNumber, Closed, DateTimeIn, ZoneUID, RefNum, Summary, OrderStatus) values ('S1','C1','Acme',100,0,'2024-05-01','','R1','Fix it','Open')
            insert into Install (UID, CustUID, CustName, OrderNumber, Closed, DateTimeIn, ZoneUID) values ('N1','C1','Acme',200,0,'2024-05-01','Z1')
            insert into Proposal (UID, CustUID, Name, OrderNumber, Closed, Approved, DateTimeIn, ZoneUID) values ('P1','C1','Acme',300,0,0,'2024-05-01','')
            insert into Invoice (UID, CustUID, CustName, InvoiceNumber, Closed, InvoiceTypeCode, IsFromOrder, QBInvoice, InvoiceDate) values ('V9','C1','Acme',400,0,0,0,0,'2024-05-01')
            insert into OrderTask (UID, OrderUID, CustUID, TechUID, DateIn, ScheduledHours) values ('OT1','S1','C1','T1','2024-05-02',3)
            insert into PropTask (UID, OrderUID, CustUID, TechUID, DateIn, ScheduledHours) values ('PT1','P1','C1','T1','2024-05-02',2)
            insert into Vehicle (UID, AssetName, ZoneUID, Zone) values ('VH1','Truck','',''), ('VH2','Van','Z1','North')";

        // The board as it opens: techs for May 2, all orders, assets, and the labor of every kind.
        const string Board = @"exec dbo.BuildTechTimeTemp '#tt'
            exec dbo.UpdateTechTime '#tt', '2024-05-02', 'all', 'all'
            exec dbo.BuildOrderTemp '#ot'
            exec dbo.DoOrderQuery '#ot', '', 1, 0, 0, 0, 0, 0
            exec dbo.BuildAssetTemp '#at'
            exec dbo.BuildLaborTemp '#lt'
            exec dbo.FillLaborTable '#lt', '#tt', '#ot', '#at', '', '', 1, 0, 0, 0, 0, 1, 0
            ";

        /// <summary>
        /// Applies Setup to a new Db, so each test sees the same techs, orders and tasks; callers
        /// dispose it with using.
        /// </summary>
        static Db Open()
        {
            Db db = new Db();
            // Setup sets dHPD to 8, which becomes the "of 8.0000" in HrsAvail, and places Ann's 3
            // and 2 hours on May 2, the date the board opens on.
            db.Run(Setup);
            return db;
        }

        /// <summary>
        /// Joins one column's values with commas in the order of the rows, so assertions depend on
        /// each query's order by; rows VH1 and VH2 give "VH1,VH2", and a DBNull becomes an empty
        /// entry.
        /// </summary>
        static string List(DataTable t, string col) => string.Join(",", t.AsEnumerable().Select(r => r[col].ToString()));

        [Fact]
        public void BuildTempTablesAndAssetsFromVehicles()
        {
            using Db db = Open();
            // BuildAssetTemp runs twice here, and the two vehicles still appear once each, so
            // building again does not add duplicate assets.
            DataTable t = db.Run(@"exec dbo.BuildTechTimeTemp '#tt'
                exec dbo.BuildOrderTemp '#ot'
                exec dbo.BuildLaborTemp '#lt'
                exec dbo.BuildAssetTemp '#at'
                exec dbo.BuildAssetTemp '#at'
                select AssetUID, AssetName, AssetID, Zone from #at order by AssetID");
            Assert.Equal("VH1,VH2", List(t, "AssetUID"));
            // AssetIDs are numbered 1 and 2 in the same order as the UIDs; FillLaborTable later
            // matches an asset's AssetID against these values.
            Assert.Equal("1,2", List(t, "AssetID"));
            Assert.Equal("North", t.Rows[1]["Zone"]);
            // The Build calls for techs, orders and labor only create tables: all three are still
            // empty.
            Assert.Equal(0, db.Value("select (select count(*) from #tt) + (select count(*) from #ot) + (select count(*) from #lt)"));
        }

        /// <summary>
        /// With an empty zone and work group, UpdateTechTime keeps only techs whose zone is empty
        /// and who are not hidden on labor, so Bob (zone Z1) and Hid drop out while the sub SubCo
        /// stays.
        /// </summary>
        [Fact]
        public void UpdateTechTimeSumsHoursPerTechByZoneAndGroup()
        {
            using Db db = Open();
            DataTable t = db.Run(@"exec dbo.BuildTechTimeTemp '#tt'
                exec dbo.UpdateTechTime '#tt', '2024-05-02', '', ''
                select TechUID, oUsed, pUsed, IsSub, HrsAvail, TechID, Rating, cHeader from #tt order by TechUID");
            Assert.Equal("T1,V1", List(t, "TechUID"));
            DataRow ann = t.Rows[0];
            // oUsed sums Ann's OrderTask hours for the day and pUsed sums her PropTask hours, kept
            // apart in two columns.
            Assert.Equal((3m, 2m), (Convert.ToDecimal(ann["oUsed"]), Convert.ToDecimal(ann["pUsed"])));
            // The available hours are 8 - 3 - 2 = 3, shown against the day's 8 hours from dHPD;
            // only the two ends of the string are checked.
            Assert.StartsWith("3.", (string)ann["HrsAvail"]);
            Assert.EndsWith(" of 8.0000", (string)ann["HrsAvail"]);
            // The header joins name, status and city as "Name - Status (City)", and Rating carries
            // TechRating.
            Assert.Equal(("Ann - Lead (Springfield)", 5), ((string)ann["cHeader"], (int)ann["Rating"]));
            Assert.True((bool)t.Rows[1]["IsSub"]);
            // A sub has no status, so its header is only "Name (City)".
            Assert.Equal("SubCo (Shelby)", t.Rows[1]["cHeader"]);

            // all zones adds Bob and keeps the IDs already given; Bob's work group narrows it to him
            object annID = ann["TechID"];
            // Filling the same table again adds new techs and keeps the TechIDs already assigned,
            // which keeps labor rows that point at a TechID valid.
            t = db.Run(@"insert into WorkDetail (UID, TechUID, WorkGroupUID) values ('W1','T2','WG1')
                exec dbo.UpdateTechTime '#tt', '2024-05-02', 'all', 'all'
                select TechUID, TechID from #tt order by TechUID
                exec dbo.UpdateTechTime '#tt', '2024-05-02', 'Z1', 'WG1'
                select TechUID from #tt");
            Assert.Equal("T1,T2,V1", List(t, "TechUID"));
            Assert.Equal(annID, t.Rows[0]["TechID"]);
            // Zone Z1 and group WG1 leave only Bob, through his WorkDetail row.
            Assert.Equal("T2", List(db.Shell.Tables[1], "TechUID"));

            // a missing work table is built again
            Assert.Equal(3, db.Value("exec dbo.UpdateTechTime '#gone', '2024-05-02', 'all', 'all' select count(*) from #gone"));
        }

        /// <summary>
        /// UpdateTechList applies the same zone and work group rules as UpdateTechTime and fills
        /// IsSub, but this test checks no hours.
        /// </summary>
        [Fact]
        public void UpdateTechListListsTechsAndSubsByZoneAndGroup()
        {
            using Db db = Open();
            DataTable t = db.Run(@"insert into WorkDetail (UID, TechUID, WorkGroupUID) values ('W1','T2','WG1')
                exec dbo.BuildTechTimeTemp '#tt'
                exec dbo.UpdateTechList '#tt', '', ''
                select TechUID, IsSub, TechID from #tt order by TechUID
                exec dbo.UpdateTechList '#tt', 'Z1', 'WG1'
                select TechUID, TechID from #tt
                exec dbo.UpdateTechList '#tt', 'all', 'all'
                select TechUID from #tt order by TechUID");
            // Bob is left out by the empty zone filter and Hid is left out because HideOnLabor is
            // set.
            Assert.Equal("T1,V1", List(t, "TechUID"));
            Assert.Equal("False,True", List(t, "IsSub"));
            Assert.Equal("T2", List(db.Shell.Tables[1], "TechUID"));
            Assert.Equal("T1,T2,V1", List(db.Shell.Tables[2], "TechUID"));
        }

        /// <summary>
        /// DoOrderQuery takes a where text and six flags; with the first flag set and the rest
        /// clear, all four open orders are listed.
        /// </summary>
        [Fact]
        public void DoOrderQueryListsOpenOrdersByTypeAndFilter()
        {
            using Db db = Open();
            DataTable t = db.Run(@"exec dbo.BuildOrderTemp '#ot'
                exec dbo.DoOrderQuery '#ot', '', 1, 0, 0, 0, 0, 0
                select UID, OrderNumber, rType, rString, lCaption, OrderID, RefNum, Summary, OrderStatus from #ot order by rType");
            // Ordering by rType gives service 1, install 2, invoice 3 and proposal 4, the same
            // codes GetRecordType returns.
            Assert.Equal("S1,N1,V9,P1", List(t, "UID"));
            Assert.Equal("Service Order,Install Order,Invoice,Proposal", List(t, "rString"));
            // The caption joins the type name, the order number and the customer: "Service Order"
            // + " 100" + " Acme".
            Assert.Equal("Service Order 100 Acme", t.Rows[0]["lCaption"]);
            Assert.Equal(("R1", "Fix it", "Open"), ((string)t.Rows[0]["RefNum"], (string)t.Rows[0]["Summary"], (string)t.Rows[0]["OrderStatus"]));
            // The invoice was seeded without any status and still gets "Invoiced".
            Assert.Equal("Invoiced", t.Rows[2]["OrderStatus"]);
            // Each of the four orders gets its own OrderID.
            Assert.Equal(4, t.AsEnumerable().Select(r => r["OrderID"]).Distinct().Count());

            // a zone filter over services and installs, and unassigned services and proposals only
            t = db.Run(@"exec dbo.DoOrderQuery '#ot', 'ZoneUID = ''Z1''', 0, 1, 1, 0, 0, 0
                select UID from #ot
                exec dbo.DoOrderQuery '#ot', '', 0, 1, 0, 0, 1, 1
                select count(*) as n from #ot");
            Assert.Equal("N1", List(t, "UID"));
            // This flag set leaves the table empty, so a refill also removes the rows left by the
            // previous query.
            Assert.Equal(0, db.Shell.Tables[1].Rows[0]["n"]);
        }

        /// <summary>
        /// Loads labor of every kind onto the board and checks that each row carries IDs from the
        /// filled tech, order and asset tables.
        /// </summary>
        [Fact]
        public void FillLaborTableLoadsTasksWithTheirBoardIDs()
        {
            using Db db = Open();
            // The fixture inserts run before Board, so FillLaborTable sees OA1 linking OT1 to the
            // van and the unavailable OFF1 entry that has no order.
            DataTable t = db.Run(@"insert into OrderAssets (UID, OrderUID, AssetUID, AssetName, LaborUID, TechUID) values ('OA1', 'S1', 'VH2', 'Van', 'OT1', 'T1')
                insert into OrderTask (UID, OrderUID, CustUID, TechUID, DateIn, ScheduledHours, Unavailable) values ('OFF1', '', '', 'T2', '2024-05-02', 8, 1)
                " + Board + @"
                select UID, rType, rString, IsService, Layer, TechID, OrderID, AssetID, OrderAssetUID, IsNew, IsModified, processing, tColor, Assets, BillStatus from #lt order by rType");
            Assert.Equal("OT1,PT1,OFF1", List(t, "UID"));
            Assert.Equal("Service,Proposal,Unavailable", List(t, "rString"));
            DataRow ot = t.Rows[0];
            Assert.Equal(db.Value("select TechID from #tt where TechUID = 'T1'"), ot["TechID"]);
            Assert.Equal(db.Value("select OrderID from #ot where UID = 'S1'"), ot["OrderID"]);
            // The van VH2 has AssetID 2, found through OA1's AssetUID.
            Assert.Equal(2, ot["AssetID"]);
            // tColor comes from Ann's TechColor.
            Assert.Equal(("OA1", "Red"), ((string)ot["OrderAssetUID"], (string)ot["tColor"]));
            Assert.Contains("Van", (string)ot["Assets"]);
            // Freshly loaded rows carry none of the flags that ProcessLaborChanges acts on.
            Assert.False((bool)ot["IsNew"] || (bool)ot["IsModified"] || (bool)ot["processing"]);
            Assert.Equal("Proposed", t.Rows[1]["BillStatus"]);
            // An unavailable row has no order, so its OrderID is 0.
            Assert.Equal(0, t.Rows[2]["OrderID"]);

            // filled again for May 9: tasks outside the filter or deleted leave the table
            t = db.Run(@"insert into OrderTask (UID, OrderUID, CustUID, TechUID, DateIn, ScheduledHours) values ('OT2', 'S1', 'C1', 'T2', '2024-05-09', 1)
                delete from PropTask where UID = 'PT1'
                exec dbo.FillLaborTable '#lt', '#tt', '#ot', '#at', '', 'O.DateIn = ''2024-05-09''', 0, 1, 0, 0, 1, 1, 0
                select UID from #lt order by UID");
            // Only OT2 is left: OT1 and OFF1 fall outside the May 9 filter, and PT1 was deleted
            // from PropTask.
            Assert.Equal("OT2", List(t, "UID"));
        }

        /// <summary>
        /// Edits made to the labor table (changed rows, and new rows flagged IsNew and IsModified)
        /// are written back to OrderTask, PropTask, OrderAssets and the order itself.
        /// </summary>
        [Fact]
        public void ProcessLaborChangesWritesTheBoardBackToTheTasks()
        {
            using Db db = Open();
            DataTable t = db.Run(Board + @"
                update #lt set TechUID = 'T2', DateIn = '2024-05-03', ScheduledHours = 4, IsModified = 1 where UID = 'OT1'
                insert into #lt (rType, UID, OrderUID, CustUID, TechUID, DateIn, ScheduledHours, IsService, Layer, IsNew, IsModified, processing) values (2, 'NEW1', 'N1', 'C1', 'T1', '2024-05-05', 2, 1, 1, 1, 1, 0)
                insert into #lt (rType, UID, OrderUID, CustUID, TechUID, DateIn, IsService, Layer, IsNew, IsModified, AsAsset, AssetUID, AssetName, processing) values (1, 'NEW2', 'S1', 'C1', 'V1', '2024-05-05', 0, 2, 1, 1, 0, 'VH1', 'Truck', 0)
                exec dbo.ProcessLaborChanges '#lt'
                select UID, OrderUID, TechUID, DateIn, ScheduledHours from OrderTask order by UID");
            // NEW2 has IsService 0 and produces no OrderTask, only a vehicle record.
            Assert.Equal("NEW1,OT1", List(t, "UID"));
            Assert.Equal(("N1", "T1", 2m), ((string)t.Rows[0]["OrderUID"], (string)t.Rows[0]["TechUID"], Convert.ToDecimal(t.Rows[0]["ScheduledHours"])));
            Assert.Equal(("T2", new DateTime(2024, 5, 3), 4m), ((string)t.Rows[1]["TechUID"], (DateTime)t.Rows[1]["DateIn"], Convert.ToDecimal(t.Rows[1]["ScheduledHours"])));
            // A new task on an install also sets the install's AssignedToUID to that task's tech.
            Assert.Equal("T1", db.Value("select AssignedToUID from Install where UID = 'N1'"));
            t = db.Run("select OrderUID, TechUID, TechName, AssetUID, AssetName, LaborUID from OrderAssets");
            Assert.Single(t.Rows);
            // TechName is filled from the sub's vendor name, which was never set on the labor row.
            Assert.Equal(("S1", "V1", "SubCo", "VH1"), ((string)t.Rows[0]["OrderUID"], (string)t.Rows[0]["TechUID"], (string)t.Rows[0]["TechName"], (string)t.Rows[0]["AssetUID"]));
            // Once processing is done, every IsNew, IsModified and processing flag is cleared, so
            // running it again writes nothing twice.
            Assert.Equal(0, db.Value("select count(*) from #lt where IsNew = 1 or IsModified = 1 or processing = 1"));

            // moving a service task onto a proposal replaces the order task with a proposal task
            t = db.Run(@"update #lt set rType = 4, OldRType = 1, OrderUID = 'P1', OldOrderUID = 'S1', IsModified = 1 where UID = 'OT1'
                exec dbo.ProcessLaborChanges '#lt'
                select (select count(*) from OrderTask where UID = 'OT1') as ot, (select OrderUID from PropTask where UID = 'OT1') as pt");
            // When rType and OldRType differ, the row moves to the other table: OT1 is deleted
            // from OrderTask and added to PropTask with the same UID.
            Assert.Equal(0, t.Rows[0]["ot"]);
            Assert.Equal("P1", t.Rows[0]["pt"]);

            // a new row placed as an asset adds one asset record
            Assert.Equal(1, db.Value(@"insert into #lt (rType, UID, OrderUID, CustUID, TechUID, DateIn, IsService, Layer, IsNew, IsModified, AsAsset, AssetUID, AssetName, processing) values (1, 'NEW3', 'S1', 'C1', 'V1', '2024-05-06', 0, 2, 1, 1, 1, 'VH2', 'Van', 0)
                exec dbo.ProcessLaborChanges '#lt'
                select count(*) from OrderAssets where AssetUID = 'VH2'"));
        }

        /// <summary>
        /// A vehicle saved through a new row with AsAsset 0 has no labor task, yet reloading the
        /// board still shows it as an asset row.
        /// </summary>
        [Fact]
        public void FillLaborTableKeepsAVehicleSavedWithoutALaborRow()
        {
            using Db db = Open();
            DataTable t = db.Run(Board + @"
                insert into #lt (rType, UID, OrderUID, CustUID, TechUID, DateIn, IsService, Layer, IsNew, IsModified, AsAsset, AssetUID, AssetName, processing) values (1, 'NEW2', 'S1', 'C1', 'V1', '2024-05-05', 0, 2, 1, 1, 0, 'VH1', 'Truck', 0)
                exec dbo.ProcessLaborChanges '#lt'
                exec dbo.FillLaborTable '#lt', '#tt', '#ot', '#at', '', '', 1, 0, 0, 0, 0, 1, 0
                select AssetName from #lt where AssetUID = 'VH1'");
            Assert.Equal("Truck", List(t, "AssetName"));
        }

        /// <summary>
        /// GetRecordType returns, through its output parameter, the kind of order a UID belongs to.
        /// </summary>
        [Fact]
        public void GetRecordTypeTellsTheKindOfOrder()
        {
            using Db db = Open();
            DataTable t = db.Run(@"declare @s int, @n int, @v int, @p int, @x int
                exec dbo.GetRecordType 'S1', @s output
                exec dbo.GetRecordType 'N1', @n output
                exec dbo.GetRecordType 'V9', @v output
                exec dbo.GetRecordType 'P1', @p output
                exec dbo.GetRecordType '', @x output
                select @s as s, @n as n, @v as v, @p as p, @x as x");
            // A UID found in no order table, here an empty one, gives -1.
            Assert.Equal(new object[] { 1, 2, 3, 4, -1 }, t.Rows[0].ItemArray);
        }
    }
}
