/*
 * Keeps named values that flow with the current async execution context. Each name gets one
 * AsyncLocal slot, created on the first SetData and shared by all flows, while the value inside it
 * belongs to each flow. Names match ignoring case, and GetAllData returns only the slots that hold
 * an entry in the current flow.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Meltavex.Remote.Client
{
    public static class RemotingCallContext
    {
        public class ContextEntry
        {
            public string Name { get; internal set; }
            public object Data { get; internal set; }
        }

        public const string MeltavexHeaderPrefix = "meltavex-";
        static ConcurrentDictionary<string, AsyncLocal<ContextEntry>> state = new ConcurrentDictionary<string, AsyncLocal<ContextEntry>>(System.StringComparer.OrdinalIgnoreCase);

        public static void SetData(string name, object data)
        {
            state.GetOrAdd(name, _ => new AsyncLocal<ContextEntry>()).Value = new ContextEntry() { Name = name, Data = data };
        }

        public static object GetData(string name)
        {
            if (!state.TryGetValue(name, out AsyncLocal<ContextEntry> value))
                return null;
            return value.Value?.Data;
        }

        public static ContextEntry[] GetAllData() => state.Values.Where(e => e.Value != null).Select(e => e.Value).ToArray();
    }
}
