/*
 * Four directions in which the puzzle's current cell can be moved.
 */
namespace Talrorel.Drawing.Scramble
{
	public enum SCDir
	{
		Up			= 0,
		Down		= 1,
		Left		= 2,
		Right		= 3
	}
}
