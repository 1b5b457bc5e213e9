/*
 * Exposes an Exchange calendar timeline's settings as typed properties over the base timeline's
 * Properties store. Each getter reads its key with GetPropertyValueOrDefault, and each setter
 * writes the same key back, so the values are kept with the timeline.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>The property keys of a legacy timeline's user name and stored password.</summary>
        public const string UserNameProperty = @"UserName";
        public const string PasswordProperty = @"Password";

        /// <summary>
        /// Each getter and setter pair must use the same key string; if they differed, a value
        /// would be saved under one key and read from another, so it would seem to vanish.
        /// </summary>
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>(@"Color"); }
            set { Properties[@"Color"] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>(@"AccessToken"); }
            set { Properties[@"AccessToken"] = value; }
        }

        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>(@"SerializedTokenCache"); }
            set { Properties[@"SerializedTokenCache"] = value; }
        }

        /// <summary>
        /// The expiry time is kept as a string, so callers parse and format it themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>(@"ValidUntilUtc"); }
            set { Properties[@"ValidUntilUtc"] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>(@"SerializedTokenCacheFormat"); }
            set { Properties[@"SerializedTokenCacheFormat"] = value; }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>(@"ExchangeCalendarId"); }
            set { Properties[@"ExchangeCalendarId"] = value; }
        }

        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>(@"SelectedCalendars"); }
            set { Properties[@"SelectedCalendars"] = value; }
        }

        /// <summary>
        /// Passes every argument to the base Timeline; this type adds no state of its own beyond
        /// the keyed properties.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
