// Stand-in for the outside Authentication library (credentials of the recovery OS's users). A credential is
// Base64(SHA-256(UTF-8 of the upper-case user name, a separator, the password and a salt)); the separator and
// salt are this stand-in's own.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Authentication
{
    public class AuthManager
    {
        private const string Separator = "<STUB_SEPARATOR>";
        private const string Salt = "<STUB_SALT>";

        public string GenerateSOSCredential(string name, string pwd)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant() + Separator + pwd + Salt)));
            }
        }

        /// <summary>True when credHash is the credential of user with password.</summary>
        public bool CheckUserCredential(string user, string credHash, string password)
        {
            return !string.IsNullOrEmpty(user) && credHash == GenerateSOSCredential(user, password);
        }
    }
}
