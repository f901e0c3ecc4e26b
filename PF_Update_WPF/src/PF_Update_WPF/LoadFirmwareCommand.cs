/*
 * A WPF command that lets the user pick a firmware file once the updater reports a bootloader
 * version. It watches the updater for "BlVersion" and raises CanExecuteChanged through the
 * application dispatcher. CanExecute is true only while BlVersion is non-empty. Execute hands the
 * chosen path to the updater's OpenHexFile.
 */
using System;
using System.IO.Ports;
using System.Windows.Input;
using PF_Update;
using Microsoft.Win32;

namespace PF_Update_WPF
{
    class LoadFirmwareCommand : ICommand
    {
        private UpdatePFViewModel _VM;
        
        public event EventHandler CanExecuteChanged;

        public LoadFirmwareCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            // The subscription targets whichever Updater exists at construction, so the view model
            // must create its updater before this command.
            _VM.Updater.PropertyChanged += Updater_PropertyChanged;
        }

        private void Updater_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any exception from the dispatch is swallowed, for example when Application.Current
            // is null.
            try
            {
                if (e.PropertyName == "BlVersion")
                {
                    if (CanExecuteChanged != null)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => CanExecuteChanged(this, new EventArgs())));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public bool CanExecute(object parameter)
        {
            if (!String.IsNullOrEmpty(_VM.Updater.BlVersion)) return true;
            else return false;
        }

        public void Execute(object parameter)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // ShowDialog returns a nullable bool. Only an explicit true opens the file; cancelling
            // leaves the updater untouched.
            if(ofd.ShowDialog() == true)
            {
                _VM.Updater.OpenHexFile(ofd.FileName);
            }
            
        }
    }
}
