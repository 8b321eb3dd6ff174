/*
 * Page for the RDP generator that only adds an HTML comment block on load and offers a helper
 * mapping an app setting to a number.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Utilities.Encryption;
using System.Data.SqlServerCe;

namespace StatServer
{
    public partial class generaterdp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            frmID.Controls.AddAt(0, new LiteralControl("<!-- " + Environment.NewLine + Environment.NewLine + "© 2016 Brightline Systems " + Environment.NewLine + Environment.NewLine + "brightline.example" + Environment.NewLine + "-->"));
        }
        /// <summary>
        /// Exact, case-sensitive match: "default" gives 2, "true" gives 1, and anything else,
        /// including "True" or a missing key, gives 0.
        /// </summary>
        public Int32 getboolsetting(string setting)
        {
            string val = ConfigurationManager.AppSettings[setting];
            switch (val)
            {
                case "default":
                    return 2;
                case "true":
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
