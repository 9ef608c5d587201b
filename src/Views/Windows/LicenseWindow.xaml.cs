/*
 * Collects a 16-character key typed or pasted into four text boxes of four characters each. A
 * paste is first run through TeamInviteCodeHelper. If it parses as a team invite, the decoded
 * license replaces the pasted text, and the invited user's id and name are kept and shown in a
 * hint. Any paste that cleans to at least 16 characters is split across all four boxes. Typing
 * moves focus forward once a box holds four characters. Activate joins the boxes with hyphens into
 * FinalLicenseKey and closes with DialogResult true, so callers read the properties after the
 * dialog closes.
 */
using PraxismanagerV2.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class LicenseWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Written only by BtnActivate_Click, as four uppercased groups joined by hyphens, e.g.
        /// "ABCD-EFGH-IJKL-MNOP".
        /// </summary>
        public string FinalLicenseKey { get; private set; } = string.Empty;
        /// <summary>
        /// Filled by a paste that parsed as a team invite; the next paste that does not parse
        /// resets it to empty.
        /// </summary>
        public string InvitedUserId { get; private set; } = string.Empty;
        public string InvitedUsername { get; private set; } = string.Empty;

        public LicenseWindow()
        {
            InitializeComponent();

            // The owner is set only when a main window exists and is not this window, because WPF
            // rejects a window as its own owner.
            if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow != this)
                this.Owner = System.Windows.Application.Current.MainWindow;

            txt1.Focus();
        }

        private void Txt_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string rawText = (string)e.DataObject.GetData(typeof(string));

                // Code entschlüsseln, wenn es eine Team-Einladung ist
                if (TeamInviteCodeHelper.TryParseInviteCode(rawText, out string decryptedLicense, out string uId, out string uName))
                {
                    // From here on the decoded license, not the invite code, is what gets split
                    // into the boxes.
                    rawText = decryptedLicense;
                    this.InvitedUserId = uId;
                    this.InvitedUsername = uName;

                    if (!string.IsNullOrWhiteSpace(uName))
                    {
                        txtInviteHint.Text = $"✓ Team-Einladung für „{uName}“ erkannt";
                        txtInviteHint.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    this.InvitedUserId = string.Empty;
                    this.InvitedUsername = string.Empty;
                    txtInviteHint.Visibility = Visibility.Collapsed;
                }

                // Example: "abcd-efgh-ijkl-mnop " becomes "ABCDEFGHIJKLMNOP" (16 characters),
                // giving ABCD, EFGH, IJKL, MNOP; characters past 16 are dropped, and shorter text
                // falls through to the normal paste.
                string cleaned = rawText.Replace("-", "").Trim().ToUpper();
                if (cleaned.Length >= 16)
                {
                    txt1.Text = cleaned.Substring(0, 4);
                    txt2.Text = cleaned.Substring(4, 4);
                    txt3.Text = cleaned.Substring(8, 4);
                    txt4.Text = cleaned.Substring(12, 4);
                    txt4.Focus();
                    // Cancelling the paste command keeps the raw clipboard text from also being
                    // inserted into the box that received it.
                    e.CancelCommand();
                }
            }
        }

        private void Txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the first three boxes advance focus; txt4 is the last and keeps focus.
            if (sender is TextBox currentBox && currentBox.Text.Length == 4)
            {
                if (currentBox.Name == "txt1") txt2.Focus();
                else if (currentBox.Name == "txt2") txt3.Focus();
                else if (currentBox.Name == "txt3") txt4.Focus();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string fullKey = $"{txt1.Text}-{txt2.Text}-{txt3.Text}-{txt4.Text}".ToUpper();
            // 19 is 16 key characters plus three hyphens, so any shorter total means the code is
            // incomplete.
            if (fullKey.Length != 19) { AppDialog.Show("Bitte gib einen vollständigen 16-stelligen Code ein.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            FinalLicenseKey = fullKey;
            DialogResult = true;
            Close();
        }
    }
}
