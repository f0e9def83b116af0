/*
 * Holds one file's preview outcome and formats it as a list line that marks errors, unchanged
 * files and files with changes differently.
 */
namespace DicomTagTool
{
    class PreviewFile
    {
        public string Path;
        public string Name;
        public int Changes = -1;        // -1 = 不适用（清理扫描时）
        public string Error;

        public override string ToString()
        {
            if (Error != null) return "×  " + Name + "   (" + Error + ")";
            if (Changes < 0) return "    " + Name;
            if (Changes == 0) return "    " + Name + "   (无变更)";
            return "●  " + Name + "   (" + Changes + " 处变更)";
        }
    }
}
