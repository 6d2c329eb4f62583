<%@ Page language="c#" Codebehind="ShowThumbnail.aspx.cs" AutoEventWireup="false" Inherits="ScrambleWebApp.ShowThumbnail" ContentType="image/jpeg" %>
