// The view models and controls name the ad event arguments by their internal names.
global using AdClickArgs = DaltaNia.Models.AdClickEventArgs;
global using AdCloseEventArgs2 = DaltaNia.Models.AdCloseEventArgs;
// The service layer's Common and Transport namespaces, named by their last part as RewardAdViewModel does.
global using Common = DaltaNia.Services.Core.Common;
global using Transport = DaltaNia.Services.Core.Transport;
