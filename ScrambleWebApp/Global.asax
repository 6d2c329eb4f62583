<%@ Application Codebehind="Global.asax.cs" Inherits="ScrambleWebApp.Global" %>
