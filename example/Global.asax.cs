/*
 * Routes /{controller}/{action} with Home and Index as defaults, so / runs HomeController.Index.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace example
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Home", action = "Index" });
        }
    }
}
