using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FMUController
{
	public class EncryptionUtility
	{
		private readonly string sDefaultPassword = "<ENCRYPTION_PASSWORD>";

		public EncryptionUtility()
		{
		}

		private byte[] GetRandomSaltValue(int size)
		{
			var buff = new byte[size];
			//RNGCryptoServiceProvider is an implementation of a random number generator
			using (var rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(buff);
			}
			return buff;
		}

		//Create key of (size / 8) bytes
		private byte[] CreateKey(int size)
		{
			return (new Rfc2898DeriveBytes(sDefaultPassword, GetRandomSaltValue(size), 1000).GetBytes(size >> 3));
		}

		// encryptData returns an empty array if length is zero and no encryption done.
		public byte[] AES_Encryption(string data)
		{
			if (data.Length == 0)
			{
				return (new byte[0]);
			}

			//Default return zero length byte.
			byte[] encryptData = new byte[0];

			try
			{
				using (AesCryptoServiceProvider aesCryptoProvider = new AesCryptoServiceProvider())
				{
					aesCryptoProvider.IV = CreateKey(aesCryptoProvider.BlockSize);
					aesCryptoProvider.Key = CreateKey(aesCryptoProvider.KeySize);
					aesCryptoProvider.Mode = CipherMode.CBC; //Default is already CBC.
					aesCryptoProvider.Padding = PaddingMode.PKCS7;  //Default is already PKCS7.

					using (MemoryStream encryptionStream = new MemoryStream(data.Length))
					{
						//Write IV and key to stream since needed for decryption
						encryptionStream.Write(aesCryptoProvider.IV, 0, (aesCryptoProvider.BlockSize >> 3));
						encryptionStream.Write(aesCryptoProvider.Key, 0, (aesCryptoProvider.KeySize >> 3));

						using (ICryptoTransform cryptoTransform = aesCryptoProvider.CreateEncryptor(aesCryptoProvider.Key, aesCryptoProvider.IV))
						{
							// Hint: CryptoStream.Write() can throw NotSupportedException for CryptoStreamMode.Write stream mode.
							// But encryptionStream is set to write, so no need to check inside condition
							// Now if we double enter here we should throw inner exception, since its not allowed to write multiple time on same stream.
							// Or CryptoStream is finished, still then throw inner exception due write on non write stream.
							//https://msdn.microsoft.com/en-us/library/system.security.cryptography.cryptostream.write%28v=vs.110%29.aspx
							using (CryptoStream cryptoStream = new CryptoStream(encryptionStream, cryptoTransform, CryptoStreamMode.Write))
							{
								// UTF8 encoding without BOM, if we have multiple script to encrypt, we can reduce less content string from encryptData.
								byte[] dataBytes = new UTF8Encoding(false).GetBytes(data);
								cryptoStream.Write(dataBytes, 0, dataBytes.Length);
								cryptoStream.FlushFinalBlock();
								cryptoStream.Close();
							}
						}
						encryptData = encryptionStream.ToArray();
					}
				}
			}
			catch (Exception )
			{
				return (encryptData);
			}

			return (encryptData);
		}

		// decryptData return null if there are error on reading.
		public string AES_Decryption(byte[] encryptData)
		{
			if (encryptData == null || encryptData.Length == 0)
			{
				return null;
			}

			byte[] decryptData = new byte[encryptData.Length];

			using (AesCryptoServiceProvider aesCryptoProvider = new AesCryptoServiceProvider())
			{
				aesCryptoProvider.Mode = CipherMode.CBC;
				aesCryptoProvider.Padding = PaddingMode.PKCS7;

				using (MemoryStream decryptionStream = new MemoryStream(encryptData))
				{
					byte[] iv = new byte[16];
					decryptionStream.Read(iv, 0, (16));
					byte[] key = new byte[32];
					decryptionStream.Read(key, 0, (32));
					aesCryptoProvider.Key = key;

					try
					{
						using (ICryptoTransform cryptoTransform = aesCryptoProvider.CreateDecryptor(
							   aesCryptoProvider.Key, iv))
						{
							using (CryptoStream cryptoStream = new CryptoStream(decryptionStream, cryptoTransform, CryptoStreamMode.Read))
							{
								int offset = 0, read;
								while ((read = cryptoStream.Read(decryptData, offset, decryptData.Length - offset)) > 0)
								{
									offset += read;
								}
							}
						}
					}
					// when crypto stream faces error on decryption (due modification) we are expecting  exception.
					catch (Exception )
					{
						// if there are error on decryption return str as null to identify typical decryption issue.
						return null;
					}
				}
			}
			// unused trailing bytes of decryptData are zero, no need to return them.
			return new UTF8Encoding(false).GetString(decryptData).Trim('\0');
		}

	}
}
