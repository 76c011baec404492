/*
 * Encrypts a string under a passphrase and decrypts it back. It uses AES in CBC mode with PKCS7
 * padding and a 256-bit key derived by PBKDF2 (HMAC-SHA1). Encrypt draws a fresh random salt and
 * IV, and its Base64 output holds the 16-byte salt, then the 16-byte IV, then the cipher text.
 * Decrypt splits that layout apart and derives the same key again from the passphrase and the
 * stored salt. Both methods read the same constants, so changing any of them makes earlier output
 * unreadable.
 */
using System.Security.Cryptography;
using System.Text;

namespace Gardezo.Platform
{
	public static class StringCipher
	{
		private const int KEY_SIZE_BITS = 256;
		/// <summary>
		/// 32 bytes gives an AES-256 key; Decrypt also uses this value as the combined salt-plus-IV
		/// length (16 + 16).
		/// </summary>
		private const int KEY_SIZE_BYTES = KEY_SIZE_BITS / 8;
		/// <summary>
		///  bits
		/// </summary>
		private const int BLOCK_SIZE_BITS = 128;
		/// <summary>
		///  bytes
		/// </summary>
		private const int BLOCK_SIZE_BYTES = BLOCK_SIZE_BITS / 8;
		/// <summary>
		/// Encrypt and Decrypt must use the same count, or they derive different keys.
		/// </summary>
		private const int DERIVATION_ITERATIONS = 1000;

		public static string Encrypt(string plainText, string passPhrase)
		{
			// Salt and IV are generated randomly every time, but is pre-pended to encrypted cipher text
			// so that same Salt and IV values can be used when decrypting.  
			var saltStringBytes = GenerateRandomEntropy(BLOCK_SIZE_BYTES);
			var ivStringBytes = GenerateRandomEntropy(BLOCK_SIZE_BYTES);
			var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DERIVATION_ITERATIONS, HashAlgorithmName.SHA1))
			{
				// Only the key is derived; the IV is random and travels with the output.
				var keyBytes = password.GetBytes(KEY_SIZE_BYTES);
				using (var symmetricKey = Aes.Create())
				{
					symmetricKey.BlockSize = BLOCK_SIZE_BITS;
					symmetricKey.Mode = CipherMode.CBC;
					symmetricKey.Padding = PaddingMode.PKCS7;
					using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
					{
						using (var memoryStream = new MemoryStream())
						{
							using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
							{
								cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
								// Writes the last padded block: the output is the plain text
								// rounded up to the next multiple of 16, so 20 bytes give 32, 16
								// bytes give 32 and an empty string gives 16.
								cryptoStream.FlushFinalBlock();
								// For a 20-byte plain text this is 16 + 16 + 32 = 64 bytes, or 88
								// Base64 characters.
								var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
								memoryStream.Close();
								cryptoStream.Close();
								return Convert.ToBase64String(cipherTextBytes);
							}
						}
					}
				}
			}
		}

		/// <returns>Decrypted string</returns>
		public static string Decrypt(string cipherText, string passPhrase)
		{
			var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
			var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(BLOCK_SIZE_BYTES).ToArray();
			var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(BLOCK_SIZE_BYTES).Take(BLOCK_SIZE_BYTES).ToArray();
			// Skips the 32 bytes of salt and IV, leaving only the cipher text.
			var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(KEY_SIZE_BYTES).Take(cipherTextBytesWithSaltAndIv.Length - KEY_SIZE_BYTES).ToArray();
			using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DERIVATION_ITERATIONS, HashAlgorithmName.SHA1))
			{
				var keyBytes = password.GetBytes(KEY_SIZE_BYTES);
				using (var symmetricKey = Aes.Create())
				{
					symmetricKey.BlockSize = BLOCK_SIZE_BITS;
					symmetricKey.Mode = CipherMode.CBC;
					symmetricKey.Padding = PaddingMode.PKCS7;
					using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
					{
						using (var memoryStream = new MemoryStream(cipherTextBytes))
						{
							using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
							{
								// The plain text is never longer than the cipher text, so this
								// buffer always fits; decryptedByteCount records how much of it is
								// real once padding is stripped.
								var plainTextBytes = new byte[cipherTextBytes.Length];
								int decryptedByteCount = 0;
								int n = 0;
								// Read may return fewer bytes than asked, so it keeps reading
								// until it returns 0.
								while ((n = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
								{
									decryptedByteCount += n;
								}
								memoryStream.Close();
								cryptoStream.Close();
								return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Fills a new array of the given length from the cryptographic random generator; it
		/// supplies both the salt and the IV.
		/// </summary>
		private static byte[] GenerateRandomEntropy(UInt32 bytes)
		{
			var randomBytes = new byte[bytes];
			using (var rngCsp = RandomNumberGenerator.Create())
			{
				// Fill the array with a random value.
				rngCsp.GetBytes(randomBytes);
			}
			return randomBytes;
		}
	}
}
