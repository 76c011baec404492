namespace Gardezo.Platform.Extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// If the key is missing, TryGetValue sets value to default(VT),
    /// so defaultValue is returned explicitly in that case.
    /// </summary>
    public static VT GetOrDefault<KT, VT>(this IDictionary<KT, VT> dict, KT key, VT defaultValue)
    {
        VT value = defaultValue;
        return dict.TryGetValue(key, out value) ? value : defaultValue;
    }

    /// <summary>
    /// Allows foreach (var (k, v) in dict).
    /// </summary>
    public static void Deconstruct<T1, T2>(this KeyValuePair<T1, T2> tuple, out T1 key, out T2 value) 
    {
        key = tuple.Key;
        value = tuple.Value;
    }

}
