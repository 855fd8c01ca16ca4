namespace DaltaNia.Services.Advertising
{
    static class AdService
    {
    }
}
