/*
 * Holds a constant switch set to true, so any code that tests it always sees it enabled.
 */
namespace ZalreLia.Speech.Text;

internal static class RubyOptimizationOptions
{
    internal const bool Enabled = true;
}
