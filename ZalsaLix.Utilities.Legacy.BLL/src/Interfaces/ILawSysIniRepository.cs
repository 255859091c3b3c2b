namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Resets document-management entries in the system settings so documents are re-linked the
    /// next time they are opened.
    /// </summary>
    public interface ILawSysIniRepository
    {
        /// <summary>
        /// Resets linked fields records containing DocManage:YES flags that have a reset number, either ADDxx or REPxx, that are not already 0000. This ensures
        /// that when a user next opens their Docs tab, they will either automically move their docs, or have Abacus update the fields with the new file locations.
        /// </summary>
        /// <returns>The number of records affected.</returns>
        int ResetFixups();
    }
}
