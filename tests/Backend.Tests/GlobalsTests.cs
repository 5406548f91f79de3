using System;
using System.Data;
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
            Assert.Equal(globals.FormatAddressBlock("12 Main St", "Suite 4", "", "Springfield", "IL", "62701", "5551234567"), t.Rows[0]["b"]);
            Assert.Equal("(555)123-4567", t.Rows[0]["p"]);
            string uid = (string)t.Rows[0]["u"];
            Assert.Equal(20, uid.Length);
            Assert.StartsWith("CU" + DateTime.Now.ToString("yyyyMMdd"), uid);
        }
    }
}
