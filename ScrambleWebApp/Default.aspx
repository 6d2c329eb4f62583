<%@ Page language="c#" Codebehind="Default.aspx.cs" AutoEventWireup="false" Inherits="ScrambleWebApp.Default" %>
<html>
<head><title>Scramble</title></head>
<body>
<h1>Scramble</h1>
<p>Choose a picture to play.</p>
<asp:PlaceHolder id="plcTable" runat="server" />
<p><a href="HighScores.aspx">High scores</a></p>
</body>
</html>
