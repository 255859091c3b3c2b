// Plain stand-in for the Windows Script Host shell library (Interop.IWshRuntimeLibrary), which is
// not served here and has no Linux counterpart. A shortcut is kept in a simple text form of its
// own, one "Name=value" line for TargetPath and WorkingDirectory, not in the Windows .lnk format.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }

        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        void Save();
    }

    /// <summary>
    /// The scripting File object; only named here, as the program aliases it.
    /// </summary>
    public interface File
    {
    }

    public class WshShell
    {
        /// <summary>
        /// Opens the shortcut at the path, reading it when the file exists.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            public WshShortcut(string fullName)
            {
                FullName = fullName;

                if (!System.IO.File.Exists(fullName))
                {
                    return;
                }

                foreach (var line in System.IO.File.ReadAllLines(fullName))
                {
                    var separator = line.IndexOf('=');
                    if (separator < 0)
                    {
                        continue;
                    }

                    var value = line.Substring(separator + 1);
                    switch (line.Substring(0, separator))
                    {
                        case nameof(TargetPath):
                            TargetPath = value;
                            break;
                        case nameof(WorkingDirectory):
                            WorkingDirectory = value;
                            break;
                    }
                }
            }

            public string FullName { get; }

            public string TargetPath { get; set; }

            public string WorkingDirectory { get; set; }

            public void Save()
            {
                System.IO.File.WriteAllText(FullName,
                    nameof(TargetPath) + "=" + TargetPath + Environment.NewLine +
                    nameof(WorkingDirectory) + "=" + WorkingDirectory + Environment.NewLine);
            }
        }
    }
}
