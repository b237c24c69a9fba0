/*
 * Drives a running example site over HTTP to check its request filter. Requests with blocked
 * keywords in the query string, the form body or the cookie should get 403, and clean ones should
 * get 200. Each refusal should add one line to the reports file named by EXAMPLE_REPORTS, which
 * the test polls. The last part edits the site's Config.ini and puts it back in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace com.alrato.zalrilor.FrameWork.Tests
{
    /// <summary>
    /// Runs against the example site that test.sh starts (example/run.sh: nginx, fastcgi-mono-server4 and
    /// the logging API stand-in, which records only reports whose sign checks out, in EXAMPLE_REPORTS).
    /// </summary>
    public class SafetyCheckSiteTests
    {
        private const string Site = "http://127.0.0.1:8090/Default.aspx";
        /// <summary>
        /// This is null when the environment variable is unset, which the test asserts first.
        /// </summary>
        private readonly string _reports = Environment.GetEnvironmentVariable("EXAMPLE_REPORTS");

        /// <summary>
        /// POSTs the form with the given query and cookie and returns the status code, including
        /// for error responses.
        /// </summary>
        private static HttpStatusCode Send(string query, string form, string cookie)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + "?" + query);
            request.UserAgent = "site-test";
            request.Headers.Add(HttpRequestHeader.Cookie, cookie);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(form);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                // HttpWebRequest throws on a 403, so the status is read from the response attached
                // to the exception. A WebException without a response, such as a refused
                // connection, still propagates.
                using (HttpWebResponse response = (HttpWebResponse)e.Response)
                {
                    return response.StatusCode;
                }
            }
        }

        private string[] WaitForReports(int count)
        {
            string[] lines = new string[0];
            // Polls up to 100 times at 100 ms, about ten seconds, until the file has at least
            // count lines, because a report may land after its response. On timeout it returns
            // what it has, so the caller's equality check fails instead of hanging.
            for (int i = 0; i < 100 && lines.Length < count; i++)
            {
                Thread.Sleep(100);
                lines = File.Exists(_reports) ? File.ReadAllLines(_reports) : new string[0];
            }
            return lines;
        }

        [Fact]
        public void KeywordsInQueryFormOrCookieAreRefusedAndReportedAndCleanRequestsAreServed()
        {
            Assert.NotNull(_reports);
            int before = WaitForReports(0).Length;

            // %20 decodes to spaces, so the query carries "union select". The form carries an
            // encoded script tag, and the cookie carries "drop table".
            Assert.Equal(HttpStatusCode.Forbidden, Send("id=1%20union%20select%201", "q=hello", "theme=dark"));
            Assert.Equal(HttpStatusCode.Forbidden, Send("page=2", "q=%3Cscript%3Ealert(1)%3C%2Fscript%3E", "theme=dark"));
            Assert.Equal(HttpStatusCode.Forbidden, Send("page=2", "q=hello", "theme=drop table users"));
            Assert.Equal(before + 3, WaitForReports(before + 3).Length);

            // A clean request is served and reports nothing: the next report recorded is the next hit's.
            Assert.Equal(HttpStatusCode.OK, Send("page=2", "q=hello+world", "theme=dark"));
            // So is one without a User-Agent header.
            using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(Site + "?page=2").GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            // The two clean requests before this one recorded nothing, so this report must come
            // right after the first three.
            Assert.Equal(HttpStatusCode.Forbidden, Send("page=2", "q=hello", "theme=exec"));
            string[] reports = WaitForReports(before + 4);
            Assert.Equal(before + 4, reports.Length);
            Assert.Contains("\"keyword\": \"exec\"", reports[before + 3]);

            // The first three reports are joined because their order is not asserted.
            string all = string.Join("\n", reports, before, 3);
            Assert.Contains("\"keyword\": \"union\"", all);
            Assert.Contains("\"keyword\": \"<script\"", all);
            Assert.Contains("\"keyword\": \"drop\"", all);
            // Every report here carries the User-Agent that Send sets.
            Assert.Contains("\"fromUserAgent\": \"site-test\"", all);

            // With one keyword list left empty in the site's Config.ini, the other still finds its keywords.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example", "Config.ini");
            string original = File.ReadAllText(config);
            try
            {
                // A multiline regex blanks only the dangerous_html_keywords value, so the union
                // keyword must be caught by the other list.
                File.WriteAllText(config, Regex.Replace(original, "(?m)^dangerous_html_keywords=.*$", "dangerous_html_keywords="));
                Assert.Equal(HttpStatusCode.Forbidden, Send("id=1%20union%20select%201", "q=hello", "theme=dark"));
            }
            finally
            {
                // The file is restored even if the assertion fails, so later runs see the original
                // lists.
                File.WriteAllText(config, original);
            }
            // The refusal under the edited config adds a fifth report.
            Assert.Equal(before + 5, WaitForReports(before + 5).Length);
        }
    }
}
