/*
 * Carries what a page navigation needs: an optional completion callback, a task source for an
 * ApiResult, and the frame to use. The consent variant adds the page URL and display options.
 */
using DaltaNia.Services.Core.Common;
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Models
{
    class NavigationParam
    {
        public Action Callback { get; set; } = default(Action);
        public TaskCompletionSource<ApiResult> Tcs { get; set; } = default(TaskCompletionSource<ApiResult>);
        public Frame CurrentFrame { get; set; }
    }

    class CmpNavigationParam : NavigationParam
    {
        public string Url { get; set; }
        public ICmpSettingOptions Options { get; set; }
    }

}
