using System;

namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// Progress of a report tool. A Total of 0 means the step has no count, and only Substatus is shown.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Processed { get; set; }
        public int Total { get; set; }
        public string Substatus { get; set; }

        public ProgressEventArgs(int processed, int total, string substatus)
        {
            Processed = processed;
            Total = total;
            Substatus = substatus;
        }
    }
}
