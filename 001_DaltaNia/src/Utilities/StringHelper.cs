/*
 * Extension checks that validate email, password and account strings by pattern or character
 * range.
 */
using System.Text.RegularExpressions;

namespace DaltaNia.Utilities
{
    static class StringHelper
    {
        /// <summary>
        ///  Determines whether a specified string is a valid email address
        /// </summary>
        /// <param name="value">要判断的字符串</param>
        /// <returns>1：是，0：不是。</returns>
        public static bool IsEmail(this string value)
        {
            return Regex.IsMatch(value,
               @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
        }
        /// <summary>
        /// 密码：6-30位，可包含大小写字母，数字及特殊字符
        /// </summary>
        public static bool IsValidPassword(this string value)
        {
            var length = value.Length;
            if (length < 6 || length > 30)
                return false;
            foreach (var c in value)
            {
                // Only printable ASCII from '!' to '~' passes, so a space, control character or
                // any non-ASCII letter makes the password invalid.
                if (c <= 0x20 || c >= 0x7f)
                    return false;
            }
            return true;
        }
        public static bool IsValidAccount(this string value)
        {
            var length = value.Length;
            if (length < 6 || length > 30)
                return false;
            foreach (var c in value)
            {
                // Allows ASCII letters, digits and . _ - @ only, so user_01 passes while a name
                // with accented letters fails.
                if (c >= '0' && c <= '9' ||
                    c >= 'a' && c <= 'z' ||
                    c >= 'A' && c <= 'Z' ||
                    c == '.' || c == '_' ||
                    c == '-' || c == '@')
                    continue;
                return false;
            }
            return true;
        }
    }
}
