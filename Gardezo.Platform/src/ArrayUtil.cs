using System.Collections.Generic;

namespace Gardezo.Platform
{
    public static class ArrayUtil<T>
    {
        /// <summary>
        /// Allocates a new array and initializes its values to <paramref name="initialValue"/>.
        /// </summary>
        /// <param name="size">The size of the array to create.</param>
        /// <param name="initialValue">The value to initialize each element in the array to.</param>
        /// <returns>A new array with initialized values.</returns>
        public static T[] Create(int size, T initialValue)
        {
            // A negative size throws from Array.CreateInstance, and a size of zero returns an
            // empty array.
            T[] result = (T[])System.Array.CreateInstance(typeof(T), size);
            for (int index = 0; index < result.Length; ++index)
                result[index] = initialValue;

            return result;
        }

        /// <summary>
        /// Copies the elements of the system collection to a new array.
        /// </summary>
        /// <param name="source">The collection to copy from.</param>
        /// <returns>A new array copy of the collection.</returns>
        public static T[] Create(ICollection<T> source)
        {
            // Copying through a List yields a snapshot, so later changes to the source do not show
            // up in the result.
            return new List<T>(source).ToArray();
        }

        /// <summary>
        /// Converts the source array to an array of strings.
        /// </summary>
        /// <param name="source">The array to copy from.</param>
        /// <returns>A new array with each element converted to a string.</returns>
        public static string[] ToStringArray(T[] source)
        {
            string[] result = new string[source.Length];
            for (int index = 0; index < result.Length; ++index)
                result[index] = source[index].ToString();

            return result;
        }

        /// <summary>
        /// Converts the source collection to an array of strings.
        /// </summary>
        /// <param name="source">The collection to copy from.</param>
        /// <returns>A new array with each element converted to a string.</returns>
        public static string[] ToStringArray(ICollection<T> source)
        {
            return ToStringArray(Create(source));
        }

        /// <summary>
        /// Converts the source array to an array of objects.
        /// </summary>
        /// <param name="source">The array to copy from.</param>
        /// <returns>A new array with each element converted to an object.</returns>
        public static object[] ToObjectArray(T[] source)
        {
            object[] result = new object[source.Length];
            for (int index = 0; index < result.Length; ++index)
                result[index] = source[index];

            return result;
        }

        /// <summary>
        /// Converts the source collection to an array of objects.
        /// </summary>
        /// <param name="source">The collection to copy from.</param>
        /// <returns>A new array with each element converted to an object.</returns>
        public static object[] ToObjectArray(ICollection<T> source)
        {
            return ToObjectArray(Create(source));
        }
    }
}
