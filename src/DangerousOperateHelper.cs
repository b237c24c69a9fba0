/*
 * Screens the current HTTP request for configured SQL and HTML keywords and reports a hit to a
 * remote logging API. SafetyCheck gathers the request's form, query string, cookies, addresses,
 * time and user agent into an API_Dangerous_Operate record. It then tests the query string, form
 * and cookies, in that order, with the regex from GetTheUnsafeString. On the first match it
 * records the keyword and a memo, hashes the other fields with GetRequestSignatureSrc, builds a
 * URL-encoded body with GetRequestPostSrc, and hands the POST to a thread-pool call so the request
 * does not wait for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Reflection;

namespace com.alrato.zalrilor.FrameWork
{
    public class DangerousOperateHelper
    {
        /// <summary>
        /// --------这个是危险操作接口API的实体Model--------
        /// </summary>
        class API_Dangerous_Operate{
            /// <summary>
            /// 危险操作中的危险关键字信息
            /// </summary>
            public string keyword { get; set; }
            /// <summary>
            /// 当前页面URL
            /// </summary>
            public string frompageURL { get; set; }
            /// <summary>
            /// 服务器IP
            /// </summary>
            public string fromserverIP { get; set; }
            /// <summary>
            /// 远程访问者IP
            /// </summary>
            public string fromremoteIP { get; set; }
            /// <summary>
            /// 当前请求时间
            /// </summary>
            public string fromintime { get; set; }
            /// <summary>
            /// 请求URL中带的参数信息 scan.aspx?XXX=YYY
            /// </summary>
            public string fromQueryString { get; set; }
            /// <summary>
            /// 页面Form表单中提交的信息
            /// </summary>
            public string fromForm { get; set; }
            /// <summary>
            /// 不知道怎么返回的信息
            /// </summary>
            public string fromRequest { get; set; }
            /// <summary>
            /// 发起请求的用户浏览器信息
            /// </summary>
            public string fromUserAgent { get; set; }
            /// <summary>
            /// 相关备注信息
            /// </summary>
            public string memo { get; set; }
            /// <summary>
            /// 对此API的所有值进行签名认证
            /// </summary>
            public string sign { get; set; }
            /// <summary>
            /// 项目所有Cookies信息
            /// </summary>
            public string fromCookies { get; set; }
        }


        /// <summary>
        /// Turns form-encoded spaces ("+" and "%20") into real spaces so keyword patterns that
        /// contain spaces still match. A null input, such as a missing User-Agent, gives "".
        /// </summary>
        private static string ReplaceText(string  sinput ){
            string _result = (sinput ?? "").Replace("+", " ");
            _result = _result.Replace("%20", " ");
            return _result;
        }

        /// <summary>
        /// 危险操作检测(目前检测的是GET请求参数中和Form中是否存在SQL注入参数)
        /// </summary>
        public static bool SafetyCheck()
        {
            bool _hasDangerousThings = false;

            //要上传的信息
            string _apiurl = INITools.GetIniKeyValue("System", "DangerousOperateLog_APIURL");
            API_Dangerous_Operate api_dangerous_operate = new API_Dangerous_Operate();
            // Form.ToString() yields the posted fields as URL-encoded name=value pairs, and
            // decoding them lets keywords match the text as typed. Because decoding runs before
            // ReplaceText, a '+' that arrived encoded as %2B also becomes a space.
            api_dangerous_operate.fromForm = ReplaceText(HttpUtility.UrlDecode(HttpContext.Current.Request.Form.ToString()));
            api_dangerous_operate.fromintime = ReplaceText(DateTime.Now.ToString("yyyyMMddHHmmss"));
            api_dangerous_operate.frompageURL = ReplaceText(Utils.GetLocalURL());
            api_dangerous_operate.fromQueryString = ReplaceText(HttpUtility.UrlDecode(HttpContext.Current.Request.QueryString.ToString()));
            api_dangerous_operate.fromCookies = ReplaceText(GetCookiesString());
            api_dangerous_operate.fromremoteIP = ReplaceText(Utils.GetRemoteIP());
            // Set to an empty string rather than left null, because GetRequestPostSrc calls
            // ToString on every property value.
            api_dangerous_operate.fromRequest = "";
            api_dangerous_operate.fromserverIP = ReplaceText(Utils.GetLocalIP());
            api_dangerous_operate.fromUserAgent = ReplaceText(HttpContext.Current.Request.UserAgent);

            // Only these three fields are scanned, in this order; the addresses, URL and user
            // agent are sent with a report but never tested.
            string[] _checkfield=new string[]{api_dangerous_operate.fromQueryString, api_dangerous_operate.fromForm, api_dangerous_operate.fromCookies};
            foreach(string _inputstr in _checkfield){
                // Blank fields are skipped without building a regex. No field is null here,
                // because ReplaceText never returns null.
                if(_inputstr.Trim()==""){continue;}
                string _findkeyword = GetTheUnsafeString(_inputstr);
                // An empty match counts as no hit. If both keyword lists are empty the pattern is
                // "", which matches every input with an empty value, and this test keeps that case
                // from being reported.
                if (!string.IsNullOrEmpty(_findkeyword))
                {
                    _hasDangerousThings = true;

                    api_dangerous_operate.keyword = _findkeyword;
                    api_dangerous_operate.memo = string.Format("服务器名：{0}，文件路径：{1}。", HttpContext.Current.Server.MachineName, HttpContext.Current.Server.MapPath("."));
                    // Must run after keyword and memo are set, since both are part of the hashed
                    // text; sign itself is left out of that text.
                    api_dangerous_operate.sign = DESHelper.ComputeMD5Hash(GetRequestSignatureSrc(api_dangerous_operate), "utf-8");

                    string _postdata = GetRequestPostSrc(api_dangerous_operate);

                    deleSendDangerous _deleSendDangerous = new deleSendDangerous(SendDangerous);
                    // BeginInvoke runs SendDangerous on a thread-pool thread and returns at once,
                    // and its result is never collected, so SafetyCheck returns without waiting
                    // for the POST.
                    _deleSendDangerous.BeginInvoke(_apiurl, _postdata, null, null); 
                    // Stops at the first field with a hit, so a request produces at most one
                    // report even when several fields match.
                    break; 
                }
            }
            return _hasDangerousThings;
        }

        /// <summary>
        /// 获取当前项目请求中所有的Cookies信息
        /// </summary>
        /// <returns></returns>
        private static string GetCookiesString()
        {
            List<string> _cook=new List<string>();
            foreach (String _key in HttpContext.Current.Request.Cookies)
            {
                // Names and values are joined without URL encoding, so two cookies give "a=1&b=2".
                _cook.Add(string.Format("{0}={1}", _key,HttpContext.Current.Request.Cookies[_key].Value));
            }
            return String.Join("&", _cook);
        }

        private delegate void deleSendDangerous(string apiurl, string postdata);
        private static void SendDangerous(string apiurl, string postdata)
        {
            Utils.GetPageContent(apiurl, postdata,"utf-8","POST", true);
        }

        /// <summary>
        /// 从危险操作字符串中获取如上关键字,对传入参数进行判断，看是否有关注字符集出现
        /// </summary>
        /// <param name="sinput"></param>
        /// <returns></returns>
        private static string GetTheUnsafeString(string sinput)
        {
            //删除多余空格
            string _deleteMultiSpace = RegularExpressionsHelper.InLineAndRemoveMultiSpace(sinput);

            // The two keyword lists are read as regex fragments and joined with "|". An empty or
            // missing list is left out, since an empty alternative would match any input first.
            string _sql_keywords = INITools.GetIniKeyValue("System", "dangerous_sql_keywords");
            string _html_keywords = INITools.GetIniKeyValue("System", "dangerous_html_keywords");

            //关键字还可以被拆分成多个（危险操作关键字库、文件上传关键字库）
            string _keywords = string.Join("|", new[] { _sql_keywords, _html_keywords }.Where(k => k != ""));
            // The pattern is rebuilt from configuration on each call and matched
            // case-insensitively. For example, the lists "select|drop" and "<script" become
            // "select|drop|<script".
            Regex _rg = new Regex(_keywords, RegexOptions.IgnoreCase);
            if (_rg.IsMatch(_deleteMultiSpace))
            {
                // Matches are ordered by their position in the input, not in the pattern. For
                // "drop x select", the result is "drop" even though select comes first in the
                // list.
                return _rg.Matches(_deleteMultiSpace)[0].Value;
            }
            return null;
        }

        /// <summary>
        /// ======签名算法(使用API_Dangerous_Operate类型，基于反射进行处理)
        /// 需要从该类中获取一个字典继续存储
        /// </summary>
        /// <param name="api_dangerous_operate"></param>
        /// <returns></returns>
        private static string GetRequestSignatureSrc(API_Dangerous_Operate api_dangerous_operate)
        {
            // The key is appended to the hashed text but is not a property of the record, so it is
            // not included in the POST body.
            string _secrectkey = INITools.GetIniKeyValue("System", "DangerousOperateLog_API_Key");

            List<string> _parmterlist = new List<string>();
            PropertyInfo[] pps = api_dangerous_operate.GetType().GetProperties();
            foreach (PropertyInfo p in pps)
            {
                string _name = p.Name;
                if (_name == "sign") { continue; }
                // A null value enters the hashed text as an empty string, for example "keyword=".
                string _value = p.GetValue(api_dangerous_operate, null) == null ? "" : (p.GetValue(api_dangerous_operate, null).ToString());
                _parmterlist.Add(string.Format("{0}={1}", _name, _value));
            }

            // Sorting removes any dependence on the order reflection returns properties in.
            // Ordinal order compares character codes, so upper-case letters sort first:
            // "fromCookies=" precedes "fromintime=", and both precede "memo=".
            var reqList = _parmterlist.OrderBy(s => s, StringComparer.Ordinal).ToArray();
            // Values are left unencoded here, unlike in the POST body, so the hashed text has the
            // form "fromCookies=a=1&...&memo=...|||key".
            return string.Join("&", reqList) + "|||" + _secrectkey;
        }

        /// <summary>
        /// =====构造Post数据(使用API_Dangerous_Operate类型，基于反射进行处理)-
        /// </summary>
        /// <param name="api_dangerous_operate"></param>
        private static string GetRequestPostSrc(API_Dangerous_Operate api_dangerous_operate)
        {
            List<string> _parmterlist = new List<string>();
            PropertyInfo[] pps = api_dangerous_operate.GetType().GetProperties();

            foreach (PropertyInfo p in pps)
            {
                string _name = p.Name;
                // ToString is called without a null check, so every property must already be set;
                // SafetyCheck assigns all twelve before calling this.
                string _value = p.GetValue(api_dangerous_operate, null).ToString();
                // Each value is URL-encoded as UTF-8, so an '&' or '=' inside a value, such as in
                // the cookie string, does not split the body.
                _parmterlist.Add(string.Format("{0}={1}", _name, HttpUtility.UrlEncode(_value, Encoding.UTF8)));

            }

            var reqList = _parmterlist.OrderBy(s => s, StringComparer.Ordinal).ToArray();
            return string.Join("&", reqList);
        }

    }
}
