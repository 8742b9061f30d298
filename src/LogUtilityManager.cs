namespace PELTANIX.Common.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes errors to the trace listeners that the host configures (system.diagnostics in
    /// web.config or App.config).
    /// </summary>
    public static class LogUtilityManager
    {
        public static void Error(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }
}
