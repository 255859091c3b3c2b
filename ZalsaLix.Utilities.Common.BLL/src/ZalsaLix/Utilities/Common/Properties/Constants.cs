namespace ZalsaLix.Utilities.Common.Properties
{
	/// <summary>
	/// Static, application-wide values that are shared across projects.
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// The revision date should be the date that the build was released to the team for use. It allows each of the teams to know it is a new version.
		/// <para>It should change for every build, but the major and minor versions should only change at major breaking points (i.e. Host becomes the main utility).</para>
		/// </summary>
		public static string RevisionDate => "January 04, 2020";

		/// <summary>
		/// The Microsoft schema for version #'s is MAJOR.MINOR.BUILD.REVISION
		/// <para>The BUILD should be exactly 1 greater than the number from the previous version. No minor version should get this number higher than 999. The REVISION should be a placeholder for the TFS build number - this will change with each build, and thus each version.</para>
		/// </summary>
		public static string Version => "8.0.0.1648";
	}
}
