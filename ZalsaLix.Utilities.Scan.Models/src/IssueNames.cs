/*
 * Short, readable test names, each used exactly once as the TestName of a ScanTests.TestInfo
 * entry, while the longer Header sentence in that entry is what IssueFound shows. Constant names
 * do not always echo the IssueType they pair with, so look up the pairing in TestInfo rather than
 * matching names.
 */
namespace ZalsaLix.Utilities.Scan.Models
{
    /// <summary>
    /// Values are const, so assemblies that reference them embed the strings at compile time and
    /// need rebuilding after a value changes.
    /// </summary>
    public static class IssueNames
    {
        /// <summary>
        /// This block pairs with the configuration-file, path and Outlook add-in checks, IssueType
        /// values 0 to 31; e.g. Shortcuts goes with MappedIP and ApcEnvVariables with
        /// APCZDrivePath.
        /// </summary>
        public const string AdsIni = "Ads.ini Connection Path";
        public const string ExtraAdsInis = "Extra Ads.ini";
        public const string BolinkIni = "Bolink.ini";
        public const string SavedBills = "Saved Bills";
        public const string SavedDocs = "Saved Documents Path";
        public const string Shortcuts = "Shortcut Mapping";
        public const string ApcEnvVariables = "APC Environment Variables";
        public const string AddinConfigured = "Outlook Add-in Configured";
        public const string AddinVisible = "Outlook Add-in Visible";
        public const string AddinDataPath = "Outlook Data Path Mapping";
        public const string AddinUserID = "Outlook User ID";
        public const string AddinSpawnAbacus = "Outlook Open Abacus as Needed";
        public const string AddinPathMapping = "Outlook Add-in Mapping";
        public const string OutlookAccountType = "Outlook Account Type";

        /// <summary>
        /// From here on the names pair with database checks, IssueType 100 and up; e.g.
        /// DBStructures goes with TemplateMismatch and InvalidUseOfNull with NullsFound.
        /// </summary>
        public const string LawDict = "LawDict";
        public const string DuplicateCodes = "Duplicate Codes";
        public const string DuplicateIDs = "Duplicate Name IDs";
        public const string DuplicateCaseNums = "Duplicate Case Numbers";
        public const string BlankIDs = "Blank Name IDs";
        public const string BlankCaseNums = "Blank Case Numbers";
        public const string DuplicateNameUIDs = "Duplicate Name U_IDs";
        public const string DuplicateMatterUIDs = "Duplicate Matter U_IDs";
        public const string BlankNameUIDs = "Blank Name U_IDs";
        public const string BlankMatterUIDs = "Blank Matter U_IDs";
        public const string InvalidClasses = "Blank/Invalid Classes";
        public const string InvalidCaseCodes = "Blank/Invalid Case Codes";
        public const string DuplicateAutoInc = "Duplicate PK/Autoinc Values";
        public const string NamesXref = "Names Cross Reference";
        public const string MattersXref = "Matters Cross Reference";
        public const string DBStructures = "Database Structures";
        public const string BlankLast = "Blank Last Names";
        public const string BlankMatterNames = "Blank Matter Names";
        public const string InvalidNames = "Invalid Names";
        public const string InvalidMatterNames = "Invalid Matter Names";
        public const string InvalidUseOfNull = "Invalid Use of Null";
        public const string LastTicketNumber = "Last Ticket Number Used";
        public const string DuplicateTickets = "Duplicate Time Tickets";
        public const string DuplicateInactiveTickets = "Duplicate Inactive Time Tickets";
        public const string BillStatusActiveTickets = "Bill Status (Time Tickets)";
        public const string BillStatusInactiveTickets = "Bill Status (Inactive Time Tickets)";
        public const string DuplicateActgCodes = "Duplicate Accounting Codes";
        public const string RoundingIssues = "Rounding Issues";
        public const string InvalidMatterAttorneys = "Invalid Matter Attorneys";
        public const string InvalidNameAttorneys = "Invalid Name Attorneys";
        public const string InvalidTimekeepers = "Invalid Timekeepers";
        public const string MissingTimekeepers = "Missing Timekeepers";
        public const string GLSummaryTotals = "General Ledger Summary Totals";
        /// <summary>
        /// Matches the BILL_REC flag named in the header sentence of its TestInfo entry.
        /// </summary>
        public const string BillRec = "BILL_REC";
    }
}
