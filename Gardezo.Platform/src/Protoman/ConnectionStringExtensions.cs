/*
 * Reads typed values out of a semicolon-separated key=value string. Each type has a public pair of
 * extension methods: the one without a default treats the key as required and throws
 * ArgumentException when it is absent, while the one with a default returns that default instead.
 * Both forward to a private worker that calls GetValueForKey and then parses the text. A key with
 * an empty value counts as absent. Parse failures are rethrown as ArgumentException naming the key
 * and the raw value, with the original exception as InnerException.
 */
using System.Globalization;
using System.Net;

namespace Gardezo.Platform.Protoman
{
    public static class ConnectionStringExtensions
    {
        //-------------------------
        // String Retrieval Methods
        //-------------------------
        public static string GetString(this string connectionString, string key)
        {
            return connectionString.GetString( key, false, null );
        }

        public static string GetString(this string connectionString, string key, string? defaultValue)
        {
            return connectionString.GetString( key, true, defaultValue );
        }

        private static string GetString(this string connectionString, string key, bool isOptional, string? defaultValue)
        {
	        var valueSpan = GetValueForKey( connectionString, key );
	        if ( valueSpan.IsEmpty ) 
	        {
		        if ( isOptional ) 
		        {
			        // With a null defaultValue, this returns null despite the non-nullable return
			        // type.
			        return defaultValue!;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=String", nameof( connectionString ) );
	        }

	        // The value is returned exactly as written, with no trimming.
	        return valueSpan.ToString();
        }

        //-------------------------
        // Int32 Retrieval Methods
        //-------------------------
        public static Int32 GetInt32(this string connectionString, string key)
        {
            return connectionString.GetInt32( key, false, default );
        }

        public static Int32 GetInt32(this string connectionString, string key, Int32 defaultValue)
        {
            return connectionString.GetInt32( key, true, defaultValue );
        }

        private static Int32 GetInt32(this string connectionString, string key, bool isOptional, Int32 defaultValue)
        {
	        var valueSpan = GetValueForKey( connectionString, key );
	        if ( valueSpan.IsEmpty ) 
	        {
		        if ( isOptional ) 
		        {
			        return defaultValue;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=Int32", nameof( connectionString ) );
	        }
	        
	        try 
	        {
		        // NumberStyles.Integer allows surrounding whitespace and a leading sign, and the
		        // invariant culture keeps parsing independent of the machine locale. So ' -42 '
		        // parses to -42, while '1,000' or a value past Int32.MaxValue fails.
		        return Int32.Parse( valueSpan, NumberStyles.Integer, CultureInfo.InvariantCulture );
	        }
	        catch ( Exception e ) 
	        {
		        // Catching Exception turns both FormatException and OverflowException into the
		        // same ArgumentException.
		        throw new ArgumentException( $"Malformed connection parameter: name='{key}', type=Int32, value='{valueSpan}'", nameof( connectionString ), e );
	        }
        }

        //-------------------------
        // UInt64 Retrieval Methods
        //-------------------------
        public static UInt64 GetUInt64(this string connectionString, string key)
        {
            return connectionString.GetUInt64( key, false, default );
        }

        public static UInt64 GetUInt64(this string connectionString, string key, UInt64 defaultValue)
        {
            return connectionString.GetUInt64( key, true, defaultValue );
        }

        private static UInt64 GetUInt64(this string connectionString, string key, bool isOptional, UInt64 defaultValue)
        {
	        var valueSpan = GetValueForKey( connectionString, key );
	        if ( valueSpan.IsEmpty ) 
	        {
		        if ( isOptional ) 
		        {
			        return defaultValue;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=UInt64", nameof( connectionString ) );
	        }
	        
	        try 
	        {
		        // Same rules as Int32 but unsigned, so a value such as '-1' fails and ends in the
		        // ArgumentException below.
		        return UInt64.Parse( valueSpan, NumberStyles.Integer, CultureInfo.InvariantCulture );
	        }
	        catch ( Exception e ) 
	        {
		        throw new ArgumentException( $"Malformed connection parameter: name='{key}', type=UInt64, value='{valueSpan}'", nameof( connectionString ), e );
	        }
        }

        //------------------------
        // Boolean Retrieval Methods
        //------------------------
        public static bool GetBoolean(this string connectionString, string key)
        {
            return connectionString.GetBoolean( key, false, false );
        }

        public static bool GetBoolean(this string connectionString, string key, bool defaultValue)
        {
            return connectionString.GetBoolean( key, true, defaultValue );
        }

        private static bool GetBoolean(this string connectionString, string key, bool isOptional, bool defaultValue)
        {
	        var valueSpan = GetValueForKey( connectionString, key );
	        if ( valueSpan.IsEmpty ) 
	        {
		        if ( isOptional ) 
		        {
			        return defaultValue;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=Boolean", nameof( connectionString ) );
	        }
	        
	        try 
	        {
		        // bool.Parse accepts only 'True' or 'False', ignoring case and surrounding
		        // whitespace. Values such as '1' or 'yes' are reported as malformed.
		        return bool.Parse(valueSpan);
	        }
	        catch ( Exception e ) 
	        {
		        throw new ArgumentException( $"Malformed connection parameter: name='{key}', type=Boolean, value='{valueSpan}'", nameof( connectionString ), e );
	        }
        }

        //------------------------
        // IPAddress Retrieval Methods
        //------------------------
        public static IPAddress GetIPAddress(this string connectionString, string key)
        {
            // The null default is never returned, because the required path throws when the key is
            // missing.
            return connectionString.GetIPAddress( key, false, default! );
        }

        public static IPAddress GetIPAddress(this string connectionString, string key, IPAddress defaultValue)
        {
            return connectionString.GetIPAddress( key, true, defaultValue );
        }

        private static IPAddress GetIPAddress(this string connectionString, string key, bool isOptional, IPAddress defaultValue)
        {
	        var value = GetValueForKey(connectionString, key);
	        if (value.IsEmpty) 
	        {
		        if ( isOptional ) 
		        {
			        return defaultValue;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=HostNameOrAddress", nameof( connectionString ) );
	        }

	        // A literal IPv4 or IPv6 address is used as is. Anything else is treated as a host
	        // name and resolved through DNS, which blocks the caller.
	        if ( ! IPAddress.TryParse( value, out var ipAddress ) )
	        {
		        try
				{
			        var addresses = Dns.GetHostAddresses( value.ToString() );
			        if ( addresses.Length == 0 )
			        {
				        // This throw lands in the catch below, so the caller sees the outer
				        // ArgumentException with this one as its InnerException.
				        throw new ArgumentException( $"Unable to resolve host parameter: name='{key}', type=HostNameOrAddress, value='{value}'", nameof( connectionString ) );
			        }
			        // When the resolver returns several addresses, only the first one is used.
			        ipAddress = addresses[0];
		        }
		        catch ( Exception e )
		        {
			        throw new ArgumentException( $"Unable to resolve host parameter: name='{key}', type=HostNameOrAddress, value='{value}'", nameof( connectionString ), e );
		        }
	        }

	        return ipAddress;
        }

        //------------------------
        // GUID Retrieval Methods
        //------------------------
        public static Guid GetGuid(this string connectionString, string key)
        {
            return connectionString.GetGuid( key, false, default );
        }

        public static Guid GetGuid(this string connectionString, string key, Guid defaultValue)
        {
            return connectionString.GetGuid( key, true, defaultValue );
        }

        private static Guid GetGuid(this string connectionString, string key, bool isOptional, Guid defaultValue)
        {
	        var valueSpan = connectionString.GetValueForKey( key );
	        if ( valueSpan.IsEmpty ) 
	        {
		        if ( isOptional ) 
		        {
			        return defaultValue;
		        }
		        throw new ArgumentException( "Missing connection parameter: name='" + key + "', type=Guid", nameof( connectionString ) );
	        }

	        try
	        {
		        // Guid.Parse accepts the standard textual forms, with or without braces and
		        // hyphens.
		        return Guid.Parse( valueSpan.ToString() );
	        }
	        catch ( Exception e ) 
	        {
		        throw new ArgumentException( $"Malformed connection parameter: name='{key}', type=Guid, value='{valueSpan}'", nameof( connectionString ), e );
	        }
        }

        //------------------
        // String Extractors
        //------------------
        private static ReadOnlySpan<char> GetValueForKey( this string connectionString, string key ) 
        {
			// Walks the string one ';'-separated segment at a time without allocating and skips
			// segments that lack '='. It splits each remaining segment at its first '=' and
			// returns the value of the first segment whose key matches. Matching is exact,
			// case-sensitive and untrimmed; when nothing matches, an empty span is returned.
			int startIndex;
	        int endIndex;
	        // The next segment starts after the ';', and once no ';' remains the span becomes
	        // empty and the loop ends. Trace for 'A=1;B=2': pair 'A=1', then slice to 'B=2', pair
	        // 'B=2', then stop.
	        for ( var index = connectionString.AsSpan(); index.Length > 0; index = startIndex == -1 ? default : index.Slice( startIndex + 1 )) 
	        {
		        startIndex = index.IndexOf( ';' );
		        endIndex = startIndex == -1 ? index.Length : startIndex;
		        var pair = index.Slice( 0, endIndex );
		        var equalIndex = pair.IndexOf( '=' );
		        if ( equalIndex == -1 )
			        continue;

		        var pairKey = pair.Slice( 0, equalIndex );
		        // Only the first '=' splits, so 'Host=a=b' yields 'a=b'. Doubled ';' produce empty
		        // segments, which are skipped.
		        var pairValue = pair.Slice( equalIndex + 1 );

		        // ' Host' or 'host' would not match 'Host'.
		        if ( pairKey.Equals( key, StringComparison.Ordinal ) )
		        {
			        return pairValue;
		        }
	        }
	        
	        return default;
        }
	}
}
