using System;

namespace ZalsaLix.Utilities.Common.Properties
{
    /// <summary>
    /// Fixed values shown as the build's revision date and version.
    /// </summary>
    public static class Constants
    {
        public static string RevisionDate => "January 04, 2020";
        public static string Version => "8.0.0.1648";
    }
}
