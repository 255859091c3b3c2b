/*
 * Exception carrying a message and optionally the exception that caused it. It adds no fields of
 * its own.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class UserSkippedException : SystemException
    {
        public UserSkippedException(string message) : base(message)
        {
        }
        public UserSkippedException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
