/*
 * Keeps, per account code, a custom caption colour chosen by the user and an automatically
 * assigned one, both stored as colour strings behind one lock so the instance can be shared across
 * threads. Every value entering either map is parsed and normalized to the #AARRGGBB form. Entries
 * that do not parse, or that have a blank code, are dropped. Automatic colours are drawn from 15
 * ranked candidates supplied by the caller, preferring ones not yet taken. The dictionary
 * properties hand out and take in copies, so JSON loading must replace them rather than fill them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Newtonsoft.Json;

namespace ZalreLia.Models;

public sealed class AccountColorSettings
{
    private readonly object sync = new();
    private bool isAutomatic = true;
    private Dictionary<string, string> colors = new(StringComparer.Ordinal);
    private Dictionary<string, string> automaticColors = new(StringComparer.Ordinal);

    public bool IsAutomatic { get { lock (this.sync) return this.isAutomatic; } set { lock (this.sync) this.isAutomatic = value; } }

    /// <summary>
    /// Replace makes Newtonsoft.Json build a new dictionary and call the setter; by reusing
    /// instead, it would fill the copy the getter returns and the loaded values would be lost.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, string> CustomColors
    {
        get { lock (this.sync) return new Dictionary<string, string>(this.colors, StringComparer.Ordinal); }
        set { var sanitized = ValidateColors(value); lock (this.sync) this.colors = sanitized; }
    }

    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, string> AutomaticColors
    {
        get { lock (this.sync) return new Dictionary<string, string>(this.automaticColors, StringComparer.Ordinal); }
        set { var sanitized = ValidateColors(value); lock (this.sync) this.automaticColors = sanitized; }
    }

    public Color GetAutomaticColor(string accountCode, Func<int, Color> assignColor)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            throw new ArgumentException(nameof(accountCode));
        lock (this.sync)
        {
            // A stored colour is reused, so an account keeps the same colour across calls.
            if (this.automaticColors.TryGetValue(accountCode, out var assigned) && TryParse(assigned, out var color))
                return color;
            // Used colours are compared as strings; Color.ToString gives #AARRGGBB, the same form
            // stored in this map.
            var used = new HashSet<string>(this.automaticColors.Values, StringComparer.OrdinalIgnoreCase);
            var available = new List<Color>();
            for (var rank = 0; rank < 15; rank++)
            {
                var candidate = assignColor(rank);
                if (!used.Contains(candidate.ToString()))
                    available.Add(candidate);
            }
            // When all 15 candidates are taken, a random rank is reused. Example: if 15 accounts
            // already hold ranks 0 to 14, a 16th account shares one of their colours.
            var newColor = available.Count == 0 ? assignColor(Random.Shared.Next(15)) : available[Random.Shared.Next(available.Count)];
            this.automaticColors[accountCode] = newColor.ToString();
            return newColor;
        }
    }

    public void ReassignAutomaticColors(Func<int, Color> assignColor)
    {
        lock (this.sync)
        {
            // Accounts that have only a custom colour are included, so each of them gets an
            // automatic colour too.
            var accounts = new HashSet<string>(this.automaticColors.Keys, StringComparer.Ordinal);
            accounts.UnionWith(this.colors.Keys);
            this.automaticColors.Clear();
            foreach (var accountCode in accounts)
                this.GetAutomaticColor(accountCode, assignColor);
        }
    }

    private static Dictionary<string, string> ValidateColors(Dictionary<string, string>? value)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (value is null) return result;
        foreach (var item in value)
            if (!string.IsNullOrWhiteSpace(item.Key) && TryParse(item.Value, out var color))
                result[item.Key] = color.ToString();
        return result;
    }

    public bool TryGetColor(string accountCode, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(accountCode)) return false;
        lock (this.sync)
            return this.colors.TryGetValue(accountCode, out var hex) && TryParse(hex, out color);
    }

    public void SetColor(string accountCode, Color color)
    {
        if (string.IsNullOrWhiteSpace(accountCode)) return;
        lock (this.sync) this.colors[accountCode] = color.ToString();
    }

    private static bool TryParse(string? value, out Color color)
    {
        color = default;
        // Only #RRGGBB or #AARRGGBB hex strings pass, so ConvertFromString never receives named
        // colours.
        if (value is null || value.Length is not (7 or 9) || value[0] != '#') return false;
        foreach (var character in value[1..]) if (!Uri.IsHexDigit(character)) return false;
        color = (Color)ColorConverter.ConvertFromString(value);
        return true;
    }
}
