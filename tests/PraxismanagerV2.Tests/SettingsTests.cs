using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Settings: a price profile's own price for a service is handed on only when it really changes
// (null = back to the standard price); a permission box reports only its checked state.
public class SettingsTests
{
    [Fact]
    public void ProfilePrice_ReportsRealChangesOnly()
    {
        var seen = new List<decimal?>();
        var item = new ProfileLeistungItem { Ziffer = "1", StandardPreis = 50m };
        item.OnCustomPriceChanged = (i, p) => { Assert.Same(item, i); seen.Add(p); };

        item.CustomPrice = 45m;
        item.CustomPrice = 45m;
        item.CustomPrice = null;

        Assert.Equal(new decimal?[] { 45m, null }, seen);
        Assert.Null(item.CustomPrice);
    }

    [Fact]
    public void PermissionItem_ChangedOnlyForCheckedState()
    {
        int changed = 0;
        var item = new PermissionItemViewModel { Key = "EditInvoices", RequiresKey = "ViewInvoices" };
        item.Changed += () => changed++;

        item.IsEnabled = false;
        item.IsChecked = true;
        item.IsChecked = true;
        item.IsChecked = false;

        Assert.Equal(2, changed);
    }
}
