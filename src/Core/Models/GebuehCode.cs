/*
 * Fee-catalogue entry that EF Core maps to the GebuehCodes table and that raises change
 * notifications for bound views. Profil and IsGlobal are two views of one backing field, so each
 * setter notifies both names. IsSelected is UI state kept out of the database and JSON. The other
 * properties raise no notifications.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models;

public class GebuehCode : INotifyPropertyChanged
{
    [Key]
    public int Id { get; set; }
    public string Ziffer { get; set; } = string.Empty;
    public string Leistung { get; set; } = string.Empty; // Text/Beschreibung der Leistung
    public double Faktor { get; set; }
    public double Betrag { get; set; }
    public bool IsCustom { get; set; }
    private string _profil = "Standard";
    public string Profil 
    { 
        get => _profil; 
        set 
        {
            // Null, empty or whitespace becomes "Standard", so the stored profile is never blank.
            // Assigning the current value raises no event.
            var val = string.IsNullOrWhiteSpace(value) ? "Standard" : value;
            if (_profil != val)
            {
                _profil = val;
                OnPropertyChanged(nameof(Profil));
                OnPropertyChanged(nameof(IsGlobal));
            }
        }
    }

    [NotMapped]
    public bool IsGlobal
    {
        // The comparison ignores case, so a Profil of "global" also counts as global.
        get => string.Equals(_profil, "Global", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (IsGlobal != value)
            {
                // True stores "Global" and false stores "Standard", replacing any other name.
                // Example: with Profil "Praxis", IsGlobal is already false, so setting it to false
                // changes nothing.
                _profil = value ? "Global" : "Standard";
                OnPropertyChanged(nameof(IsGlobal));
                OnPropertyChanged(nameof(Profil));
            }
        }
    }
    /// <summary>
    /// Selection state for lists, neither stored in the database nor written to JSON.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills the name when it is left out, but every caller in this class passes
    /// it explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
