/*
 * Shared marker strings, each wrapped in braces, and a key string, kept as constants.
 */
namespace ZalreLia.Contanst
{
    public class KeyConst
    {
        public const string Hash = "{###}";
        public const string Asterisk = "{***}";
        public const string LegacyEncryptionKey = "LEGACY_ENCRYPTION_KEY_PLACEHOLDER";
    }
}
