/*
 * Holds the settings for one calendar row in a settings view. Identity and access fields are plain
 * auto-properties. The selection, privacy, blocking and default room/owner values raise
 * PropertyChanged and then call OnChanged, but only when their value actually changes. Setting
 * IsSelected also notifies ShowUltraDetails, because that flag depends on it. The three blocking
 * choices come from one static list shared by all items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// Key is the value stored in GoogleCalendarItem.BlockOnline and Label is its display text. The
    /// default key "Immer" matches BlockOnline's default.
    /// </summary>
    public class BlockOnlineOption
    {
        public string Key { get; init; } = "Immer";
        public string Label { get; init; } = string.Empty;
    }

    public class GoogleCalendarItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Because this list is static, BlockOnlineOptions returns the same instance for every
        /// item.
        /// </summary>
        private static readonly List<BlockOnlineOption> SharedBlockOptions = new()
        {
            new() { Key = "Immer", Label = "Blockiert immer" },
            new() { Key = "NurBeschäftigt", Label = "Nur wenn „Beschäftigt“" },
            new() { Key = "Nie", Label = "Blockiert nie" }
        };

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ColorHex { get; set; } = "#0288D1";
        public string AccessRole { get; set; } = "owner";
        public bool IsPrimary { get; set; }
        public bool IsWritable { get; set; } = true;
        public bool IsReadOnly => !IsWritable;
        public bool IsVisibleInView { get; set; } = true;

        // Ultra-Felder
        public bool IsUltra { get; set; }
        public bool ShowPrivateOption { get; set; }
        public bool ShowRoomOption { get; set; }
        public bool ShowOwnerOption { get; set; }

        /// <summary>
        /// True only when both flags are set. For example, IsUltra true with IsSelected false gives
        /// false.
        /// </summary>
        public bool ShowUltraDetails => IsUltra && IsSelected;
        public List<BlockOnlineOption> BlockOnlineOptions => SharedBlockOptions;
        public List<Core.Models.RoomItem> RoomOptions { get; set; } = new();
        public List<PraxismanagerV2.ViewModels.Pages.AppointmentsViewModel.OwnerOption> OwnerOptions { get; set; } = new();

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); RaisePropertyChanged(nameof(ShowUltraDetails)); OnChanged?.Invoke(); } }
        }

        private bool _isPrivate;
        public bool IsPrivate
        {
            get => _isPrivate;
            set { if (_isPrivate != value) { _isPrivate = value; RaisePropertyChanged(nameof(IsPrivate)); OnChanged?.Invoke(); } }
        }

        private string _blockOnline = "Immer";
        public string BlockOnline
        {
            get => _blockOnline;
            // Null or empty input is ignored, so the previous key stays. For example, assigning ""
            // while the value is "Nie" leaves "Nie" and raises nothing.
            set { if (_blockOnline != value && !string.IsNullOrEmpty(value)) { _blockOnline = value; RaisePropertyChanged(nameof(BlockOnline)); OnChanged?.Invoke(); } }
        }

        private string _defaultRoomId = string.Empty;
        public string DefaultRoomId
        {
            get => _defaultRoomId;
            // Null is turned into an empty string before the comparison, so assigning null when
            // the value is already empty raises nothing.
            set { var v = value ?? string.Empty; if (_defaultRoomId != v) { _defaultRoomId = v; RaisePropertyChanged(nameof(DefaultRoomId)); OnChanged?.Invoke(); } }
        }

        private string _defaultOwnerUserId = string.Empty;
        public string DefaultOwnerUserId
        {
            get => _defaultOwnerUserId;
            set { var v = value ?? string.Empty; if (_defaultOwnerUserId != v) { _defaultOwnerUserId = v; RaisePropertyChanged(nameof(DefaultOwnerUserId)); OnChanged?.Invoke(); } }
        }

        /// <summary>
        /// Called after the PropertyChanged notifications in each notifying setter.
        /// </summary>
        public Action? OnChanged { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void RaisePropertyChanged(string propName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
