/*
 * Serves the history chart page: it reuses the per-host history cached in globals, rebuilding it
 * once the time group has moved on, and serializes it into the public data field for the markup to
 * emit.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Utilities.Encryption;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace StatServer
{
    public partial class _default : System.Web.UI.Page
    {
        public string data = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.AddHeader("Cache-Control", "max-age=0,no-cache,no-store");
            this.Context.Response.AddHeader("X-UA-Compatible", "IE=edge");//This tells browser to use latest Engine:
            frmID.Controls.AddAt(0, new LiteralControl("<!-- " + Environment.NewLine + Environment.NewLine + "© 2016 Brightline Systems " + Environment.NewLine + Environment.NewLine + "brightline.example" + Environment.NewLine + "-->"));
            //try to get history
            List<history> hist = new List<history>();
            // The cache counts as fresh while the current time falls in the same group stored when
            // history was last built.
            if (globals.getgroup(DateTime.Now) == globals.historygenerated)
            {
                hist = globals.lasthistory;
            }
            else
            {
                if (globals.populatehistory())
                {
                    hist = globals.lasthistory;
                }
                else
                {
                    // On failure the page writes this text and returns, leaving data empty.
                    Response.Write("[\"error\":\"failed to get history\"]");
                    return;
                }
            }

            // Unquoting the default colour string turns each color value into a script call, so
            // data is script text rather than strict JSON.
            data = JsonConvert.SerializeObject(hist).Replace("\"palette.color()\"", "palette.color()");
        }
    }
}
