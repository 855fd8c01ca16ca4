namespace DaltaNia.Services.Core.Common
{
    public sealed class AsyncProcessResult
    {
        public AsyncProcessResult()
        {
        }

        public static AsyncProcessResult DefaultResult => new AsyncProcessResult();
    }
}
