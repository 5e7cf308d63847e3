using System.ComponentModel;
using System.Windows.Input;

namespace GalreBex
{
    /// <summary>
    /// Binding source of a TilePage's RefreshView: the command runs RefreshAction, or refreshes the whole
    /// navigation stack with a model update, off the UI thread, then clears IsBusy.
    /// </summary>
    public class PullToRefreshModel : INotifyPropertyChanged
    {
        private bool _IsBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        public Action RefreshAction { get; set; }

        public ICommand RefreshCommand { get; }

        public bool IsBusy
        {
            get => _IsBusy;
            set
            {
                if (_IsBusy != value)
                {
                    _IsBusy = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
                }
            }
        }

        public PullToRefreshModel()
        {
            RefreshCommand = new Command(async () =>
            {
                try
                {
                    var action = RefreshAction;
                    await (action != null ? Task.Run(action) : Task.Run(() => NavHelper.RefreshNavStack(true)));
                }
                catch (Exception e)
                {
                    Logger.Error(e, "PullToRefreshModel -> RefreshCommand: refresh failed");
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }
    }
}
