using System;
using System.Collections;
using System.Collections.Generic;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Header names to values; names match whatever their case, and an absent name gives null.
    /// </summary>
    public class HttpHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string name]
        {
            get { return _headers.TryGetValue(name, out var value) ? value : null; }
            set { _headers[name] = value; }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _headers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
