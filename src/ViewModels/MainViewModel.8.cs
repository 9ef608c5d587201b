using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PraxisConfig = PraxismanagerV2.Services.PraxisConfig;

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
        [ObservableProperty] private string _remoteBannerTitle = "";
        [ObservableProperty] private string _remoteBannerMessage = "";
        /// <summary>
        /// Unlike the other colour fields, which hold hex codes, this holds a colour name.
        /// </summary>
        [ObservableProperty] private string _remoteBannerColor = "Amber";
        [ObservableProperty] private Wpf.Ui.Controls.SymbolRegular _remoteBannerIcon = Wpf.Ui.Controls.SymbolRegular.Warning24;

        [ObservableProperty]
        private bool _isUltra;

        [ObservableProperty]
        private bool _isCloudConnected;

        [ObservableProperty]
        private string _cloudStatusText = "";

        [ObservableProperty]
        private string _cloudStatusColor = "#10B981";

        [ObservableProperty]
        private string _cloudStorageText = "";

        [ObservableProperty]
        private double _cloudStoragePercent;

        [ObservableProperty]
        private string _cloudStorageColor = "#10B981";

        [ObservableProperty]
        private string _cloudStorageBadge = "";

        [ObservableProperty]
        private string _smsQuotaText = "";

        [ObservableProperty]
        private double _smsQuotaPercent;

        [ObservableProperty]
        private string _smsQuotaColor = "#10B981";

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

        /// <summary>
        /// Replacing the whole collection raises a property change. Adding or removing items raises
        /// only the collection's own events.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NotificationItem> _notifications = new();

        [ObservableProperty]
        private bool _showUltraProfile;

        [ObservableProperty]
        private string _currentUserName = "User";

        [ObservableProperty]
        private string _currentUserJobTitle = "Arzt";

        [ObservableProperty]
        private string _currentUserInitials = "U";

        [ObservableProperty]
        private string _currentUserColor = "#3578E5";

        [ObservableProperty]
        private string _currentUserAvatar;

        /// <summary>
        /// Nothing here computes this from the avatar, so set both together.
        /// </summary>
        [ObservableProperty]
        private bool _currentUserHasAvatar;

        [ObservableProperty]
        private string _currentUserPresence = "Available";

        [ObservableProperty]
        private string _currentUserPresenceColor = "#10B981";

        [ObservableProperty]
        private string _currentUserPresenceLabel = "Verfuegbar";

        [ObservableProperty]
        private string _currentUserStatusText = "";

        [ObservableProperty]
        private bool _isProfileFlyoutOpen;

    }
}
