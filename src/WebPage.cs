using System.Web;
using HtmlAgilityPack;

namespace Atom.Web
{
    /// <summary>
    /// A loaded HTML page with its forms.
    /// </summary>
    public class WebPage
    {
        private readonly HtmlDocument document;
        private readonly FormCollection forms;
        private readonly string html;

        /// <summary>
        /// Parses the HTML once; forms are read from it right away and their target urls resolved
        /// against the given url.
        /// </summary>
        internal WebPage(string html, HttpBrowser browser, System.Uri url)
        {
            this.html = html;

            // Form reads its fields from the elements after the form tag, so the parser must
            // treat form as an empty element rather than as a container.
            HtmlNode.ElementsFlags["form"] = HtmlElementFlag.CanOverlap | HtmlElementFlag.Empty;
            document = new HtmlDocument();
            document.LoadHtml(html);

            forms = new FormCollection(document, browser, url);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return html;
        }

        /// <summary>
        /// Gets the forms.
        /// </summary>
        /// <value>The forms.</value>
        public FormCollection Forms
        {
            get { return forms; }
        }

        /// <summary>
        /// Gets the encoded HTML.
        /// </summary>
        /// <value>The encoded HTML.</value>
        public string Html
        {
            get { return html; }
        }

        /// <summary>
        /// Gets the decoded HTML.
        /// </summary>
        /// <value>The decoded HTML.</value>
        public string HtmlDecoded
        {
            // Decodes on every call; nothing is cached.
            get { return HttpUtility.HtmlDecode(html); }
        }
    }
}
