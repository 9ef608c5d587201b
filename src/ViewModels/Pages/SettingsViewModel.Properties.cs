/*
 * Holds the bindable state of the settings page as private backing fields. The
 * CommunityToolkit.Mvvm source generator turns each [ObservableProperty] field into a public
 * property (for example _patientTagsList becomes PatientTagsList) that raises PropertyChanged when
 * its value changes. The fields cover tags and document templates, licence tiers, extra
 * master-data profiles and the calendar link, password inputs, import and upload progress, price
 * profiles and user management. The file holds no logic of its own; the class's methods read and
 * write these properties.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.VisualBasic;
using System.Windows.Controls;
using PraxismanagerV2.Core.Models;
using System.Net.Http;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using QRCoder;
using Velopack;
using Velopack.Sources;
using PraxismanagerV2.Services;
using VisibilityAlias = System.Windows.Visibility;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using ClosedXML.Excel;
using System.Security.Principal;
using Google.Apis.Auth;
using static System.Net.WebRequestMethods;
using PraxismanagerV2.ViewModels;
using Wpf.Ui.Appearance;
using TagItem = PraxismanagerV2.Core.Models.TagItem;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        // States
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<TagItem> _patientTagsList = new();
        /// <summary>
        /// Collections start as empty instances, so bindings never see null. Assigning a new
        /// collection notifies through the generated setter, while Add and Remove notify through
        /// ObservableCollection itself.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<PraxismanagerV2.Core.Models.DocumentTemplateItem> _documentTemplatesList = new();

        /// <summary>
        /// Null means no template is selected.
        /// </summary>
        [ObservableProperty]
        private PraxismanagerV2.Core.Models.DocumentTemplateItem? _selectedDocumentTemplate;

        [ObservableProperty]
        private bool _hasUnsavedTemplateChanges = false;

        /// <summary>
        /// The two tier flags are independent booleans, both false until set.
        /// </summary>
        [ObservableProperty]
        private bool _isPremium = false;

        [ObservableProperty]
        private bool _isUltra = false;

        [ObservableProperty]
        private bool _isCloudDatabaseActive = false;

        // ==========================================
        // BILLING & GOOGLE CALENDAR
        // ==========================================
        [ObservableProperty]
        private ObservableCollection<PraxismanagerV2.Core.Models.StammdatenProfil> _zusatzProfileList = new();

        [ObservableProperty]
        private PraxismanagerV2.Core.Models.StammdatenProfil? _selectedZusatzProfil;

        /// <summary>
        /// With no initializer this starts false.
        /// </summary>
        [ObservableProperty]
        private bool _isGoogleCalendarConnected;

        // Passwort-Felder (Anmeldedaten-Kachel)
        [ObservableProperty]
        private string _oldPassword = string.Empty;

        /// <summary>
        /// Password inputs start as empty strings rather than null.
        /// </summary>
        [ObservableProperty]
        private string _newPassword = string.Empty;

        [ObservableProperty]
        private string _confirmNewPassword = string.Empty;

        [ObservableProperty]
        private bool _includeLogFile = false;

        /// <summary>
        /// "---" is the placeholder shown until licence details are filled in.
        /// </summary>
        [ObservableProperty]
        private string _licenseStatusDisplay = "---";

        [ObservableProperty]
        private string _licenseExpiryDisplay = "---";

        /// <summary>
        /// The colour is kept as a #RRGGBB hex string rather than a brush.
        /// </summary>
        [ObservableProperty]
        private string _licenseColor = "#1677FF";

        [ObservableProperty]
        private bool _isImporting = false;

        [ObservableProperty]
        private bool _isUploadingPdf = false;

        /// <summary>
        /// This is a plain int starting at 0; nothing here limits its range.
        /// </summary>
        [ObservableProperty]
        private int _importProgressValue = 0;

        // Preise
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<PraxismanagerV2.Core.Models.PriceProfileModel> _priceProfilesList = new();

        [ObservableProperty]
        private PraxismanagerV2.Core.Models.PriceProfileModel? _selectedPriceProfile;

        /// <summary>
        /// Holds the service rows for the selected price profile as its own collection; changing
        /// SelectedPriceProfile does not refill it by itself.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ProfileLeistungItem> _selectedProfileLeistungen = new();

        // Benutzerverwaltung
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<PraxismanagerV2.Core.Models.UserEntity> _usersList = new();

        [ObservableProperty]
        private PraxismanagerV2.Core.Models.UserEntity? _selectedEditUser;

        /// <summary>
        /// This is kept apart from NewPassword, so setting a password for the edited user leaves
        /// the own-password fields untouched.
        /// </summary>
        [ObservableProperty]
        private string _newUserPassword = string.Empty;
    }
}
