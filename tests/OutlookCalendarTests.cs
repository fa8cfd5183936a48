/*
 * Tests for the Outlook calendar plug-in on one host shared by the whole class. They cover
 * registration, day-view loading that is expected to fail for each timeline, and the group and
 * color helpers.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests;

public class OutlookCalendarTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    private const string SourceType = OutlookCalendarPlugin.SourceTypeName;

    /// <summary>
    /// Each call makes a new timeline whose JSON setting lists a single calendar, Work.
    /// </summary>
    private Timeline NewTimeline() =>
        fixture.Host.CreateTimeline(SourceType, new Dictionary<string, string> { ["OutlookCalendars"] = """[{"Name":"Work","Color":255}]""" });

    [Fact]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard()
    {
        var timelines = fixture.Host.Timelines;
        Assert.Contains(timelines.TimelineTypes, t => t.TypeName == OutlookCalendarPlugin.TimelineTypeName);
        Assert.Contains(timelines.SourceTypes, s => s.Name == SourceType);
        Assert.IsType<OutlookCalendarDayViewLoader>(timelines.DayViewLoaders[SourceType]);
        Assert.IsType<OutlookCalendarActivityFetcher>(timelines.ActivityFetchers[SourceType]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(timelines.WizardFactories[SourceType]());
        Assert.IsType<OutlookCalendarTimeline>(NewTimeline());
    }

    [Fact]
    public void LoaderReportsEachFailingTimelineAlone()
    {
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        using var done = new CountdownEvent(2);
        // Two timelines give two separate reports, each mapping its single timeline to null and
        // carrying an error.
        fixture.Host.Timelines.DayViewLoaders[SourceType].BeginLoad(
            new Dictionary<Timeline, object> { [NewTimeline()] = null!, [NewTimeline()] = null! },
            new DateTime(2026, 12, 14), new DateTime(2026, 12, 15),
            (results, error) =>
            {
                lock (reports)
                    reports.Add((results, error));
                done.Signal();
            });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.All(reports, r => Assert.Null(Assert.Single(r.Results).Value));
        Assert.All(reports, r => Assert.NotNull(r.Error));
        // ToArray forces the lazy sequence, so the ArgumentNullException is raised inside Throws.
        Assert.Throws<ArgumentNullException>(() => fixture.Host.FetchActivities(NewTimeline(), 1, 1).ToArray());
    }

    [Fact]
    public void GroupComesFromTheFirstCategoryOrTheDefault()
    {
        var groups = new OutlookGroups();
        // Before any default group is set, GetGroup throws a plain Exception.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        groups.Add(work);
        groups.Add(new Group { DisplayName = "Home" });
        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(new Group { DisplayName = "Old" });
        // Setting a new default is expected to replace the old one in the collection.
        groups.SetDefaultGroup(calendar);

        Assert.DoesNotContain(groups, g => g.DisplayName == "Old");
        // An empty category gives the default group.
        Assert.Same(calendar, groups.GetGroup(""));
        // Only the first of the ";"-separated categories counts.
        Assert.Same(work, groups.GetGroup("Work; Home"));
        // Matching is case-sensitive, so "work" falls to the default, as does an unknown category.
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup("Travel"));
    }

    [Fact]
    public void CategoryColorsMapFromZeroToTwentyFive()
    {
        // Values 0 to 25 map to RGB colors; 26 throws.
        Assert.Equal(0xFFFFFF, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x8D0098, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
