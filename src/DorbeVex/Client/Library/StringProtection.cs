/*
 * Wraps Windows DPAPI (ProtectedData) to turn a string into Base64 text and back, using the Scope
 * set at construction and optional entropy. Protect encodes the text as UTF-8, protects it and
 * Base64-encodes the result; Unprotect reverses those steps. Both sides must use the same scope
 * and the same entropy string, or unprotecting fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DorbeVex.Client.Library
{
	internal class StringProtection
	{
		#region Static fields and properties

		/// <summary>
		/// Used whenever the caller passes a null or empty key, so null and "" give the same
		/// entropy and interchangeable results.
		/// </summary>
		private static readonly byte[] DefaultOptionalEntropyKey = Convert.FromBase64String("n8UqlF9SvmJXfZDh8UbRNQ==");

		#endregion

		#region Constructors

		public StringProtection(DataProtectionScope scope)
		{
			Scope = scope;
		}

		#endregion

		#region Public properties

		public DataProtectionScope Scope { get; set; }

		#endregion

		#region Public methods

		public string Protect(string data, string optionalEntropyKey = null)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			var bytesData = Encoding.UTF8.GetBytes(data);
			var optionalEntropyBytes = string.IsNullOrEmpty(optionalEntropyKey)
				? DefaultOptionalEntropyKey
				: Encoding.UTF8.GetBytes(optionalEntropyKey);

			try
			{
				var bytesDataProtected = ProtectedData.Protect(bytesData, optionalEntropyBytes, Scope);
				return Convert.ToBase64String(bytesDataProtected);
			}
			catch (Exception ex)
			{
				throw new CryptographicException("Cannot protect data", ex);
			}
		}

		public string Unprotect(string dataProtected, string optionalEntropyKey = null)
		{
			// Protect throws on null, but here blank input yields null rather than an error.
			if (string.IsNullOrWhiteSpace(dataProtected))
			{
				return null;
			}

			// Malformed Base64 throws FormatException here, outside the try, so it is not wrapped
			// as a CryptographicException.
			var bytesDataProtected = Convert.FromBase64String(dataProtected);
			var optionalEntropyBytes = string.IsNullOrEmpty(optionalEntropyKey)
				? DefaultOptionalEntropyKey
				: Encoding.UTF8.GetBytes(optionalEntropyKey);

			try
			{
				var bytesPlainData = ProtectedData.Unprotect(bytesDataProtected, optionalEntropyBytes, Scope);
				return Encoding.UTF8.GetString(bytesPlainData);
			}
			catch (Exception ex)
			{
				throw new CryptographicException("Cannot unprotect data", ex);
			}
		}

		#endregion
	}
}
