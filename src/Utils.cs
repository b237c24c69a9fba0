/*
 * Reads the page URL and the client and server addresses of the request being served through
 * HttpContext.Current, which exists only while a request is handled. It also sends an HTTP request
 * with an optional form body and returns the response decoded as text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace com.alrato.zalrilor.FrameWork
{
    public class Utils
    {
        /// <summary>
        /// 当前页面的完整URL
        /// </summary>
        public static string GetLocalURL()
        {
            return HttpContext.Current.Request.Url.ToString();
        }

        /// <summary>
        /// 访问者IP
        /// </summary>
        public static string GetRemoteIP()
        {
            return HttpContext.Current.Request.UserHostAddress;
        }

        /// <summary>
        /// 服务器IP
        /// </summary>
        public static string GetLocalIP()
        {
            // LOCAL_ADDR is the server variable that holds the address the request arrived on.
            return HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"];
        }

        /// <summary>
        /// 以 method 把 postdata 作为表单内容按 encoding 编码发送到 url，返回响应文本
        /// </summary>
        public static string GetPageContent(string url, string postdata, string encoding, string method, bool keepAlive)
        {
            // One encoding serves for the request body and for decoding the response, whatever
            // charset the response declares.
            Encoding _encoding = Encoding.GetEncoding(encoding);
            HttpWebRequest _request = (HttpWebRequest)WebRequest.Create(url);
            _request.Method = method;
            _request.KeepAlive = keepAlive;
            // With null or empty postdata, no body, content type or length is sent, which suits a
            // GET.
            if (!string.IsNullOrEmpty(postdata))
            {
                byte[] _body = _encoding.GetBytes(postdata);
                _request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the count of encoded bytes, not characters: in UTF-8 one
                // Chinese character takes three bytes.
                _request.ContentLength = _body.Length;
                using (Stream _stream = _request.GetRequestStream())
                {
                    _stream.Write(_body, 0, _body.Length);
                }
            }
            // GetResponse throws WebException for 4xx and 5xx statuses, so error bodies never
            // reach the caller.
            using (HttpWebResponse _response = (HttpWebResponse)_request.GetResponse())
            using (StreamReader _reader = new StreamReader(_response.GetResponseStream(), _encoding))
            {
                return _reader.ReadToEnd();
            }
        }
    }
}
