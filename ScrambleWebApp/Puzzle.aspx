<%@ Page language="c#" Codebehind="Puzzle.aspx.cs" AutoEventWireup="false" Inherits="ScrambleWebApp.Puzzle" %>
<html>
<head><title>Scramble</title></head>
<body>
<form id="frmPuzzle" method="post" runat="server">
<asp:Label id="lblError" runat="server" />
<asp:PlaceHolder id="plcTable" runat="server" />
<p><asp:Label id="lblMoves" runat="server" /></p>
<asp:Button id="btnQuit" runat="server" Text="Quit" />
</form>
</body>
</html>
