/*
 * Selects a display mode for the Cmp view: default or popup.
 */
namespace DaltaNia.Models
{
    public enum CmpDisplayMode
    {
        Default = 0,
        Popup = 1
    }
}
