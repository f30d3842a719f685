using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SoldaNex.Services
{
    /// <summary>
    /// This machine's fingerprint: the SHA-256 (hex) of the machine name, stable across launches.
    /// A device token is bound to it through its machine_fingerprint claim.
    /// </summary>
    public static class MachineIdentity
    {
        public static string GetMachineId()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
