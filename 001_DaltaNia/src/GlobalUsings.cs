// The view models and controls name the ad event arguments by their internal names.
global using AdClickArgs = DaltaNia.Models.AdClickEventArgs;
global using AdCloseEventArgs2 = DaltaNia.Models.AdCloseEventArgs;
