/*
 * Holds read-only static properties that return fixed literal text for revision and version.
 */
using System;

namespace ZalsaLix.Utilities.Common.Properties
{
    public static class Constants
    {
        public static string RevisionDate { get { return "January 04, 2020"; } }
        public static string Version { get { return "8.0.0.1648"; } }
    }
}
