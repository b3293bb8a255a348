using System.Web;

namespace global.helper
{
    public static class Utils
    {
        /// <summary>
        /// The path of a physical file relative to the application's physical root, with forward
        /// slashes and no leading slash, ready to be put after the application's URL.
        /// </summary>
        public static string GetUrlPath(string physicalPath)
        {
            string root = HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\');
            return physicalPath.Substring(root.Length).Replace('\\', '/').TrimStart('/');
        }
    }
}
