/*
 * Declares reflection metadata attributes. Two class-level attributes store their constructor
 * arguments, a name list or a name, controller, action and two flags, in private fields.
 * UrlAttribute marks fields with a wave file URL and optional fixed asset paths.
 */
namespace ZalreLia.Models
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModelAtrAttribute : Attribute
    {
        private string name;
        private string controller;
        private string action;
        private bool hasVariable;
        private bool hasData;

        /// <summary>
        /// All five values are stored exactly as passed, with no validation or null checks.
        /// </summary>
        public ModelAtrAttribute(string _name, string _controller, string _action, bool _hasVariable, bool _hasData)
        {
            name = _name;
            controller = _controller;
            action = _action;
            hasVariable = _hasVariable;
            hasData = _hasData;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModelAtrFAttribute : Attribute
    {
        private string[] names;
        public ModelAtrFAttribute(params string[] _names)
        {
            names = _names;
        }
    }

    /// <summary>
    /// Attribute : Url of Audio file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UrlAttribute : Attribute
    {
        /// <summary>
        /// Url of Wave file.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Urls of Unity Asset path. (FIXED)
        /// </summary>
        public string[] UrlsF { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="url">Url of Wave file</param>
        /// <param name="urlsF">Urls of Unity Asset path. (FIXED) </param>
        public UrlAttribute(string url, string[] urlsF = null)
        {
            // Private setters mean the constructor is the only place these are set. When urlsF is
            // omitted, UrlsF is null, not an empty array.
            Url = url;
            UrlsF = urlsF;
        }
    }
}
