/*
 * Code-behind for the wizard view that only loads its XAML layout.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
#pragma warning disable CS1591

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
