/*
 * Lists feature connection events. OriginalName keeps each protobuf enum name, and Unknown is
 * zero, the protobuf default.
 */
using Google.Protobuf.Reflection;

namespace Obnoza;
public enum FeatureEventType
{
    [OriginalName("FEATURE_UNKNOWN")]
    FeatureUnknown = 0,
    [OriginalName("FEATURE_CONNECTED")]
    FeatureConnected = 1,
    [OriginalName("FEATURE_DISCONNECTED")]
    FeatureDisconnected = 2
}
