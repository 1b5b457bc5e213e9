namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarAccount
    {
        /// <summary>Separates the folder names in a calendar folder's path, as the wizard lists them.</summary>
        public const string PathSeparator = "\\";
    }
}
