// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization), which NuGet does not
// serve here and Mono does not ship. domain.theme imports its namespace into every template, so
// this gives only that namespace; no bundling is done.
namespace System.Web.Optimization
{
    public static class BundleTable { }
}
