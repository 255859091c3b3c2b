/*
 * Resets fixup values in the lawsysini table by connecting and then running one update that sets
 * VALUE to '0' for each matching KEY.
 */
using System.Diagnostics.CodeAnalysis;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    [ExcludeFromCodeCoverage]
    public class LawSysIniRepository : ILawSysIniRepository
    {
        private readonly ILoggingService                                    _log;
        private readonly IAdsConnectionWrapper                              _connection;

        public LawSysIniRepository(
            ILoggingService logger,
            IAdsConnectionWrapper adsConnectionWrapper)
        {
            _log = logger;
            _connection = adsConnectionWrapper;
        }

        public int ResetFixups()
        {
            _log.WriteMethod();
            _connection.Connect(false);
            // The LIKE pattern matches keys that start with V and end in Fixup, such as VTaxFixup.
            // The returned number is the affected-row count from ExecuteNonQuery.
            return _connection.ExecuteNonQuery("UPDATE [lawsysini] SET [VALUE] = '0' WHERE [KEY] LIKE 'V%Fixup'");
        }
    }
}
