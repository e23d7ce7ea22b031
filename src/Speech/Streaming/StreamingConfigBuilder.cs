/*
 * Turns recording settings into the streaming recognition config and the request headers. Build
 * maps the language to its code, chooses the model, and for non-Google endpoints adds
 * auto-detection and then the custom speech endpoint, which reads what auto-detection set. For
 * models 10 and 11 it also adds a segmentation silence timeout, and it returns a speech drop
 * length based on the separation level. BuildMetadata then places a copy of the config, minus its
 * phrase hints, into the call headers.
 */
using System.Collections.Generic;
using Grpc.Core;
using ZalreLia.Extensions;
using ZalreLia.Models;
using Obnoza;

namespace ZalreLia.Speech.Streaming
{
    internal static class StreamingConfigBuilder
    {
        /// <summary>
        /// An endpoint id, compared after trimming, that selects the Google path.
        /// </summary>
        private const string GoogleEndpointId = "1";
        private const int GoogleLatestLongModel = 1;
        private const int AzureModel = 10;
        /// <summary>
        /// Language codes that the Google path does not serve with its own model. GetModel switches
        /// these to AzureModel. For example, 2 and 28 map to "chinese" and "cantonese" in
        /// LanguageCodeMapper.
        /// </summary>
        private static readonly HashSet<int> GoogleUnsupportedLanguageCodes = new HashSet<int>
        {
            2,
            7,
            11,
            17,
            18,
            20,
            23,
            25,
            26,
            27,
            28
        };

        public static StreamingConfigBuildResult Build(
            RecordingSetting recordingSetting,
            string encoding,
            int sampleRate,
            bool enableWord,
            int model,
            int diarizationModel,
            bool enableInterimResults,
            SpeechSeparationSettings separationSnapshot = null)
        {
            // An unknown language name yields -1, which is written into the config as it is.
            int langCode = LanguageCodeMapper.GetLanguageCode(recordingSetting.Lang.GetSocketLang());
            StreamingConfig config = new StreamingConfig
            {
                Encoding = encoding,
                SampleRateHertz = sampleRate,
                LanguageCode = langCode,
                EnableWord = enableWord,
                Model = GetModel(recordingSetting, langCode, model, diarizationModel),
                EnableInterimResults = enableInterimResults,
                EnableRuby = false,
                AudioChannelCount = 1,
                ShortenTexts = false
            };

            int speechDropLength;
            // Only the out value is kept. Separation 1 gives a drop length of 3, separation 2
            // gives 8, and anything else gives 1.
            GetSilenceTimeoutMs(recordingSetting.Separation, out speechDropLength);
            bool isGoogleEndpoint = IsGoogleEndpoint(recordingSetting);

            // Auto-detect and custom endpoints are not applied for the Google endpoint.
            if (!isGoogleEndpoint)
            {
                // Auto-detection must run first, because ApplyCustomSpeechEndpoint reads the flag
                // and the codes it sets.
                ApplyAutoDetect(config, recordingSetting, langCode);
                ApplyCustomSpeechEndpoint(config, recordingSetting, langCode);
            }

            // A snapshot passed in takes priority over settings derived from recordingSetting.
            SpeechSeparationSettings separationSettings = separationSnapshot
                ?? SpeechSeparationSettings.From(recordingSetting);
            // The silence timeout is set only for models 10 and 11; any other model leaves it at
            // the config default.
            if (config.Model == AzureModel || config.Model == StreamingModel.LatestEnhanced)
            {
                config.SegmentationSilenceTimeoutMs = separationSettings.Resolve(
                    recordingSetting.Lang,
                    config.EnableAutoDetectLanguage);
            }

            return new StreamingConfigBuildResult
            {
                Config = config,
                SpeechDropLength = speechDropLength
            };
        }

        private static bool IsGoogleEndpoint(RecordingSetting recordingSetting)
        {
            return string.Equals(recordingSetting.SelectedSpeechEndpointId?.Trim(), GoogleEndpointId, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// On the Google endpoint the model arguments are ignored. For example, langCode 2 gives 10
        /// and langCode 1 gives 1. Otherwise diarization picks diarizationModel over model.
        /// </summary>
        private static int GetModel(RecordingSetting recordingSetting, int langCode, int model, int diarizationModel)
        {
            if (IsGoogleEndpoint(recordingSetting))
            {
                return GoogleUnsupportedLanguageCodes.Contains(langCode)
                    ? AzureModel
                    : GoogleLatestLongModel;
            }

            return recordingSetting.IsDiarization ? diarizationModel : model;
        }

        /// <summary>
        /// Clones the config so the caller's copy keeps its phrase contexts, which are removed only
        /// from the header copy. Protobuf's ToString renders the header value as JSON.
        /// </summary>
        public static Metadata BuildMetadata(
            StreamingConfig config,
            string accessToken,
            string groupCode)
        {
            StreamingConfig headerConfig = config.Clone();
            headerConfig.PhraseContexts.Clear();

            return new Metadata
            {
                { "authorization", "Bearer " + accessToken },
                { "x-streaming-config", headerConfig.ToString() },
                { "yyapis-rewind-factor", "0" },
                { "yyapis-enable-azure-punctuation", "false" },
                { "yyapis-ngworg-replace-char", "1" },
                { "yyapis-client-id", "yydesktopcaption" },
                { "yyapis-group-id", groupCode },
                { "yyapis-enable-omitted-word-correction", "false" },
                { "yyapis-enable-heartbeat", "true" }
            };
        }

        /// <summary>
        /// Returns 300 ms for separation 1, 800 ms for separation 2, and 100 ms otherwise, along
        /// with the matching drop length.
        /// </summary>
        private static int GetSilenceTimeoutMs(int separation, out int speechDropLength)
        {
            speechDropLength = 1;
            if (separation == 1)
            {
                speechDropLength = 3;
                return 300;
            }

            if (separation == 2)
            {
                speechDropLength = 8;
                return 800;
            }

            return 100;
        }

        /// <summary>
        /// Turns auto-detection on only when translation and auto language detection are both
        /// enabled and the translation language is known. The codes are added as the recording
        /// language first, then the translation language.
        /// </summary>
        private static void ApplyAutoDetect(
            StreamingConfig config,
            RecordingSetting recordingSetting,
            int langCode)
        {
            if (!recordingSetting.IsTranslationEnable || !recordingSetting.IsAutoLangDetect)
            {
                config.EnableAutoDetectLanguage = false;
                return;
            }

            int secondaryLangCode = LanguageCodeMapper.GetLanguageCode(recordingSetting.TranslationLang.GetSocketLang());
            if (secondaryLangCode == -1)
            {
                config.EnableAutoDetectLanguage = false;
                return;
            }

            config.EnableAutoDetectLanguage = true;
            config.AutoDetectLanguageCodes.Add(langCode);
            config.AutoDetectLanguageCodes.Add(secondaryLangCode);
        }

        /// <summary>
        /// With auto-detection on, a Japanese-only entry (code 4) is added to CustomSpeechEndpoints
        /// and the single id is cleared. For example, codes [1, 4] add one endpoint for 4. With
        /// auto-detection off, the single id is set only when the recording language is 4. A blank
        /// id or a disabled option clears it.
        /// </summary>
        private static void ApplyCustomSpeechEndpoint(
            StreamingConfig config,
            RecordingSetting recordingSetting,
            int langCode)
        {
            bool isUseMyEngine = recordingSetting.IsUseMyEngine;
            string endpointId = (recordingSetting.MyEngineEndpointId ?? string.Empty).Trim();
            if (!isUseMyEngine || string.IsNullOrEmpty(endpointId))
            {
                config.CustomSpeechEndpointId = string.Empty;
                return;
            }

            if (config.EnableAutoDetectLanguage)
            {
                // When auto-detect is ON, apply the custom endpoint ONLY when
                // Japanese is among the detection targets.
                if (config.AutoDetectLanguageCodes.Contains(4))
                {
                    CustomSpeechEndpoint endpoint = new CustomSpeechEndpoint
                    {
                        EndpointId = endpointId,
                        LanguageCode = 4
                    };
                    config.CustomSpeechEndpoints.Add(endpoint);
                }

                config.CustomSpeechEndpointId = string.Empty;
            }
            else
            {
                config.CustomSpeechEndpointId = (langCode == 4) ? endpointId : string.Empty;
            }
        }
    }

    internal sealed class StreamingConfigBuildResult
    {
        public StreamingConfig Config { get; set; }
        public int SpeechDropLength { get; set; }
    }
}
