using System;
using System.IO;
using System.Security.Cryptography;

namespace SymeZa.AirTunes.Client.Utils
{
	/********************************************************************

		This is a super class simply to move
		the Cypto code out of the UI classes

	*********************************************************************/
    
	class Crypt
	{
		private Crypt() {}

		public static Byte[] Encrypt(Byte[] data, Byte[] Key, Byte[] IV)
		{
			using (RijndaelManaged rjndl = new RijndaelManaged())
			{
				rjndl.Key = Key;
				rjndl.IV = IV;
				rjndl.Mode = CipherMode.CBC;
				rjndl.Padding = PaddingMode.None;
                
				// round down to get only whole blocks
				using (ICryptoTransform cryptEncryptor = rjndl.CreateEncryptor())
				{
					MemoryStream memoryStream = null;
					CryptoStream cryptStream = null;
					BinaryReader binaryReader = null;

					Byte[] encryptedData = null;

					try
					{
						// With padding off, only whole 16-byte blocks can go through the cipher.
						// For example, 100 bytes gives 96 encrypted bytes and 4 trailing bytes.
						int numBytesToCrypt = (data.Length / 16) * 16;
						memoryStream = new MemoryStream(data, 0, numBytesToCrypt);
						cryptStream = new CryptoStream(memoryStream, cryptEncryptor, CryptoStreamMode.Read);
						binaryReader = new BinaryReader(cryptStream);
						encryptedData = binaryReader.ReadBytes(numBytesToCrypt);
					}
					finally
					{
						if (memoryStream != null)
						{
							memoryStream.Close();
						}
						if (cryptStream != null)
						{
							cryptStream.Close();
						}
						if (binaryReader != null)
						{
							binaryReader.Close();
						}
					}

					// copy back is now this doesn't really do anything (since these are references,
					//	but done for safety of any future code changes
					if (encryptedData.Length != data.Length)
					{
						Byte[] returnData = (Byte[])data.Clone();
						encryptedData.CopyTo(returnData, 0);
						return returnData;
					}
					else
					{
						return encryptedData;
					}
				}
			}
		}

		public static Byte[] Decrypt(Byte[] data, Byte[] Key, Byte[] IV)
		{
			using (RijndaelManaged rjndl = new RijndaelManaged())
			{
				rjndl.Key = Key;
				rjndl.IV = IV;
				rjndl.Mode = CipherMode.CBC;
				rjndl.Padding = PaddingMode.None;
                
				// round down to get only whole blocks
				using (ICryptoTransform cryptDecryptor = rjndl.CreateDecryptor())
				{
					MemoryStream memoryStream = null;
					CryptoStream cryptStream = null;
					BinaryReader binaryReader = null;

					Byte[] decryptedData = null;

					try
					{
						// This uses the same whole-block rule as Encrypt, so bytes past the last
						// 16-byte boundary come back as given.
						int numBytesToCrypt = (data.Length / 16) * 16;
						memoryStream = new MemoryStream(data, 0, numBytesToCrypt);
						cryptStream = new CryptoStream(memoryStream, cryptDecryptor, CryptoStreamMode.Read);
						binaryReader = new BinaryReader(cryptStream);
						decryptedData = binaryReader.ReadBytes(numBytesToCrypt);
					}
					finally
					{
						if (memoryStream != null)
						{
							memoryStream.Close();
						}
						if (cryptStream != null)
						{
							cryptStream.Close();
						}
						if (binaryReader != null)
						{
							binaryReader.Close();
						}
					}

					// copy back is now this doesn't really do anything (since these are references,
					//	but done for safety of any future code changes
					if (decryptedData.Length != data.Length)
					{
						Byte[] returnData = (Byte[])data.Clone();
						decryptedData.CopyTo(returnData, 0);
						return returnData;
					}
					else
					{
						return decryptedData;
					}
				}
			}
		}
	}
}
