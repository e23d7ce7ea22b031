/*
 * Works on the static saved-password map of MeetingPasswordService, so the state set by each call
 * carries into the next assert.
 */
using ZalreLia.Services.Meetings;
using Xunit;

namespace FenveRix.Tests.History;

public class MeetingPasswordServiceTests
{
    [Fact]
    public void SavedPasswordMapReplacesRemovesAndIsReloadedPerUser()
    {
        MeetingPasswordService.StorePassword("m1", "pw1");
        MeetingPasswordService.StorePassword("m1", "pw2");
        Assert.Equal("pw2", MeetingPasswordService.GetSavedPassword("m1"));
        MeetingPasswordService.RemovePassword("m1");
        Assert.False(MeetingPasswordService.ContainsSavedPassword("m1"));
        // A removed or unknown meeting gives an empty string, not null.
        Assert.Equal("", MeetingPasswordService.GetSavedPassword("m1"));

        // a user with nothing stored gets an empty map in place of the current one
        MeetingPasswordService.StorePassword("m3", "pw3");
        // A random user code has nothing stored, so loading it replaces the current map with an
        // empty one.
        MeetingPasswordService.ReadFromLocalStore(Guid.NewGuid().ToString("N"));
        Assert.False(MeetingPasswordService.ContainsSavedPassword("m3"));
    }
}
