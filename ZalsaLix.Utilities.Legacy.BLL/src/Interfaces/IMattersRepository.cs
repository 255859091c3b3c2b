using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Finds and fixes problem records in the Matters table. Each Get method pairs with a Fix
    /// method for the same problem.
    /// </summary>
    public interface IMattersRepository
    {
        List<AMMatter> GetMatters();

        IEnumerable<Matter> GetDuplicateCaseNums();

        IEnumerable<Matter> GetDuplicateUIDs();

        IEnumerable<Matter> GetBlankCaseNums();

        IEnumerable<Matter> GetBlankUIDs();

        IEnumerable<Matter> GetInvalidCaseCodes();

        IEnumerable<Matter> GetBlankNames();

        IEnumerable<Matter> GetInvalidNames();

        IEnumerable<Matter> GetInvalidAttorneys();

        /// <summary>
        /// First queries the data for incorrect bill rec fields. Records without a 'P' or 'R' in the field could be errors, it checks timecards to 
        /// see which the field should be.
        /// </summary>
        IEnumerable<Matter> GetIncorrectBillRec();

        /// <summary>
        /// First queries the data for attorneys (a valid identifier is usually matter resp., but the method also checks legal), 
        /// builds a collection of valid attorney identifiers based on what is present, then compares that to what is in the timekeepers table, 
        /// returning a collection of attorneys not present in the timekeepers table. Attorneys must match the Style field in the Timekeeper table.
        /// </summary>
        IEnumerable<Timekeeper> GetAttorneysNotInTimekeepers();

        /// <summary>
        /// Queries for a list of all invalid timekeepers in the matters table when looking up attorneys by Country, and returns the record (invalid) that was queried. 
        /// This is queried from the position of a matter having a timecard (billrec when converted s/b 'P'), and building a list of matters having a timecard to query 
        /// against and searching both for Country and Style lookups against the timekeepers table, as Country is the 3 character lookup and Style is the first letter 
        /// of the first and last name combined lookup.
        /// </summary>
        /// <returns>Outputs a collection of matters with timecards, but no timekeeper lookup identifier similar to the one that exists in a timecard.</returns>
        IEnumerable<AMMatter> GetInvalidTimekeepers();

        /// <summary>
        /// The Fix methods change table data, so run the matching Get first to review what will be
        /// changed.
        /// </summary>
        void FixDuplicateCaseNums();

        void FixBlankCaseNums();

        void FixInvalidCaseCodes(string newCaseCode);

        void FixBlankNames();

        void FixInvalidNames();

        void FixInvalidAttorneys(string newAttorney);

        void FixAttorneysNotInTimekeepers();

        void FixMissingTimekeepers();

        void FixIncorrectBillRec();

        /// <summary>
        /// Inserts deliberately bad matters so the checks can be tested.
        /// </summary>
        void CreateBadEntries();
    }
}
