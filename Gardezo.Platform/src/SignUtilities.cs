using System;
using System.IO;
using System.Security.Cryptography;

namespace Gardezo.Platform
{
    /// <summary>
    /// Static helpers that sign and verify a device serial number plus dates with RSA. The signer
    /// and the verifier must build the same ASCII byte string, or verification fails.
    /// </summary>
    public class SignUtilities
    {
        /// <summary>
        /// XML key-value form, as read by FromXmlString. It holds only a modulus and an exponent,
        /// so it can verify signatures but cannot create them.
        /// </summary>
        public static readonly string ProductionCalibrationPublicKey = "<RSAKeyValue><Modulus>sttKIIkjRS6qqAQta3GQQQBa2ADaXKCXPr004kZZCz1CEvP3XGubE+842lu4DDKaOR+1NlPfQ9h+8tBwBE3qWiO3e4SC6aozyJmEFfTARKckrvi7OvC4m8zkZ4TY7b8vcTuI3otECQGVYHLCzKCMaMmigm673Bw6tei+k3Q1hfU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static readonly DateTime IpaCalibrationDueSignatureCutoff = new DateTime(2021, 2, 3, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime IqaCalibrationDueSignatureCutoff = new DateTime(2020, 12, 3, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Generate a signature for the passed values using the specified key.
        /// </summary>
        /// <param name="serialNumber">The serial number of the device</param>
        /// <param name="calDate">The date of calibration</param>
        /// <param name="calDueDate">The date that calibration is due</param>
        /// <param name="privateKey">The private key to use in signature generation. This uses RSASSA over a SHA1 digest of the data.</param>
        /// <returns>Returns the base64 encoded signature.</returns>
        public static string GenerateCalibrationSignature(string serialNumber, DateTime calDate, DateTime calDueDate, string privateKey)
        {
            byte[] signData = HashAndSignBytes(GenerateCalibrationBytesToSign(serialNumber, calDate, calDueDate), privateKey);
            return Convert.ToBase64String(signData);
        }

        /// <summary>
        /// Verify a base64 encoded signature
        /// </summary>
        /// <param name="serialNumber">The serial number of the device</param>
        /// <param name="calDate">The date of calibration</param>
        /// <param name="calDueDate">The date that calibration is due</param>
        /// <param name="publicKey">The public key to use when verifying the signature. Signed data is assumed to be RSASSA over a SHA1 digest of the data.</param>
        /// <param name="signature">The signature to verify</param>
        /// <returns>Returns true if the signature matches the passed public key, false otherwise.</returns>
        public static bool VerifyCalibrationSignature(string serialNumber, DateTime calDate, DateTime calDueDate, string publicKey, string signature)
        {
            // A null signature would make Convert.FromBase64String throw, so it returns false
            // instead. Text that is not valid base64 still throws FormatException to the caller.
            if (string.IsNullOrEmpty(signature))
            {
                Console.WriteLine("Cannot verify calibration signature. Signature is null");
                return false;
            }

            return VerifySignedHash(GenerateCalibrationBytesToSign(serialNumber, calDate, calDueDate), Convert.FromBase64String(signature), publicKey);
        }

        public static string GenerateFeatureLockSignature(string serialNumber, string feature, DateTime featureAddedDate, DateTime featureExpiryDate, string privateKey)
        {
            var signData = HashAndSignBytes(GenerateFeatureBytesToSign(serialNumber, feature, featureAddedDate, featureExpiryDate), privateKey);
            return Convert.ToBase64String(signData);
        }

        public static bool VerifyFeatureLockSignature(string serialNumber, string feature, DateTime featureAddedDate, DateTime featureExpiryDate, string publicKey, string signature)
        {
            if (string.IsNullOrEmpty(signature))
            {
                Console.WriteLine("Cannot verify feature signature. Signature is null");
                return false;
            }

            return VerifySignedHash(GenerateFeatureBytesToSign(serialNumber, feature, featureAddedDate, featureExpiryDate), Convert.FromBase64String(signature), publicKey);
        }

        private static byte[] GenerateCalibrationBytesToSign(string serialNumber, DateTime calDate, DateTime calDueDate)
        {
            // ToUniversalTime treats an Unspecified value as local time, so the same value would
            // sign differently on machines in different time zones. Rejecting it keeps the due
            // date portable.
            if (calDueDate.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("Must specify calibration due date DateTime.Kind");
            // There is no separator between fields. The "o" format writes UTC as
            // yyyy-MM-ddTHH:mm:ss.fffffffZ, so every tick of both dates is part of the signed
            // text.
            return System.Text.Encoding.ASCII.GetBytes(serialNumber + calDate.ToUniversalTime().ToString("o") + calDueDate.ToUniversalTime().ToString("o"));
        }

        private static byte[] GenerateFeatureBytesToSign(string serialNumber, string feature, DateTime featureAddedDate, DateTime featureExpiryDate)
        {
            if (featureAddedDate.Kind == DateTimeKind.Unspecified || featureExpiryDate.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("Must specify DateTime.Kind");
            // Feature files store dates with the "u" format, which keeps only whole seconds.
            // Truncating here makes the bytes signed at write time match the bytes rebuilt from a
            // parsed file. Kind is kept so the UTC conversion below is unchanged.
            featureAddedDate = new DateTime(featureAddedDate.Year, featureAddedDate.Month, featureAddedDate.Day, featureAddedDate.Hour, featureAddedDate.Minute, featureAddedDate.Second, featureAddedDate.Kind);  // truncate msec, usec etc
            featureExpiryDate = new DateTime(featureExpiryDate.Year, featureExpiryDate.Month, featureExpiryDate.Day, featureExpiryDate.Hour, featureExpiryDate.Minute, featureExpiryDate.Second, featureExpiryDate.Kind);
            // The serial number and the feature name are joined with no delimiter, followed by
            // both dates in "o" format.
            return System.Text.Encoding.ASCII.GetBytes(serialNumber + feature + featureAddedDate.ToUniversalTime().ToString("o") + featureExpiryDate.ToUniversalTime().ToString("o"));
        }

        /// <summary>
        /// Hash and sign the passed data using the specified key.
        /// </summary>
        /// <param name="data">The data to hash and sign.</param>
        /// <param name="key">The private key to use in signature generation. This uses RSASSA over a SHA1 digest of the data.</param>
        /// <returns>Returns the signed RSA data</returns>
        private static byte[] HashAndSignBytes(byte[] data, string key)
        {
            // A new provider is loaded and disposed on each call, so no key state is kept between
            // calls.
            using (var RSAalg = new RSACryptoServiceProvider())
            {
                RSAalg.FromXmlString(key);

                return HashAndSignBytes(data, RSAalg);
            }
        }

        private static byte[] HashAndSignBytes(byte[] data, RSACryptoServiceProvider rcsp)
        {
            // The key must include the private parameters. With a public-only key, SignData throws
            // CryptographicException.
            return rcsp.SignData(data, SHA1.Create());
        }

        /// <summary>
        /// Verify a signed hash using the specified key.
        /// </summary>
        /// <param name="data">The data that is presumed to have been signed.</param>
        /// <param name="signature">The signature over the data.</param>
        /// <param name="key">The public key used to verify the signature. This uses RSASSA over a SHA1 digest of the data.</param>
        /// <returns>Returns true if the signature is valid, false otherwise</returns>
        private static bool VerifySignedHash(byte[] data, byte[] signature, string key)
        {
            using (var RSAalg = new RSACryptoServiceProvider())
            {
                RSAalg.FromXmlString(key);

                return VerifySignedHash(data, signature, RSAalg);
            }
        }


        /// <summary>
        /// Verify a signed hash using the specified key.
        /// </summary>
        /// <param name="data">The data that is presumed to have been signed.</param>
        /// <param name="signature">The signature over the data.</param>
        /// <param name="rcsp">The provider holding the public key used to verify the signature. This uses RSASSA over a SHA1 digest of the data.</param>
        /// <returns>Returns true if the signature is valid, false otherwise</returns>
        private static bool VerifySignedHash(byte[] data, byte[] signature, RSACryptoServiceProvider rcsp)
        {
            // A signature that does not match returns false rather than throwing.
            return rcsp.VerifyData(data, SHA1.Create(), signature);
        }
    }
}
