using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Appointments part: the HOLI page shows its content only once the disclaimer was accepted, and
// the acceptance lasts for later visits (a flag file in the program's AppData folder). Runs alone,
// as other tests move the data folder (XDG_CONFIG_HOME) while they run.
[CollectionDefinition(nameof(AppointmentsTests), DisableParallelization = true)]
[Collection(nameof(AppointmentsTests))]
public class AppointmentsTests
{
    [Fact]
    public void HoliPage_DisclaimerAcceptedOnceThenContentShown()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        var flag = Path.Combine(dir, ".holi_accepted");
        bool existed = File.Exists(flag);
        try
        {
            if (existed) File.Delete(flag);

            var first = new HoliViewModel();
            Assert.True(first.IsDisclaimerVisible);
            Assert.False(first.IsContentVisible);

            first.AcceptDisclaimerCommand.Execute(null);
            Assert.False(first.IsDisclaimerVisible);
            Assert.True(first.IsContentVisible);
            Assert.True(File.Exists(flag));

            var later = new HoliViewModel();
            Assert.False(later.IsDisclaimerVisible);
            Assert.True(later.IsContentVisible);
        }
        finally
        {
            if (!existed && File.Exists(flag)) File.Delete(flag);
            else if (existed && !File.Exists(flag)) File.WriteAllText(flag, "true");
        }
    }
}
