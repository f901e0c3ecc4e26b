/*
 * Command that starts the updater's initProgrammUpdate once a PF has been found or a COM port is
 * selected. It listens to both the view model and its Updater. It re-raises CanExecuteChanged on
 * the UI dispatcher only when SelectedComPort or PfFound change, so bound controls re-query
 * CanExecute at those moments.
 */
using System;
using System.Windows.Input;
using PF_Update;

namespace PF_Update_WPF
{
    class UnlockPfCommand : ICommand
    {
        private UpdatePFViewModel _VM;

        public event EventHandler CanExecuteChanged;

        public UnlockPfCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            // Updater must already exist when the command is built, or this line throws; both
            // subscriptions keep the command referenced by the view model and Updater.
            _VM.Updater.PropertyChanged += Updater_PropertyChanged;
            _VM.PropertyChanged += _VM_PropertyChanged;
        }

        private void _VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "SelectedComPort")
            {
                if (CanExecuteChanged != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                }
            }
        }

        private void Updater_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PfFound")
            {
                if (CanExecuteChanged != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            // Either condition alone enables the command; for example, PfFound false with a
            // selected port still returns true.
            if (_VM.Updater.PfFound || _VM.SelectedComPort != null) return true;
            else return false;
        }

        public void Execute(object parameter)
        {
            if (_VM != null) _VM.Updater.initProgrammUpdate();
        }
    }
}
