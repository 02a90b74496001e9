// Stand-in for the maker's tracing library (Obrotro.Diagnostics.Tracing): each TraceModule hands
// its messages on to a System.Diagnostics.TraceSource of the same name.
using System.Diagnostics;

namespace Obrotro.Diagnostics.Tracing
{
    public class TraceModule
    {
        private readonly TraceSource _source;

        public TraceModule(string name)
        {
            _source = new TraceSource(name);
        }

        public void TraceInformation(string message) => _source.TraceEvent(TraceEventType.Information, 0, message);

        public void TraceEntry(string message) => _source.TraceEvent(TraceEventType.Start, 0, message);

        public void TraceExit(string message) => _source.TraceEvent(TraceEventType.Stop, 0, message);

        public void TraceWarning(string message) => _source.TraceEvent(TraceEventType.Warning, 0, message);

        public void TraceError(string message) => _source.TraceEvent(TraceEventType.Error, 0, message);
    }
}
