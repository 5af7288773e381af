/*
 * Writes one trace line as class.method (line): message, e.g. App.Start (5): ok.
 */
using System.Diagnostics;

namespace Share_Evil
{
    public static class DebugUtils
    {
        public static void PrintLog(string className, string message, int line, string method)
        {
            Trace.WriteLine(className + "." + method + " (" + line + "): " + message);
        }
    }
}
