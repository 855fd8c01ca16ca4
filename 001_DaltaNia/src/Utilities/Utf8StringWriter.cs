/*
 * StringWriter reporting UTF-8, so XML written through it declares UTF-8 instead of UTF-16.
 */
using System.IO;
using System.Text;

namespace DaltaNia.Utilities
{
    class Utf8StringWriter : StringWriter
    {
        //Set encoding as UTF8.
        public override Encoding Encoding => Encoding.UTF8;
    }
}
