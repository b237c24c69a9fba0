/*
 * Replaces each run of whitespace, tabs and line breaks included, with one space, without trimming
 * the ends.
 */
using System;
using System.Text.RegularExpressions;

namespace com.alrato.zalrilor.FrameWork
{
    public class RegularExpressionsHelper
    {
        /// <summary>
        /// 合并成一行，并把连续的空白（含换行）替换为一个空格
        /// </summary>
        public static string InLineAndRemoveMultiSpace(string text)
        {
            return Regex.Replace(text, @"\s+", " ");
        }
    }
}
