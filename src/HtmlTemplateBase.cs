/*
 * Lets RazorEngine templates use the ASP.NET MVC helpers (Html, Ajax, Url, ViewData, TempData)
 * outside a normal MVC view. Each helper is created on first use and cached for the life of the
 * template instance. Html and Ajax both rest on ViewContext, which is built once from the current
 * request's route data. To build it, the code resolves a controller, finds a view named by the
 * route's action, and wraps ViewData, TempData and a writer. SetView therefore only takes effect
 * if it is called before ViewContext is first read.
 */
using global.helper;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Async;
using System.Web.Mvc.Html;
using System.Web.Routing;

namespace domain.theme
{
    [RequireNamespaces("System.Web.Mvc.Html", "System.Web")]
    public class HtmlTemplateBase<T> : RazorEngine.Templating.HtmlTemplateBase<T>, IViewDataContainer
    {
        /// <summary>
        /// Read in the field initializer, so the template must be constructed while an HTTP request
        /// is active.
        /// </summary>
        private readonly RequestContext _requestContext = HttpContext.Current.Request.RequestContext;

        private System.Web.Mvc.HtmlHelper<T> helper;
        private System.Web.Mvc.ViewDataDictionary viewdata = null;
        private TempDataDictionary tempdata;
        public System.Web.Mvc.AjaxHelper<T> Ajax
        {
            get
            {
                if (ajaxHelper != null)
                    return ajaxHelper;

                ajaxHelper = new AjaxHelper<T>(ViewContext, this);
                return ajaxHelper;
            }
        }

        private AjaxHelper<T> ajaxHelper;

        private ViewContext viewContext;
        public ViewContext ViewContext
        {
            get
            {
                if (viewContext != null) return viewContext;
                viewContext = GetViewContext();
                return viewContext;
            }
        }

        private UrlHelper urlHelper;
        public UrlHelper Url => urlHelper ?? (urlHelper = new UrlHelper(_requestContext));

        public System.Web.Mvc.HtmlHelper<T> Html
        {
            get
            {
                if (helper != null) return helper;

                helper = new HtmlHelper<T>(ViewContext, this);
                return helper;
            }
        }

        public System.Web.Mvc.ViewDataDictionary ViewData
        {
            get
            {
                // The empty HtmlFieldPrefix keeps helper-generated input names unprefixed. Model
                // is copied once, on first access, and only if it is non-null.
                if (viewdata == null)
                {
                    viewdata = new ViewDataDictionary()
                    {
                        TemplateInfo = new System.Web.Mvc.TemplateInfo() { HtmlFieldPrefix = string.Empty }
                    };

                    if (this.Model != null)
                    {
                        viewdata.Model = this.Model;
                    }
                }

                return viewdata;
            }
            set
            {
                viewdata = value;
            }
        }

        public TempDataDictionary TempData
        {
            get { return tempdata ?? (tempdata = new TempDataDictionary()); }
            set { tempdata = value; }
        }

        /// <summary>
        /// Renders the route's view into a fresh StringWriter rather than the template output, and
        /// returns the resulting markup.
        /// </summary>
        public virtual string RenderView()
        {
            using (var sw = new System.IO.StringWriter())
            {
                ViewContext.View.Render(ViewContext, sw);
                return sw.GetStringBuilder().ToString();
            }
        }

        private ViewContext GetViewContext()
        {
            if (System.Web.HttpContext.Current == null) throw new NotImplementedException();

            var controllerContext = GetControllerContext(_requestContext);

            var view = GetView(_requestContext, controllerContext);
            // If building the context against the template's current writer throws, it retries
            // with a writer of its own, left open for writes through that context.
            try
            {
                var viewContext = new ViewContext(controllerContext, view, ViewData, TempData, CurrentWriter);

                return viewContext;
            }
            catch
            {
                var stringWriter = new System.IO.StringWriter();
                var fallbackContext = new ViewContext(controllerContext, view, ViewData, TempData, stringWriter);
                return fallbackContext;
            }
        }

        private IView GetView(RequestContext requestContext, ControllerContext controllerContext)
        {
            // A name stored by SetView overrides the route's action value. This mutates the
            // request's shared RouteData.
            if ((string)requestContext.RouteData.DataTokens["Action"] != null)
                requestContext.RouteData.Values["action"] =
                                (string)requestContext.RouteData.DataTokens["Action"];

            var action = requestContext.RouteData.GetRequiredString("action");
            // A partial view is tried first. Failing that, a full view is looked up with no master
            // layout.
            var viewResult = ViewEngines.Engines.FindPartialView(controllerContext, action);
            if (viewResult != null && viewResult.View != null) return viewResult.View;

            // A non-null result can still carry a null View when nothing matched.
            viewResult = ViewEngines.Engines.FindView(controllerContext, action, null);
            if (viewResult == null || viewResult.View == null)
            {
                throw new Exception("No PartialView assigned in route");
            }

            return viewResult.View;
        }

        public void SetView(string view)
        {
            // The name is read only when ViewContext is first built, because that context is
            // cached afterwards.
            _requestContext.RouteData.DataTokens["Action"] = view;
        }

        const string emptyController = "EmptyController";
        private ControllerContext GetControllerContext(RequestContext requestContext)
        {
            ControllerBase controller;
            // Uses the controller named in the route through the registered factory. If the route
            // has no controller, or already names the placeholder, it falls back to
            // EmptyController. It then writes that name back into the route values so later
            // lookups see a controller.
            if (requestContext.RouteData.Values["controller"] != null && (string)requestContext.RouteData.Values["controller"] != emptyController)
            {
                var controllerName = (string)requestContext.RouteData.Values["controller"];

                var factory = ControllerBuilder.Current.GetControllerFactory();
                var controllerInstance = factory.CreateController(requestContext, controllerName);
                controller = controllerInstance as ControllerBase;
            }
            else
            {
                controller = new EmptyController();
                requestContext.RouteData.Values["controller"] = emptyController;
            }

            var controllerContext = new ControllerContext(requestContext.HttpContext, requestContext.RouteData, controller);

            return controllerContext;
        }

        private class EmptyController : Controller { }

        public override void WriteTo(System.IO.TextWriter writer, object value)
        {
            // Encoded strings and IHtmlString values, such as MvcHtmlString returned by the Html
            // helpers, are written as they are. Anything else goes to the base method. This keeps
            // helper output from being encoded twice.
            if (writer == null) throw new ArgumentNullException("writer");

            if (value == null) return;

            var encodedString = value as global::RazorEngine.Text.IEncodedString;
            if (encodedString != null)
                writer.Write(encodedString);
            else
            {
                var htmlString = value as IHtmlString;

                if (htmlString != null) writer.Write(htmlString.ToHtmlString());
                else base.WriteTo(writer, value);
            }
        }
    }
}
