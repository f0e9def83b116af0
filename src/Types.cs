/*
 * Declares the actions a tag rule can take and the transfer syntax UIDs for the implicit,
 * explicit, deflated and big-endian encodings.
 */
namespace DicomTagTool
{
    internal enum RuleAction { Set, Blank, Delete, None, Insert }

    internal static class TS
    {
        public const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        public const string DeflatedExplicitVRLE = "1.2.840.10008.1.2.1.99";
        public const string ExplicitVRBigEndian = "1.2.840.10008.1.2.2";
    }
}
