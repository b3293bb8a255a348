/*
 * Carries a layout build's status code, markup, theme, stylesheet and script URLs, and error
 * detail.
 */
namespace domain.theme
{
    public class ResultLayout
    {
        public int Code             = 0 ;
        public string Html          = "";
        public string UrlTheme      = "";
        public string UrlCss        = "";
        public string UrlJs         = "";
        public string DetailError   = "" ;
    }
}
