namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddGoogleCalendarTimelineView"/> class.
        /// </summary>
        public AddGoogleCalendarTimelineView()
        {
            // Builds the controls declared in XAML; named elements are unusable before this runs.
            this.InitializeComponent();
        }
    }
}
