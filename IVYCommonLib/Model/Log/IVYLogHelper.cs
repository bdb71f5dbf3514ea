using System.Diagnostics;

namespace IVYCommonLib.Model.Log
{
    public enum LogWriteFilter
    {
        CoreFilter,
    }

    public static class IVYLogHelper
    {
        public static void WriteLog(string sLog)
        {
            Trace.WriteLine(sLog);
        }

        /// <summary>
        /// Writes the lines to the debug output under the filter and level; release builds drop it.
        /// </summary>
        public static void WriteDebugLog(int nLevel, LogWriteFilter nFilter, params string[] sLogs)
        {
            Debug.WriteLine(string.Join(" ", sLogs), string.Format("{0} {1}", nFilter, nLevel));
        }
    }
}
