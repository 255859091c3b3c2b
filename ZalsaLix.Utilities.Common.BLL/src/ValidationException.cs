/*
 * Exception built only from a message, with no inner exception.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class ValidationException : SystemException
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
