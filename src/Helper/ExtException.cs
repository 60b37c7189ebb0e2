/*
 * Returns an exception's stack trace, or an empty string when it has none.
 */
using System;

namespace Helper
{
    public static class ExtException
    {
        public static string GetStackTrace(Exception exception)
        {
            return exception.StackTrace ?? string.Empty;
        }
    }
}
