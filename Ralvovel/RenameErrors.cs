/*
 * Flags that can be combined to report several rename problems at once.
 */
namespace Ralvovel
{
    [System.Flags]
    public enum RenameErrors
    {
        None = 0,
        IOError = 1,
        NotExists = 2,
        AlreadyExists = 4,
        DuplicatedName = 8,
        DuplicatedFile = 16,
        FileNameError = 32
    }
}
