using Obrotro.Diagnostics.Tracing;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// This class holds the static Log instance for the GpProvider
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The log instance
        /// </summary>
        public static TraceModule Tracer = new TraceModule("GroupPolicy_PsProvider");
    }
}
