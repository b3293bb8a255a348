/*
 * Checks, over HTTP, the HTML that the example's HomeController actions return. xUnit creates one
 * ExampleFixture for the whole class, so every test talks to the same running site. The first five
 * tests follow the five actions. The rest check rules the pages share: raw against encoded output,
 * local and external file links, per-action dependency files, the theme script's token, and
 * errors. Expected markup is matched as exact substrings, so quoting, spacing and attribute order
 * all count.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace tests
{
    /// <summary>Each job of domain.theme through a page of the example, then the rules they rest on.</summary>
    public class ThemeTests : IClassFixture<ExampleFixture>
    {
        /// <summary>
        /// The address the tests expect in every link to the theme service's scripts, styles and
        /// images.
        /// </summary>
        private const string Service = "http://127.0.0.1:8481";
        private readonly ExampleFixture example;

        public ThemeTests(ExampleFixture example) { this.example = example; }

        [Fact]
        public void GetViewLayoutTemplate_puts_the_route_view_with_its_model_and_view_bag_in_the_layout()
        {
            string html = example.Get("/");
            Assert.Contains("<title>Example</title>", html);
            Assert.Contains("<div id=\"top-layout\"><p id=\"view\">Example: the model</p>", html);
            Assert.Contains("<link href=\"" + Service + "/css\" type=\"text/css\" rel=\"stylesheet\">", html);
            // An @ inside the model must come out as text, not be read as Razor.
            Assert.Contains("<p id=\"view\">Example: Ask @support</p>", example.Get("/?model=Ask%20@support"));
        }

        [Fact]
        public void GetHtmlFromView_renders_the_route_view_with_session_placeholders_replaced()
        {
            // The name is expected HTML-encoded, while the id needs no encoding.
            Assert.Equal("<p id=\"view\">the model for user-1 (Ann &lt;ann@example.com&gt;)</p>", example.Get("/Home/Html").Trim());
        }

        [Fact]
        public void GetLayoutTemplate_renders_the_layout_alone_with_the_view_bag()
        {
            string html = example.Get("/Home/Layout");
            Assert.Contains("<title>Example</title>", html);
            Assert.Contains("<div id=\"top-layout\"></div>", html);
        }

        [Fact]
        public void GetLayoutTemplateWithView_puts_the_service_view_and_its_files_in_the_layout()
        {
            string html = example.Get("/Home/WithView?view=card");
            // The card view's image and the session values are expected inside the layout's
            // top-layout div, right where the body goes.
            Assert.Contains("<div id=\"top-layout\"><div id=\"card\"><img src=\"" + Service + "/card.png\" alt=\"card\"> card for user-1 (Ann &lt;ann@example.com&gt;)</div>", html);
            Assert.Contains("<script type=\"text/javascript\" src=\"" + Service + "/card.js\"></script>", html);
            Assert.Contains("<link href=\"" + Service + "/card.css\" type=\"text/css\" rel=\"stylesheet\">", html);
        }

        [Fact]
        public void ConvertHtmlLayout_merges_view_and_sections_into_the_layout()
        {
            Assert.Equal("<main><p id=\"view\">merged</p></main><aside><i>side</i></aside>", example.Get("/Home/Merge"));
            // Eight requests are started without waiting, so they run at once and alternate Merge
            // and Layout. Even indices hold Merge pages and odd ones Layout pages; for example, i
            // = 2 checks pages[2] as Merge and pages[3] as Layout.
            var pages = Enumerable.Range(0, 8).Select(i => example.Client.GetStringAsync(i % 2 == 0 ? "/Home/Merge" : "/Home/Layout")).ToArray();
            for (int i = 0; i < pages.Length; i += 2)
            {
                Assert.Equal("<main><p id=\"view\">merged</p></main><aside><i>side</i></aside>", pages[i].Result);
                Assert.Contains("<title>Example</title>", pages[i + 1].Result);
            }
        }

        [Fact]
        public void HtmlTemplateBase_gives_the_layout_mvc_helpers_and_the_view_set_by_SetView()
        {
            string html = example.Get("/Home/Layout?theme=blue&layout=page");
            Assert.Contains("<aside><p id=\"aside\">aside view</p>", html);
            // Both quote styles are expected exactly as written, so the layout's own markup must
            // pass through unchanged.
            Assert.Contains("<nav><a href=\"/\">Home</a> <a href='/Home/Html'>Html</a></nav>", html);
            // The logo comes from the theme's folder on the service, here blue.
            Assert.Contains("<img src=\"" + Service + "/blue/logo.png\" alt=\"blue\"> user user-1 (Ann &lt;ann@example.com&gt;)</header>", html);
        }

        [Fact]
        public void WriteTo_writes_an_html_string_raw_and_a_plain_string_encoded()
        {
            string html = example.Get("/Home/Layout?theme=blue&layout=page");
            // The same note is expected twice: once written raw and once HTML-encoded.
            Assert.Contains("<p id=\"raw\"><b>note</b></p><p id=\"encoded\">&lt;b&gt;note&lt;/b&gt;</p>", html);
        }

        [Fact]
        public void Local_files_are_linked_with_their_time_and_external_ones_as_they_are()
        {
            string html = example.Get("/");
            // The expected v is the file's last write time in the test's local time zone, as
            // two-digit day, month, four-digit year, hour, minute and second. The check holds only
            // when the server formats the same file in the same zone.
            string time = File.GetLastWriteTime(Path.Combine(ExampleFixture.Root, "example", "Content", "site.css")).ToString("ddMMyyyyHHmmss");
            Assert.Contains("<link href=\"http://127.0.0.1:8480//Content/site.css?v=" + time + "\"", html);
            // Only the start is checked for site.js, so its time is not compared.
            Assert.Contains("src=\"http://127.0.0.1:8480//Content/site.js?v=", html);
            Assert.Contains("<link href=\"https://cdn.example.com/lib.css\"", html);
            Assert.Contains("src=\"https://cdn.example.com/lib.js\"", html);
        }

        [Fact]
        public void Dependent_files_are_taken_only_for_the_current_action()
        {
            string index = example.Get("/"), layout = example.Get("/Home/Layout");
            Assert.Contains("https://cdn.example.com/index.js", index);
            Assert.Contains("https://cdn.example.com/index.css", index);
            Assert.DoesNotContain("layout.js", index);
            Assert.Contains("https://cdn.example.com/layout.css", layout);
            Assert.DoesNotContain("index.css", layout);
        }

        [Fact]
        public void The_theme_script_carries_the_session_id_as_token_and_the_theme()
        {
            // The token is the session id set in OnActionExecuting, UTF-8 encoded and then
            // base64-encoded.
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes("user-1"));
            Assert.Contains("<script src=\"" + Service + "/js/?token=" + token + "\"", example.Get("/"));
            string blue = example.Get("/?theme=blue&layout=page");
            // A theme adds its name as a path segment to both the script and the style address.
            Assert.Contains("<script src=\"" + Service + "/js/blue/?token=" + token + "\"", blue);
            Assert.Contains("<link href=\"" + Service + "/css/blue\"", blue);
        }

        [Fact]
        public void A_theme_layout_or_view_the_service_does_not_have_or_a_failing_template_is_an_error()
        {
            // Each path names a theme, layout or view the service lacks. The page is expected to
            // fail with status 500 and carry the message of the failed request's 404.
            foreach (string path in new[] { "/?theme=red", "/Home/Layout?theme=blue&layout=nope", "/Home/WithView?view=nope" })
            {
                var response = example.Client.GetAsync(path).Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("The remote server returned an error: (404) Not Found.", response.Content.ReadAsStringAsync().Result);
            }
            // Only the status is checked here, since the test's name counts this layout as a
            // failing template rather than a missing one.
            Assert.Equal(HttpStatusCode.InternalServerError, example.Client.GetAsync("/Home/Layout?theme=blue&layout=bare").Result.StatusCode);
        }
    }
}
