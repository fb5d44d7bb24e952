using System.Collections.Generic;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Atom.Web
{
    /// <summary>
    /// Class with utilities methods for manipulating
    /// HMTL documents (<see cref="WebPage"/>) and
    /// loose strings containing HTML.
    /// </summary>
    public static class HtmlUtilities
    {
        /// <summary>
        /// Returns the node itself, then its descendants depth-first in document order.
        /// </summary>
        internal static IEnumerable<HtmlNode> GetChildNodes(HtmlNode node)
        {
            var nodes = new List<HtmlNode> { node };

            if (node.HasChildNodes)
            {
                foreach (var childNode in node.ChildNodes)
                {
                    // Recursion depth follows the nesting depth, so very deeply nested HTML can
                    // exhaust the stack.
                    nodes.AddRange(GetChildNodes(childNode));
                }
            }

            return nodes;
        }

        /// <summary>
        /// Removes all HTML tags from an HTML string.
        /// </summary>
        /// <param name="html">The HTML string to remove tags from.</param>
        /// <returns>The string without tags.</returns>
        public static string RemoveTags(string html)
        {
            if (html == null)
            {
                return null;
            }

            // The lazy pattern removes each tag on its own; '.' also matches newlines, so a tag
            // split across lines is removed too.
            var removeTags = new Regex("<.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

            return removeTags.Replace(html, string.Empty);
        }
    }
}
