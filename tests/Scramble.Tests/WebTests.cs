/*
 * End-to-end tests of the web application at SCRAMBLE_URL. Browser keeps one cookie jar for each
 * simulated visitor, so each has its own session. It sends GET, form and SOAP requests without
 * following redirects, and returns error responses instead of throwing. The tests read ids, blank
 * positions and links out of the returned HTML with regular expressions. They cover the picture
 * list, thumbnails, starting, moving, quitting and solving a game, the high score page and the
 * SOAP service, using pictures stored directly through Db.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Talrorel.Data.ConnectionUtil;
using Talrorel.Drawing.Scramble;
using Xunit;

namespace Scramble.Tests
{
	/// <summary>One visitor of the web app that scripts/test.sh serves, with its own session.</summary>
	class Browser
	{
		static readonly string Url = Environment.GetEnvironmentVariable("SCRAMBLE_URL");
		readonly CookieContainer cookies = new CookieContainer();

		public HttpWebResponse Send(string path, string form = null, string soapAction = null)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + path);
			req.CookieContainer = cookies;
			// Redirects are left to the caller, so tests can check the 302 status and its
			// Location, as Redirect and Solve do.
			req.AllowAutoRedirect = false;
			if (form != null) {
				req.Method = "POST";
				// A SOAP action turns the body into an XML POST with a SOAPAction header;
				// otherwise the body is sent as a url-encoded form.
				req.ContentType = soapAction == null ? "application/x-www-form-urlencoded" : "text/xml; charset=utf-8";
				if (soapAction != null)
					req.Headers.Add("SOAPAction", soapAction);
				byte[] body = Encoding.UTF8.GetBytes(form);
				req.GetRequestStream().Write(body, 0, body.Length);
			}
			try {
				return (HttpWebResponse)req.GetResponse();
			}
			catch (WebException e) when (e.Response != null) {
				// Error statuses raise WebException; the response inside it is returned, so tests
				// can read error pages. Failures with no response, such as a refused connection,
				// still throw.
				return (HttpWebResponse)e.Response;
			}
		}

		public string Get(string path, string form = null)
		{
			using (HttpWebResponse r = Send(path, form))
			using (StreamReader rd = new StreamReader(r.GetResponseStream()))
				return rd.ReadToEnd();
		}

		public Bitmap Image(string path)
		{
			using (HttpWebResponse r = Send(path)) {
				Assert.Equal("image/jpeg", r.ContentType);
				MemoryStream m = new MemoryStream();
				r.GetResponseStream().CopyTo(m);
				return new Bitmap(m);
			}
		}

		public string Redirect(string path, string form = null)
		{
			using (HttpWebResponse r = Send(path, form)) {
				Assert.Equal(HttpStatusCode.Found, r.StatusCode);
				return r.Headers["Location"];
			}
		}

		/// <summary>A postback of page: its hidden fields and the given names and values.</summary>
		public static string Form(string page, params string[] fields)
		{
			StringBuilder sb = new StringBuilder();
			// Only hidden inputs whose attributes appear in exactly this order are picked up, and
			// their values are escaped again for the body.
			foreach (Match m in Regex.Matches(page, "type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				sb.Append(m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value) + "&");
			// The fields alternate between names and values, so an odd count throws
			// IndexOutOfRangeException on the last name.
			for (int i = 0; i < fields.Length; i += 2)
				sb.Append(fields[i] + "=" + Uri.EscapeDataString(fields[i + 1]) + "&");
			return sb.ToString();
		}
	}

	public class WebTests
	{
		static bool Near(Color c, int r, int g, int b)
		{
			// Uses the same tolerance as the library tests: channel differences summed below 30,
			// to absorb JPEG loss.
			return Math.Abs(c.R - r) + Math.Abs(c.G - g) + Math.Abs(c.B - b) < 30;
		}

		/// <summary>Starts a game and returns the puzzle page.</summary>
		static string Start(Browser b, int pic)
		{
			// Choosing a picture redirects to Puzzle.aspx, and the session cookie carries the new
			// game to the follow-up GET.
			Assert.EndsWith("Puzzle.aspx", b.Redirect("Default.aspx?pic_id=" + pic));
			return b.Get("Puzzle.aspx");
		}

		/// <summary>The puzzle id and the empty slot's x and y.</summary>
		static int[] Blank(string page)
		{
			// The blank is the one fragment link that carries blank=1, and its query gives the
			// puzzle id, column and row.
			Match m = Regex.Match(page, @"pzid=(\d+)&x=(\d+)&y=(\d+)&blank=1");
			Assert.True(m.Success, page);
			return new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value) };
		}

		[Fact]
		public void DefaultListsEveryPicture()
		{
			int a = Db.Store(3, 2, "web one");
			Db.Store(2, 2, "web two");
			string page = new Browser().Get("Default.aspx");
			Assert.Contains("<a href=\"?pic_id=" + a + "\"><img src=\"ShowThumbnail.aspx?pic_id=" + a + "\"", page);
			Assert.Contains("<p>web one (3x2)</p>", page);
			Assert.Contains("<p>web two (2x2)</p>", page);
			int pics = Regex.Matches(page, "<td>").Count;
			// Pictures are laid out three to a row, so n cells need (n+2)/3 rows; for example, 7
			// cells give 3 rows.
			Assert.Equal((pics + 2) / 3, Regex.Matches(page, "<tr>").Count);
			foreach (Match row in Regex.Matches(page, "<tr>.*?</tr>", RegexOptions.Singleline))
				Assert.True(Regex.Matches(row.Value, "<td>").Count <= 3);
		}

		[Fact]
		public void ThumbnailIsA100PixelJpeg()
		{
			Browser b = new Browser();
			int id = Db.Store(3, 2, "thumb");
			Bitmap thumb = b.Image("ShowThumbnail.aspx?pic_id=" + id);
			Assert.Equal(new Size(100, 100), thumb.Size);
			// Visitors who ask for the same thumbnail at once all get it.
			ServicePointManager.DefaultConnectionLimit = 20;
			// With the default of 2 connections per host, most of these 20 requests would queue,
			// so the limit raised just above lets them reach the server at once.
			Parallel.For(0, 20, i => Assert.Equal(new Size(100, 100), new Browser().Image("ShowThumbnail.aspx?pic_id=" + id).Size));
			Assert.Contains("No picture ID provided", b.Get("ShowThumbnail.aspx"));
			Assert.Contains("No image found with id -5", b.Get("ShowThumbnail.aspx?pic_id=-5"));
		}

		[Fact]
		public void GameStartsScrambledWithLinksBesideTheBlank()
		{
			Browser b = new Browser();
			string page = Start(b, Db.Store(3, 2, "start"));
			int[] blank = Blank(page);
			Assert.False(Db.LoadPuzzle(blank[0]).IsOrdered());
			Assert.Contains("Moves: 0", page);
			// Each movable tile is an image link carrying a direction and the tile's slot; single
			// digits are enough for a 3x2 grid.
			MatchCollection links = Regex.Matches(page, @"dir=\w+""><img src=""PuzzleFrag\.aspx\?pzid=\d+&x=(\d)&y=(\d)");
			// A slot of a 3x2 grid has 3 neighbours in the middle column, else 2.
			Assert.Equal(blank[1] == 1 ? 3 : 2, links.Count);
			// Every linked tile is a direct neighbour of the blank, at a distance of exactly 1 in
			// x plus y.
			foreach (Match m in links)
				Assert.Equal(1, Math.Abs(int.Parse(m.Groups[1].Value) - blank[1]) + Math.Abs(int.Parse(m.Groups[2].Value) - blank[2]));
			Assert.Contains("Unknown image id: -5", b.Get("Default.aspx?pic_id=-5"));
		}

		[Fact]
		public void MovesAreMadeAndCounted()
		{
			Browser b = new Browser();
			string page = Start(b, Db.Store(3, 2, "moves"));
			int[] blank = Blank(page);
			Match link = Regex.Match(page, @"dir=(\w+)""><img src=""PuzzleFrag\.aspx\?pzid=\d+&x=(\d)&y=(\d)");
			string move = "Puzzle.aspx?move=1&pzid=" + blank[0] + "&dir=";
			page = b.Get(move + link.Groups[1].Value);
			Assert.Contains("Moves: 1", page);
			// After the move the blank sits where the clicked tile was, so its new column and row
			// equal the link's.
			Assert.Equal(link.Groups[2].Value + link.Groups[3].Value, Blank(page)[1] + "" + Blank(page)[2]);
			// On a 2-row grid a blank in row 0 cannot go Up and one in row 1 cannot go Down, which
			// gives a move that must be refused.
			string edge = Blank(page)[2] == 0 ? "Up" : "Down";
			Assert.Contains("Cannot move " + edge, b.Get(move + edge));
			// An unparsable direction comes back as a parse error that echoes the value,
			// HTML-encoded.
			Assert.Contains("Requested value &#39;Up&lt;2&#39;", b.Get(move + "Up%3C2"));
			// An id 1000 above the new puzzle's id is used as one that does not exist.
			string other = "Puzzle.aspx?move=1&dir=Left&pzid=" + (blank[0] + 1000);
			Assert.Contains("Unknown puzzle id: " + (blank[0] + 1000), b.Get(other));
		}

		[Fact]
		public void FragmentsShowTheirTilesAndTheBlankIsEmpty()
		{
			Browser b = new Browser();
			int[] blank = Blank(Start(b, Db.Store(2, 2, "frags")));
			SCPuzzle pz = Db.LoadPuzzle(blank[0]);
			// In a 2x2 grid the other column is 1 - x, so this is the tile beside the blank in the
			// same row.
			int x = 1 - blank[1], y = blank[2];
			SCPuzzleFrag f = pz.Pieces[y, x];
			Bitmap tile = b.Image(string.Format("PuzzleFrag.aspx?pzid={0}&x={1}&y={2}", blank[0], x, y));
			// The tile shown must carry its home position's colour from Db.Draw: red 100+40*imx
			// and green 100+40*imy.
			Assert.True(Near(tile.GetPixel(10, 10), 100 + 40 * f.imx, 100 + 40 * f.imy, 250));
			Bitmap empty = b.Image(string.Format("PuzzleFrag.aspx?pzid={0}&x={1}&y={2}&blank=1", blank[0], blank[1], blank[2]));
			Assert.Equal(new Size(20, 20), empty.Size);
			// The blank slot is served as a black 20x20 image.
			Assert.True(Near(empty.GetPixel(10, 10), 0, 0, 0));
		}

		/// <summary>Solves a new game of a 2x2 picture and returns where the solving move leads.</summary>
		static string Solve(Browser b)
		{
			string page = Start(b, Db.Store(2, 2, "solve"));
			string solved = null;
			// Moving the blank round one way goes through every position of a 2x2 puzzle.
			for (int i = 0; i < 12 && solved == null; i++) {
				int[] blank = Blank(page);
				// The blank at (1,1) goes Up, at (1,0) Left, at (0,0) Down and at (0,1) Right, a
				// fixed cycle round the grid. Each lap of 4 moves shifts the three tiles one
				// place, so 12 moves bring every arrangement on this cycle round once.
				string dir = blank[1] == 1 ? (blank[2] == 1 ? "Up" : "Left") : (blank[2] == 0 ? "Down" : "Right");
				// A solving move answers with a redirect instead of the puzzle page, and that
				// redirect's Location is what Solve returns.
				using (HttpWebResponse r = b.Send("Puzzle.aspx?move=1&pzid=" + blank[0] + "&dir=" + dir))
					if (r.StatusCode == HttpStatusCode.Found)
						solved = r.Headers["Location"];
					else
						page = new StreamReader(r.GetResponseStream()).ReadToEnd();
			}
			return solved;
		}

		[Fact]
		public void SolvingAddsAHighScore()
		{
			Browser b = new Browser();
			Assert.EndsWith("HighScores.aspx", Solve(b));
			string page = b.Get("HighScores.aspx");
			Assert.Contains("Congratulations", page);
			// An empty name is refused with a message, and no score is added.
			page = b.Get("HighScores.aspx", Browser.Form(page, "txtName", "", "btnAdd", "Add"));
			Assert.Contains("No name specified", page);
			string add = Browser.Form(page, "txtName", "Solver", "btnAdd", "Add");
			page = b.Get("HighScores.aspx", add);
			Assert.Contains("<td>Solver</td>", page);
			// Sending the same form again, as a reload does, stores nothing more.
			Assert.Single(Regex.Matches(b.Get("HighScores.aspx", add), "<td>Solver</td>"));
			Assert.DoesNotContain("Congratulations", page);
			Assert.DoesNotContain("Congratulations", b.Get("HighScores.aspx"));
			// The next solved puzzle is congratulated again.
			Solve(b);
			Assert.Contains("Congratulations", b.Get("HighScores.aspx"));
		}

		[Fact]
		public void HighScoresShowsTheTopOfASize()
		{
			Connection conn = new Connection(Db.Props());
			conn.Create();
			foreach (int moves in new[] { 5, 3, 4 })
				Db.Score("top" + moves, moves, 9, 8, DateTime.Now).AddScore(conn);
			Browser b = new Browser();
			string page = b.Get("HighScores.aspx");
			// Asking for rows 9, columns 8 and top 2 must list top3 before top4 and leave out
			// top5. Line breaks are removed so that .* can match across table rows.
			string shown = b.Get("HighScores.aspx", Browser.Form(page, "txtRows", "9", "txtColumns", "8", "txtTop", "2", "btnDisplay", "Display"));
			Assert.Matches("<td>top3</td>.*<td>top4</td>", shown.Replace("\n", ""));
			Assert.DoesNotContain("top5", shown);
			// A row count that is not a number is reported on the page as an error; the request
			// itself does not fail.
			Assert.Contains("Error: ", b.Get("HighScores.aspx", Browser.Form(page, "txtRows", "nine", "txtColumns", "8", "txtTop", "2", "btnDisplay", "Display")));
		}

		[Fact]
		public void QuitEndsTheGame()
		{
			Browser b = new Browser();
			string page = Start(b, Db.Store(2, 2, "quit"));
			// Quit posts the page's hidden fields back with btnQuit and redirects to the picture
			// list. After that, moves on the puzzle id give an error and no board.
			Assert.EndsWith("Default.aspx", b.Redirect("Puzzle.aspx", Browser.Form(page, "btnQuit", "Quit")));
			page = b.Get("Puzzle.aspx?move=1&dir=Up&pzid=" + Blank(page)[0]);
			Assert.Contains("Error: ", page);
			Assert.DoesNotContain("PuzzleFrag.aspx", page);
		}

		static string Soap(string method, string args)
		{
			const string ns = "http://schemas.tilegame.example/Scramble/2003/1.0/";
			// Builds a minimal SOAP 1.1 envelope; the action header is the namespace followed by
			// the method name, in quotes.
			string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
				"<" + method + " xmlns=\"" + ns + "\">" + args + "</" + method + "></soap:Body></soap:Envelope>";
			using (HttpWebResponse r = new Browser().Send("PuzzleData.asmx", body, "\"" + ns + method + "\"")) {
				string text = new StreamReader(r.GetResponseStream()).ReadToEnd();
				// The response text is the failure message, so a SOAP fault is shown whenever the
				// status is not 200.
				Assert.True(r.StatusCode == HttpStatusCode.OK, text);
				return text;
			}
		}

		static Bitmap SoapImage(string method, string args)
		{
			// Image methods return the JPEG base64-encoded in the element whose name ends in
			// Result.
			string b64 = Regex.Match(Soap(method, args), "Result>([^<]*)<").Groups[1].Value;
			return new Bitmap(new MemoryStream(Convert.FromBase64String(b64)));
		}

		[Fact]
		public void WebServiceAnswersOverSoap()
		{
			int id = Db.Store(3, 2, "soap");
			Assert.Contains("PuzzleData.asmx.cs,v 1.2", Soap("GetVCSTag", ""));
			Assert.Contains("<id>" + id + "</id><name>soap</name>", Soap("ListImages", ""));
			Assert.Equal(new Size(100, 100), SoapImage("GetImageThumbnail", "<id>" + id + "</id>").Size);
			Bitmap frag = SoapImage("GetImageFragment", "<id>" + id + "</id><x>1</x><y>0</y>");
			// Fragment (1, 0) of Db.Draw has red 140, green 100 and blue 250.
			Assert.True(Near(frag.GetPixel(10, 10), 140, 100, 250));

			string score = "<name>soapy</name><picture>p</picture><rows>11</rows><cols>12</cols><moves>7</moves><date>2003-07-11T10:00:00</date>";
			// The score is sent with id 0, and the id that AddScore returns is used for the lookup
			// and the delete below.
			string sid = Regex.Match(Soap("AddScore", "<s><id>0</id>" + score + "</s>"), @"<AddScoreResult>(\d+)<").Groups[1].Value;
			Assert.Contains("<id>" + sid + "</id><name>soapy</name>", Soap("ListScores", "<rows>11</rows><cols>12</cols>"));
			Assert.Contains("<name>soapy</name>", Soap("ListAllScores", ""));
			// DeleteScore gets the same score fields together with the returned id.
			Soap("DeleteScore", "<s><id>" + sid + "</id>" + score + "</s>");
			Assert.DoesNotContain("soapy", Soap("ListScores", "<rows>11</rows><cols>12</cols>"));
		}
	}
}
