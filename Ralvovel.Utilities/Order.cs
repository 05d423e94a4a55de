/*
 * The direction of a sort, ascending or descending.
 */
namespace Ralvovel.Utilities
{
    /// <summary>Sort order.</summary>
    public enum Order
    {
        Ascending,
        Descending,
    }
}
