/*
 * Keeps a software microphone gain between 0 and 10. A NaN or infinite input becomes the default
 * 3.0 instead of a bound, so 12.5 gives 10 but positive infinity gives 3.0.
 */
using System;

namespace ZalreLia.Audio.Settings;

public static class MicrophoneSoftwareGainPolicy
{
    public const double Default = 3.0;
    public const double Minimum = 0.0;
    public const double Maximum = 10.0;

    public static double Clamp(double gain)
    {
        if (double.IsNaN(gain) || double.IsInfinity(gain))
        {
            return Default;
        }
        return Math.Clamp(gain, Minimum, Maximum);
    }
}
