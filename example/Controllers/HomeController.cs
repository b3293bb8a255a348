/*
 * Renders each page by calling one static method of domain.theme.Theme and sending back its string
 * as the response content. OnActionExecuting runs before every action and fills Session and
 * ViewBag. ViewBag is backed by the ViewData that each Theme call receives, so the actions
 * themselves pass only query-string values, file lists or inline Razor text.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using domain.theme;

namespace example.Controllers
{
    /// <summary>One action for each job of domain.theme.Theme; theme, layout and view come from the query string.</summary>
    public class HomeController : Controller
    {
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The tests expect the id in rendered views and, base64-encoded, as the theme script's
            // token. The name holds angle brackets so that its HTML encoding can be seen.
            Session["SESSION_ID"] = "user-1";
            Session["SESSION_NAME"] = "Ann <ann@example.com>";
            ViewBag.Title = "Example";
            ViewBag.Note = "<b>note</b>";
            // Keyed by lower-case action name. The tests expect the index files only on / and the
            // layout files only on /Home/Layout.
            ViewBag.DepFilesJs = new Dictionary<string, object> { { "index", new List<string> { "@https://cdn.example.com/index.js" } }, { "layout", new List<string> { "@https://cdn.example.com/layout.js" } } };
            ViewBag.DepFilesCss = new Dictionary<string, object> { { "index", new List<string> { "@https://cdn.example.com/index.css" } }, { "layout", new List<string> { "@https://cdn.example.com/layout.css" } } };
        }

        public ActionResult Index(string theme = "", string layout = "empty", string model = "the model")
        {
            // The tests expect each ~ file linked under the site address with its last write time
            // as v, and each @ entry linked with the @ dropped.
            return Content(Theme.GetViewLayoutTemplate(ViewData, model, theme, layout,
                new List<string> { "~/Content/site.js", "@https://cdn.example.com/lib.js" },
                new List<string> { "~/Content/site.css", "@https://cdn.example.com/lib.css" }));
        }

        public ActionResult Html()
        {
            return Content(Theme.GetHtmlFromView(ViewData, "the model"));
        }

        public ActionResult Layout(string theme = "", string layout = "empty")
        {
            return Content(Theme.GetLayoutTemplate(ViewData, theme, layout));
        }

        public ActionResult WithView(string theme = "", string layout = "empty", string view = "card")
        {
            return Content(Theme.GetLayoutTemplateWithView(ViewData, theme, layout, view));
        }

        public ActionResult Merge()
        {
            var viewBag = new Dictionary<string, dynamic> { { "Title", "merged" } };
            return Content(Theme.ConvertHtmlLayout("@section side {<i>side</i>}<p id=\"view\">@ViewBag.Title</p>",
                "<main>@RenderBody()</main><aside>@RenderSection(\"side\")</aside>", viewBag));
        }
    }
}
