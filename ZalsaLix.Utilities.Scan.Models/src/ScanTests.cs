/*
 * Builds, once on first use of ScanTests, a lookup from each IssueType to the IssueFoundProperties
 * that describe it. IssueFound's IssueType setter reads Header, Fixable and ShowTableViewer from
 * the matching entry, so this table decides how every issue is titled, whether it can be checked
 * for fixing, and whether its results go to a table viewer. TestName comes from IssueNames and is
 * not read by IssueFound. Entry order does not follow the enum and does not matter, since access
 * is by key.
 */
using System.Collections.Generic;
using ZalsaLix.Utilities.Scan.Models;

namespace ZalsaLix.Utilities.Scan.Models
{
    /// <summary>
    /// The collection initializer calls Add per entry, so listing one IssueType twice throws during
    /// static initialization and surfaces as a TypeInitializationException on first access. As
    /// written, each of the 48 named IssueType members has exactly one entry; a new member needs
    /// one here too, or constructing an IssueFound with it throws KeyNotFoundException.
    /// </summary>
    public static class ScanTests
    {
        /// <summary>
        /// Only a getter is exposed, but the Dictionary and its entries stay mutable; IssueFound
        /// copies the values when IssueType is set, so a later edit affects only items created or
        /// retyped afterwards. Six entries pass fixable false (OutlookUnsupportedAccountType, the
        /// four U_ID checks, TemplateMismatch) and four pass showTableViewer: true by name, keeping
        /// fixable true (NullsFound, both duplicate time ticket checks, RoundingIssues). Example:
        /// new IssueFound(detail, IssueType.TemplateMismatch) gets Header "Database structures do
        /// not match between some tables and their masters", Fixable false, and then ignores
        /// IsChecked = true.
        /// </summary>
        public static Dictionary<IssueType, IssueFoundProperties> TestInfo { get; } = new Dictionary<IssueType, IssueFoundProperties>()
        {
            { IssueType.AdsInvalid, new IssueFoundProperties(IssueNames.AdsIni, "Ads.ini missing or has invalid settings, server name, or IP address") },
            { IssueType.ExtraAds, new IssueFoundProperties(IssueNames.ExtraAdsInis, "Ads.ini files found in non-standard locations") },
            { IssueType.BolinkInvalid, new IssueFoundProperties(IssueNames.BolinkIni, "Bolink.ini paths or settings are invalid for this environment") },
            { IssueType.BillsonZDrive, new IssueFoundProperties(IssueNames.SavedBills, "Saved bills are stored in the wrong location") },
            { IssueType.DocsPathInvalid, new IssueFoundProperties(IssueNames.SavedDocs, "Default path specified for saved documents does not exist") },
            { IssueType.MappedIP, new IssueFoundProperties(IssueNames.Shortcuts, "Programs or data paths are mapped via IP address rather than server name") },
            { IssueType.APCZDrivePath, new IssueFoundProperties(IssueNames.ApcEnvVariables, "APC Z Drive environment variables incorrect") },

            { IssueType.AddinNotConfigured, new IssueFoundProperties(IssueNames.AddinConfigured, "Outlook add-in configuration is missing") },
            { IssueType.AddinNotVisible, new IssueFoundProperties(IssueNames.AddinVisible, "Outlook add-in is not visible to Outlook") },
            { IssueType.AddinDataPathMismatched, new IssueFoundProperties(IssueNames.AddinDataPath, "Data path used by Outlook add-in does not match ZalsaLix") },
            { IssueType.AddinUserIDMismatched, new IssueFoundProperties(IssueNames.AddinUserID, "User ID used by Outlook add-in does not match ZalsaLix") },
            { IssueType.AddinSpawnAbacusDisabled, new IssueFoundProperties(IssueNames.AddinSpawnAbacus, "Open Abacus as Needed setting is disabled in Outlook add-in's settings") },
            { IssueType.AddinMappedIP, new IssueFoundProperties(IssueNames.AddinPathMapping, "Paths used by the Outlook add-in are mapped via IP address rather than server name") },
            { IssueType.OutlookUnsupportedAccountType, new IssueFoundProperties(IssueNames.OutlookAccountType, "Email accounts configured in Outlook use protocols not supported by the Abacus add-in", false) },

            { IssueType.LawDictMismatch, new IssueFoundProperties(IssueNames.LawDict, "Discrepancies exist between LawDict and the actual tables") },
            { IssueType.DuplicateCodes, new IssueFoundProperties(IssueNames.DuplicateCodes, "Duplicate codes were found in LawCodes") },
            { IssueType.DuplicateIDs, new IssueFoundProperties(IssueNames.DuplicateIDs, "Duplicate name IDs were found in law1 (Names)") },
            { IssueType.DuplicateCaseNums, new IssueFoundProperties(IssueNames.DuplicateCaseNums, "Duplicate Case Numbers were found in law3 (Matters)") },
            { IssueType.BlankIDs, new IssueFoundProperties(IssueNames.BlankIDs, "Blank name IDs were found in law1 (Names)") },
            { IssueType.BlankCaseNums, new IssueFoundProperties(IssueNames.BlankCaseNums, "Blank Case Numbers were found in law3 (Matters)") },
            { IssueType.DuplicateNameUIDs, new IssueFoundProperties(IssueNames.DuplicateNameUIDs, "Duplicate name U_IDs were found in law1 (Names)", false) },
            { IssueType.DuplicateMatterUIDs, new IssueFoundProperties(IssueNames.DuplicateMatterUIDs, "Duplicate matter U_IDs were found in law3 (Matters)", false) },
            { IssueType.BlankNameUIDs, new IssueFoundProperties(IssueNames.BlankNameUIDs, "Blank name U_IDs were found in law1 (Names)", false) },
            { IssueType.BlankMatterUIDs, new IssueFoundProperties(IssueNames.BlankMatterUIDs, "Blank matter U_IDs were found in law3 (Matters)", false) },
            { IssueType.InvalidClasses, new IssueFoundProperties(IssueNames.InvalidClasses, "Blank or invalid name class assignments were found in law1 (Names)") },
            { IssueType.InvalidCaseCodes, new IssueFoundProperties(IssueNames.InvalidCaseCodes, "Blank or invalid case code assignments were found in law3 (Matters)") },
            { IssueType.DuplicateAutoInc, new IssueFoundProperties(IssueNames.DuplicateAutoInc, "Duplicate values were found in autoinc columns (e.g. PK) in some tables") },
            { IssueType.InvalidNameLinks, new IssueFoundProperties(IssueNames.NamesXref, "Invalid links to names in law1 (Names) were found in law9 (Xref)") },
            { IssueType.InvalidMatterLinks, new IssueFoundProperties(IssueNames.MattersXref, "Invalid links to matters in law3 (Matters) were found in law9 (Xref)") },
            { IssueType.TemplateMismatch, new IssueFoundProperties(IssueNames.DBStructures, "Database structures do not match between some tables and their masters", false) },
            { IssueType.BlankLastNames, new IssueFoundProperties(IssueNames.BlankLast, "Blank last names were found in law1 (Names)") },
            { IssueType.BlankMatterNames, new IssueFoundProperties(IssueNames.BlankMatterNames, "Blank matter names were found in law3 (Matters)") },
            { IssueType.InvalidNames, new IssueFoundProperties(IssueNames.InvalidNames, "Names with invalid special characters were found in law1 (Names)") },
            { IssueType.InvalidMatterNames, new IssueFoundProperties(IssueNames.InvalidMatterNames, "Matter names with invalid special characters were found in law3 (Matters)") },
            { IssueType.NullsFound, new IssueFoundProperties(IssueNames.InvalidUseOfNull, "Null records that may trigger Invalid Use of Null errors or other Accounting malfunctions found", showTableViewer: true) },
            { IssueType.LastTicketUsedIncorrect, new IssueFoundProperties(IssueNames.LastTicketNumber, "Last Ticket Number Used values are incorrect for certain matters") },
            { IssueType.DuplicateTimeTickets, new IssueFoundProperties(IssueNames.DuplicateTickets, "Duplicate unbilled time ticket numbers were found in the database", showTableViewer: true) },
            { IssueType.DuplicateInactiveTimeTickets, new IssueFoundProperties(IssueNames.DuplicateInactiveTickets, "Duplicate inactive time ticket numbers were found in the database", showTableViewer: true) },
            { IssueType.BillStatusIncorrectActive, new IssueFoundProperties(IssueNames.BillStatusActiveTickets, "Records in ZalsaLix that are linked to unbilled time tickets are not marked as billed") },
            { IssueType.BillStatusIncorrectInactive, new IssueFoundProperties(IssueNames.BillStatusInactiveTickets, "Records in ZalsaLix that are linked to billed time tickets are not marked as billed") },
            { IssueType.DuplicateAMCodes, new IssueFoundProperties(IssueNames.DuplicateActgCodes, "Codes using in Accounting are duplicated") },
            { IssueType.RoundingIssues, new IssueFoundProperties(IssueNames.RoundingIssues, "Money values in Accounting have more than two decimal places", showTableViewer: true) },
            { IssueType.InvalidAttyLaw3, new IssueFoundProperties(IssueNames.InvalidMatterAttorneys, "Matters with invalid assigned attorneys were found in law3 (Matters)") },
            { IssueType.InvalidAttyLaw1, new IssueFoundProperties(IssueNames.InvalidNameAttorneys, "Names with invalid assigned attorneys were found in law1 (Names)") },
            { IssueType.InvalidTkprs, new IssueFoundProperties(IssueNames.InvalidTimekeepers, "Matters with invalid originating or assigned timekeepers were found in Matters table") },
            { IssueType.MissingTkprs, new IssueFoundProperties(IssueNames.MissingTimekeepers, "Billing matters with assigned attorneys that do not have a corresponding timekeeper code were found") },
            { IssueType.GLSummaryMismatch, new IssueFoundProperties(IssueNames.GLSummaryTotals, "Account balances in General Ledger Summary do not match General Ledger Detail") },
            { IssueType.BillRecIncorrect, new IssueFoundProperties(IssueNames.BillRec, "Billing Matters with BILL_REC set to False were found") },
        };
    }
}
