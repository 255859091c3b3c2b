/*
 * Exception with a message, an optional inner exception and an integer Number. Its constructors
 * match the data access exception's, and Number stays zero unless the three-argument constructor
 * supplies it.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class DatabaseLockedException : SystemException
    {
        public int Number { get; }

        public DatabaseLockedException()
        {
        }
        public DatabaseLockedException(string message) : base(message)
        {
        }

        public DatabaseLockedException(string message, Exception ex) : base(message, ex)
        {
        }

        public DatabaseLockedException(string message, Exception ex, int number) : base(message, ex)
        {
            Number = number;
        }
    }
}
