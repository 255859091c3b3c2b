/*
 * Declares cross-reference link checks and fixes for names and matters. Each check and fix takes
 * trustUID, which defaults to true, and the checks return typed comparison lists.
 */
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface IXrefRepository
    {
        IEnumerable<XrefLink> GetLinks();

        List<XrefNameComparison> GetInvalidNameLinks(bool trustUID = true);

        List<XrefMatterComparison> GetInvalidMatterLinks(bool trustUID = true);

        void FixNameLinks(bool trustUID = true);

        void FixMatterLinks(bool trustUID = true);

        void CreateBadEntries();
    }
}
