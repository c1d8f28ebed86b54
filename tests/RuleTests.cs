/*
 * Checks the rules under the jobs without a server: how Conn picks host and port and builds LDAP
 * paths and descriptions, how Fmt renders a value by attribute name and value type, and how
 * ColumnSorter orders rows. Each fact compares exact strings, so the expected text also fixes the
 * output format.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ADBrowser.Tests
{
    /* The rules the jobs rest on: where a connection goes, how a value reads, how rows sort. */
    public class RuleTests
    {
        [Fact]
        public void ConnHostPathAndDescribe()
        {
            Assert.Equal("", new Conn().Host());
            // With no server, an explicit 389 alone still gives an empty host.
            Assert.Equal("", new Conn { Port = 389 }.Host());
            // Server is trimmed, and SSL with no port gives 636.
            Assert.Equal("dc1:636", new Conn { Server = " dc1 ", Ssl = true }.Host());
            Assert.Equal("dc1:389", new Conn { Server = "dc1", Port = 389 }.Host());
            Assert.Equal("dc1:3268", new Conn { Server = "dc1:3268" }.Host());
            Assert.Equal("dc1:3269", new Conn { Server = "dc1:3269", Ssl = true }.Host());
            // An explicit Port replaces the port written in Server.
            Assert.Equal("dc1:389", new Conn { Server = "dc1:3268", Port = 389 }.Host());
            // Saved and restored in finally because environment variables are process-wide.
            string was = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            try
            {
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", "corp.test");
                // With no server, USERDNSDOMAIN supplies the host when SSL or a non-default port
                // asks for one.
                Assert.Equal("corp.test:636", new Conn { Ssl = true }.Host());
                Assert.Equal("corp.test:10389", new Conn { Port = 10389 }.Host());
                // Clearing the variable leaves no fallback, so even a non-default port gives no
                // host.
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
                Assert.Equal("", new Conn { Port = 10389 }.Host());
            }
            finally { Environment.SetEnvironmentVariable("USERDNSDOMAIN", was); }

            Assert.Equal("LDAP://DC=x", new Conn().Path("DC=x"));
            // With no host the path has no server part; a "/" inside the DN is escaped as "\/"
            // because the slash separates server from DN.
            Assert.Equal("LDAP://dc1/OU=A\\/B,DC=x", new Conn { Server = "dc1" }.Path("OU=A/B,DC=x"));
            // With neither server nor user, Describe names the current Windows account.
            Assert.Equal("this domain as " + Environment.UserDomainName + "\\" + Environment.UserName, new Conn().Describe());
            Assert.Equal("dc1:636 (SSL) as admin", new Conn { Server = "dc1", Ssl = true, User = " admin " }.Describe());
        }

        [Fact]
        public void FmtNamesFlagsAndGroupTypes()
        {
            Assert.Equal("66050  (ACCOUNTDISABLE | NORMAL_ACCOUNT | DONT_EXPIRE_PASSWORD)", Fmt.Value("userAccountControl", 66050));
            // Flag names follow two spaces joined by " | "; zero prints none, and the attribute
            // name matches in any case.
            Assert.Equal("0  (none)", Fmt.Value("useraccountcontrol", 0));
            Assert.Equal("-2147483646  (Global Security)", Fmt.Value("groupType", -2147483646));
            Assert.Equal("4  (Domain Local Distribution)", Fmt.Value("groupType", 4));
            Assert.Equal("-2147483643  (Domain Local Security, System)", Fmt.Value("groupType", -2147483643));
            // Attributes without a rule print the plain number, and null prints empty.
            Assert.Equal("512", Fmt.Value("instanceType", 512));
            Assert.Equal("", Fmt.Value("cn", null));
        }

        [Fact]
        public void FmtFileTimesAndIntervals()
        {
            Assert.Equal("0  (never)", Fmt.Value("pwdLastSet", 0L));
            // Zero and long.MaxValue are the markers for an unset file time.
            Assert.Equal(long.MaxValue + "  (never / not set)", Fmt.Value("accountExpires", long.MaxValue));
            // The expected text is built with ToLocalTime so the check holds in any time zone.
            string local = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            Assert.Equal(local + "  (134300160000000000)", Fmt.Value("lastLogon", 134300160000000000L));
            // A negative file time and a non-time attribute both fall back to the raw number.
            Assert.Equal("-5", Fmt.Value("lastLogon", -5L));
            Assert.Equal("134300160000000000", Fmt.Value("uSNChanged", 134300160000000000L));
            // Intervals are negative 100-ns counts: 36288000000000 / 10^7 = 3628800 s = 42 days,
            // and 18000000000 / 10^7 = 1800 s, printed as 0h 30m 0s.
            Assert.Equal("42 days  (-36288000000000)", Fmt.Value("maxPwdAge", -36288000000000L));
            Assert.Equal("0h 30m 0s  (-18000000000)", Fmt.Value("lockoutDuration", -18000000000L));
            // long.MinValue cannot be negated, so it prints raw.
            Assert.Equal(long.MinValue.ToString(), Fmt.Value("maxPwdAge", long.MinValue));
        }

        [Fact]
        public void FmtBinaryAsSidGuidOrHex()
        {
            byte[] sid = Convert.FromBase64String("AQUAAAAAAAUVAAAAxzU6Qo5rdIRVoa7GUAQAAA==");
            Assert.Equal("S-1-5-21-1111111111-2222222222-3333333333-1104", Fmt.Value("objectSid", sid));
            // Two bytes are too short for a SID, so they fall back to hex with a byte count.
            Assert.Equal("01 02  (2 bytes)", Fmt.Value("objectSid", new byte[] { 1, 2 }));
            Guid g = new Guid("5f7ba71a-df15-410d-a8bb-e4aa8adaee8d");
            Assert.Equal(g.ToString(), Fmt.Value("objectGUID", g.ToByteArray()));
            // Other attributes show the raw bytes, so ToByteArray's little-endian first field
            // appears as 1A A7 7B 5F.
            Assert.StartsWith("1A A7 7B 5F", Fmt.Value("msExchMailboxSecurity", g.ToByteArray()));
            string hex = Fmt.Value("thumbnailPhoto", Enumerable.Range(0, 70).Select(i => (byte)i).ToArray());
            Assert.StartsWith("00 01 02", hex);
            // Hex stops after 64 bytes: 3F is byte 63, then "..." and the full count.
            Assert.EndsWith("3E 3F ...  (70 bytes)", hex);
        }

        [Fact]
        public void ColumnSorterNumericTextAndDescending()
        {
            // bare has only one cell, so its column 1 is missing.
            ListViewItem nine = new ListViewItem(new[] { "b", "9" }), ten = new ListViewItem(new[] { "A", "10" }), bare = new ListViewItem("c");
            ColumnSorter s = new ColumnSorter { Col = 1 };
            // Compared as numbers 9 precedes 10, though "9" sorts after "10" as text.
            Assert.True(s.Compare(nine, ten) < 0);   // numbers as numbers
            Assert.True(s.Compare(bare, nine) < 0);  // a missing cell is empty
            s.Col = 0;
            Assert.True(s.Compare(ten, nine) < 0);   // text ignores case
            // Desc only flips the sign of the same comparison.
            s.Desc = true;
            Assert.True(s.Compare(ten, nine) > 0);
        }
    }
}
