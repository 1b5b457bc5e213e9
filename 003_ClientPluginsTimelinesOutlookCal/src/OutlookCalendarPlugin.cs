/*
 * Registers the Outlook calendar timeline with the host once, while it is being constructed, using
 * services that dependency injection supplies. It first builds a timeline type, then registers
 * that type along with factories for timelines and activity entities. It then registers a source
 * type with a help topic. Finally it registers the activity fetcher, the day view loader and the
 * add-timeline view model factory.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
#pragma warning disable CS1591

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public  class OutlookCalendarPlugin
    {
        /// <summary>
        /// This holds the same string as TimelineTypeName. The registrations on the source registry
        /// below are keyed by TimelineTypeName, not by this one.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        private const string TimelineDisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Both display-name lambdas call the translator each time they run, not once at
            // registration.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(TimelineDisplayNameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each timeline the factory creates shares the single timelineType instance built
            // above. Its display name comes from that type's default.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "OutlookCalendar",
                    t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineDisplayNameKey), 8)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
