using System;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Progress of an export: the part done and a line telling what is being done.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(float percent, string status)
        {
            Percent = percent;
            Status = status;
        }

        public float Percent { get; }

        public string Status { get; }
    }
}
