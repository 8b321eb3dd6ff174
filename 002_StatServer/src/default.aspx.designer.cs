namespace StatServer
{
    public partial class _default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmMain;
        protected global::System.Web.UI.WebControls.PlaceHolder frmID;
    }
}
