using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = @"ManicTime/ExchangeCalendar";

        /// <summary>The EWS address of the legacy path: the setting EWS_URL, else Office 365's.</summary>
        public static string CalendarOffice365LegacyApiEndpoint =>
            Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        public const int CalendarOffice365LegacyApiMaxEntriesCount = 1000;

        /// <summary>{0}: the response code, {1}: the message text.</summary>
        public const string CalendarOffice365LegacyApiExceptionMessage = "Exchange error {0}: {1}";
    }
}
