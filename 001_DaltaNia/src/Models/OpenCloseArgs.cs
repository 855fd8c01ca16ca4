/*
 * Carries a single IsOpen flag, false by default, for open and close events.
 */
namespace DaltaNia.Models
{
    public sealed class OpenCloseArgs
    {
        public OpenCloseArgs()
        {
        }

        public bool IsOpen { get; set; }
    }
}
