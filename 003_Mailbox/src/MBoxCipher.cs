/*
 * Wraps one process-wide SecureCipher for mailbox data. SetCryptoSeeds must run once to create the
 * singleton and a cipher built from three seeds; after that, GetInstance returns the object used
 * for byte and file encryption. Every use of the shared cipher runs under the same lock that
 * guards its creation, so concurrent callers are serialized. The file methods read a whole file
 * into memory, pass it through EncryptData or DecryptData, and write the result to the
 * destination. GenHDDSignature and generateSosCredential are static hash helpers that need no
 * seeds.
 */
using System;
using System.Text;


using SystemHelper;  // for the DiagDriverBridge

/*
 * description: This class is for encryption/decryption of data for mailbox feature.
 *              1. it's signleton pattern
 *              2. thread-safe with object synchronization 
 *              3. SetCryptoSeeds() must be called before any encryption/decryption operations
 */

namespace Mailbox
{
    public class MBoxCipher
    {
        //
        // variable definitions
        //
        private static object _syncRoot = new object();   // for synonchronize access

        // required for a singleton
        private static MBoxCipher _instance = null;

        // crypter APIs depended on, we use it like a dll
        private static SecureCipher _cipher = null;

        /// <summary>
        /// GenHDDSignature substitutes these fixed texts when the service tag or motherboard PPID
        /// query returns null or empty, so a hash is still produced.
        /// </summary>
        private const string DefaultTag = "SVCEMPTY";
        private const string DefaultMBID = "MBEMPTY";

        //
        // method definitions
        //
        // set crypto seeds for cipher
        public static bool SetCryptoSeeds(string seed1, string seed2, string seed3)
        {
            // Blank seeds are refused before the lock is taken, so they never create the
            // singleton.
            if (string.IsNullOrWhiteSpace(seed1) || string.IsNullOrWhiteSpace(seed2) || string.IsNullOrWhiteSpace(seed3))
            {
                return false;
            }

            bool success = false;

            lock (_syncRoot)
            {
                // Seeds can be set once per process. The singleton is created before SecureCipher
                // accepts the seeds, so after any first call, even one whose seeds fail, later
                // calls take the else branch, log, and return false.
                if (_instance == null)
                {
                    _instance = new MBoxCipher();
                    if (_cipher == null)
                    {
                        SecureCipher cipher = new SecureCipher();
                        if (cipher.SetCryptoSeeds(seed1, seed2, seed3))
                        {
                            // _cipher is assigned only after the seeds are accepted, so a failed
                            // setup leaves it null and later EncryptData calls log through its
                            // null check.
                            _cipher = cipher;
                            success = true;
                        }
                        else
                        {
                            utilities.Utils.Log.Fatal("cipher.SetCryptoSeeds failed!");
                        }
                    }
                    else
                    {
                        utilities.Utils.Log.Fatal("_cipher had been created, can't change seeds anymore!");
                    }
                }
                else
                {
                    utilities.Utils.Log.Fatal("_instance had been created, can't change seeds anymore!");
                }
            }

            return success;
        }

        public static byte[] generateSosCredential(string userName, string passwd)
        {
            // Needs no seeds. SecureCipher returns null for a blank user name and hashes the
            // upper-cased name with the password, so the name is case-insensitive.
            return SecureCipher.generateSosCredential(userName, passwd);
        }

        // constructor is private and will be called in a singleton way
        private MBoxCipher()
        {
        }

        // get the singleton instance
        public static MBoxCipher GetInstance()
        {
            // SetCryptoSeeds must be called first
            utilities.Utils.Log.FatalIf(_instance != null, "Coding miss. Should call MBoxCipher.SetCryptoSeeds() first!");

            // Returns null until SetCryptoSeeds has run.
            return _instance;
        }

        // encrypt and decrypt data, the following functions are thread-safe with s_synchronized too
        // byte array encryption and decryption
        public byte[] EncryptData(byte[] data)
        {
            // Null and empty input both return null rather than an empty array, so EncryptFile
            // reports an empty source file as a failure.
            if ((null == data) || (0 == data.Length))
            {
                utilities.Utils.Log.Debug("MBoxCipher.EncryptData data is null or empty");
                return null;
            }

            byte[] encrytedData = null;

            // The lock is held across the transform because the same encryptor object serves every
            // caller.
            lock (_syncRoot) 
            {
                SecureCipher cipher = _getCipher();
                if (null != cipher)
                {
                    encrytedData = cipher.EncryptData(data);
                }
                else
                {
                    utilities.Utils.Log.Fatal("MBoxCipher.EncryptData _getCipher() returns null");
                }
            }

            return encrytedData;
        }

        public byte[] DecryptData(byte[] data)
        {
            if ((null == data) || (0 == data.Length))
            {
                // Unlike EncryptData, empty input returns null without logging.
                return null;
            }

            byte[] decrytedData = null;

            lock (_syncRoot)
            {
                SecureCipher cipher = _getCipher();
                if (null != cipher)
                {
                    // Null comes back when no cipher is set, or when SecureCipher catches a
                    // transform failure such as bytes that are not valid ciphertext. Callers treat
                    // null as failure.
                    decrytedData = cipher.DecryptData(data);
                }
            }

            return decrytedData;
        }

        // file encryption and decryption
        public bool DecryptFile(string srcFile, string dstFile)
        {
            bool retValue = false;

            // A missing source returns false without touching dstFile.
            if (false == System.IO.File.Exists(srcFile))
            {
                return retValue;
            }

            System.IO.FileStream fileStream = null;
            try
            {
                // read the file
                fileStream = new System.IO.FileStream(srcFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                byte[] buf = new byte[fileStream.Length];
                fileStream.Read(buf, 0, buf.Length);
                // The source is read fully and closed before dstFile is opened, so srcFile and
                // dstFile may name the same file.
                fileStream.Close();
                fileStream = null;

                // decrypt
                byte[] decrytedData = GetInstance().DecryptData(buf);

                // re-write the file
                if (null != decrytedData)
                {
                    // An existing destination is deleted only when there is decrypted data to
                    // write; a failed decrypt leaves dstFile as it was.
                    if ( System.IO.File.Exists(dstFile) )
                    {
                        System.IO.File.Delete(dstFile);
                    }
                    fileStream = new System.IO.FileStream(dstFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                    fileStream.Write(decrytedData, 0, decrytedData.Length);
                }
                else
                {
                    utilities.Utils.Log.Warning("DecryptFile()  failed, file:" + srcFile);
                }

                if (null != fileStream)
                {
                    fileStream.Close();
                    fileStream = null;
                }
                // True only when data was written. An empty source file decrypts to null and
                // yields false.
                retValue = (null != decrytedData);
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error("DecryptFile() exceptions:" + e);
            }
            finally
            {
                // Closes a stream left open when an exception hits between open and close. Errors
                // from closing are logged so they do not escape the method.
                try
                {
                    if (null != fileStream)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                }
                catch (Exception e)
                {
		            utilities.Utils.Log.Error("close file error" + e);
                }
            }

            return retValue;
        }

        // used for encrypting a file
        public bool EncryptFile(string srcFile, string dstFile)
        {
            bool retValue = false;

            // Mirrors DecryptFile step for step, with EncryptData in place of DecryptData.
            if (false == System.IO.File.Exists(srcFile))
            {
                return retValue;
            }

            System.IO.FileStream fileStream = null;
            try
            {
                // read the file
                fileStream = new System.IO.FileStream(srcFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                byte[] buf = new byte[fileStream.Length];
                fileStream.Read(buf, 0, buf.Length);
                fileStream.Close();
                fileStream = null;

                // encrypt
                byte[] encrytedData = GetInstance().EncryptData(buf);

                // re-write the file
                if (null != encrytedData)
                {
                    if (System.IO.File.Exists(dstFile))
                    {
                        System.IO.File.Delete(dstFile);
                    }
                    fileStream = new System.IO.FileStream(dstFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                    fileStream.Write(encrytedData, 0, encrytedData.Length);
                }
                else
                {
                    utilities.Utils.Log.Warning("EncryptFile()  failed, file:" + srcFile);
                }

                if (null != fileStream)
                {
                    fileStream.Close();
                    fileStream = null;
                }
                // Example: a 0-byte source makes EncryptData return null, so a warning is logged,
                // dstFile is left alone and false is returned.
                retValue = (null != encrytedData);
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error("EncryptFile() exceptions:" + e);
            }
            finally
            {
                try
                {
                    if (null != fileStream)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                }
                catch (Exception e)
                {
		            utilities.Utils.Log.Error("close file error" + e);
                }
            }

            return retValue;
        }

        // signature for HDD device to BIOS/SMC and vice versa
        public static byte[] GenHDDSignature()
        {
            // query service tag
            string tag = DiagDriverBridge.Instance.GetServiceTag();
            // With neither tag nor PPID the hashed text is "svcempty:mbempty" after lower-casing;
            // with tag ABC1234 and no PPID it is "abc1234:mbempty".
            if (string.IsNullOrEmpty(tag))
            {
                tag = DefaultTag;
            }

            // query MBID
            string ppid = DiagDriverBridge.Instance.GetMotherboardPPID();
            if(string.IsNullOrEmpty(ppid))
            {
                ppid = DefaultMBID;
            }
            
            // concatenate values 
            string value = tag + ":" + ppid;

            // generate the SHA-256 hash code
            return utilities.SecureCipher.generateSHA256Hash(Encoding.UTF8.GetBytes(value.ToLower()));
        }
        
        // internal used
        private static SecureCipher _getCipher()
        {
            // SetCryptoSeeds must be called first
            utilities.Utils.Log.FatalIf(_cipher != null, "Coding miss. Should call MBoxCipher.SetCryptoSeeds() first!");

            // Returns null until SetCryptoSeeds has succeeded; EncryptData and DecryptData check
            // for that.
            return _cipher;
        }

    }
}
