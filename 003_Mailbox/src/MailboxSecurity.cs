/*
 * Computes and checks payload signatures as a salted double MD5: the MD5 of the payload has the
 * salt appended and is hashed again. Validation is an exact, case-sensitive string comparison.
 */
using utilities;

namespace Mailbox
{
    class MailboxSecurity
    {
        const string _salt = "-SALT_PLACEHOLDER";
        public static bool IsValidSignature(byte[] payload, string signature)
        {
            if (GenerateSignature(payload) != signature) return false;

            return true;
        }

        public static string GenerateSignature(byte[] payload)
        {
            var retVal = Utils.GetMD5(payload) + _salt;
            retVal = Utils.GetMD5(System.Text.Encoding.Default.GetBytes(retVal));
            return retVal;
        }
    }
}
