/*
 * Marks that an ad opened; it carries no data beyond its type.
 */
namespace DaltaNia.Models
{
    public sealed class AdOpenEventArgs
    {
        public AdOpenEventArgs()
        {
        }
    }
}
