namespace StatServer
{
    public partial class hostload
    {
        protected global::System.Web.UI.WebControls.PlaceHolder hldrColorScheme;

        protected global::System.Web.UI.HtmlControls.HtmlForm frmRLEStat;

        protected global::System.Web.UI.WebControls.PlaceHolder frmID;

        protected global::System.Web.UI.WebControls.PlaceHolder hldrUser;

        protected global::System.Web.UI.WebControls.PlaceHolder hldrContainerGraph;

        protected global::System.Web.UI.WebControls.PlaceHolder hldrGraph;

        protected global::System.Web.UI.WebControls.PlaceHolder hldrUsers;
    }
}
