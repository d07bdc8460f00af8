/*
 * Drives the running web console over HTTP as a page's script would, so tests can call its actions
 * and read its answers. Every request goes through Send, which adds the script header and the
 * current antiforgery token, while the shared cookie container keeps the session between calls.
 * Pages are read with regular expressions and JSON answers with JavaScriptSerializer. The SignalR
 * helpers connect, poll and gather hub messages as the console's script client does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    /// <summary>
    /// A browser's part against the started console (test.sh starts it): cookies, the antiforgery
    /// token in its header, script requests and their JSON answers.
    /// </summary>
    public sealed class ConsoleClient : IDisposable
    {
        /// <summary>
        /// CONSOLE_URL overrides the default local address.
        /// </summary>
        public static readonly Uri BaseUrl = new Uri(Environment.GetEnvironmentVariable("CONSOLE_URL") ?? "http://127.0.0.1:8090/");

        private readonly HttpClient client;
        private string token;

        public ConsoleClient()
        {
            Cookies = new CookieContainer();
            // Redirects are not followed, so a test sees a redirect's own status code rather than
            // the page it points to.
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = BaseUrl };
            RefreshToken("Login");
        }

        public CookieContainer Cookies { get; }

        public static ConsoleClient SignedIn(string userName, string password)
        {
            var console = new ConsoleClient();
            console.SignIn(userName, password);
            return console;
        }

        public Dictionary<string, object> SignIn(string userName, string password)
        {
            var answer = Json(Post("Login/UserLogin", "username", userName, "password", password));
            // ASP.NET MVC binds its antiforgery token to the signed-in user, so the token read
            // before sign-in must be replaced for later posts to pass.
            RefreshToken("Login/TokenPartial");
            return answer;
        }

        /// <summary>Takes the antiforgery token from a page, as the site script takes it from the page it runs in.</summary>
        public void RefreshToken(string path)
        {
            // The pattern needs the attributes in exactly this order; when the page has no such
            // field the match fails and the token becomes empty.
            token = Regex.Match(Get(path).Content.ReadAsStringAsync().Result, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        public HttpResponseMessage Get(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, path));
        }

        public string Page(string path)
        {
            var response = Get(path);
            Xunit.Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>A script post: name, value, name, value, … (a name may repeat for a list).</summary>
        public HttpResponseMessage Post(string path, params string[] form)
        {
            // Integer division pairs the values, so an odd last element is dropped: five values
            // give two fields.
            var fields = Enumerable.Range(0, form.Length / 2).Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1]));
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(fields) });
        }

        public Dictionary<string, object> PostJson(string path, params string[] form)
        {
            return Json(Post(path, form));
        }

        /// <summary>The display list's rows: each monitor's cells by column, as DisplayMonitorPartial shows them.</summary>
        public List<Dictionary<string, string>> Monitors(params string[] filters)
        {
            var query = string.Join("&", Enumerable.Range(0, filters.Length / 2).Select(i => filters[2 * i] + "=" + Uri.EscapeDataString(filters[2 * i + 1])));
            var columns = new[] { "SerialNumber", "Status", "Manufacturer", "Model", "HostName", "HostIp", "UserName", "BackLightAge", "Year", "Tags" };
            // Each row is matched lazily up to its first closing tr, and only cells without inner
            // markup are taken; a row with fewer than ten such cells makes the lookup below throw,
            // and extra cells are ignored.
            return Regex.Matches(Page("DisplayStatus/DisplayMonitorPartial?" + query), "<tr class=\"monitor\" data-monitor-id=\"(\\d+)\"[\\s\\S]*?</tr>").Cast<Match>()
                .Select(row =>
                {
                    var cells = Regex.Matches(row.Value, "<td>([^<]*)</td>").Cast<Match>().Select(x => WebUtility.HtmlDecode(x.Groups[1].Value)).ToList();
                    var monitor = columns.Select((name, i) => new { name, value = cells[i] }).ToDictionary(x => x.name, x => x.value);
                    // The id comes from the row's data-monitor-id attribute, not from a cell.
                    monitor["MonitorId"] = row.Groups[1].Value;
                    return monitor;
                }).ToList();
        }

        public HttpResponseMessage Upload(string path, string fileName, string content)
        {
            var form = new MultipartFormDataContent { { new StringContent(content), "file", fileName } };
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = form });
        }

        /// <summary>Waits until the stand-in server's output (test.sh: STAND_IN_LOG) has a line that contains the text.</summary>
        public static bool StandInPrinted(string text)
        {
            // Fifty tries a hundred milliseconds apart give the server about five seconds; the
            // whole file is reread each time, so text written earlier in the run also matches.
            for (var i = 0; i < 50; i++)
            {
                using (var log = new System.IO.FileStream(Environment.GetEnvironmentVariable("STAND_IN_LOG"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    if (new System.IO.StreamReader(log).ReadToEnd().Contains(text))
                    {
                        return true;
                    }
                }

                System.Threading.Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>Opens a SignalR connection and returns its id.</summary>
        public string ConnectHub()
        {
            return (string)Json(Post("signalr/connect"))["id"];
        }

        public System.Threading.Tasks.Task<string> PollHub(string connectionId)
        {
            // Unlike the other requests this bypasses Send, so it carries no script header or
            // token, and it returns the raw body so a test can start a poll before triggering a
            // hub call.
            return client.PostAsync("signalr/poll", new FormUrlEncodedContent(new Dictionary<string, string> { { "connectionId", connectionId } }))
                .ContinueWith(x => x.Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Waits for the started poll and polls on, one poll at a time as a page does, until the messages name the method.</summary>
        public string ReceiveUntil(string connectionId, System.Threading.Tasks.Task<string> poll, string method)
        {
            var messages = "";
            // At most five polls are made; a poll not answered within five seconds fails the test.
            // The bodies are joined as raw text, so the result is not one JSON array, and after
            // five polls it is returned even if the method never appeared.
            for (var i = 0; i < 5; i++)
            {
                Xunit.Assert.True(poll.Wait(5000));
                messages += poll.Result;
                if (messages.Contains("\"method\":\"" + method + "\""))
                {
                    break;
                }

                poll = PollHub(connectionId);
            }

            return messages;
        }

        public static Dictionary<string, object> Json(HttpResponseMessage response)
        {
            // Any status other than 200 fails the test before the body is parsed.
            Xunit.Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private HttpResponseMessage Send(HttpRequestMessage request)
        {
            // The header marks the request as a script call; the token goes in a header rather
            // than the form, and before any token is read an empty value is sent.
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            request.Headers.Add("__RequestVerificationToken", token ?? "");
            return client.SendAsync(request).Result;
        }
    }
}
