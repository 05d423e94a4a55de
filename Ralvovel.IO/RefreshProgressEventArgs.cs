using System.ComponentModel;

namespace Ralvovel.IO
{
    /// <summary>Progress of a refresh; set Cancel to stop it.</summary>
    public class RefreshProgressEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Cancel starts false, and a handler sets it to stop the refresh at that point.
        /// </summary>
        public RefreshProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>Progress from 0 to 100.</summary>
        public int ProgressPercentage { get; }
    }
}
