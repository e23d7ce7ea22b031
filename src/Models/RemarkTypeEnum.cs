/*
 * The remark_type numbers the server gives a remark and DisplayMessage.RemarkType keeps: 0 is an
 * ordinary recognized remark (5 and 6 are system and image remarks, 10 an AI summary).
 */
namespace ZalreLia;

public static class RemarkTypeEnum
{
    public const int NonRemark = 0;
}

/// <summary>
/// The same numbers as the remark kinds a history reload turns into caption rows.
/// </summary>
public enum CaptionType
{
    Speech = 0,
    ChangeDetection = 5,
    Summary = 10,
}
