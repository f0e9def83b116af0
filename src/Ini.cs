/*
 * Keeps the tool's settings in a single INI file, looked up first beside the executable and then
 * under the common application-data folder. Get reads the first file found line by line, tracks
 * whether the current line sits inside the requested section, and returns the first matching key's
 * trimmed value. Set loads the same file, updates or appends each key through Put, and writes the
 * whole text back without a byte-order mark. If that write throws, Set tries again at the fallback
 * path. I/O errors come back as null or false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DicomTagTool
{
    // Tiny self-contained .ini reader/writer. Format per line:
    // ;comment / #comment / [Section] / Key=Value.
    // Lookups are case-insensitive on section and key.
    internal static class Ini
    {
        public const string FileName = "DicomTagTool.ini";

        // Next to the .exe (preferred: travels with the tool, easy to back up).
        public static string PrimaryPath()
        {
            return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), FileName);
        }
        // Fallback for when the install directory is not writable (Program Files without
        // admin, read-only flash drive, etc.).
        public static string FallbackPath()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DicomTagTool");
            return Path.Combine(d, FileName);
        }
        /// <summary>
        /// Returns the primary path if that file exists, else the fallback if it exists, else null.
        /// An exception from either probe is swallowed, so a bad path simply counts as missing.
        /// </summary>
        public static string ExistingPath()
        {
            try { if (File.Exists(PrimaryPath())) return PrimaryPath(); } catch { }
            try { if (File.Exists(FallbackPath())) return FallbackPath(); } catch { }
            return null;
        }

        public static string Get(string section, string key)
        {
            string p = ExistingPath();
            if (p == null) return null;
            string[] lines;
            try { lines = File.ReadAllLines(p, Encoding.UTF8); }
            catch { return null; }
            bool inSec = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                // Blank lines and lines starting with ';' or '#' are skipped before any section
                // test.
                if (t.Length == 0 || t[0] == ';' || t[0] == '#') continue;
                if (t[0] == '[' && t[t.Length - 1] == ']')
                {
                    // Every header line resets inSec, so a key is found only between the requested
                    // header and the next header; a repeated section further down is searched
                    // again.
                    inSec = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSec) continue;
                int eq = t.IndexOf('=');
                // eq <= 0 rejects lines without '=' and lines whose key part would be empty, such
                // as "=value".
                if (eq <= 0) continue;
                // Keys are compared and values returned trimmed, so "RegCode = 123 " yields "123";
                // the first match wins.
                if (string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(eq + 1).Trim();
            }
            return null;
        }

        // Sets several keys in one section and keeps every other line intact.
        public static bool Set(string section, string[] keys, string[] values, out string savedPath, out string err)
        {
            savedPath = null; err = null;
            string p = ExistingPath();
            // With no existing file, the new file is created beside the executable.
            if (p == null) p = PrimaryPath();
            List<string> lines = new List<string>();
            try { if (File.Exists(p)) lines.AddRange(File.ReadAllLines(p, Encoding.UTF8)); }
            catch { lines.Clear(); }
            // Keys and values are paired by index.
            for (int k = 0; k < keys.Length; k++) Put(lines, section, keys[k], values[k]);
            // Lines are rejoined with CRLF and end with a trailing newline.
            string text = string.Join("\r\n", lines.ToArray()) + "\r\n";
            UTF8Encoding noBom = new UTF8Encoding(false);
            try
            {
                File.WriteAllText(p, text, noBom);
                savedPath = p;
                return true;
            }
            catch (Exception e1)
            {
                // This message survives only if the fallback write also fails; a successful
                // fallback clears err.
                err = e1.Message;
            }
            // fall back to ProgramData when the install folder is read-only
            try
            {
                string fp = FallbackPath();
                // The per-machine folder may not exist yet, so it is created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(fp));
                File.WriteAllText(fp, text, noBom);
                savedPath = fp;
                err = null;
                return true;
            }
            catch (Exception e2)
            {
                err = e2.Message;
            }
            return false;
        }

        /// <summary>
        /// Edits the list in place: finds the first header naming the section (case-insensitive),
        /// treats the section as running to the next header or the end, and replaces the first line
        /// with the same key. Otherwise it inserts a new key=value line.
        /// </summary>
        private static void Put(List<string> lines, string section, string key, string value)
        {
            int secStart = -1, secEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.Length >= 2 && t[0] == '[' && t[t.Length - 1] == ']')
                {
                    bool ours = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    // Only the first matching header sets secStart; the next header of any name
                    // after it ends the section, so a later duplicate of the section is never
                    // edited.
                    if (secStart < 0 && ours) secStart = i;
                    else if (secStart >= 0) { secEnd = i; break; }
                }
            }
            if (secStart < 0)
            {
                // A missing section is appended at the end, after one blank separator unless the
                // last line is already blank. E.g. ["a=1"] becomes ["a=1", "", "[License]",
                // "key=value"].
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length != 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return;
            }
            for (int i = secStart + 1; i < secEnd; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0 || t[0] == ';' || t[0] == '#') continue;
                int eq = t.IndexOf('=');
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    // The rewritten line uses the caller's spelling of the key and drops the
                    // line's original spacing.
                    lines[i] = key + "=" + value;
                    return;
                }
            }
            // New keys go after the section's last non-blank line, so blank lines before the next
            // header stay below the insert. E.g. [S], x=1, "", [T]: secEnd is 3, ins steps back to
            // 2, giving [S], x=1, key=value, "", [T].
            int ins = secEnd;
            while (ins > secStart + 1 && lines[ins - 1].Trim().Length == 0) ins--;
            lines.Insert(ins, key + "=" + value);
        }
    }
}
