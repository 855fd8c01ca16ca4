/*
 * Fetches a batch of ads for an ad unit, keeps them as a preload context, and caches each ad's
 * media. Images and videos go through file caches and count as ready at once. Web ads get a hidden
 * WebView2 with a bridge object that the page's script can call. Contexts per unit sit in a static
 * list capped at MaxPreloadCount, and TryConsumeContext hands out the oldest. A per-unit cleanup
 * version, bumped by ClearPreloadContexts, lets an in-flight Preload notice a clear that happened
 * during its fetch. Bridge messages either mark a sub-context ready, completing the caller's
 * TaskCompletionSource once all are ready, or reload the page until RetryTimes reaches 2, after
 * which the context is dropped with an error result.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DaltaNia.Bridge;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities.Cache;
using System.Threading.Tasks;
using System.IO;
using System;
using Windows.Foundation;
using WinRTAdAdapter;
using DaltaNia.Services.Core.Common;
using System.Collections.Generic;
using System.Linq;

namespace DaltaNia.Utilities
{
    /// <summary>
    /// All state is static, so every preload for an ad unit shares one context list and one cleanup
    /// version, whichever caller started it.
    /// </summary>
    internal class AdPreloader
    {
        /// <summary>
        /// Upper bound on queued contexts per ad unit; when a sixth would be added,
        /// AddPreloadContext evicts the oldest and cleans it up.
        /// </summary>
        private static readonly int MaxPreloadCount = 5;
        /// <summary>
        /// Queued preload contexts keyed by ad unit ID, oldest first; the unit's entry is removed
        /// when consumption or removal empties its list.
        /// </summary>
        private static Dictionary<string, AdContextList> _adContexts = new Dictionary<string, AdContextList>();
        /// <summary>
        /// Per-unit counter that Preload reads before and after its fetch; a change means
        /// ClearPreloadContexts ran in between. Missing keys read as 0.
        /// </summary>
        private static Dictionary<string, int> _cleanupVersions = new Dictionary<string, int>();

        /// <summary>
        /// Preloads an ad and caches its media content.
        /// </summary>
        /// <param name="adUnitId">The ad unit ID.</param>
        /// <param name="adType">Format of the ad.</param>
        /// <param name="mediaType">Type of the media (image,video).</param>
        /// <param name="tcs">TaskCompletionSource to track preload completion.</param>
        /// <param name="forceReady">Whether to mark a web ad as ready as soon as it is loaded.</param>
        public static async void Preload(string adUnitId, AdFormat adType, string mediaType, TaskCompletionSource<ApiResult> tcs, bool forceReady)
        {
            // Taken before the network call is awaited, so a clear issued during the fetch can be
            // detected afterwards.
            var version = GetCleanupVersion(adUnitId);
            var mg = new AdApi();
            // The Couplet format asks for two ads and every other format asks for one.
            var svrRet = await mg.GetAdAsync(adUnitId, mediaType, adType == AdFormat.Couplet ? 2 : 1);
            // If ClearPreloadContexts ran during the await, the fetched ads are discarded and the
            // caller gets the error result, so no stale context is registered.
            if (version != GetCleanupVersion(adUnitId))
            {
                tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }
            // A null Tag, a Tag that is not a list of Advertisement, and an empty list all end the
            // preload with the same error result.
            var data = svrRet.Tag as List<Advertisement>;
            if (data == null)
            {
                tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }
            if (data.Count == 0)
            {
                tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }
            // Each preload gets a fresh Uuid, and its bridges carry it so messages can find their
            // context after older contexts in the list are consumed or evicted.
            var context = new AdContext
            {
                Uuid = Guid.NewGuid().ToString(),
                Tcs = tcs,
                Advertisemnts = data,
                SubContexts = new Dictionary<string, AdSubContext>()
            };
            // The context is registered before any media loads, so it can be consumed, evicted or
            // cleared while downloads and web views are still pending.
            AddPreloadContext(adUnitId, context);
            var cachePath = Path.Combine(adType.ToString(), adUnitId);
            for (var i = 0; i < data.Count; i++)
            {
                // The sub-context key is the unit ID plus the ad's index, such as "u1_0" and
                // "u1_1"; the bridge carries it back as AdKey.
                var uniqueKey = $"{adUnitId}_{i}";
                var advertisement = data[i];
                var mediaContent = advertisement.Media;
                // Image wins over web and web wins over video; an ad with none of the three gets
                // no sub-context.
                if (mediaContent.Image != null)
                {
                    // Image
                    var path = mediaContent.Image.Url;
                    // The download is awaited inside the loop, so image and video ads are cached
                    // one at a time in index order.
                    await ImageCache.Instance.GetFromCacheAsync(new Uri(path), cachePath);

                    context.SubContexts.Add(uniqueKey, new AdSubContext { IsReady = true });
                    // The first cached image or video completes tcs with success; TrySetResult
                    // succeeds only once, so later ads and web readiness cannot change the result.
                    tcs?.TrySetResult(new ApiResult { });
                }
                else if (mediaContent.Web != null)
                {
                    // Web
                    DispatcherHelper.SafeInvoke(async () =>
                    {
                        if (!ContainsContext(adUnitId, context))
                        {
                            return;
                        }
                        var path = mediaContent.Web.Url;

                        var web = new WebView2();
                        // Initialization is awaited, so the context is checked again and the new
                        // view is closed if the context has left the list in the meantime.
                        await web.EnsureCoreWebView2Async();
                        if (!ContainsContext(adUnitId, context))
                        {
                            CloseWebView2(web);
                            return;
                        }
                        web.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                        web.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                        web.CoreWebView2.Settings.IsZoomControlEnabled = false;
                        web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        web.Tag = advertisement;
                        // The bridge stores the unit ID, context Uuid and key, so
                        // OnBridgeMessageExchange can route the page's messages without a
                        // reference to the context.
                        var originBridge = new AdHostBridge
                        {
                            AdUnitId = adUnitId,
                            AdContextUuid = context.Uuid,
                            AdKey = uniqueKey
                        };
                        originBridge.MessageExchange += OnBridgeMessageExchange;

                        var dispatchAdapter = new DispatchAdapter();
                        // The page reaches the bridge through a host object named MGADSDK, which
                        // DispatchAdapter wraps for script access.
                        web.CoreWebView2.AddHostObjectToScript("MGADSDK", dispatchAdapter.WrapObject(originBridge, dispatchAdapter));
                        web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                        web.CoreWebView2.Navigate(path);

                        // Added after Navigate starts; with forceReady the sub-context counts as
                        // ready and tcs completes now rather than waiting for the page's ready
                        // message.
                        context.SubContexts.Add(uniqueKey, new AdSubContext { WebView = web, Bridge = originBridge, IsReady = forceReady });
                        if (forceReady)
                        {
                            context.Tcs?.TrySetResult(new ApiResult { });
                        }
                    });
                }
                else if (mediaContent.Video != null)
                {
                    // Video
                    var path = mediaContent.Video.Url;
                    await FileCache.Instance.GetFromCacheAsync(new System.Uri(path), cachePath);

                    context.SubContexts.Add(uniqueKey, new AdSubContext { IsReady = true });
                    tcs?.TrySetResult(new ApiResult { });
                }
            }
        }

        /// <summary>
        /// Drops the unit's entry only when its list is empty; a list that still holds contexts is
        /// kept.
        /// </summary>
        internal static void TryRemovePreloadContext(string adUnitId)
        {
            if (_adContexts.TryGetValue(adUnitId, out var contexts))
            {
                if (contexts.Count > 0)
                {
                    return;
                }
                _adContexts.Remove(adUnitId);
            }
        }

        /// <summary>
        /// The version is bumped first so any Preload still awaiting its fetch discards its
        /// results, even when no contexts exist yet for the unit.
        /// </summary>
        internal static void ClearPreloadContexts(string adUnitId)
        {
            BumpCleanupVersion(adUnitId);

            if (!_adContexts.TryGetValue(adUnitId, out var contexts))
            {
                return;
            }

            // The entry is removed before cleanup so that ContainsContext returns false in pending
            // web callbacks and they stop early.
            _adContexts.Remove(adUnitId);
            var snapshot = contexts.ToList();
            foreach (var context in snapshot)
            {
                CleanupContext(context, true);
                // A preload still waiting for its web ads ends with the error result.
                context.Tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
            }
            contexts.Clear();
        }

        /// <summary>
        /// At the cap, the oldest context is removed, its web views are closed and a preload still
        /// waiting on it fails before the new one is appended; with 5 queued, the first is evicted
        /// and the new one becomes fifth.
        /// </summary>
        private static void AddPreloadContext(string adUnitId, AdContext context)
        {
            if (_adContexts.TryGetValue(adUnitId, out var contexts))
            {
                if (contexts.Count >= MaxPreloadCount)
                {
                    var head = contexts[0];
                    contexts.RemoveAt(0);
                    CleanupContext(head, true);
                    head.Tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                }
                contexts.Add(context);
            }
            else
            {
                _adContexts.Add(adUnitId, new AdContextList
                {
                    context
                });
            }
        }

        private static int GetCleanupVersion(string adUnitId)
        {
            return _cleanupVersions.TryGetValue(adUnitId, out var version) ? version : 0;
        }

        private static void BumpCleanupVersion(string adUnitId)
        {
            _cleanupVersions[adUnitId] = GetCleanupVersion(adUnitId) + 1;
        }

        /// <summary>
        /// Hands out the oldest context for the unit and removes it from the list, deleting the
        /// unit entry when the list empties. Its sub-contexts and web views are left intact for the
        /// caller.
        /// </summary>
        internal static bool TryConsumeContext(string adUnitId, out AdContext context)
        {
            if (!_adContexts.TryGetValue(adUnitId, out var contexts))
            {
                context = default;
                return false;
            }

            context = contexts.FirstOrDefault();
            if (context == null)
            {
                return false;
            }

            contexts.Remove(context);
            if (contexts.Count == 0)
            {
                _adContexts.Remove(adUnitId);
            }

            return true;
        }

        /// <summary>
        /// Unlike TryConsumeContext, this also cleans up the context's sub-contexts and closes
        /// their web views when closeWebViews is true.
        /// </summary>
        private static void RemoveContext(string adUnitId, AdContext context, bool closeWebViews)
        {
            if (_adContexts.TryGetValue(adUnitId, out var contexts))
            {
                contexts.Remove(context);
                if (contexts.Count == 0)
                {
                    _adContexts.Remove(adUnitId);
                }
            }
            CleanupContext(context, closeWebViews);
        }

        private static bool ContainsContext(string adUnitId, AdContext context)
        {
            return _adContexts.TryGetValue(adUnitId, out var contexts) && contexts.Contains(context);
        }

        /// <summary>
        /// A null context or null SubContexts does nothing; afterwards the dictionary is empty, so
        /// later bridge messages for its keys find nothing.
        /// </summary>
        private static void CleanupContext(AdContext context, bool closeWebViews)
        {
            if (context?.SubContexts == null)
            {
                return;
            }

            foreach (var subContext in context.SubContexts.Values)
            {
                CleanupSubContext(subContext, closeWebViews);
            }
            context.SubContexts.Clear();
        }

        /// <summary>
        /// The bridge is unhooked at once on the calling thread, while work on the web view is
        /// dispatched to the UI thread.
        /// </summary>
        private static void CleanupSubContext(AdSubContext subContext, bool closeWebView)
        {
            if (subContext == null)
            {
                return;
            }

            var bridge = subContext.Bridge;
            if (bridge != null)
            {
                // Unsubscribing stops further page messages from reaching OnBridgeMessageExchange.
                bridge.MessageExchange -= OnBridgeMessageExchange;
                bridge.Owner = null;
                subContext.Bridge = null;
            }

            var webView = subContext.WebView;
            if (webView == null)
            {
                return;
            }

            // The view is captured before dispatch because, when closeWebView is true, the
            // callback clears subContext.WebView.
            DispatcherHelper.SafeInvoke(() =>
            {
                if (webView.CoreWebView2 != null)
                {
                    try
                    {
                        // Any exception from removing the host object is swallowed, so the handler
                        // removal and closing below still run.
                        webView.CoreWebView2.RemoveHostObjectFromScript("MGADSDK");
                    }
                    catch
                    {
                    }
                    webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                }

                // With closeWebView false the view stays open without its bridge; this is the path
                // taken when an ad reports it is ready.
                if (closeWebView)
                {
                    WebView2Helper.DetachWebView2(webView);
                    CloseWebView2(webView);
                    subContext.WebView = null;
                }
            });
        }

        private static void CloseWebView2(WebView2 webView)
        {
            try
            {
                webView.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides page scrollbars after each successful navigation, including reloads made by
        /// retries; failed navigations are ignored.
        /// </summary>
        private static async void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (!args.IsSuccess)
            {
                return;
            }

            var css = "document.body.style.overflow = 'hidden';";
            await sender.ExecuteScriptAsync(css);
        }

        /// <summary>
        /// Handles calls from the page's script: it finds the context by unit ID and Uuid, then
        /// lets MgExchanger dispatch the method and param to the slot or rewarded action.
        /// </summary>
        private static void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // The deferral is completed in finally, so the page's call finishes on every path,
            // including early returns and exceptions.
            var deferral = e.Deferral;
            var method = e.Method;
            var param = e.Param;
            try
            {
                if (!(sender is AdHostBridge bridge))
                {
                    return;
                }

                var adUnitId = bridge.AdUnitId;
                var uuid = bridge.AdContextUuid;
                var key = bridge.AdKey;
                if (!_adContexts.TryGetValue(adUnitId, out var contexts))
                {
                    return;
                }
                // The context is found by Uuid rather than position because earlier contexts may
                // have been consumed or evicted; once this context leaves the list, its messages
                // are ignored.
                var context = contexts.FirstOrDefault(c => c.Uuid == uuid);
                if (context == null)
                {
                    return;
                }

                var exchanger = new MgExchanger
                {
                    AdSlotAction = (o) =>
                    {
                        // A payload containing "true" in any letter case means the slot rendered;
                        // any other payload counts as a failed render.
                        if (o.Payload.ToLower().Contains("true"))
                        {
                            RemoveBridge();
                            if (context.SubContexts.TryGetValue(key, out var subCtx))
                            {
                                if (subCtx.WebView != null)
                                {
                                    // Cleanup without closing keeps the rendered view alive and
                                    // only removes the bridge host object and navigation handler.
                                    CleanupSubContext(subCtx, false);
                                }
                                subCtx.IsReady = true;
                                // Success is reported only when every sub-context is ready; two
                                // web ads, for example, need two ready messages unless forceReady
                                // already set both.
                                var ready = true;
                                foreach (var c in context.SubContexts.Values)
                                {
                                    if (!c.IsReady)
                                    {
                                        ready = false;
                                        break;
                                    }
                                }
                                if (ready)
                                {
                                    context.Tcs?.TrySetResult(new ApiResult { });
                                }
                            }                         
                        }
                        else
                        {
                            if (!context.SubContexts.TryGetValue(key, out var subCtx))
                            {
                                RemoveBridge();
                                return;
                            }
                            // Once RetryTimes has reached 2, the next failure removes the whole
                            // context, closes its web views and completes tcs with the error
                            // result; if tcs already completed, that call has no effect.
                            if (subCtx.RetryTimes >= 2)
                            {
                                RemoveBridge();
                                RemoveContext(adUnitId, context, true);
                                context.Tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                                return;
                            }
                            var web = subCtx.WebView;
                            if (web != null)
                            {
                                // The counter rises before each reload, so every failure message
                                // uses up one retry.
                                subCtx.RetryTimes += 1;
                                web.CoreWebView2.Reload();
                            }
                        }
                    },
                    // Reward video
                    RewardedAdAction = (o) =>
                    {
                        var cmdType = o.CommandType;
                        switch (cmdType)
                        {
                            // Mirrors the ready path of AdSlotAction for rewarded ads.
                            case "rewardedSlotReady":
                                {
                                    RemoveBridge();
                                    if (context.SubContexts.TryGetValue(key, out var subCtx))
                                    {
                                        if (subCtx.WebView != null)
                                        {
                                            CleanupSubContext(subCtx, false);
                                        }
                                        subCtx.IsReady = true;
                                        var ready = true;
                                        foreach (var c in context.SubContexts.Values)
                                        {
                                            if (!c.IsReady)
                                            {
                                                ready = false;
                                                break;
                                            }
                                        }
                                        if (ready)
                                        {
                                            context.Tcs?.TrySetResult(new ApiResult { });
                                        }
                                    }
                                }
                                break;
                            // A render-ended command follows the same retry rule as a failed slot
                            // payload: reload while RetryTimes is below 2, otherwise drop the
                            // context with the error result.
                            case "slotRenderEnded":
                                {
                                    if (!context.SubContexts.TryGetValue(key, out var subCtx))
                                    {
                                        RemoveBridge();
                                        return;
                                    }
                                    if (subCtx.RetryTimes >= 2)
                                    {
                                        RemoveBridge();
                                        RemoveContext(adUnitId, context, true);
                                        context.Tcs?.TrySetResult(ErrorHandler.MakeErrorResult(0xFFFFFF));
                                        return;
                                    }
                                    var web = subCtx.WebView;
                                    if (web != null)
                                    {
                                        subCtx.RetryTimes += 1;
                                        web.CoreWebView2.Reload();
                                    }
                                }
                                break;
                            // Other command types are ignored, and the bridge stays subscribed.
                            default:
                                break;
                        }
                    }
                };

                // The exchanger's return value goes back to the page as the result of its call.
                e.Result = exchanger.MgExchange(method, param);

                // Local helper, so every branch detaches this particular bridge from the handler.
                void RemoveBridge()
                {
                    bridge.MessageExchange -= OnBridgeMessageExchange;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }
}
