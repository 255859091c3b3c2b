/*
 * Exception carrying a message and an optional cause. The export service wraps CSV and Excel write
 * failures in it, naming the file's full path.
 */
using System;

namespace ZalsaLix.Utilities.Common.BLL
{
    public class OperationFailedException : SystemException
    {
        public OperationFailedException(string message) : base(message)
        {
        }
        public OperationFailedException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
