using System;
using DaltaNia.Models;

namespace DaltaNia.Services
{
    /// <summary>
    /// Tells a Unity host when the SDK's screens open and close, so it can hold back its input.
    /// </summary>
    static class UnitySetInput
    {
        public static event EventHandler<OpenCloseArgs> UnitySetInputEvent
        {
            add => ApplicationManager2.UnitySetInputEvent += value;
            remove => ApplicationManager2.UnitySetInputEvent -= value;
        }
    }
}
