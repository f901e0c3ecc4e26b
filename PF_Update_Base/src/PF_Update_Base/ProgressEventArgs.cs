/*
 * Event data carrying a position and a maximum as doubles.
 */
using System;

namespace PF_Update_Base
{
    public class ProgressEventArgs : EventArgs
    {
        public double pos { get; set; }
        public double max { get; set; }
    }
}
