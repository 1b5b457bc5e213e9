/*
 * Tests the Outlook calendar plugin: its registrations, that both the day-view loader and the
 * activity fetcher fail at the COM step and log "Outlook.Application", and the OutlookGroups
 * rules. Those rules cover which group a category string maps to and how Outlook colour indexes
 * map to colours. Timelines come from CreateTimeline with one calendar set, and the log is read
 * from PartsHost.Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

public class OutlookCalendarTests
{
    /// <summary>
    /// Serves as both timeline type and source type when creating the timeline. The source registry
    /// is keyed by SourceTypeName instead.
    /// </summary>
    private const string TypeName = OutlookCalendarPlugin.TimelineTypeName;

    private static OutlookCalendarTimeline CreateTimeline(PartsHost parts)
    {
        var timeline = (OutlookCalendarTimeline)((TimelineTypeRegistry)parts.Get<ITimelineTypeRegistry>()).Create(TypeName, TypeName);
        timeline.OutlookCalendars = new List<OutlookCalendar> { new() { Name = "Calendar", Color = 0xFF5546 } };
        return timeline;
    }

    [Fact]
    public void PluginRegistersItsTimelineSourceLoaderFetcherAndWizard()
    {
        using var parts = new PartsHost();
        var timelines = (TimelineTypeRegistry)parts.Get<ITimelineTypeRegistry>();
        var sources = parts.Sources;

        Assert.Equal(TypeName, timelines.TimelineTypes[TypeName].TypeName);
        Assert.IsType<OutlookCalendarTimeline>(timelines.Create(TypeName, TypeName));
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, sources.SourceTypes[OutlookCalendarPlugin.SourceTypeName].Name);
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[TypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[TypeName]);
        Assert.True(sources.WizardFactories.ContainsKey(TypeName));
    }

    [Fact]
    public void DayViewLoaderLogsTheComFailureAndHandsItOn()
    {
        using var parts = new PartsHost();

        // The failure comes back as an error with null activities rather than as a thrown
        // exception.
        var (activities, error) = parts.LoadDay(CreateTimeline(parts), new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));

        Assert.NotNull(error);
        Assert.Null(activities);
        Assert.Contains("Outlook.Application", parts.Log);
    }

    [Fact]
    public void ActivityFetcherFailsAtTheComStep()
    {
        using var parts = new PartsHost();
        var fetcher = parts.Sources.ActivityFetchers[TypeName];
        var day = new DateOnly(2026, 12, 1).DayNumber;

        // ToArray forces the enumeration, so the failure surfaces even if Enumerate itself defers
        // work.
        Assert.ThrowsAny<Exception>(() => fetcher.Enumerate(CreateTimeline(parts), day, day + 1, "", default).ToArray());
        Assert.Contains("Outlook.Application", parts.Log);
    }

    [Fact]
    public void GroupsPickTheFirstCategoryElseTheDefaultGroup()
    {
        var work = new Group { DisplayName = "Work" };
        var groups = new OutlookGroups { work };
        // GetGroup throws while no default group is set, even for a category that names an
        // existing group.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Other calendar" };
        groups.SetDefaultGroup(first);
        // A second SetDefaultGroup replaces the first, so the collection ends up with only work
        // and second.
        groups.SetDefaultGroup(second);

        Assert.Equal(new[] { work, second }, groups);
        // Categories are split on ';' and trimmed, and only the first one is matched.
        Assert.Same(work, groups.GetGroup(" Work ; Private"));
        // The first category, Private, has no group, so the default is returned even though Work
        // comes later.
        Assert.Same(second, groups.GetGroup("Private; Work"));
        Assert.Same(second, groups.GetGroup(""));
    }

    [Fact]
    public void OutlookColorsMapToColorsWithinTheirRange()
    {
        // Indexes 0 and 25 are the ends of the accepted range; 26 throws.
        Assert.Equal(0xE14A52, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xC8457E, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
