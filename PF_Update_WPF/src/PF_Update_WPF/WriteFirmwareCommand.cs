/*
 * A command that writes the loaded firmware to the device through the view model's WriteFirmware,
 * which may still ask for confirmation. It is enabled only while both a file version and a
 * bootloader version are known. It re-raises CanExecuteChanged on the application dispatcher when
 * the updater reports PfFound or BlVersion, or when the view model reports either software
 * version.
 */
using System;
using System.Windows.Input;

namespace PF_Update_WPF
{
    class WriteFirmwareCommand : ICommand
    {
        private UpdatePFViewModel _VM;

        public event EventHandler CanExecuteChanged;

        public WriteFirmwareCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            _VM.PropertyChanged += _VM_PropertyChanged;
            _VM.Updater.PropertyChanged += Updater_PropertyChanged;
        }

        private void Updater_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "PfFound" || e.PropertyName == "BlVersion")
            {
                if (CanExecuteChanged != null) System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));                
            }            
        }

        private void _VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DeviceSoftwareversion" || e.PropertyName == "LoadedSoftwareVersion")
            {
                if (CanExecuteChanged != null) System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
            }
        }

        public bool CanExecute(object parameter)
        {
            // DeviceSoftwareversion and PfFound trigger a re-check but are not part of this
            // condition. Null and empty strings both count as missing.
            if (!String.IsNullOrEmpty(_VM.LoadedSoftwareVersion)
                && !String.IsNullOrEmpty(_VM.Updater.BlVersion)) return true;
            else return false;
        }

        public void Execute(object parameter)
        {
            _VM.WriteFirmware();
        }
    }
}
