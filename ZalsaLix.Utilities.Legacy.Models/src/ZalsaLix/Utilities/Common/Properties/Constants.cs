/*
 * Exposes the version and revision date as fixed strings through read-only static properties.
 */
using System;

namespace ZalsaLix.Utilities.Common.Properties
{
  public static class Constants
  {
    public static string Version { get { return "8.0.0.1648"; } }
    public static string RevisionDate { get { return "January 04, 2020"; } }
  }
}
