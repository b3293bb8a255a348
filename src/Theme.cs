/*
 * Builds HTML pages by combining layouts and views fetched as JSON from a remote theme service
 * with locally rendered ASP.NET MVC views, then runs the combined markup through RazorEngine.
 * Every public entry point reads the current HttpContext, route data and session, so it can run
 * only inside a request. The layout is fetched first, and HtmlAgilityPack adds its CSS and script
 * tags plus any extra files. The view body is then prefixed with a Razor Layout directive and
 * compiled against that layout. Before compilation, session values replace "@Session[\"key\"]"
 * placeholders as HTML-encoded text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Configuration;
using System.Web.UI;
using RazorEngine;
using RazorEngine.Templating;
using RazorEngine.Configuration;
using Newtonsoft.Json;
using HtmlAgilityPack;
using global.helper;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;

namespace domain.theme {
    /// <summary>
    /// Static helper with no fields of its own. Its state comes from HttpContext.Current,
    /// AppSettings and the global RazorEngine.Engine.Razor, which it replaces on each
    /// ConvertHtmlLayout call.
    /// </summary>
    public static class Theme {
        /// <summary>
        /// Controller with no actions, used only to give a ControllerContext a controller when the
        /// route names none.
        /// </summary>
        private class EmptyController : System.Web.Mvc.Controller {
            public EmptyController() {
            }
        }
        /// <summary>
        /// Picks the controller that the ControllerContext for view lookup is built around.
        /// </summary>
        private static System.Web.Mvc.ControllerBase GetControllerBase() {
            System.Web.Routing.RequestContext requestContext = System.Web.HttpContext.Current.Request.RequestContext;
            System.Web.Mvc.ControllerBase controllerBase;
            string emptyControllerName = "EmptyController";
            // A route controller name other than "EmptyController" is built through the registered
            // controller factory. The result is cast with "as", so a factory product that does not
            // derive from ControllerBase yields null.
            if (requestContext.RouteData.Values["controller"] != null && (string)requestContext.RouteData.Values["controller"] != emptyControllerName) {
                string controllerName = (string)requestContext.RouteData.Values["controller"];
                System.Web.Mvc.IController controller = System.Web.Mvc.ControllerBuilder.Current.GetControllerFactory().CreateController(requestContext, controllerName);
                controllerBase = controller as System.Web.Mvc.ControllerBase;
            } else {
                controllerBase = new Theme.EmptyController();
                // Writing the name back into the route values makes view engines search under
                // EmptyController. Any later call in the same request then takes this branch
                // again.
                requestContext.RouteData.Values["controller"] = emptyControllerName;
            }
            return controllerBase;
        }
        /// <summary>
        /// Builds a fresh ControllerContext from the current request's HttpContext and route data,
        /// so each call constructs a new controller.
        /// </summary>
        private static System.Web.Mvc.ControllerContext GetControllerContext() {
            System.Web.Routing.RequestContext requestContext = System.Web.HttpContext.Current.Request.RequestContext;
            System.Web.Mvc.ControllerBase controllerBase = GetControllerBase();
            System.Web.Mvc.ControllerContext controllerContext = new System.Web.Mvc.ControllerContext(requestContext.HttpContext, requestContext.RouteData, controllerBase);
            return controllerContext;
        }
        private static System.Web.Mvc.IView GetView(System.Web.Routing.RequestContext requestContext, System.Web.Mvc.ControllerContext controllerContext) {
            // A route DataToken named "Action" overrides the route's action value, so a route can
            // point at a view whose name differs from its action.
            if ((string)requestContext.RouteData.DataTokens["Action"] != null) {
                requestContext.RouteData.Values["action"] = (string)requestContext.RouteData.DataTokens["Action"];
            }
            string actionName = requestContext.RouteData.GetRequiredString("action");
            // Partial views are tried first. A full view, with no master name, is searched only
            // when no partial matches, and an exception is raised when both fail.
            System.Web.Mvc.ViewEngineResult viewEngineResult = System.Web.Mvc.ViewEngines.Engines.FindPartialView(controllerContext, actionName);
            if (viewEngineResult != null && viewEngineResult.View != null) {
                return viewEngineResult.View;
            } else {
                viewEngineResult = System.Web.Mvc.ViewEngines.Engines.FindView(controllerContext, actionName, null);
                if (viewEngineResult == null || viewEngineResult.View == null) {
                    throw new System.Exception("No PartialView assigned in route");
                }
                return viewEngineResult.View;
            }
        }
        /// <summary>
        /// Assembles what rendering needs: the controller context, the resolved view, fresh view
        /// data carrying the model, and empty temp data.
        /// </summary>
        private static System.Web.Mvc.ViewContext GetViewContext(dynamic viewData = null, dynamic model = null) {
            // Fails with InvalidOperationException outside a request instead of with a null
            // reference further down.
            if (System.Web.HttpContext.Current == null) throw new System.InvalidOperationException();
            System.Web.Routing.RequestContext requestContext = System.Web.HttpContext.Current.Request.RequestContext;
            System.Web.Mvc.ControllerContext controllerContext = GetControllerContext();
            System.Web.Mvc.IView view = GetView(requestContext, controllerContext);
            System.Web.Mvc.ViewDataDictionary viewDataDictionary = new System.Web.Mvc.ViewDataDictionary();
            System.Web.Mvc.TempDataDictionary tempDataDictionary = new System.Web.Mvc.TempDataDictionary();
            viewDataDictionary.Model = model;
            if (viewData != null) {
                // viewData is enumerated dynamically, so it must yield items with Key and Value,
                // such as a dictionary. A duplicate key makes Add throw.
                foreach (dynamic item in viewData) {
                    viewDataDictionary.Add(item.Key, item.Value);
                }
            }
            using (System.IO.StringWriter stringWriter = new System.IO.StringWriter()) {
                try {
                    using (System.Web.UI.HtmlTextWriter htmlTextWriter = new System.Web.UI.HtmlTextWriter(stringWriter)) {
                        System.Web.Mvc.ViewContext viewContext = new System.Web.Mvc.ViewContext(controllerContext, view, viewDataDictionary, tempDataDictionary, htmlTextWriter);
                        return viewContext;
                    }
                } catch {
                    System.Web.Mvc.ViewContext fallbackContext = new System.Web.Mvc.ViewContext(controllerContext, view, viewDataDictionary, tempDataDictionary, stringWriter);
                    return fallbackContext;
                }
            }
        }
        /// <summary>
        /// Renders the view chosen by the route into a string. Render writes into the local
        /// HtmlTextWriter, and the StringWriter beneath it is read back as the result.
        /// </summary>
        private static System.String GetViewToString(dynamic viewData = null, dynamic model = null) {
            using (System.IO.StringWriter stringWriter = new System.IO.StringWriter()) {
                using (System.Web.UI.HtmlTextWriter htmlTextWriter = new System.Web.UI.HtmlTextWriter(stringWriter)) {
                    System.Web.Mvc.ViewContext viewContext = GetViewContext(viewData, model);
                    viewContext.View.Render(viewContext, htmlTextWriter);
                    return stringWriter.GetStringBuilder().ToString();
                }
            }
        }
        /// <summary>
        /// Downloads a JSON document from the theme service and returns it as a dynamic Json.NET
        /// object whose properties the callers read by name.
        /// </summary>
        private static dynamic GetResourceFromService(System.String path, System.String domainReferer) {
            // Sets TLS 1.2 on the process-wide ServicePointManager, so it applies to every later
            // outgoing connection in the application, not just this one.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try {
                using (System.Net.WebClient webClient = new System.Net.WebClient()) {
                    // The Referer header carries the requesting site's host plus application path,
                    // as passed in by the callers.
                    webClient.Headers.Add("Referer", domainReferer);
                    string json = webClient.DownloadString(path);
                    dynamic result = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                    return result;
                }
            } catch (System.Exception ex) {
                // Any download or parse failure surfaces as a plain Exception carrying only the
                // message.
                throw new System.Exception(ex.Message);
            }
        }
        /// <summary>
        /// Copies viewData's Key/Value items into a new dictionary, or returns an empty one for
        /// null input. A duplicate key throws.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, dynamic> GetViewBag(dynamic viewData = null) {
            System.Collections.Generic.Dictionary<string, dynamic> result = new System.Collections.Generic.Dictionary<string, dynamic>();
            if (viewData != null) {
                foreach (dynamic item in viewData) {
                    result.Add(item.Key, item.Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Injects stylesheet links and script tags into an HTML string and returns the
        /// reserialized markup. A null list adds nothing.
        /// </summary>
        private static System.String SetResourcesExternal(System.String html, System.Collections.Generic.List<System.String> filesJs = null, System.Collections.Generic.List<System.String> filesCss = null) {
            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html);
            string host = System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
            string applicationPath = System.Web.HttpContext.Current.Request.ApplicationPath;
            if (filesCss != null) {
                foreach (string fileCss in filesCss) {
                    HtmlAgilityPack.HtmlNode link = document.CreateElement("link");
                    // An entry containing "@" is an external address, used as-is once every "@" is
                    // removed. For example, "@//cdn/site.css" becomes "//cdn/site.css".
                    string cssPath = fileCss.Replace("@", "");
                    string href = "";
                    if (fileCss.Contains("@")) {
                        href = cssPath;
                    } else {
                        // Other entries are application-relative paths. MapPath turns each into a
                        // disk path, Utils.GetUrlPath derives the URL part from it, and the file's
                        // last write time becomes the v query value.
                        string urlPath = global.helper.Utils.GetUrlPath(System.Web.HttpContext.Current.Server.MapPath(cssPath));
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(System.Web.HttpContext.Current.Server.MapPath(cssPath));
                        // The ddMMyyyyHHmmss stamp changes whenever the file is rewritten, so
                        // browsers fetch the new copy instead of a cached one.
                        href = string.Format("{0}{1}/{2}?v={3}", host, applicationPath, urlPath, fileInfo.LastWriteTime.ToString("ddMMyyyyHHmmss"));
                    }
                    link.Attributes.Add("href", href);
                    link.Attributes.Add("type", "text/css");
                    link.Attributes.Add("rel", "stylesheet");
                    // Stylesheets go at the end of head, or at the end of the document root when
                    // there is no head element.
                    if (document.DocumentNode.Descendants("head").Any()) {
                        document.DocumentNode.SelectSingleNode("//head").AppendChild(link);
                    } else {
                        document.DocumentNode.AppendChild(link);
                    }
                }
            }
            if (filesJs != null) {
                foreach (string fileJs in filesJs) {
                    HtmlAgilityPack.HtmlNode script = document.CreateElement("script");
                    script.Attributes.Add("type", "text/javascript");
                    string src = "";
                    string jsPath = fileJs.Replace("@", "");
                    if (fileJs.Contains("@")) {
                        src = jsPath;
                    } else {
                        string urlPath = global.helper.Utils.GetUrlPath(System.Web.HttpContext.Current.Server.MapPath(jsPath));
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(System.Web.HttpContext.Current.Server.MapPath(jsPath));
                        src = string.Format("{0}{1}/{2}?v={3}", host, applicationPath, urlPath, fileInfo.LastWriteTime.ToString("ddMMyyyyHHmmss"));
                    }
                    script.Attributes.Add("src", src);
                    // Scripts go at the end of body, after the page markup. Without a body they
                    // are appended to the document root.
                    if (document.DocumentNode.Descendants("body").Any()) {
                        document.DocumentNode.SelectSingleNode("//body").AppendChild(script);
                    } else {
                        document.DocumentNode.AppendChild(script);
                    }
                }
            }
            return document.DocumentNode.OuterHtml;
        }
        /// <summary>
        /// Fetches a layout from the theme service, substitutes placeholders, adds the theme's CSS
        /// and JS, and merges per-action dependency files from the view bag. It returns the HTML
        /// together with the service's code, details and URLs.
        /// </summary>
        private static ResultLayout GetLayoutFromService(System.String theme = "", System.String layout = "empty", System.Collections.Generic.Dictionary<string, dynamic> viewBag = null, System.Collections.Generic.List<System.String> filesJs = null, System.Collections.Generic.List<System.String> filesCss = null) {
            try {
                System.Web.Mvc.ControllerContext controllerContext = GetControllerContext();
                // The action name is lowercased because it is the key into the DepFilesJs and
                // DepFilesCss dictionaries below.
                string action = controllerContext.RouteData.Values["action"].ToString().ToLower();
                string host = System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
                string applicationPath = System.Web.HttpContext.Current.Request.ApplicationPath;
                string serviceTheme = System.Configuration.ConfigurationManager.AppSettings["serviceTheme"].ToString();
                if (theme == null) theme = string.Empty;
                // Theme precedence from lowest to highest: the argument, then the forceTheme app
                // setting, then a SESSION_FORCE_THEME session value.
                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("forceTheme")) {
                    theme = System.Configuration.ConfigurationManager.AppSettings["forceTheme"].ToString();
                }
                foreach (string key in controllerContext.HttpContext.Session) {
                    if (key == "SESSION_FORCE_THEME") {
                        theme = controllerContext.HttpContext.Session[key].ToString();
                        break;
                    }
                }
                // The service URL is serviceTheme/theme/layout. For example, setting "S", theme
                // "dark" and layout "empty" give "S/dark/empty", while an empty theme gives
                // "S//empty".
                dynamic resource = GetResourceFromService(string.Format("{0}/{1}/{2}", serviceTheme, theme, layout), host + applicationPath);
                string html = (string)resource.Html;
                string urlCss = (string)resource.UrlCss;
                string urlJs = (string)resource.UrlJs;
                string token = "";
                html = html.Replace("{{UrlTheme}}", string.Format("{0}", resource.UrlTheme));
                foreach (string sessionKey in controllerContext.HttpContext.Session) {
                    // Session placeholders become HTML-encoded values with "@" doubled, so the
                    // later Razor compilation outputs them as text instead of code.
                    html = html.Replace(string.Format("@Session[\"{0}\"]", sessionKey), System.Web.HttpUtility.HtmlEncode(string.Format("{0}", controllerContext.HttpContext.Session[sessionKey])).Replace("@", "@@"));
                    if (sessionKey == "SESSION_ID") {
                        // When the session holds SESSION_ID, its value is Base64-encoded from its
                        // UTF-8 bytes and becomes the token query string of the theme script URL.
                        token = "?token=" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(controllerContext.HttpContext.Session[sessionKey].ToString()));
                    }
                }
                HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
                document.LoadHtml(html);
                // The theme gets a leading slash only when non-empty, so "dark" appends "/dark" to
                // both resource URLs and an empty theme appends nothing.
                if (theme.Length != 0) theme = string.Format("/{0}", theme);
                HtmlAgilityPack.HtmlNode link = document.CreateElement("link");
                link.Attributes.Add("href", urlCss + theme);
                link.Attributes.Add("type", "text/css");
                link.Attributes.Add("rel", "stylesheet");
                // The link and script are added only when head and body exist. Unlike
                // SetResourcesExternal, there is no fallback to the document root.
                if (document.DocumentNode.Descendants("head").Any()) document.DocumentNode.SelectSingleNode("//head").AppendChild(link);
                HtmlAgilityPack.HtmlNode script = document.CreateElement("script");
                // For example, urlJs "J", theme "/dark", application path "/app" and a token give
                // "J/dark/app?token=...". Without SESSION_ID the token part is empty.
                script.Attributes.Add("src", urlJs + theme + applicationPath + token);
                script.Attributes.Add("type", "text/javascript");
                if (document.DocumentNode.Descendants("body").Any()) document.DocumentNode.SelectSingleNode("//body").AppendChild(script);
                if (viewBag != null) {
                    // DepFilesJs must be a Dictionary<string, object> mapping lowercase action
                    // names to List<string>. The current action's entry is appended to the
                    // caller's list, which is created if null.
                    if (viewBag.ContainsKey("DepFilesJs")) {
                        if (filesJs == null) filesJs = new System.Collections.Generic.List<string>();
                        System.Collections.Generic.Dictionary<string, object> depFilesJs = viewBag["DepFilesJs"] as System.Collections.Generic.Dictionary<string, object>;
                        if (depFilesJs.ContainsKey(action)) filesJs.AddRange(depFilesJs[action] as System.Collections.Generic.List<string>);
                    }
                    if (viewBag.ContainsKey("DepFilesCss")) {
                        if (filesCss == null) filesCss = new System.Collections.Generic.List<string>();
                        System.Collections.Generic.Dictionary<string, object> depFilesCss = viewBag["DepFilesCss"] as System.Collections.Generic.Dictionary<string, object>;
                        if (depFilesCss.ContainsKey(action)) filesCss.AddRange(depFilesCss[action] as System.Collections.Generic.List<string>);
                    }
                }
                html = document.DocumentNode.OuterHtml;
                // Extra files pass through SetResourcesExternal after the theme's own tags are
                // added, so they land after them in head and body.
                html = SetResourcesExternal(html, filesJs, filesCss);
                ResultLayout result = new ResultLayout() {Html = html, Code = (int)resource.Code, DetailError = (string)resource.Details, UrlTheme = (string)resource.UrlTheme, UrlCss = (string)resource.UrlCss, UrlJs = (string)resource.UrlJs};
                return result;
            } catch (System.Exception ex) {
                // Rethrows with the original exception kept as the inner exception.
                throw new System.Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Fetches a standalone view from the theme service at serviceTheme/view and returns its
        /// HTML together with the JS and CSS lists it declares.
        /// </summary>
        private static ResultView GetViewFromService(System.String view = "") {
            try {
                System.Web.Mvc.ControllerContext controllerContext = GetControllerContext();
                string host = System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
                string applicationPath = System.Web.HttpContext.Current.Request.ApplicationPath;
                string serviceTheme = System.Configuration.ConfigurationManager.AppSettings["serviceTheme"].ToString();
                dynamic resource = GetResourceFromService(string.Format("{0}/{1}", serviceTheme, view), host + applicationPath);
                string html = (string)resource.Html;
                // {{UrlView}} takes the service's UrlView value, the way {{UrlTheme}} does for
                // layouts.
                html = html.Replace("{{UrlView}}", string.Format("{0}", resource.UrlView));
                foreach (string key in controllerContext.HttpContext.Session) {
                    html = html.Replace(string.Format("@Session[\"{0}\"]", key), System.Web.HttpUtility.HtmlEncode(string.Format("{0}", controllerContext.HttpContext.Session[key])).Replace("@", "@@"));
                }
                System.Collections.Generic.List<string> js = new System.Collections.Generic.List<string>();
                // Js and Css are read as JSON arrays, and each element's Value supplies its
                // string.
                foreach (dynamic file in resource.Js) {
                    js.Add(file.Value);
                }
                System.Collections.Generic.List<string> css = new System.Collections.Generic.List<string>();
                foreach (dynamic file in resource.Css) {
                    css.Add(file.Value);
                }
                ResultView result = new ResultView() {Html = html, Js = js, Css = css, DetailError = (string)resource.Details, Code = (int)resource.Code};
                return result;
            } catch (System.Exception ex) {
                throw new System.Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Renders the route's MVC view with the given data and model, then replaces session
        /// placeholders with HTML-encoded values. Unlike the service paths, "@" in the values is
        /// not doubled here.
        /// </summary>
        public static System.String GetHtmlFromView(dynamic viewData = null, dynamic model = null) {
            try {
                string html = Theme.GetViewToString(viewData, model);
                System.Web.Mvc.ControllerContext controllerContext = GetControllerContext();
                foreach (string key in controllerContext.HttpContext.Session) {
                    html = html.Replace(string.Format("@Session[\"{0}\"]", key), System.Web.HttpUtility.HtmlEncode(string.Format("{0}", controllerContext.HttpContext.Session[key])));
                }
                return html;
            } catch (System.Exception ex) {
                throw new System.Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Combines a service layout with the locally rendered MVC view. The layout is fetched
        /// first, then the view is rendered with the view-bag dictionary as its view data.
        /// </summary>
        public static System.String GetViewLayoutTemplate(dynamic viewData = null, dynamic model = null, System.String theme = "", System.String layout = "empty", System.Collections.Generic.List<System.String> filesJs = null, System.Collections.Generic.List<System.String> filesCss = null) {
            dynamic viewBag = Theme.GetViewBag(viewData);
            ResultLayout layoutResult = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);
            string viewHtml = Theme.GetHtmlFromView(viewBag, model);
            // Every "@" in the rendered view is doubled, so Razor treats the whole view body as
            // literal text inside the layout.
            return Theme.ConvertHtmlLayout(viewHtml.Replace("@", "@@"), layoutResult.Html, viewBag);
        }
        /// <summary>
        /// Renders only the service layout: the view body is empty, so the layout's body section
        /// produces nothing.
        /// </summary>
        public static System.String GetLayoutTemplate(dynamic viewData = null, System.String theme = "", System.String layout = "empty", System.Collections.Generic.List<System.String> filesJs = null, System.Collections.Generic.List<System.String> filesCss = null) {
            System.Collections.Generic.Dictionary<string, dynamic> viewBag = (System.Collections.Generic.Dictionary<string, dynamic>)Theme.GetViewBag(viewData);
            ResultLayout layoutResult = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);
            return Theme.ConvertHtmlLayout("", layoutResult.Html, viewBag, true);
        }
        /// <summary>
        /// Combines a service layout with a service view. The view's own JS and CSS are injected
        /// after Razor rendering, so they follow the layout's resources.
        /// </summary>
        public static System.String GetLayoutTemplateWithView(dynamic viewData = null, System.String theme = "", System.String layout = "empty", System.String view = "", System.Collections.Generic.List<System.String> filesJs = null, System.Collections.Generic.List<System.String> filesCss = null) {
            System.Collections.Generic.Dictionary<string, dynamic> viewBag = (System.Collections.Generic.Dictionary<string, dynamic>)Theme.GetViewBag(viewData);
            ResultLayout layoutResult = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);
            ResultView viewResult = GetViewFromService(view);
            string html = Theme.ConvertHtmlLayout(viewResult.Html, layoutResult.Html, viewBag);
            return Theme.SetResourcesExternal(html, viewResult.Js, viewResult.Css);
        }
        /// <summary>
        /// Tells RazorEngine which assemblies compiled templates can reference.
        /// </summary>
        public class MyIReferenceResolver : RazorEngine.Compilation.ReferenceResolver.IReferenceResolver {
            public string FindLoaded(System.Collections.Generic.IEnumerable<string> refs, string find) {
                // Returns the first reference whose path ends with a directory separator plus the
                // given file name. First throws when none matches.
                return refs.First(r => r.EndsWith(Path.DirectorySeparatorChar + find));
            }
            public IEnumerable<RazorEngine.Compilation.ReferenceResolver.CompilerReference> GetReferences(TypeContext context, IEnumerable<RazorEngine.Compilation.ReferenceResolver.CompilerReference> includeAssemblies) {
                // Takes the assemblies the default resolver finds loaded in the current domain,
                // converted to file paths. It then adds this assembly, so templates can use
                // HtmlTemplateBase and other types from it.
                var loadedAssemblies = new UseCurrentAssembliesReferenceResolver().GetReferences(context, includeAssemblies).Select(a => a.GetFile()).ToArray();
                foreach (var assembly in loadedAssemblies) {
                    yield return RazorEngine.Compilation.ReferenceResolver.CompilerReference.From(assembly);
                }
                yield return RazorEngine.Compilation.ReferenceResolver.CompilerReference.From(typeof (domain.theme.Theme.MyIReferenceResolver).Assembly);
            }
        }
        /// <summary>
        /// Compiles and runs htmlView inside htmlLayout with RazorEngine and returns the output.
        /// The view bag reaches templates as a DynamicViewBag, and setModel becomes the model.
        /// </summary>
        public static System.String ConvertHtmlLayout(System.String htmlView, System.String htmlLayout, System.Collections.Generic.Dictionary<string, dynamic> viewBag = null, System.Boolean setNameSpaces = true, System.Type typeModel = null, System.Object setModel = null) {
            try {
                RazorEngine.Configuration.TemplateServiceConfiguration config = new RazorEngine.Configuration.TemplateServiceConfiguration();
                // Reading a view-bag or model member that does not exist does not throw during
                // rendering.
                config.AllowMissingPropertiesOnDynamic = true;
                config.Language = Language.CSharp;
                config.EncodedStringFactory = new RazorEngine.Text.RawStringFactory();
                // Because it is assigned last, the HTML-encoding factory is the one in effect, so
                // values written by @ expressions are HTML-encoded.
                config.EncodedStringFactory = new RazorEngine.Text.HtmlEncodedStringFactory();
                config.ReferenceResolver = new domain.theme.Theme.MyIReferenceResolver();
                config.DisableTempFileLocking = true;
                config.CachingProvider = new RazorEngine.Templating.DefaultCachingProvider(t => {
                });
                // With setNameSpaces, templates derive from HtmlTemplateBase<> and the MVC
                // namespaces are imported, so templates can use those types unqualified.
                if (setNameSpaces) {
                    config.BaseTemplateType = typeof (domain.theme.HtmlTemplateBase<>);
                    config.Namespaces.Add("System.Web");
                    config.Namespaces.Add("System.Web.Mvc");
                    config.Namespaces.Add("System.Web.Mvc.Ajax");
                    config.Namespaces.Add("System.Web.Mvc.Html");
                    config.Namespaces.Add("System.Web.WebPages");
                    config.Namespaces.Add("System.Web.Optimization");
                    config.Namespaces.Add("System.Web.Routing");
                }
                config.Debug = false;
                // A new service is created on every call and also stored in the global
                // Engine.Razor, so other code that uses Engine.Razor sees this configuration
                // afterwards.
                RazorEngine.Templating.IRazorEngineService service = RazorEngine.Templating.RazorEngineService.Create(config);
                RazorEngine.Engine.Razor = service;
                // The Layout directive makes Razor render "_layout" with this template's output as
                // its body. Both template names are fixed within each new service.
                string viewTemplate = "@{Layout = \"_layout\";}" + htmlView;
                service.AddTemplate("_layout", htmlLayout);
                service.AddTemplate("index", viewTemplate);
                // Compiled with no model type, so the model is treated as dynamic.
                service.Compile("index", null);
                string result = service.Run("index", null, setModel, new DynamicViewBag(viewBag));
                return result;
            } catch (System.Exception ex) {
                throw new System.Exception(ex.Message, ex);
            }
        }
    }
}
