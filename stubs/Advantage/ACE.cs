// Part of the stand-in for the Advantage .NET data provider: the Advantage Client Engine calls this
// project makes, over the stand-in's table files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Advantage.Data.Provider;

namespace AdvantageClientEngine
{
    public static class ACE
    {
        public const uint AE_SUCCESS = 0;
        public const uint AE_FILE_NOT_FOUND = 5004;
        public const uint AE_INVALID_HANDLE = 5014;
        public const uint AE_INVALID_COLUMN_NAME = 5113;
        public const ushort ADS_DEFAULT = 0;
        public const ushort ADS_ADT = 3;
        public const ushort ADS_ANSI = 1;
        public const ushort ADS_COMPATIBLE_LOCKING = 0;
        public const ushort ADS_IGNORERIGHTS = 1;

        private static readonly Dictionary<IntPtr, string> Tables = new Dictionary<IntPtr, string>();
        private static int _lastTable;

        public static uint AdsDisableAutoIncEnforcement(IntPtr hConnect)
        {
            return SetAutoIncEnforcement(hConnect, false);
        }

        public static uint AdsEnableAutoIncEnforcement(IntPtr hConnect)
        {
            return SetAutoIncEnforcement(hConnect, true);
        }

        private static uint SetAutoIncEnforcement(IntPtr hConnect, bool enforced)
        {
            var connection = AdsConnection.FromHandle(hConnect);
            if (connection == null)
            {
                return AE_INVALID_HANDLE;
            }
            connection.AutoIncEnforced = enforced;
            return AE_SUCCESS;
        }

        /// <summary>
        /// Opens a table by name through a dictionary connection, or by path without one.
        /// </summary>
        public static uint AdsOpenTable(IntPtr hConnect, string pucName, string pucAlias, ushort usTableType, ushort usCharType, ushort usLockType, ushort usCheckRights, uint ulOptions, out IntPtr phTable)
        {
            // Of the arguments, only the connection handle and the name are used here; the alias,
            // table type, character type, lock type, rights check and options are ignored, while
            // the Advantage Client Engine applies them when it opens a table.
            phTable = IntPtr.Zero;
            var connection = AdsConnection.FromHandle(hConnect);
            string file;
            if (connection != null)
            {
                file = connection.FindTableFile(pucName);
            }
            else
            {
                var path = AdsPaths.ToLocal(pucName);
                file = AdsPaths.FindFile(path.EndsWith(".adt", StringComparison.OrdinalIgnoreCase) ? path : path + ".adt");
            }

            if (file == null)
            {
                return AE_FILE_NOT_FOUND;
            }

            lock (Tables)
            {
                phTable = new IntPtr(++_lastTable);
                Tables[phTable] = file;
            }
            return AE_SUCCESS;
        }

        public static uint AdsCloseTable(IntPtr hTable)
        {
            lock (Tables)
            {
                return Tables.Remove(hTable) ? AE_SUCCESS : AE_INVALID_HANDLE;
            }
        }

        /// <summary>
        /// Frees a table from its data dictionary.
        /// </summary>
        public static uint AdsDDFreeTable(string pucTableName, string pucPassword)
        {
            var file = AdsPaths.FindFile(AdsPaths.ToLocal(pucTableName));
            if (file == null)
            {
                return AE_FILE_NOT_FOUND;
            }
            AdsTableFile.SetBinding(file, null);
            return AE_SUCCESS;
        }

        public static uint AdsGetFieldDecimals(IntPtr hTable, string pucFldName, out ushort pusDecimals)
        {
            pusDecimals = 0;
            string file;
            lock (Tables)
            {
                if (!Tables.TryGetValue(hTable, out file))
                {
                    return AE_INVALID_HANDLE;
                }
            }

            var column = AdsTableFile.Columns(file).FirstOrDefault(c => string.Equals(c.Name, pucFldName, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                return AE_INVALID_COLUMN_NAME;
            }
            pusDecimals = (ushort)column.Decimals;
            return AE_SUCCESS;
        }
    }
}
