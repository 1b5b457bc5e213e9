/*
 * Turns calendar entries for a date range into activity records and picks the data path from the
 * timeline's settings. Stored user name and password lead to the EWS-based legacy service;
 * otherwise an access token leads to the Office 365 service. Both paths fetch a window one day
 * wider on each side. Each path has its own private overload that filters entries back to the
 * requested range and builds the group, display text and times. No state is shared between calls,
 * and groups and activities come from the supplied factory delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Credentials are checked first, so a timeline holding both credentials and a token takes
        /// the legacy path; one with neither throws.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
            Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue(ExchangeCalendarTimeline.UserNameProperty, out var oUserName) &&
                timeline.Properties.TryGetValue(ExchangeCalendarTimeline.PasswordProperty, out var oPassword))
            {
                var userName = (string) oUserName;
                var password = (string) oPassword;
                // The stored password is decrypted just before the legacy fetch, which covers from
                // minus one day to to plus one day.
                return GetEvents(getNewActivity, getNewGroup,
                    ExchangeCalendarService
                        .GetCalendarItems(userName, decryptPassword(password), from.AddDays(-1), to.AddDays(1))
                        .ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                // Both Office 365 calls are waited on through Result, so this method blocks until
                // the calendars and the mailbox time zone arrive.
                var calendarsItems = office365CalenderService
                    .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
                var office365TimeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                // With no calendars selected, every calendar's group gets the default style
                // instead of its own name and color.
                return GetEvents(getNewActivity, getNewGroup, calendarsItems, from, to, dayStartShift,
                    office365TimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("No correct Settings");
        }

        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarWithItems[] calendarsItems, DateTime from, DateTime to, TimeSpan dayStartShift,
            Office365TimeZone office365TimeZone, bool useParentGroup)
        {
            var activities = new List<Activity>();
            // The mailbox time zone id must be one the operating system knows, or
            // FindSystemTimeZoneById throws.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);

            foreach (var calendarItems in calendarsItems)
            {
                // A new group is requested for each calendar, so default-styled groups are
                // separate objects that share one name and source id.
                var group = useParentGroup
                    ? getNewGroup().WithDefaultStyle()
                    : getNewGroup().WithStyle(calendarItems.CalendarData.Name, calendarItems.CalendarData.Color);

                foreach (var item in calendarItems.Items)
                {
                    // An all-day entry survives only if its start equals the shifted from value
                    // exactly; every other all-day entry in the widened window is dropped.
                    if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                    {
                        continue;
                    }

                    var times = CalendarItemService.GetTimes(item, timeZone, from.GetShiftedTime(dayStartShift),
                        to.GetShiftedTime(dayStartShift));

                    // A null result from GetTimes drops a timed entry, while all-day entries skip
                    // this test because their times are set from from and to below.
                    if ((!item.IsAllDay && (times == null)))
                    {
                        continue;
                    }

                    var act = getNewActivity();
                    act.SourceId = item.Id;
                    // Example: subject "Standup", location "Room 1" and categories A and B give
                    // "Standup (at Room 1) categories: A, B"; with neither location nor categories
                    // only the subject remains.
                    act.DisplayName =
                        $"{item.Subject}{(string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" (at {item.Location.DisplayName})")}{(item.Categories != null && item.Categories.Count > 0 ? $" categories: {string.Join(", ", item.Categories)}" : "")}";

                    // All-day entries span the whole requested range and are marked inactive.
                    if (item.IsAllDay)
                    {
                        act.StartTime = from;
                        act.EndTime = to;
                        act.IsActive = false;
                    }
                    else
                    {
                        act.StartTime = times.StartTime;
                        act.EndTime = times.EndTime;
                    }

                    act.Group = group;
                    var name = item.Subject;
                    act.DetailsDescription = act.DisplayName.GetPluginDetailsDescription(name);
                    act.TooltipDescription = act.DisplayName.GetPluginTooltipDescription(name);

                    activities.Add(act);
                }
            }

            return activities.ToArray();
        }

        private static Group WithDefaultStyle(this Group group)
        {
            group.DisplayName = "Office365Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0x33, 0x33, 0x33);
            group.SourceId = "Office365Calendar";

            return group;
        }

        private static Group WithStyle(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            // A calendar without a color gets the same fallback color as the default style, and
            // calendars with equal names get equal source ids.
            group.Color = color != null ? color.ToRgb() : ColorHelper.RgbValuesToColor(0x33, 0x33, 0x33);
            group.SourceId = name;

            return group;
        }

        /// <summary>
        /// Legacy path: every entry goes into one fixed group, and range filtering and clipping are
        /// done inline.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarItemType[] calendarsItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(0x33, 0x33, 0x33);
            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange Calendar";

            var activities = new List<Activity>();

            foreach (var item in calendarsItems)
            {
                // Drops an all-day entry unless its local start equals the shifted from, and drops
                // a timed entry that ends at or before from or starts at or after to, so an entry
                // that only touches an edge is skipped.
                if ((item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime()) ||
                    (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to)))
                {
                    continue;
                }

                var act = getNewActivity();
                act.SourceId = item.ItemId.Id;
                act.DisplayName =
                    $"{item.Subject}{(string.IsNullOrEmpty(item.Location) ? "" : $" (at {item.Location})")}{(item.Categories == null || item.Categories.Length <= 0 ? "" : $" categories: {string.Join(", ", item.Categories)}")}";
                if (item.IsAllDayEvent)
                {
                    act.StartTime = from;
                    act.EndTime = to;
                    act.IsActive = false;
                }
                else
                {
                    // Clips to the range: an entry from 09:00 to 11:00 against a range from 10:00
                    // to 18:00 becomes 10:00 to 11:00.
                    act.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    act.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                act.Group = group;

                var name = item.Subject;
                act.DetailsDescription = act.DisplayName.GetPluginDetailsDescription(name);
                act.TooltipDescription = act.DisplayName.GetPluginTooltipDescription(name);

                activities.Add(act);
            }

            return activities.ToArray();
        }
    }
}
