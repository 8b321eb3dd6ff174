/*
 * End-to-end tests of StatServer on port 8180 against a database seeded after the site is up. Rows
 * are written to the site's log.sdf through the SQL CE API, which here runs on SQLite, and read
 * back through the site's handlers and pages. Group numbers count groupby-sized steps of minutes
 * since the start of 2000, computed the same way here and compared with what the site reports. The
 * class fixture shares one site, so one test writes only to rdsh3 and restores anything it
 * renames.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using StatServer;
using Utilities.Encryption;
using Xunit;

namespace tests
{
    /// <summary>
    /// The site with its example settings; the last finished group and the current one hold
    /// rdsh1: 2 sessions (one posted as RDSH1), rdsh2: 1, rdsh3: none and rdsh9, not in servers.ini: 1,
    /// so that the history reads the same when a group ends during the run; group 1 holds a session
    /// older than tidyafter.
    /// </summary>
    public class seededsite : site
    {
        public seededsite() : base(8180)
        {
            // This is the same database file the running site uses.
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + folder + "/App_Data/log.sdf"))
            {
                connection.Open();
                // Captured by the insert lambda and bumped once per row, so the nine rows get ids
                // 1 to 9.
                long id = 1;
                Action<DateTime, long, string, string> insert = (ts, group, username, host) =>
                {
                    SqlCeCommand cmd = new SqlCeCommand("insert into [logdata] ([id],[ts],[group],[domain],[username],[clientname],[state],[host]) values (@id, @ts, @group, 'EXAMPLEORG', @username, 'PC', 'Active', @host)", connection);
                    cmd.Parameters.Add("id", SqlDbType.BigInt).Value = id++;
                    cmd.Parameters.Add("ts", SqlDbType.DateTime).Value = ts;
                    cmd.Parameters.Add("group", SqlDbType.BigInt).Value = group;
                    cmd.Parameters.Add("username", SqlDbType.NVarChar).Value = username;
                    cmd.Parameters.Add("host", SqlDbType.NVarChar).Value = host;
                    cmd.ExecuteNonQuery();
                };
                foreach (long group in new[] { currentgroup() - 1, currentgroup() })
                {
                    insert(DateTime.Now, group, "carol", "rdsh2");
                    insert(DateTime.Now, group, "alice", "rdsh1");
                    insert(DateTime.Now, group, "bob", "RDSH1");
                    insert(DateTime.Now, group, "dave", "rdsh9");
                }
                // Forty days old in group 1, far older than the other two groups; the
                // receivejsonlog test expects the post to tidy it away.
                insert(DateTime.Now.AddDays(-40), 1, "olivia", "rdsh1");
            }
        }

        public long currentgroup()
        {
            // (long) applies to TotalMinutes, so this is integer division. With groupby 5, 12
            // minutes and 37 seconds past the start of 2000 drops to 12 minutes, and 12 / 5 gives
            // group 2.
            return (long)(DateTime.Now.AddSeconds(-DateTime.Now.Second) - new DateTime(2000, 1, 1)).TotalMinutes / int.Parse(setting("groupby"));
        }

        public string post(List<tsdetails> sessions)
        {
            string key = setting("aeskey");
            // The salt is the key followed by year, month and day as plain numbers with no zero
            // padding, so month 3 adds "3", not "03".
            return new WebClient().UploadString(url + "receivejsonlog.ashx", AESEncryption.Encrypt(JsonConvert.SerializeObject(sessions), key, key + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day, "SHA1", 2, setting("aesvector"), 256));
        }
    }

    public class statserver : IClassFixture<seededsite>
    {
        private seededsite site;

        public statserver(seededsite site)
        {
            this.site = site;
        }

        private List<tsdetails> sessions(long group)
        {
            return JsonConvert.DeserializeObject<List<tsdetails>>(site.get("hostload1.ashx?showusers=1&group=" + group));
        }

        [Fact]
        public void receivejsonlog_keeps_one_row_per_user_and_host_drops_passing_states_and_tidies()
        {
            // Every posted session is on rdsh3, which the seed leaves empty, so the shared data
            // for other tests stays as seeded.
            Func<string, string, tsdetails> session = (username, state) => new tsdetails { host = "rdsh3", domain = "EXAMPLEORG", username = username, clientname = "PC1", state = state };
            // One user per state. Only Active and Disconnected are expected to be kept.
            List<tsdetails> posted = new[] { "Active", "Disconnected", "Connected", "ConnectQuery", "Idle", "Reset" }.Select(x => session("user" + x, x)).ToList();
            Assert.Equal("okay", site.post(posted));
            // Reposting userActive from another client in the same group must replace its row: the
            // expected list holds one userActive, with PC2.
            posted[0].clientname = "PC2";
            Assert.Equal("okay", site.post(posted.Take(1).ToList()));

            List<tsdetails> kept = sessions(site.currentgroup()).Where(x => x.host == "rdsh3").ToList();
            // rdsh3 is shown as Desktop 3; sorting makes the comparison independent of the order
            // rows come back in.
            Assert.Equal(new[] { "userActive:PC2:Desktop 3", "userDisconnected:PC1:Desktop 3" }, kept.Select(x => x.username + ":" + x.clientname + ":" + x.friendlyname).OrderBy(x => x));
            // Group 1's old row must be gone after the posts.
            Assert.Empty(sessions(1));
            // An empty body cannot be decrypted and must give error text rather than an HTTP
            // failure.
            Assert.StartsWith("Error: ", new WebClient().UploadString(site.url + "receivejsonlog.ashx", ""));

            // Each statement opens and closes its own connection to the site's file.
            Action<string> sql = text =>
            {
                using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + site.folder + "/App_Data/log.sdf"))
                {
                    connection.Open();
                    new SqlCeCommand(text, connection).ExecuteNonQuery();
                }
            };
            // With logdata renamed the site's insert fails and must answer with error text. The
            // finally block renames it back so the other tests sharing this site still find the
            // table.
            sql("alter table [logdata] rename to [moved]");
            try
            {
                Assert.StartsWith("Error: ", site.post(posted.Take(1).ToList()));
            }
            finally
            {
                sql("alter table [moved] rename to [logdata]");
            }
        }

        [Fact]
        public void hostload1_counts_the_last_finished_group_per_server()
        {
            // Counts come from the last finished group, one per requested name, each followed by
            // "|". rdsh1 gives 2 because bob's RDSH1 row counts too, RDSH2 matches carol's rdsh2,
            // and the unknown name gives 0.
            Assert.Equal("2|1|0|", site.get("hostload1.ashx?servers=" + Uri.EscapeDataString("[\"rdsh1\",\"RDSH2\",\"unknown\"]")));
        }

        [Fact]
        public void hostload1_lists_a_groups_sessions_in_server_order()
        {
            List<tsdetails> listed = sessions(site.currentgroup() - 1);
            // dave's rdsh9 row is absent because rdsh9 is not in servers.ini, and bob's RDSH1
            // still gets the Desktop 1 name.
            Assert.Equal(new[] { "alice:Desktop 1", "bob:Desktop 1", "carol:Desktop 2" }, listed.Select(x => x.username + ":" + x.friendlyname));
        }

        [Fact]
        public void generaterdp1_writes_the_chosen_options()
        {
            WebClient client = new WebClient();
            // Lines are split on the platform newline with empty entries dropped.
            string[] lines = client.DownloadString(site.url + "generaterdp1.ashx?loadbalance=true&immersive=window&performance=low&redirectdrives=true&copypaste=true&connectprinters=true&username=bob").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("attachment; filename=RLE.rdp", client.ResponseHeaders["Content-Disposition"]);
            Assert.Equal(new[] { "full address:s:broker.rds.exampleorg.example", "workspace id:s:broker.rds.exampleorg.example", "use redirection server name:i:1", "loadbalanceinfo:s:tsv://MS Terminal Services Plugin.1.Desktops", "gatewayhostname:s:rds.exampleorg.example" }, lines.Take(5));
            // Subset only checks that these lines are present. redirectprinters stays 0 although
            // connectprinters=true was sent, matching the form test, which offers no printer
            // option.
            Assert.Subset(new HashSet<string>(lines), new HashSet<string> { "desktopwidth:i:1024", "screen mode id:i:1", "connection type:i:3", "session bpp:i:16", "drivestoredirect:s:*", "redirectclipboard:i:1", "redirectprinters:i:0", "username:s:EXAMPLEORG\\bob" });
        }

        [Fact]
        public void generaterdp1_connects_directly_and_cleans_the_username_when_not_asked_for_load_balancing()
        {
            // No loadbalance gives the direct address. The username carries a CRLF and a second
            // "full address" line, which must end up glued onto the username line.
            string[] lines = site.get("generaterdp1.ashx?immersive=unknown&username=" + Uri.EscapeDataString("EXAMPLEORG\\bob\r\nfull address:s:evil.example")).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("full address:s:rds.exampleorg.example", lines[0]);
            Assert.DoesNotContain(lines, x => x.StartsWith("gatewayhostname") || x.StartsWith("loadbalanceinfo"));
            // An unknown immersive value is expected to give multimon and 24-bit colour.
            Assert.Contains("use multimon:i:1", lines);
            Assert.Contains("session bpp:i:24", lines);
            Assert.Equal("username:s:EXAMPLEORG\\bobfull address:s:evil.example", lines.Last());
            Assert.Equal("username:s:EXAMPLEORG\\bob", site.get("generaterdp1.ashx?username=bob@EXAMPLEORG").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Last());
        }

        [Fact]
        public void default_charts_each_server_under_its_friendly_name()
        {
            string page = site.get("default.aspx");
            // The Unix time at which the last finished group starts. Group 2 with groupby 5 begins
            // 10 minutes, 600 seconds, after the start of 2000.
            long epoch = (long)(new DateTime(2000, 1, 1).AddMinutes((site.currentgroup() - 1) * int.Parse(site.setting("groupby"))) - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Contains("{\"name\":\"Desktop 1\",\"color\":palette.color(),", page);
            // The series for rdsh1 ends with that group's count of 2.
            Assert.Contains("{\"x\":" + epoch + ",\"y\":2}]}", page);
            Assert.Contains("{\"name\":\"Desktop 2\",\"color\":palette.color(),", page);
        }

        [Fact]
        public void default1_reports_success_with_the_server_count()
        {
            string page = site.get("default1.aspx");
            // Three servers, rdsh1 to rdsh3 from servers.ini; rdsh9 does not count.
            Assert.Contains("done. 3 servers.", page);
            Assert.Contains("Success!", page);
        }

        [Fact]
        public void generaterdp_offers_what_the_settings_allow()
        {
            string page = site.get("generaterdp.aspx");
            Assert.Contains("action=\"generaterdp1.ashx\"", page);
            Assert.Contains("<select name=\"immersive\">", page);
            Assert.Contains("<option value=\"low\">", page);
            Assert.Contains("name=\"loadbalance\" value=\"true\" />", page);
            // The settings offer load balancing, tick drive redirection by default and leave
            // printers out.
            Assert.Contains("name=\"redirectdrives\" value=\"true\" checked=\"checked\" />", page);
            Assert.DoesNotContain("connectprinters", page);
            Assert.Contains("name=\"username\"", page);
        }

        [Fact]
        public void hostload_shows_a_bar_per_server_and_greets_the_user()
        {
            string page = site.get("hostload.aspx?scheme=black&user=bob&host=RDSH2");
            // Splitting on the bar marker gives one more piece than there are bars, so 3 bars
            // means one per configured server.
            Assert.Equal(3, page.Split(new[] { "class=\"progress-bar\" id=\"bar-" }, StringSplitOptions.None).Length - 1);
            // The upper-case RDSH2 still resolves to Desktop 2.
            Assert.Contains("bob you are logged on to Desktop 2", page);
            Assert.Contains("background-color: black", page);
            // With showusers=1 the page lists users instead of drawing bars.
            Assert.DoesNotContain("progress-bar\" id", site.get("hostload.aspx?showusers=1"));
        }
    }
}
