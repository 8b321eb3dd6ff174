/*
 * Runs the RDPAutoSign service against a site whose signing folder is a fresh temporary folder.
 * The class fixture shares one site across all tests, while each test that needs signing starts
 * its own service on that folder and stops it on leaving the using block. Tests drop .rdp files
 * into the folder and poll until the service has renamed or deleted them. The timeout test runs
 * with no service, so nothing signs.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace tests
{
    /// <summary>
    /// The site with rdpsigning on, its signing folder being the folder the service watches, named
    /// as a network share (\\host\share) is.
    /// </summary>
    public class signingsite : site
    {
        public static readonly string watchfolder = temporaryfolder();

        /// <summary>
        /// Settings come as key/value pairs. A watch folder such as /tmp/abc becomes \tmp\abc, and
        /// the leading "\\" literal (one backslash) makes it \\tmp\abc, shaped like a share path.
        /// </summary>
        public signingsite() : base(8190, "rdpsigning", "true", "rdpsigningdirectory", "\\" + watchfolder.Replace('/', '\\'), "rdpsigningdelay", "2")
        {
        }
    }

    public class rdpautosign : IClassFixture<signingsite>
    {
        private signingsite site;
        /// <summary>
        /// A trailing slash lets file names be appended directly.
        /// </summary>
        private string watchfolder = signingsite.watchfolder + "/";

        public rdpautosign(signingsite site)
        {
            this.site = site;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, then returns one final check, so a
        /// condition that turns true late still passes.
        /// </summary>
        private static bool waitfor(System.Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void a_file_with_only_allowed_destinations_is_signed_and_renamed()
        {
            using (new service(signingsite.watchfolder))
            {
                File.WriteAllLines(watchfolder + "allowed.rdp", new[] { "full address:s:rdsh1.rds.exampleorg.example", "alternate full address:s:rdsh1.exampleorg.example", "gatewayhostname:s:rds.exampleorg.example" });
                // Success needs both the signed copy and the removal of the original.
                Assert.True(waitfor(() => File.Exists(watchfolder + "signed_allowed.rdp") && !File.Exists(watchfolder + "allowed.rdp")));
                Thread.Sleep(1000);
                string[] signed = File.ReadAllLines(watchfolder + "signed_allowed.rdp");
                Assert.Equal("full address:s:rdsh1.rds.exampleorg.example", signed[0]);
                // The rdpsign stub appends signscope and then signature after the three kept
                // lines, hence indexes 3 and 4.
                Assert.StartsWith("signscope:s:", signed[3]);
                Assert.StartsWith("signature:s:", signed[4]);
                // Only one file may match: no leftover original and no second signed copy.
                Assert.Equal(new[] { "signed_allowed.rdp" }, Directory.GetFiles(watchfolder, "*allowed.rdp").Select(Path.GetFileName));
            }
        }

        [Fact]
        public void a_file_with_a_foreign_destination_or_none_is_deleted_unsigned()
        {
            using (new service(signingsite.watchfolder))
            {
                File.WriteAllLines(watchfolder + "foreign.rdp", new[] { "full address:s:rdsh1.rds.exampleorg.example", "gatewayhostname:s:gateway.elsewhere.example" });
                // This name ends in the text exampleorg.example yet must be deleted, so a plain
                // suffix match on the host would fail the test.
                File.WriteAllLines(watchfolder + "otherdomain.rdp", new[] { "full address:s:rds.otherexampleorg.example" });
                File.WriteAllLines(watchfolder + "nowhere.rdp", new[] { "screen mode id:i:2" });
                File.WriteAllText(watchfolder + "empty.rdp", "");
                string[] names = { "foreign.rdp", "otherdomain.rdp", "nowhere.rdp", "empty.rdp" };
                Assert.True(waitfor(() => !names.Any(x => File.Exists(watchfolder + x))));
                // Deleted files must not have been signed first.
                Assert.False(names.Any(x => File.Exists(watchfolder + "signed_" + x)));
            }
        }

        [Fact]
        public void generaterdp1_sends_the_file_the_service_signed()
        {
            using (new service(signingsite.watchfolder))
            {
                // With loadbalance the first line names the broker. The signature line proves the
                // site waited for the service's signed file.
                string[] lines = site.get("generaterdp1.ashx?loadbalance=true&username=bob").Split('\n');
                Assert.Equal("full address:s:broker.rds.exampleorg.example", lines[0]);
                Assert.Contains(lines, x => x.StartsWith("signature:s:"));
            }
        }

        [Fact]
        public void generaterdp1_times_out_when_nobody_signs()
        {
            // No service runs here, so the site gives up and returns its timeout text.
            Assert.Equal("RDP Signing Timed Out", site.get("generaterdp1.ashx"));
        }
    }
}
