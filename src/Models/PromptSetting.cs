/*
 * Stores a list of named prompts with a selected index and a count constant. Each prompt's name
 * and text default to empty strings rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ZalreLia.Enumes;

namespace ZalreLia.Models
{
    public class PromptSetting
    {
        public const int MaxPrompts = 10;

        public List<NamedPrompt> Items { get; set; } = new List<NamedPrompt>();
        public int SelectedIndex { get; set; } = 1;
    }

    public class NamedPrompt
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
