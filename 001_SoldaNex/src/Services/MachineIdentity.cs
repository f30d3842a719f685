using System;
using System.Text;

namespace SoldaNex.Services
{
    /// <summary>
    /// This machine's fingerprint: the SHA-256 (hex) of the machine name, stable across launches.
    /// A device token is bound to it through its machine_fingerprint claim.
    /// </summary>
    public static class MachineIdentity
    {
        public static string GetMachineId() => UpdateService.ComputeSha256Hex(Encoding.UTF8.GetBytes(Environment.MachineName));
    }
}
