/*
 * Runs the server list load and a full history rebuild in turn, writing a progress line for each
 * step into hldrMessages so an administrator can see which step fails.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Utilities.Encryption;
using System.Data.SqlServerCe;
using Newtonsoft.Json;

namespace StatServer
{
    public partial class _default1 : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Inserting at index 0 places this HTML comment before every other control in the
            // placeholder.
            frmID.Controls.AddAt(0, new LiteralControl("<!-- " + Environment.NewLine + Environment.NewLine + "© 2016 Brightline Systems " + Environment.NewLine + Environment.NewLine + "brightline.example" + Environment.NewLine + "-->"));
            try
            {
                hldrMessages.Controls.Add(new LiteralControl("Trying to populate server list... "));
                // The servers file is read only when the list is still empty, so the count shown
                // may come from an earlier load.
                globals.populateserverlist();
                hldrMessages.Controls.Add(new LiteralControl("done. " + globals.serverlist.Count + " servers. <br/>"));

                hldrMessages.Controls.Add(new LiteralControl("Trying to populate server history... "));
                // populatehistory reports failure by returning false, so it is turned into an
                // exception to reach the catch.
                if (!globals.populatehistory())
                {
                    throw new Exception("Unable to populate server history!");
                }
                hldrMessages.Controls.Add(new LiteralControl("done.<br/> "));

                hldrMessages.Controls.Add(new LiteralControl("<br/><hr/><b>Success!</b>"));
            }
            catch (Exception ex)
            {
                // The error message and stack trace are written into the page itself.
                hldrMessages.Controls.Add(new LiteralControl("<br/><br/><b>" + ex.Message + "</b><br/>" + ex.StackTrace));

            }
        }
    }
}
