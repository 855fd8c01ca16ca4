namespace DaltaNia.Tests;

/// <summary>The view models load ads in the background; tests poll for the outcome.</summary>
internal static class Wait
{
    public static async Task<bool> Until(Func<bool> condition, int milliseconds = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }
}
