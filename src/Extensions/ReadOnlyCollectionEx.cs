/*
 * Collects the values of attribute arguments into a string array.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace ZalreLia.Extensions
{
    public static class ReadOnlyCollectionEx
    {
        public static string[] ToStringArray(this ReadOnlyCollection<CustomAttributeTypedArgument> collection)
        {
            List<string> results = new List<string>();
            foreach (CustomAttributeTypedArgument c in collection)
            {
                // The cast needs each value to be a string or null. Any other type throws
                // InvalidCastException.
                results.Add((string)c.Value);
            }
            return results.ToArray();
        }
    }
}
