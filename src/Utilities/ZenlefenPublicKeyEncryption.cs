using System.Security.Cryptography;

namespace Zenlefen.Utilities {
	public class ZenlefenPublicKeyEncryption {
		
		public const int KEY_SIZE = 2048;
		
		// Check the useMachineKeyStore variable and the permissions on the key store directory.
		//  C:\Documents and Settings\All Users\Application Data\Microsoft\Crypto\RSA\MachineKeys
		//

		public static void GenerateKeyPairs(out byte[] publicAndPrivateKeys, out byte[] publicKey) {

			
			RSACryptoServiceProvider.UseMachineKeyStore = true;
			RSACryptoServiceProvider rsaPair = new RSACryptoServiceProvider(KEY_SIZE);
			
			// Export  data
			publicAndPrivateKeys          = rsaPair.ExportCspBlob(true);
			publicKey   = rsaPair.ExportCspBlob(false);

			// Destroy rsaPair key container
			rsaPair.Clear();
		}

		// Construct an encryption provider for digital signatures with the given byte[] data as one or the other
		// of the Public/Private key pairs
		//
		RSACryptoServiceProvider Crypto;
		public ZenlefenPublicKeyEncryption(byte[] keyInfo) {

			RSACryptoServiceProvider.UseMachineKeyStore = true;
			Crypto = new RSACryptoServiceProvider();
			Crypto.ImportCspBlob(keyInfo);
			
		}

		public void Destroy() {
			try {
				if (Crypto != null) {
					Crypto.Clear();
					Crypto = null;
				}
			} catch {}
		}

		~ZenlefenPublicKeyEncryption() {
			Destroy();
		}

		public byte[] Sign(byte[] data) {
			return Crypto.SignData(data, new SHA1CryptoServiceProvider());
		}
		
		public bool Verify(byte[] data, byte[] signature) {
			return Crypto.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
		}
		public byte[] Encrypt(byte[] data) {
			return Crypto.Encrypt(data, false);
		}
		public byte[] Decrypt(byte[] data) {
			return Crypto.Decrypt(data, false);
		}

	}
}
