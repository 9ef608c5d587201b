/*
 * Backs a settings page: it edits per-user permission checkboxes, changes the signed-in user's
 * password, lists rooms for online booking, previews the booking theme colour and gradient, binds
 * reminder options, and manages the employee list and invite codes. Permission editing runs in a
 * fixed order. BuildPermissionMatrixFor fills EditPermissionGroups from a user's UserPermissions
 * by matching item keys to property names through reflection. UpdatePermissionDependencies then
 * clears and disables items whose required item is unchecked, and CollectPermissionsFromMatrix
 * maps the checkboxes back the same way. Theme and reminder properties read and write Praxis
 * directly and raise notifications for every dependent property so bound controls stay in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Reflection;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Each item's Key is matched by reflection to a public instance property of
        /// UserPermissions with the same name. Items without a matching property keep whatever
        /// check state CreatePermissionGroups gave them.
        /// </summary>
        private void BuildPermissionMatrixFor(UserEntity user)
        {
            var groups = CreatePermissionGroups();
            // A null user yields a fresh UserPermissions, so the matrix shows its defaults.
            var perms = user?.GetPermissions() ?? new UserPermissions();
            var allProps = typeof(UserPermissions).GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => p.Name);
            foreach (var item in groups.SelectMany(g => g.Items))
            {
                if (allProps.TryGetValue(item.Key, out var prop))
                {
                    // Matching properties must hold bool values, because the result is unboxed to
                    // bool. A null value counts as unchecked.
                    item.IsChecked = (bool)(prop.GetValue(perms) ?? false);
                }
                // Because of this subscription, toggling any checkbox re-runs the dependency pass
                // over the whole matrix.
                item.Changed += UpdatePermissionDependencies;
            }
            // EditPermissionGroups and EditUserIsMaster are set before
            // UpdatePermissionDependencies runs, because that method reads both.
            EditPermissionGroups = new ObservableCollection<PermissionGroupViewModel>(groups);
            EditUserIsMaster = user?.IsMaster ?? false;
            // For a master account the whole matrix is disabled.
            IsPermissionMatrixEnabled = !EditUserIsMaster;
            UpdatePermissionDependencies();
            RefreshMasterToggleState(user);
        }

        /// <summary>
        /// Enables each item only when its RequiresKey item is checked and the user is not master,
        /// and unchecks items whose requirement is not met.
        /// </summary>
        private void UpdatePermissionDependencies()
        {
            // Unchecking items below can raise Changed, which is wired back to this method. The
            // flag makes such nested calls return at once, and the finally block resets it even if
            // an exception occurs.
            if (_updatingDeps) return;
            _updatingDeps = true;
            try
            {
                // Keys must be unique across all groups, since ToDictionary throws on a duplicate
                // key.
                var all = EditPermissionGroups.SelectMany(g => g.Items).ToDictionary(i => i.Key);
                // Three passes let a chain of requirements cascade whatever the item order.
                // Example: C requires B, B requires A, order C,B,A, with A unchecked. In pass 1, C
                // still sees B checked, then B is cleared. In pass 2, C is cleared. Chains longer
                // than the pass count may not fully settle.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (var item in all.Values)
                    {
                        // A RequiresKey that names no item in the matrix counts as unmet.
                        bool reqMet = item.RequiresKey == null || (all.TryGetValue(item.RequiresKey, out var req) && req.IsChecked);
                        item.IsEnabled = !EditUserIsMaster && reqMet;
                        if (!reqMet && item.IsChecked)
                        {
                            item.IsChecked = false;
                        }
                    }
                }
            }
            finally
            {
                _updatingDeps = false;
            }
        }

        /// <summary>
        /// Reverse of the build step. Keys without a property are ignored, and properties without
        /// an item keep the defaults of a new UserPermissions.
        /// </summary>
        private UserPermissions CollectPermissionsFromMatrix()
        {
            var perms = new UserPermissions();
            var allProps = typeof(UserPermissions).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                                  .ToDictionary(p => p.Name);
            foreach (var item in EditPermissionGroups.SelectMany(g => g.Items))
            {
                if (allProps.TryGetValue(item.Key, out var prop))
                {
                    prop.SetValue(perms, item.IsChecked);
                }
            }
            return perms;
        }

        [RelayCommand]
        private void SetAllPermissions(string mode)
        {
            // Masters are not edited here. A mode of "all" checks everything and any other value
            // clears everything.
            if (EditUserIsMaster) return;
            bool checkAll = mode == "all";
            // If setting IsChecked raises Changed, the dependency pass can uncheck an item whose
            // requirement comes later in the list. Repeating the loop checks it again once its
            // requirement is set.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var item in EditPermissionGroups.SelectMany(g => g.Items))
                {
                    item.IsChecked = checkAll;
                }
            }
            // A final pass recomputes IsEnabled for every item after the bulk change.
            UpdatePermissionDependencies();
        }

        /// <summary>
        /// Read through on each access, so it reflects whoever is signed in now.
        /// </summary>
        public UserEntity CurrentUser => AppSession.CurrentUser;

        [RelayCommand]
        private async Task ChangeMyPasswordAsync()
        {
            if (CurrentUser == null) return;

            // The old and new passwords must both be non-blank, and the new one must equal the
            // confirmation exactly.
            if (string.IsNullOrWhiteSpace(MyProfileOldPassword) || string.IsNullOrWhiteSpace(MyProfileNewPassword) || MyProfileNewPassword != MyProfileConfirmPassword)
            {
                _snackbarService.Show("Fehler", "Bitte alle Passwort-Felder korrekt ausfüllen. Das neue Passwort muss übereinstimmen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            // Alten Hash prüfen
            var saltBytes = Convert.FromBase64String(CurrentUser.PasswordSalt);
            // The old password is hashed with the stored Base64 salt and compared as a string
            // against the stored hash.
            var oldHash = _cryptoService.HashPasswordWithArgon2(MyProfileOldPassword, saltBytes);

            if (oldHash != CurrentUser.PasswordHash)
            {
                _snackbarService.Show("Fehler", "Das alte Passwort ist falsch.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            // Neues Passwort setzen
            var newSalt = new byte[16];
            // A fresh 16-byte random salt means the new hash differs from the old one even if the
            // same password is chosen again.
            RandomNumberGenerator.Fill(newSalt);

            // The salt is stored as Base64, matching how it is decoded above for verification.
            CurrentUser.PasswordSalt = Convert.ToBase64String(newSalt);
            CurrentUser.PasswordHash = _cryptoService.HashPasswordWithArgon2(MyProfileNewPassword, newSalt);
            // Re-wrap the stored chat key with the new password-derived key,
            // otherwise future sign-ins could not unwrap the existing key.
            CurrentUser.ChatKeyWrapped = PraxismanagerV2.Helpers.ChatKeyService.WrapForPassword(
                MyProfileNewPassword, CurrentUser.ChatKeyWrapped, MyProfileOldPassword);

            // The fields are updated in memory first and then saved. If the save throws, the input
            // fields are not cleared and no success message appears.
            await _databaseService.SaveUserAsync(CurrentUser);

            // Felder zurücksetzen
            MyProfileOldPassword = string.Empty;
            MyProfileNewPassword = string.Empty;
            MyProfileConfirmPassword = string.Empty;

            _snackbarService.Show("Erfolgreich", "Dein Passwort wurde erfolgreich geändert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
        }

        // Raum-Auswahl für Online-Buchung – aus Praxis.Rooms
        public List<RoomItem> BookingRoomOptions
        {
            get
            {
                // The signature covers Id, Name, ColorHex and IsActive of every room. The list is
                // rebuilt only when it changes, so repeated binding reads return the same list
                // instance. Renaming one room, for example, changes the signature and triggers a
                // rebuild.
                var src = Praxis?.Rooms ?? new List<RoomItem>();
                var sig = string.Join("|", src.Select(r => $"{r.Id}:{r.Name}:{r.ColorHex}:{r.IsActive}"));
                if (_bookingRoomOptionsCache == null || sig != _bookingRoomOptionsSignature)
                {
                    _bookingRoomOptionsSignature = sig;
                    // Order is an empty-Id placeholder first, then active rooms, then inactive
                    // rooms with " (inaktiv)" appended. All entries are new RoomItem copies, so
                    // these names never touch Praxis.Rooms.
                    var list = new List<RoomItem> { new RoomItem { Id = string.Empty, Name = "— kein Raum —", ColorHex = "#9CA3AF" } };
                    list.AddRange(src.Where(r => r.IsActive).Select(r => new RoomItem { Id = r.Id, Name = r.Name, ColorHex = r.ColorHex }));
                    list.AddRange(src.Where(r => !r.IsActive).Select(r => new RoomItem { Id = r.Id, Name = r.Name + " (inaktiv)", ColorHex = r.ColorHex, IsActive = false }));
                    _bookingRoomOptionsCache = list;
                }
                return _bookingRoomOptionsCache;
            }
        }

        /// <summary>
        /// Shown only in an ULTRA session with at least one active room.
        /// </summary>
        public bool ShowBookingRoomSelection => AppSession.IsUltra && Praxis?.Rooms?.Any(r => r.IsActive) == true;

        /// <summary>
        /// Clearing the cache forces a rebuild on the next read even when the signature is
        /// unchanged.
        /// </summary>
        public void RefreshRoomOptions()
        {
            _bookingRoomOptionsCache = null;
            OnPropertyChanged(nameof(BookingRoomOptions));
            OnPropertyChanged(nameof(ShowBookingRoomSelection));
        }

        private void ActivateUltraInRunningSession() {
            try {
                // Acts only when the license tier, trimmed and compared case-insensitively, is
                // ULTRA and the session is not already Ultra, so repeated calls do nothing. Any
                // exception in these steps is swallowed.
                if (!string.Equals(Praxis?.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase) || AppSession.IsUltra) return;
                AppSession.IsUltra = true;
                RefreshPermissions();
                // MainViewModel is resolved from App.Services. If it is not available, the session
                // start is skipped.
                var main = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<MainViewModel>(App.Services);
                main?.StartSessionAsync();
            } catch { }
        }


        // ----------------- THEMA: Verlauf + Farbe (echte UI-Vorschau) -----------------
        public string ThemeGradientKey
        {
            get
            {
                // The key is derived by substring match, with "Heller" checked first. "Verlauf
                // Heller" gives Heller, a text containing both words also gives Heller, and
                // anything else without "Dunkler" gives Keiner.
                var s = Praxis?.OnlineBooking?.ThemeGradientStyle ?? string.Empty;
                if (s.IndexOf("Heller", StringComparison.OrdinalIgnoreCase) >= 0) return "Heller";
                if (s.IndexOf("Dunkler", StringComparison.OrdinalIgnoreCase) >= 0) return "Dunkler";
                return "Keiner";
            }
            set
            {
                if (Praxis?.OnlineBooking == null) return;
                // A blank value is stored as Keiner. Other values are stored verbatim and re-read
                // through the substring match above.
                var v = string.IsNullOrWhiteSpace(value) ? "Keiner" : value;
                if (Praxis.OnlineBooking.ThemeGradientStyle == v) return;
                Praxis.OnlineBooking.ThemeGradientStyle = v;
                NotifyThemeChanged();
            }
        }

        public double ThemeGradientIntensityValue
        {
            // Defaults to 50 when there is no OnlineBooking section.
            get => Praxis?.OnlineBooking?.ThemeGradientIntensity ?? 50;
            set
            {
                if (Praxis?.OnlineBooking == null) return;
                // The value is clamped to 0..100 and rounded to an int. For example, 73.6 becomes
                // 74 and 140 becomes 100.
                var v = (int)Math.Round(Math.Max(0, Math.Min(100, value)));
                if (Praxis.OnlineBooking.ThemeGradientIntensity == v) return;
                Praxis.OnlineBooking.ThemeGradientIntensity = v;
                NotifyThemeChanged();
            }
        }

        public bool IsThemeGradientActive => ThemeGradientKey != "Keiner";
        /// <summary>
        /// Shows the colour as #RRGGBB. An empty or unparsable value shows ParseColor's fallback
        /// colour instead.
        /// </summary>
        public string ThemeColorHexDisplay => NormalizeHex(Praxis?.OnlineBooking?.ThemeColor);

        public Brush ThemePreviewBrush
        {
            get
            {
                var baseColor = ParseColor(Praxis?.OnlineBooking?.ThemeColor);
                // For Keiner the end colour equals the base colour, so only the solid brush is
                // used.
                var end = GradientEndColor(baseColor, ThemeGradientKey, ThemeGradientIntensityValue);
                if (ThemeGradientKey == "Keiner")
                    return Frozen(new SolidColorBrush(baseColor));
                // The gradient runs diagonally from top-left to bottom-right. Freezing makes the
                // brush immutable and usable across threads.
                var brush = new LinearGradientBrush(baseColor, end, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                brush.Freeze();
                return brush;
            }
        }

        public Brush ThemePreviewTextBrush
        {
            get
            {
                var baseColor = ParseColor(Praxis?.OnlineBooking?.ThemeColor);
                var end = GradientEndColor(baseColor, ThemeGradientKey, ThemeGradientIntensityValue);
                // The text colour is picked against the channel-wise midpoint of the gradient. A
                // white midpoint has luminance 1.0 and gets dark text; anything at or below 0.6
                // gets white text.
                var mid = System.Windows.Media.Color.FromRgb((byte)((baseColor.R + end.R) / 2), (byte)((baseColor.G + end.G) / 2), (byte)((baseColor.B + end.B) / 2));
                return Frozen(new SolidColorBrush(Luminance(mid) > 0.6 ? System.Windows.Media.Color.FromRgb(31, 41, 55) : System.Windows.Media.Colors.White));
            }
        }

        /// <summary>
        /// Also raises Praxis so bindings into the model refresh. NotifyThemeChangedLight raises
        /// the same set without Praxis.
        /// </summary>
        public void NotifyThemeChanged()
        {
            OnPropertyChanged(nameof(Praxis));
            OnPropertyChanged(nameof(ThemeGradientKey));
            OnPropertyChanged(nameof(ThemeGradientIntensityValue));
            OnPropertyChanged(nameof(IsThemeGradientActive));
            OnPropertyChanged(nameof(ThemeColorHexDisplay));
            OnPropertyChanged(nameof(ThemePreviewBrush));
            OnPropertyChanged(nameof(ThemePreviewTextBrush));
        }


        // ----------------- ERINNERUNGEN -----------------
        public bool AutoReminderEnabledValue
        {
            // Defaults apply when Praxis is null: reminders off, e-mail on, SMS off.
            get => Praxis?.AutoReminderEnabled ?? false;
            set { if (Praxis == null || Praxis.AutoReminderEnabled == value) return; Praxis.AutoReminderEnabled = value; NotifyReminderChanged(); }
        }
        public bool AutoReminderEmailEnabledValue
        {
            get => Praxis?.AutoReminderEmailEnabled ?? true;
            set { if (Praxis == null || Praxis.AutoReminderEmailEnabled == value) return; Praxis.AutoReminderEmailEnabled = value; NotifyReminderChanged(); }
        }
        public bool AutoReminderSmsEnabledValue
        {
            get => Praxis?.AutoReminderSmsEnabled ?? false;
            set { if (Praxis == null || Praxis.AutoReminderSmsEnabled == value) return; Praxis.AutoReminderSmsEnabled = value; NotifyReminderChanged(); }
        }
        public bool IsReminder24
        {
            // Any stored value other than 48 counts as 24 hours. For example, 72 shows
            // IsReminder24 as true.
            get => (Praxis?.AutoReminderHours ?? 24) != 48;
            // Only a true value is acted on, as a radio button sets its newly chosen option. A
            // false value is ignored, so the other option keeps the stored hours.
            set { if (value && Praxis != null) { Praxis.AutoReminderHours = 24; NotifyReminderChanged(); } }
        }
        public bool IsReminder48
        {
            get => (Praxis?.AutoReminderHours ?? 24) == 48;
            set { if (value && Praxis != null) { Praxis.AutoReminderHours = 48; NotifyReminderChanged(); } }
        }

        /// <summary>
        /// All five properties are raised because a change of hours affects both radio properties
        /// at once.
        /// </summary>
        private void NotifyReminderChanged()
        {
            OnPropertyChanged(nameof(AutoReminderEnabledValue));
            OnPropertyChanged(nameof(AutoReminderEmailEnabledValue));
            OnPropertyChanged(nameof(AutoReminderSmsEnabledValue));
            OnPropertyChanged(nameof(IsReminder24));
            OnPropertyChanged(nameof(IsReminder48));
        }

        private void NotifyThemeChangedLight()
        {
            OnPropertyChanged(nameof(ThemeGradientKey));
            OnPropertyChanged(nameof(ThemeGradientIntensityValue));
            OnPropertyChanged(nameof(IsThemeGradientActive));
            OnPropertyChanged(nameof(ThemeColorHexDisplay));
            OnPropertyChanged(nameof(ThemePreviewBrush));
            OnPropertyChanged(nameof(ThemePreviewTextBrush));
        }


        [RelayCommand]
        private void SetThemeColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex) || Praxis?.OnlineBooking == null) return;
            Praxis.OnlineBooking.ThemeColor = NormalizeHex(hex);
            NotifyThemeChanged();
        }

        private static Brush Frozen(SolidColorBrush b) { b.Freeze(); return b; }

        /// <summary>
        /// Alpha is dropped, so "#80FF0000" becomes "#FF0000". Named colours accepted by
        /// ColorConverter, such as "Red", become hex as well.
        /// </summary>
        private static string NormalizeHex(string hex)
        {
            var c = ParseColor(hex);
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        private static System.Windows.Media.Color ParseColor(string hex)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                {
                    // ColorConverter throws on text it cannot parse. The exception is caught and
                    // the fallback colour is returned.
                    var obj = System.Windows.Media.ColorConverter.ConvertFromString(hex.Trim());
                    // Rebuilding with FromRgb forces full opacity whatever alpha the input had.
                    if (obj is System.Windows.Media.Color cc) return System.Windows.Media.Color.FromRgb(cc.R, cc.G, cc.B);
                }
            }
            catch { }
            return System.Windows.Media.Color.FromRgb(16, 185, 129);
        }

        private static double Luminance(System.Windows.Media.Color c)
        {
            // Relative luminance as in sRGB: each channel is linearised and then weighted. The
            // result ranges from 0 for black to 1 for white.
            double Ch(byte v) { var x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
            return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        }

        private static System.Windows.Media.Color Blend(System.Windows.Media.Color c, byte target, double ratio)
        {
            // Moves each channel linearly toward the target, clamps it, and truncates the result.
            // Example: v=100, target=255, ratio 0.5 gives 177.5, which becomes 177.
            byte B(byte v) => (byte)Math.Max(0, Math.Min(255, v + (target - v) * ratio));
            return System.Windows.Media.Color.FromRgb(B(c.R), B(c.G), B(c.B));
        }

        private static System.Windows.Media.Color GradientEndColor(System.Windows.Media.Color baseColor, string key, double intensity)
        {
            var a = Math.Max(0, Math.Min(100, intensity)) / 100.0;
            // Intensity 0..100 maps the lightening ratio to 0.15..0.70 and the darkening ratio to
            // 0.10..0.55. At 50, Heller blends 0.425 toward white. Any other key returns the base
            // colour unchanged.
            if (key == "Heller") return Blend(baseColor, 255, 0.15 + 0.55 * a);
            if (key == "Dunkler") return Blend(baseColor, 0, 0.10 + 0.45 * a);
            return baseColor;
        }

        public async Task LoadUsersAsync()
        {
            // Nur der Master darf die Mitarbeiterliste sehen:
            // Ohne diese Prüfung lädt jeder User die komplette Mitarbeiterliste.
            if (!IsMasterUser)
            {
                // UsersList is changed on the UI dispatcher because it is bound to the view and
                // this method may resume off the UI thread.
                Application.Current.Dispatcher.Invoke(() => { UsersList.Clear(); });
                return;
            }

            var users = await _databaseService.GetAllUsersAsync();
            // ----------------- TEAM-ZUWACHS: remember the first (oldest) master as the owner -----------------
            _ownerUserId = users.Where(x => x.Role == "Master").OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).Select(x => x.Id).FirstOrDefault() ?? string.Empty;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only the master (owner account) sees every employee.
                UsersList.Clear();
                // Employees are listed alphabetically by Username.
                foreach (var user in users.OrderBy(x => x.Username))
                {
                    UsersList.Add(user);
                }
            });
            
        }

        [RelayCommand]
        private void EditUser(UserEntity user)
        {
            // Selecting a user rebuilds the matrix from that user's stored permissions, which
            // discards unsaved checkbox changes for the previously selected user.
            SelectedEditUser = user;
            NewUserPassword = string.Empty;
            BuildPermissionMatrixFor(user);
        }

        [RelayCommand]
        private void CancelEditUser()
        {
            // Only the selection and the password field are cleared. The matrix and UsersList are
            // left as they are.
            SelectedEditUser = null;
            NewUserPassword = string.Empty;
        }

        [RelayCommand]
        private void CopyUserInviteCode(UserEntity? user)
        {
            // An explicit command parameter takes precedence over the selected user.
            var target = user ?? SelectedEditUser;
            if (target == null)
            {
                return;
            }

            // Ids starting with "NEW_" mark users created by AddNewUser that have not yet been
            // saved, and an invite code needs a stored Id.
            if (string.IsNullOrWhiteSpace(target.Id) || target.Id.StartsWith("NEW_", StringComparison.OrdinalIgnoreCase))
            {
                _snackbarService.Show("Hinweis", "Bitte speichere den neuen Mitarbeiter zuerst, bevor du den Einladungs-Code kopierst.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
                return;
            }

            // The license key is looked up in this order: Praxis.LicenseKey, then LicenseKeyInput,
            // then the settings file. The first non-blank value wins.
            var licenseKey = Praxis?.LicenseKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                licenseKey = LicenseKeyInput?.Trim() ?? string.Empty;
            }

            // Fallback: aktuellen Lizenzschluessel ueber die Settings-Datei der Master-Praxis suchen.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                try
                {
                    if (File.Exists(_settingsFilePath))
                    {
                        var json = File.ReadAllText(_settingsFilePath);
                        // Property names are matched case-insensitively. Any read or parse error
                        // leaves the key blank, so the message below is shown.
                        var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        licenseKey = settings?.Praxis?.LicenseKey?.Trim() ?? string.Empty;
                    }
                }
                catch
                {
                    // Ignorieren und Meldung unten zeigen.
                }
            }

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                _snackbarService.Show("Kein Lizenzschlüssel", "Es wurde kein aktiver Lizenzschlüssel in den Praxiseinstellungen gefunden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
                return;
            }

            // The code is derived from the license key, user Id and username. A blank result
            // returns without any message.
            var inviteCode = Helpers.TeamInviteCodeHelper.CreateInviteCode(licenseKey, target.Id, target.Username);
            if (string.IsNullOrWhiteSpace(inviteCode))
            {
                return;
            }

            try
            {
                // Clipboard access can fail when another process holds the clipboard. The
                // exception message is then shown instead of the success notice.
                System.Windows.Clipboard.SetText(inviteCode);
                _snackbarService.Show(
                    "Einladungs-Code kopiert",
                    $"Code für '{target.Username}' kopiert! Beim Start auf dem Mitarbeiter-PC einfach in das Lizenzfeld einfügen.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.Copy24),
                    TimeSpan.FromSeconds(4));
            }
            catch (Exception ex)
            {
                _snackbarService.Show("Fehler", "Zwischenablage nicht erreichbar: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
            }
        }

        [RelayCommand]
        private void AddNewUser()
        {
            // The "NEW_" prefix plus 32 hex digits from the Guid marks this user as unsaved, which
            // CopyUserInviteCode checks.
            var newUser = new UserEntity
            {
                Id = "NEW_" + Guid.NewGuid().ToString("N"),
                Username = "Neuer Mitarbeiter",
                Role = "Mitarbeiter",
                ColorHex = "#3A5A40"
            };
            // The new user starts with a default permission set and is added, selected and loaded
            // into the matrix at once, so the edit panel opens on it.
            newUser.SetPermissions(new UserPermissions());
            UsersList.Add(newUser);
            SelectedEditUser = newUser;
            NewUserPassword = string.Empty;
            BuildPermissionMatrixFor(newUser);
        }
    }
}
