/*
 * Renders a host load page with one labelled progress bar per server from the global server list,
 * and exposes the server ids, names and capacities as JSON strings for the markup to read. Query
 * parameters can pick a dark colour scheme, switch to a users view that skips everything else, or
 * add a line naming the server a given user is on.
 */
namespace StatServer
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public partial class hostload : System.Web.UI.Page
    {
        /// <summary>
        /// These three JSON arrays are filled in the same loop, so index i of each describes the
        /// same server. All three stay empty strings when showusers is present.
        /// </summary>
        public string loadarray = "";
        public string serverarray = "";
        public string capacityarray = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.AddHeader("Cache-Control", "max-age=0,no-cache,no-store");
            this.Context.Response.AddHeader("X-UA-Compatible", "IE=edge");

            frmID.Controls.AddAt(0, new LiteralControl("<!-- " + Environment.NewLine + Environment.NewLine + "© 2016 Contoso Hosting " + Environment.NewLine + Environment.NewLine + "contoso-hosting.example" + Environment.NewLine + "-->"));

            // Only "black", compared without case, changes the styles; any other value keeps the
            // defaults.
            if (this.Context.Request["scheme"] != null)
            {
                switch (this.Context.Request["scheme"].ToLower())
                {
                    case "black":
                        hldrColorScheme.Controls.Add(new LiteralControl("<style>body {background-color: black; color: white;} .progress{box-shadow: 0 1px 2px rgba(255, 255, 255, 0.8), 0 1px rgba(255, 255, 255, 0.08); -webkit-box-shadow: 0 1px 2px rgba(255, 255, 255, 0.8), 0 1px rgba(255, 255, 255, 0.08); }</style>"));
                        break;
                }
            }

            // Returns before the server list is populated, so the graph, the arrays and the user
            // line are all left out.
            if (this.Context.Request["showusers"] != null)
            {
                this.hldrUsers.Visible = true;
                this.hldrContainerGraph.Visible = false;
                return;
            }

            globals.populateserverlist();

            List<string> hostlist = new List<string>();
            List<string> serverlist = new List<string>();
            List<int> capacitylist = new List<int>();

            // Item1 forms the bar element id ("bar-" plus the Guid), Item2 is the name matched
            // against host, Item3 is the visible label and Item4 is the capacity.
            foreach (Tuple<Guid, string, string, int> u in globals.serverlist)
            {
                this.hldrGraph.Controls.Add(new LiteralControl("<div class=\"container\"><div class=\"label\">" + u.Item3 + "</div><div class=\"progress\"><div class=\"progress-bar\" id=\"bar-" + u.Item1.ToString() + "\"></div></div></div>"));

                hostlist.Add(u.Item1.ToString());
                serverlist.Add(u.Item2);
                capacitylist.Add(u.Item4);
            }

            this.loadarray = Newtonsoft.Json.JsonConvert.SerializeObject(hostlist);
            this.serverarray = Newtonsoft.Json.JsonConvert.SerializeObject(serverlist);
            this.capacityarray = Newtonsoft.Json.JsonConvert.SerializeObject(capacitylist);

            if (this.Context.Request["user"] != null && this.Context.Request["host"] != null)
            {
                // Host is matched to Item2 ignoring case. When no server matches, Find returns
                // null, the dereference throws, and the empty catch simply omits the user line.
                try
                {
                    // The user and host values are unescaped, and any angle brackets in them
                    // become square brackets before the text is written into the page.
                    string server = Uri.UnescapeDataString(this.Context.Request["host"]).Replace("<", "[").Replace(">", "]");
                    this.hldrUser.Controls.Add(new LiteralControl("<div class=\"user\">" + Uri.UnescapeDataString(this.Context.Request["user"]).Replace("<", "[").Replace(">", "]") + " you are logged on to " + globals.serverlist.Find(x => x.Item2.ToLower() == server.ToLower()).Item3 + "</div>"));
                }
                catch
                {
                }
            }
        }
    }
}
