/*
 * Builds a base URL from a marker attribute's argument list and lets callers append a formatted
 * suffix. The constructor takes the first constructor argument of T's ModelAtrF attribute as an array
 * and formats its values into the schema's GetUrlF(0) template.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.Models;
public class Dataset<T>
{
    protected string url;
    protected SchemaVersionEnum schemaVersionEnum;
    protected string?[] _params= Array.Empty<string?>();

    public Dataset(SchemaVersionEnum schemaVersionEnum)
    {
        var sb = new StringBuilder();

        var attr = typeof(T).GetCustomAttributesData().First(data => data.AttributeType == typeof(ModelAtrFAttribute));
        // A params-style attribute argument arrives as a ReadOnlyCollection of typed arguments,
        // which is why it is cast.
        _params = ((ReadOnlyCollection<System.Reflection.CustomAttributeTypedArgument>)attr.ConstructorArguments[0].Value!).ToStringArray();

        url = sb.AppendFormat(schemaVersionEnum.GetUrlF(0), _params).ToString();
        this.schemaVersionEnum = schemaVersionEnum;
    }

    public string GetUrl(string templateParam, object[] parameters)
    {
        string strUrl;

        strUrl = string.Format(templateParam, parameters);
        return url + strUrl;
    }
}

public class SocketDataSet : Dataset<SocketModel>
{
    public SocketDataSet(SchemaVersionEnum schemaVersionEnum) : base(schemaVersionEnum) { }
}
