/*
 * Declares Names table access in three groups. GetNames feeds the sorted Names dictionary, and
 * each query method returns the LawName records with one kind of data problem. Most query methods
 * have a fix method with a matching name that returns an int; fixes for classes and attorneys take
 * the replacement value as a string.
 */
using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface INamesRepository
    {
        // populated from GetNames
        SortedDictionary<string, string> Names { get; }

        void GetNames();

        // query-based multi-feature methods
        IEnumerable<LawName> GetDuplicateIDs();
        IEnumerable<LawName> GetDuplicateUIDs();
        IEnumerable<LawName> GetBlankIDs();
        IEnumerable<LawName> GetBlankUIDs();
        IEnumerable<LawName> GetInvalidClasses();
        IEnumerable<LawName> GetBlankLast();
        IEnumerable<LawName> GetInvalidLastFirst();
        IEnumerable<LawName> GetInvalidAttorneys();

        // update-based multi-feature methods
        int FixDuplicateIDs();
        int FixBlankIDs();
        int FixInvalidClasses(string newClass);
        int FixBlankLast();
        int FixInvalidLastFirst();
        int FixInvalidAttorneys(string newAttorney);

        void CreateBadEntries();
    }
}
