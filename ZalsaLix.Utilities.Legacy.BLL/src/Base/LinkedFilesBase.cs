using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Base;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Models;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using Threading_Tasks = System.Threading.Tasks;
using System;
using System.Collections.Generic;
using IO = System.IO;
using System.Linq;
using RegEx = System.Text.RegularExpressions;

namespace ZalsaLix.Utilities.Legacy.BLL.Base
{
    /// <summary>
    /// Base for link-checking utilities. Derived classes build the link path lists and supply the
    /// delete SQL; this class tests each path, aggregates invalid folders and reports counts.
    /// </summary>
    public abstract class LinkedFilesBase : UtilityBase
    {
        public List<InvalidParent> InvalidParents { get; set; } = new List<InvalidParent>();
        public List<Statistic> Statistics { get; set; } = new List<Statistic>();

        private readonly ILoggingService _log;
        private readonly IIOExtensionService _ioExtensions;
        private readonly ILawInfoService _lawInfo;
        private readonly IAdsConnectionWrapper _connection;
        /// <summary>
        /// Guards the shared invalid parent list, which TestLinkPath and
        /// PopulateInvalidParentsAndCount may touch from parallel threads.
        /// </summary>
        private readonly object _invalidParentsLocked = new object();
        protected readonly object _invalidLinksLocked = new object();

        public LinkedFilesBase(IProgressService progress, ILoggingService logger, IIOExtensionService ioExtensions,
            ILawInfoService lawInfo, IAdsConnectionWrapper connection) : base(progress)
        {
            _log = logger;
            _ioExtensions = ioExtensions;
            _lawInfo = lawInfo;
            _connection = connection;
        }

        /// <summary>
        /// Tests the given link path to see if it is valid on the local machine and returns a bool indicating the result.
        /// Also fills in a list of invalid parent paths to the given path for troubleshooting.
        /// </summary>
        /// <param name="path">The link path to check.</param>
        /// <param name="invalidParents">A list of strings representing invalid parent paths to the given link path.</param>
        protected bool TestLinkPath(string path, ref List<string> invalidParents)
        {
            bool isInvalid = false, isInvalidParent = false;
            string testPath;

            // if not specified, then it's treated as invalid
            if (string.IsNullOrWhiteSpace(path))
                return true;

            testPath = path;
            // replace {Abacus} macro to the full Data folder path since it is not stored inside the link fields
            if (path.StartsWith("{Abacus}", StringComparison.OrdinalIgnoreCase))
            {
                // Regex replacement is used so the macro matches case-insensitively; braces here
                // are taken literally because they do not form a quantifier.
                testPath = RegEx.Regex.Replace(path, "{Abacus}", _lawInfo.AbacusDocsRoot, RegEx.RegexOptions.IgnoreCase);
            }

            // first check what we did previously
            lock (_invalidParentsLocked)
            {
                // A link under a folder already known to be missing is reported invalid without
                // touching the file system again, which keeps large tables fast.
                isInvalidParent = invalidParents.Any(parent => testPath.StartsWith(parent.ToString(), StringComparison.OrdinalIgnoreCase));
            }

            if (isInvalidParent)
                return true;

            // if it's a valid path, great - leave
            if (_ioExtensions.FileExists(testPath))
                return false;

            isInvalid = true;

            bool hasValidParent = false;
            // Walks up one folder at a time until a folder exists or the root is reached. For
            // example, with "X:\a\b\c.doc" where only "X:\" exists, the loop checks "X:\a\b", then
            // "X:\a", and records "X:\a" as the highest missing folder.
            string directoryCheckPath = testPath;

            // if it's an invalid path, let's figure out where the first valid folder occurs so we know what local folders to update
            while (!hasValidParent)
            {
                try
                {
                    // Trailing backslashes are trimmed so GetParent returns the real parent and
                    // not the same folder again.
                    IO.DirectoryInfo parent = IO.Directory.GetParent(directoryCheckPath.TrimEnd(new[] { '\\' }));
                    string parentString = null;

                    if (parent != null)
                    {
                        parentString = parent.ToString();

                        if (_ioExtensions.DirectoryExists(parentString))
                        {
                            // found a valid parent, stop looking
                            hasValidParent = true;
                        }
                        else
                        {
                            // prepare to test for a valid parent's parent
                            directoryCheckPath = parentString;
                        }
                    }
                    else
                    {
                        // parent == null - BOUNDARY CONDITION!
                        // parent is a drive letter/root mount point and we can't get a parent directory because
                        // this is the origin possible, so break out of loop to return
                        hasValidParent = true;
                    }

                    // as long as we have something to add to the invalid parents list, add
                    if (hasValidParent && directoryCheckPath != testPath)
                    {
                        lock (_invalidParentsLocked)
                        {
                            invalidParents.Add(directoryCheckPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // we didn't find a valid parent, but this caused an exception so just leave even though we may have something
                    // added to the invalid parents list
                    _log.WriteException("An error occurred parsing the parent of the following path: " + directoryCheckPath
                        + ". Link path: " + testPath, ex);
                    // Leaving the loop here still reports the link as invalid; only the parent
                    // tracking is cut short.
                    break;
                }
            }

            return isInvalid;
        }

        /// <summary>
        /// Populates the InvalidParents property with a list of InvalidParent objects, representing a path to a directory and a
        /// count of invalid links in that path and any directory below it, and the count of invalid links for each path.
        /// The BLL can return back aggregate paths like this because a user may have an arbitrary number of invalid linked
        /// documents, and we don't want to dump a list of possibly thousands of file paths to the screen (we need some
        /// aggregation). So we build the list of paths gleaned from the link fields, then call this method to aggregate into
        /// these paths. This method also populates the count of invalid links for each path and any subdirectories below it.
        /// Finally, the paths are sorted by count and set on the InvalidParents property.
        /// </summary>
        public void PopulateInvalidParentsAndCount(List<string> invalidParentPaths, List<string> invalidLinkPaths)
        {
            // Progress counts the raw list, so after de-duplication the final value can stay below
            // Max.
            _progress.Max = invalidParentPaths.Count;
            _progress.Value = 0;

            List<InvalidParent> invalidParents = new List<InvalidParent>();

            if (invalidParentPaths.Count > 0)
            {
                // there could be duplicates since multiple documents can have the same parent directory
                invalidParentPaths = invalidParentPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            // count the paths in parallel, and show percent done rather than use the datagrid busy indicator
            Threading_Tasks.Parallel.ForEach(invalidParentPaths, (path) =>
            {
                ThrowIfCancellationRequested();

                // The increment runs on parallel threads without a lock, so the displayed count is
                // approximate.
                _progress.Value++;
                _progress.Operation = "Counting invalid parent #" + _progress.Value + " of " + _progress.Max;

                // This is a prefix match, so each folder's count includes links in its subfolders,
                // and a link can count toward several nested folders.
                int count = invalidLinkPaths.Where(l => l.StartsWith(path, StringComparison.OrdinalIgnoreCase)).ToList().Count;

                if (count == 0)
                {
                    // this happens when a parent path is considered invalid, but the full path is valid so it is not included in this count
                    return;
                }

                lock (_invalidParentsLocked)
                {
                    // The local list is shared by all parallel iterations, so adds must stay
                    // inside the lock.
                    invalidParents.Add(new InvalidParent { Path = path, Count = count });
                }
            });

            // sort by the count of bad links each parent directory has, descending, so user can see the worst ones first
            invalidParents = invalidParents.OrderByDescending(p => p.Count).ToList();

            // show results
            InvalidParents = invalidParents;
        }

        /// <summary>
        /// Counts the number of records with valid links, the number of records with invalid links, and determines
        /// the percentage of invalid links to the total number of links in the given table, and populates
        /// the Statistics property.
        /// </summary>
        public void BuildStatistics(int tableRecordCount, List<string> invalidLinkPaths)
        {
            int invalidCount = 0;
            string percentInvalidString = "0";
            List<Statistic> statistics = new List<Statistic>();

            if (invalidLinkPaths != null && invalidLinkPaths.Count > 0)
            {
                // there may be duplicates in the generated invalid links list because multiple paths may be invalid
                // since different link fields can have the same problems and so may need to generate multiple
                // paths to get at each one that is bad.
                // NOTE: we don't find distinct on the paths because it can make for confusing counts between
                // link fields
                invalidCount = invalidLinkPaths.Count;
            }

            // This can go negative if the invalid list holds more entries than the table has
            // records.
            int validCount = tableRecordCount - invalidCount;

            // Division is skipped when there are no records, so an empty table reports "0" instead
            // of NaN.
            if (tableRecordCount > 0)
            {
                percentInvalidString = ((double)invalidCount / tableRecordCount).ToString("P");
            }

            // show results
            _log.Write("Number of invalid links found: " + invalidCount);
            _log.Write("Number of valid links found: " + validCount);
            _log.Write("Percentage of links that are invalid: " + percentInvalidString);

            statistics.Add(new Statistic { Category = "Total Linked", Number = tableRecordCount.ToString() });
            statistics.Add(new Statistic { Category = "Total Valid", Number = validCount.ToString() });
            statistics.Add(new Statistic { Category = "Total Invalid", Number = invalidCount.ToString() });
            statistics.Add(new Statistic { Category = "% Invalid", Number = percentInvalidString });

            Statistics = statistics;
        }

        /// <summary>
        /// Derived classes override this to supply the table-specific delete statement; the base
        /// returns no SQL.
        /// </summary>
        public virtual string GenerateDeleteInvalidLinksSQL() { return null; }

        /// <summary>
        /// Deletes the links in the table that represent files that can't be opened.
        /// </summary>
        public void DeleteInvalidLinks(out int recordCount)
        {
            _log.WriteMethod(nameof(DeleteInvalidLinks));

            ThrowIfCancellationRequested();

            string sql = GenerateDeleteInvalidLinksSQL();

            try
            {
                _connection.Connect();

                recordCount = _connection.ExecuteNonQuery(sql);

                _log.Write(recordCount + " invalid links were deleted successfully.");
            }
            catch (Advantage.Data.Provider.AdsException ex)
            {
                if (_connection.WasSQLCancelled(ex.Number))
                {
                    throw new OperationCanceledException();
                }

                // Other ADS errors are wrapped with the provider's error number so callers can
                // inspect it.
                throw new DataAccessException("An error occurred executing SQL to delete invalid links.", ex, ex.Number);
            }
            finally
            {
                // The connection is closed whether the delete succeeded or not.
                _connection.Disconnect();
            }
        }
    }
}
