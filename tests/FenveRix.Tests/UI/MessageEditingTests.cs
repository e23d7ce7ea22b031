/*
 * Checks that moving to the previous message steps one index at a time through messages that share
 * a RemarkID, instead of jumping past the whole group.
 */
using ZalreLia.Models;
using ZalreLia.UI.MessageEditing;
using Xunit;

namespace FenveRix.Tests.UI;

public class MessageEditingTests
{
    [Fact]
    public void MovingPreviousPassesThroughDuplicateRemarkIdsToEarlierMessages()
    {
        // The messages have RemarkIDs 3, 5, 5 and 7 at indexes 0 to 3, and selecting the last 5
        // puts the navigator at index 2.
        var messages = new[] { 3, 5, 5, 7 }.Select(id => new DisplayMessage { RemarkID = id }).ToList();
        var navigator = new MessageEditingNavigator(messages, false);
        Assert.True(navigator.TrySelectLastByRemarkId(5, out _));

        // The first move reaches the other 5 at index 1, and only the second reaches 3 at index 0.
        Assert.True(navigator.TryMovePrevious(out _));
        Assert.Equal(1, navigator.Index);
        Assert.True(navigator.TryMovePrevious(out var second));
        Assert.Equal(3, second.RemarkID);
        Assert.Equal(0, navigator.Index);
    }
}
