/*
 * Exception with a message, an optional inner exception and an integer Number. Only the
 * three-argument constructor sets Number, so every other constructor leaves it at zero.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class DataAccessException : SystemException
    {
        public int Number { get; }

        public DataAccessException()
        {
        }
        public DataAccessException(string message) : base(message)
        {
        }

        public DataAccessException(string message, Exception ex) : base(message, ex)
        {
        }

        public DataAccessException(string message, Exception ex, int number) : base(message, ex)
        {
            Number = number;
        }
    }
}
