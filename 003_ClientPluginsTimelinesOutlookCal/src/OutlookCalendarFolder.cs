/*
 * Holds a calendar folder's name and id as settable strings, with no validation.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        private string name;
        public string Name { get { return name; } set { name = value; } }
        private string id;
        public string Id { get { return id; } set { id = value; } }
    }
}
