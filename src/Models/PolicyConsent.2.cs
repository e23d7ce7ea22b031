/*
 * Records one user's acceptance of a policy document as plain strings that serialize directly.
 * MarkAccepted stamps every acceptance field at once: null arguments become empty strings, the
 * time is written as current UTC in round-trip "o" format, and IsAccepted is set.
 */
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.Models
{
    public class PolicyConsent
    {
        public PolicyDocumentType Type { get; set; }

        public string AcceptedVersion { get; set; } = string.Empty;

        public string AcceptedAt { get; set; } = string.Empty;

        public string AcceptedLocale { get; set; } = string.Empty;

        public string Source { get; set; } = string.Empty;

        public string DocumentId { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public string UserCode { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a newly constructed record already counts as accepted.
        /// HasAcceptedVersion stays false until a non-empty version is stored.
        /// </summary>
        public bool IsAccepted { get; set; } = true;

        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Derived from AcceptedVersion and excluded from Newtonsoft.Json output.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasAcceptedVersion => !string.IsNullOrEmpty(AcceptedVersion);

        public void MarkAccepted(
            string version,
            string locale,
            string source,
            string documentId,
            string appVersion,
            string userCode)
        {
            Type = Type;
            AcceptedVersion = version ?? string.Empty;
            AcceptedAt = DateTime.UtcNow.ToString("o");
            AcceptedLocale = locale ?? string.Empty;
            Source = source ?? string.Empty;
            DocumentId = documentId ?? string.Empty;
            AppVersion = appVersion ?? string.Empty;
            UserCode = userCode ?? string.Empty;
            IsAccepted = true;

            // A positive schema version, for example one read from stored data, is kept. Only zero
            // or negative values are raised to 1.
            if (SchemaVersion <= 0)
            {
                SchemaVersion = 1;
            }
        }
    }
}
