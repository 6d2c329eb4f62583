<%@ WebService Language="c#" Codebehind="PuzzleData.asmx.cs" Class="ScrambleWebApp.PuzzleData" %>
