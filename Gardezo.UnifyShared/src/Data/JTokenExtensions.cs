using System;
using Gardezo.UnifyShared.Models;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyShared.Data {

	public static class JTokenExtensions {

		/// <summary>
		/// Converts the specified JSON data to the requested eumeration type.
		/// </summary>
		/// <typeparam name="TEnum">Requested type.</typeparam>
		/// <param name="token">Token corresponding to the requested value.</param>
		public static TEnum ToEnum<TEnum>(this JToken token) where TEnum : struct {
			// A null or missing token casts to null, which TryParse rejects, so this overload
			// throws.
			string value = (string)token;
			TEnum result;
			// TryParse is case-sensitive here and also accepts numeric strings, even ones outside
			// the defined members.
			if(Enum.TryParse<TEnum>(value, out result)) {
				return result;
			}
			throw new ArgumentException($"Requested value '{value}' was not found.");
		}

		/// <summary>
		/// Converts the specified JSON data to the requested eumeration type.
		/// </summary>
		/// <typeparam name="TEnum">Requested type.</typeparam>
		/// <param name="token">Token corresponding to the requested value.</param>
		/// <param name="defaultValue">Default value to return instead of throwing an exception if the value is not found.</param>
		public static TEnum ToEnum<TEnum>(this JToken token, TEnum defaultValue) where TEnum : struct {
			string value = (string)token;
			TEnum result;
			// Unlike the overload above, null, unknown or malformed input returns defaultValue and
			// never throws.
			if(Enum.TryParse<TEnum>(value, out result)) {
				return result;
			}
			return defaultValue;
		}

		/// <summary>
		/// Converts the specified JSON data to a port reference.
		/// </summary>
		/// <param name="token">Token containing the port reference.</param>
		/// <param name="state">State used to look up the port.</param>
		public static PortModel ToPort(this JToken token, UserStateModel state) {
			string portString = (string)token;
			// Null or empty strings mean no port and return null without consulting state.
			return string.IsNullOrEmpty(portString) ? null : state.GetPort(portString, true);
		}
	}
}
