using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace Gardezo.Platform
{
	public static class EncryptionUtils
	{
		public static string Encrypt(string clearText, string encryptionKey)
		{
			byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
			string encrypted = "";
			using (Aes encryptor = Aes.Create())
			{
				Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(encryptionKey, salt);
				encryptor.Key = pdb.GetBytes(32);
				encryptor.IV = pdb.GetBytes(16);
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
					{
						cs.Write(clearBytes, 0, clearBytes.Length);
						cs.Close();
					}
					encrypted = Convert.ToBase64String(ms.ToArray());
				}
			}
			return encrypted;
		}

		public static string Decrypt(string cipherText, string encryptionKey)
		{
			//Added replacement of " " with "+".
			//This is because if the string is transmitted as HTML, there is a chance that '+' will be replaced with ' '.
			//It is a simple work-around, not guaranteed to always work.
			string decrypted = "";
			cipherText = cipherText.Replace(" ", "+");
			byte[] cipherBytes = Convert.FromBase64String(cipherText);
			using (Aes encryptor = Aes.Create())
			{
				Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(encryptionKey, salt);
				encryptor.Key = pdb.GetBytes(32);
				encryptor.IV = pdb.GetBytes(16);
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cs.Write(cipherBytes, 0, cipherBytes.Length);
						cs.Close();
					}
					decrypted = Encoding.Unicode.GetString(ms.ToArray());
				}
			}
			return decrypted;
		}

		public static void AsymmetricEncrypt(XmlDocument Doc, string ElementToEncrypt, string EncryptionElementID, RSA Alg, string KeyName)
		{
			// Check the arguments.
			if (Doc == null)
				throw new ArgumentNullException("Doc");
			if (ElementToEncrypt == null)
				throw new ArgumentNullException("ElementToEncrypt");
			if (EncryptionElementID == null)
				throw new ArgumentNullException("EncryptionElementID");
			if (Alg == null)
				throw new ArgumentNullException("Alg");
			if (KeyName == null)
				throw new ArgumentNullException("KeyName");

			////////////////////////////////////////////////
			// Find the specified element in the XmlDocument
			// object and create a new XmlElemnt object.
			////////////////////////////////////////////////
			XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementToEncrypt)[0] as XmlElement;
			if (elementToEncrypt == null)
				throw new XmlException("The specified element was not found");

			////////////////////////////////////////////////
			// Replace the element from the
			// XmlDocument object with an EncryptedData element.
			////////////////////////////////////////////////
			RijndaelManaged rijndaelKey = null;
			try
			{
				rijndaelKey = new RijndaelManaged();
				rijndaelKey.KeySize = 256;
				EncryptedXml eXml = new EncryptedXml();
				byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, rijndaelKey, false);


				////////////////////////////////////////////////
				// Construct an EncryptedData object and populate
				// it with the desired encryption information.
				////////////////////////////////////////////////
				EncryptedData edElement = new EncryptedData();
				edElement.Type = EncryptedXml.XmlEncElementUrl;
				edElement.Id = EncryptionElementID;
				// Create an EncryptionMethod element so that the
				// receiver knows which algorithm to use for decryption.
				string encryptionMethod = EncryptedXml.XmlEncAES256Url;
				edElement.EncryptionMethod = new EncryptionMethod(encryptionMethod);

				////////////////////////////////////////////////
				// Encrypt the rijndael key and add it to
				// an EncryptedKey element.
				////////////////////////////////////////////////

				//  Create a new EncryptedKey element.
				EncryptedKey ek = new EncryptedKey();

				// Encrypt the rijndael key.
				// Use PKCS #1 v1.5 key encryption padding.
				byte[] encryptedKey = EncryptedXml.EncryptKey(rijndaelKey.Key, Alg, false);

				// Specify the encrypted rijndael key.
				ek.CipherData = new CipherData(encryptedKey);

				// Specify the encryption method used.
				ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

				// Add a Reference to the encrypted data.
				DataReference dataReference = new DataReference();
				dataReference.Uri = "#" + EncryptionElementID;
				ek.AddReference(dataReference);

				// Add the encrypted key to the
				// EncryptedData object.
				edElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(ek));

				// Create a new KeyInfoName element.
				KeyInfoName kn = new KeyInfoName();

				// Specify a name for the key.
				kn.Value = KeyName;

				ek.KeyInfo.AddClause(kn);

				////////////////////////////////////////////////
				// Add the encrypted data to the
				// EncryptedData object.
				////////////////////////////////////////////////

				edElement.CipherData.CipherValue = encryptedElement;

				// Replace the element in the original XmlDocument
				// object with the EncryptedData element.
				EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);
			}
			catch (Exception e)
			{
				// re-throw the exception.
				throw e;
			}
			finally
			{
				if (rijndaelKey != null)
					rijndaelKey.Clear();
			}
		}

		public static void AsymmetricDecrypt(XmlDocument Doc, RSA Alg, string KeyName)
		{
			// Check the arguments.
			if (Doc == null)
				throw new ArgumentNullException("Doc");
			if (Alg == null)
				throw new ArgumentNullException("Alg");
			if (KeyName == null)
				throw new ArgumentNullException("KeyName");

			////////////////////////////////////////////////
			// Create a new EncryptedXml object.
			////////////////////////////////////////////////
			EncryptedXml exml = new EncryptedXml(Doc);


			////////////////////////////////////////////////
			// Add a key-name mapping.
			// This method can only decrypt documents
			// that present the specified key name.
			////////////////////////////////////////////////
			exml.AddKeyNameMapping(KeyName, Alg);


			////////////////////////////////////////////////
			// Decrypt the element.
			////////////////////////////////////////////////
			exml.DecryptDocument();
		}

		/// <summary>
		/// Verifies that public and private keys match by encrypting & decrypting a test string
		/// </summary>
		/// <param name="privateKeyFile">The name of the file to open containing the private key text</param>
		/// <param name="modulus">The text of the modulus element of the RSA public key</param>
		/// <param name="exponent">The text of the exponent element of the RSA public key</param>
		/// <returns></returns>
		public static bool VerifyKey(string privateKeyFile, string modulus, string exponent)
		{
			bool result = false;

			// Create an XmlDocument containing the public key elements
			XmlDocument keysDocument = new XmlDocument();
			XmlElement rsaKeyValue = keysDocument.CreateElement("RSAKeyValue");
			keysDocument.AppendChild(rsaKeyValue);
			XmlElement publicKeyElement = keysDocument.CreateElement("Modulus");
			publicKeyElement.InnerText = modulus;
			rsaKeyValue.AppendChild(publicKeyElement);
			publicKeyElement = keysDocument.CreateElement("Exponent");
			publicKeyElement.InnerText = exponent;
			rsaKeyValue.AppendChild(publicKeyElement);

			// Load the private key from the .pkey file and add the elements to the XmlDocument cointaining the public key
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.PreserveWhitespace = true;
				doc.Load(privateKeyFile);
				foreach (XmlNode node in (doc.GetElementsByTagName("RSAKeyValue")[0] as XmlElement).ChildNodes)
				{
					XmlNode copiedNode = rsaKeyValue.OwnerDocument.ImportNode(node, true);
					rsaKeyValue.AppendChild(copiedNode);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to read private key file: {0}", e.Message);
			}

			string keyString;
			using (StringWriter sw = new StringWriter())
			{
				using (XmlWriter xw = XmlWriter.Create(sw))
				{
					keysDocument.WriteTo(xw);
					xw.Flush();
					keyString = sw.GetStringBuilder().ToString();
				}
			}

			RSACryptoServiceProvider Alg = new RSACryptoServiceProvider();
			try
			{
				Alg.FromXmlString(keyString);
			}
			catch(Exception e)
			{
				Console.WriteLine("Failed to verify key: {0}", e.Message);
				return result = false;
			}
			// Create a new XML document
			XmlDocument Doc = new XmlDocument();
			XmlElement elemRoot = Doc.CreateElement("TestDoc");
			// Create a test string and encrypt/decrypt it
			elemRoot.InnerText = "ABC123";
			Doc.AppendChild(elemRoot);
			AsymmetricEncrypt(Doc, "TestDoc", "EncryptedElement1", Alg, "rsaKey");
			AsymmetricDecrypt(Doc, Alg, "rsaKey");

			if (Doc.GetElementsByTagName("TestDoc")[0].InnerText == "ABC123")
				result = true;

			return result;
		}

		private static byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
	}
}
