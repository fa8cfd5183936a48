/*
 * Code-behind for the add-timeline wizard view, whose constructor only loads the markup through
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
