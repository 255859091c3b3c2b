/*
 * Exception built only from a message, with no inner exception or extra data.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class DataAccessUnsupportedException : SystemException
    {

        public DataAccessUnsupportedException(string message) : base(message)
        {
        }
    }
}
