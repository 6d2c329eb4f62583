<%@ Page language="c#" Codebehind="PuzzleFrag.aspx.cs" AutoEventWireup="false" Inherits="ScrambleWebApp.PuzzleFrag" ContentType="image/jpeg" %>
