namespace StatServer
{
    public partial class _default1
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmSuccess;
        protected global::System.Web.UI.WebControls.PlaceHolder frmID;
        protected global::System.Web.UI.WebControls.PlaceHolder hldrMessages;
    }
}
