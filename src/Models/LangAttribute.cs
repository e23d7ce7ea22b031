/*
 * Field attribute carrying per-language metadata: a display name, socket.io and speech-to-text
 * identifiers, image alt text and an emoji language tag. The display name can be given directly or
 * resolved from a resource class by property name.
 */
using System;
using System.Reflection;

namespace ZalreLia.Models
{
    [AttributeUsage(AttributeTargets.Field)]
    public class LangAttribute : Attribute
    {
        string _resource;
        Type _resourceType;
        /// <summary>
        /// 言語リソースから参照できるように文字列で変数名を登録する
        /// </summary>
        public string Resource
        {
            get { return _resource; }
            set
            {
                _resource = value;
                // Each of the two setters reruns the lookup, so Resource and ResourceType may be
                // assigned in either order. The name resolves once both are set.
                SetNameFromResource();
            }
        }

        /// <summary>
        /// 参照する言語リソースのクラスを指定する
        /// </summary>
        public Type ResourceType
        {
            get { return _resourceType; }
            set
            {
                _resourceType = value;
                SetNameFromResource();
            }
        }

        /// <summary>
        /// リソースから実際に言語名を参照する
        /// </summary>
        void SetNameFromResource()
        {
            // Leaves LanguageName as it is until both the resource type and the property name are
            // known.
            if (_resourceType == null || _resource == null)
                return;

            var property = _resourceType.GetProperty(_resource);
            // A property that is missing, or a value that is not a string, sets LanguageName to
            // null. This overwrites any name given through the constructor.
            LanguageName = property?.GetValue(_resourceType) as string;

        }

        /// <summary>
        /// 直接文字列を参照する時に使用する
        /// </summary>
        public string LanguageName { get; private set; }

        /// <summary>
        /// socket.ioで使用する識別子
        /// </summary>
        public string SocketPropertyDefine { get; set; }

        /// <summary>
        /// SpeechToTextで使う識別子
        /// </summary>
        public string SpeechToTextPropertyDefine { get; set; }

        public string ImageAlterText { get; set; }
        public string EmojiLang { get; set; }

        public LangAttribute() { }

        /// <summary>
        /// Sets every value directly. Named Resource and ResourceType arguments run after this
        /// constructor, so a resolved resource name replaces the name given here.
        /// </summary>
        public LangAttribute(string name, string socket, string googleapi, string imagetxt, string emojilang)
        {
            LanguageName = name;
            SocketPropertyDefine = socket;
            SpeechToTextPropertyDefine = googleapi;
            ImageAlterText = imagetxt;
            EmojiLang = emojilang;
        }
    }
}
