/*
 * Declares the shared types for script matching: a process-wide DevConfig holding the search type,
 * a tree node whose children are keyed by an integer, a match result, and the data-contract state
 * that ScriptDocumentState copies and rewrites. ScriptMatcherState keeps one list per line
 * attribute, each index-aligned with ScriptLines. LegacyScriptMatcherState reads data written
 * under another contract namespace and converts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ZalreLia.Speech.AlternativeText;

/// <summary>
/// Reachable only through Instance, because the constructor is private. The search type starts as
/// Global and can be changed at run time.
/// </summary>
public sealed class DevConfig
{
    public static DevConfig Instance { get; } = new DevConfig();

    public ALTTextSearchType ALTTextSearchType { get; set; } = ALTTextSearchType.Global;

    private DevConfig()
    {
    }
}

/// <summary>
/// A null term is stored as empty, so Term is never null.
/// </summary>
internal sealed class BKNode
{
    public int Index;
    public string Term;
    public Dictionary<int, BKNode> Children = new Dictionary<int, BKNode>();

    public BKNode(int index, string term)
    {
        Index = index;
        Term = term ?? "";
    }
}

public sealed class MatchResult
{
    public string FindText { get; set; }
    public double Similarity { get; set; }
    public List<int> Indices { get; set; }

    /// <summary>
    /// Copies indices with ToList, so later changes to the caller's sequence do not show here; null
    /// arguments become empty values.
    /// </summary>
    public MatchResult(string text, double sim, IEnumerable<int> indices)
    {
        FindText = text ?? "";
        Similarity = sim;
        Indices = indices != null ? indices.ToList() : new List<int>();
    }
}

// =========================
// Persisted script state
// =========================
[DataContract]
public sealed class ScriptMatcherState
{
    /// <summary>
    /// DataContractSerializer does not run initializers, so a deserialized state missing a member
    /// has null lists and zero numbers.
    /// </summary>
    [DataMember(Order = 1)] public List<string> ScriptLines { get; set; } = new List<string>();
    [DataMember(Order = 2)] public List<string> NormalizedScriptLines { get; set; } = new List<string>();
    [DataMember(Order = 3)] public List<bool> SearchableMask { get; set; } = new List<bool>();
    [DataMember(Order = 4)] public int LimitLines { get; set; } = 5000;
    [DataMember(Order = 5)] public int Version { get; set; } = 1;

    // Per-line color hex (null/empty = not colored).
    [DataMember(Order = 6)] public List<string> LineColors { get; set; } = new List<string>();

    // Per-line speaker tag (empty = untagged).
    [DataMember(Order = 7)] public List<string> LineSpeakers { get; set; } = new List<string>();

    /// <summary>
    /// Written after LineTranslations, because data members serialize by Order, not by position in
    /// the class.
    /// </summary>
    [DataMember(Order = 9)] public bool IncludeTranslation { get; set; }

    // Per-line translation text parallel to ScriptLines (empty when the line has
    // no translation).
    [DataMember(Order = 8)] public List<string> LineTranslations { get; set; } = new List<string>();

    // Stable identity for each script line.
    [DataMember(Order = 10)] public List<string> LineIds { get; set; } = new List<string>();

    // Parallel per-line speaker icon/display fallbacks.
    [DataMember(Order = 11)] public List<string> LineSpeakerIcons { get; set; } = new List<string>();
    [DataMember(Order = 12)] public List<string> LineSpeakerDisplayModes { get; set; } = new List<string>();

    // Per-line avatar id (empty = none).
    [DataMember(Order = 13)] public List<string> LineAvatarIds { get; set; } = new List<string>();

    [DataMember(Order = 14)] public List<ScriptAvatarAsset> AvatarAssets { get; set; } = new();

    // Mixer speaker channels (negative/null = unassigned).
    [DataMember(Order = 15, EmitDefaultValue = false)] public Dictionary<string, int?>? MixerSpeakerAssignments { get; set; }
    // Whether the mixer should use script speaker names.
    [DataMember(Order = 16, EmitDefaultValue=false)] public bool UseScriptSpeakerNamesInMixer { get; set; }
}

/// <summary>
/// Name and Namespace match data written under the ScriptMatcherState name in the namespace given
/// here; only the first five members are read.
/// </summary>
[DataContract(Name = "ScriptMatcherState", Namespace = "http://schemas.datacontract.org/2004/07/ZalreLia.Utils")]
internal sealed class LegacyScriptMatcherState
{
    [DataMember(Order = 1)] public List<string> ScriptLines { get; set; } = new List<string>();
    [DataMember(Order = 2)] public List<string> NormalizedScriptLines { get; set; } = new List<string>();
    [DataMember(Order = 3)] public List<bool> SearchableMask { get; set; } = new List<bool>();
    [DataMember(Order = 4)] public int LimitLines { get; set; } = 5000;
    [DataMember(Order = 5)] public int Version { get; set; } = 1;

    /// <summary>
    /// Replaces null lists with empty ones and leaves every per-line list empty; ids are then
    /// created by NormalizeIds whenever the state is cloned.
    /// </summary>
    public ScriptMatcherState ToCurrentState() => new()
    {
        ScriptLines = ScriptLines ?? new List<string>(),
        NormalizedScriptLines = NormalizedScriptLines ?? new List<string>(),
        SearchableMask = SearchableMask ?? new List<bool>(),
        LimitLines = LimitLines,
        Version = Version
    };
}
