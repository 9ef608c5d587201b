/*
 * Wraps a RezeptItem as read-only properties for binding and re-raises its change notifications.
 * Assigning Item moves the subscription to the new object. Any change on the item re-announces
 * every forwarded property, so derived values such as Dosierung refresh. HasWarningForPatient is
 * state held only on the wrapper.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Wrapper für RezeptItem mit zusätzlichen UI-Properties
    /// </summary>
    public class RezeptItemWrapper : INotifyPropertyChanged
    {
        private RezeptItem _item = new RezeptItem();
        public RezeptItem Item 
        { 
            get => _item;
            set 
            {
                // Detaches from the previous item so its later changes no longer reach this
                // wrapper.
                if (_item != null) _item.PropertyChanged -= Item_PropertyChanged;
                // A null assignment becomes an empty RezeptItem, so _item is never null after a
                // set.
                _item = value ?? new RezeptItem();
                _item.PropertyChanged += Item_PropertyChanged;
                // An empty property name tells WPF bindings to refresh every property.
                OnPropertyChanged(string.Empty);
            }
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Forwards the item's own property name first, then every wrapper property, because a
            // derived value like Dosierung can change when a differently named item property
            // changes.
            OnPropertyChanged(e.PropertyName ?? string.Empty);
            OnPropertyChanged(nameof(Praeparat));
            OnPropertyChanged(nameof(PZN));
            OnPropertyChanged(nameof(Menge));
            OnPropertyChanged(nameof(Dosierung));
            OnPropertyChanged(nameof(Darreichungsform));
            OnPropertyChanged(nameof(Kategorie));
            OnPropertyChanged(nameof(IsMischung));
            OnPropertyChanged(nameof(SchemaDisplay));
            OnPropertyChanged(nameof(Zusammensetzung));
            OnPropertyChanged(nameof(HasZusammensetzung));
            OnPropertyChanged(nameof(InfoPreview));
            OnPropertyChanged(nameof(TypDisplay));
        }

        public string Praeparat => Item?.Praeparat ?? "";
        public string PZN => Item?.PZN ?? "";
        public string Menge => Item?.Menge ?? "";
        /// <summary>
        /// Prefers VollstaendigeDosierungDisplay and falls back to the item's Dosierung when that
        /// is null, empty or whitespace.
        /// </summary>
        public string Dosierung => string.IsNullOrWhiteSpace(Item?.VollstaendigeDosierungDisplay) ? Item?.Dosierung ?? "" : Item.VollstaendigeDosierungDisplay;
        public string Darreichungsform => Item?.Darreichungsform ?? "";
        /// <summary>
        /// An item with no Kategorie is shown as "Medikament".
        /// </summary>
        public string Kategorie => Item?.Kategorie ?? "Medikament";
        public bool IsMischung => Item?.IsMischung ?? false;
        public string SchemaDisplay => Item?.SchemaDisplay ?? "";
        public string Zusammensetzung => Item?.Zusammensetzung ?? "";
        public bool HasZusammensetzung => Item?.HasZusammensetzung ?? false;
        public string InfoPreview => Item?.InfoPreview ?? "";
        public string TypDisplay => Item?.TypDisplay ?? "";
        
        private bool _hasWarningForPatient = false;
        public bool HasWarningForPatient 
        {
            get => _hasWarningForPatient;
            set { _hasWarningForPatient = value; OnPropertyChanged(nameof(HasWarningForPatient)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
