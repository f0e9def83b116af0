/*
 * Holds one dictionary entry; DisplayName shows the Chinese name, or the keyword when that name is
 * null or empty.
 */
namespace DicomTagTool
{
    internal class DictEntry
    {
        public string Keyword;
        public string VR;
        public string ChineseName;

        public string DisplayName
        {
            get { return string.IsNullOrEmpty(ChineseName) ? Keyword : ChineseName; }
        }
    }
}
