using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Traces a scope with its details when the scope ends; an array detail is traced item by item.
    /// </summary>
    public sealed class Footprint : IDisposable
    {
        private readonly string _scope;
        private readonly object[] _details;

        public Footprint([CallerMemberName] string scope = null, params object[] details)
        {
            _scope = scope;
            _details = details;
        }

        public void Dispose()
        {
            Log.Verbose("Footprint ", _scope, " ", string.Concat(_details.Select(detail =>
                detail is IEnumerable items && !(detail is string) ? "[" + string.Join(", ", items.Cast<object>()) + "]" : detail)));
        }
    }
}
