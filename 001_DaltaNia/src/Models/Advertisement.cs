/*
 * An ad as the ad server sends it: its ids, where a click leads, and the media to show. An ad
 * carries one of image, web or video media; the others stay null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    class Advertisement
    {
        [DataMember(Name = "resourceId")]
        public string ResourceId { get; set; }

        [DataMember(Name = "materialId")]
        public string MaterialId { get; set; }

        [DataMember(Name = "rewardId")]
        public string RewardId { get; set; }

        [DataMember(Name = "redirect")]
        public AdRedirect Redirect { get; set; }

        [DataMember(Name = "media")]
        public AdMedia Media { get; set; }
    }

    /// <summary>
    /// Target "windows.appstore" opens the store page of WindowsApp.ProductId; any other target
    /// opens Webpage.
    /// </summary>
    [DataContract]
    class AdRedirect
    {
        [DataMember(Name = "target")]
        public string Target { get; set; }

        [DataMember(Name = "webpage")]
        public string Webpage { get; set; }

        [DataMember(Name = "windowsApp")]
        public WindowsAppInfo WindowsApp { get; set; }
    }

    [DataContract]
    class WindowsAppInfo
    {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }
    }

    [DataContract]
    class AdMedia
    {
        [DataMember(Name = "image")]
        public ImageMedia Image { get; set; }

        [DataMember(Name = "web")]
        public WebMedia Web { get; set; }

        [DataMember(Name = "video")]
        public VideoMedia Video { get; set; }
    }

    [DataContract]
    class MediaSize
    {
        [DataMember(Name = "width")]
        public int Width { get; set; }

        [DataMember(Name = "height")]
        public int Height { get; set; }
    }

    [DataContract]
    class ImageMedia
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "size")]
        public MediaSize Size { get; set; }
    }

    [DataContract]
    class WebMedia
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "size")]
        public MediaSize Size { get; set; }
    }

    [DataContract]
    class VideoMedia
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "size")]
        public MediaSize Size { get; set; }
    }

    [DataContract]
    class AdListResponse
    {
        [DataMember(Name = "ads")]
        public List<Advertisement> Ads { get; set; }
    }

    /// <summary>
    /// An app that an ad led the user to install, waiting for the install to be reported.
    /// </summary>
    [DataContract]
    class PendingInstallApp
    {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }

        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }
    }

    [DataContract]
    class PendingInstallAppList
    {
        [DataMember(Name = "apps")]
        public List<PendingInstallApp> Apps { get; set; }
    }
}
