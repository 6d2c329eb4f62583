namespace Talrorel.Misc.VCS
{
	/// <summary>
	/// A class that reports the version control tag of its source file.
	/// </summary>
	public interface IVersioned
	{
		string VCSTag
		{
			get;
		}
	}
}
