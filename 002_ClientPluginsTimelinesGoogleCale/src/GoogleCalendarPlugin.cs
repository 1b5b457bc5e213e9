/*
 * Registers the Google Calendar timeline with ManicTime when the plugin is constructed. The
 * constructor does all the work: it adds the timeline type, its timeline and entity factories, and
 * a source type with a help topic. It then adds the activity fetcher, day-view loader and
 * add-timeline view model factory, all keyed by the same type name.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string TimelineDisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is fetched through the translator each time the delegate runs.
        // WithAllowMultipleInstances lets more than one Google Calendar timeline exist.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(TimelineDisplayNameKey))
            .WithAllowMultipleInstances();
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call builds a new timeline whose default display name comes from its timeline type.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
            () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "GoogleCalendar", t => t.TimelineType.GetDefaultDisplayName()));
        // Entities of this timeline are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineDisplayNameKey), 8)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        // SourceTypeName and TimelineTypeName hold the same string, which keys these three
        // registrations.
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}
