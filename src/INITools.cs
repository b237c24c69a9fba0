/*
 * Looks up one key in Config.ini in the application's base directory by scanning the file line by
 * line while tracking the current section. The file is read again on every call and nothing is
 * cached, so edits take effect at once.
 */
using System;
using System.IO;

namespace com.alrato.zalrilor.FrameWork
{
    /// <summary>
    /// 读取程序目录下 Config.ini 的配置
    /// </summary>
    public class INITools
    {
        /// <summary>
        /// 读取 [section] 下 key 的值；文件、节或键不存在时返回 ""
        /// </summary>
        public static string GetIniKeyValue(string section, string key)
        {
            string _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini");
            if (!File.Exists(_file)) { return ""; }

            string _section = "";
            foreach (string _rawline in File.ReadAllLines(_file))
            {
                string _line = _rawline.Trim();
                // A bracketed line changes the current section, and lines before any header belong
                // to section "".
                if (_line.StartsWith("[") && _line.EndsWith("]"))
                {
                    _section = _line.Substring(1, _line.Length - 2).Trim();
                    continue;
                }
                int _pos = _line.IndexOf('=');
                // The condition _pos > 0 skips lines with no '=' and lines that start with '='.
                // Section and key compare case-insensitively, and the first match wins.
                if (_pos > 0 && string.Equals(_section, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_line.Substring(0, _pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    // The value is everything after the first '=', so "a=b=c" read with key a
                    // gives "b=c".
                    return _line.Substring(_pos + 1).Trim();
                }
            }
            return "";
        }
    }
}
