/*
 * Writes diagnostic text to standard error, one line per call.
 */
using System;

namespace Dalmemex.Tools
{
    public class Debug
    {
        public static void AddText(string strText)
        {
            Console.Error.WriteLine(strText);
        }
    }
}
