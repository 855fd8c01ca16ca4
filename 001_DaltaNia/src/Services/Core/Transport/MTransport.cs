/*
 * Sends one signed request to the ad server and turns its answer into an ApiResult. Every request
 * is a JSON POST that carries the app id, a timestamp and an HMAC-SHA256 signature of both and of
 * the body, made with the app's secret key, plus the access token once there is one. The answer
 * is an envelope {code, message, data}: code 0 is success and data becomes the result's Tag.
 * The body is written through JsonParseHelper, so each key is its DataMember name; a dictionary
 * body becomes an object of its entries. The base address is https://ApiConstSettings.MgHost
 * unless the DALTANIA_API_BASE environment variable names another one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;

namespace DaltaNia.Services.Core.Transport
{
    [DataContract]
    class ServerResponse<T>
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "data")]
        public T Data { get; set; }
    }

    class MTransport
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static string AppId { get; set; }

        public static string SecretKey { get; set; }

        public static string BaseAddress
        {
            get
            {
                var address = Environment.GetEnvironmentVariable("DALTANIA_API_BASE");
                return string.IsNullOrEmpty(address) ? $"https://{ApiConstSettings.MgHost}" : address.TrimEnd('/');
            }
        }

        /// <summary>
        /// Lower-case hex of HMAC-SHA256 over data, keyed with secret.
        /// </summary>
        public static string Sign(string secret, string data)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty))).ToLowerInvariant();
        }

        private static string ToJson(object value)
        {
            if (value is IDictionary<string, object> fields)
            {
                return "{" + string.Join(",", fields.Select(f => ToJson(f.Key) + ":" + ToJson(f.Value))) + "}";
            }
            return value != null && JsonParseHelper.Serialize(value, out var json) ? json : "null";
        }

        public MTransport(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public async Task<ApiResult> PostAsync<T>(object body)
        {
            try
            {
                var json = ToJson(body);
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseAddress}/{Path}")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("X-App-Id", AppId ?? string.Empty);
                request.Headers.Add("X-Device-Id", DeviceInfo.Info.DeviceId);
                request.Headers.Add("X-Timestamp", timestamp);
                request.Headers.Add("X-Signature", Sign(SecretKey, $"{AppId}\n{timestamp}\n{json}"));
                var token = ApplicationManager2.AccessToken?.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Authorization", $"Bearer {token}");
                }

                using var response = await Client.SendAsync(request).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!JsonParseHelper.Deserialize<ServerResponse<T>>(text, out var envelope))
                {
                    return ErrorHandler.MakeErrorResult((int)response.StatusCode);
                }
                if (envelope.Code != 0)
                {
                    return ErrorHandler.MakeErrorResult(envelope.Code, envelope.Message);
                }

                return new ApiResult { Tag = envelope.Data, Message = envelope.Message };
            }
            catch (Exception e)
            {
                return ErrorHandler.MakeErrorResult(-1, e.Message);
            }
        }
    }
}
