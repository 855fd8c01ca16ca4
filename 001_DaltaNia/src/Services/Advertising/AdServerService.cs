namespace DaltaNia.Services.Advertising
{
    static class AdServerService
    {
    }
}
