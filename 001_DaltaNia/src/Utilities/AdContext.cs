/*
 * Holds the state of one ad request: a Uuid, a TaskCompletionSource that yields the ApiResult, the
 * advertisements, and keyed sub-contexts. Each sub-context pairs a WebView2 with an AdHostBridge,
 * a ready flag and a retry count.
 */
namespace DaltaNia.Utilities
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DaltaNia.Bridge;
    using DaltaNia.Models;
    using DaltaNia.Services.Core.Common;
    using Microsoft.UI.Xaml.Controls;

    internal class AdSubContext
    {
        public WebView2 WebView { get; set; }

        public AdHostBridge Bridge { get; set; }
        
        public bool IsReady { get; set; }

        public int RetryTimes { get; set; }
    }

    /// <summary>
    /// 状態管理用
    /// </summary>
    internal class AdContext
    {
        public string Uuid { get; set; }

        /// <summary>
        /// Setting a result on Tcs resumes any code awaiting its Task.
        /// </summary>
        public TaskCompletionSource<ApiResult> Tcs { get; set; }

        public List<Advertisement> Advertisemnts { get; set; }

        public Dictionary<string, AdSubContext> SubContexts { get; set; }
    }

    internal class AdContextList : List<AdContext>
    {
    }
}
