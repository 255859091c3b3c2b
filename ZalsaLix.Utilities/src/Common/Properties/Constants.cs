using System;

namespace ZalsaLix.Utilities.Common.Properties
{
    /// <summary>
    /// Release values written to the revision text files.
    /// </summary>
    public static class Constants
    {
        #region RevisionDate

        /// <summary>
        /// Gets revision date that will be used when updating revisiondate.txt
        /// </summary>
        public static string RevisionDate
        {
            get
            {
                // Returned as display text, not parsed into a date.
                return "January 04, 2020";
            }
        }

        #endregion

        #region Version

        /// <summary>
        /// Gets revision number/version that will be used when updating revision.txt
        /// </summary>
        public static string Version
        {
            get
            {
                return "8.0.0.1648";
            }
        }

        #endregion
    }
}
