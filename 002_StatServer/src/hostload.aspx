<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="hostload.aspx.cs" Inherits="StatServer.hostload" %>
<!DOCTYPE html>
<html>
<head>
    <title>Server load</title>
    <style>
        body { font-family: sans-serif; }
        .container { margin: 6px 0; }
        .label { display: inline-block; width: 160px; }
        .progress { display: inline-block; width: 400px; height: 18px; vertical-align: middle; background-color: #ddd; border-radius: 4px; box-shadow: 0 1px 2px rgba(0, 0, 0, 0.25); }
        .progress-bar { width: 0; height: 100%; background-color: #4a9f4a; border-radius: 4px; }
        .user { margin: 8px 0; font-weight: bold; }
    </style>
    <asp:PlaceHolder ID="hldrColorScheme" runat="server" />
</head>
<body>
    <form id="frmRLEStat" runat="server">
        <asp:PlaceHolder ID="frmID" runat="server" />
        <asp:PlaceHolder ID="hldrUser" runat="server" />
        <asp:PlaceHolder ID="hldrContainerGraph" runat="server">
            <asp:PlaceHolder ID="hldrGraph" runat="server" />
            <script>
                var load = new XMLHttpRequest();
                load.onload = function () {
                    var counts = load.responseText.split("|"), ids = <%= loadarray %>, capacities = <%= capacityarray %>;
                    ids.forEach(function (id, i) {
                        document.getElementById("bar-" + id).style.width = Math.min(100, 100 * counts[i] / capacities[i]) + "%";
                    });
                };
                load.open("GET", "hostload1.ashx?servers=" + encodeURIComponent(JSON.stringify(<%= serverarray %>)));
                load.send();
            </script>
        </asp:PlaceHolder>
        <asp:PlaceHolder ID="hldrUsers" runat="server" Visible="false">
            <table id="users"><tr><th>Server</th><th>Domain</th><th>User</th><th>Client</th><th>State</th></tr></table>
            <script>
                var users = new XMLHttpRequest();
                users.onload = function () {
                    JSON.parse(users.responseText).forEach(function (s) {
                        var row = document.getElementById("users").insertRow(-1);
                        [s.friendlyname, s.domain, s.username, s.clientname, s.state].forEach(function (text) { row.insertCell(-1).textContent = text; });
                    });
                };
                users.open("GET", "hostload1.ashx?showusers=1");
                users.send();
            </script>
        </asp:PlaceHolder>
    </form>
</body>
</html>
