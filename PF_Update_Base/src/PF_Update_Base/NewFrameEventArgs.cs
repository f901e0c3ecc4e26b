/*
 * Event data pairing a frame's bytes with a CommandType.
 */
using System;

namespace PF_Update_Base
{
    public class NewFrameEventArgs : EventArgs
    {
        public PF3_Update.CommandType LastCommand { get; set; }
        public byte[] frameData { get; set; }
    }
}
