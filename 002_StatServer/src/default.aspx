<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="StatServer._default" %>
<!DOCTYPE html>
<html>
<head>
    <title>Sessions per server</title>
</head>
<body>
    <form id="frmMain" runat="server">
        <asp:PlaceHolder ID="frmID" runat="server" />
        <canvas id="chart" width="900" height="300"></canvas>
        <div id="legend"></div>
    </form>
    <script>
        var palette = { next: 0, colors: ["#1f77b4", "#ff7f0e", "#2ca02c", "#d62728", "#9467bd", "#8c564b"], color: function () { return this.colors[this.next++ % this.colors.length]; } };
        var data = <%= data %>;
        var canvas = document.getElementById("chart"), context = canvas.getContext("2d");
        var points = [].concat.apply([], data.map(function (s) { return s.data; }));
        var minx = Math.min.apply(null, points.map(function (p) { return p.x; })), maxx = Math.max.apply(null, points.map(function (p) { return p.x; }));
        var maxy = Math.max.apply(null, points.map(function (p) { return p.y; }).concat([1]));
        context.fillText(maxy, 2, 10);
        context.fillText(new Date(minx * 1000).toLocaleString(), 20, canvas.height - 2);
        context.fillText(new Date(maxx * 1000).toLocaleString(), canvas.width - 140, canvas.height - 2);
        data.forEach(function (series) {
            context.strokeStyle = series.color;
            context.beginPath();
            series.data.forEach(function (p, i) {
                var x = 20 + (canvas.width - 40) * (p.x - minx) / Math.max(1, maxx - minx), y = canvas.height - 15 - (canvas.height - 30) * p.y / maxy;
                i == 0 ? context.moveTo(x, y) : context.lineTo(x, y);
            });
            context.stroke();
            document.getElementById("legend").innerHTML += "<span style=\"color: " + series.color + "\">&#9632; " + series.name + "</span> ";
        });
    </script>
</body>
</html>
