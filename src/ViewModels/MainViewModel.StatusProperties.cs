using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PraxismanagerV2.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit's source generator turns each [ObservableProperty] field into a public
        /// property that raises change notifications, which is why the class is partial. Bind to
        /// the generated names, not the fields.
        /// </summary>
        [ObservableProperty] private bool _isRemoteBannerVisible;

        [ObservableProperty]
        private bool _isUltra;

        [ObservableProperty]
        private bool _isCloudConnected;

        [ObservableProperty]
        private double _cloudStoragePercent;

        [ObservableProperty]
        private double _smsQuotaPercent;

        [ObservableProperty]
        private int _unreadChatMessagesCount;

        /// <summary>
        /// These flags are separate fields that nothing here derives from the counts, so code that
        /// sets a count must also set its matching flag.
        /// </summary>
        [ObservableProperty]
        private bool _hasUnreadChatMessages;

        [ObservableProperty]
        private bool _hasUnreadNotifications;

        [ObservableProperty]
        private int _unreadNotificationCount;

        [ObservableProperty]
        private bool _isNotificationPanelOpen;

        [ObservableProperty]
        private bool _showUltraProfile;

        /// <summary>
        /// Nothing here computes this from the avatar, so set both together.
        /// </summary>
        [ObservableProperty]
        private bool _currentUserHasAvatar;

        [ObservableProperty]
        private bool _isProfileFlyoutOpen;

    }
}
