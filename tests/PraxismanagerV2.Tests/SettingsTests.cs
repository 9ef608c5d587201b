using System.Runtime.CompilerServices;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Settings: a user's permissions in the database and in the permission matrix; a price profile's
// own price for a service is handed on only when it really changes (null = back to the standard
// price); a permission box reports only its checked state.
[Collection("app data folder")]
public class SettingsTests
{
    // A user is stored with permissions and read back. Opening the user in the matrix takes back a
    // stored permission whose requirement is missing, and unticking a requirement takes back what
    // rests on it. (The settings page's constructor needs the WPF runtime, so it is skipped.)
    [Fact]
    public async Task User_SavedWithPermissionsAndReadBack_PermissionWithoutRequirementTakenBack()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var user = new UserEntity { Username = "anna", Role = "Mitarbeiter" };
        user.SetPermissions(new UserPermissions { ViewPatients = false, ViewMedicalRecords = true, ViewCalendar = true, ViewOthersCalendar = true, EditOthersAppointments = true });
        await db.SaveUserAsync(user);
        var loaded = await db.GetUserAsync(user.Id);
        Assert.Equal((false, true, true), (loaded!.GetPermissions().ViewPatients, loaded.GetPermissions().ViewMedicalRecords, loaded.GetPermissions().EditOthersAppointments));

        var vm = (SettingsViewModel)RuntimeHelpers.GetUninitializedObject(typeof(SettingsViewModel));
        vm.EditUserCommand.Execute(loaded);
        PermissionItemViewModel Item(string key) => vm.EditPermissionGroups.SelectMany(g => g.Items).Single(i => i.Key == key);
        Assert.False(Item("ViewMedicalRecords").IsChecked);
        Assert.True(Item("EditOthersAppointments").IsChecked);

        Item("ViewCalendar").IsChecked = false;
        Assert.Equal((false, false), (Item("ViewOthersCalendar").IsChecked, Item("EditOthersAppointments").IsChecked));
        Assert.False(Item("EditOthersAppointments").IsEnabled);
    }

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
