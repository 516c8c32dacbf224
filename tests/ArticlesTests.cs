/*
 * Runs end-to-end tests of the articles web part against a real web server. A shared Site fixture
 * copies the example site to a temporary folder, swaps in the tests' web.xml, starts the server on
 * a free loopback port and waits for it to answer. Each test writes its own .aspx page from the
 * Test.aspx template, reads the rendered HTML with GET requests or posts forms back through Post,
 * and checks it with string and regex matches. xUnit shares one Site across all tests in
 * ArticlesTests, so lists created and web part settings saved on the server carry over between
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using Garverio.SharePoint.Licensing;
using Microsoft.SharePoint;
using Xunit;

namespace Garverio.SharePoint.Components.Articles.Tests
{
    // A copy of the example site with the tests' web.xml, served by the README's start command.
    public sealed class Site : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "articles-" + Guid.NewGuid().ToString("N"));
        private readonly string _template;
        private readonly string _root;
        private readonly Process _server;

        public Site()
        {
            // Walks up from the test binaries' folder to the first folder holding start.sh and
            // takes it as the root under which site and tests are found.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "start.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            string site = Path.Combine(repo, "site");
            foreach (string file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
            {
                // Mirrors each file's path relative to site under the temporary folder, so
                // site/App_Data/web.xml lands where the next copy then overwrites it.
                string copy = _dir + file.Substring(site.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.Copy(Path.Combine(repo, "tests", "web.xml"), Path.Combine(_dir, "App_Data", "web.xml"), true);
            _template = File.ReadAllText(Path.Combine(repo, "tests", "Test.aspx"));
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so the server started next can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _root = "http://127.0.0.1:" + port + "/";
            _server = Process.Start(new ProcessStartInfo("bash", Path.Combine(repo, "start.sh") + " " + port + " " + _dir) { UseShellExecute = false });
            // Polls the root page once a second; while the server is down Get throws
            // AggregateException, which is swallowed until three minutes pass, after which the
            // filter fails and the exception ends the fixture.
            for (DateTime until = DateTime.Now.AddMinutes(3); ; Thread.Sleep(1000))
            {
                try { Get(""); return; }
                catch (AggregateException) when (DateTime.Now < until) { }
            }
        }

        // A test page whose web part has these settings.
        public string Page(string name, string settings)
        {
            // SETTINGS in the template is replaced verbatim by attribute text such as
            // DefaultArticlesListName="Articles"; an empty string simply drops the placeholder.
            File.WriteAllText(Path.Combine(_dir, name + ".aspx"), _template.Replace("SETTINGS", settings));
            return name + ".aspx";
        }

        public string Get(string url) { return Http.GetStringAsync(_root + url).Result; }

        // Posts the page's form back as a browser would, with its hidden fields and these name/value pairs.
        public string Post(string url, string html, params string[] fields)
        {
            // The regex expects type, name and value in that order in each hidden input; values
            // are HTML-decoded because the page encodes them in attributes.
            var form = Regex.Matches(html, "<input type=\"hidden\"[^>]* name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
            // fields alternate name and value, and a pair overwrites any hidden field of the same
            // name.
            for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
            HttpResponseMessage response = Http.PostAsync(_root + url, new FormUrlEncodedContent(form)).Result;
            return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Sends SIGTERM to the bash process started by start.sh, waits up to ten seconds for
            // it to exit, then removes the copied site.
            Process.Start("kill", "-TERM " + _server.Id).WaitForExit();
            _server.WaitForExit(10000);
            Directory.Delete(_dir, true);
        }
    }

    public class ArticlesTests : IClassFixture<Site>
    {
        private const string Product = "Garverio.SharePoint.Components.Articles";
        private const string Bound = "DefaultArticlesListName=\"Articles\" ";
        private readonly Site _site;

        public ArticlesTests(Site site) { _site = site; }

        private static string LicenceMessage()
        {
            var part = new Control();
            // The licensing stub adds one literal holding its message and never the control passed
            // in, so the single child's text is the whole output.
            new License().LicenseControl(part.Controls, new Control(), Product);
            return ((LiteralControl)part.Controls.Cast<Control>().Single()).Text;
        }

        [Fact]
        public void ActivatingTheFeatureRegistersTheProductAndDeactivatingRemovesIt()
        {
            // The true argument lets Activator use a non-public constructor. Activating adds the
            // product to the stub's static store so the message names it; deactivating removes it
            // again.
            var receiver = (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(Product + ".FeatureReceiver, " + Product), true);
            receiver.FeatureActivated(new SPFeatureReceiverProperties());
            Assert.Contains("Articles Web Part is not licensed.", LicenceMessage());
            receiver.FeatureDeactivating(new SPFeatureReceiverProperties());
            Assert.Contains("not installed", LicenceMessage());
        }

        [Fact]
        public void TheExampleSiteShowsTheWebPartBehindTheLicenceCheck()
        {
            string html = _site.Get("");
            Assert.Contains("<h2>Let&#39;s create your articles list!</h2>", html);
            Assert.Contains("Articles Web Part is not licensed.", html);
            Assert.DoesNotContain("<table", html);
        }

        [Fact]
        public void TheDefaultListIsBoundOnTheFirstRenderAndStaysBound()
        {
            string page = _site.Page("bind", Bound);
            // The second request checks that the list bound on the first render is still used.
            foreach (string html in new[] { _site.Get(page), _site.Get(page) })
            {
                Assert.Contains("Newest &amp; best", html);
                Assert.DoesNotContain("Let&#39;s create", html);
            }
        }

        [Fact]
        public void TheListingShowsUnexpiredArticlesNewestFirst()
        {
            string html = _site.Get(_site.Page("listing", Bound + "NumberOfItemsToDisplay=\"2\" HighlightFirstItem=\"true\" ShowDates=\"true\" ThemeColor1=\"#0563c1\""));
            // Captures each article link's list ID and title; the style part checks that
            // ThemeColor1 colours the titles.
            var articles = Regex.Matches(html, "ViewArticle\\('([^']+)', '\\d+'\\);\" style=\"color:#0563c1;\">([^<]+)</a>").Cast<Match>().ToList();
            Assert.Equal(new[] { "Newest &amp; best", "Lasting" }, articles.Select(m => m.Groups[2].Value));
            Assert.Single(Regex.Matches(html, "background-color:#efefef").Cast<Match>());
            Assert.Contains("font-size:21px", html);
            Assert.Contains("03 January 2026", html);
            Assert.Contains("Line one<br>Line two", html);
            Assert.Contains(">Add article</a>", html);
            // The add link carries the list ID captured from the first article, in braces.
            Assert.Contains("PageType=8&amp;ListId={" + articles[0].Groups[1].Value + "}", html);
        }

        [Fact]
        public void EditModeCreatesTheArticlesList()
        {
            // ControlMode=Edit is the query parameter the SharePoint stub's FormContext reads to
            // put the page in edit mode.
            string page = _site.Page("create", "") + "?ControlMode=Edit";
            Func<string, string, string> create = (html, name) => _site.Post(page, html, "wp$uc$btnOK", "Create list", "wp$uc$txtListName", name);
            // Each post reuses the previous response's hidden fields: a blank name is refused,
            // articles clashes with the existing Articles list, then Press releases is created and
            // selected.
            string answer = create(_site.Get(page), " ");
            Assert.Contains("Please enter a name for this list.", answer);
            answer = create(answer, "articles");
            Assert.Contains("A list with that name already exists.", answer);
            create(answer, "Press releases");
            answer = _site.Get(page);
            Assert.Contains("<h2>Press releases</h2>", answer);
            Assert.Matches("<option selected=\"selected\" value=\"[^\"]+\">Press releases</option>", answer);
        }

        [Fact]
        public void EditModeShowsTheDisplayOptions()
        {
            string html = _site.Get(_site.Page("options", Bound + "NumberOfItemsToDisplay=\"3\" ShowDates=\"true\" TextSize=\"l\" DisplayHorizontally=\"true\" ThemeColor1=\"#2e7d32\"") + "?ControlMode=Edit");
            string lists = Regex.Match(html, "ddlArticlesList.*?</select>", RegexOptions.Singleline).Value;
            Assert.Contains(">Articles<", lists);
            Assert.DoesNotContain(">Notes<", lists);
            Assert.DoesNotContain(">News<", lists);
            Assert.Matches("value=\"3\" name=\"wp\\$uc\\$txtNumberOfItemsToDisplay\"", html);
            Assert.Matches("chkShowDates\" checked", html);
            Assert.DoesNotMatch("chkHighlightFirstItem\" checked", html);
            Assert.Matches("value=\"l\" checked", html);
            Assert.Matches("selected=\"selected\" value=\"h\"", html);
            Assert.Contains("SetSelectedTheme('Ocean', '#0563c1', '#4472c4')", html);
            Assert.Contains("lblSelectedTheme\">Forest<", html);
            Assert.Contains("Articles Web Part: no free trial is available.", html);
        }

        [Fact]
        public void ApplySavesTheDisplayOptions()
        {
            string page = _site.Page("apply", Bound), edit = page + "?ControlMode=Edit";
            string list = Regex.Match(_site.Get(edit), "value=\"([^\"]+)\">Articles</option>").Groups[1].Value;
            // Each apply posts a freshly fetched edit form with every option set; "on" is what a
            // browser sends for a ticked checkbox.
            Func<string, string, string> apply = (number, color) => _site.Post(edit, _site.Get(edit), "wp$uc$btnApply", "Apply", "wp$uc$ddlArticlesList", list,
                "wp$uc$txtNumberOfItemsToDisplay", number, "wp$uc$chkHighlightFirstItem", "on", "wp$uc$rblTextSize", "xl", "wp$uc$ddlOrientation", "h",
                "wp$uc$hidSelectedThemeColor1", color, "wp$uc$hidSelectedThemeColor2", "#66bb6a");
            apply("1", "#2e7d32");
            string html = _site.Get(page);
            Assert.Single(Regex.Matches(html, "ViewArticle\\('").Cast<Match>());
            Assert.Contains("<table cellpadding=6><tr><td valign=top style=\"background-color:#efefef;", html);
            Assert.Contains("<td width=8><!--spacer--></td></tr></table>", html);
            // TextSize xl gives 31px, against the 21px of the listing test, which sets no
            // TextSize.
            Assert.Contains("font-size:31px", html);
            Assert.Contains("color:#2e7d32", html);
            Assert.Contains("color:#66bb6a", html);
            // An out-of-range count is refused and the saved settings stay as they were, still
            // showing one article.
            Assert.Contains("Something went wrong while applying the changes.", apply("123", "#2e7d32"));
            Assert.Single(Regex.Matches(_site.Get(page), "ViewArticle\\('").Cast<Match>());
            Assert.Contains("Something went wrong while applying the changes.", apply("1", "\"#2e7d32\""));
            Assert.DoesNotContain("color:\"", _site.Get(page));
            // A count that is not a number raises no error: the edit form then shows 5, and after
            // zero it shows 1.
            apply("ab", "#2e7d32");
            Assert.Matches("value=\"5\" name=\"wp\\$uc\\$txtNumberOfItemsToDisplay\"", _site.Get(edit));
            apply("0", "#2e7d32");
            Assert.Matches("value=\"1\" name=\"wp\\$uc\\$txtNumberOfItemsToDisplay\"", _site.Get(edit));
        }
    }
}
