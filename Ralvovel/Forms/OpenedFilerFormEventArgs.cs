using System;
using System.Windows.Forms;

namespace Ralvovel.Forms {
    /// <summary>
    /// Specify the argument of the OpenedFilerForm event.
    /// </summary>
    public class OpenedFilerFormEventArgs : EventArgs {
        /// <summary>
        /// Assigned only in the constructor, so every handler sees the same form.
        /// </summary>
        private FilerForm filerForm;

        /// <summary>
        /// Initialize a new instance of the OpenedFilerFormEventArgs class with the specified opend FilerForm.
        /// </summary>
        /// <param name="filerForm">The opend FilerForm.</param>
        public OpenedFilerFormEventArgs(FilerForm filerForm) {
            // The form is stored as given with no null check, so FilerForm returns null when null
            // is passed.
            this.filerForm = filerForm;
        }

        /// <summary>
        /// Gets the opend FilerForm.
        /// </summary>
        public FilerForm FilerForm {
            get { return this.filerForm; }
        }
    }
}
