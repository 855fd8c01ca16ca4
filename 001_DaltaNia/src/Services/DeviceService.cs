/*
 * Reads and writes ApplicationManager2.ClientId under the name Cid.
 */
namespace DaltaNia.Services
{
    static class DeviceService
    {
        public static string Cid
        {
            get => ApplicationManager2.ClientId;
            set => ApplicationManager2.ClientId = value;
        }
    }
}
