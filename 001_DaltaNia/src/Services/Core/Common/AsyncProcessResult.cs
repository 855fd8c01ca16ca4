/*
 * Holds an async outcome as a flag, code, message and tag. DefaultResult builds a new instance on
 * each read, set to false, 0 and nulls.
 */
namespace DaltaNia.Services.Core.Common
{
    public sealed class AsyncProcessResult
    {
        public AsyncProcessResult()
        {
        }

        public bool ReturnValue { get; set; }

        public int Code { get; set; }

        public string Message { get; set; }

        public object Tag { get; set; }

        public static AsyncProcessResult DefaultResult => new AsyncProcessResult();
    }
}
