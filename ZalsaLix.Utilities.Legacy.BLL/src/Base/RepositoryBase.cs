using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.Base
{
    /// <summary>
    /// Base for repositories that pick random records to build test data. Index and UID tracking
    /// lives for the lifetime of the instance, so each instance hands out each record only once.
    /// </summary>
    public abstract class RepositoryBase : BindableBase
    {
        protected readonly ILoggingService _log;
        protected readonly IAdsConnectionWrapper _connection;
        protected readonly IDataTables _tables;
        private readonly List<int> _indexesUsed = new List<int>();
        private readonly List<int> _invalidUIDIndexes = new List<int>();
        private readonly List<string> _uidsUsed = new List<string>();
        private readonly List<string> _uidsFromSQL = new List<string>();
        private readonly List<int> _indexesUsedFromSQL = new List<int>();

        public RepositoryBase(ILoggingService logger, IAdsConnectionWrapper connection, IDataTables tables)
        {
            _log = logger;
            _connection = connection;
            _tables = tables;
        }

        protected string GetStringFromDB(object value)
        {
            // Database nulls map to null rather than the empty string that DBNull.ToString would
            // give.
            if (value == DBNull.Value)
                return null;

            return value.ToString();
        }

        /// <summary>
        /// Returns a semi-random number between minIndex (inclusive) and maxIndex (exclusive). This method keeps
        /// track of indexes already used during its execution and returns them only once through the lifetime of
        /// the object - a mini data controller that isn't persisted to state, just object instance alone. This is
        /// accomplished by saving up to record count elements into a list and returning numbers not in that list.
        /// </summary>
        /// <param name="maxIndex">The exclusive upper bound on the number to be returned.</param>
        /// <param name="minIndex">The inclusive lower bound on the number to be returned.</param>
        private int GetRandomIndex(int maxIndex, int minIndex = 0, bool fromSQL = false)
        {
            // A new Random is created on every call; calls made in quick succession can share a
            // time-based seed and draw the same numbers, and the retry loop then spins until it
            // gets a new one.
            Random rand = new Random();
            int result = -1;

            if (fromSQL)
            {
                while (result == -1 || _indexesUsedFromSQL.Contains(result))
                {
                    // Once every index has been handed out there is nothing left to return, so
                    // this throws instead of looping forever.
                    if (_indexesUsedFromSQL.Count == maxIndex)
                    {
                        throw new InvalidOperationException("The SQL provided does not return enough valid records to test all provided issues. "
                            + "Record count: " + maxIndex);
                    }

                    result = rand.Next(minIndex, maxIndex);
                }

                _indexesUsedFromSQL.Add(result);
            }
            else
            {
                while ((result == -1 || _indexesUsed.Contains(result)) || _invalidUIDIndexes.Contains(result))
                {
                    // Indexes known to have blank UIDs are already among the used ones, so each
                    // index is counted once; only the indexes in the range count.
                    if (_indexesUsed.Count(i => i >= minIndex && i < maxIndex) == maxIndex - minIndex)
                    {
                        // cannot return anymore records - validation should prevent this
                        throw new InvalidOperationException("The table provided does not have enough valid records to test all provided issues. "
                            + "Record count: " + maxIndex + ", records with missing unique identifiers: " + _invalidUIDIndexes.Count);
                    }

                    result = rand.Next(minIndex, maxIndex);
                }

                _indexesUsed.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Gets a random unique identifier from the given table. This method tracks the UIDs used, and ensures records are
        /// not repeated by never returning the same record index twice. It also ensures we don't get empty UIDs, and continues
        /// on till we find one.
        /// </summary>
        /// <param name="table">The table to search for the unique identifiers.</param>
        /// <param name="uidFieldName">The name of the unique identifier field in the given table.</param>
        /// <param name="minIndex">The beginning index of the table to search, as the lower bound for random record lookup.</param>
        /// <returns>Returns a random unique identifier.</returns>
        protected string GetRandomUID(DataTable table, string uidFieldName, int minIndex = 0)
        {
            // Each retry removes one row from the pool, so the recursion ends either with a value
            // or with the exhaustion exception.
            int result = GetRandomIndex(table.Rows.Count, minIndex, false);
            string value = table.Rows[result].Field<string>(uidFieldName);

            if (!string.IsNullOrWhiteSpace(value))
            {
                // Stored values are only appended, never read back here.
                _uidsUsed.Add(value);
            }
            else
            {
                // unique identifier was empty, save and try again
                _invalidUIDIndexes.Add(result);
                return GetRandomUID(table, uidFieldName, minIndex);
            }

            return value;
        }

        /// <summary>
        /// Passing a statement appends its non-blank first-column values to the pool; passing null
        /// picks again from what has already been loaded. Returns null when the pool is empty.
        /// </summary>
        protected string GetRandomFromSQLResults(string sqlStatement = null)
        {
            if (sqlStatement != null)
            {
                using (DbDataReader reader = _connection.ExecuteReader(sqlStatement))
                {
                    while (reader.Read())
                    {
                        string val = GetStringFromDB(reader.GetValue(0));

                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            _uidsFromSQL.Add(val);
                        }
                    }
                }
            }

            if (_uidsFromSQL.Count > 0)
            {
                int result = GetRandomIndex(_uidsFromSQL.Count, 0 , true);

                return _uidsFromSQL[result];
            }

            return null;
        }
    }
}
