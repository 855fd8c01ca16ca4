/*
 * Computes the MD5 digest of a string's UTF-8 bytes, returned either as Base64 or as hex.
 */
using System;
using System.Linq;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace DaltaNia.Utilities
{
    static class SecurityHelper
    {
        public static string Md5Hash(this string value)
        {
            // Convert the message string to binary data.
            var buffUtf8Msg = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);

            // Create a HashAlgorithmProvider object.
            var objAlgProv = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

            // Hash the message.
            var buffHash = objAlgProv.HashData(buffUtf8Msg);
            // The 16-byte digest becomes 24 Base64 characters ending in two padding signs.
            return CryptographicBuffer.EncodeToBase64String(buffHash);
        }
        public static string Md5(this string value)
        {
            var objAlgProv = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            var objHash = objAlgProv.CreateHash();
            var buffUtf8Msg = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);

            objHash.Append(buffUtf8Msg);
            // GetValueAndReset returns the digest and clears the hash object, which is not used
            // again here.
            var buffHash = objHash.GetValueAndReset();
            // Hex gives two characters per byte, so the result is always 32 characters long,
            // unlike the Base64 form from Md5Hash.
            return CryptographicBuffer.EncodeToHexString(buffHash);
        }
    }
}
