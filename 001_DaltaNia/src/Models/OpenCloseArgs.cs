namespace DaltaNia.Models
{
    public sealed class OpenCloseArgs
    {
        public OpenCloseArgs()
        {
        }
    }
}
