using System;

using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Debugging helpers.
    /// </summary>
    public static class DebugUtil
    {
        /// <summary>
        /// Traces an exception that the caller lets go.
        /// </summary>
        public static void IgnoreException(Exception e, string message)
        {
            Log.Debug("Ignored exception: ", message, ": ", e.Message);
        }
    }
}
