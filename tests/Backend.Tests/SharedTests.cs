/*
 * Tests shared stored procedures and SQL functions by running T-SQL batches and reading back
 * output variables and tables. Each test opens its own Db, seeds only the rows it needs, runs the
 * procedures, and selects the outputs in one final row. Seed inserts often come after "disable
 * trigger all", which stays in force for the rest of the test, so those rows hold only the
 * inserted values. Column turns one column of a result into an array so a whole column can be
 * checked in a single Assert.Equal.
 */
using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Shared procedures and functions (src/dbglobals.cs, globals.cs, nextNum.cs).</summary>
    public class SharedTests
    {
        [Fact]
        public void SLAChargeAnswersPerChargeTypeAndTrueWhenUnknown()
        {
            using Db db = new Db();
            // S1 sets Labor and Services but not Materials; S2 sets only Materials.
            DataTable t = db.Run(@"insert into SLACategory (UID, Name, Labor, Materials, Services) values ('S1', 'Gold', 1, 0, 1), ('S2', 'Silver', 0, 1, 0)
                declare @l bit, @m bit, @s bit, @m2 bit, @u bit, @e bit
                exec dbo.SLACharge 'S1', 1, @l output
                exec dbo.SLACharge 'S1', 2, @m output
                exec dbo.SLACharge 'S1', 3, @s output
                exec dbo.SLACharge 'S2', 2, @m2 output
                exec dbo.SLACharge 'nope', 1, @u output
                exec dbo.SLACharge '', 2, @e output
                select @l, @m, @s, @m2, @u, @e, dbo.SLAChargeIt('S2', 1), dbo.SLAChargeIt('S2', 0)");
            // Charge type 2 reads the Materials flag: false for S1 and true for S2. An unknown or
            // empty category answers true. SLAChargeIt gives false for S2 with type 1 but true
            // with type 0.
            Assert.Equal(new object[] { true, false, true, true, true, true, false, true }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void CheckATriggerFollowsDisableTrigger()
        {
            using Db db = new Db();
            // CheckATrigger reports whether the named trigger is enabled. The DISABLE TRIGGER
            // below stays in force for the rest of the test.
            const string check = "declare @a bit; exec dbo.CheckATrigger 'OrderTaskTableUpdate', @a output; select @a";
            Assert.Equal(true, db.Value(check));
            db.Run("DISABLE TRIGGER OrderTaskTableUpdate ON OrderTask");
            Assert.Equal(false, db.Value(check));
            // A trigger that does not exist reads as false rather than raising an error.
            Assert.Equal(false, db.Value("declare @a bit; exec dbo.CheckATrigger 'NoSuchTrigger', @a output; select @a"));
        }

        [Fact]
        public void FindProceduresLookUpCodeTables()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"insert into Zones (UID, Name) values ('Z1', 'North'), ('Z2', 'South')
                declare @n varchar(100), @nu varchar(100), @ne varchar(100), @u varchar(100), @uu varchar(100), @f varchar(100)
                exec dbo.FindNameByUID 'Zones', 'Z2', @n output
                exec dbo.FindNameByUID 'Zones', 'ZZ', @nu output
                exec dbo.FindNameByUID 'Zones', '', @ne output
                exec dbo.FindUIDByName 'Zones', 'north', @u output
                exec dbo.FindUIDByName 'Zones', 'East', @uu output
                exec dbo.FindUIDByFieldName 'Zones', 'South', 'Name', @f output
                select @n, @nu, @ne, @u, @uu, @f");
            // Missing and empty UIDs give an empty string rather than NULL. The lower-case "north"
            // still finds Z1. FindUIDByFieldName matches on the column named by its third
            // argument.
            Assert.Equal(new object[] { "South", "", "", "Z1", "", "Z2" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void GroupSettingsAreAddedClonedAndRead()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"insert into UserGroups (UID, admin, tsManager) values ('admin', 1, 0), ('G2', 0, 1)
                insert into SMPUser (UID, Name, UserGroupUID) values ('UA', 'Al', 'admin'), ('UB', 'Bo', 'G2'), ('UC', 'Cy', '')
                declare @a bit, @b bit, @c bit
                exec dbo.getUserSetting 'UA', 'admin', @a output
                exec dbo.getUserSetting 'UB', 'admin', @b output
                exec dbo.getUserSetting 'UC', 'admin', @c output
                select @a, @b, @c");
            // getUserSetting reads the named column from the user's group: UA's group admin has
            // admin 1, UB's G2 has 0, and UC has no group and gets false.
            Assert.Equal(new object[] { true, false, false }, t.Rows[0].ItemArray);
            t = db.Run(@"exec dbo.addGroupSettings 'ShowCost', 'true', 'Show cost'
                exec dbo.addGroupSettings 'ShowCost', 'false', 'again'
                insert into UserGroups (UID) values ('G3')
                exec dbo.cloneGroupSettings 'G3'
                exec dbo.cloneGroupSettings 'G3'
                select GroupUID, Value, Label from SMESettings where Tag = 'ShowCost' order by GroupUID");
            // Three rows, one per group, show that neither the repeated addGroupSettings nor the
            // repeated cloneGroupSettings adds a duplicate. G3's cloned row carries the first
            // call's value and label.
            Assert.Equal(3, t.Rows.Count);
            Assert.Equal(new object[] { "G3", "true", "Show cost" }, t.Rows[2].ItemArray);
        }

        [Fact]
        public void NumbersAreHandedOutInTurnPerType()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"update Defaults set NEXTSERVICENUM = 500, NEXTINVOICENUM = 40
                declare @s1 bigint, @s2 bigint, @i bigint
                exec dbo.GetSMENum 1, @s1 output
                exec dbo.GetSMENum 1, @s2 output
                exec dbo.GetSMENum 3, @i output
                select @s1, @s2, @i, dbo.getNextNum(99), (select NEXTSERVICENUM from Defaults), (select NEXTINVOICENUM from Defaults)");
            // Each GetSMENum call returns its type's counter and moves it on by one: type 1 gives
            // 500 then 501, and type 3 gives 40 and leaves 41. getNextNum(99) draws 502 from type
            // 1's counter, leaving NEXTSERVICENUM at 503. The bigint outputs are expected as long
            // (500L) and the counter columns as int. A boxed int never equals a boxed long, so
            // these literal types matter.
            Assert.Equal(new object[] { 500L, 501L, 40L, 502L, 503, 41 }, t.Rows[0].ItemArray);
            // a counter that starts at 0 hands out 1, then 2
            t = db.Run(@"update Defaults set NEXTPONUM = 0
                declare @p1 bigint, @p2 bigint
                exec dbo.GetSMENum 5, @p1 output
                exec dbo.GetSMENum 5, @p2 output
                select @p1, @p2");
            Assert.Equal(new object[] { 1L, 2L }, t.Rows[0].ItemArray);
            // With doRandom the step is drawn from 1 to rNum, so twenty numbers at rNum = 2 take more than twenty.
            t = db.Run(@"update Defaults set NEXTCONTRACTNUM = 100, doRandom = 1, rNum = 2
                declare @n bigint, @k int = 0
                while @k < 20 begin exec dbo.GetSMENum 11, @n output set @k = @k + 1 end
                select NEXTCONTRACTNUM from Defaults");
            // Twenty steps of 1 or 2 from 100 cannot take the counter past 140.
            Assert.InRange(Convert.ToInt32(t.Rows[0][0]), 121, 140);
        }

        [Fact]
        public void InitializeSLASetsTheCategoryOnTheOrdersLines()
        {
            using Db db = new Db();
            // Triggers on the three line tables stay off for the rest of this test, so the rows
            // hold only what is inserted before InitializeSLA runs.
            DataTable t = db.Run(@"disable trigger all on OrderTask
                disable trigger all on OrderMat
                disable trigger all on OrderServices
                insert into OrderTask (UID, OrderUID, SLACatUID) values ('T1', 'O1', null), ('T2', 'O1', 'OLD'), ('T3', 'O2', null)
                insert into OrderMat (UID, OrderUID) values ('M1', 'O1')
                insert into OrderServices (UID, OrderUID) values ('V1', 'O1')
                exec dbo.InitializeSLA 'SLA1', 'O1'
                select UID, SLACatUID from OrderTask union all select UID, SLACatUID from OrderMat union all select UID, SLACatUID from OrderServices order by UID");
            // Ordered by UID, the rows are M1, T1, T2, T3, V1. Every line of O1 gets SLA1,
            // including T2, whose OLD is overwritten, while T3 on O2 keeps NULL.
            Assert.Equal(new object[] { "SLA1", "SLA1", "SLA1", DBNull.Value, "SLA1" }, Column(t, 1));
        }

        [Fact]
        public void LoginAndLogoutWriteTheUserLog()
        {
            using Db db = new Db();
            // L1 starts logged out and L2 logged in, and RequireLogout is on. H1 and H2 are both
            // past their ExpireDate, but only H2 has neverexpire set.
            DataTable t = db.Run(@"insert into SMPUser (UID, Name, LogState) values ('L1', 'Lee', 0), ('L2', 'Max', 1)
                update Defaults set RequireLogout = 1
                disable trigger all on CustHours
                insert into CustHours (UID, CustUID, Quantity, ExpireDate, neverexpire, isExpired) values ('H1', 'C', 1, '2001-01-01', 0, 0), ('H2', 'C', 1, '2001-01-01', 1, 0)
                exec dbo.LoginUser 'L1'
                exec dbo.LoginUser 'L1'
                exec dbo.LoginUser 'nobody'
                exec dbo.LogoutUser 'L2'
                exec dbo.LogoutUser 'nobody'
                select UserUID + ' ' + Action from UserLog order by ActionDateTime");
            // L1's second login, made while already logged in, first writes a Log Out and then a
            // Log In. Calls for the unknown user write nothing.
            Assert.Equal(new object[] { "L1 Log In", "L1 Log Out", "L1 Log In", "L2 Log Out" }, Column(t, 0));
            t = db.Run("select (select LogState from SMPUser where UID = 'L1'), (select LogState from SMPUser where UID = 'L2'), (select isExpired from CustHours where UID = 'H1'), (select isExpired from CustHours where UID = 'H2')");
            // The logins also mark H1 expired, but H2 stays unexpired because it has neverexpire
            // set.
            Assert.Equal(new object[] { true, false, true, false }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void WriteLogNotesTheOrderUnderItsModule()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"disable trigger all on Service
                disable trigger all on Proposal
                insert into SMPUser (UID, Name, UserName, EmpID, IsActive) values ('W1', 'Walt', 'walt', 'E77', 1)
                insert into NoteType (UID, Name) values ('NT1', 'Call')
                insert into Service (UID, CustUID) values ('SV1', 'C1')
                insert into Proposal (UID, CustUID) values ('PR1', 'C2')
                exec dbo.WriteLog 'walt', 'SV1', 'Subj', 'Call', 'Body', 'Mobile'
                exec dbo.WriteLog 'E77', 'PR1', 'Subj2', 'Other', 'Body2', 'Web'
                exec dbo.WriteLog 'walt', 'NOPE', 'x', 'Call', 'y', 'z'
                select CustUID, RecordUID, ModuleID, NoteTypeUID, Note, WhoEdit from RecNotes order by RecordUID");
            // WriteLog finds the user by UserName (walt) or EmpID (E77) and the record in Service
            // or Proposal, which supplies the CustUID and module ID. The unknown record NOPE
            // writes no note, so only 2 rows come back.
            Assert.Equal(2, t.Rows.Count);
            // "Other" matches no NoteType name, so NoteTypeUID is empty; "Call" matched NT1.
            // WhoEdit holds the user's Name, and PR1 sorts before SV1.
            Assert.Equal(new object[] { "C2", "PR1", 2, "", "Body2", "Walt" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "C1", "SV1", 8, "NT1", "Body", "Walt" }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void ValidateCertsListsEachTechsMissingCertificates()
        {
            using Db db = new Db();
            // Tina holds Safety with no expiry and Fiber until 2030. Tom's Safety expired in 2020
            // and his Optional is not passed. CertDetail ties Fiber to service code SC1, and
            // CertLink ties Optional to code CODE1.
            DataTable t = db.Run(@"disable trigger all on OrderTask
                insert into SMPUser (UID, Name) values ('T1', 'Tina'), ('T2', 'Tom')
                insert into Certificates (UID, Name, IsActive, IsRequired) values ('CA', 'Safety', 1, 1), ('CB', 'Fiber', 1, 1), ('CC', 'Optional', 1, 0)
                insert into CertDetail (CertUID, ServiceCodeUID) values ('CB', 'SC1')
                insert into CertLink (CertUID, CertCodeUID) values ('CC', 'CODE1')
                insert into techCert (UserUID, CertUID, Passed, ExpireDate) values ('T1', 'CA', 1, null), ('T1', 'CB', 1, '2030-01-01'), ('T2', 'CA', 1, '2020-01-01'), ('T2', 'CC', 0, null)
                insert into OrderTask (UID, OrderUID, TechUID, Tech, DateIn) values ('K1', 'O1', 'T1', 'Tina', '2024-05-01'), ('K2', 'O1', 'T2', 'Tom', '2024-05-01')
                declare @a varchar(4000), @b varchar(4000), @c varchar(4000)
                exec dbo.ValidateCerts 'O1', 'OrderTask', 'SC1', '', @a output
                exec dbo.ValidateCerts 'O1', 'OrderTask', '', '', @b output
                exec dbo.ValidateCerts 'O1', 'OrderTask', '', 'CODE1', @c output
                select @a, @b, @c");
            // With SC1, Tom fails Safety and Fiber. With no code, only Safety is asked. With
            // CODE1, only Optional is reported, and both techs fail it: Tina lacks it and Tom has
            // not passed it. Messages are joined with a newline in tech order.
            Assert.Equal(new object[] { "Tom compliance failed for Safety\nTom compliance failed for Fiber", "Tom compliance failed for Safety",
                "Tina compliance failed for Optional\nTom compliance failed for Optional" }, t.Rows[0].ItemArray);
            t = db.Run(@"declare @a varchar(4000), @b varchar(4000), @c varchar(4000)
                exec dbo.ValidateTechCerts 'T1', 'SC1', '', '2024-05-01', @a output
                exec dbo.ValidateTechCerts 'T1', 'SC1', '', '2031-05-01', @b output
                exec dbo.ValidateTechCerts 'nobody', 'SC1', '', '2024-05-01', @c output
                select @a, @b, @c");
            // The date argument is compared with expiry: Tina's Fiber, good until 2030-01-01,
            // passes on 2024-05-01 and fails on 2031-05-01. An unknown tech gives an empty string.
            Assert.Equal(new object[] { "", "Tina compliance failed for Fiber", "" }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void ExecSQLRunsAndExecLibSQLReportsErrors()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"exec dbo.ExecSQL 'update Defaults set SnapDays = 7'
                exec dbo.ExecLibSQL 'update Defaults set rNum = 3'
                exec dbo.ExecLibSQL 'select * from NoSuchTable'
                select SnapDays, rNum from Defaults");
            Assert.Equal(new object[] { 7, 3 }, t.Rows[0].ItemArray);
            // ExecLibSQL on a bad table does not stop the batch (the select still runs); it
            // reports an "Error Executing Query" message naming the table.
            Assert.Contains(db.Shell.Messages, m => m.StartsWith("Error Executing Query") && m.Contains("NoSuchTable"));
            // ExecSQL lets the same error through, so the batch fails.
            db.Fails("exec dbo.ExecSQL 'select * from NoSuchTable'");
        }

        [Fact]
        public void AddQBDeleteAddsEachIdOnce()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"exec dbo.addQBDelete 5, 'QB-1'
                exec dbo.addQBDelete 8, 'QB-1'
                exec dbo.addQBDelete 8, 'QB-2'
                select ModID, QBID from qbDeletes order by QBID");
            // A QBID already listed is not added again: QB-1 keeps ModID 5 from its first call.
            Assert.Equal(new object[] { 5, "QB-1" }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { 8, "QB-2" }, t.Rows[1].ItemArray);
        }

        [Fact]
        public void CalcRetailPriceFollowsThePriceBook()
        {
            using Db db = new Db();
            // {0} fills the price book, item and third argument; {1} fills the two values in the
            // middle of the call; {2} fills the row key. Each call appends its price, nontaxable
            // flag, r and tech commission rate to #p.
            const string call = @"exec dbo.CalcRetailPrice {0}, @price output, @nt output, {1}, @r output, @tcr output, @tcf output, @tcb output, @scr output, @scf output, @scb output, @dr output, @da output, @pr output, @pa output
                insert into #p values ({2}, @price, @nt, @r, @tcr)
                ";
            // pbDetail gives INV2 its own price row and reaches INV3 through vendor item VI1,
            // whose ItemUID is INV3.
            DataTable t = db.Run(@"insert into PriceBook (UID, Name, pbType, Lower, BaseCost, pbPct, TechCommissionRate) values ('PB1', 'Std', 0, 0, 1, 25, 3), ('PB2', 'Disc', 1, 1, 0, 10, 0)
                insert into Inventory (UID, Name, Cost, Retail1, nonTaxable) values ('INV1', 'Widget', 80, 120, 1), ('INV2', 'Gadget', 10, 20, 0), ('INV3', 'Part', 5, 9, 0)
                insert into ServiceItem (UID, Name, Cost, Retail1) values ('SI1', 'Tuneup', 40, 90)
                insert into pbDetail (ItemUID, PriceBookUID, Price, ItemNonTaxable, TechCommissionRate) values ('INV2', 'PB1', 55, 1, 9), ('VI1', 'PB1', 42, 0, 0)
                insert into VendItem (UID, ItemUID, Cost, Retail) values ('VI1', 'INV3', 4, 8)
                create table #p (k int, price decimal(18,4), nt bit, r bit, tcr decimal(18,4))
                declare @price decimal(18,4), @nt bit, @r bit, @tcr decimal(18,4), @tcf decimal(18,4), @tcb bit, @scr decimal(18,4), @scf decimal(18,4), @scb bit, @dr decimal(18,4), @da decimal(18,4), @pr decimal(18,4), @pa decimal(18,4)
                " + string.Format(call, "'PB1', 'INV1', '1'", "0, 0", 1) + string.Format(call, "'PB1', 'INV2', '1'", "0, 0", 2)
                + string.Format(call, "'PB1', 'INV3', '1'", "0, 0", 3) + string.Format(call, "'PB2', 'SI1', '0'", "0, 0", 4)
                + string.Format(call, "'PB1', 'INV1', '1'", "60, 1", 5) + string.Format(call, "'NOPB', 'INV1', '1'", "0, 0", 6)
                + @"declare @v varchar(20)
                exec dbo.getVendorItem 'INV3', 'PB1', @v output
                select k, price, nt, r, tcr, @v from #p order by k");
            // PB1 prices INV1 at 80 × 1.25 = 100, with nontaxable taken from the item and
            // commission 3 from the price book. @v is a single variable, so every row shows VI1
            // from getVendorItem for INV3.
            Assert.Equal(new object[] { 1, 100m, true, true, 3m, "VI1" }, t.Rows[0].ItemArray);
            // INV2 takes its pbDetail price 55, and that row's nontaxable flag and commission 9
            // win over the item's.
            Assert.Equal(new object[] { 2, 55m, true, true, 9m, "VI1" }, t.Rows[1].ItemArray);
            // INV3 gets 42, the price on VI1's pbDetail row.
            Assert.Equal(42m, t.Rows[2]["price"]);
            // Service item SI1 on PB2 is 90 × 0.9 = 81.
            Assert.Equal(81m, t.Rows[3]["price"]);
            // Passing 60 with 1 makes 60 the base: 60 × 1.25 = 75.
            Assert.Equal(75m, t.Rows[4]["price"]);
            // An unknown price book gives price 0 with r false.
            Assert.Equal(new object[] { 0m, false }, new object[] { t.Rows[5]["price"], t.Rows[5]["r"] });
            t = db.Run("select dbo.CalcPBPrice(80, 120, 50, 0, 0, 0, 0, 25), dbo.CalcPBPrice(80, 120, 50, 0, 1, 0, 1, 25), dbo.CalcPBPrice(80, 120, 50, 0, 2, 0, 0, 10), dbo.CalcPBPrice(80, 120, 50, 0, 7, 0, 0, 10)");
            // The expected values work out as 120 × 1.25 = 150, 80 × 0.75 = 60 and 50 × 1.1 = 55,
            // while type 7 returns the third argument, 50, unchanged.
            Assert.Equal(new object[] { 150m, 60m, 55m, 50m }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void SnapShotsAreTakenWhenDueOrAskedFor()
        {
            using Db db = new Db();
            // I2 is inactive. LastSnapShot is 3 days back against SnapDays 7, so the first call is
            // not yet due.
            DataTable t = db.Run(@"disable trigger all on Inventory
                disable trigger all on InvenDetail
                insert into Inventory (UID, Name, Quantity, Cost, SumCost, isActive) values ('I1', 'A', 5, 10, 50, 1), ('I2', 'B', 2, 3, 6, 0)
                insert into InvenDetail (UID, ItemUID, Quantity, SumCost) values ('ID1', 'I1', 5, 50)
                update Defaults set SnapDays = 7, LastSnapShot = dateadd(day, -3, getdate())
                exec dbo.doSnapShots 0, 0
                select count(*), (select datediff(day, LastSnapShot, getdate()) from Defaults) from InvenSnap");
            Assert.Equal(new object[] { 0, 3 }, t.Rows[0].ItemArray);
            // Once 7 days have passed, the snapshot writes an item-level row (empty
            // InvenDetailUID) and a row for each InvenDetail of active I1 only, then moves
            // LastSnapShot to today.
            t = db.Run(@"update Defaults set LastSnapShot = dateadd(day, -7, getdate())
                exec dbo.doSnapShots 0, 0
                select ItemUID, InvenDetailUID, Quantity, Cost, SumCost, (select datediff(day, LastSnapShot, getdate()) from Defaults) from InvenSnap order by InvenDetailUID");
            Assert.Equal(new object[] { "I1", "", 5m, 10m, 50m, 0 }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "I1", "ID1", 5m, 10m, 50m, 0 }, t.Rows[1].ItemArray);
            // doSnapShots with 1, 1 still writes rows although a snapshot was just taken.
            // doRangedSnapShots dates its rows with the end of the range.
            t = db.Run(@"exec dbo.doSnapShots 1, 1
                exec dbo.doRangedSnapShots '2024-01-01', '2024-01-31'
                select (select count(*) from InvenSnap where SnapShotDate = cast(getdate() as date)), (select count(*) from InvenSnap where SnapShotDate = '2024-01-31')");
            Assert.Equal(new object[] { 3, 3 }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void CustomFieldTableIsBuiltAndApplied()
        {
            using Db db = new Db();
            // BuildCFTable creates ##cfw with one row per field of module 5, leaving out F9 on
            // module 8. Fields with a cfDetail row for H1 come back included with their layout;
            // the rest get Include false and zero positions.
            DataTable t = db.Run(@"insert into cfLayout (UID, ModuleID, FieldName) values ('F1', 5, 'Color'), ('F2', 5, 'Size'), ('F3', 5, 'Weight'), ('F9', 8, 'Other')
                insert into cfDetail (UID, HeaderUID, FieldUID, Col, iLeft, iTop, iWidth, iHeight) values ('X1', 'H1', 'F1', 1, 10, 20, 30, 40), ('X2', 'H1', 'F2', 2, 11, 21, 31, 41)
                exec dbo.BuildCFTable 5, 'H1', '##cfw'
                select UID, Include, Col, iLeft from ##cfw order by UID");
            Assert.Equal(new object[] { "F1", true, 1, 10 }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "F3", false, 0, 0 }, t.Rows[2].ItemArray);
            // The edits set the flags ProcessCFTable acts on: IsDeleted, IsModified, a newly
            // Included row, and an IsNew row.
            t = db.Run(@"update ##cfw set IsDeleted = 1 where UID = 'F2'
                update ##cfw set IsModified = 1, FieldName = 'Colour', iLeft = 99 where UID = 'F1'
                update ##cfw set Include = 1, Col = 3 where UID = 'F3'
                insert into ##cfw (UID, ModuleID, FieldName, Include, Col, iLeft, iTop, iWidth, iHeight, IsNew, IsModified, IsDeleted) values ('F4', 5, 'Depth', 1, 4, 1, 2, 3, 4, 1, 0, 0)
                exec dbo.ProcessCFTable 'H1', '##cfw'
                select a.UID, a.FieldName, b.Col, b.iLeft from cfLayout a left join cfDetail b on b.FieldUID = a.UID and b.HeaderUID = 'H1' order by a.UID");
            // F2 is gone from cfLayout itself, F1's rename and position are saved, F3 and F4 gain
            // detail rows for H1, and F9 still has no H1 detail (NULLs from the left join).
            Assert.Equal(new object[] { "F1", "Colour", 1, 99 }, t.Rows[0].ItemArray);
            Assert.Equal(new object[] { "F3", "Weight", 3, 0 }, t.Rows[1].ItemArray);
            Assert.Equal(new object[] { "F4", "Depth", 4, 1 }, t.Rows[2].ItemArray);
            Assert.Equal(new object[] { "F9", "Other", DBNull.Value, DBNull.Value }, t.Rows[3].ItemArray);
        }

        [Fact]
        public void ChildrenAndTopParentWalkTheList()
        {
            using Db db = new Db();
            // The tree is A over B and C, B over D, and D over E.
            DataTable t = db.Run(@"insert into Classes (UID, Name, ParentUID) values ('A', 'a', ''), ('B', 'b', 'A'), ('C', 'c', 'A'), ('D', 'd', 'B'), ('E', 'e', 'D')
                declare @n int, @leaf int, @t1 varchar(20), @t2 varchar(20)
                exec dbo.GetChildren 'E', 'Classes', '##kids', @leaf output
                exec dbo.GetChildren 'A', 'Classes', '##kids', @n output
                exec dbo.GetTopParent 'E', 'Classes', @t1 output
                exec dbo.GetTopParent 'A', 'Classes', @t2 output
                select @n, @leaf, @t1, @t2, (select count(*) from ##kids where UID in ('B', 'C', 'D', 'E'))");
            // GetChildren counts all descendants, not only direct ones: 4 for A and 0 for leaf E,
            // both written to ##kids. GetTopParent gives root A for E and an empty string for A
            // itself.
            Assert.Equal(new object[] { 4, 0, "A", "", 4 }, t.Rows[0].ItemArray);
            t = db.Run(@"disable trigger all on OrderDetail
                insert into OrderDetail (UID, OrderUID, ParentUID, Sequence) values ('P', 'O', '', 1), ('K2', 'O', 'P', 3), ('K1', 'O', 'P', 2), ('G1', 'O', 'K2', 4)
                declare @n int
                exec dbo.GetAllChildren 'P', 'OrderDetail', '##all', @n output
                select UID, ndx, @n from ##all where level > 0 order by level");
            // K1 (Sequence 2) is expected before K2 (Sequence 3), then grandchild G1. The count of
            // 3 includes the grandchild.
            Assert.Equal(new object[] { "K1", "K2", "G1" }, Column(t, 0));
            Assert.Equal(3, t.Rows[0][2]);
        }

        [Fact]
        public void ParentAndSupervisorMayNotCloseALoop()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"insert into Classes (UID, Name, ParentUID) values ('A', 'a', ''), ('B', 'b', 'A'), ('C', 'c', 'A'), ('D', 'd', 'B')
                insert into SMPUser (UID, Name, SupervisorUID) values ('U1', 'Boss', ''), ('U2', 'Mid', 'U1'), ('U3', 'Low', 'U2')
                declare @a bit, @b bit, @c bit, @d bit, @e bit, @f bit
                exec dbo.ParentValid 'A', 'D', 'Classes', @a output
                exec dbo.ParentValid 'B', 'C', 'Classes', @b output
                exec dbo.ParentValid 'B', '', 'Classes', @c output
                exec dbo.SuperValid 'U1', 'U3', @d output
                exec dbo.SuperValid 'U3', 'U1', @e output
                exec dbo.SuperValid 'U2', '', @f output
                select @a, @b, @c, @d, @e, @f");
            // A parent or supervisor is refused when it lies below the row: D sits under A through
            // B, and U3 under U1 through U2. An empty one is allowed.
            Assert.Equal(new object[] { false, true, true, false, true, true }, t.Rows[0].ItemArray);
            // an ancestor whose parent or supervisor is gone, and supervisors in a loop, end the walk
            t = db.RunWithin(30, @"disable trigger all on Classes
                insert into Classes (UID, Name, ParentUID) values ('F', 'f', 'GONE')
                enable trigger all on Classes
                insert into SMPUser (UID, Name, SupervisorUID) values ('U4', 'Away', 'GONE'), ('U5', 'Ping', 'U6'), ('U6', 'Pong', 'U5')
                declare @a bit, @d bit, @e bit
                exec dbo.ParentValid 'A', 'F', 'Classes', @a output
                exec dbo.SuperValid 'U1', 'U4', @d output
                exec dbo.SuperValid 'U1', 'U5', @e output
                select @a, @d, @e");
            Assert.Equal(new object[] { true, true, true }, t.Rows[0].ItemArray);
        }

        [Fact]
        public void CheckSLAStatusMovesDueOrdersIntoTheCategorysStatus()
        {
            using Db db = new Db();
            // Under SL1 (4 hours), Service S1 and Install I1 are open and past due. S2 is not yet
            // due, S3 is closed, S4's SL2 has 0 hours, and S5 has an OrderTask.
            const string setup = @"disable trigger all on Service
                disable trigger all on Install
                disable trigger all on OrderTask
                insert into OrderStatus (UID, Name) values ('OS1', 'Open'), ('OS9', 'SLA Missed')
                insert into SLACategory (UID, Name, Hours, NextDay, nOrderStatusUID) values ('SL1', 'Four hour', 4, 0, 'OS9'), ('SL2', 'None', 0, 0, 'OS9')
                insert into Service (UID, SLACatUID, DateTimeDue, Closed, OrderStatusUID, OrderStatus) values
                    ('S1', 'SL1', dateadd(hour, -1, getdate()), 0, 'OS1', 'Open'), ('S2', 'SL1', dateadd(hour, 5, getdate()), 0, 'OS1', 'Open'),
                    ('S3', 'SL1', dateadd(hour, -1, getdate()), 1, 'OS1', 'Open'), ('S4', 'SL2', dateadd(hour, -1, getdate()), 0, 'OS1', 'Open'),
                    ('S5', 'SL1', dateadd(hour, -1, getdate()), 0, 'OS1', 'Open')
                insert into Install (UID, SLACatUID, DateTimeDue, Closed, OrderStatusUID, OrderStatus) values ('I1', 'SL1', dateadd(hour, -2, getdate()), 0, 'OS1', 'Open')
                insert into OrderTask (UID, OrderUID) values ('T5', 'S5')
                exec dbo.CheckSLAStatus
                ";
            const string read = "select UID, OrderStatus from Service union all select UID, OrderStatus from Install order by UID";
            DataTable t = db.Run(setup + read);
            // With SLATimeCheck as the Defaults row already holds it, the first CheckSLAStatus
            // moves nothing.
            Assert.DoesNotContain("SLA Missed", Column(t, 1));
            t = db.Run("update Defaults set SLATimeCheck = 15 exec dbo.CheckSLAStatus " + read);
            // With SLATimeCheck at 15, only I1 and S1 (first by UID) take OS9's name; the other
            // four keep Open.
            Assert.Equal(new object[] { "SLA Missed", "SLA Missed", "Open", "Open", "Open", "Open" }, Column(t, 1));
        }

        [Fact]
        public void StringFunctionsFromSql()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"select dbo.GetLibVersion(), dbo.IsDigitString('12345'), dbo.IsDigitString('12a45'), dbo.QuotedStr('O''Brien'),
                dbo.GetNewUID('AB', '0123456789abcdef0123456789'), dbo.UnformatPhone('(555) 123-4567'), dbo.FormatPhone('15551234567'), dbo.FormatPhone('555-1234'),
                dbo.FormatAddressBlock('', '', '', 'Springfield', '', '62701', ''), dbo.StripRTF('{\rtf1\ansi{\fonttbl\f0 Helvetica;}\f0\pard Hello world\par}'),
                dbo.ValidateStr('DEF')");
            // FormatPhone drops the leading 1 of an 11-digit number and leaves a 7-digit one as
            // given. FormatAddressBlock with only a city and zip joins them with a space. The
            // expected GetNewUID is the prefix, the test machine's date as yyyyMMdd, then
            // characters 7 to 16 of the second argument.
            Assert.Equal(new object[] { globals.GetLibVersion(), true, false, "'O''Brien'", "AB" + DateTime.Now.ToString("yyyyMMdd") + "6789abcdef",
                "5551234567", "(555)123-4567", "555-1234", "Springfield 62701", "Hello world", "ABC" }, t.Rows[0].ItemArray);
        }

        /// <summary>
        /// Copies column i of every row, in row order, into an array so a whole column can be
        /// compared with an expected array in one assertion.
        /// </summary>
        static object[] Column(DataTable t, int i)
        {
            object[] r = new object[t.Rows.Count];
            for (int k = 0; k < r.Length; k++) r[k] = t.Rows[k][i];
            return r;
        }
    }
}
