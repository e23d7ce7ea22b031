/*
 * Builds, once per process, the Protocol Buffers reflection description of the speech service's
 * schema. It covers the recognition and streaming settings, dictionary and phrase hints, streamed
 * results with translations and readings, feature events, and the word-analysis calls. The static
 * constructor decodes an embedded byte image of the schema and hands it to Google.Protobuf
 * together with a table that binds each schema enum and message to its C# type and parser.
 * Descriptor exposes the result, and the first read of it is what forces that construction to
 * happen.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Obnoza {

  /// <summary>
  /// Static holder with no instances: its only state is the one descriptor field. That field is
  /// filled by the type initializer before any member can be reached, so callers never see a
  /// half-built value.
  /// </summary>
  public static class ObnozaReflection {

    #region Descriptor
    /// <summary>File descriptor for Network/Contracts/obnoza.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property triggers the static constructor if it has not run yet, so the value
      // returned is always the fully linked descriptor. If construction threw, every read instead
      // throws TypeInitializationException for the rest of the process, because the runtime does
      // not retry a failed type initializer.
      get { return descriptor; }
    }
    /// <summary>
    /// Written exactly once, inside the static constructor, and only ever read through Descriptor
    /// afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once, even when several threads touch the class at the same
    /// time. It finishes before Descriptor returns, so descriptor decoding and linking cost is paid
    /// on first use rather than at program start.
    /// </summary>
    static ObnozaReflection() {
      // The chunks only have meaning once joined: string.Concat rebuilds a single Base64 text, and
      // FromBase64String turns it into the serialized schema bytes. A line break inside a chunk is
      // harmless, but any other edit to a chunk changes the bytes. That either makes
      // FromBase64String throw FormatException or makes the schema fail to parse. Either failure
      // surfaces as a type initialization error on the first use of Descriptor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiBOZXR3b3JrL0NvbnRyYWN0cy95eXN5c3RlbS5wcm90bxIIeXlzeXN0ZW0i",
            "OAoGU3RhdHVzEgwKBGNvZGUYASABKAUSDwoHbWVzc2FnZRgCIAEoCRIPCgdk",
            "ZXRhaWxzGAMgASgJIpgCCgZDb25maWcSFQoIZW5jb2RpbmcYASABKAlIAIgB",
            "ARIeChFzYW1wbGVfcmF0ZV9oZXJ0ehgCIAEoBUgBiAEBEhoKDWxhbmd1YWdl",
            "X2NvZGUYAyABKAVIAogBARIYCgtlbmFibGVfd29yZBgEIAEoCEgDiAEBEhIK",
            "BW1vZGVsGAUgASgFSASIAQESFAoMdHJhbnNsYXRlX3RvGAYgAygJEhgKC2Vu",
            "YWJsZV9ydWJ5GAcgASgISAWIAQFCCwoJX2VuY29kaW5nQhQKEl9zYW1wbGVf",
            "cmF0ZV9oZXJ0ekIQCg5fbGFuZ3VhZ2VfY29kZUIOCgxfZW5hYmxlX3dvcmRC",
            "CAoGX21vZGVsQg4KDF9lbmFibGVfcnVieSIYCgVBdWRpbxIPCgdjb250ZW50",
            "GAEgASgJIksKB1JlcXVlc3QSIAoGY29uZmlnGAEgASgLMhAueXlzeXN0ZW0u",
            "Q29uZmlnEh4KBWF1ZGlvGAIgASgLMg8ueXlzeXN0ZW0uQXVkaW8ieQoIUnVi",
            "eUluZm8SEwoLc3RhcnRfaW5kZXgYASABKAUSEQoJZW5kX2luZGV4GAIgASgF",
            "EgoKAnJiGAMgASgJEgoKAnJ0GAQgASgJEhUKDXByb251bmNpYXRpb24YBSAB",
            "KAkSFgoOb3RoZXJfcmVhZGluZ3MYBiADKAkifgoIV29yZEluZm8SEgoKc3Rh",
            "cnRfdGltZRgBIAEoARIQCghlbmRfdGltZRgCIAEoARIMCgR3b3JkGAMgASgJ",
            "Eg8KB3JlYWRpbmcYBCABKAkSFgoOcGFydF9vZl9zcGVlY2gYBSABKAkSFQoN",
            "cHJvbnVuY2lhdGlvbhgGIAEoCSJjCgZSZXN1bHQSEgoKdHJhbnNjcmlwdBgB",
            "IAEoCRIhCgV3b3JkcxgCIAMoCzISLnl5c3lzdGVtLldvcmRJbmZvEiIKBnJ1",
            "YmllcxgDIAMoCzISLnl5c3lzdGVtLlJ1YnlJbmZvIi0KCFJlc3BvbnNlEiEK",
            "B3Jlc3VsdHMYASADKAsyEC55eXN5c3RlbS5SZXN1bHQigQEKCkRpY3Rpb25h",
            "cnkSDAoEd29yZBgBIAEoCRIPCgdyZWFkaW5nGAIgASgJEhAKCGRpc2FibGVk",
            "GAMgASgIEgwKBHR5cGUYBCABKAkSDwoHcGF0dGVybhgFIAEoCRITCgtzZWFy",
            "Y2hfd29yZBgGIAEoCRIOCgZwb3NfaWQYByABKAUiTQoRRGljdGlvbmFyeUNv",
            "bnRleHQSKgoMZGljdGlvbmFyaWVzGAEgAygLMhQueXlzeXN0ZW0uRGljdGlv",
            "bmFyeRIMCgR0eXBlGAIgASgJIiYKBlBocmFzZRINCgV2YWx1ZRgBIAEoCRIN",
            "CgVib29zdBgCIAEoAiJBCg1QaHJhc2VDb250ZXh0EiEKB3BocmFzZXMYASAD",
            "KAsyEC55eXN5c3RlbS5QaHJhc2USDQoFYm9vc3QYAiABKAIi4AcKD1N0cmVh",
            "bWluZ0NvbmZpZxIVCghlbmNvZGluZxgBIAEoCUgAiAEBEh4KEXNhbXBsZV9y",
            "YXRlX2hlcnR6GAIgASgFSAGIAQESGgoNbGFuZ3VhZ2VfY29kZRgDIAEoBUgC",
            "iAEBEhgKC2VuYWJsZV93b3JkGAQgASgISAOIAQESEgoFbW9kZWwYBSABKAVI",
            "BIgBARIjChZlbmFibGVfaW50ZXJpbV9yZXN1bHRzGAYgASgISAWIAQESFAoM",
            "dHJhbnNsYXRlX3RvGAcgAygJEhgKC2VuYWJsZV9ydWJ5GAggASgISAaIAQES",
            "IAoTYXVkaW9fY2hhbm5lbF9jb3VudBgJIAEoBUgHiAEBEiwKH3NlZ21lbnRh",
            "dGlvbl9zaWxlbmNlX3RpbWVvdXRfbXMYCiABKAVICIgBARI4ChNkaWN0aW9u",
            "YXJ5X2NvbnRleHRzGAsgAygLMhsueXlzeXN0ZW0uRGljdGlvbmFyeUNvbnRl",
            "eHQSMAoPcGhyYXNlX2NvbnRleHRzGAwgAygLMhcueXlzeXN0ZW0uUGhyYXNl",
            "Q29udGV4dBIiChphdXRvX2RldGVjdF9sYW5ndWFnZV9jb2RlcxgNIAMoBRIf",
            "ChJlbmFibGVfdHJhbnNsYXRpb24YDiABKAhICYgBARIaCg1zaG9ydGVuX3Rl",
            "eHRzGA8gASgISAqIAQESGQoMcmV2aXNlX3RleHRzGBAgASgISAuIAQESKAob",
            "ZW5hYmxlX2F1dG9fZGV0ZWN0X2xhbmd1YWdlGBEgASgISAyIAQESJgoZY3Vz",
            "dG9tX3NwZWVjaF9lbmRwb2ludF9pZBhbIAEoCUgNiAEBEj8KF2N1c3RvbV9z",
            "cGVlY2hfZW5kcG9pbnRzGFwgAygLMh4ueXlzeXN0ZW0uQ3VzdG9tU3BlZWNo",
            "RW5kcG9pbnRCCwoJX2VuY29kaW5nQhQKEl9zYW1wbGVfcmF0ZV9oZXJ0ekIQ",
            "Cg5fbGFuZ3VhZ2VfY29kZUIOCgxfZW5hYmxlX3dvcmRCCAoGX21vZGVsQhkK",
            "F19lbmFibGVfaW50ZXJpbV9yZXN1bHRzQg4KDF9lbmFibGVfcnVieUIWChRf",
            "YXVkaW9fY2hhbm5lbF9jb3VudEIiCiBfc2VnbWVudGF0aW9uX3NpbGVuY2Vf",
            "dGltZW91dF9tc0IVChNfZW5hYmxlX3RyYW5zbGF0aW9uQhAKDl9zaG9ydGVu",
            "X3RleHRzQg8KDV9yZXZpc2VfdGV4dHNCHgocX2VuYWJsZV9hdXRvX2RldGVj",
            "dF9sYW5ndWFnZUIcChpfY3VzdG9tX3NwZWVjaF9lbmRwb2ludF9pZCJCChRD",
            "dXN0b21TcGVlY2hFbmRwb2ludBITCgtlbmRwb2ludF9pZBgBIAEoCRIVCg1s",
            "YW5ndWFnZV9jb2RlGAIgASgFIlgKDVN0cmVhbVJlcXVlc3QSEgoKYXVkaW9i",
            "eXRlcxgBIAEoDBIzChBzdHJlYW1pbmdfY29uZmlnGAIgASgLMhkueXlzeXN0",
            "ZW0uU3RyZWFtaW5nQ29uZmlnIi0KEVRyYW5zbGF0aW9uUmVzdWx0EgoKAnRv",
            "GAEgASgJEgwKBHRleHQYAiABKAkiMAoTU2hvcnRlblRleHRzRGV0YWlscxIZ",
            "ChFzaWxlbmNlX2J5dGVfc2l6ZRgBIAEoBSLVAgoMU3RyZWFtUmVzdWx0EhAK",
            "CGlzX2ZpbmFsGAEgASgIEhIKCnRyYW5zY3JpcHQYAiABKAkSIQoFd29yZHMY",
            "AyADKAsyEi55eXN5c3RlbS5Xb3JkSW5mbxIxCgx0cmFuc2xhdGlvbnMYBCAD",
            "KAsyGy55eXN5c3RlbS5UcmFuc2xhdGlvblJlc3VsdBIiCgZydWJpZXMYBSAD",
            "KAsyEi55eXN5c3RlbS5SdWJ5SW5mbxIRCglyZXN1bHRfaWQYBiABKAkSEgoK",
            "c3BlYWtlcl9pZBgHIAEoCRIeChZkZXRlY3RlZF9sYW5ndWFnZV9jb2RlGAgg",
            "ASgFEjwKFXNob3J0ZW5fdGV4dHNfZGV0YWlscxgJIAEoCzIdLnl5c3lzdGVt",
            "LlNob3J0ZW5UZXh0c0RldGFpbHMSDgoGb2Zmc2V0GAogASgFEhAKCGR1cmF0",
            "aW9uGAsgASgFIk0KEURpY3Rpb25hcnlIaXN0b3J5EigKCmRpY3Rpb25hcnkY",
            "ASABKAsyFC55eXN5c3RlbS5EaWN0aW9uYXJ5Eg4KBnNvdXJjZRgCIAEoCSJQ",
            "ChNGZWF0dXJlU3RyZWFtUmVzdWx0EjkKFGRpY3Rpb25hcnlfaGlzdG9yaWVz",
            "GAEgAygLMhsueXlzeXN0ZW0uRGljdGlvbmFyeUhpc3Rvcnki1QIKDlN0cmVh",
            "bVJlc3BvbnNlEh8KBWVycm9yGAEgASgLMhAueXlzeXN0ZW0uU3RhdHVzEiYK",
            "BnJlc3VsdBgCIAEoCzIWLnl5c3lzdGVtLlN0cmVhbVJlc3VsdBIzChBzdHJl",
            "YW1pbmdfY29uZmlnGAMgASgLMhkueXlzeXN0ZW0uU3RyZWFtaW5nQ29uZmln",
            "EhIKCnJlcXVlc3RfaWQYBCABKAkSLwoKZXZlbnRfdHlwZRgFIAEoDjIbLnl5",
            "c3lzdGVtLllZU3BlZWNoRXZlbnRUeXBlEhEKCXJlc3VsdF9pZBgGIAEoCRI1",
            "Cg5mZWF0dXJlX3Jlc3VsdBhbIAEoCzIdLnl5c3lzdGVtLkZlYXR1cmVTdHJl",
            "YW1SZXN1bHQSNgoSZmVhdHVyZV9ldmVudF90eXBlGFwgASgOMhoueXlzeXN0",
            "ZW0uRmVhdHVyZUV2ZW50VHlwZSIjChNNb3JwaG9sb2dpemVSZXF1ZXN0EgwK",
            "BHRleHQYASABKAkiWwoSTW9ycGhvbG9naXplUmVzdWx0EiEKBXdvcmRzGAEg",
            "AygLMhIueXlzeXN0ZW0uV29yZEluZm8SIgoGcnViaWVzGAIgAygLMhIueXlz",
            "eXN0ZW0uUnVieUluZm8iRAoUTW9ycGhvbG9naXplUmVzcG9uc2USLAoGcmVz",
            "dWx0GAEgASgLMhwueXlzeXN0ZW0uTW9ycGhvbG9naXplUmVzdWx0Kp4BChFZ",
            "WVNwZWVjaEV2ZW50VHlwZRILCgdVTktOT1dOEAASCQoFRVJST1IQARIVChFT",
            "UEVFQ0hfUkVDT0dOSVpFRBACEhIKDlRFWFRfU0hPUlRFTkVEEAMSEAoMVEVY",
            "VF9SRVZJU0VEEAQSEwoPVEVYVF9UUkFOU0xBVEVEEAUSDQoJSEVBUlRCRUFU",
            "EAYSEAoMU0VSVkVSX1JFQURZEAcqWAoQRmVhdHVyZUV2ZW50VHlwZRITCg9G",
            "RUFUVVJFX1VOS05PV04QABIVChFGRUFUVVJFX0NPTk5FQ1RFRBABEhgKFEZF",
            "QVRVUkVfRElTQ09OTkVDVEVEEAIy3QEKCFlZU3BlZWNoEkoKD1JlY29nbml6",
            "ZVN0cmVhbRIXLnl5c3lzdGVtLlN0cmVhbVJlcXVlc3QaGC55eXN5c3RlbS5T",
            "dHJlYW1SZXNwb25zZSIAKAEwARI0CglSZWNvZ25pemUSES55eXN5c3RlbS5S",
            "ZXF1ZXN0GhIueXlzeXN0ZW0uUmVzcG9uc2UiABJPCgxNb3JwaG9sb2dpemUS",
            "HS55eXN5c3RlbS5Nb3JwaG9sb2dpemVSZXF1ZXN0Gh4ueXlzeXN0ZW0uTW9y",
            "cGhvbG9naXplUmVzcG9uc2UiAEIFUAH4AQFiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and links them to the CLR types listed below. The empty
      // dependency array means every type the schema references must be declared in these same
      // bytes. The two enum types and 24 message entries are matched to the schema's declarations
      // by position, not by name, and so are each entry's property names to its fields. Inserting
      // or reordering one entry therefore misbinds every entry after it. The second name array
      // lists presence-tracked oneof members: Config names 7 properties but only 6 there, leaving
      // out TranslateTo, and StreamingConfig keeps 14 of its 19.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Obnoza.DalveTecEventType), typeof(global::Obnoza.FeatureEventType), }, null, new pbr::GeneratedClrTypeInfo[] {
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Status), global::Obnoza.Status.Parser, new[]{ "Code", "Message", "Details" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Config), global::Obnoza.Config.Parser, new[]{ "Encoding", "SampleRateHertz", "LanguageCode", "EnableWord", "Model", "TranslateTo", "EnableRuby" }, new[]{ "Encoding", "SampleRateHertz", "LanguageCode", "EnableWord", "Model", "EnableRuby" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Audio), global::Obnoza.Audio.Parser, new[]{ "Content" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Request), global::Obnoza.Request.Parser, new[]{ "Config", "Audio" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.RubyInfo), global::Obnoza.RubyInfo.Parser, new[]{ "StartIndex", "EndIndex", "Rb", "Rt", "Pronunciation", "OtherReadings" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.WordInfo), global::Obnoza.WordInfo.Parser, new[]{ "StartTime", "EndTime", "Word", "Reading", "PartOfSpeech", "Pronunciation" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Result), global::Obnoza.Result.Parser, new[]{ "Transcript", "Words", "Rubies" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Response), global::Obnoza.Response.Parser, new[]{ "Results" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Dictionary), global::Obnoza.Dictionary.Parser, new[]{ "Word", "Reading", "Disabled", "Type", "Pattern", "SearchWord", "PosId" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.DictionaryContext), global::Obnoza.DictionaryContext.Parser, new[]{ "Dictionaries", "Type" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.Phrase), global::Obnoza.Phrase.Parser, new[]{ "Value", "Boost" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.PhraseContext), global::Obnoza.PhraseContext.Parser, new[]{ "Phrases", "Boost" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.StreamingConfig), global::Obnoza.StreamingConfig.Parser, new[]{ "Encoding", "SampleRateHertz", "LanguageCode", "EnableWord", "Model", "EnableInterimResults", "TranslateTo", "EnableRuby", "AudioChannelCount", "SegmentationSilenceTimeoutMs", "DictionaryContexts", "PhraseContexts", "AutoDetectLanguageCodes", "EnableTranslation", "ShortenTexts", "ReviseTexts", "EnableAutoDetectLanguage", "CustomSpeechEndpointId", "CustomSpeechEndpoints" }, new[]{ "Encoding", "SampleRateHertz", "LanguageCode", "EnableWord", "Model", "EnableInterimResults", "EnableRuby", "AudioChannelCount", "SegmentationSilenceTimeoutMs", "EnableTranslation", "ShortenTexts", "ReviseTexts", "EnableAutoDetectLanguage", "CustomSpeechEndpointId" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.CustomSpeechEndpoint), global::Obnoza.CustomSpeechEndpoint.Parser, new[]{ "EndpointId", "LanguageCode" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.StreamRequest), global::Obnoza.StreamRequest.Parser, new[]{ "Audiobytes", "StreamingConfig" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.TranslationResult), global::Obnoza.TranslationResult.Parser, new[]{ "To", "Text" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.ShortenTextsDetails), global::Obnoza.ShortenTextsDetails.Parser, new[]{ "SilenceByteSize" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.StreamResult), global::Obnoza.StreamResult.Parser, new[]{ "IsFinal", "Transcript", "Words", "Translations", "Rubies", "ResultId", "SpeakerId", "DetectedLanguageCode", "ShortenTextsDetails", "Offset", "Duration" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.DictionaryHistory), global::Obnoza.DictionaryHistory.Parser, new[]{ "Dictionary", "Source" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.FeatureStreamResult), global::Obnoza.FeatureStreamResult.Parser, new[]{ "DictionaryHistories" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.StreamResponse), global::Obnoza.StreamResponse.Parser, new[]{ "Error", "Result", "StreamingConfig", "RequestId", "EventType", "ResultId", "FeatureResult", "FeatureEventType" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.MorphologizeRequest), global::Obnoza.MorphologizeRequest.Parser, new[]{ "Text" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.MorphologizeResult), global::Obnoza.MorphologizeResult.Parser, new[]{ "Words", "Rubies" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::Obnoza.MorphologizeResponse), global::Obnoza.MorphologizeResponse.Parser, new[]{ "Result" }, null, null, null, null)
            }));
    }
    #endregion
  }
}
#endregion
