/*
 * Fetches the raw SMBIOS table from firmware, walks its structures to the System Information
 * entry, and formats that entry's 16-byte UUID as hyphenated uppercase hex. The first call returns
 * the needed size, and the second fills a buffer of exactly that size. Every size, bounds or
 * format failure returns null, and any exception is swallowed.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace DicomTagTool
{
    // Reads the SMBIOS/DMI System Information UUID through the Win32 API
    // GetSystemFirmwareTable(RSMB), without WMI.
    internal static class Smbios
    {
        private const uint RSMB = 0x52534D42;   // 'RSMB'

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature,
                                                          uint firmwareTableID,
                                                          byte[] pFirmwareTableBuffer,
                                                          uint bufferSize);

        // Returns the system UUID as "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX" (uppercase),
        // or null if SMBIOS is unavailable. Never throws.
        public static string ReadSmbiosUuid()
        {
            try
            {
                uint need = GetSystemFirmwareTable(RSMB, 0, null, 0);
                // Sizes of zero or over 4 MB are rejected before allocating.
                if (need == 0 || need > 4 * 1024 * 1024) return null;
                byte[] rsm = new byte[need];
                if (GetSystemFirmwareTable(RSMB, 0, rsm, need) != need) return null;
                if (rsm.Length < 8) return null;
                // The buffer begins with an 8-byte header holding the version at offsets 1 and 2
                // and the table length at offset 4; structures start at offset 8.
                byte major = rsm[1], minor = rsm[2];
                int len = BitConverter.ToInt32(rsm, 4);
                int end = rsm.Length;
                // The declared length narrows the scan only when it fits inside the buffer.
                if (len > 0 && 8 + len < end) end = 8 + len;
                int p = 8;
                while (p + 4 <= end)
                {
                    byte type = rsm[p];
                    byte flen = rsm[p + 1];
                    // Each structure starts with a 4-byte header: type at byte 0, formatted-area
                    // length at byte 1.
                    if (flen < 4 || type == 127) break;                 // malformed or end-of-table
                    // Type 1 needs at least 24 formatted bytes because its UUID occupies offsets 8
                    // to 23.
                    if (type == 1 && flen >= 24 && p + 24 <= end)
                        return FormatUuid(rsm, p + 8, major, minor);    // System Information -> UUID
                    int start = p + flen;
                    // skip the double-null terminated string set
                    while (start + 1 < end && !(rsm[start] == 0 && rsm[start + 1] == 0)) start++;
                    p = start + 2;
                }
            }
            catch { }
            return null;
        }

        private static string FormatUuid(byte[] b, int o, byte major, byte minor)
        {
            // All-zero and all-FF UUIDs count as unset and yield null, so SystemId falls back to
            // the next source.
            bool allZero = true, allOnes = true;
            for (int i = 0; i < 16; i++)
            {
                if (b[o + i] != 0x00) allZero = false;
                if (b[o + i] != 0xFF) allOnes = false;
            }
            if (allZero || allOnes) return null;
            byte[] u = new byte[16];
            Array.Copy(b, o, u, 0, 16);
            // SMBIOS 2.6+ stores the first three UUID fields little-endian; display big-endian.
            if (major > 2 || (major == 2 && minor >= 6))
            {
                Swap(u, 0, 3); Swap(u, 1, 2);     // time-low
                Swap(u, 4, 5);                    // time-mid
                Swap(u, 6, 7);                    // time-high
            }
            StringBuilder sb = new StringBuilder(36);
            for (int i = 0; i < 16; i++)
            {
                // Hyphens before bytes 4, 6, 8 and 10 give the 8-4-4-4-12 layout.
                if (i == 4 || i == 6 || i == 8 || i == 10) sb.Append('-');
                sb.Append(u[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void Swap(byte[] a, int i, int j) { byte t = a[i]; a[i] = a[j]; a[j] = t; }
    }
}
