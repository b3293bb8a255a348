/*
 * Carries a view's status code, markup, view URL, script and stylesheet lists, and error detail.
 * Both lists start out empty.
 */
using System.Collections.Generic;

namespace domain.theme
{
    public class ResultView
    {
        public int      Code        = 0 ;
        public string   Html        = "";
        public string   UrlView     = "";
        public List<string>     Js          = new List<string>();
        public List<string>     Css         = new List<string>();
        public string   DetailError = "";
    }
}
