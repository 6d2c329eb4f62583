/*
 * A value type pairing a grid cell (x, y) with the image fragment position (imx, imy) now shown
 * there.
 */
using Talrorel.Misc.VCS;

namespace Talrorel.Drawing.Scramble
{
	public struct SCPuzzleFrag: IVersioned
	{
		public int x;
		public int y;
		public int imx;
		public int imy;
		
		public string VCSTag
		{
			get
			{
				return "$Talrorel: cs/misc/Scramble/libscpic/SCPuzzleFrag.cs,v 1.1 2003/07/10 14:38:29 devuser Exp $";
			}
		}
	}
}
