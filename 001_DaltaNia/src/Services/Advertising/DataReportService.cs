namespace DaltaNia.Services.Advertising
{
    static class DataReportService
    {
    }
}
