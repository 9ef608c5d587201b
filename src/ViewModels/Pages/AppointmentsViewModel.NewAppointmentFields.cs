/*
 * Holds the state of the appointment and course entry form as fields that the CommunityToolkit
 * source generator turns into public observable properties. Each NotifyPropertyChangedFor
 * attribute raises a change notification for the named derived property whenever its field
 * changes, so bound views re-read those values.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{

    /// <summary>
    /// Changing the notes text also re-raises the notes-link URL, its button text and the notes and
    /// meeting-link flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotesLinkUrl))]
    [NotifyPropertyChangedFor(nameof(NotesLinkButtonText))]
    [NotifyPropertyChangedFor(nameof(HasApptNotes))]
    [NotifyPropertyChangedFor(nameof(HasCourseOnlineMeetingLink))]
    private string _newApptNotes = string.Empty;

    /// <summary>
    /// Toggling this flag also notifies NewApptIsBinding.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewApptIsBinding))]
    private bool _newApptIsProposal;

    [ObservableProperty]
    private string? _editingAppointmentId;

    /// <summary>
    /// Both location filter bars are notified together, so the view can switch between them in one
    /// update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLegacyLocationFilterBar))]
    [NotifyPropertyChangedFor(nameof(ShowCustomLocationFilterBar))]
    private bool _hasPracticeLocations;

    /// <summary>
    /// This flag drives ten dependent properties. Any new property derived from it needs its own
    /// attribute here, or bound views will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSingleAppointmentMode))]
    [NotifyPropertyChangedFor(nameof(CanOpenEditingCourseParticipants))]
    [NotifyPropertyChangedFor(nameof(HasEditingCourseParticipants))]
    [NotifyPropertyChangedFor(nameof(ShowUnsavedNewCourseParticipantsHint))]
    [NotifyPropertyChangedFor(nameof(ShowEmptySavedCourseParticipantsHint))]
    [NotifyPropertyChangedFor(nameof(CourseRightParticipantsTabHeader))]
    [NotifyPropertyChangedFor(nameof(CourseParticipantsPreviewSummary))]
    [NotifyPropertyChangedFor(nameof(NotesLinkUrl))]
    [NotifyPropertyChangedFor(nameof(NotesLinkButtonText))]
    [NotifyPropertyChangedFor(nameof(HasCourseOnlineMeetingLink))]
    private bool _newApptIsGroupCourse;

    /// <summary>
    /// The tab is kept as a string that starts at "Settings". Each change notifies all three tab
    /// flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCourseRightSettingsTab))]
    [NotifyPropertyChangedFor(nameof(IsCourseRightParticipantsTab))]
    [NotifyPropertyChangedFor(nameof(IsCourseRightNotesTab))]
    private string _courseRightPanelTab = "Settings";

    [ObservableProperty]
    private int _editingCourseActiveCount;

    [ObservableProperty]
    private int _editingCourseWaitlistCount;

    [ObservableProperty]
    private int _editingCoursePaidCount;

    [ObservableProperty]
    private bool _newApptPublishCourseOnline;

    /// <summary>
    /// The price is held as text with a comma as the decimal separator, starting at "0,00".
    /// </summary>
    [ObservableProperty]
    private string _newApptCoursePriceText = "0,00";

    [ObservableProperty]
    private string _newApptCourseZiffer = "GOZ 0010";

    [ObservableProperty]
    private string _newApptCourseServiceText = "Beratung und Aufklärung, präventiv-orientierte zahnmedizinische Unterweisung";

    [ObservableProperty]
    private CourseCatalogOption? _selectedCourseCatalogOption;

    /// <summary>
    /// Changing this flag notifies IsCoursePraesenz and the notes-link group.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCoursePraesenz))]
    [NotifyPropertyChangedFor(nameof(NotesLinkUrl))]
    [NotifyPropertyChangedFor(nameof(NotesLinkButtonText))]
    [NotifyPropertyChangedFor(nameof(HasCourseOnlineMeetingLink))]
    private bool _newApptIsOnlineCourse;

    [ObservableProperty]
    private bool _courseSeriesSkipHolidays;
}
