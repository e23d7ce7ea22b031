/*
 * Checks how TransparentConversationSetting derives its effective display mode and design. It also
 * checks how a group config applied through ReceptionConfigStore updates both.
 */
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using Xunit;

namespace FenveRix.Tests.Reception;

public class DisplayModeTests
{
    [Fact]
    public void DisplayModeFallsBackToTheMirrorFlagAndTheGroupConfigKeepsTheFlagInStep()
    {
        var setting = new TransparentConversationSetting { IsTranslationMirrorEnabled = true };
        Assert.Equal(ReceptionDisplayMode.MirrorTranslation, setting.EffectiveDisplayMode);
        setting.DisplayMode = ReceptionDisplayMode.Normal;
        Assert.False(setting.ShouldMirrorTranslation);
        setting.DisplayMode = (ReceptionDisplayMode)99;
        // An undefined mode falls back to the mirror flag, which is still true.
        Assert.True(setting.ShouldMirrorTranslation);
        setting.Design = (ReceptionDesign)2;
        Assert.Equal(ReceptionDesign.Simple, setting.EffectiveDesign);

        var settings = new SettingsRoot();
        ReceptionConfigStore.CreateApplyAction("BDP_76494",
            """{ "schemaVersion": 1, "subtitleBoard": { "design": "Navigation", "displayMode": "MirrorTranslationWithSourceFooter" } }""")!(settings);
        Assert.Equal(ReceptionDesign.Navigation, settings.TransparentConversation.EffectiveDesign);
        // The config's displayMode value also switches the mirror flag on.
        Assert.True(settings.TransparentConversation.IsTranslationMirrorEnabled);
    }
}
