/*
 * Exception carrying a message and optionally the exception that caused it, with no extra data.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class ValueNotFoundException : SystemException
    {
        public ValueNotFoundException(string message) : base(message)
        {
        }
        public ValueNotFoundException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
