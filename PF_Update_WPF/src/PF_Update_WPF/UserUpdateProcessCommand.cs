/*
 * Command that starts the user update through the view model's StartUserUpdate. It is enabled only
 * while the view model holds a DeviceSoftwareversion. It refreshes that state on the UI dispatcher
 * when DeviceSoftwareversion changes on the view model, or when BlVersion or IsBusy change on the
 * Updater.
 */
using System;
using System.Windows.Input;
using PF_Update;

namespace PF_Update_WPF
{
    class UserUpdateProcessCommand : ICommand
    {
        private UpdatePFViewModel _VM;

        public event EventHandler CanExecuteChanged;

        public UserUpdateProcessCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            _VM.PropertyChanged += _VM_PropertyChanged;
            _VM.Updater.PropertyChanged += Updater_PropertyChanged;
        }

        private void Updater_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // BlVersion and IsBusy are not read by CanExecute; they only prompt WPF to re-query
            // it, which checks DeviceSoftwareversion again.
            if (e.PropertyName == "BlVersion" || e.PropertyName == "IsBusy")
            {
                if (CanExecuteChanged != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                }
            }
        }

        private void _VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DeviceSoftwareversion")
            {
                if (CanExecuteChanged != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            if (_VM.DeviceSoftwareversion != null) return true;
            else return false;
        }

        public void Execute(object parameter)
        {
            // There is no null check on _VM here; the constructor has already dereferenced it.
            _VM.StartUserUpdate();
        }
    }
}
