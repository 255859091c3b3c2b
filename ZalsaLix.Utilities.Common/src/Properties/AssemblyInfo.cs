using System.Runtime.CompilerServices;

// WinUserInfoService.CheckCurrentUser is the one place that sets Globals.Authorized.
[assembly: InternalsVisibleTo("ZalsaLix.Utilities.Common.BLL")]
