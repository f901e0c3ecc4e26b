/*
 * A command that starts the device application through the updater's RunApp. It is enabled only
 * while BlVersion is non-empty. It re-raises CanExecuteChanged on the application dispatcher
 * whenever the updater reports a BlVersion change.
 */
using System;
using System.Windows.Input;

namespace PF_Update_WPF
{
    class RunPfCommand : ICommand
    {
        private UpdatePFViewModel _VM;

        public event EventHandler CanExecuteChanged;

        public RunPfCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            _VM.Updater.PropertyChanged += Updater_PropertyChanged;
        }

        private void Updater_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BlVersion")
            {
                if (CanExecuteChanged != null)
                {
                    // Unlike LoadFirmwareCommand, a dispatch failure is rethrown here to whatever
                    // code raised the updater's event.
                    try
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            if (!String.IsNullOrEmpty(_VM.Updater.BlVersion)) return true;
            else return false;
        }

        public void Execute(object parameter)
        {
            // The null checks make Execute do nothing, instead of throwing, when no view model or
            // updater exists.
            if (_VM != null && _VM.Updater != null) _VM.Updater.RunApp();
        }
    }
}
