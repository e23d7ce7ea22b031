/*
 * Describes a user dictionary file: DicModel holds the file's details and status alongside its
 * parsed contents. The other classes map the XML that XmlSerializer reads and writes: a root
 * holding one group, whose enable flag and array of item entries carry each word's settings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

namespace ZalreLia.Models
{
    /// <summary>
    /// Uses public fields rather than properties; DateTime here is a string field, not the System
    /// type.
    /// </summary>
    public class DicModel
    {
        public int Index;
        public string Type;
        public string FileName;
        public string FileNameWithoutEx;
        public string FilePath;
        public string DateTime;
        public bool IsEnabled;
        public string GroupId;
        public string NoName;

        public Dictionary dictionary;
    }

    /// <summary>
    /// Non-generic, so the name does not clash with the generic Dictionary&lt;TKey,TValue&gt; from
    /// System.Collections.Generic; as the XML root it has an empty namespace.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [Serializable]
    [DesignerCategory("code")]
    public class Dictionary
    {
        private DictionaryGroup _dictionaryGroup;

        public DictionaryGroup dictionaryGroup
        {
            get { return _dictionaryGroup; }
            set { _dictionaryGroup = value; }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [Serializable]
    [DesignerCategory("code")]
    public class DictionaryGroup
    {
        private bool _enable;
        private DictionaryGroupItem[] _dictionary;
        public bool enable
        {
            get { return _enable; }
            set { _enable = value; }
        }

        /// <summary>
        /// Each array entry is written as an item element inside the dictionary element; with
        /// IsNullable false, null entries are left out rather than written as nil.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("item", IsNullable = false)]
        public DictionaryGroupItem[] dictionary
        {
            get { return _dictionary; }
            set { _dictionary = value; }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [Serializable]
    [DesignerCategory("code")]
    public class DictionaryGroupItem
    {
        private string _word;
        private string _reading;
        private bool _priority;
        private bool _enable;
        private string _color;
        private int _partOfSpeech;
        private bool _isEnglish;
        /// <summary>
        /// XmlSerializer writes these elements in property order (word, reading, isEnglish,
        /// priority, partOfSpeech, enable, color), not in field order.
        /// </summary>
        public string word
        {
            get { return _word; }
            set { _word = value; }
        }
        public string reading
        {
            get { return _reading; }
            set { _reading = value; }
        }
        public bool isEnglish
        {
            get { return _isEnglish; }
            set { _isEnglish = value; }
        }
        public bool priority
        {
            get { return _priority; }
            set { _priority = value; }
        }
        public int partOfSpeech
        {
            get { return _partOfSpeech; }
            set { _partOfSpeech = value; }
        }
        public bool enable
        {
            get { return _enable; }
            set { _enable = value; }
        }
        public string color
        {
            get { return _color; }
            set { _color = value; }
        }
    }
}
