/*
 * Picks the display template for an ad item by checking media kinds in a fixed order: image, then
 * web, then video, with the image template as fallback.
 */
using DaltaNia.Models;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Utilities.Selector
{
    sealed class AdDataTemplateSelector : DataTemplateSelector
    {
        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            // Items must be AdvertisementDisplayItem; a null Ad or Media, or media with none of
            // the three kinds, gets ImageAdTemplate, and media with both Image and Web gets
            // ImageAdTemplate too.
            var displayItem = (AdvertisementDisplayItem)item;
            var media = displayItem.Ad?.Media;
            if (media?.Image != null)
                return ImageAdTemplate;
            if (media?.Web != null)
            {
                // 如果项有预加载的WebView2实例，使用预加载的模板
                if (displayItem.WebView2Instance != null)
                    return WebPreloadAdTemplate;
                    
                return WebAdTemplate;
            }
            if (media?.Video != null)
                return VideoAdTemplate;
            return ImageAdTemplate;
        }

        public DataTemplate ImageAdTemplate { get; set; }

        public DataTemplate WebAdTemplate { get; set; }

        public DataTemplate WebPreloadAdTemplate { get; set; }

        public DataTemplate VideoAdTemplate { get; set; }
    }
}
