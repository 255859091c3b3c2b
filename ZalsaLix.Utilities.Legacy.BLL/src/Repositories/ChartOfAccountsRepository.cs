/*
 * Returns a sorted map of account numbers to descriptions, built from a shared chart-of-accounts
 * table. The table is loaded through the injected tables object only while it is still null, so
 * later calls reuse the loaded rows. Rows can first be narrowed to those whose SubAccountType
 * equals "TB".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using MoreLinq;
using Prism.Events;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    [ExcludeFromCodeCoverage]
    public class ChartOfAccountsRepository : IChartOfAccountsRepository
    {
        private readonly ILoggingService                                    _log;
        private readonly IAdsConnectionWrapper                              _connection;
        private readonly IDataTables                                        _tables; 

        public ChartOfAccountsRepository(
            ILoggingService logger,
            IAdsConnectionWrapper adsConnectionWrapper,
            IDataTables tables
            )
        {
            _log = logger;
            _connection = adsConnectionWrapper;
            _tables = tables;
           
        }

        public SortedDictionary<string,string> GetAccounts(bool trustOnly = false)
        {
            _log.WriteMethod();
            // The next line reads ChartOfAccounts directly, so loading happens here only when it
            // is unset.
            if (_tables.ChartOfAccounts == null) _tables.GetAccountsTable();
            IEnumerable<DataRow> accounts = _tables.ChartOfAccounts.AsEnumerable();
            if (trustOnly) accounts = accounts.Where(c => string.Equals(c.Field<string>("SubAccountType"), "TB"));
            // DistinctBy keeps the first row for each account number, which stops ToDictionary
            // from throwing on duplicate keys. For example, rows 100/Cash and 100/Petty give only
            // 100 → Cash. The default string comparer then orders the keys, so "10" sorts before
            // "9".
            return new SortedDictionary<string, string>(accounts.DistinctBy(c => c.Field<string>("Account Number")).ToDictionary(c => c.Field<string>("Account Number"), c => c.Field<string>("Description")));
        }


    }
}
