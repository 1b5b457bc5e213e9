/*
 * Reads appointments from Outlook's calendars through COM late binding and turns them into
 * ManicTime activities with groups, and lists the calendar folders a user could choose from.
 * GetEvents attaches to a running Outlook or starts one, builds one group per account, then, per
 * requested calendar, filters its items to the date window and clips each kept appointment to that
 * window. Each activity's group comes either from its first Outlook category, looked up in an
 * OutlookGroups list whose fallback group is the current calendar's, or from a per-calendar group
 * keyed on its subject. GetAllCalendarFolders walks the folder tree recursively and collects the
 * paths and entry IDs of calendar folders.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Group list used for category lookup. It holds the account groups plus at most one default
    /// group, which is replaced as each calendar is processed.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        public Group DefaultGroup { get; private set; }

        /// <summary>
        /// Swaps out the previous default so the list keeps only the latest one. On the first call
        /// DefaultGroup is null, and Contains(null) finds nothing unless a null group was added.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(DefaultGroup))
            {
                Remove(DefaultGroup);
            }

            DefaultGroup = defaultGroup;
            Add(DefaultGroup);
        }

        /// <summary>
        /// Translates an index in the range 0 to 25 into a packed color built from fixed RGB
        /// values; any value outside that range throws ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(225, 74, 82);
                case 1:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(204, 3, 3);
                case 2:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(255, 140, 0);
                case 3:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(255, 185, 0);
                case 4:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(16, 124, 16);
                case 5:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(13, 128, 63);
                case 6:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(0, 153, 188);
                case 7:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(0, 120, 215);
                case 8:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(8, 31, 92);
                case 9:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(68, 7, 113);
                case 10:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(135, 100, 184);
                case 11:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(135, 116, 225);
                case 12:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(121, 85, 61);
                case 13:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(105, 121, 126);
                case 14:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(126, 115, 95);
                case 15:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(74, 93, 78);
                case 16:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(77, 77, 77);
                case 17:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(3, 131, 135);
                case 18:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(243, 126, 205);
                case 19:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(204, 194, 125);
                case 20:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(47, 95, 98);
                case 21:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(92, 18, 47);
                case 22:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(207, 183, 180);
                case 23:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(248, 202, 218);
                case 24:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(31, 151, 188);
                case 25:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(200, 69, 126);
                default:
                    throw new ArgumentOutOfRangeException(nameof(outlookColor), outlookColor, null);
            }
        }

        /// <summary>
        /// Chooses a group from a semicolon-separated category string. Only the first category
        /// counts, trimmed and compared case-sensitively with DisplayName; for example "Work;
        /// Travel" looks for a group named "Work". A null or empty string, or no match, yields
        /// DefaultGroup. SetDefaultGroup must have been called first, or this throws.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if(DefaultGroup == null)
            {
                throw new Exception("Default group is missing!");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            var firstCategory = categories.Split(';').First().Trim();
            var first = this.FirstOrDefault(e => e.DisplayName == firstCategory);

            if(first == null)
            {
                first = DefaultGroup;
            }

            return first;
        }
    }

    /// <summary>
    /// Entry points that talk to Outlook only through reflection and dynamic calls, so no Outlook
    /// interop assembly is referenced.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Named Outlook enumeration values: the calendar default folder kind and the appointment
        /// item type.
        /// </summary>
        private const int OlFolderCalendar = 9;
        private const int OlAppointmentItem = 1;

        /// <summary>
        /// Returns activities for every kept appointment in the given calendars that falls in
        /// from..to. A calendar with a null OutlookCalendarId reads the default calendar folder.
        /// All-day entries become inactive activities spanning the whole window, and the others are
        /// clipped to it.
        /// </summary>
        public static Finkit.ManicTime.Plugins.Activities.Activity[] GetEvents(
            List<OutlookCalendar> outlookCalendars,
            bool useCategories,
            Func<Group> getNewGroup,
            Func<Finkit.ManicTime.Plugins.Activities.Activity> getNewActivity,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            dynamic? outlook = null;

            try
            {
                try
                {
                    // Attaching to a running Outlook comes first. A FileNotFoundException that
                    // mentions Outlook.exe is logged and the attach is retried once; any other
                    // FileNotFoundException propagates.
                    try
                    {
                        outlook = Finkit.ManicTime.Common.Win32.COM.MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("Outlook.exe"))
                            throw;

                        Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                        outlook = Finkit.ManicTime.Common.Win32.COM.MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt, including the retry, makes the
                    // code start a new Outlook instance instead.
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
                }

                dynamic session = outlook.GetType().InvokeMember("Session", System.Reflection.BindingFlags.GetProperty, null, outlook, null);

                var events = new List<Finkit.ManicTime.Plugins.Activities.Activity>();
                var groups = new OutlookGroups();

                // The MAPI namespace serves both for listing accounts and for fetching the default
                // calendar folder below.
                dynamic accounts = outlook.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });

                // Account groups are optional: a COMException while listing accounts leaves only
                // the per-calendar groups available to category lookup. An exception of another
                // type, such as one from the color map, is not caught here.
                try
                {
                    dynamic accountsItems = accounts.GetType().InvokeMember("Accounts", System.Reflection.BindingFlags.GetProperty, null, accounts, null);

                    foreach (dynamic account in (System.Collections.IEnumerable)accountsItems)
                    {
                        Group group = getNewGroup();

                        group.DisplayName = account.DisplayName.ToString();
                        group.DisplayKey = group.DisplayName;
                        // The account's SharingStatus value is passed to the color map, so a value
                        // outside 0 to 25 throws.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)account.SharingStatus);
                        group.SourceId = group.DisplayName;

                        groups.Add(group);
                    }

                    Marshal.ReleaseComObject(accountsItems);
                }
                catch (COMException)
                {
                    //Ignore ex
                }

                // Outlook's Restrict only narrows by date (MM/dd/yyyy, no time), keeping items
                // that start on or before the to day and end on or after the from day. The loop
                // below applies the exact time checks.
                var filter = "[Start] <= \"" + to.ToString("MM/dd/yyyy") + "\"" + " AND " + "[End] >= \"" + from.ToString("MM/dd/yyyy") + "\"";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    dynamic accountFolders = outlookCalendar.OutlookCalendarId == null
                        ? accounts.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, accounts, new object[] { OlFolderCalendar })
                        : session.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, session, new object[] { outlookCalendar.OutlookCalendarId });

                    dynamic accountItems = accountFolders.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, accountFolders, null);

                    // A fresh group per calendar becomes the default, so an uncategorised or
                    // unmatched appointment falls into the group of the calendar it came from.
                    Group group = getNewGroup();

                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;
                    group.SourceId = outlookCalendar.OutlookCalendarId;

                    groups.SetDefaultGroup(group);

                    // Sorting by [Start] comes before setting IncludeRecurrences, the order the
                    // Outlook object model needs for recurring appointments to be expanded into
                    // individual occurrences in the restricted set.
                    accountItems.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, accountItems, new object[] { "[Start]", false });
                    accountItems.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, accountItems, new object[] { true });
                    dynamic restrictedItems = accountItems.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.InvokeMethod, null, accountItems, new object[] { filter });
                    dynamic outlookCalendarEntry = restrictedItems.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                    // Subject groups are scoped to one calendar, so the same subject in two
                    // calendars gets two separate groups.
                    var subjectGroups = new Dictionary<string, Group>();

                    while (outlookCalendarEntry != null)
                    {
                        DateTime eventStartTime = (DateTime)outlookCalendarEntry.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null);
                        DateTime eventEndTime = (DateTime)outlookCalendarEntry.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null);
                        bool isAllDayEvent = (bool)outlookCalendarEntry.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null);

                        // All-day entries pass this check unconditionally. Timed entries must
                        // overlap from..to and have a positive length; for example, an entry whose
                        // start equals its end is dropped.
                        if (isAllDayEvent || (!(eventStartTime > to || eventEndTime < from) && !(eventStartTime >= eventEndTime)))
                        {
                            // An all-day entry is kept only if its start, converted with
                            // FromUnshiftedDateTime, is not later than
                            // from.AsStartDate(dayStartShift). Timed entries skip this test.
                            if (!isAllDayEvent || Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(eventStartTime) <= from.AsStartDate(dayStartShift))
                            {
                                string outlookSubject = outlookCalendarEntry.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null).ToString();
                                string outlookLocation = outlookCalendarEntry.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null).ToString();
                                string outlookEntryId = outlookCalendarEntry.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null).ToString();
                                string outlookDescription = outlookCalendarEntry.GetType().InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null).ToString();

                                Finkit.ManicTime.Plugins.Activities.Activity theEvent = getNewActivity();
                                theEvent.SourceId = outlookEntryId;

                                // The location, when present, is appended in parentheses: subject
                                // "Standup" with location "Room 2" becomes "Standup (Room 2)".
                                theEvent.DisplayName = outlookSubject + (string.IsNullOrEmpty(outlookLocation) ? "" : " (" + outlookLocation + ")");
                                string outlookCategories = outlookCalendarEntry.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarEntry, null).ToString();

                                if (useCategories)
                                {
                                    theEvent.Group = groups.GetGroup(outlookCategories);
                                }
                                else
                                {
                                    // Keys are lower-cased, so "Standup" and "standup" share one
                                    // group, and the first subject seen sets the group's
                                    // DisplayName.
                                    if (!subjectGroups.ContainsKey(outlookSubject.ToLower()))
                                    {
                                        Group subjectGroup = getNewGroup();

                                        subjectGroup.DisplayName = outlookSubject;
                                        subjectGroup.DisplayKey = subjectGroup.DisplayName;
                                        subjectGroup.Color = Finkit.ManicTime.Shared.Helpers.RandomColorGenerator.GetRandomColor(outlookSubject);
                                        subjectGroup.SourceId = outlookSubject;

                                        subjectGroups.Add(outlookSubject.ToLower(), subjectGroup);
                                    }

                                    theEvent.Group = subjectGroups[outlookSubject.ToLower()];
                                }

                                // Builds the detail text: both empty gives "", location only gives
                                // "Location: X", description only gives the description, and both
                                // give "Location: X", a newline, and then the description.
                                var description = string.IsNullOrEmpty(outlookLocation) && string.IsNullOrEmpty(outlookDescription)
                                    ? ""
                                    : !string.IsNullOrEmpty(outlookLocation)
                                        ? (!string.IsNullOrEmpty(outlookDescription) ? "Location: " + outlookLocation + Environment.NewLine + outlookDescription : "Location: " + outlookLocation)
                                        : outlookDescription;
                                theEvent.DetailsDescription = Finkit.ManicTime.Shared.Reporting.ActivityReport.ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(theEvent.DisplayName, description);
                                theEvent.TooltipDescription = Finkit.ManicTime.Shared.Reporting.ActivityReport.ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(theEvent.DisplayName, description);

                                // All-day entries cover the whole requested window and are flagged
                                // inactive rather than keeping their own times.
                                if (isAllDayEvent)
                                {
                                    theEvent.StartTime = from;
                                    theEvent.EndTime = to;
                                    theEvent.IsActive = false;
                                }
                                else
                                {
                                    // Timed entries are clipped to the window: an entry from 09:00
                                    // to 10:00 with a window of 09:30 to 12:00 yields 09:30 to
                                    // 10:00.
                                    theEvent.StartTime = from > eventStartTime ? from : eventStartTime;
                                    theEvent.EndTime = to < eventEndTime ? to : eventEndTime;
                                }

                                events.Add(theEvent);
                            }
                        }

                        // Each entry's COM reference is released before GetNext fetches the next
                        // one, so references do not accumulate over long item lists.
                        Marshal.ReleaseComObject(outlookCalendarEntry);
                        outlookCalendarEntry = restrictedItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                    }

                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(accountItems);
                    Marshal.ReleaseComObject(accountFolders);
                }

                Marshal.ReleaseComObject(accounts);
                Marshal.ReleaseComObject(session);

                return events.ToArray();
            }
            finally
            {
                // The outer finally releases the Outlook object even when an exception ends the
                // import partway through.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always starts a new Outlook instance through the ProgID, unlike GetEvents, which first
        /// tries to attach. It walks the session's top-level folders from depth 0 and returns every
        /// calendar folder found with its path and entry ID.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlook = null;

            try
            {
                // Creating new Outlook instance
                Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                    throw new InvalidOperationException("Outlook.Application ProgID not found.");

                outlook = Activator.CreateInstance(outlookType);

                dynamic session = outlook.Session;

                dynamic folders = session.Folders;

                var result = new List<OutlookCalendarFolder>();
                // An empty parent path marks the top level, so top-level folders are named without
                // a leading separator.
                GetFoldersRecursiveInternal(result, "", folders, 0);

                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(folders);

                return result;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Iterates a Folders collection with GetFirst and GetNext, adding each folder whose
        /// DefaultItemType is OlAppointmentItem. The name is the parent path joined to the folder
        /// name with OutlookCalendarAccount.PathSeparator.
        /// </summary>
        private static void GetFoldersRecursiveInternal(List<OutlookCalendarFolder> folders, string parentFolderPath, dynamic parentFolder, int depth)
        {
            dynamic current = parentFolder.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, parentFolder, null);

            while (current != null)
            {
                try
                {
                    dynamic itemType = current.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty, null, current, null);
                    dynamic folderName = current.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, current, null);

                    if ((int)itemType == OlAppointmentItem)
                    {
                        dynamic folderEntryId = current.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, current, null);

                        folders.Add(new OutlookCalendarFolder()
                        {
                            Name = String.IsNullOrEmpty(parentFolderPath) ? folderName.ToString() : parentFolderPath + OutlookCalendarAccount.PathSeparator + (folderName ?? "").ToString(),
                            Id = folderEntryId.ToString()
                        });
                    }

                    dynamic subFolders = current.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, current, null);

                    // Calendar folders are always descended into. Other folders are descended into
                    // only at depth 0 or 1. For example, in store, then Inbox, then Archive, then
                    // Old, Archive is reached at depth 2, but Old is not visited unless Archive is
                    // a calendar folder.
                    if ((int)itemType == OlAppointmentItem || depth <= 1)
                    {
                        GetFoldersRecursiveInternal(folders, String.IsNullOrEmpty(parentFolderPath) ? folderName.ToString() : parentFolderPath + OutlookCalendarAccount.PathSeparator + (folderName ?? "").ToString(), subFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    // A failure on one folder is logged and that folder is skipped, so the walk
                    // continues with its siblings.
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Releasing and advancing in finally ensures the loop moves on after both
                    // success and a logged failure.
                    Marshal.ReleaseComObject(current);
                    current = parentFolder.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, parentFolder, null);
                }
            }
        }
    }
}
