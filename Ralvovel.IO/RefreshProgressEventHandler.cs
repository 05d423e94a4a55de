using System;

namespace Ralvovel.IO
{
    /// <summary>Delegate representing the refresh method of the current progress.</summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An packed parameters associated with the event.</param>
    public delegate void RefreshProgressEventHandler(Object sender, RefreshProgressEventArgs e);
}
