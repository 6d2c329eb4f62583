<%@ Page language="c#" Codebehind="HighScores.aspx.cs" AutoEventWireup="false" Inherits="ScrambleWebApp.HighScores" %>
<html>
<head><title>Scramble high scores</title></head>
<body>
<form id="frmHighScores" method="post" runat="server">
<asp:Label id="lblError" runat="server" />
<p><asp:Label id="lblCongrats" runat="server" Text="Congratulations, you solved the puzzle!" /></p>
<p><asp:Label id="lblName" runat="server" Text="Your name:" />
<asp:TextBox id="txtName" runat="server" />
<asp:Button id="btnAdd" runat="server" Text="Add" /></p>
<asp:PlaceHolder id="plcTable" runat="server" />
<p><asp:Label id="lblRows" runat="server" Text="Rows:" />
<asp:TextBox id="txtRows" runat="server" />
<asp:Label id="lblCols" runat="server" Text="Columns:" />
<asp:TextBox id="txtColumns" runat="server" />
<asp:Label id="lblTop" runat="server" Text="Top:" />
<asp:TextBox id="txtTop" runat="server" />
<asp:Button id="btnDisplay" runat="server" Text="Display" /></p>
<p><a href="Default.aspx">Pictures</a></p>
</form>
</body>
</html>
