/*
 * Encrypts and decrypts with DES, using one static key and IV shared by every call. The string
 * overloads turn text into UTF-16 bytes and carry the cipher bytes as Base64, so Decrypt(string)
 * accepts the output of Encrypt(string). Each byte overload writes its input through a
 * CryptoStream into a MemoryStream and returns the buffered bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelnoVik
{
	/// <summary>
	/// Symmetric encryption of strings and byte arrays.
	/// </summary>
	public class Security
	{
		private static byte[]	key;
		private static byte[]	IV;

		static Security()
		{
			// placeholder values
			key = new byte[] { 0x46, 0x2B, 0x73, 0x34, 0x64, 0x11, 0x0E, 0x79 };
			IV = new byte[] { 0x49, 0x56, 0x5F, 0x48, 0x45, 0x52, 0x45, 0x21 };
		}

		public Security()
		{
		}

		public static string Decrypt(string data)
		{
			byte[] encryptedBytes = Convert.FromBase64String(data);
			byte[] decryptedBytes = Decrypt(encryptedBytes);
			UnicodeEncoding encoding = new UnicodeEncoding();

			return encoding.GetString(decryptedBytes);
		}

		public static byte[] Decrypt(byte[] encryptedBytes)
		{
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			MemoryStream memStream = new MemoryStream();
			CryptoStream cryptStream = new CryptoStream(memStream, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);

			cryptStream.Write(encryptedBytes, 0, encryptedBytes.Length);
			// Here the padding of the final block is checked and removed. Input that is not valid
			// cipher text for this key throws a CryptographicException.
			cryptStream.FlushFinalBlock();

			return memStream.ToArray();
		}

		public static string Encrypt(string data)
		{
			UnicodeEncoding encoding = new UnicodeEncoding();
			byte[] encryptedBytes = Encrypt(encoding.GetBytes(data));

			return Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);
		}

		public static byte[] Encrypt(byte[] dataToEncrypt)
		{
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			MemoryStream memStream = new MemoryStream();
			CryptoStream cryptStream = new CryptoStream(memStream, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);

			cryptStream.Write(dataToEncrypt, 0, dataToEncrypt.Length);
			// FlushFinalBlock pads the last block. A 10-char string gives 20 bytes, which are
			// padded to 24, and Base64 turns those into 32 chars.
			cryptStream.FlushFinalBlock();

			return memStream.ToArray();
		}
	}
}
