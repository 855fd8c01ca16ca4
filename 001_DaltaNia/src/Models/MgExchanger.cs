/*
 * Dispatches commands that arrive from a web page by name. MgExchange parses the JSON parameter
 * into the command type for that name and passes it to the matching handler property. The handlers
 * are plain settable delegates, so the host assigns them, and Owner, before commands arrive; a
 * handler left null turns its command into a no-op. Unrecognised names, and parameters that fail
 * to parse, are dropped without any handler being called.
 */
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Models
{
    class MgExchanger
    {
        public MgExchanger() { }
        /// <summary>
        /// Copied only onto rewardedAd commands, so that handler can reach the hosting object; the
        /// other commands carry no owner from here.
        /// </summary>
        public object Owner { set; get; }
        public Action<CommandObject> RewardedAdAction { get; set; }
        public Action<ShowAdCommand> ShowAdAction { set; get; }
        public Action<ReportAdRewardFulfillmentCommand> ReportFulfilmentAction { set; get; }
        public Action<CommandObject> CmpAction { get; set; }
        public Action<CommandObject> FeedbackAction { set; get; }
        public Action<CommandObject> AdSlotAction { set; get; }

        /// <summary>
        /// method picks the handler and param is its JSON text; matching is an exact,
        /// case-sensitive string switch, so "cmp" would not match "CMP".
        /// </summary>
        public string MgExchange(string method, string param)
        {
            var result = string.Empty;

            switch (method)
            {
                case "rewardedAd":
                    if (JsonParseHelper.Deserialize<CommandObject>(param, out var rwParam))
                    {
                        rwParam.Owner = this.Owner;
                        RewardedAdAction?.Invoke(rwParam);
                    }
                    break;
                case "showAd":
                    if (JsonParseHelper.Deserialize<ShowAdCommand>(param, out var showAdParam))
                    {
                        ShowAdAction?.Invoke(showAdParam);
                    }
                    break;
                case "reportAdRewardFulfillment":
                    if (JsonParseHelper.Deserialize<ReportAdRewardFulfillmentCommand>(param, out var fulilmentParam))
                    {
                        ReportFulfilmentAction?.Invoke(fulilmentParam);
                    }
                    break;
                // Both names are treated as the same consent command and reach CmpAction.
                case "ADCMP":
                case "CMP":
                    if (JsonParseHelper.Deserialize<CommandObject>(param, out var cmpParam))
                    {
                        CmpAction?.Invoke(cmpParam);
                    }
                    break;
                case "feedback":
                    if (JsonParseHelper.Deserialize<CommandObject>(param, out var feedbackParam))
                    {
                        FeedbackAction?.Invoke(feedbackParam);
                    }
                    break;
                case "googleAdSlot":
                    if (JsonParseHelper.Deserialize<CommandObject>(param, out var googleAd))
                    {
                        AdSlotAction?.Invoke(googleAd);
                    }
                    break;
            }
            return result;
        }
    }
}
