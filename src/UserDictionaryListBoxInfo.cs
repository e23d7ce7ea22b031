/*
 * Holds one row of the user dictionary list as plain settable properties. It has no logic, so
 * every value is stored exactly as assigned.
 */
namespace ZalreLia
{
    public class UserDictionaryListBoxInfo
    {
        public int no { get; set; }
        public string word { get; set; }
        public string reading { get; set; }
        public bool enable { get; set; }
        public bool priority { get; set; }
        public string color { get; set; }
        public bool controlEnable { get; set; }
        public bool validEnable { get; set; }
        public bool isMarked { get; set; }
    }
}
