using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services.Core.Transport
{
    /// <summary>
    /// Builds the failed results of the service layer from an error code.
    /// </summary>
    static class ErrorHandler
    {
        public static ApiResult MakeErrorResult(int code, string message = null)
        {
            return new ApiResult
            {
                ReturnValue = false,
                Code = code,
                Message = message ?? $"Error {code}"
            };
        }
    }
}
