// Stand-in for Chilkat's Crypt2, which no package registry here serves. It holds only the members
// that Program.2.cs calls. HashFileENC hashes for real through System.Security.Cryptography and
// returns base64; UnlockComponent, Chilkat's licence check, always refuses.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Chilkat
{
    public class Crypt2
    {
        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// Name of the algorithm HashFileENC uses, such as "md5".
        /// </summary>
        public string HashAlgorithm { get; set; }

        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "This stand-in holds no licence and cannot be unlocked.";
            return false;
        }

        public string HashFileENC(string path)
        {
            using (var algorithm = (System.Security.Cryptography.HashAlgorithm)CryptoConfig.CreateFromName(HashAlgorithm))
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToBase64String(algorithm.ComputeHash(stream));
            }
        }
    }
}
