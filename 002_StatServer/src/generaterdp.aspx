<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="generaterdp.aspx.cs" Inherits="StatServer.generaterdp" %>
<!DOCTYPE html>
<html>
<head>
    <title>Remote desktop connection</title>
</head>
<body>
    <form id="frmMain" runat="server" action="generaterdp1.ashx" method="get">
        <asp:PlaceHolder ID="frmID" runat="server" />
        <% if (getboolsetting("allowimmersiveselection") == 1) { %>
        <label>Screen <select name="immersive"><option value="fullscreenall">Full screen, all monitors</option><option value="fullscreenprimary">Full screen, primary monitor</option><option value="fullhdwindow">Window 1920x1080</option><option value="halfhdwindow">Window 1280x720</option><option value="window">Window 1024x768</option><option value="tiny">Window 800x600</option></select></label><br />
        <% } %>
        <% if (getboolsetting("allowperformanceselection") == 1) { %>
        <label>Performance <select name="performance"><option value="high">High</option><option value="medium">Medium</option><option value="low">Low</option></select></label><br />
        <% } %>
        <% foreach (string[] option in new[] { new[] { "loadbalance", "allowskiploadbalance", "Load balancing" }, new[] { "redirectdrives", "allowdriveredirection", "Local drives" }, new[] { "copypaste", "allowcopypaste", "Copy and paste" }, new[] { "connectprinters", "allowconnectprinters", "Printers" } }) { if (getboolsetting(option[1]) > 0) { %>
        <label><input type="checkbox" name="<%= option[0] %>" value="true"<%= getboolsetting(option[1]) == 2 ? " checked=\"checked\"" : "" %> /> <%= option[2] %></label><br />
        <% } } %>
        <% if (getboolsetting("allowusername") == 1) { %>
        <label>User name <input type="text" name="username" /></label><br />
        <% } %>
        <input type="submit" value="Connect" />
    </form>
</body>
</html>
