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
    }
}
