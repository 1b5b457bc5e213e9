/*
 * Registers the Exchange calendar plugin with the host while it is being constructed and keeps no
 * state afterward. The constructor wires in a timeline type that allows multiple instances, a
 * factory for its timelines and a factory for activity entities. It also registers a source type
 * with translated labels and a help topic, plus the fetcher, day-view loader and add-timeline
 * wizard factory supplied by the container. All registrations use the same timeline type name as
 * their key, and that shared key is what ties the pieces together.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The Plugin attribute lets the host discover this class, and all of its work happens in the
    /// constructor.
    /// </summary>
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginName = "ManicTime.Plugin.ExchangeCalendar.Name";

        /// <summary>
        /// The timeline type is registered before the factory that uses it. Each new timeline takes
        /// its default display name from that type, and the labels are translated only when the
        /// delegates are called.
        /// </summary>
        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Create TimelineType
            var timelineType = new TimelineType(pluginContext.Spec,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation("ManicTime/ExchangeCalendarReport/Label"))
                .WithAllowMultipleInstances();

            // Register timeline types
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Register timeline factory
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    "ExchangeCalendar",
                    t => t.TimelineType.GetDefaultDisplayName()));

            // Register TimelineType's timeline entity as activity
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new SingleGroupActivity());

            // Register source type
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        () => translator.GetTranslation("SourceTypeExchangeCalendarName/Label"), 7)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("Images/activity  .png")
                    .WithGetDescription(() => translator.GetTranslation("AddExchangeCalendarSourceTimeline/Description")));

            // The fetcher, loader and wizard factory are created by the caller and registered
            // exactly as they are passed in.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

            // Register loader
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

            // Register wizard
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                createAddExchangeCalendarSourceTimelineViewModel);
        }
    }
}
