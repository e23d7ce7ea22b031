/*
 * A property list that can be read, changed and written back: the user dictionary's .plist form.
 * It reads the top-level dict through PropertyList and turns each value into plain objects (a
 * nested dict becomes a Dictionary<string, object>, an array a List<object>). Values assigned
 * through the indexer may be dictionaries, lists, strings, numbers, booleans or any object whose
 * public properties become a dict. Save writes the XML plist form; ServerSave uploads it as the
 * signed-in user's cloud dictionary, under the key the download reads.
 */
using System.Collections;
using System.Globalization;
using System.Xml.Linq;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage;

public class PList : PropertyList, IEnumerable<KeyValuePair<string, object>>
{
    private readonly Dictionary<string, object> entries = new();
    private readonly string? path;

    public PList() : base(string.Empty)
    {
    }

    public PList(string path) : base(path)
    {
        this.path = path;
        foreach (var key in Keys)
        {
            if (TryGetElement(key, out var element) && element is not null) entries[key] = Read(element);
        }
    }

    public dynamic this[string key]
    {
        get => entries[key];
        set => entries[key] = value;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Writes to the file this list was read from; a list made empty asks the user where to save,
    /// and writes nothing when the user cancels.
    /// </summary>
    public void Save()
    {
        var target = path ?? AskSavePath();
        if (target is not null) Save(target);
    }

    public void Save(string filePath)
    {
        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"), Write(entries)));
        document.Save(filePath);
    }

    /// <summary>
    /// Returns false when the user's edition has no cloud dictionary or the upload fails.
    /// </summary>
    public bool ServerSave()
    {
        var prefix = AppContext.User?.Version switch
        {
            SchemaVersionEnum.Full => "c001/",
            SchemaVersionEnum.Lite => "lite/",
            SchemaVersionEnum.ObnoZa2019 => "dev/",
            _ => null,
        };
        if (prefix is null) return false;
        var filePath = Path.Combine(Path.GetTempPath(), "UserDictionary.plist");
        try
        {
            Save(filePath);
            using var s3Manager = new S3Manager(AppContext.User!.Version);
            return s3Manager.S3UploadFile("user.dictionary", filePath, prefix + AppContext.User.UserCode + "/UserDictionary.plist");
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }

    private static string? AskSavePath()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = ".plist|*.plist", FileName = "UserDictionary.plist" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static object Read(XElement element) => element.Name.LocalName switch
    {
        "dict" => element.Elements().Chunk(2).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Value, pair => Read(pair[1])),
        "array" => element.Elements().Select(Read).ToList(),
        "integer" => long.Parse(element.Value, CultureInfo.InvariantCulture),
        "real" => double.Parse(element.Value, CultureInfo.InvariantCulture),
        "true" => true,
        "false" => false,
        _ => element.Value,
    };

    private static XElement Write(object? value) => value switch
    {
        null => new XElement("string", string.Empty),
        string text => new XElement("string", text),
        bool flag => new XElement(flag ? "true" : "false"),
        int or long or short or byte => new XElement("integer", Convert.ToString(value, CultureInfo.InvariantCulture)),
        float or double or decimal => new XElement("real", Convert.ToString(value, CultureInfo.InvariantCulture)),
        IDictionary dictionary => new XElement("dict", dictionary.Keys.Cast<object>()
            .SelectMany(key => new[] { new XElement("key", key.ToString()), Write(dictionary[key]) })),
        IEnumerable items => new XElement("array", items.Cast<object?>().Select(Write)),
        _ => new XElement("dict", value.GetType().GetProperties()
            .SelectMany(property => new[] { new XElement("key", property.Name), Write(property.GetValue(value)) })),
    };
}
