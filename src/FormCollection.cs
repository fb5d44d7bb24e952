using System;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace Atom.Web
{
    /// <summary>
    /// A <see cref="System.Collections.ObjectModel.ReadOnlyCollection{Form}"/>
    /// that contains all the <see cref="Form"/>'s from a
    /// <see cref="WebPage"/>.
    /// </summary>
    public class FormCollection : System.Collections.ObjectModel.ReadOnlyCollection<Form>
    {
        /// <summary>
        /// Every form node found in the document becomes a Form bound to the same browser and page
        /// url, in document order, so an index here matches the order of the forms in the HTML.
        /// </summary>
        internal FormCollection(HtmlDocument document, HttpBrowser browser, Uri url) : base(new List<Form>())
        {
            // Filter the form nodes out.
            var nodes = document.DocumentNode.SelectNodes("//form");

            // SelectNodes returns null rather than an empty list when nothing matches, so a page
            // without forms leaves the collection empty.
            if (nodes != null)
            {
                // Add each form node as a new form.
                foreach (var node in nodes)
                {
                    Items.Add(new Form(node, browser, url));
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="Form"/> within this FormCollection that
        /// has the specified name or id.
        /// </summary>
        /// <param name="index">The id or name of the form to get.</param>
        /// <returns>The form with the specified name or id.</returns>
        public Form this[string index]
        {
            get
            {
                // The first form whose id or name equals the index wins, so with duplicate names
                // later forms are only reachable by position.
                foreach (var form in this)
                {
                    if (form.Id == index || form.Name == index)
                    {
                        return form;
                    }
                }

                // An unknown name gives null rather than an exception.
                return null;
            }
        }
    }
}
