/*
 * Serves plain-text data for the host load page. With showusers it returns one time group's
 * session rows as JSON, keeping only hosts in the server list. Otherwise it reads a JSON array of
 * server names and writes each server's load value for the previous group, separated by pipes.
 * Cached history is reused while the current group is unchanged and regenerated when it moves on.
 */
namespace StatServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.UI;

    public class hostload1 : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.AddHeader("Cache-Control", "max-age=0,no-cache,no-store");

            if (context.Request["showusers"] != null)
            {
                this.hostloadusers(context);
                return;
            }

            this.hostloaddata(context);
        }

        private void hostloadusers(HttpContext context)
        {
            // Defaults to the group before the current one; a group query parameter replaces it
            // and must parse as a long.
            long group = globals.getgroup(DateTime.Now) - 1;

            if (context.Request["group"] != null)
            {
                group = long.Parse(context.Request["group"]);
            }

            List<tsdetails> sessions = new List<tsdetails>();

            List<tsdetails> rows = globals.userdetails(group);
            // Rows are gathered server by server, so the output follows server-list order and rows
            // for unlisted hosts are dropped.
            foreach (Tuple<Guid, string, string, int> u in globals.serverlist)
            {
                sessions.AddRange(rows.Where(x => x.host.ToLower() == u.Item2.ToLower()).ToList());
            }
            context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(sessions));
        }

        private void hostloaddata(HttpContext context)
        {
            var stringservers = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(context.Request["servers"]);

            List<history> groupdata = new List<history>();
            long currentgroup = globals.getgroup(DateTime.Now) - 1;
            // The epoch of that group is the x value looked up in each history series.
            long currentepoch = globals.convertoepoch(currentgroup);

            // The cache counts as current only when it was generated for this group. If
            // regenerating it fails, nothing is written.
            if (globals.getgroup(DateTime.Now) == globals.historygenerated)
            {
                groupdata = globals.lasthistory;
            }
            else
            {
                if (globals.populatehistory() == false)
                {
                    return;
                }

                groupdata = globals.lasthistory;
            }

            // Writes one value per requested name, in request order, each followed by "|", so two
            // servers give something like "12|0|". Any failed lookup, whether an unknown name, no
            // series for its label, or no point at the epoch, is written as 0.
            foreach (string server in stringservers)
            {
                try
                {
                    Tuple<Guid, string, string, int> fetchserver = globals.serverlist.Find(x => x.Item2.ToLower() == server.ToLower());
                    string friendlyname = fetchserver.Item3;

                    history fetchdata = groupdata.Find(x => x.name == friendlyname);
                    context.Response.Write(fetchdata.data.Find(x => x.x == currentepoch).y + "|");
                }
                catch (Exception)
                {
                    context.Response.Write("0|");
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
