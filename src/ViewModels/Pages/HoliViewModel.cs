/*
 * Decides whether the Holi page shows its disclaimer or its content, based on whether a flag file
 * exists under the user's application data folder. The constructor checks once, and accepting the
 * disclaimer writes the flag, so later instances open straight to the content. The two visibility
 * flags are always set as opposites.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class HoliViewModel : ObservableObject
{
    [ObservableProperty]
    private string _pageTitle = "Holi - Frauen Flowicklung";

    [ObservableProperty]
    private bool _isDisclaimerVisible;

    [ObservableProperty]
    private bool _isContentVisible;

    public HoliViewModel()
    {
        CheckDisclaimer();
    }

    private void CheckDisclaimer()
    {
        var flagFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", ".holi_accepted");
        if (File.Exists(flagFile))
        {
            IsDisclaimerVisible = false;
            IsContentVisible = true;
        }
        else
        {
            IsDisclaimerVisible = true;
            IsContentVisible = false;
        }
    }

    [RelayCommand]
    private void AcceptDisclaimer()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        // The folder must exist before the write below, which would otherwise throw.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        
        // Only the file's existence is checked later, so its text is never read.
        File.WriteAllText(Path.Combine(dir, ".holi_accepted"), "true");
        IsDisclaimerVisible = false;
        IsContentVisible = true;
    }
}
