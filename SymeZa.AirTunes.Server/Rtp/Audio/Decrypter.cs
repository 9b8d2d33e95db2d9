/*
 * Decrypts audio payloads with Rijndael in CBC mode with no padding, using the default 128-bit
 * block. Only whole 16-byte blocks are decrypted; trailing bytes of a partial block are copied
 * through unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	internal class Decrypter
	{
		private Decrypter()
		{
			//non-instantiable class
		}

		public static byte[] Decrypt(byte[] data, byte[] Key, byte[] IV)
		{
			using (RijndaelManaged rijndael = new RijndaelManaged())
			{
				rijndael.Key		= Key;
				rijndael.IV			= IV;
				rijndael.Mode		= CipherMode.CBC;
				rijndael.Padding	= PaddingMode.None;

				using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
				{
					byte[] plainText = null;
					MemoryStream encryptedStream = null;
					CryptoStream csDecrypt = null;
					BinaryReader srDecrypt = null;

					// Rounds down to whole blocks. A 100-byte payload gives 96 decrypted bytes and
					// 4 left as they are.
					int numBytes	= (data.Length / 16) * 16;
					try
					{
						encryptedStream	= new MemoryStream(data, 0, numBytes);
						csDecrypt		= new CryptoStream(encryptedStream, decryptor, CryptoStreamMode.Read);
						srDecrypt		= new BinaryReader(csDecrypt);
						plainText		= srDecrypt.ReadBytes(numBytes);
					}
					finally
					{
						if (encryptedStream != null)
							encryptedStream.Close();
						if (csDecrypt != null)
							csDecrypt.Close();
						if (srDecrypt != null)
							srDecrypt.Close();
					}

					// An exact multiple of 16 needs no copy.
					if (plainText.Length == data.Length)
						return plainText;

					// The clone keeps the trailing plaintext bytes, and CopyTo overwrites the
					// front with the decrypted blocks.
					byte[] returnValue	= (byte[])data.Clone();
					plainText.CopyTo(returnValue, 0);
					return returnValue;
				}
			}
		}
	}
}
