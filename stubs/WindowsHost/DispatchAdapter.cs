// Stand-in for the generated WebView2 WinRT adapter component (namespace WinRTAdAdapter) that
// exposes a Windows Runtime object to page script. Here there is no script engine: the wrapped
// object is handed on as it is, so whatever plays the page calls its members directly.
namespace WinRTAdAdapter
{
    public sealed class DispatchAdapter
    {
        public object WrapObject(object obj, DispatchAdapter adapter) => obj;
    }
}
