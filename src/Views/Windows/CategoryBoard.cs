/*
 * Holds bindable view data for a board of timeline events: a titled, colored column whose event
 * list reports each change as a change of its Events property, and wrappers that pair an event
 * model with ready-made display texts.
 */
using PraxismanagerV2.Core.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PraxismanagerV2.Views.Windows
{
    public class CategoryBoard : INotifyPropertyChanged
    {
        public string Title { get; set; } = string.Empty;
        public string HeaderColor { get; set; } = "#3A5A40";
        public ObservableCollection<TimelineEventWrapper> Events { get; set; } = new ObservableCollection<TimelineEventWrapper>();

        public event PropertyChangedEventHandler? PropertyChanged;

        public CategoryBoard()
        {
            // Any add, remove, move or reset in the collection raises PropertyChanged for Events,
            // so bindings that read the list as a whole re-evaluate; Title and HeaderColor raise
            // no notification.
            Events.CollectionChanged += (s, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Events)));
        }
    }

    public class TimelineEventWrapper : INotifyPropertyChanged
    {
        public TimelineEventModel OriginalEvent { get; set; } = new TimelineEventModel();
        public string CleanText { get; set; } = string.Empty;
        public string YearAgeText { get; set; } = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
