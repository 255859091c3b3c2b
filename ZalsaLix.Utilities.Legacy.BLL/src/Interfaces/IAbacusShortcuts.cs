/*
 * Declares a contract for collecting program and data paths and Windows Script Host shortcut
 * objects. It pairs a string-returning test with a matching fix for IP-address mappings, and keeps
 * a separate list of badly mapped shortcuts.
 */
using IWshRuntimeLibrary;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface IAbacusShortcuts
    {
        bool CheckAccountingShortcuts { get; set; }
        List<string> Paths { get; }
        List<IWshShortcut> Shortcuts { get; }
        string ProgramsPath { get; }
        string DataPath { get; }
        List<IWshShortcut> ShortcutsBadMapping { get; }
        void GetPaths();
        void GetShortcuts();
        void GetAbacusPaths();
        string TestMappedviaIPAddress();
        void FixMappedviaIPAddress();
    }
}
