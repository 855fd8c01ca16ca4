namespace DaltaNia.Services.Advertising
{
    static class AdWidgetService
    {
    }
}
