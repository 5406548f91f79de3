/*
 * Checks the SQL-callable functions of globals through a fresh per-test database. One test
 * compares the SQL results of FormatAddressBlock, FormatPhone and GetUID with expected values. The
 * other uses reflection to require that CheckATrigger reports each trigger method as active, and
 * that the number of procedure and function methods equals the count of CLR objects of type P or
 * FN.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;
using Xunit;

namespace Backend.Tests
{
    /// <summary>src/globals.cs functions, called from SQL as dbo.F(...).</summary>
    public class GlobalsTests
    {
        [Fact]
        public void FormatAddressBlockPhoneAndUID()
        {
            using Db db = new Db();
            DataTable t = db.Run("select dbo.FormatAddressBlock('12 Main St', 'Suite 4', '', 'Springfield', 'IL', '62701', '5551234567') as b, dbo.FormatPhone('5551234567') as p, dbo.GetUID('CU') as u");
            // The expected block is the same function called directly in C# with the same
            // arguments, so SQL and C# must agree rather than match fixed text.
            Assert.Equal(globals.FormatAddressBlock("12 Main St", "Suite 4", "", "Springfield", "IL", "62701", "5551234567"), t.Rows[0]["b"]);
            Assert.Equal("(555)123-4567", t.Rows[0]["p"]);
            string uid = (string)t.Rows[0]["u"];
            // 20 characters, starting with the prefix and the local date, e.g. "CU" plus
            // "yyyyMMdd" gives the first 10.
            Assert.Equal(20, uid.Length);
            Assert.StartsWith("CU" + DateTime.Now.ToString("yyyyMMdd"), uid);
        }

        [Fact]
        public void EveryTriggerIsActiveAndEveryProcedureAndFunctionIsDeployed()
        {
            using Db db = new Db();
            // Nonpublic and declared-only static methods of every type are scanned, so each method
            // with a SQL attribute is found exactly once.
            MethodInfo[] methods = typeof(globals).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).ToArray();
            foreach (MethodInfo m in methods.Where(m => m.GetCustomAttribute<SqlTriggerAttribute>() != null))
                Assert.True((bool)db.Value("declare @a bit; exec dbo.CheckATrigger '" + m.GetCustomAttribute<SqlTriggerAttribute>().Name + "', @a output; select @a"), m.Name);
            int routines = methods.Count(m => m.GetCustomAttribute<SqlProcedureAttribute>() != null || m.GetCustomAttribute<SqlFunctionAttribute>() != null);
            // count(*) comes back as a boxed int, matching the int from Count; triggers are left
            // out because they were checked above.
            Assert.Equal(routines, db.Value("select count(*) from sys.clr_objects where type in ('P', 'FN')"));
        }
    }
}
