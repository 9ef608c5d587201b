using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Data.Database;
using PraxismanagerV2.Data.DTOs;
using PraxismanagerV2.Data.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using Velopack;
using WindowsApp = System.Windows.Application;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property that raises
        /// PropertyChanged. Bindings and code should go through that property, since writing the
        /// field directly notifies nothing.
        /// </summary>
        [ObservableProperty]
        private string _setupLogoPath;

        [ObservableProperty]
        private BitmapImage? _setupLogoImage;

        [ObservableProperty]
        private string _setupPdfColor;

        [ObservableProperty]
        private string _setupFont;

        [ObservableProperty]
        private string _setupBackupPath;

        [ObservableProperty]
        private string _setupStartTime;

        [ObservableProperty]
        private string _setupEndTime;

        [ObservableProperty]
        private string _setupPassword;

        [ObservableProperty]
        private string _setupConfirmPassword;

        [ObservableProperty]
        private double _setupPasswordStrengthValue;

        [ObservableProperty]
        private string _setupPasswordStrengthText;

        [ObservableProperty]
        private string _setupPasswordStrengthColor;

        [ObservableProperty]
        private string _setupRecoveryEmail;

        [ObservableProperty]
        private string _setupSmtpServer;

        [ObservableProperty]
        private string _setupSmtpPort;

        [ObservableProperty]
        private string _setupSmtpUser;

        [ObservableProperty]
        private string _setupSmtpPassword;

        [ObservableProperty]
        private string _smtpAutoDetectedText;

        [ObservableProperty]
        private bool _acceptedEula;

        [ObservableProperty]
        private bool _acceptedAvv;

        [ObservableProperty]
        private bool _acceptedPrivacy;

        [ObservableProperty]
        private string _praxisName;

        [ObservableProperty]
        private string _inhaberName;

        [ObservableProperty]
        private string _berufsbezeichnung;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _loadingStatus;

        [ObservableProperty]
        private double _loadingProgress;

        [ObservableProperty]
        private bool _isWindowsHelloAvailable;

        [ObservableProperty]
        private bool _setupMicrosoftConnected;

        [ObservableProperty]
        private string _setupMicrosoftAccountEmail;

        [ObservableProperty]
        private bool _setupEnableMicrosoftEmail;

        [ObservableProperty]
        private bool _setupGoogleConnected;

        /// <summary>
        /// Only the plain login window grows for recovery mode: 800 high with it, 700 without.
        /// During first start the wizard keeps its larger size.
        /// </summary>
        partial void OnIsRecoveryModeChanged(bool value)
        {
            if (!IsFirstStart)
            {
                WindowHeight = value ? 800 : 700;
            }
        }

        /// <summary>
        /// The first-start wizard uses 920 by 840. Leaving it restores the 580 by 700 login window.
        /// </summary>
        partial void OnIsFirstStartChanged(bool value)
        {
            if (value)
            {
                WindowWidth = 920;
                WindowHeight = 840;
            }
            else
            {
                WindowWidth = 580;
                WindowHeight = 700;
            }
        }

        /// <summary>
        /// Bindings to the step markers, the back and skip availability and the button text refresh
        /// only through these calls when the step changes. A new property that depends on the step
        /// needs its own line here, or the screen keeps showing the previous step.
        /// </summary>
        partial void OnFirstStartStepChanged(int value)
        {
            OnPropertyChanged(nameof(IsStep1Active));
            OnPropertyChanged(nameof(IsStep2Active));
            OnPropertyChanged(nameof(IsStep3Active));
            OnPropertyChanged(nameof(IsStep4Active));
            OnPropertyChanged(nameof(IsStep5Active));
            OnPropertyChanged(nameof(IsStep1Done));
            OnPropertyChanged(nameof(IsStep2Done));
            OnPropertyChanged(nameof(IsStep3Done));
            OnPropertyChanged(nameof(IsStep4Done));
            OnPropertyChanged(nameof(CanGoBackSetup));
            OnPropertyChanged(nameof(CanSkipCurrentStep));
            OnPropertyChanged(nameof(NextSetupStepButtonText));
        }
    }
}
