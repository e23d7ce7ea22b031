/*
 * Reads XAML screens from the source tree and checks that every binding in a row template names a
 * property of the model the rows show, and that the fields the code sets are bound. It also checks
 * the default and read colours of a notice row.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using Xunit;

namespace FenveRix.Tests.UI;

public class ScreenBindingTests
{
    // The paths a screen's rows bind on their own item (no ElementName or RelativeSource).
    private static HashSet<string> RowPaths(string xaml)
    {
        // Paths are resolved from this source file's folder through Here, so the test finds the
        // XAML whatever the working directory is.
        var page = XDocument.Load(Path.Combine(Here(), "../../../src", xaml));
        // Only attributes inside DataTemplate or ListView.ItemContainerStyle are collected, and
        // only those whose value begins "{Binding Name"; the captured word is that name.
        return page.Descendants()
            .Where(e => e.Name.LocalName is "DataTemplate" or "ListView.ItemContainerStyle")
            .SelectMany(e => e.Descendants().Attributes())
            .Where(a => !a.Value.Contains("ElementName") && !a.Value.Contains("RelativeSource"))
            .Select(a => Regex.Match(a.Value, @"^\{Binding (\w+)"))
            .Where(m => m.Success)
            .Select(m => m.Groups[1].Value)
            .ToHashSet();
    }

    [Fact]
    public void RowsBindWhatTheirModelsHoldAndShowTheFieldsTheCodeSets()
    {
        // Every bound path must be a property on the row's model, or the binding would find
        // nothing at runtime.
        Assert.All(RowPaths("UserControlNotice.xaml"), path => Assert.NotNull(typeof(NotificationModel).GetProperty(path)));
        Assert.All(RowPaths("PanelHistory.xaml"), path => Assert.NotNull(typeof(DisplayMessage).GetProperty(path)));
        Assert.All(RowPaths("PanelStream.xaml"), path => Assert.NotNull(typeof(DisplayMessage).GetProperty(path)));

        // The reverse check: each listed field must be bound somewhere in that screen's rows.
        Assert.Empty(new[] { "Color", "FontWeight" }.Except(RowPaths("UserControlNotice.xaml")));
        Assert.Empty(new[] { "TranslateContent", "Label", "isDiarization", "UserName", "PanelTextColor" }
            .Except(RowPaths("PanelHistory.xaml")));
        Assert.Empty(new[] { "EditRemark", "EditBaseValueFirst", "TranslationSpeechHighlight", "FirstEmoji", "SecondEmoji",
            "AutoCorrectColor", "isAutoCorrect", "IsHiddenBySubtitleEditor" }.Except(RowPaths("PanelStream.xaml")));
    }

    [Fact]
    public void SubtitleEditorScriptModeBindsWhatTheSessionAndItsLinesHold()
    {
        // Single fails if no element, or more than one, is named ScriptWorkspace.
        var script = XDocument.Load(Path.Combine(Here(), "../../../src/UI/MessageEditing/SubtitleEditorWindow.xaml")).Descendants()
            .Single(e => e.Attributes().Any(a => a.Name.LocalName == "Name" && a.Value == "ScriptWorkspace"));
        // A binding without "DataContext." inside a DataTemplate is checked on SubtitleScriptLine;
        // any other binding is checked on SubtitleEditorSession. The failure message is the
        // binding text.
        Assert.All(script.DescendantsAndSelf().Attributes().Select(a => (a, m: Regex.Match(a.Value, @"^\{Binding (DataContext\.)?(\w+)")))
            .Where(b => b.m.Success), b => Assert.True((!b.m.Groups[1].Success && b.a.Parent!.Ancestors().Any(e => e.Name.LocalName == "DataTemplate")
                ? typeof(SubtitleScriptLine) : typeof(SubtitleEditorSession)).GetProperty(b.m.Groups[2].Value) is not null, b.m.Value));
    }

    /// <summary>
    /// CallerFilePath fills in this file's path at compile time.
    /// </summary>
    private static string Here([CallerFilePath] string here = "") => Path.GetDirectoryName(here)!;

    [Fact]
    public void NoticeRowsTurnFromBoldOrangeToNormalGreyOnceRead()
    {
        // An unread notice is bold orange, and reading it turns it normal grey.
        var notice = new NotificationModel();
        Assert.Equal(("Bold", "#D96A00"), (notice.FontWeight, notice.Color));
        notice.IsReaded = true;
        Assert.Equal(("Normal", "#2B2B2B"), (notice.FontWeight, notice.Color));
    }
}
