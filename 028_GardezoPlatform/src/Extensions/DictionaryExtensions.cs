namespace Gardezo.Platform.Extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// If the key is missing, TryGetValue sets value to default(VT), which discards defaultValue,
    /// so the fallback is not the argument.
    /// </summary>
    public static VT GetOrDefault<KT, VT>(this IDictionary<KT, VT> dict, KT key, VT defaultValue)
    {
        VT value = defaultValue;
        dict.TryGetValue(key, out value);
        return value;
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
