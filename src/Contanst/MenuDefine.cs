/*
 * Maps each schema version's enum name to its menu label. Full and ObnoZa2019 share one label,
 * and the text is read once from Resources.
 */
using System.Collections.Generic;
using ZalreLia.Enumes;

namespace ZalreLia.Contanst
{
    public class MenuDefine
    {
        public static Dictionary<string, string> ItemMenu = new Dictionary<string, string>
        {
            { SchemaVersionEnum.Full.ToString(), Resources.MeetingList },
            { SchemaVersionEnum.Lite.ToString(), Resources.MeetingDetail },
            { SchemaVersionEnum.ObnoZa2019.ToString(), Resources.MeetingList },
        };
    }
}
