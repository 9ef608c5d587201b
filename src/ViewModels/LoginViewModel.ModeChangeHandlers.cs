/*
 * Resizes the login window and refreshes wizard bindings when the recovery-mode, first-start and
 * setup-step properties change, through the CommunityToolkit change hooks these partial methods
 * implement. First-start sizing takes precedence over recovery sizing.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using Velopack;
using WindowsApp = System.Windows.Application;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        partial void OnIsRecoveryModeChanged(bool value)
        {
            // During first start the size set by OnIsFirstStartChanged stays in place. Otherwise
            // recovery mode only toggles the height, for example true gives 800 and false gives
            // 700.
            if (!IsFirstStart)
            {
                WindowHeight = value ? 800 : 700;
            }
        }

        partial void OnIsFirstStartChanged(bool value)
        {
            if (value)
            {
                WindowWidth = 920;
                WindowHeight = 840;
            }
            else
            {
                // Leaving first start resets the height to 700 without checking IsRecoveryMode.
                WindowWidth = 580;
                WindowHeight = 700;
            }
        }

        partial void OnFirstStartStepChanged(int value)
        {
            // The view learns of new values for these step-dependent properties only through these
            // explicit notifications.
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
