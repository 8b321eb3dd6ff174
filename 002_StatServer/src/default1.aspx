<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default1.aspx.cs" Inherits="StatServer._default1" %>
<!DOCTYPE html>
<html>
<head>
    <title>Diagnostics</title>
</head>
<body>
    <form id="frmSuccess" runat="server">
        <asp:PlaceHolder ID="frmID" runat="server" />
        <asp:PlaceHolder ID="hldrMessages" runat="server" />
    </form>
</body>
</html>
