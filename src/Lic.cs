/*
 * Derives an eight-digit machine code from a system identifier and checks an eight-digit
 * registration code computed from it. Accepted codes are stored in the License section of the INI
 * file. MachineCode hashes SystemId once and caches the result. IsRegistered compares the stored
 * RegCode with RegCodeFor(MachineCode), and Save writes the machine code, the normalized code and
 * a timestamp through Ini.Set.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DicomTagTool
{
    // Machine-bound offline license. The machine code is a salted hash of a stable
    // system id, so the same hardware always shows the same code.
    internal static class Lic
    {
        public const string Section = "License";
        private const uint Salt = 0x4A535958;

        private static string _machineCode;
        /// <summary>
        /// Computed on first access and cached, so the SMBIOS, registry and host-name lookups run
        /// once per process.
        /// </summary>
        public static string MachineCode { get { if (_machineCode == null) _machineCode = DeriveMachineCode(SystemId()); return _machineCode; } }

        // Prefers the SMBIOS System UUID, then the registry MachineGuid, then the host name.
        public static string SystemId()
        {
            string uuid = Smbios.ReadSmbiosUuid();
            // The prefix keeps identical strings from different sources from producing the same
            // code.
            if (!string.IsNullOrEmpty(uuid)) return "SMBIOS:" + uuid.ToUpperInvariant();
            string mg = MachineGuid();
            if (!string.IsNullOrEmpty(mg)) return "MGUID:" + mg.ToUpperInvariant();
            return "HOST:" + Environment.MachineName.ToUpperInvariant();
        }

        // Reads the registry MachineGuid from the 64-bit registry view.
        private static string MachineGuid()
        {
            try
            {
                // The 64-bit view reads the same key whether the process runs as 32-bit or 64-bit.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (k != null)
                        {
                            object v = k.GetValue("MachineGuid");
                            if (v != null) return v.ToString().Trim();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        public static string DeriveMachineCode(string systemId)
        {
            byte[] seed;
            using (SHA1 sha = SHA1.Create()) { seed = sha.ComputeHash(Encoding.UTF8.GetBytes("DicomTagTool|" + systemId)); }
            // The first four SHA-1 bytes are read big-endian into a uint.
            uint pick = ((uint)seed[0] << 24) | ((uint)seed[1] << 16) | ((uint)seed[2] << 8) | seed[3];
            // pick % 90000000 plus 10000000 falls in 10000000–99999999, so the code always has
            // exactly eight digits.
            return (10000000u + (pick % 90000000u)).ToString(CultureInfo.InvariantCulture);
        }
        public static string RegCodeFor(string machineCode)
        {
            uint x;
            // NumberStyles.None accepts digits only, with no sign or whitespace; anything else, or
            // a value above uint.MaxValue, returns null and so never validates.
            if (!uint.TryParse(machineCode, NumberStyles.None, CultureInfo.InvariantCulture, out x)) return null;
            uint v = x ^ Salt;
            v *= 0x9E3779B1; v ^= v >> 15; v *= 0x85EBCA77; v ^= v >> 13; v *= 0xC2B2AE3D; v ^= v >> 16;
            // Maps the mixed value into the same eight-digit range as the machine code.
            return (10000000u + (v % 90000000u)).ToString(CultureInfo.InvariantCulture);
        }
        public static string Normalize(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(8);
            // Keeps only ASCII digits, so "1234-5678" and " 12345678 " both become "12345678".
            foreach (char c in s) { if (c >= '0' && c <= '9') sb.Append(c); }
            return sb.ToString();
        }
        public static bool IsValid(string machineCode, string regCode)
        {
            string expect = RegCodeFor(machineCode);
            // A null or digit-free regCode normalizes to "", which can never equal an eight-digit
            // expected code.
            return expect != null && expect == Normalize(regCode);
        }
        public static bool IsRegistered()
        {
            return IsValid(MachineCode, Ini.Get(Section, "RegCode"));
        }
        public static bool Save(string machineCode, string regCode, out string savedPath, out string err)
        {
            return Ini.Set(Section,
                new string[] { "MachineCode", "RegCode", "RegDate" },
                new string[] { machineCode, Normalize(regCode),
                               DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                out savedPath, out err);
        }
    }
}
