/*
 * Writes an exception's full text to standard error through one shared static instance.
 */
using System;

namespace Fenlalio.CommonLibrary.Helpers
{
    public class LogHelper
    {
        public static LogHelper Instance { get; } = new LogHelper();

        public void Error(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
}
