using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyShared.Data
{
    /// <summary>
    /// A key/value store of JSON records, one per model Id (SQLiteStore keeps them in a file).
    /// </summary>
    public interface IStore : IDisposable
    {
        string FileName { get; }

        void Put(string id, JObject json);

        JObject Get(string id);

        bool TryGet(string id, out JObject json);

        void Remove(string id);

        void Clear();
    }
}
