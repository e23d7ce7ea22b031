/*
 * Replaces dictionary words in text for a given language. Because words is passed by ref, the
 * callee can swap the list itself.
 */
using System.Collections.Generic;

namespace ZalreLia.Speech.Results;

internal delegate string DictionaryReplaceDelegate(
    string text,
    ref List<string> words,
    string language);
