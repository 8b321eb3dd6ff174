using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using Utilities.Encryption;
using Newtonsoft.Json;
using System.Configuration;
using System.DirectoryServices;
using System.Web.Security;
using System.Web.SessionState;
using System.Data.SqlTypes;

namespace StatServer
{
    /// <summary>
    /// One chart series per server; data holds (epoch seconds, session count) points.
    /// </summary>
    public class history
    {
        public string name;
        /// <summary>
        /// A placeholder that default.aspx turns from a string into a script call when it
        /// serializes.
        /// </summary>
        public string color = "palette.color()";
        public List<xy> data = new List<xy> { };
    }
    public class xy
    {
        public long x;
        public long y;
    }
    public class tsdetails
    {
        public string host;
        public string domain;
        public string username;
        public string clientname;
        public string state;
        public string friendlyname;
    }
    public static class globals //our cache for performance sakes
    {
        public static List<history> lasthistory = new List<history> { };
        public static long historygenerated = 0;
        public static List<Tuple<Guid, string, string, int>> serverlist = new List<Tuple<Guid, string, string, int>> { };//access this list using serverlist. Tuple Item1: Host GUID | Item2: Host Connection String | Item3: Friendly Name,  | Item4: Max Amount of Sessions

        /// <summary>
        /// Group number = whole minutes since 2000-01-01 divided by the "groupby" setting. For
        /// example with groupby 10, 2000-01-01 01:25 is 85 minutes, group 8.
        /// </summary>
        public static long getgroup(DateTime d)
        {
            //no need for seconds, floor it
            d = d.AddSeconds(-d.Second);
            //converts a datetime to our group method of minutes since 2000-1-1 floored by the return value of era
            TimeSpan span = d - new DateTime(2000, 1, 1, 0, 0, 0);
            // Integer division floors to the group, and a groupby of zero throws.
            long group = ((long)span.TotalMinutes / int.Parse(ConfigurationManager.AppSettings["groupby"]));
            return group;
        }

        public static bool populatehistory()
        {
            //always do this on every history pull
            populateserverlist();
            try
            {
                List<history> hist = new List<history>();
                List<history> validhistory = new List<history>();
                // The machine lock serializes access to the local database file among readers.
                using (MachineLock lc = new MachineLock(1000))
                {
                    using (SqlCeConnection connection = new SqlCeConnection(ConfigurationManager.ConnectionStrings["log"].ConnectionString))
                    {
                        connection.Open();
                        // The window covers the last 24 hours; both bounds are exclusive in the
                        // queries.
                        long fromDate = globals.getgroup(DateTime.Now.AddHours(-24));
                        long toDate = globals.getgroup(DateTime.Now);
                        //grab host servers from database
                        SqlCeCommand cmd = new SqlCeCommand("select [host] from [logdata] where [group] > @lower and [group] < @upper group by [host]", connection);
                        cmd.Parameters.Add("lower", System.Data.SqlDbType.BigInt).Value = fromDate;
                        cmd.Parameters.Add("upper", System.Data.SqlDbType.BigInt).Value = toDate;
                        List<string> hosts = new List<string>();
                        SqlCeDataReader rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                        {
                            hosts.Add((string)rdr["host"]);
                        }

                        //for each host:
                        foreach (string host in hosts)
                        {
                            SqlCeCommand cmd2 = new SqlCeCommand("select [group], count(id) as [total] from [logdata] where [group] > @lower and [group] < @upper and host = @host group by [group]", connection);
                            cmd2.Parameters.Add("lower", System.Data.SqlDbType.BigInt).Value = fromDate;
                            cmd2.Parameters.Add("upper", System.Data.SqlDbType.BigInt).Value = toDate;
                            cmd2.Parameters.Add("host", System.Data.SqlDbType.NVarChar).Value = host;
                            SqlCeDataReader rdr2 = cmd2.ExecuteReader();
                            //for each item in the above datastream:
                            List<xy> group = new List<xy>();
                            // Starting one before fromDate makes any gap at the start of the
                            // window get padded with zeros.
                            long lastvalue = fromDate - 1;
                            while (rdr2.Read())
                            {
                                //WE MUST PAD RESULTS WITH BLANK DATA INBETWEEN GROUPS SO WE CAN SHOW SERVERS AS OFFLINE IN GRAPH, PAD ZERO COUNTS
                                long currentgroup = (long)rdr2["group"];
                                long currentepoch = globals.convertoepoch((long)rdr2["group"]);
                                //if this group is not one after the previous, we have a blank spot and we should pad with empty values    
                                if (!(lastvalue + 1 == currentgroup))
                                {
                                    //pad the difference.
                                    for (long i = lastvalue + 1; i < currentgroup; i++)
                                    {
                                        group.Add(new xy { x = globals.convertoepoch(i), y = 0 });
                                    }
                                }
                                //now add the actual result of the query
                                group.Add(new xy
                                {
                                    x = currentepoch,
                                    y = (int)rdr2["total"]
                                });
                                lastvalue = currentgroup;
                            }
                            //pad remaining datapoints from the end of the dataset to our last group.
                            if (lastvalue != toDate)
                            {
                                // Pads up to but not including toDate, which is never in the query
                                // results.
                                for (long i = lastvalue + 1; i < toDate; i++)
                                {
                                    group.Add(new xy { x = globals.convertoepoch(i), y = 0 });
                                }
                            }
                            hist.Add(new history { name = host, data = group });
                        }
                    }
                }
                //filter down the results to servers thqt efist in our server list
                foreach (Tuple<Guid, string, string, int> server in serverlist)
                {
                    // Hosts are matched case-insensitively with the connection name from
                    // servers.ini and renamed to the friendly name; hosts not in the list are
                    // dropped. Series come out in server list order.
                    history h = hist.Find(x => x.name.ToLower() == server.Item2.ToLower());
                    if (h != null)
                    {
                        h.name = server.Item3;
                        validhistory.Add(h);
                    }
                }
                // The cache and its group are set only after a full build, so a failure leaves the
                // old cache in place.
                historygenerated = getgroup(DateTime.Now);
                lasthistory = validhistory;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every session logged in one group, sorted by host.
        /// </summary>
        public static List<tsdetails> userdetails(long group)
        {
            populateserverlist();
            using (MachineLock lc = new MachineLock(1000))
            {
                using (SqlCeConnection connection = new SqlCeConnection(ConfigurationManager.ConnectionStrings["log"].ConnectionString))
                {
                    connection.Open();
                    SqlCeCommand cmd = new SqlCeCommand("SELECT [id],[ts],[group],[domain],[username],[clientname],[state],[host] FROM [logdata] where [group] = @group order by host",connection);
                    cmd.Parameters.Add("group", System.Data.SqlDbType.BigInt).Value = group;
                    SqlCeDataReader rdr = cmd.ExecuteReader();
                    List<tsdetails> tsdetails = new List<tsdetails>();
                    while (rdr.Read())
                    {
                        tsdetails.Add(new tsdetails
                        {
                            host = rdr["host"].ToString(),
                            domain = rdr["domain"].ToString(),
                            username = rdr["username"].ToString(),
                            clientname = rdr["clientname"].ToString(),
                            state = rdr["state"].ToString(),
                            friendlyname = serverlist.Find(x => x.Item2.ToLower() == rdr["host"].ToString().ToLower())?.Item3
                        });
                    }
                    return tsdetails;
                }
            }
        }

        /// <summary>
        /// Turns a group number back to Unix seconds. For example with groupby 10, group 1 is 10
        /// minutes after 2000-01-01, which is 946685400 seconds.
        /// </summary>
        public static long convertoepoch(long group)
        {

            //take the given long, multiple it by the config group set, this will give the number of minutes since 1-1-2000.
            //count minutes until 1-1-1970, since we want epoch time from 1-1-1970.
            //IMO C# should have this BUILT IN!
            long minutessince = int.Parse(ConfigurationManager.AppSettings["groupby"]) * group;
            DateTime basedate = new DateTime(2000, 1, 1, 0, 0, 0); //the date that is used to make our groups
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);//our standard epoch datetime for reference
            DateTime val = basedate.AddMinutes(minutessince); //get the actual date from minutes that passed since the group
            var span = val - epoch;
            return (long)span.TotalSeconds; //counting seconds since epoch (1/1/1970)
        }

        /// <summary>
        /// Reads servers.ini once; the list is checked again inside the lock so two requests do not
        /// both fill it.
        /// </summary>
        public static void populateserverlist()
        {
            //if the server list is not empty, bypass this step, do not lock the machine needlessly in a thread, just bypass this step.
            if (globals.serverlist.Count == 0)
            {
                using (MachineLock l = new MachineLock(1000))
                {
                    if (globals.serverlist.Count == 0)
                    {
                        List<Tuple<Guid, string, string, int>> servers = new List<Tuple<Guid, string, string, int>>();
                        foreach (string server in File.ReadAllLines(HttpContext.Current.Server.MapPath("App_Data\\servers.ini")))
                        {
                            // Each line is "host:friendly name:max sessions"; a line with fewer
                            // than three fields or a non-number count throws.
                            if (server.Length > 0 && server.Contains(":"))
                            {
                                string[] ln = server.Split(':');
                                servers.Add(new Tuple<Guid, string, string, int>(Guid.NewGuid(), ln[0], ln[1], int.Parse(ln[2])));
                            }
                        }
                        // Readers see the list only once it is full
                        globals.serverlist = servers;
                    }
                }
            }
        }
    }
}
