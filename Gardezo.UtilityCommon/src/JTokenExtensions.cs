using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UtilityCommon
{
    /// <summary>
    /// Extension methods for JTokens
    /// </summary>
    public static class JTokenExtensions
    {
        /// <summary>
        /// Attempt to get the enum of a given JToken. Throw an ArgumentException if the enum is not valid.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="token">The JToken we are extending. Presumably a string.</param>
        /// <returns></returns>
        public static TEnum ToEnum<TEnum>(this JToken token) where TEnum : struct
        {
            // The explicit cast to string throws for tokens that are not string-like values. The
            // TryParse call below is case-sensitive, and it also accepts numeric text such as "7"
            // even when 7 is not a defined member.
            string str = (string)token;
            if (Enum.TryParse(str, out TEnum enumValue))
            {
                return enumValue;
            }
            else
            {
                // A null token or a null string also ends here, because TryParse returns false for
                // null.
                throw new ArgumentException(string.Format("Requested value '{0}' was not found.", str));
            }
        }

        /// <summary>
        /// Attempt to get the enum of a given JToken, using defaultValue if the enum is invalid (no exceptions).
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="token">The JToken we are extending. Presumably a string.</param>
        /// <param name="defaultValue">The default value to return.</param>
        /// <returns></returns>
        public static TEnum ToEnum<TEnum>(this JToken token, TEnum defaultValue) where TEnum : struct
        {
            // The cast to string can still throw for tokens that are not string-like, so this
            // overload is only exception-free for parse failures, not for token types.
            var str = (string)token;
            if (Enum.TryParse(str, out TEnum enumValue))
            {
                return enumValue;
            }
            else
            {
                return defaultValue;
            }
        }
    }
}
