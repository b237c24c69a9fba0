/*
 * Hashes text with MD5 after converting it to bytes with the named encoding, and returns the
 * 16-byte digest as 32 lowercase hex characters.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace com.alrato.zalrilor.FrameWork
{
    public class DESHelper
    {
        /// <summary>
        /// 按指定编码取字符串的字节，返回其 MD5 的小写十六进制串
        /// </summary>
        public static string ComputeMD5Hash(string text, string encodingName)
        {
            using (MD5 _md5 = MD5.Create())
            {
                byte[] _hash = _md5.ComputeHash(Encoding.GetEncoding(encodingName).GetBytes(text));
                StringBuilder _sb = new StringBuilder();
                foreach (byte _b in _hash)
                {
                    // The x2 format pads each byte to two lowercase digits, so byte 10 becomes 0a
                    // rather than a.
                    _sb.Append(_b.ToString("x2"));
                }
                return _sb.ToString();
            }
        }
    }
}
