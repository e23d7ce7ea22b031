/*
 * Routes a remark update that arrives for one message: it settles the remark's order, then treats
 * the update as either a translation or an edit. A resolved order is recorded in the meeting
 * transport, in this panel's message store and in every secondary panel that holds the same
 * remark. A translation is compared with the target language the display currently uses for the
 * message. A matching translation replaces the message through a cloned copy, and any other
 * translation is passed on to the other displays.
 */
using NAudio;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ToolTip = System.Windows.Controls.ToolTip;
using System.IO.Pipes;
using System.Security.Principal;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.UI.Settings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using ZalreLia.Services.Meetings;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DateTime = System.DateTime;
using FlowDirection = System.Windows.FlowDirection;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using Timer = System.Threading.Timer;
using ZalreLia;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleScriptRegistrationBackend, ISubtitleLiveSummaryBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        private void ApplyReceivedRemarkUpdate(DisplayMessage message, ReceivedRemarkUpdate update)
        {
            // When no order can be resolved, the whole update is dropped, including its text.
            if (!update.TryResolveOrder(meetingId, message, out var resolvedOrder))
            {
                return;
            }

            // A successful resolve can still yield no order; the order steps are then skipped, but
            // the update is still applied.
            if (resolvedOrder is { } order)
            {
                meetingTransport.RememberRemarkOrder(message.RemarkID, order);
                PanelStreamMessageCollectionHelper.SetRemarkOrder(meetingMessageStore.Messages, message, order);
                // Secondary panels are looked up by RemarkID, because each panel holds its own
                // message instances.
                foreach (var secondaryPanelSnapshot in mainWindow?.GetSecondaryPanelsSnapshot() ?? Array.Empty<PanelStream>())
                {
                    var secondaryMessage = secondaryPanelSnapshot.FindMessageByRemarkIdSub(message.RemarkID);
                    if (secondaryMessage != null)
                    {
                        PanelStreamMessageCollectionHelper.SetRemarkOrder(secondaryPanelSnapshot.SubMessages, secondaryMessage, order);
                    }
                }
            }

            if (update.IsTranslation)
            {
                ApplyReceivedRemarkTranslation(message, update);
                return;
            }

            ApplyReceivedRemarkEdit(message, update);
        }

        private void ApplyReceivedRemarkTranslation(DisplayMessage message, ReceivedRemarkUpdate update)
        {
            // Only recognized remarks take received translations, and a translation from a script
            // is never overwritten.
            if (message.RemarkType != RemarkTypeEnum.NonRemark || message.HasScriptTranslation)
            {
                return;
            }

            var language = update.Language;
            var receivedTranslationTarget = GetReceivedTranslationTarget(message);
            // An update with no language is treated as being in the message's current translation
            // language. The target becomes that language only when one was found, so a display
            // with translation turned off still has no target.
            if (language.Length == 0)
            {
                language = message.RawTranslateLanguage.GetSocketLang();
                if (receivedTranslationTarget != null)
                {
                    receivedTranslationTarget = message.RawTranslateLanguage;
                }
            }

            // A "translation" in the remark's own source language is ignored.
            if (IsSameSocketLanguage(language, NormalizeReceivedRemarkLanguage(GetMessageSourceLanguage(message))))
            {
                return;
            }

            // A missing target or a different language means this display is not showing that
            // language, so the text goes to the other displays instead.
            if (receivedTranslationTarget is not { } translationTarget
                || !IsSameSocketLanguage(language, translationTarget.GetSocketLang()))
            {
                ApplyReceivedTranslationToOtherDisplays(message, language, update.Text);
                return;
            }

            // Skips an identical, already shown translation so the message is not rebuilt for
            // nothing.
            if (message.RawTranslateLanguage == translationTarget
                && message.TranslateContent == update.Text
                && message.IsTranslationDisplayReady)
            {
                return;
            }

            // The clone is edited and handed to SetDisplayEditMessage, so the stored message is
            // never changed in place here.
            var translatedMessage = message.Clone();
            translatedMessage.EditRemark = false;
            translatedMessage.TranslateContent = update.Text;
            translatedMessage.RawTranslateLanguage = translationTarget;
            translatedMessage.IsTranslationDisplayReady = true;
            SetDisplayEditMessage(translatedMessage);
        }

        private LangEnumes? GetReceivedTranslationTarget(DisplayMessage message)
        {
            // Only an explicit false disables translation; null falls through to the recording
            // setting below.
            if (message.DisplayIsTranslationEnable == false)
            {
                return null;
            }

            var recordingSetting = GetEffectiveRecordingSetting();
            // When translation is off in effect, there is no target.
            if (!(message.DisplayIsTranslationEnable ?? recordingSetting.IsTranslationEnable))
            {
                return null;
            }

            var translationLang = (LangEnumes)(message.DisplayTranslationLang ?? recordingSetting.TranslationLang);
            var autoDetect = message.DisplayIsAutoLangDetect ?? recordingSetting.IsAutoLangDetect;
            // With auto-detect on, a remark spoken in the target language is translated into the
            // recording language instead. For example, if both the source and the target map to
            // "ja", the target becomes recording Lang.
            if (autoDetect && IsSameSocketLanguage(NormalizeReceivedRemarkLanguage(GetMessageSourceLanguage(message)), translationLang.GetSocketLang()))
            {
                translationLang = (LangEnumes)recordingSetting.Lang;
            }

            return translationLang;
        }

        private static string NormalizeReceivedRemarkLanguage(string language)
        {
            return ReceivedRemarkUpdate.NormalizeLanguage(language);
        }

        private LangEnumes getLangEnumesForString(string lang)
        {
            lang = NormalizeReceivedRemarkLanguage(lang);
            // Scans every enum value and compares socket codes, ignoring case.
            foreach (LangEnumes value in Enum.GetValues(typeof(LangEnumes)))
            {
                if (string.Equals(value.GetSocketLang(), lang, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            // A code that matches no language falls back to the configured translation language.
            return (LangEnumes)GetEffectiveRecordingSetting().TranslationLang;
        }
    }
}
