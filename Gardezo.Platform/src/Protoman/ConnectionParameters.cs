/*
 * Parses a "key=value;key=value" connection string into a dictionary once, then serves typed
 * lookups from it. Each getter follows the same path. A missing key throws ArgumentException
 * unless the caller marks it optional, in which case the given default comes back. A present value
 * is converted, and any conversion failure is rethrown as ArgumentException carrying the key, type
 * and raw value. The single-argument overloads make the key required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Gardezo.Platform.ProtoMan
{
    public class ConnectionParameters
    {
        /// <summary>
        /// Segments that do not split into exactly two parts are dropped silently, so "a=b=c",
        /// "flag" and the empty segment after a trailing ';' never reach the dictionary. Keys
        /// compare case-sensitively and nothing is trimmed. A repeated key keeps its last value:
        /// "Host=a;Host=b" stores "b".
        /// </summary>
        public ConnectionParameters(string connectionString)
        {
            m_dictionary = new Dictionary<string, string>();
            var splits = connectionString.Split(';');
            foreach (var val in splits)
            {
                var pair = val.Split('=');
                if (pair.Length == 2)
                {
                    m_dictionary[pair[0]] = pair[1];
                }
            }
        }

        public string GetString(string key, bool isOptional, string defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out var value))
            {
                if (!isOptional) 
                    throw new ArgumentException("Missing connection parameter: name='" + key + "', type=String", "connectionString");
                return defaultValue;
            }

            return value;
        }

        public int GetInt32(string key, bool isOptional, int defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out var value))
            {
                if (!isOptional)
                    throw new ArgumentException("Missing connection parameter: name='" + key + "', type=Int32", "connectionString");
                return defaultValue;
            }

            try
            {
                // A "0x" prefix selects base 16, so "0x1F" gives 31 and "42" gives 42. Hex text
                // covering all 32 bits, such as "0xFFFFFFFF", comes back as -1.
                return value.StartsWith("0x") ? Convert.ToInt32(value.Substring(2), 16) : Convert.ToInt32(value);
            }
            catch (Exception exception)
            {
                throw new ArgumentException($"Malformed connection parameter: name='{key}', type=Int32, value='{value}'", "connectionString", exception);
            }
        }

        public UInt64 GetUInt64(string key, bool isOptional, UInt64 defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out var value))
            {
                if (!isOptional) 
                    throw new ArgumentException("Missing connection parameter: name='" + key + "', type=UInt64", "connectionString");
                return defaultValue;
            }

            try
            {
                return value.StartsWith("0x") ? Convert.ToUInt64(value.Substring(2), 16) : Convert.ToUInt64(value);
            }
            catch (Exception exception)
            {
                throw new ArgumentException($"Malformed connection parameter: name='{key}', type=UInt64, value='{value}'", "connectionString", exception);
            }
        }
        public bool GetBoolean(string key, bool isOptional, bool defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out var value))
            {
                if (!isOptional)
                    throw new ArgumentException("Missing connection parameter: name='" + key + "', type=Boolean", "connectionString");
                return defaultValue;
            }

            try
            {
                // Accepts only "True" or "False" in any letter case; "1" or "yes" fail here and
                // are reported as malformed.
                return Convert.ToBoolean(value);
            }
            catch (Exception exception)
            {
                throw new ArgumentException($"Malformed connection parameter: name='{key}', type=Boolean, value='{value}'", "connectionString", exception);
            }
        }

        public IPAddress GetIPAddress(string key, bool isOptional, IPAddress defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out var value))
            {
                if (!isOptional)
                    throw new ArgumentException("Missing connection parameter: name='" + key + "', type=HostNameOrAddress", "connectionString");
                return defaultValue;
            }

            // An address literal is used as is, with no lookup. Any other text goes to DNS, which
            // blocks the caller until resolution finishes.
            if (IPAddress.TryParse(value, out var ipAddress)) return ipAddress;

            try
            {
                var addresses = Dns.GetHostAddresses(value);
                // This throw is caught just below, so an empty lookup and a lookup error surface
                // with the same message; in the first case this exception becomes the inner one.
                if (addresses.Length == 0) throw new ArgumentException($"Unable to resolve host parameter: name='{key}', type=HostNameOrAddress, value='{value}'", "connectionString");
                ipAddress = addresses[0];
            }
            catch (Exception exception)
            {
                throw new ArgumentException($"Unable to resolve host parameter: name='{key}', type=HostNameOrAddress, value='{value}'", "connectionString", exception);
            }

            return ipAddress;
        }

        /// <summary>
        /// The default arguments in these overloads are never returned, because the key is required
        /// and its absence throws.
        /// </summary>
        public string GetString(string key) => GetString(key, false, null);

        public int GetInt32(string key) => GetInt32(key, false, 0);

        public UInt64 GetUInt64(string key) => GetUInt64(key, false, 0);

        public IPAddress GetIPAddress(string key) => GetIPAddress(key, false, null);

        /// <summary>
        /// The parameters as a "key=value;key=value" connection string.
        /// </summary>
        public override string ToString() => string.Join(";", m_dictionary.Select(pair => pair.Key + "=" + pair.Value));

        private Dictionary<string, string> m_dictionary;
    }
}
