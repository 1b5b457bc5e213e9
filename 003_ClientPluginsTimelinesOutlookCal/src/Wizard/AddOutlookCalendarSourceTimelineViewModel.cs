/*
 * Provides a wizard page where the user picks Outlook calendar folders, a title, an update
 * interval in seconds and whether to use categories, and then creates or updates an Outlook
 * calendar timeline in the shared wizard state. When the view loads, it fills the calendar list
 * from OutlookCalendarImporter, and when State.EditedTimeline is set it copies that timeline's
 * settings into the page. Moving on calls CanMoveToNextPage, which runs ValidateUserInput on a
 * background task and marshals it back to the UI dispatcher. ValidateUserInput in turn calls
 * UpdateState, which builds the timeline, fetches today's events and registers the timeline with
 * the state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using System;
using System.Windows;
using System.Windows.Media;
using static System.Array;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using static System.Int32;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;

		private string _updateInterval;
		private string _title;

		private System.Collections.Generic.List<OutlookCalendarModelItem>? _outlookCalendars;
		private bool _connectionStatusVisible;

		private Exception? _error;
		private bool _useCategories;

		public string UpdateInterval
		{
			get => _updateInterval;
			set
			{
				if (_updateInterval == value) return;
				_updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}
		public string Title
		{
			get => _title;
			set
			{
				if (_title == value) return;
				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}
		
		public System.Collections.Generic.List<OutlookCalendarModelItem>? OutlookCalendars
		{
			get => _outlookCalendars;
			set
			{
				if (_outlookCalendars == value) return;
				_outlookCalendars = value;
				OnPropertyChanged(nameof(OutlookCalendars));
			}
		}

		public bool ConnectionStatusVisible
		{
			get => _connectionStatusVisible;
			set
			{
				if (_connectionStatusVisible == value) return;
				_connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public Exception? Error
		{
			get => _error;
			set
			{
				if (_error == value) return;
				_error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		/// <summary>
		/// This property has no setter to raise change notifications, so OnViewLoaded raises them
		/// by hand once the list is filled.
		/// </summary>
		public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

		public bool UseCategories
		{
			get => _useCategories;
			set
			{
				if (_useCategories == value) return;
				_useCategories = value;
				OnPropertyChanged(nameof(UseCategories));
			}
		}

		public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			_timelineFactory = timelineFactory;
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;

			Name = Translation.Current["Plugin_OutlookCalendar_Wizard_AddTimeline_Title"];
			Title = Translation.Current["Plugin_OutlookCalendar_Wizard_AddTimeline_Title"];
			UpdateInterval = "10";

			HelpTopic = WebTopics.HelpAddOutlookTimeline;
			UseCategories = true;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			try
			{
				// If reading the folders throws, the error is shown, the wizard is asked to close
				// with Cancel, and the method returns before any later step touches
				// OutlookCalendars.
				var calendars = OutlookCalendarImporter.GetAllCalendarFolders();

				OutlookCalendars = calendars.Select(
					calendar => new OutlookCalendarModelItem
					{
						OutlookCalendarFolder = calendar
					}).ToList();
				
			}
			catch (Exception e)
			{
				ViewHelper.ShowError(WindowHost, e);
				OnCloseRequested(MessageButtons.Cancel);
				return;
			}

			// When only one folder exists, it is checked for the user, so a single-calendar setup
			// needs no click.
			if(OutlookCalendars.Count == 1)
				OutlookCalendars[0].IsChecked = true;

			if (State.EditedTimeline != null)
			{
				// Folders are matched to the edited timeline's entries by folder Id, so a calendar
				// that has been renamed stays checked.
				OutlookCalendars.Where(oc => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(rule => rule.OutlookCalendarId == oc.OutlookCalendarFolder.Id)).Each(item => item.IsChecked = true);
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? Translation.Current["Plugin_OutlookCalendar_Wizard_EditTimeline_Title"]
					: State.EditedTimeline.DisplayName;
				// The TimeSpan is shown as whole seconds text, so a 10-minute interval appears as
				// "600".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

				UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
			}

			OnPropertyChanged(nameof(MultipleCalendars));
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// The validation runs off the UI thread, but ValidateUserInput immediately dispatches
			// back to it because it sets bound properties.
			return Task.Run(ValidateUserInput);
		}

		/// <summary>
		/// Calendars that already belong to the edited timeline keep their stored color, while
		/// newly added ones get RGB 255, 0x55, 0x46; if the id occurs more than once,
		/// SingleOrDefault throws, and the catch in UpdateState handles it.
		/// </summary>
		private int GetColor(string calendarId)
		{
			if(State.EditedTimeline != null)
			{
				var currentCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(oc => oc.OutlookCalendarId == calendarId);
				if (currentCalendar != null)
					return currentCalendar.Color;
			}

			return ColorHelper.RgbValuesToColor(255, 0x55, 0x46);
		}

		private bool UpdateState()
		{
			try
			{
				var outlookCalendars = OutlookCalendars
					.Where(item => item.IsChecked)
					.Select(item => new OutlookCalendar
					{
						Name = item.OutlookCalendarFolder.Name,
						OutlookCalendarId = item.OutlookCalendarFolder.Id,
						Color = GetColor(item.OutlookCalendarFolder.Id)
					})
					.ToList();

				// When no calendar is checked, the method returns false without setting Error, and
				// ValidateUserInput then only shows the connection status.
				if(outlookCalendars.Count() == 0)
				{
					return false;
				}

				OutlookCalendarTimeline calendarTimeline;
				
				if (State.EditedTimeline == null)
				{
					calendarTimeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
					calendarTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
				}
				else
				{
					calendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
				}

				calendarTimeline.DisplayName = (string.IsNullOrEmpty(Title))
					? Translation.Current["Plugin_OutlookCalendar_Wizard_AddTimeline_Title"]
					: Title;

				// Empty text gives 10 seconds, and "30" gives 30 seconds; unparseable text has
				// already been reset to "10" by ValidateUserInput, which calls this method.
				calendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 10 : int.Parse(UpdateInterval));
				calendarTimeline.SourceAddress = "";
				// Group assignments are only switched on for new timelines, so editing keeps the
				// existing setting.
				if (State.EditedTimeline == null)
					calendarTimeline.GroupAssignmentsActive = true;

				calendarTimeline.UseCategories = UseCategories;

				calendarTimeline.OutlookCalendars = outlookCalendars;

				// The same date is passed as both start and end, and the day start shift comes
				// from a global settings snapshot; the factories create groups and activities
				// bound to this timeline, and any exception lands in the catch below.
				OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories,
					() => _timelineEntityFactory.Create<Group>(calendarTimeline),
					() => _timelineEntityFactory.Create<Activity>(calendarTimeline),
					Clock.Now().Date, Clock.Now().Date, _globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

				// The same object is either added as new or passed back as the edited timeline.
				if (State.EditedTimeline == null)
					State.AddTimeline(calendarTimeline);
				else
					State.UpdateTimeline(calendarTimeline);
			} catch (Exception e)
			{
				// Exposing the exception through the Error property lets the view display why the
				// update failed.
				Error = e;
				return false;
			}

			return true;
		}

		public override WizardModel<TimelineEditorWizardState>? GetNextPage()
		{
			return null;
		}

		/// <summary>
		/// This is the final page, so GetNextPage returns null and passing validation ends the
		/// wizard.
		/// </summary>
		public override bool IsLastPage => true;

		private bool ValidateUserInput()
		{
			return Application.Current.Dispatcher.Invoke(() =>
			{
				// Special validation for update interval
				if (string.IsNullOrEmpty(UpdateInterval) || !TryParse(UpdateInterval, out _))
				{
					UpdateInterval = "10";
				}

				if (UpdateState())
					return true;

				// Reached either when no calendar is checked or after UpdateState has caught an
				// exception.
				ConnectionStatusVisible = true;
				return false;
			});
		}
	}
}
