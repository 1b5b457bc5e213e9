/*
 * One calendar row of a check list. Only IsChecked raises PropertyChanged, which keeps a bound
 * check box in step. Id, Name and CalendarColor are plain properties that notify nothing.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>A calendar in the wizard's check list.</summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Id { get; set; }
        public string Name { get; set; }
        public Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises nothing, so a two-way binding does not echo its
                // own change.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
