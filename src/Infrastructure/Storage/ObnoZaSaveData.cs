/*
 * The usage totals kept in the encrypted "savedata" file: the date they belong to, today's and
 * this month's recognition time, today's speaker-separation time, and the AI summary request
 * counts for today and this month.
 */
namespace ZalreLia.Infrastructure.Storage;

public class ObnoZaSaveData
{
    public DateTime currentDateTime { get; set; }
    public long totalRecognitionMilliseconds { get; set; }
    public long totalRecognitionMillisecondsPerMonth { get; set; }
    public long totalDiarizationMilliseconds { get; set; }
    public int chatGPTDay { get; set; }
    public int chatGPTMonth { get; set; }
}
