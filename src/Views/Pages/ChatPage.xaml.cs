/*
 * Wires a chat view model to its page. The page groups the conversation list by Section and
 * scrolls to the end whenever messages change. It passes load and unload on to the view model's
 * commands. Right-clicking a message stores it in _contextMessage and opens a popup whose reply,
 * copy and delete handlers act on that stored message.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using PraxismanagerV2.Core;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Pages
{
    public partial class ChatPage : Page
    {
        /// <summary>
        /// Message that was last right-clicked. It stays set after the popup closes, so each
        /// context handler checks it for null.
        /// </summary>
        private ChatMessageItem? _contextMessage;

        public ChatPage(ChatViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            var view = CollectionViewSource.GetDefaultView(viewModel.Conversations);
            // GetDefaultView returns the same view for the same collection, so without this count
            // check a new page would add a duplicate grouping.
            if (view is not null && view.GroupDescriptions.Count == 0)
                view.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
            viewModel.Messages.CollectionChanged += Messages_CollectionChanged;
        }

        private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Scrolling waits until Loaded priority so the newly added message has been laid out
            // and the end really is the bottom.
            Dispatcher.BeginInvoke(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Loaded);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ((ChatViewModel)DataContext).Messages.CollectionChanged -= Messages_CollectionChanged;
            ((ChatViewModel)DataContext).Messages.CollectionChanged += Messages_CollectionChanged;
            ((ChatViewModel)DataContext).LoadedCommand.Execute(null);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ((ChatViewModel)DataContext).Messages.CollectionChanged -= Messages_CollectionChanged;
            ((ChatViewModel)DataContext).UnloadedCommand.Execute(null);
        }

        private void Message_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ChatMessageItem msg)
            {
                _contextMessage = msg;
                
                // Show delete only for own messages or if master
                BtnDelete.Visibility = msg.IsOwn || AppSession.IsMaster ? Visibility.Visible : Visibility.Collapsed;
                
                // Show popup after the current event (click) completes to prevent IsOpen=false race
                Dispatcher.BeginInvoke(() => 
                {
                    MessageContextPopup.IsOpen = true;
                }, System.Windows.Threading.DispatcherPriority.Input);

                // Marking the click as handled keeps it from bubbling on to other handlers.
                e.Handled = true;
            }
        }

        private void ContextReply_Click(object sender, RoutedEventArgs e)
        {
            // The popup closes even when no message is stored.
            MessageContextPopup.IsOpen = false;
            if (_contextMessage != null)
            {
                ((ChatViewModel)DataContext).ReplyToMessageCommand.Execute(_contextMessage);
                // Focus moves to the input box so a reply can be typed straight away.
                MessageInput.Focus();
            }
        }

        private void ContextCopy_Click(object sender, RoutedEventArgs e)
        {
            MessageContextPopup.IsOpen = false;
            if (_contextMessage != null)
            {
                Clipboard.SetText(_contextMessage.MainText);
            }
        }

        private void ContextDelete_Click(object sender, RoutedEventArgs e)
        {
            // The delete command gets the stored message, and the view model decides what happens
            // to it.
            MessageContextPopup.IsOpen = false;
            if (_contextMessage != null)
            {
                ((ChatViewModel)DataContext).DeleteMessageCommand.Execute(_contextMessage);
            }
        }
    }
}
