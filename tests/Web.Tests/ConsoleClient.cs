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
        public static readonly Uri BaseUrl = new Uri(Environment.GetEnvironmentVariable("CONSOLE_URL") ?? "http://127.0.0.1:8090/");

        private readonly HttpClient client;
        private string token;

        public ConsoleClient()
        {
            Cookies = new CookieContainer();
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
            RefreshToken("Login/TokenPartial");
            return answer;
        }

        /// <summary>Takes the antiforgery token from a page, as the site script takes it from the page it runs in.</summary>
        public void RefreshToken(string path)
        {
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
            var fields = Enumerable.Range(0, form.Length / 2).Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1]));
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(fields) });
        }

        public Dictionary<string, object> PostJson(string path, params string[] form)
        {
            return Json(Post(path, form));
        }

        public static Dictionary<string, object> Json(HttpResponseMessage response)
        {
            Xunit.Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private HttpResponseMessage Send(HttpRequestMessage request)
        {
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            request.Headers.Add("__RequestVerificationToken", token ?? "");
            return client.SendAsync(request).Result;
        }
    }
}
