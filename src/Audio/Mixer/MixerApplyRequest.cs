/*
 * Identifies the mixer run a late result belongs to: the signed-in user, the meeting and the
 * session coordinator that were current when it was requested. The panel applies the result only
 * while all three are still current.
 */
using ZalreLia.Audio.Mixer;
using ZalreLia.Models;

namespace ZalreLia;

internal sealed record MixerApplyRequest(UserInfo? User, string Meeting, MixerSessionCoordinator? Coordinator);
