using System.Reflection;

namespace Gardezo.Platform.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// Copies only properties with public setters, by reference. Requires a public parameterless
    /// constructor.
    /// </summary>
    public static object ShallowClone(this object src)
    {
        Type objtype = src.GetType();
        var dest = Activator.CreateInstance(objtype);//create a new instance of same type as src
        //Get all public instance properties including from inherited types
        foreach (PropertyInfo info in src.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            //Skip properties without a public setter
            if (!info.CanWrite)
                continue;
            if (!info.GetSetMethod(true).IsPublic)
                continue;

            info.SetValue(dest, info.GetValue(src));
        }
        return dest;
    }

    /// <summary>
    /// Uses Equals, so a type that overrides it can change the result.
    /// </summary>
    public static bool IsDefault<T>(this T value) where T : struct
    {
        return value.Equals(default(T));
    }
}
