/*
 * Signature of handlers that receive OpenedFilerFormEventArgs.
 */
namespace Ralvovel.Forms {
    public delegate void OpenedFilerFormEventHandler(object sender, OpenedFilerFormEventArgs e);
}
