namespace DaltaNia.Services.Advertising
{
    static class ToastNotificationManagerService
    {
    }
}
