/*
 * Checks two board rules on plain objects, with no network. The first test changes fields of two
 * RecordingSetting instances between asserts, so each assert depends on the changes above it. The
 * second test feeds remarks through one KeywordMediaPlayback, whose Active entry carries over from
 * call to call.
 */
using ZalreLia.Enumes;
using ZalreLia.Features.KeywordMedia;
using ZalreLia.Models;
using ZalreLia.UI.Panels;
using Xunit;

namespace FenveRix.Tests.Board;

public class BoardRuleTests
{
    [Fact]
    public void SecondBoardTranslatesOnlyIntoATargetThePrimaryDoesNotCover()
    {
        var primary = new RecordingSetting { Lang = (int)LangEnumes.jp, TranslationLang = (int)LangEnumes.en, IsTranslationEnable = true };
        var second = new RecordingSetting { Lang = (int)LangEnumes.jp, TranslationLang = (int)LangEnumes.fr, IsTranslationEnable = true };

        // Both boards translate from Japanese. English is already the primary's target, so French
        // is the only target left for the second board to request.
        Assert.False(PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(primary, second, (int)LangEnumes.en));
        Assert.True(PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(primary, second, (int)LangEnumes.fr));
        // With auto-detect the primary also translates back into its own language.
        Assert.True(PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(primary, second, (int)LangEnumes.jp));
        primary.IsAutoLangDetect = true;
        Assert.False(PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(primary, second, (int)LangEnumes.jp));
        second.IsTranslationEnable = false;
        Assert.False(PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(primary, second, (int)LangEnumes.fr));
    }

    [Fact]
    public void KeywordMediaShowsOnceForAFinalRemarkAndAClearPhraseHidesIt()
    {
        var entry = new KeywordMediaEntry { Keyword = "logo", MediaPath = "/media/logo.png" };
        var settings = new KeywordMediaSettings { Entries = [entry] };
        var playback = new KeywordMediaPlayback();
        DisplayMessage Remark(int id, string text, MessageStatusEnum status = MessageStatusEnum.Final)
            => new() { RemarkID = id, UserCode = "u1", Content = text, Status = status };

        // The full-width capitals still match the keyword logo, so matching folds both width and
        // case. This call fails only because the remark is still recording.
        Assert.False(playback.Accept(Remark(1, "the ＬＯＧＯ", MessageStatusEnum.Recording), settings));
        Assert.True(playback.Accept(Remark(2, "the ＬＯＧＯ"), settings));
        Assert.Same(entry, playback.Active);
        // Sending RemarkID 2 again with new text shows nothing, so each remark triggers the media
        // only once.
        Assert.False(playback.Accept(Remark(2, "the logo"), settings));
        // This remark also contains the keyword, yet Active is cleared, so the clear phrase takes
        // precedence over the keyword.
        Assert.True(playback.Accept(Remark(3, "画像をクリアして logo"), settings));
        Assert.Null(playback.Active);
    }
}
