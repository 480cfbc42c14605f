using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

using utilities;

namespace Mailbox
{
    //
    //  The APIs are not supposed to be accessed/called outside the class.
    //
    internal class SecureCipher
    {
        //
        // variable definitions
        //
        private const string Salt = "<SALT_PLACEHOLDER>";

        const string User_Name_Password_Separator = "<SEPARATOR_PLACEHOLDER>";

        //
        // number of bits
        //
        const int KeySize = 256;

        //
        // number of bytes of the IV
        //
        const int MaxIVLength = 16;

        /// <summary>
        /// Byte length of a SHA-256 digest. Every concat buffer holds two digests, 64 bytes.
        /// </summary>
        const int SHA256Length = 32;

        //
        // security APIs depended on
        //
        // for encryption
        private ICryptoTransform _encryptor;

        // for decryption
        private ICryptoTransform _decryptor;

        //
        // seeds necessary for AES key and IV generation
        //
        // the caller provided seeds, string must be UTF8 format
        private string _seed1 = null;
        private string _seed2 = null;
        private string _seed3 = null;

        //
        // method definitions
        //

        // set crypto seeds for cipher
        public bool SetCryptoSeeds(string seed1, string seed2, string seed3) 
        {
            _seed1 = seed1;
            _seed2 = seed2;
            _seed3 = seed3;
            
            // initialize necessary data structures depended by AES encryption and decryption
            return Init();            
        }

        // encrypt and decrypt data
        // byte array encryption and decryption
        public byte[] EncryptData(byte[] data)
        {
            // Null or empty input is returned unchanged, not encrypted.
            if ((null == data) || (0 == data.Length))
            {
                return data;
            }

            byte[] encrytedData = null;
            try
            {
                // PKCS7 padding always adds bytes. Output is the input rounded up to the next
                // 16-byte multiple: 20 bytes become 32, and 16 bytes become 32.
                encrytedData = _encryptor.TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception e)
            {
                if (!Utils.IsReleaseBuild())
                {
                    utilities.Utils.Log.Debug(String.Format("-{0}-: failed to encrypt, exception raise up: {1}", this.GetType().Name, e.Message));
                }
                // On failure Fatal is logged and null returned. The exception text is logged only
                // outside release builds.
                Utils.Log.Fatal(String.Format("-{0}-: failed to encrypt, exception raise up", this.GetType().Name));
            }

            return encrytedData;
        }

        public byte[] DecryptData(byte[] data)
        {
            if ((null == data) || (0 == data.Length))
            {
                return data;
            }

            byte[] decrytedData = null;
            try
            {
                // Throws and yields null when the length is not a multiple of 16, or usually when
                // the padding does not check out, for example for data from other seeds.
                decrytedData = _decryptor.TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception e)
            {
                if (!Utils.IsReleaseBuild())
                {
                    utilities.Utils.Log.Debug(String.Format("-{0}-: failed to decrypt, exception raise up: {1}", this.GetType().Name, e.Message));
                }
                Utils.Log.Fatal(String.Format("-{0}-: failed to decrypt, exception raise up", this.GetType().Name));
            }

            return decrytedData;
        }

        /// <summary>
        /// The name is uppercased, so "bob" and "BOB" give the same credential. The password keeps
        /// its case, and null is hashed as empty. A blank name returns null.
        /// </summary>
        static public byte[] generateSosCredential(string name, string passwd)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string paswd = string.Empty;
            if (null != passwd)
            {
                paswd = passwd;
            }

            // name is not case-sensitive
            return utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(name.ToUpper() + User_Name_Password_Separator + paswd + Salt));
        }

        //
        // internal used methods
        //
        // generate the AES key and initlization vector and 
        // and create the AESCryptoServiceProvider object
        private bool Init()
        {
            // 1st convert the system seeds to fixed length   
            byte[] tempSeed1 = null;
            byte[] tempSeed2 = null;
            byte[] tempSeed3 = null;

            // Chain: each seed is hashed with a salt hash into t1..t3. Key = SHA-256(t1 || t2),
            // and IV = the first 16 bytes of SHA-256(t3 || t2). Changing any step or order changes
            // the key, and data already encrypted can no longer be read.
            if (false == _convertSeed(ref tempSeed1, ref tempSeed2, ref tempSeed3))
            {
                return false;
            }

            // 2nd generate the AES key and IV from the seeds
            byte[] key = _generateKey(tempSeed1, tempSeed2);
            if (null == key)
            {
                return false;
            }

            byte[] IV = _generateIV(tempSeed3, tempSeed2);
            if (null == IV)
            {
                return false;
            }


            // yeah, we finally get the AES providers
            RijndaelManaged AES = new RijndaelManaged();
            // 256 bits matches the 32-byte SHA-256 key. KeySize is set before Key.
            AES.KeySize = KeySize;
            AES.Key = key;
            AES.IV = IV;
            AES.Mode = CipherMode.CBC;
            AES.Padding = PaddingMode.PKCS7;

            _encryptor = AES.CreateEncryptor();
            _decryptor = AES.CreateDecryptor();

            AES.Dispose();

            return true;
        }

        // convert the system seeds to fixed length with hashing and salt, so
        // we will always get the seeds with correct data length
        private bool _convertSeed(ref byte[] tempseed1, ref byte[] tempseed2, ref byte[] tempseed3)
        {
            if ((null == _seed1) || (null == _seed2) || (null == _seed3))
            {
                return false;
            }
            
            byte[] hashSeed1 = utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(_seed1));
            byte[] hashSeed2 = utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(_seed2));
            byte[] hashSeed3 = utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(_seed3));

            byte[] hashSalt1 = utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(Salt));
            byte[] hashSalt2 = utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(Salt.ToLower()));  // try to make a little difference

            byte[] concatValue = new byte[(SHA256Length * 2)];

            // prepare to generate the first hash value
            hashSeed1.CopyTo(concatValue, 0);
            // concatValue is reused, but each step rewrites both 32-byte halves, so no bytes carry
            // over between steps.
            Array.Copy(hashSalt2, 0, concatValue, SHA256Length, SHA256Length);
            tempseed1 = utilities.SecureCipher.generateSHA256Hash(concatValue);

            // prepare to generate the second hash value
            hashSeed2.CopyTo(concatValue, 0);
            Array.Copy(hashSalt1, 0, concatValue, SHA256Length, SHA256Length);
            tempseed2 = utilities.SecureCipher.generateSHA256Hash(concatValue);

            // prepare to generate the third hash value
            hashSalt2.CopyTo(concatValue, 0);
            // For the third seed the order is reversed: salt hash first, seed hash second.
            Array.Copy(hashSeed3, 0, concatValue, SHA256Length, SHA256Length);
            tempseed3 = utilities.SecureCipher.generateSHA256Hash(concatValue);

            return true;
        }

        // generate the AES key 
        private byte[] _generateKey(byte[] seed1, byte[] seed2)
        {
            // This tests the stored string seeds, not the byte arguments. The bytes come from
            // _convertSeed, which has already succeeded.
            if((null == _seed1) || (null == _seed2))
            {
                return null;
            }

            byte[] concatValue = new byte[(SHA256Length * 2)];

            // prepare to generate the 3rd hash value
            seed1.CopyTo(concatValue, 0);
            Array.Copy(seed2, 0, concatValue, SHA256Length, SHA256Length);

            // and generate it
            return utilities.SecureCipher.generateSHA256Hash(concatValue);
        }

        // generate the IV       
        private byte[] _generateIV(byte[] seed1, byte[] seed2)
        {
            if ((null == _seed1) || (null == _seed2))
            {
                return null;
            }

            byte[] concatValue = new byte[(SHA256Length * 2)];

            // prepare to generate the 4th hash value
            seed1.CopyTo(concatValue, 0);
            Array.Copy(seed2, 0, concatValue, SHA256Length, SHA256Length);

            // and generate it
            byte[] hashValue = utilities.SecureCipher.generateSHA256Hash(concatValue);
            // 16 bytes is the AES block size, taken from the first half of the 32-byte hash.
            byte[] IV = new byte[MaxIVLength];

            // and save the first bytes
            Array.Copy(hashValue, 0, IV, 0, MaxIVLength);
            return IV;
        }

    }
}
