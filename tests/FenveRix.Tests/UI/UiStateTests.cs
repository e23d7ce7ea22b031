/*
 * Checks several small UI state holders without showing any window: panel quiet mode, the
 * auto-scroll ignore window, the preset limit, debug info notifications, colour conversion, and
 * the part of speech fallback.
 */
using ZalreLia.Controls;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Models;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using Xunit;

namespace FenveRix.Tests.UI;

public class UiStateTests
{
    [Fact]
    public void QuietModeFollowsEligibilityUntilEnteredByHandAndSleepsAfterIdleTimeout()
    {
        var quiet = new PanelQuietState();
        // With the preference on and the panel eligible, quiet mode turns on by itself; once
        // eligibility is lost it is no longer active.
        quiet.Configure(preference: true, eligible: true);
        Assert.True(quiet.Suppressed);
        quiet.Configure(preference: true, eligible: false);
        Assert.False(quiet.Active);

        // Entering by hand holds quiet mode through later eligibility changes.
        quiet.Enter();
        quiet.Configure(preference: true, eligible: true);
        quiet.Configure(preference: true, eligible: false);
        Assert.True(quiet.Active);

        // After a wake of 10 s, the tick at 17 s does not sleep and a busy tick at 30 s does not
        // sleep; the idle tick at 38 s sleeps and suppresses the panel again.
        quiet.Wake(TimeSpan.FromSeconds(10));
        Assert.False(quiet.Tick(TimeSpan.FromSeconds(17), busy: false));
        Assert.False(quiet.Tick(TimeSpan.FromSeconds(30), busy: true));
        Assert.True(quiet.Tick(TimeSpan.FromSeconds(38), busy: false));
        Assert.True(quiet.Suppressed);
    }

    [Fact]
    public void UserScrollIntentEndsTheProgrammaticIgnoreWindow()
    {
        var scroll = new PanelStreamAutoScrollState();
        scroll.SuppressUserScrollDetection(TimeSpan.FromMinutes(1));
        Assert.True(scroll.ShouldIgnoreUserScrollDetection(false, false));
        // Marking user intent ends the one-minute ignore window at once and records the intent as
        // recent.
        scroll.MarkUserScrollIntent();
        Assert.False(scroll.ShouldIgnoreUserScrollDetection(false, false));
        Assert.True(scroll.HasRecentUserScrollIntent());
    }

    [Fact]
    public void PresetCatalogRefusesAnEleventhLivePreset()
    {
        // Nine live presets and one deleted entry: the first add is accepted and returns 11, and
        // the second, which would make an eleventh live preset, returns -1.
        var presets = Enumerable.Range(0, 9).Select(_ => new SecondaryPanelSetting()).ToList();
        presets.Add(new SecondaryPanelSetting { IsDeleted = true });
        Assert.Equal(11, MultiWindowPresetCatalog.TryAdd(presets, new SecondaryPanelSetting()));
        Assert.Equal(-1, MultiWindowPresetCatalog.TryAdd(presets, new SecondaryPanelSetting()));
    }

    [Fact]
    public void OnlyTheLatestDebugInfoNotificationSendsAndOnlyOnce()
    {
        var notifications = new ReceptionDebugInfoNotifications();
        var first = notifications.Begin(() => true);
        var second = notifications.Begin(() => true);
        int sent = 0;
        // Starting a second notification makes the first stale, so its send of 10 never runs.
        first.TrySend(() => sent += 10);
        second.TrySend(() => sent++);
        second.TrySend(() => sent++);
        // The latest notification sends only once, so the total is 1.
        Assert.Equal(1, sent);

        var cancelled = notifications.Begin(() => true);
        // Cancel makes the notification begun last no longer current.
        notifications.Cancel();
        Assert.False(cancelled.IsCurrent);
    }

    [Fact]
    public void AccountPaletteHuesConvertToTheirColours()
    {
        // Hue 335 at full saturation gives blue 255·25/60 ≈ 106. At saturation 0.7, green becomes
        // 255·0.3 ≈ 76 and blue rises to 150.
        Assert.True(new ColorHelper.RGB(255, 0, 106).Equals(ColorHelper.HSVToRGB(new(335, 1, 1))));
        Assert.True(new ColorHelper.RGB(255, 76, 150).Equals(ColorHelper.HSVToRGB(new(335, 0.7, 1))));
        // For (0, 128, 255), the hue is 240 − 60·128/255 ≈ 209.88.
        Assert.InRange(ColorHelper.RGBToHSV(new(0, 128, 255)).H, 209.8, 210);
    }

    [Fact]
    public void PartOfSpeechTextNotInTheListFallsBackToNoneWithIndexZero()
    {
        var vm = new MainViewModel();
        // Text that is not in the list resets the selection to index 0 and replaces the text with
        // the list's first entry.
        vm.SelectedPartOfSpeech = "Unlisted";
        Assert.Equal(0, vm.SelectedPartOfSpeechIndex);
        Assert.Equal(vm.PartOfSpeechs[0], vm.SelectedPartOfSpeech);
    }
}
