/*
 * Encrypts and decrypts strings with TripleDES in ECB mode, keyed by the MD5 of a key string, and
 * derives a 64-bit hash of a string from SHA-256. Encrypt and Decrypt must use the same key
 * string. A null or empty key falls back to a built-in default, and the ciphertext travels as
 * Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VALSAFEN.SharedEverywhere
{
	public static class StringEncryption
	{
		private static readonly string DefaultKey = "IwHk8I4bsZPA20ABqleF3VQRD2BBYluC";

		public static string Encrypt(string toEncrypt, string key = null)
		{
			if (string.IsNullOrEmpty(key))
				key = DefaultKey;

			MD5Algorithm hasher = new MD5Algorithm();
			// The 16-byte MD5 digest serves as a two-part TripleDES key.
			byte[] keyArray = hasher.ComputeHash(Encoding.UTF8.GetBytes(key));

			using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
			{
				tdes.Key = keyArray;
				tdes.Mode = CipherMode.ECB;
				// PKCS7 always pads to whole 8-byte blocks, so a 5-byte UTF-8 text gives 8 bytes
				// of ciphertext and an 8-byte text gives 16. Under ECB, equal plaintext blocks
				// give equal ciphertext blocks.
				tdes.Padding = PaddingMode.PKCS7;

				using (ICryptoTransform cTransform = tdes.CreateEncryptor())
				{
					byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
					byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
					return Convert.ToBase64String(resultArray);
				}
			}
		}

		public static string Decrypt(string toDecrypt, string key = null)
		{
			if (string.IsNullOrEmpty(key))
				key = DefaultKey;

			// Empty ciphertext is treated as an empty plaintext rather than an error.
			if (string.IsNullOrEmpty(toDecrypt))
				return string.Empty;

			MD5Algorithm hasher = new MD5Algorithm();
			byte[] keyArray = hasher.ComputeHash(Encoding.UTF8.GetBytes(key));

			using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
			{
				tdes.Key = keyArray;
				tdes.Mode = CipherMode.ECB;
				tdes.Padding = PaddingMode.PKCS7;

				using (ICryptoTransform cTransform = tdes.CreateDecryptor())
				{
					byte[] toEncryptArray = Convert.FromBase64String(toDecrypt);
					byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
					return Encoding.UTF8.GetString(resultArray);
				}
			}
		}

		public static long GetInt64HashCode(string strText)
		{
			// Null or empty text yields 0. Other text always gives the same value on machines of
			// the same byte order, since the result depends only on the SHA-256 of its UTF-16
			// bytes.
			long Hasheds = 0;
			if (!String.IsNullOrEmpty(strText))
			{
				// Unicode Encode Covering all characterset
				byte[] byteContents = Encoding.Unicode.GetBytes(strText);
				SHA256 hash = new SHA256CryptoServiceProvider();
				byte[] hashText = hash.ComputeHash(byteContents);

				//32Byte hashText separate
				//hashCodeStart = 0~7  8Byte
				//hashCodeMedium = 8~15  8Byte
				//hashCodeEnd = 24~31  8Byte
				//and Fold
				long hashCodeStart = BitConverter.ToInt64(hashText, 0);
				long hashCodeMedium = BitConverter.ToInt64(hashText, 8);
				long hashCodeEnd = BitConverter.ToInt64(hashText, 24);
				Hasheds = hashCodeStart ^ hashCodeMedium ^ hashCodeEnd;
			}
			return Hasheds;
		}
	}
}
