/*
 * Declares delegate types for path, index and incremental search events, each taking the sender
 * and event data of its own type.
 */
namespace Ralvovel.Controls
{
	public delegate void PathChangedEventHandler(object sender, PathChangedEventArgs e);

	public delegate void IndexChangedEventHandler(object sender, IndexChangedEventArgs e);

	public delegate void IncrementalSearchedEventHandler(object sender, IncrementalSearchedEventArgs e);

	public delegate void IncrementalSearchingEventHandler(object sender, IncrementalSearchingEventArgs e);

	public delegate void BackSpacedIncrementalSearchEventHandler(object sender, IncrementalSearchEventArgs e);
}
