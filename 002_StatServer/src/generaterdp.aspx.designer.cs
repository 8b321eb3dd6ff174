namespace StatServer
{
    public partial class generaterdp
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmMain;
        protected global::System.Web.UI.WebControls.PlaceHolder frmID;
    }
}
