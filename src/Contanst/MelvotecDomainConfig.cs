/*
 * Holds the texts and domain lists for a usage-rules prompt. The heading, three rule lines and two
 * button labels are read from Resources once, when the class is first used. AcceptanceDomain and
 * RefusalDomain list e-mail domains by name.
 */
namespace ZalreLia.Contanst;

public class MelvotecDomainConfig
{
    /// <summary>
    /// Set to false at initialization and readonly, so it cannot change at run time.
    /// </summary>
    public static readonly bool IsRequirementPopupEnabled = false;
    public static readonly string HeaderTitle = Resources.RequestEveryoneAtMelvotec;
    public static readonly string BodyTitle = Resources.FollowOperationalRules;
    public static readonly string Body1 = Resources.ConfidentialInfoRestriction;
    public static readonly string Body2 = Resources.InformParticipantsBeforeRecording;
    public static readonly string Body3 = Resources.ProhibitUseOutsideBusinessHours;
    public static readonly string AcceptText = Resources.Accept;
    public static readonly string DeclineText = Resources.Reject;

    public static List<string> AcceptanceDomain = new List<string>()
    {
        "plant-a.corp.example",
        "plant-b.corp.example",
        "plant-c.corp.example",
        "plant-d.corp.example",
    };

    public static List<string> RefusalDomain = new List<string>()
    {
        "corp.example",
        "corp-sub.example",
        "corp-sub.example",
        "corp-alt1.example",
        "corp-care.example",
        "corp-alt2.example",
        "corp-alt3.example",
        "corp-jp.example",
        "corp-alt4.example",
        "partner.example",
        "partner-alt.example",
    };
}
