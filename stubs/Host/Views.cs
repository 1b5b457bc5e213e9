// Stand-in of the host's wizard and view base types (WPF: they compile here and do not run).
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons { Ok, Cancel }

    public class ViewControl : UserControl
    {
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowMessage(Window owner, string content, string title, MessageButtons buttons)
            => MessageBox.Show(owner, content, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set { _canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => _execute();
    }
}
