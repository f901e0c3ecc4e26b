/*
 * Event data carrying a command text and a number.
 */
using System;

namespace PF_Update_Base
{
    public class LastCommandEventArgs : EventArgs
    {
        public string lastCommand { get; set; }
        public int No { get; set; }
    }
}
