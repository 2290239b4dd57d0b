/*
 * Starts the example site once for the test class and gives the tests a form-posting client over
 * it. The constructor picks a free loopback port, finds example/serve by walking up from the test
 * output folder, runs it with bash and PORT set, and polls until it answers. FormPage reads each
 * response's body at once and rebuilds the form from its HTML, so every Post carries the view
 * state and current choices of the page it came from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace CalendarWebpart.Tests
{
    //  Runs example/serve on a free loopback port for the tests, and stops it after
    public class ExampleSite : IDisposable
    {
        readonly Process serve;
        /// <summary>
        /// Redirects are not followed, so a 302 and its Location stay visible to tests.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public ExampleSite()
        {
            // Port 0 makes the system pick a free port; the listener is stopped again so serve can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/";

            DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "example", "serve")))
            {
                root = root.Parent;
            }
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root.FullName, "example", "serve"));
            start.UseShellExecute = false;
            start.EnvironmentVariables["PORT"] = port.ToString();
            serve = Process.Start(start);

            // This allows at most 300 tries 500 ms apart, about 150 seconds. If the site never
            // answers, the constructor returns anyway and the first request of a test fails.
            for (int i = 0; i < 300 && !Ready(); i++)
            {
                Thread.Sleep(500);
            }
        }

        public string Url { get; private set; }

        bool Ready()
        {
            try
            {
                // A refused connection surfaces from Result as an AggregateException and counts as
                // not ready.
                return client.GetAsync(Url).Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public FormPage Open()
        {
            return new FormPage(this, client.GetAsync(Url).Result);
        }

        public FormPage Post(Dictionary<string, string> fields)
        {
            return new FormPage(this, client.PostAsync(Url + "Default.aspx", new FormUrlEncodedContent(fields)).Result);
        }

        public void Dispose()
        {
            // Signals the bash process with kill, then waits until it has exited.
            Process.Start("kill", serve.Id.ToString()).WaitForExit();
            serve.WaitForExit();
        }
    }

    //  A response of the example page, and its form as a browser posts it
    public class FormPage
    {
        readonly ExampleSite site;

        public FormPage(ExampleSite site, HttpResponseMessage response)
        {
            this.site = site;
            Response = response;
            Html = response.Content.ReadAsStringAsync().Result;
        }

        public HttpResponseMessage Response { get; private set; }

        public string Html { get; private set; }

        /// <summary>
        /// The match is non-greedy and single-line, so each select, with options over several
        /// lines, is one match. Matches are counted in page order, which the tests use as 0 list, 1
        /// date field, 2 tooltip field.
        /// </summary>
        static readonly Regex box = new Regex("<select name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline);

        public string BoxName(int index)
        {
            return box.Matches(Html)[index].Groups[1].Value;
        }

        //  The options of a drop-down list: value, text, selected
        public List<Tuple<string, string, bool>> Options(int index)
        {
            return Regex.Matches(box.Matches(Html)[index].Groups[2].Value, "<option (selected=\"selected\" )?value=\"([^\"]*)\">([^<]*)</option>")
                .Cast<Match>().Select(o => Tuple.Create(o.Groups[2].Value, o.Groups[3].Value, o.Groups[1].Success)).ToList();
        }

        //  The first day of the month the calendar shows, read from its previous month link
        public DateTime ShownMonth
        {
            get
            {
                // The first V link is the previous month link, taken as the first day of the month
                // before: V9801 is 2026-11-01, and one month later gives 2026-12-01.
                string days = Regex.Match(Html, @"__doPostBack\('Calendar\$CWPCalendar','V(\d+)'\)").Groups[1].Value;
                return new DateTime(2000, 1, 1).AddDays(int.Parse(days)).AddMonths(1);
            }
        }

        //  Posts the form back, as after a click on a postback link or a change of changedFields
        public FormPage Post(string eventTarget, string eventArgument, params string[] changedFields)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Hidden fields such as the view state are HTML-decoded, as a browser submits them;
            // the pattern needs name, id and value in that order.
            foreach (Match hidden in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                fields[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            }
            for (int i = 0; i < box.Matches(Html).Count; i++)
            {
                if (Options(i).Count > 0)
                {
                    // Each select sends its selected option, or its first when none is marked; a
                    // select without options is not sent.
                    fields[BoxName(i)] = (Options(i).FirstOrDefault(o => o.Item3) ?? Options(i)[0]).Item1;
                }
            }
            fields["__EVENTTARGET"] = eventTarget;
            fields["__EVENTARGUMENT"] = eventArgument;
            // changedFields holds name and value pairs applied last, so they override hidden
            // fields and selections alike.
            for (int i = 0; i < changedFields.Length; i += 2)
            {
                fields[changedFields[i]] = changedFields[i + 1];
            }
            return site.Post(fields);
        }

        //  Follows the calendar's previous or next month links until it shows that month
        public FormPage ShowMonth(DateTime month)
        {
            FormPage page = this;
            // Runs at most 1200 steps. The second V link moves a month forward and the first a
            // month back, so each post comes one month nearer the target.
            for (int i = 0; i < 1200 && page.ShownMonth != month; i++)
            {
                int step = page.ShownMonth < month ? 1 : 0;
                string link = Regex.Matches(page.Html, @"__doPostBack\('Calendar\$CWPCalendar','(V\d+)'\)")[step].Groups[1].Value;
                page = page.Post("Calendar$CWPCalendar", link);
            }
            return page;
        }
    }
}
