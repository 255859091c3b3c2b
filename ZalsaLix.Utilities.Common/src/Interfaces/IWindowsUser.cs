namespace ZalsaLix.Utilities.Common.Interfaces
{
    /// <summary>
    /// A Windows account with a profile on this machine.
    /// </summary>
    public interface IWindowsUser
    {
        string DomainAndUser { get; }

        string SID { get; }

        string ImagePath { get; }

        string AbacusUserID { get; set; }
    }
}
