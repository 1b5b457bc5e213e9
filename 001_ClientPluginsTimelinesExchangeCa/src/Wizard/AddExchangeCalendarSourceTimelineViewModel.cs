/*
 * Drives the single, final wizard page that adds or edits an Exchange calendar timeline: it
 * authenticates, lists calendars and saves the user's choice into a timeline object. For an
 * existing timeline, OnViewLoaded fills the title and interval, copies any stored token into the
 * shared credentials object and starts a silent refresh; for a new timeline the refresh waits for
 * TestConnectionCommand. The refresh obtains a token, then loads the calendar list and checks the
 * calendars already saved on the timeline. CanMoveToNextPage validates the interval on the UI
 * dispatcher, builds or updates the timeline from the credentials and checked calendars, and hands
 * it to the state's add or update delegate. Failures show up through Error,
 * ConnectionStatusVisible and IsAuthSuccess.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;

        /// <summary>
        /// Set to true only when an existing timeline is loaded, so the refresh passes false to
        /// RefreshTokenSilentlyAsync when editing and true for a new timeline.
        /// </summary>
        private bool initiallyChanged;
        /// <summary>
        /// Non-null only while a refresh is running: it is created at the start of
        /// RefreshAuthenticationSilently and cleared in its finally block, and OnCancel uses it as
        /// the sign that there is work to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        private string updateInterval;
        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                // The equality guard skips the change notification when a binding writes back the
                // same value; every property below uses the same pattern.
                if (updateInterval == value)
                    return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        private bool isAuthSuccess;
        public bool IsAuthSuccess
        {
            get { return isAuthSuccess; }
            set
            {
                if (isAuthSuccess == value)
                    return;
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        private Exception error;
        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                    return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        private bool noCalendarsSelectedMessageVisible;
        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisible; }
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        private Office365CalendarViewModelItem[] calendarList;
        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;

            Name = Translation.Current["ExchangeCalendarTimeline.DisplayName"];
            Title = Translation.Current["ExchangeCalendarTimeline.DisplayName"];

            // Read as seconds: CreateTimeline turns "15" into a TimeSpan of 15 seconds, and
            // OnViewLoaded writes an existing interval back the same way, e.g. 900 seconds becomes
            // "900".
            UpdateInterval = "15";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // The command is enabled from the start so a new timeline can run the first
            // authentication attempt, which OnViewLoaded does not start for it.
            TestConnectionCommand = new DelegateCommand(RefreshAuthenticationSilently)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Only the edit path authenticates automatically; for a new timeline, EditedTimeline
            // is null and the page waits for the command.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["ExchangeCalendarTimeline.DefaultName"]
                    : State.EditedTimeline.DisplayName;
                    
                // The cast throws if the edited timeline is of another type, so this page only
                // accepts ExchangeCalendarTimeline instances.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Stored credentials are copied only when the timeline holds a token; otherwise
                // the shared credentials object keeps whatever it already held.
                if (timeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                initiallyChanged = true;
                RefreshAuthenticationSilently();

                // The test button is disabled once the automatic refresh has started; the failure
                // path of the refresh turns it back on through TestConnection.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Exceptions are caught inside, so callers never await it. Because of
        /// ConfigureAwait(false), code after the first await can run off the UI thread, which is
        /// why the catch block marshals TestConnection through the dispatcher.
        /// </summary>
        private async void RefreshAuthenticationSilently()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                // A fresh source is created for each run so that OnCancel cancels only the current
                // attempt.
                cancellationTokenSource = new CancellationTokenSource();
                await authentication.RefreshTokenSilentlyAsync(!initiallyChanged, cancellationTokenSource.Token).ConfigureAwait(false);
                // The calendar list is requested only after the token refresh succeeds; a failure
                // in either step goes to the catch block and leaves IsAuthSuccess false.
                await GetCalendarListAsync().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(e);
                CalendarListVisible = false;
                // Re-enables TestConnectionCommand on the UI thread so the user can retry after a
                // failed attempt.
                Application.Current.Dispatcher.Invoke(TestConnection);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the field makes a later OnCancel do nothing, because no refresh is
                // running any more.
                cancellationTokenSource = null;
            }
        }
        
        private async Task GetCalendarListAsync()
        {
            // The new items replace CalendarList first; checking previously saved calendars
            // happens on the same item instances afterwards.
            var items = await office365CalenderService.GetCalendarViewModelItems();
            CalendarList = items;
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                // check calendars that are already connected to the timeline
                items.Each(i => { 
                    // Matching is by calendar id: with saved ids {"a","c"} and items a, b and c,
                    // items a and c start checked and b stays unchecked.
                    if (timeline.SelectedCalendars.Contains(i.Id))
                    {
                        i.IsChecked = true;
                    }
                });
            }
            CalendarListVisible = true;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Validation runs on the UI dispatcher because CreateTimeline reads bound properties
            // and may show a message box; the result of the lambda becomes the task's result.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty or non-integer interval such as "abc" is reset to "15", so that
                // int.Parse in CreateTimeline receives a number that parses.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = "15";
                }

                if (CreateTimeline())
                    return true;

                // When the failure was "no calendars selected", that message is already shown, so
                // the connection status stays hidden; any other failure shows it together with
                // Error.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }));
        }

        /// <summary>
        /// An existing timeline keeps its own color, and a new one gets the color built from RGB
        /// 255, 255, 255.
        /// </summary>
        private int GetConfigTimelineColor()
        {
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(255, 255, 255);
        }

        /// <summary>
        /// Returns true only after the timeline has been passed to AddTimeline or UpdateTimeline.
        /// It returns false when no calendar is checked, or when any step throws, in which case
        /// Error is set and IsAuthSuccess is cleared.
        /// </summary>
        private bool CreateTimeline()
        {
            try
            {
                ExchangeCalendarTimeline tl;
                if (State.EditedTimeline == null)
                {
                    tl = (ExchangeCalendarTimeline)timelineFactory.Create(
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    tl.SourceTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
                }
                else
                {
                    tl = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                {
                    tl.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["ExchangeCalendarTimeline.DefaultName"];
                    // Empty gives zero seconds, although CanMoveToNextPage has normally replaced
                    // an empty value with "15" before this runs.
                    tl.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 0 : int.Parse(UpdateInterval));

                    tl.Color = GetConfigTimelineColor();
                    ((ConcurrentDictionary<string, object>)tl.Properties).TryRemove("", out _);
                    ((ConcurrentDictionary<string, object>)tl.Properties).TryRemove("TenantId", out _);
                    // The timeline stores a snapshot of the shared credentials as they are now,
                    // including the expiry formatted as an ISO 8601 string.
                    tl.AccessToken = credentials.AccessToken;
                    tl.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntil);
                    tl.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                    // Each element of the token cache is cast to int for storage; the field on the
                    // timeline is left as it is when the cache is null.
                    if (credentials.SerializedTokenCache != null)
                        tl.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                    tl.SourceAddress = "";

                    // If no refresh ever succeeded, CalendarList is null, and the resulting
                    // exception is caught below and reported through Error.
                    var checkedCals = CalendarList.Where(i => i.IsChecked).ToArray();
                    if (!checkedCals.Any())
                    {
                        ViewHelper.ShowMessage(Application.Current.MainWindow,
                            Translation.Current["Error.NoCalendarsSelected.Content"],
                            Translation.Current["Error.NoCalendarsSelected.Title"],
                            MessageButtons.Ok);

                        NoCalendarsSelectedMessageVisible = true;
                        return false;
                    }

                    NoCalendarsSelectedMessageVisible = false;
                    tl.SelectedCalendars = checkedCals.Select(c => c.Id).ToArray();
                }

                // The same null test as at the start decides between add and update, so a timeline
                // created by the factory is always added and an edited one is always updated.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline.Invoke(tl);
                }
                else
                {
                    State.UpdateTimeline.Invoke(tl);
                }
                return true;
            }
            catch (Exception e)
            {
                IsAuthSuccess = false;
                Error = e;
            }
            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // Together with IsLastPage, the null page makes this the wizard's final step.
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Cancel only has an effect while a refresh is running: it cancels the token, disposes the
        /// source and asks to close with the Cancel result.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
        
        /// <summary>
        /// Returns a bool so that it can be passed to Dispatcher.Invoke; the value is always true
        /// and the caller does not read it.
        /// </summary>
        private bool TestConnection()
        {
            TestConnectionCommand.CanExecute = true;
            return true;
        }
    }
}
