/*
 * Runs a single-page wizard that authorizes against Google Calendar, downloads the user's calendar
 * list and saves a timeline showing the checked calendars. For a new timeline the user runs
 * AuthorizeCommand, which stores a credential under a key made for this page and then loads the
 * list. For an existing timeline the list loads when the view opens, and authorization is
 * disabled. Moving on calls SaveTimeline on the UI dispatcher, which creates or updates the
 * timeline in the shared wizard state.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	using System;
	using System.Linq;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using Finkit.ManicTime.Client.Main.Views;
	using Finkit.ManicTime.Client.Views;
	using Finkit.ManicTime.Common;
	using Finkit.ManicTime.Common.Core;
	using Finkit.ManicTime.Common.Localization;
	using Finkit.ManicTime.Plugins.Timelines;
	using Finkit.ManicTime.Shared.Helpers;
	using Google.Apis.Auth.OAuth2;
	using ManicTime.GoogleCalendar;

	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		/// <summary>
		/// Minutes: InternalSaveTimeline passes this to TimeSpan.FromMinutes, so saved timelines
		/// refresh every 6 minutes.
		/// </summary>
		private const int LongUpdateInterval = 6;
		private readonly ITimelineFactory _timelineFactory;
		private readonly GoogleCalendarService _googleCalendarService;
		private string _title;
		private bool _connectionStatusVisible;
		private Exception _error;
		private GoogleCalendarListItem[] _calendarList;
		private bool _calendarListVisible;
		private string _connectionErrorHelpTopic;
		private UserCredential _credential;
		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Created once per view model. Credentials and the calendar list are requested under it,
		/// and a new timeline gets it as its TimelineKey, so the saved timeline keeps the key used
		/// during authorization.
		/// </summary>
		private readonly string _tempTimelineKey = Guid.NewGuid().ToString();

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			_timelineFactory = timelineFactory;
			_googleCalendarService = googleCalendarService;
			Name = Translation.Current["TL_GoogleCalendar_DisplayName"];
			Title = Translation.Current["TL_GoogleCalendar_DisplayName"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(DoAuthorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}
		public DelegateCommand AuthorizeCommand { get; private set; }

		public string Title
		{
			get => _title;
			set
			{
				if (_title == value)
				{
					return;
				}

				_title = value;

				OnPropertyChanged("Title");
			}
		}

		public bool ConnectionStatusVisible
		{
			get => _connectionStatusVisible;

			set
			{
				if (_connectionStatusVisible == value)
				{
					return;
				}

				_connectionStatusVisible = value;

				OnPropertyChanged("ConnectionStatusVisible");
				OnPropertyChanged("ConnectionSuccessful");
			}
		}

		public Exception Error
		{
			get => _error;

			set
			{
				if (_error == value)
				{
					return;
				}

				_error = value;

				OnPropertyChanged("Error");

				// Runs on every change, including the reset to null at the start of DoAuthorize.
				// Assigning the same exception again shows nothing, because the equality check
				// returns first.
				ViewHelper.ShowError(WindowHost, _error);
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get => _calendarList;

			set
			{
				if (_calendarList == value)
				{
					return;
				}

				_calendarList = value;

				OnPropertyChanged("CalendarList");
			}
		}

		public bool CalendarListVisible
		{
			get => _calendarListVisible;

			set
			{
				if (_calendarListVisible == value)
				{
					return;
				}

				_calendarListVisible = value;

				OnPropertyChanged("CalendarListVisible");
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get => _connectionErrorHelpTopic;
			set
			{
				if (_connectionErrorHelpTopic == value)
				{
					return;
				}

				_connectionErrorHelpTopic = value;

				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		/// <summary>
		/// An existing timeline counts as connected without a fresh credential. Any stored error
		/// makes this false.
		/// </summary>
		public bool ConnectionSuccessful => (State.EditedTimeline != null || _credential != null) && Error == null;

		/// <summary>
		/// Handles all exceptions itself because it is async void. On cancellation the finally
		/// block still runs, but the early return skips the download and leaves the status hidden.
		/// On failure the credential is cleared, so the download is skipped and only the error is
		/// shown.
		/// </summary>
		async void DoAuthorize()
		{
			Error = null;
			try
			{
				IsRefreshing = true;
				// Each attempt gets a new token source that OnCancel can cancel. The finally block
				// nulls it, so a later cancel does not touch a finished attempt.
				_cancellationTokenSource = new();
				ShowCancelButton = true;

				await GetCredentialsAsync(_cancellationTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				_credential = null;
				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				_cancellationTokenSource = null;
			}

			// A download error keeps the credential but stores Error, so ConnectionSuccessful
			// still reports false.
			try
			{
				if (_credential != null)
					await DownloadCalendarsForSelection();
			}
			catch (Exception ex)
			{
				Error = ex;
			}

			OnPropertyChanged("ConnectionSuccessful");

			ConnectionStatusVisible = true;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			var isNewTimeline = State.EditedTimeline == null;

			if (!isNewTimeline)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["TL_GoogleCalendar_DefaultWizardName"] : State.EditedTimeline.DisplayName;

				try
				{
					await DownloadCalendarsForSelection();
				}
				catch (Exception ex)
				{
					Error = ex;
				}
			}

			// Authorization is only possible for a new timeline; an edited one reuses its own key.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		private async Task DownloadCalendarsForSelection()
		{
			// The cast throws if the edited timeline is of another type.
			var timeline = (GoogleCalendarTimeline)State.EditedTimeline;

			if (timeline == null)
			{
				CalendarList = await _googleCalendarService.GetCalendarList(_tempTimelineKey);
			}
			else
			{
				CalendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);

				if (timeline.CalendarsToShow != null)
				{
					// For example, with CalendarsToShow = ["a"] and items a and b, a is checked
					// and b keeps the IsChecked value it was loaded with.
					CalendarList.Each(item =>
					{
						if (timeline.CalendarsToShow.Contains(item.Id))
							item.IsChecked = true;
					});
				}
			}

			CalendarListVisible = true;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// The work is queued off the UI thread, but SaveTimeline marshals it back through
			// Dispatcher.Invoke, which the view-model setters need.
			return await Task.Factory.StartNew(SaveTimeline);
		}

		private async Task<bool> GetCredentialsAsync(CancellationToken cancellationToken)
		{
			_credential = await _googleCalendarService.GetCredentialsAsync(_tempTimelineKey, cancellationToken);
			// DoAuthorize ignores this result and checks _credential directly.
			return _credential != null;
		}

		public override WizardModel<TimelineEditorWizardState>? GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Only while authorization is running does cancel abort it and close the wizard;
			// otherwise this override does nothing.
			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private bool SaveTimeline()
		{

			return Application.Current.Dispatcher.Invoke(() =>
			{
				return InternalSaveTimeline();
			});
		}

		private bool InternalSaveTimeline()
		{
			// Hides the status first; it is shown again only when no calendar is selected.
			ConnectionStatusVisible = false;

			GoogleCalendarTimeline timeline;

			if (State.EditedTimeline == null)
			{
				// Without authorization, a new timeline is refused with no error message.
				if (_credential == null)
					return false;

				timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "");

				timeline.SourceAddress = "";
				timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				timeline.TimelineKey = _tempTimelineKey;
			}
			else
			{
				timeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["TL_GoogleCalendar_DefaultName"] : Title;
			timeline.UpdateInterval = TimeSpan.FromMinutes(LongUpdateInterval);

			// A list that was never downloaded becomes an empty array and takes the error path
			// below.
			var selectedCalendars = CalendarList?.Where(c => c.IsChecked).ToArray() ?? [];

			if (!selectedCalendars.Any())
			{
				// The message is a translation key, not display text.
				Error = new ArgumentException("TL_GoogleCalendar_CalendarToShowRequired");
				ConnectionStatusVisible = true;
				return false;
			}

			timeline.CalendarsToShow = selectedCalendars.Select(x => x.Id).ToArray();

			// Same null check as above, so a timeline built here is added and an edited one is
			// updated.
			if (State.EditedTimeline == null)
				State.AddTimeline(timeline);
			else
				State.UpdateTimeline(timeline);
			return true;
		}
	}
}
