using System;
using System.Data;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The T-SQL the stand-in runs on PostgreSQL, through the console's session path.</summary>
    public class StandInTests
    {
        [Fact]
        public void VariablesFlowAndTempTables()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table #t (UID varchar(20), Qty int, Active bit)
                insert into #t (UID, Qty, Active) values ('A', 2, 1)
                insert #t values ('b', 3, 'false')
                declare @n int, @s varchar(20) = 'x'
                select @n = sum(Qty) from #t where Active = 0
                if exists (select * from #t where UID = 'a') set @s = @s + 'y' else set @s = 'no'
                select top 1 @n as n, @s as s, len(@s + '  ') as l from #t order by UID");
            Assert.Equal(3, Convert.ToInt32(t.Rows[0]["n"]));
            Assert.Equal("xy", t.Rows[0]["s"]);
            Assert.Equal(2, Convert.ToInt32(t.Rows[0]["l"]));
        }

        [Fact]
        public void UpdateAndDeleteThroughJoins()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table #a (UID varchar(20), Total money)
                create table #b (AUID varchar(20), Amount money)
                insert into #a values ('A1', 0), ('A2', 0)
                insert into #b values ('a1', 5), ('A2', 7), ('A3', 1)
                update a set a.Total = b.Amount from #a a inner join #b b on b.AUID = a.UID where b.Amount > 6
                delete b from #b b left join #a a on a.UID = b.AUID where a.UID is null
                select (select Total from #a where UID = 'A2') as t2, (select Total from #a where UID = 'A1') as t1, (select count(*) from #b) as c");
            Assert.Equal(7m, t.Rows[0]["t2"]);
            Assert.Equal(0m, t.Rows[0]["t1"]);
            Assert.Equal(2, t.Rows[0]["c"]);
        }

        [Fact]
        public void ConvertDatesAndStrings()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"select convert(varchar(10), cast('2024-03-05' as datetime), 101) as d,
                dateadd(month, 1, '2024-01-31') as m, datediff(day, '2024-01-01', '2024-03-01') as dd,
                charindex('C', 'abcabc', 4) as ci, isnull(null, 'z') as z, upper(left('hello', 2)) as h");
            Assert.Equal("03/05/2024", t.Rows[0]["d"]);
            Assert.Equal(new DateTime(2024, 2, 29), t.Rows[0]["m"]);
            Assert.Equal(60, t.Rows[0]["dd"]);
            Assert.Equal(6, t.Rows[0]["ci"]);
            Assert.Equal("z", t.Rows[0]["z"]);
            Assert.Equal("HE", t.Rows[0]["h"]);
        }

        [Fact]
        public void UnknownProcedureAndMissingVariableAreErrors()
        {
            using Db db = new Db();
            Assert.Contains("Could not find stored procedure 'NoSuchProc'", db.Fails("exec dbo.NoSuchProc 1"));
            Assert.Contains("Must declare the scalar variable \"@x\"", db.Fails("select @x"));
        }
    
        [Fact]
        public void OptionalValidateProcedureAndDynamicSql()
        {
            using Db db = new Db();
            const string validate = @"declare @DoIt as bit
                IF OBJECT_ID ('ValidateProposal') IS NOT NULL exec dbo.ValidateProposal 'P1', 'U1', @DoIt output
                Else Set @DoIt = 'true'
                select @DoIt as DoIt";
            Assert.Equal(true, db.Value(validate));
            db.Run("create procedure dbo.ValidateProposal @p varchar(20), @u varchar(20), @ok bit output as set @ok = 0");
            Assert.Equal(false, db.Value(validate));
            DataTable t = db.Run(@"create table #n (UID varchar(20), Name varchar(20))
                insert into #n values ('A', 'Alpha')
                declare @r nvarchar(100), @sql nvarchar(400) = 'select top 1 @Result = Name from ' + QUOTENAME('#n') + ' where UID = @UID'
                exec sp_executesql @sql, N'@Result nvarchar(100) output, @UID varchar(20)', @r output, 'a'
                select @r as r");
            Assert.Equal("Alpha", t.Rows[0]["r"]);
        }

        [Fact]
        public void CatalogAnswersForTablesProceduresAndAssemblies()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table #tmp (x int)
                create table Scratch (UID varchar(20))
                select object_id('tempdb..#tmp') as t, object_id('tempdb..#none') as n, object_id('dbo.CheckATrigger') as p,
                (select count(*) from dbo.sysobjects where id = object_id('dbo.Scratch') and OBJECTPROPERTY(id, 'IsUserTable') = 1) as u,
                (select count(*) from sys.assemblies where name = 'dalsaTra') as a, (select count(*) from sys.assemblies where name = 'FieldScheduler') as f,
                HOST_NAME() as h, SUSER_SNAME() as s");
            DataRow r = t.Rows[0];
            Assert.NotEqual(DBNull.Value, r["t"]);
            Assert.Equal(DBNull.Value, r["n"]);
            Assert.NotEqual(DBNull.Value, r["p"]);
            Assert.Equal(1, r["u"]);
            Assert.Equal(1, r["a"]);
            Assert.Equal(0, r["f"]);
            Assert.NotEqual("", r["h"]);
            Assert.NotEqual("", r["s"]);
        }

        [Fact]
        public void DdlAndTsqlProcedures()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table Work1 (UID varchar(20) not null primary key, Qty decimal(18,4) null default (0))
                alter table Work1 add Flag bit null, Note varchar(50) null
                insert into Work1 (UID, Flag) values ('W1', 1)
                GO
                create procedure dbo.CountWork (@flag bit) as begin select count(*) as c from Work1 where Flag = @flag end
                GO
                exec dbo.CountWork 1");
            Assert.Equal(1, t.Rows[0]["c"]);
            db.Run("drop procedure dbo.CountWork; drop table Work1");
            Assert.Contains("Could not find stored procedure", db.Fails("exec dbo.CountWork 1"));
            Assert.Equal(DBNull.Value, db.Value("select object_id('Work1')"));
        }

        [Fact]
        public void ExpressionsCaseUnionRowNumberAndXmlPath()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table #e (UID varchar(20), Amt money)
                insert into #e values ('b', 2), ('a', 1), ('c', null)
                select (select UID + ',' from #e order by UID for xml path('')) as list,
                (select count(*) from (select UID from #e union select 'A') u) as un,
                (select top 1 n from (select Row_Number() over (order by UID) as n, UID from #e) r where UID = 'c') as rn,
                (select sum(case when Amt is null then 0 else Amt end) from #e) as total,
                (select cast(0 as bit)) as b, newid() as g");
            DataRow r = t.Rows[0];
            Assert.Equal("a,b,c,", r["list"]);
            Assert.Equal(3, r["un"]);
            Assert.Equal(3L, r["rn"]);
            Assert.Equal(3m, r["total"]);
            Assert.Equal(false, r["b"]);
            Assert.Equal(36, ((string)r["g"]).Length);
        }

        [Fact]
        public void ServiceBrokerQueuesAndActivates()
        {
            using Db db = new Db();
            db.Run(@"create table MailLog (Msg varchar(max))
                GO
                create procedure dbo.ReadQ as
                declare @Handle uniqueidentifier, @MessageType sysname, @messageBody varbinary(max), @xmlBody xml
                receive top (1) @Handle = conversation_handle, @MessageType = message_type_name, @messageBody = message_body from [TestQ];
                select @xmlBody = cast(@messageBody as xml);
                if @xmlBody.value('(/event/isEvent)[1]','bit') = 0
                  insert into MailLog select @xmlBody.value('(/event/toName)[1]','nvarchar(max)') + '|' + @xmlBody.value('(/event/subject)[1]','nvarchar(max)')
                end conversation @Handle;
                GO
                create queue [TestQ] with status = on, activation (status = on, procedure_name = [dbo].[ReadQ], max_queue_readers = 1, execute as owner) on [PRIMARY];
                create service [TestService] authorization [dbo] on queue [dbo].[TestQ] ([DEFAULT]);");
            DataTable t = db.Run(@"declare @xmlBody xml, @Handle uniqueidentifier
                begin dialog conversation @Handle from service [TestService] to service 'TestService' with encryption = off;
                set @xmlBody = (select 'Bob' as toName, 'Hi & bye' as subject, null as summary, 0 as isEvent for xml path ('event'), type);
                send on conversation @Handle (@xmlBody);
                select Msg, (select count(*) from sys.messages_queue) as waiting from MailLog");
            Assert.Equal("Bob|Hi & bye", t.Rows[0]["Msg"]);
            Assert.Equal(0, t.Rows[0]["waiting"]);
        }

        [Fact]
        public void ClrFunctionsRunOncePerRow()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"create table #r (Body varchar(max))
                insert into #r values ('{\rtf1\ansi Hello\par}'), ('plain')
                select dbo.GetUID('CD') as UID, dbo.StripRTF(Body) as Txt into #c from #r
                update #c set Txt = Txt + '!' 
                select count(distinct UID) as uids, min(Txt) as t1, max(Txt) as t2 from #c");
            Assert.Equal(2, t.Rows[0]["uids"]);
            Assert.Equal(globals.StripRTF("{\\rtf1\\ansi Hello\\par}") + "!", t.Rows[0]["t1"]);
            Assert.Equal("plain!", t.Rows[0]["t2"]);
        }

        [Fact]
        public void TriggersSwitchedOffAndOn()
        {
            using Db db = new Db();
            DataTable t = db.Run(@"exec sp_MSforeachtable 'ALTER TABLE ? DISABLE TRIGGER ALL'
                insert into Cust (UID, Name) values ('C1', 'Off')
                select (select is_disabled from sys.triggers where name = 'CustUpdate') as off
                exec sp_MSforeachtable 'ALTER TABLE ? ENABLE TRIGGER ALL'
                insert into Cust (UID, Name) values ('C2', 'On')
                disable trigger CustUpdate on Cust
                insert into Cust (UID, Name) values ('C3', 'Off again')
                enable trigger all on Cust
                select UID, BillingUID from Cust order by UID");
            Assert.Equal(true, db.Shell.Tables[0].Rows[0]["off"]);
            DataTable c = db.Shell.Tables[1];
            Assert.Equal(DBNull.Value, c.Rows[0]["BillingUID"]);
            Assert.Equal("C2", c.Rows[1]["BillingUID"]);
            Assert.Equal(DBNull.Value, c.Rows[2]["BillingUID"]);
            Assert.Equal(false, db.Value("select is_disabled from sys.triggers where name = 'CustUpdate'"));
        }
    }
}
