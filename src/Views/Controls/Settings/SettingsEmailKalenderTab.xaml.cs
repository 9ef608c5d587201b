using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// E-Mail and calendar settings: SMTP sender data and the Google calendars that block
    /// appointment slots. Each calendar row is a GoogleCalendarItem; a change to a row is written
    /// back through IGoogleCalendarService.SaveCalendarConfigs. The feature tour shows two demo
    /// calendars here, which are never saved.
    /// </summary>
    public partial class SettingsEmailKalenderTab : UserControl
    {
        private readonly ObservableCollection<GoogleCalendarItem> _calendars = new();
        private bool _demoActive;

        public SettingsEmailKalenderTab()
        {
            InitializeComponent();
            CalendarList.ItemsSource = _calendars;
            Loaded += (_, _) => LoadCalendars(GetService()?.GetCalendarConfigs());
        }

        private static IGoogleCalendarService? GetService() => App.Services?.GetService<IGoogleCalendarService>();

        private void LoadCalendars(List<GoogleCalendarConfig>? configs)
        {
            if (_demoActive) return;
            var vm = DataContext as SettingsViewModel;
            var rooms = vm?.BookingRoomOptions ?? new List<Core.Models.RoomItem>();
            var owners = App.Services?.GetService<AppointmentsViewModel>()?.OwnerOptions.ToList()
                         ?? new List<AppointmentsViewModel.OwnerOption>();

            _calendars.Clear();
            foreach (var c in configs ?? new List<GoogleCalendarConfig>())
            {
                var item = new GoogleCalendarItem
                {
                    Id = c.Id,
                    Name = c.Name,
                    ColorHex = c.ColorHex,
                    AccessRole = c.AccessRole,
                    IsPrimary = c.IsPrimary,
                    IsWritable = c.IsWritable,
                    IsVisibleInView = c.IsVisibleInView,
                    IsUltra = AppSession.IsUltra,
                    ShowPrivateOption = AppSession.IsUltra,
                    ShowRoomOption = rooms.Count > 1,
                    ShowOwnerOption = owners.Count > 1,
                    RoomOptions = rooms,
                    OwnerOptions = owners,
                    IsSelected = c.IsSelected,
                    IsPrivate = c.IsPrivate,
                    BlockOnline = c.BlockOnline,
                    DefaultRoomId = c.DefaultRoomId,
                    DefaultOwnerUserId = c.DefaultOwnerUserId
                };
                item.OnChanged = SaveCalendars;
                _calendars.Add(item);
            }
        }

        private void SaveCalendars()
        {
            if (_demoActive) return;
            GetService()?.SaveCalendarConfigs(_calendars.Select(i => new GoogleCalendarConfig
            {
                Id = i.Id,
                Name = i.Name,
                ColorHex = i.ColorHex,
                AccessRole = i.AccessRole,
                IsPrimary = i.IsPrimary,
                IsPrivate = i.IsPrivate,
                IsSelected = i.IsSelected,
                IsVisibleInView = i.IsVisibleInView,
                BlockOnline = i.BlockOnline,
                DefaultRoomId = i.DefaultRoomId,
                DefaultOwnerUserId = i.DefaultOwnerUserId
            }).ToList());
        }

        private async void RefreshCalendars_Click(object sender, RoutedEventArgs e)
        {
            var service = GetService();
            if (service == null) return;
            try { LoadCalendars(await service.RefreshAndGetCalendarConfigsAsync()); }
            catch { LoadCalendars(service.GetCalendarConfigs()); }
        }

        /// <summary>Feature tour: two demo calendars instead of the real list, never saved.</summary>
        public void EnableTourDemoCalendars()
        {
            _demoActive = true;
            _calendars.Clear();
            _calendars.Add(new GoogleCalendarItem { Id = "demo-praxis", Name = "Praxis (Demo)", IsPrimary = true, IsSelected = true, IsUltra = AppSession.IsUltra });
            _calendars.Add(new GoogleCalendarItem { Id = "demo-privat", Name = "Privat (Demo)", ColorHex = "#7C3AED", IsUltra = AppSession.IsUltra });
        }

        /// <summary>Ends the tour's demo and shows the stored calendars again.</summary>
        public void DisableTourDemoCalendars()
        {
            if (!_demoActive) return;
            _demoActive = false;
            LoadCalendars(GetService()?.GetCalendarConfigs());
        }
    }
}
