/*
 * Signs and verifies instrument calibration certificates and feature unlocks with RSA keys held as
 * XML key strings. Each public pair builds an ASCII message from the serial number, the feature
 * name where there is one, and the dates as UTC round-trip text. It then either signs that message
 * with SHA-1 and Base64-encodes the result, or decodes a Base64 signature and checks it against
 * the same message. Signing and verification must receive identical inputs, including the same
 * instant for each date, for a signature to verify.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Gardezo.Platform.Calibration
{
	/// <summary>
	/// Used to sign and / or verify instrument configurations with a private / public key pairs
	/// </summary>
	public class SignUtilities
	{
		// Private Key is NOT clear (Held privately by the calibration service)
		public static readonly string ProductionCalibrationPublicKey = "<RSAKeyValue><Modulus>sttKIIkjRS6qqAQta3GQQQBa2ADaXKCXPr004kZZCz1CEvP3XGubE+842lu4DDKaOR+1NlPfQ9h+8tBwBE3qWiO3e4SC6aozyJmEFfTARKckrvi7OvC4m8zkZ4TY7b8vcTuI3otECQGVYHLCzKCMaMmigm673Bw6tei+k3Q1hfU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static readonly DateTime IpaCalibrationDueSignatureCutoff = new DateTime(2021, 02, 03, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime IqaCalibrationDueSignatureCutoff = new DateTime(2020, 12, 03, 0, 0, 0, DateTimeKind.Utc);
		#region Calibration Certificate

		/// <summary>
		/// privateKey must be an XML key string that includes the private parameters, as from
		/// ToXmlString(true); with a public-only key SignData throws CryptographicException.
		/// </summary>
		public static string GenerateCalibrationSignature(string serialNumber, DateTime calDate, DateTime calDueDate, string privateKey)
		{
			return Convert.ToBase64String(HashAndSignBytes(GenerateCalibrationBytesToSign(serialNumber, calDate, calDueDate), privateKey));
		}

		public static bool VerifyCalibrationSignature(string serialNumber, DateTime calDate, DateTime calDueDate, string publicKey, string signature)
		{
			// A null or empty signature yields false without loading the key, while non-Base64
			// text makes FromBase64String throw FormatException instead of returning false.
			if (String.IsNullOrEmpty(signature))
			{
				Console.WriteLine("Cannot verify calibration signature. Signature is null");
				return false;
			}

			return VerifySignedHash(GenerateCalibrationBytesToSign(serialNumber, calDate, calDueDate), 
			                        Convert.FromBase64String(signature), publicKey);
		}

		private static byte[] GenerateCalibrationBytesToSign(string serialNumber, DateTime calDate, DateTime calDueDate)
		{
            // Only the due date's Kind is checked; a calDate whose Kind is Unspecified is
            // converted by ToUniversalTime as if it were local time.
            if((calDueDate.Kind) == DateTimeKind.Unspecified)
                throw new ArgumentException("Must specify calibration due date DateTime.Kind");
			// The round-trip "o" format keeps seven fractional-second digits, so both certificate
			// dates must match to the tick. Encoding.ASCII turns each non-ASCII character into
			// '?'.
			return Encoding.ASCII.GetBytes( serialNumber + calDate.ToUniversalTime().ToString("o") + calDueDate.ToUniversalTime().ToString("o"));
		}

		#endregion

		#region Feature Lock Key

		public static string GenerateFeatureLockSignature(string serialNumber, string feature,
		                                                     DateTime featureAddedDate, DateTime featureExpiryDate,
		                                                     string privateKey)
		{
			return Convert.ToBase64String(HashAndSignBytes(GenerateFeatureBytesToSign(serialNumber, feature,
			                                                                          featureAddedDate, featureExpiryDate), privateKey));
		}

		public static bool VerifyFeatureLockSignature(string serialNumber, string feature,
		                                              DateTime featureAddedDate, DateTime featureExpiryDate,
		                                              string publicKey, string signature)
		{
			if (String.IsNullOrEmpty(signature))
			{
				Console.WriteLine("Cannot verify feature signature. Signature is null");
				return false;
			}

			return VerifySignedHash(GenerateFeatureBytesToSign(serialNumber, feature, featureAddedDate, featureExpiryDate), 
			                                                   Convert.FromBase64String(signature), publicKey);
		}

		private static byte[] GenerateFeatureBytesToSign(string serialNumber, string feature,
		                                                 DateTime featureAddedDate, DateTime featureExpiryDate)
		{
            if ((featureAddedDate.Kind == DateTimeKind.Unspecified) || (featureExpiryDate.Kind == DateTimeKind.Unspecified))
                throw new ArgumentException("Must specify DateTime.Kind");
            // Rebuilding each date from year to second drops sub-second ticks, so a date stored to
            // whole seconds still verifies against one that had milliseconds. Keeping Kind leaves
            // the UTC conversion below unchanged.
            featureAddedDate = new DateTime(featureAddedDate.Year, featureAddedDate.Month, featureAddedDate.Day, featureAddedDate.Hour, featureAddedDate.Minute, featureAddedDate.Second, featureAddedDate.Kind);
            featureExpiryDate = new DateTime(featureExpiryDate.Year, featureExpiryDate.Month, featureExpiryDate.Day, featureExpiryDate.Hour, featureExpiryDate.Minute, featureExpiryDate.Second, featureExpiryDate.Kind);
			return Encoding.ASCII.GetBytes(serialNumber + feature +
			                               featureAddedDate.ToUniversalTime().ToString("o") + featureExpiryDate.ToUniversalTime().ToString("o"));
		}

		#endregion
		
		/// <summary>
		/// The string overload loads an XML key and the RSAParameters overload imports parameters;
		/// both end in the provider overload and dispose their provider afterwards.
		/// </summary>
		private static byte[] HashAndSignBytes(byte[] data, string key)
		{
			using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
			{
				RSA.FromXmlString(key);
				return HashAndSignBytes(data, RSA);
			}
		}

		private static byte[] HashAndSignBytes(byte[] data, RSAParameters key)
		{
			using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
			{
				RSA.ImportParameters(key);
				return HashAndSignBytes(data, RSA);
			}
		}

		private static byte[] HashAndSignBytes(byte[] data, RSACryptoServiceProvider rcsp)
		{
			// SignData hashes data with SHA-1 and signs the digest with PKCS#1 v1.5 padding.
			return rcsp.SignData(data, SHA1.Create());
		}

		private static bool VerifySignedHash(byte[] data, byte[] signature, string key)
		{
			using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
			{
				RSA.FromXmlString(key);
				return VerifySignedHash(data, signature, RSA); 
			}
		}

		private static bool VerifySignedHash(byte[] data, byte[] signature, RSAParameters key)
		{
			using (RSACryptoServiceProvider rcsp = new RSACryptoServiceProvider())
			{
				rcsp.ImportParameters(key);
				return VerifySignedHash(data, signature, rcsp);
			}
		}

		private static bool VerifySignedHash(byte[] data, byte[] signature, RSACryptoServiceProvider rcsp)
		{
			// Returns false, rather than throwing, when the signature does not match the data
			// under this key.
			return rcsp.VerifyData(data, SHA1.Create(), signature);
		}
	}
}
