using PraxismanagerV2.ViewModels;
using Xunit;

namespace PraxismanagerV2.Tests;

// Notification bell: an entry is remembered as seen under its key, and reading it updates the badge.
public class NotificationItemTests
{
    [Fact]
    public void Key_PrefersPersistKey_ReadStateRaisesUnreadOnlyOnChange()
    {
        var item = new NotificationItem { Type = "booking" };
        Assert.Equal(item.Id, item.Key);
        item.PersistKey = "dunning-remind:20260618:5";
        Assert.Equal("dunning-remind:20260618:5", item.Key);
        Assert.Equal("✓", item.Icon);

        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        item.IsRead = true;
        item.IsRead = true;
        Assert.False(item.IsUnread);
        Assert.Equal(new[] { nameof(NotificationItem.IsRead), nameof(NotificationItem.IsUnread) }, changed);
    }
}
