/*
 * WPF command that asks the view model to run FindPF3. It is always enabled, because m_CanExecute
 * starts true and nothing in this class changes it. It still raises CanExecuteChanged on the UI
 * dispatcher after every view model property change.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Shell;
using PF_Update;
using Microsoft.Win32;
using System.IO.Ports;
using System.Windows;
using PF_Update_Base;

namespace PF_Update_WPF
{
    internal class FindPFCommand : ICommand
    {
        private UpdatePFViewModel _VM;
        private bool m_CanExecute = true;

        public FindPFCommand(UpdatePFViewModel VM)
        {
            _VM = VM;
            _VM.PropertyChanged += _VM_PropertyChanged;
        }

        private void _VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Dispatcher.Invoke is synchronous, so the raising thread waits until bound controls
            // have re-queried CanExecute on the UI thread.
            if (CanExecuteChanged != null) System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => CanExecuteChanged(this, new EventArgs())));            
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if(_VM != null) _VM.FindPF3();
        }

    }
}
