/*
 * Reads and writes any XmlSerializer-compatible object as an XML file.
 */
using System.Xml.Serialization;

namespace ZalreLia.Infrastructure.Storage;

public class XmlManager
{
    /// <summary>
    /// The ref target is assigned only after a result of type T is deserialized, and a missing file
    /// or a mismatched type throws instead. DTDs are prohibited and no resolver is set, so external
    /// entities are never fetched.
    /// </summary>
    public static void Load<T>(string filename, ref T setting)
    {
        if (!File.Exists(filename))
        {
            throw new FileNotFoundException("設定ファイルが見つかりません。", filename);
        }

        var serializer = new XmlSerializer(typeof(T));
        var readerSettings = new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
        using (var xr = System.Xml.XmlReader.Create(fs, readerSettings))
        {
            var deserialized = serializer.Deserialize(xr);
            if (deserialized is T typed)
            {
                setting = typed;
            }
            else
            {
                throw new InvalidOperationException(
                    "逆シリアル化結果が型 " + typeof(T).FullName + " ではありません。");
            }
        }
    }

    public static void Save<T>(string filename, T setting)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(T));
        // FileMode.Create truncates an existing file before writing.
        using (var fs = new FileStream(filename, FileMode.Create))
        {
            serializer.Serialize(fs, setting);
        }
    }
}
