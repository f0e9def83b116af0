/*
 * Holds one rule that pairs a tag with an action and a value, and converts actions to and from
 * their display labels.
 */
namespace DicomTagTool
{
    internal class TagRule
    {
        public uint Tag;
        public RuleAction Action;
        public string Value = "";

        /// <summary>
        /// Every action other than Blank, Delete and None, including Set, gets the modify label.
        /// </summary>
        public static string ActionName(RuleAction a)
        {
            switch (a)
            {
                case RuleAction.Blank:  return "清空";
                case RuleAction.Delete: return "删除";
                case RuleAction.None:   return "不操作";
                default:                return "修改";
            }
        }

        /// <summary>
        /// Unknown text, including an empty string, maps to Set; three different labels map to
        /// None.
        /// </summary>
        public static RuleAction ParseAction(string s)
        {
            switch (s)
            {
                case "清空": return RuleAction.Blank;
                case "删除": return RuleAction.Delete;
                case "不操作": case "跳过": case "保留": return RuleAction.None;
                default: return RuleAction.Set;
            }
        }
    }

}
