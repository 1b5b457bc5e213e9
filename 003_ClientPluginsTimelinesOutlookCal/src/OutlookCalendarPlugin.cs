using Finkit.ManicTime.Common.Platform;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
#pragma warning disable CS1591

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public  class OutlookCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        private const string TimelineDisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
    }
}
