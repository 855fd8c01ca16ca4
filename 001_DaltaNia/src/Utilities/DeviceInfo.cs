/*
 * Facts about this device that the ad server and the consent rules need: a device id made once
 * and kept in local settings, and the two-letter region of the system.
 */
using System;
using System.Globalization;
using Windows.Storage;

namespace DaltaNia.Utilities
{
    class DeviceInfo
    {
        private static readonly Lazy<DeviceInfo> _info = new Lazy<DeviceInfo>(() => new DeviceInfo());

        public static DeviceInfo Info => _info.Value;

        private DeviceInfo()
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            if (!(values.TryGetValue("DeviceId", out var id) && id is string deviceId))
            {
                deviceId = Guid.NewGuid().ToString("N");
                values["DeviceId"] = deviceId;
            }

            DeviceId = deviceId;
            Region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        public string DeviceId { get; }

        public string Region { get; }
    }
}
