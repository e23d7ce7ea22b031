/*
 * Checks that formatted resource strings keep every argument they are given, and that both date
 * helpers write the year, a zero-padded month and a zero-padded day.
 */
using ZalreLia.Extensions;
using ZalreLia.Properties;
using Xunit;

namespace FenveRix.Tests.UI;

public class ResourceTextTests
{
    [Fact]
    public void FormattedResourcesKeepTheirArgumentsAndTheDateFormatGivesYearMonthDay()
    {
        (string Format, object[] Args)[] cases =
        [
            (Resources.CurrentMeetingPassword, ["pw-4821"]),
            (Resources.DeviceInfo, ["Mic-A", "Speakers-B"]),
            (Resources.AIAssistantDays, [7d, 93d]),
            (Resources.RemainingSpeakerIdentificationTimeToday, ["25hours3minutes"]),
            (Resources.RemainingTimeToday, ["2hours", "40hours"]),
            (Resources.UpdateToLatestVersion, ["9.8.7"]),
            (Resources.UnableToAddUser, ["Alice, Bob"]),
            (Resources.UnableToRemoveUser, ["Carol"]),
            (Resources.WordAlreadyRegistered, ["Zalre"]),
        ];
        foreach (var (format, args) in cases)
        {
            // A placeholder numbered past the arguments makes Format throw, and a missing
            // placeholder drops its argument so Contains fails. Numbers such as 7d are checked
            // through their ToString text, "7".
            string text = string.Format(format, args);
            foreach (var arg in args)
                Assert.Contains(arg.ToString()!, text);
        }

        // Both helpers get 7 March 2024, as a DateTime and as an ISO string. Only the presence of
        // "2024", "03" and "07" is checked, not their order.
        foreach (var date in new[] { new DateTime(2024, 3, 7).ToStrJapaneseDate(), "2024-03-07T10:20:30".ToJapaneseDateFormat() })
        {
            Assert.Contains("2024", date);
            Assert.Contains("03", date);
            Assert.Contains("07", date);
        }
    }
}
