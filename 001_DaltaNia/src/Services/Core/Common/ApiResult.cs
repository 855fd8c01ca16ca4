namespace DaltaNia.Services.Core.Common
{
    /// <summary>
    /// The result of a service or server call: a new instance means success, DefaultResult and
    /// the results ErrorHandler makes mean failure. Tag carries the call's data.
    /// </summary>
    internal sealed class ApiResult
    {
        public bool ReturnValue { get; set; } = true;

        public int Code { get; set; }

        public string Message { get; set; }

        public object Tag { get; set; }

        public static ApiResult DefaultResult => new ApiResult { ReturnValue = false };

        public static implicit operator AsyncProcessResult(ApiResult result)
        {
            return result == null ? AsyncProcessResult.DefaultResult : new AsyncProcessResult
            {
                ReturnValue = result.ReturnValue,
                Code = result.Code,
                Message = result.Message,
                Tag = result.Tag
            };
        }
    }
}
