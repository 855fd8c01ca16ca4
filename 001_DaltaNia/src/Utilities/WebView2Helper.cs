/*
 * Places a WebView2 into a ContentControl through the WebView2 attached property and calls
 * JavaScript functions in it. Changes run through DispatcherHelper.SafeInvoke: injection detaches
 * the WebView2 from any parent, sizes it to the container, sets it as content and records a
 * SizeChanged handler in _sizeHandlers; setting null or calling DetachWebView2 uses that record to
 * unsubscribe before removing it.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Utilities
{
    static class WebView2Helper
    {
        /// <summary>
        /// The default of null means a container with no WebView2 set gets nothing injected; every
        /// change of the value calls OnWebView2Changed.
        /// </summary>
        public static readonly DependencyProperty WebView2Property =
            DependencyProperty.RegisterAttached("WebView2", typeof(WebView2), typeof(WebView2Helper),
                new PropertyMetadata(null, OnWebView2Changed));
        
        // 跟踪每个已注入的WebView2实例注册的大小变化监听
        private static readonly Dictionary<WebView2, SizeHandlerRegistration> _sizeHandlers = 
            new Dictionary<WebView2, SizeHandlerRegistration>();

        /// <summary>
        /// 执行 JavaScript 方法
        /// </summary>
        /// <param name="webView2"></param>
        /// <param name="functionName">方法名</param>
        /// <param name="parameters">传入的参数列表</param>
        /// <returns></returns>
        public static async Task<string> ExecuteScriptFunctionAsync(this WebView2 webView2, string functionName, params object[] parameters)
        {
            // Builds a call such as fn(a, b); with each argument serialized to JSON by
            // JsonParseHelper, and returns the result string from ExecuteScriptAsync unchanged.
            var scriptString = functionName + "(";
            for (var i = 0; i < parameters.Length; i++)
            {
                // An argument that fails to serialize is passed as null, so the others keep their
                // places and no comma trails.
                scriptString += JsonParseHelper.Serialize(parameters[i], out string json) ? json : "null";
                if (i < parameters.Length - 1)
                {
                    scriptString += ", ";
                }
            }

            scriptString += ");";

            return await webView2.ExecuteScriptAsync(scriptString);
        }

        public static WebView2 GetWebView2(DependencyObject obj)
        {
            return (WebView2)obj.GetValue(WebView2Property);
        }

        public static void SetWebView2(DependencyObject obj, WebView2 value)
        {
            obj.SetValue(WebView2Property, value);
        }

        private static void OnWebView2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ContentControl targets get the WebView2; on any other element the value is
            // stored and nothing is shown.
            if (d is ContentControl container)
            {
                InjectWebView2ToContainer(container, e.NewValue as WebView2);
            }
        }

        private static void InjectWebView2ToContainer(ContentControl container, WebView2 webView2)
        {
            // Any existing content is cleared, and a WebView2 found there also loses its size
            // handler.
            if (webView2 == null)
            {
                DispatcherHelper.SafeInvoke(()=>
                {
                    if (container.Content is WebView2 oldWebView2)
                    {
                        DetachWebView2Core(oldWebView2);
                    }

                    container.Content = null;
                });
                return;
            }

            DispatcherHelper.SafeInvoke(()=>SafeInjectWebView2(container, webView2));
        }
        
        /// <summary>
        /// 安全地从UI中移除WebView2实例
        /// </summary>
        /// <param name="webView2">要移除的WebView2实例</param>
        internal static void DetachWebView2(WebView2 webView2)
        {
            if (webView2 == null) return;
            
            DispatcherHelper.SafeInvoke(() => DetachWebView2Core(webView2));
        }
        
        private static void SafeInjectWebView2(ContentControl container, WebView2 webView2)
        {
            // Detaching first is needed because a XAML element can have only one parent; assigning
            // it as Content while it is still a child elsewhere throws, and the empty catch would
            // then leave it unshown.
            try
            {
                // 确保WebView2不在其他容器中
                DetachWebView2Core(webView2);

                // A different WebView2 shown here before loses its size handler and its record.
                if (container.Content is WebView2 oldWebView2)
                {
                    DetachWebView2Core(oldWebView2);
                }
                
                // 设置初始大小
                UpdateWebViewSize(webView2, container);
                
                // 确保布局正确
                webView2.HorizontalAlignment = HorizontalAlignment.Stretch;
                webView2.VerticalAlignment = VerticalAlignment.Stretch;
                
                // 添加到容器
                container.Content = webView2;
                
                // 设置大小变化监听
                SizeChangedEventHandler handler = (s, e) =>
                {
                    if (e.NewSize != e.PreviousSize)
                    {
                        UpdateWebViewSize(webView2, container);
                    }
                };
                
                // The handler closes over this WebView2 and container, so the dictionary entry is
                // the only way to unsubscribe it later; without it the container would keep
                // resizing a WebView2 it no longer shows.
                container.SizeChanged += handler;
                _sizeHandlers[webView2] = new SizeHandlerRegistration
                {
                    Container = container,
                    Handler = handler
                };
                
                // 触发布局更新
                container.UpdateLayout();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Every caller reaches this inside a DispatcherHelper.SafeInvoke callback; a WebView2 with
        /// no record or no parent passes through unchanged.
        /// </summary>
        private static void DetachWebView2Core(WebView2 webView2)
        {
            // 移除大小变化监听
            if (_sizeHandlers.TryGetValue(webView2, out var registration))
            {
                registration.Container.SizeChanged -= registration.Handler;
                _sizeHandlers.Remove(webView2);
            }
            
            // 从父容器中移除
            if (webView2.Parent is Panel panel)
            {
                // A Panel parent keeps its other children; a ContentControl parent is emptied
                // instead.
                panel.Children.Remove(webView2);
            }
            else if (webView2.Parent is ContentControl container)
            {
                container.Content = null;
            }
        }
        
        private static void UpdateWebViewSize(WebView2 webView2, ContentControl container)
        {
            // Before the first layout ActualWidth and ActualHeight are 0, so the sizes stay unset
            // until a later SizeChanged, e.g. one at 400x300 setting Width 400 and Height 300.
            if (container.ActualWidth > 0 && container.ActualHeight > 0)
            {
                webView2.Width = container.ActualWidth;
                webView2.Height = container.ActualHeight;
            }
        }
        
        private class SizeHandlerRegistration
        {
            public ContentControl Container { get; set; }
            public SizeChangedEventHandler Handler { get; set; }
        }
    }
}
