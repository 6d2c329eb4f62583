namespace Talrorel.Drawing.Scramble.Examples
{
	using System;
	using System.Configuration;
	using System.Drawing;
	using System.IO;

	using Talrorel.Data.ConnectionUtil;

	/// <summary>
	/// Adds a picture to the game: cuts it into fragment files beside it and stores it in the
	/// database named by the web app's settings (conn_server, conn_database, conn_username,
	/// conn_password).
	/// Usage: mono AddPicture.exe IMAGE COLUMNS ROWS NAME [COMMENT]
	/// </summary>
	public class AddPicture {
		public static int Main(string[] args) {
			if (args.Length < 4) {
				Console.Error.WriteLine("Usage: AddPicture IMAGE COLUMNS ROWS NAME [COMMENT]");
				return 2;
			}
			string file = Path.GetFullPath(args[0]);
			ConnectionProperties prop = new ConnectionProperties();
			prop.Server = ConfigurationSettings.AppSettings["conn_server"];
			prop.Database = ConfigurationSettings.AppSettings["conn_database"];
			prop.Username = ConfigurationSettings.AppSettings["conn_username"];
			prop.Password = ConfigurationSettings.AppSettings["conn_password"];

			SCImage img = new SCImage(new Bitmap(file));
			img.Cut(uint.Parse(args[1]), uint.Parse(args[2]));
			img.FileName = file;
			img.FileDir = Path.GetDirectoryName(file) + "/";
			img.FilePrefix = Path.GetFileNameWithoutExtension(file) + "_";
			img.Name = args[3];
			img.Comment = args.Length > 4 ? args[4] : "";
			img.SaveFragments();

			SCDBImage dbimg = new SCDBImage();
			dbimg.ConnectionProperties = prop;
			dbimg.Image = img;
			Console.WriteLine("Added picture {0}", dbimg.StoreImage());
			return 0;
		}
	}
}
