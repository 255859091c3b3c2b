/*
 * Holds one problem found by a scan as a bindable item: a detail text, the issue's kind, and up to
 * two optional result sets for display. Setting IssueType pulls the header, fixability and
 * table-viewer flag from ScanTests.TestInfo, and the constructors assign Detail, then IssueType,
 * then results. IsChecked and Fixed keep a selection rule: an item can be checked only while it is
 * fixable and not yet fixed, and any assignment to Fixed clears the check. Every setter goes
 * through Prism's SetProperty, which raises PropertyChanged only when the value actually changes.
 */
using ZalsaLix.Utilities.Scan.Models;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaLix.Utilities.Scan.Models
{
    public class IssueFound : BindableBase
    {
        private string _header;
        private string _detail;
        private bool _isChecked;
        private bool _fixable = true;
        private bool _fixed;
        private IssueType _issueType;
        private string _resultsHeader;
        private IEnumerable<object> _results;
        private string _secondaryResultsHeader;
        private IEnumerable<object> _secondaryResults;
        private bool _showTableViewer = false;

        /// <summary>
        /// Set only in the constructors: true when the matching argument is non-null and non-empty;
        /// assigning Results or SecondaryResults later does not change them.
        /// </summary>
        public bool ShowResults { get; }
        public bool ShowSecondaryResults { get; }

        public string Header
        {
            get => _header;
            set => SetProperty(ref _header, value);
        }

        public string Detail
        {
            get => _detail;
            set => SetProperty(ref _detail, value);
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // A true value is dropped without notification when the issue is already fixed or
                // not fixable; false is always accepted. E.g. with Fixable false, IsChecked = true
                // leaves it false.
                if (value && (Fixed || !Fixable))
                    return;

                SetProperty(ref _isChecked, value);
            }
        }

        public bool Fixable
        {
            get => _fixable;
            set => SetProperty(ref _fixable, value);
        }

        public bool Fixed
        {
            get => _fixed;
            set
            {
                SetProperty(ref _fixed, value);
                // Runs on every assignment, including Fixed = false, and goes through the
                // IsChecked setter, whose guard always lets false through.
                IsChecked = false;
            }
        }

        public IssueType IssueType
        {
            get => _issueType;
            set
            {
                SetProperty(ref _issueType, value);
                // The indexer throws KeyNotFoundException for a value with no entry, after
                // _issueType has already changed. The table's Fixable overwrites any earlier
                // value, and an item that is already checked stays checked even if the new Fixable
                // is false.
                Header = ScanTests.TestInfo[value].Header;
                Fixable = ScanTests.TestInfo[value].Fixable;
                ShowTableViewer = ScanTests.TestInfo[value].ShowTableViewer;
            }
        }

        public string ResultsHeader
        {
            get => _resultsHeader;
            set => SetProperty(ref _resultsHeader, value);
        }
        public IEnumerable<object> Results
        {
            get => _results;
            set => SetProperty(ref _results, value);
        }
        public string SecondaryResultsHeader
        {
            get => _secondaryResultsHeader;
            set => SetProperty(ref _secondaryResultsHeader, value);
        }
        public IEnumerable<object> SecondaryResults
        {
            get => _secondaryResults;
            set => SetProperty(ref _secondaryResults, value);
        }
        public bool ShowTableViewer
        {
            get => _showTableViewer;
            set => SetProperty(ref _showTableViewer, value);
        }

        /// <summary>
        /// Skips the IssueType setter, so IssueType stays APCZDrivePath (0), Header stays null,
        /// ShowTableViewer stays false and Fixable keeps its true default.
        /// </summary>
        public IssueFound()
        { }

        public IssueFound(string detail, IssueType issueType)
        {
            Detail = detail;
            IssueType = issueType;
        }

        public IssueFound(string detail, IssueType issueType, IEnumerable<object> results)
        {
            Detail = detail;
            IssueType = issueType;
            Results = results;
            // Count() enumerates the sequence; e.g. an empty list leaves ShowResults false even
            // though Results is set.
            if (results != null && results.Count() > 0)
                ShowResults = true;
        }
        public IssueFound(string detail, IssueType issueType, IEnumerable<object> results, IEnumerable<object> secondaryResults)
        {
            Detail = detail;
            IssueType = issueType;
            Results = results;
            SecondaryResults = secondaryResults;
            if (results != null && results.Count() > 0)
                ShowResults = true;
            if (secondaryResults != null && secondaryResults.Count() > 0)
                ShowSecondaryResults = true;
        }
    }

    /// <summary>
    /// Values are explicit and grouped with gaps (0–6, 25–31, 100 and up); each named member has an
    /// entry in ScanTests.TestInfo, which the IssueType setter needs.
    /// </summary>
    public enum IssueType
    {
        APCZDrivePath = 0,
        AdsInvalid = 1,
        ExtraAds = 2,
        BolinkInvalid = 3,
        BillsonZDrive = 4,
        DocsPathInvalid = 5,
        MappedIP = 6,

        AddinNotConfigured = 25,
        AddinNotVisible = 26,
        AddinDataPathMismatched = 27,
        AddinUserIDMismatched = 28,
        AddinSpawnAbacusDisabled = 29,
        AddinMappedIP = 30,
        OutlookUnsupportedAccountType = 31,

        DuplicateIDs = 100,
        BlankIDs = 101,
        InvalidClasses = 102,
        DuplicateNameUIDs = 103,
        BlankNameUIDs = 104,
        BlankLastNames = 105,
        InvalidNames = 106,

        DuplicateCaseNums = 120,
        BlankCaseNums = 121,
        InvalidCaseCodes = 122,
        DuplicateMatterUIDs = 123,
        BlankMatterUIDs = 124,
        BlankMatterNames = 125,
        InvalidMatterNames = 126,

        InvalidNameLinks = 140,
        InvalidMatterLinks = 141,
        LawDictMismatch = 160,
        DuplicateCodes = 180,
        DuplicateAutoInc = 500,
        TemplateMismatch = 501,

        InvalidAttyLaw1 = 1000,
        InvalidAttyLaw3 = 1020,
        InvalidTkprs = 1040,
        MissingTkprs = 1041,
        LastTicketUsedIncorrect = 1050,
        DuplicateTimeTickets = 1060,
        DuplicateInactiveTimeTickets = 1070,
        GLSummaryMismatch = 1080,
        NullsFound = 1500,
        BillStatusIncorrectActive = 1501,
        BillStatusIncorrectInactive = 1502,
        DuplicateAMCodes = 1503,
        RoundingIssues = 1504,
        BillRecIncorrect = 1505,
    }
}
