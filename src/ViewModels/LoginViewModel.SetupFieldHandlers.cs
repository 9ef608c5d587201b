/*
 * Reacts to edits in the setup wizard's fields. It resets the ultra-user password check when the
 * selected user or password changes, and starts the license check as soon as a valid invite code
 * is entered. It also scores password strength for the meter and prefills the recovery address and
 * SMTP server and port from the e-mail domain. Each handler is a change hook that runs after its
 * bound value changes, and several raise notifications for derived properties so bound controls
 * re-read them.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Npgsql;
using PraxismanagerV2.Core.Models;
using Velopack;
using Microsoft.Web.WebView2.Core;

namespace PraxismanagerV2.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    partial void OnSetupSelectedUltraUserChanged(PraxismanagerV2.Core.Models.UserEntity value)
    {
        // A new selection invalidates any earlier verification and clears the typed password, so
        // the new user must be checked again.
        SetupUltraUserVerified = false;
        SetupUltraUserPassword = string.Empty;
        if (value != null) SetupMainUserName = value.Username;

        // These derived properties depend on the selected user, so bindings must be told to
        // re-read them.
        OnPropertyChanged(nameof(SetupIsUltraMasterSelected));
        OnPropertyChanged(nameof(SetupIsUltraEmployeeSelected));
        OnPropertyChanged(nameof(CanSkipCurrentStep));
        OnPropertyChanged(nameof(NextSetupStepButtonText));
    }

    partial void OnSetupUltraUserPasswordChanged(string value)
    {
        // If the user manually changes the password text, require password check again
        SetupUltraUserVerified = false;
    }

    partial void OnSetupLicenseKeyChanged(string value)
    {
        // No detection runs while IsLoading is set, so values assigned during a load never start a
        // second check.
        if (IsLoading) return;

        if (PraxismanagerV2.Helpers.TeamInviteCodeHelper.TryParseInviteCode(value, out _, out _, out _))
        {
            // Invite token detected - trigger the complete verify flow so
            // the user doesn’t have to click Continue
            _ = CheckLicenseAndLoadUsersAsync(false);
        }
    }

    partial void OnSetupLicenseTierChanged(string value) => RefreshLicenseUI();

    /// <summary>
    /// HasSetupLogo is derived from the path, so its binding needs an explicit notification.
    /// </summary>
    partial void OnSetupLogoPathChanged(string value) => OnPropertyChanged(nameof(HasSetupLogo));

    partial void OnSetupPasswordChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            SetupPasswordStrengthValue = 0;
            SetupPasswordStrengthText = "Bitte Passwort eingeben";
            SetupPasswordStrengthColor = "#757575";
            return;
        }

        // Scores add up to at most 100. For example, "abc" gives 20 (Kurz), "abcdef" gives 45
        // (Gut), and "Abc12345" gives 20+25+15+15 = 75 (Sehr stark).
        int score = 20;
        if (value.Length >= 6) score += 25;
        if (value.Length >= 10) score += 25;
        if (value.Any(char.IsDigit) || value.Any(ch => !char.IsLetterOrDigit(ch))) score += 15;
        if (value.Any(char.IsUpper) && value.Any(char.IsLower)) score += 15;

        SetupPasswordStrengthValue = Math.Min(100, score);
        if (score < 45)
        {
            SetupPasswordStrengthText = "Passwort-Stärke: Kurz";
            SetupPasswordStrengthColor = "#D97706"; // Orange/Yellow
        }
        else if (score < 75)
        {
            SetupPasswordStrengthText = "Passwort-Stärke: Gut";
            SetupPasswordStrengthColor = "#0288D1"; // Blue
        }
        else
        {
            SetupPasswordStrengthText = "Passwort-Stärke: Sehr stark ✓";
            SetupPasswordStrengthColor = "#2E7D32"; // Green
        }
    }

    partial void OnSetupSmtpUserChanged(string value)
    {
        // Without an '@' the hint is cleared, and server, port and recovery address keep their
        // current values.
        if (string.IsNullOrWhiteSpace(value) || !value.Contains('@'))
        {
            SmtpAutoDetectedText = string.Empty;
            return;
        }

        // Auch das Recovery-Adressfeld sofort vorbefüllen (falls noch leer) – der User spart so
        // das manuelle Kopieren nach einem Provider-Wechsel.
        if (string.IsNullOrWhiteSpace(SetupRecoveryEmail))
        {
            SetupRecoveryEmail = value.Trim();
        }

        var domain = value.Substring(value.IndexOf('@') + 1).Trim().ToLowerInvariant();

        // Prefix cases match any top-level domain, and the other cases match only the listed
        // names. Every known provider maps to port 587, and unknown domains give a null pair.
        var (detectedServer, detectedPort) = domain switch
        {
            string d when d.StartsWith("gmx.") => ("mail.gmx.net", "587"),
            "web.de" or "email.de" => ("smtp.web.de", "587"),
            string d when d.StartsWith("t-online.") => ("securesmtp.t-online.de", "587"),
            "gmail.com" or "googlemail.com" => ("smtp.gmail.com", "587"),
            string d when d.StartsWith("ionos.") || d.StartsWith("1und1.") => ("smtp.ionos.de", "587"),
            string d when d.StartsWith("strato.") => ("smtp.strato.de", "587"),
            "icloud.com" or "me.com" or "mac.com" => ("smtp.mail.me.com", "587"),
            string d when d.StartsWith("outlook.") || d.StartsWith("hotmail.") || d.StartsWith("live.") => ("smtp-mail.outlook.com", "587"),
            "freenet.de" => ("mx.freenet.de", "587"),
            "posteo.de" or "posteo.net" => ("posteo.de", "587"),
            "mailbox.org" => ("smtp.mailbox.org", "587"),
            string d when d.StartsWith("yahoo.") => ("smtp.mail.yahoo.com", "587"),
            _ => ((string?)null, (string?)null)
        };

        // A known domain overwrites any server and port already entered, while an unknown one
        // leaves them as they are.
        if (detectedServer != null && detectedPort != null)
        {
            SetupSmtpServer = detectedServer;
            SetupSmtpPort = detectedPort;
            SmtpAutoDetectedText = $"⚡ Automatisch erkannt ({detectedServer})";
        }
        else
        {
            SmtpAutoDetectedText = string.Empty;
        }
    }
}
