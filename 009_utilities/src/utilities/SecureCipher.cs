/*
 * Encrypts and decrypts strings and files with Rijndael using a 256-bit key, CBC mode and PKCS7
 * padding. The key and IV are derived deterministically from three seed strings and a fixed salt
 * by chained SHA-256 hashes. SetCryptoSeeds must succeed once before any encrypt or decrypt call,
 * because it builds the encryptor and decryptor that every later call reuses. Output is the
 * SHA-256 hash of the plaintext followed by the ciphertext, and decryption verifies that hash
 * before returning text. CommonCipher is a lazily created singleton whose constructor sets fixed
 * seeds.
 */
namespace utilities
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Linq;

    public class CommonCipher : SecureCipher
    {
        /// <summary>
        /// Created once in GetInstance; the field is checked again inside the lock so that two
        /// threads cannot both construct it.
        /// </summary>
        private static CommonCipher _instance;

        private CommonCipher()
        {
            SetCryptoSeeds("we", "are", "family");
        }

        public static CommonCipher GetInstance()
        {
            if (_instance == null)
            {
                // Uses SecureCipher's static lock, the same one held around hashing and the crypto
                // transforms.
                lock (SecureCipher._syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new CommonCipher();
                    }
                }
            }
            return _instance;
        }
    }

    public class SecureCipher
    {
        /// <summary>
        /// One static lock guards the shared SHA-256 object and every instance's transforms, so
        /// hashing, encryption and decryption across all instances run one at a time.
        /// </summary>
        internal static readonly object _syncRoot = new object();
        private const string Salt = "DELLSIGNER";
        private const int KeySize = 256;
        private const int MaxIVLength = 16;
        /// <summary>
        /// Byte length of a SHA-256 digest, and so also of the hash prefix in encrypted data.
        /// </summary>
        private const int SHA256Length = 32;
        /// <summary>
        /// A single hash object shared by all instances; its ComputeHash calls are serialized by
        /// _syncRoot.
        /// </summary>
        private static HashAlgorithm _iSHA = new SHA256CryptoServiceProvider();
        /// <summary>
        /// Built once by Init and reused for every call. SetCryptoSeeds refuses to run again once
        /// either exists, so the seeds cannot change after a successful setup.
        /// </summary>
        private ICryptoTransform _encryptor;
        private ICryptoTransform _decryptor;
        private string _seed1;
        private string _seed2;
        private string _seed3;

        public byte[] EncryptFile(string strFile)
        {
            byte[] bytEncryptedData = null;
            if (string.IsNullOrEmpty(strFile) || !File.Exists(strFile))
            {
                Utils.Log.Info("encrypt file not exist!");
                return bytEncryptedData;
            }
			// The file is read as text (UTF-8 unless a byte-order mark says otherwise) and
			// re-encoded as UTF-8 before encryption. A missing file gives null.
			using (StreamReader sr = new StreamReader(strFile))
			{
				string strFileData = sr.ReadToEnd();
				bytEncryptedData = EncryptDataString(strFileData);
			}
			return bytEncryptedData;
        }

        public string DecryptFile(string strFile)
        {
            string decryptedFileData = string.Empty;
            if (string.IsNullOrEmpty(strFile) || !File.Exists(strFile))
            {
                Utils.Log.Info("encrypt file not exist!");
                return decryptedFileData;
            }
            // Reads the whole file as raw bytes in the layout EncryptFile produces; a failed hash
            // check gives null, and a missing file gives an empty string.
            using (FileStream inStrem = new FileStream(strFile, FileMode.Open))
            {
                byte[] bytEncryptedData = new byte[inStrem.Length];
                inStrem.Read(bytEncryptedData, 0, (int)inStrem.Length);
                decryptedFileData = DecryptDataToString(bytEncryptedData);
           }
           return decryptedFileData;
        }

		/// <summary>
		/// Returns false without changing anything if a transform already exists. If Init fails,
		/// e.g. because a seed is null, both transforms stay null and a later call may try again.
		/// </summary>
		public bool SetCryptoSeeds(string seed1, string seed2, string seed3)
        {
            if (_encryptor != null || _decryptor != null)
            {
                return false;
            }
            _seed1 = seed1;
            _seed2 = seed2;
            _seed3 = seed3;
            return Init();
        }

        public byte[] EncryptDataString(string data)
        {
            if (data == null)
            {
                return null;
            }
            // Result layout: bytes 0–31 hold the SHA-256 of the UTF-8 plaintext and the ciphertext
            // follows. For example, a 5-byte string pads to one 16-byte block, giving 48 bytes. An
            // empty string gives only the 32-byte hash, which DecryptDataToString rejects as too
            // short.
            Byte[] baseBytData = Encoding.UTF8.GetBytes(data);
            Byte[] bytHash = generateSHA256Hash(baseBytData);
            Byte[] bytEncryptedData = EncryptData(baseBytData);
            Byte[] bytRetVal = null;
            if ((bytEncryptedData != null) && (bytHash != null))
            {
                bytRetVal = new Byte[bytEncryptedData.Length + bytHash.Length];
                Array.Copy(bytHash, bytRetVal, bytHash.Length);
                Array.Copy(bytEncryptedData, 0, bytRetVal, bytHash.Length, bytEncryptedData.Length);
            }
            return bytRetVal;
        }

        public string EncryptAndEncodeAsBase64(string data)
        {
            string strRet = null;
            byte[] bytEncrypted = this.EncryptDataString(data);
            if (bytEncrypted != null)
            {
                strRet = Convert.ToBase64String(bytEncrypted);
            }
            return strRet;
        }

        public string DecryptDataToString(byte[] bytData)
        {
            if (bytData == null)
            {
                return null;
            }
            // The data must be longer than the 32-byte hash prefix; anything equal or shorter
            // returns null.
            if (bytData.Length <= SHA256Length)
            {
                return null;
            }
            Byte[] bytHash = new Byte[SHA256Length];
            Array.Copy(bytData, bytHash, SHA256Length);
            Byte[] bytEncryptedData = new Byte[bytData.Length - SHA256Length];
            Array.Copy(bytData, SHA256Length, bytEncryptedData, 0, bytEncryptedData.Length);
            Byte[] bytPlainData = this.DecryptData(bytEncryptedData);
            if (bytPlainData == null)
            {
                return null;
            }
            Byte[] bytHashCheck = generateSHA256Hash(bytPlainData);
            // A mismatch between the stored hash and the hash of the decrypted bytes returns null
            // instead of text.
            if (!bytHash.SequenceEqual(bytHashCheck))
            {
                return null;
            }
            return System.Text.Encoding.UTF8.GetString(bytPlainData);
        }

        public string DecryptBase64EncodedData(string base64EncodedData)
        {
            string strRet = null;
            try
            {
                // Invalid Base64 throws FormatException and a null argument throws
                // ArgumentNullException; both are logged and null is returned.
                Byte[] bytData = Convert.FromBase64String(base64EncodedData);
                strRet = DecryptDataToString(bytData);
            }
            catch (Exception ex)
            {
                MBLog.Logger.Fatal("SecureCipher.DecryptBase64EncodedData failed with " + ex.ToString());
            }
            return strRet;
        }

        public byte[] EncryptData(byte[] data)
        {
            // Null or empty input is returned unchanged, without encryption.
            if (data == null || data.Length == 0)
            {
                return data;
            }
            Byte[] bytRet = null;
            try
            {
                lock (_syncRoot)
                {
                    // TransformFinalBlock processes the whole buffer, padding included, in one
                    // call; the lock guards the shared transform. Any exception is logged and
                    // gives null.
                    bytRet = _encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                MBLog.Logger.Fatal("SecureCipher.EncryptData failed with " + ex.ToString());
            }
            return bytRet;
        }

        public byte[] DecryptData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }
            Byte[] bytRet = null;
            try
            {
                lock (_syncRoot)
                {
                    // A wrong key or damaged data usually throws a padding CryptographicException
                    // here, which is logged and becomes null.
                    bytRet = _decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                MBLog.Logger.Fatal("SecureCipher.DecryptData failed with " + ex.ToString());
            }
            return bytRet;
        }

        /// <summary>
        /// Key = SHA-256(seed1' ‖ seed2'), 32 bytes for the 256-bit key; IV = the first 16 bytes of
        /// SHA-256(seed3' ‖ seed2'). The primed values come from _convertSeed.
        /// </summary>
        private bool Init()
        {
            byte[] bytSeed1 = null;
            byte[] bytSeed2 = null;
            byte[] bytSeed3 = null;
            if (!_convertSeed(ref bytSeed1, ref bytSeed2, ref bytSeed3))
            {
                return false;
            }
            byte[] bytKey = _generateKey(bytSeed1, bytSeed2);
            if (bytKey == null)
            {
                return false;
            }
            byte[] bytIV = _generateIV(bytSeed3, bytSeed2);
            if (bytIV == null)
            {
                return false;
            }
            RijndaelManaged rj = new RijndaelManaged();
            rj.KeySize = KeySize;
            rj.Key = bytKey;
            rj.IV = bytIV;
            rj.Mode = CipherMode.CBC;
            rj.Padding = PaddingMode.PKCS7;
            _encryptor = rj.CreateEncryptor();
            _decryptor = rj.CreateDecryptor();
            rj.Dispose();
            return true;
        }

        /// <summary>
        /// Hashes each seed and the salt (both as given and lower-cased), then joins pairs into 64
        /// bytes and hashes again: seed1' = H(H(seed1) ‖ H(lower salt)), seed2' = H(H(seed2) ‖
        /// H(salt)), seed3' = H(H(lower salt) ‖ H(seed3)). The order within each pair is part of
        /// the derivation; swapping it changes the key.
        /// </summary>
        private bool _convertSeed(ref byte[] tempseed1, ref byte[] tempseed2, ref byte[] tempseed3)
        {
            if (_seed1 == null || _seed2 == null || _seed3 == null)
            {
                return false;
            }
            Byte[] bytSeed1t1 = generateSHA256Hash(new System.Text.UTF8Encoding().GetBytes(_seed1));
            Byte[] bytSeed2t1 = generateSHA256Hash(new System.Text.UTF8Encoding().GetBytes(_seed2));
            Byte[] bytSeed3t1 = generateSHA256Hash(new System.Text.UTF8Encoding().GetBytes(_seed3));
            Byte[] bytSalt1t1 = generateSHA256Hash(new System.Text.UTF8Encoding().GetBytes(Salt));
            Byte[] bytSalt2t1 = generateSHA256Hash(new System.Text.UTF8Encoding().GetBytes(Salt.ToLower()));
            // One 64-byte buffer is reused for all three pairs; each step overwrites both halves
            // before hashing.
            Byte[] bytTemp1 = new Byte[SHA256Length * 2];
            bytSeed1t1.CopyTo(bytTemp1, 0);
            Array.Copy(bytSalt2t1, 0, bytTemp1, SHA256Length, SHA256Length);
            tempseed1 = generateSHA256Hash(bytTemp1);
            bytSeed2t1.CopyTo(bytTemp1, 0);
            Array.Copy(bytSalt1t1, 0, bytTemp1, SHA256Length, SHA256Length);
            tempseed2 = generateSHA256Hash(bytTemp1);

            bytSalt2t1.CopyTo(bytTemp1, 0);
            Array.Copy(bytSeed3t1, 0, bytTemp1, SHA256Length, SHA256Length);
            tempseed3 = generateSHA256Hash(bytTemp1);

            return true;
        }

        /// <summary>
        /// Returns a 32-byte digest, or null for null input; empty input still produces a digest.
        /// </summary>
        public static byte[] generateSHA256Hash(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            byte[] retValue = null;
            lock (_syncRoot)
            {
                retValue = _iSHA.ComputeHash(bytes);
            }
            return retValue;
        }

        private byte[] _generateKey(byte[] seed1, byte[] seed2)
        {
            // Checks the string seed fields rather than the byte arguments; after _convertSeed
            // succeeds, both fields are non-null.
            if (_seed1 == null || _seed2 == null)
            {
                return null;
            }
            byte[] bytTemp1 = new Byte[SHA256Length * 2];
            seed1.CopyTo(bytTemp1, 0);
            Array.Copy(seed2, 0, bytTemp1, SHA256Length, SHA256Length);
            return generateSHA256Hash(bytTemp1);
        }

        private byte[] _generateIV(byte[] seed1, byte[] seed2)
        {
            if (_seed1 == null || _seed2 == null)
            {
                return null;
            }
            byte[] bytTemp1 = new Byte[SHA256Length * 2];
            seed1.CopyTo(bytTemp1, 0);
            Array.Copy(seed2, 0, bytTemp1, SHA256Length, SHA256Length);
            Byte[] bytHash = generateSHA256Hash(bytTemp1);
            // Keeps only the first 16 bytes of the 32-byte digest, matching the 128-bit block size
            // that CBC needs for its IV.
            Byte[] IV = new Byte[MaxIVLength];
            Array.Copy(bytHash, 0, IV, 0, MaxIVLength);
            return IV;
        }
    }
}
