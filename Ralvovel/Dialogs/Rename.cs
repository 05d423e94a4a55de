namespace Ralvovel.Dialogs
{
    /// <summary>
    /// Asks for a new file name.
    /// </summary>
    public static class Rename
    {
        /// <summary>
        /// Returns the new name for name, or null when cancelled.
        /// </summary>
        public static string Show(string name)
        {
            // The current name is both the prompt text and the default answer.
            return InputBox.Show(name, Application.Name, name);
        }
    }
}
