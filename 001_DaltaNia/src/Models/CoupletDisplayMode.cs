/*
 * Selects which sides of a couplet ad show: both, left or right.
 */
namespace DaltaNia.Models
{
    public enum CoupletDisplayMode
    {
        Both = 0,
        LeftOnly = 1,
        RightOnly = 2
    }
}
