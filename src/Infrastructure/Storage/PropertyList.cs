/*
 * Reads the top-level dict of a property-list XML file and exposes each key as a dynamic member.
 * The constructor pairs the dict's child elements into a key and its value element. TryGetMember
 * converts integer, real, true and false elements and returns the text of others, while
 * TryGetElement hands back the stored element itself.
 */
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace ZalreLia.Infrastructure.Storage;

public class PropertyList : DynamicObject
{
    IDictionary<string, object>? plist;

    public PropertyList(string file)
    {
        if (!File.Exists(file)) return;
        // The GroupBy key pairs neighbours: j runs 0,1,2,3 and i becomes 1,1,2,2, so each key
        // element groups with the value after it. A repeated key makes ToDictionary throw.
        int i = 0, j = 0;
        plist = XElement.Load(file)
            .Elements("dict")
            .Elements()
            .GroupBy(_ => i = j++ % 2 == 0 ? i + 1 : i)
            .ToDictionary(x => x.ElementAt(0).Value, x => (object)x.ElementAt(1));
    }

    public static object Load(string file)
    {
        // Returns null rather than an empty object when the file is absent.
        return File.Exists(file) ? new PropertyList(file) : null;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = null;
        if (plist is null || !plist.TryGetValue(binder.Name, out result)) return false;

        if (result is XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "integer":
                    result = int.Parse(element.Value, CultureInfo.InvariantCulture);
                    break;
                case "real":
                    result = double.Parse(element.Value, CultureInfo.InvariantCulture);
                    break;
                case "true":
                    result = true;
                    break;
                case "false":
                    result = false;
                    break;
                // Strings and any other element, such as date or a nested dict, yield their
                // concatenated text.
                default:
                    result = element.Value;
                    break;
            }
        }
        return true;
    }

    internal IEnumerable<string> Keys => plist?.Keys ?? Enumerable.Empty<string>();

    internal bool TryGetElement(string key, out XElement? element)
    {
        element = null;
        // Returns true for any present key, with element null if TrySetMember stored a value that
        // is not an XElement.
        if (plist is null || !plist.TryGetValue(key, out object? value)) return false;
        element = value as XElement;
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        // Assigned values are stored as given, so TryGetMember returns them unconverted.
        plist ??= new Dictionary<string, object>();
        plist[binder.Name] = value;
        return true;
    }
}
