/*
 * Orders in which the two panes change directory.
 */
namespace Ralvovel.Remoting
{
    public enum ChangeDirectoryMode
    {
        ActiveFollowedByInactive = 0,
        LeftFollowedByRight = 1,
        InactiveFollowedByActive = 2,
        RightFollowedByLeft = 3,
    }
}
