using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using HtmlAgilityPack;

namespace Atom.Web
{
	/// <summary>
	/// HTML Forms are represented by an instance of the Form class.
	/// </summary>
	public class Form
	{
		private readonly HttpBrowser browser;
		private readonly IEnumerable<HtmlNode> childNodes;
		private readonly HtmlNode node;
		private readonly NameValueCollection query;
		private readonly Uri url;

		/// <exclude/>
		internal Form(HtmlNode node, HttpBrowser browser, Uri url)
		{
			this.node = node;
			this.url = url;
			this.browser = browser;

			// The form's fields are taken from the elements that follow the form node rather than
			// from its children, up to the next form tag.
			HtmlNodeCollection siblings = node.SelectNodes("following-sibling::*");
			childNodes = siblings == null
							 ? new List<HtmlNode>()
							 : siblings.Aggregate(new List<HtmlNode>(), (nodes, n) =>
							                                             	{
							                                             		nodes.AddRange(HtmlUtilities.GetChildNodes(n));
							                                             		return nodes;
							                                             	}).TakeWhile(n => n.Name != "form").ToList();
			// The query is built once here; the Mark methods update its checkbox and radio entries.
			query = CreateQuery();
		}

		/// <summary>
		/// Gets the URL presented in the action attribute.
		/// </summary>
		/// <value>The URL as a Uri.</value>
		public Uri Action
		{
			get
			{
				try
				{
					if (node.Attributes["action"] != null)
					{
						// The action attribute is HTML-decoded so that entities such as &amp; in a
						// query string become literal characters before the Uri is built.
						string action = HttpUtility.HtmlDecode(node.Attributes["action"].Value);
						// An action containing "//" before its query string or fragment is treated as
						// absolute, so a query value like "?next=//x" stays relative.
						if (action.Split('?', '#')[0].Contains("//"))
						{
							return new Uri(action);
						}
						if (action.StartsWith("/"))
						{
							return new Uri(url.Scheme + "://" + url.Authority + action);
						}
						// A relative action is resolved against the page url, so "go" on /a/b.html
						// becomes /a/go, and an empty action or one of only "?q" keeps the page.
						return new Uri(url, action);
					}
					// When there is no action attribute, the form submits to the URL it was read from.
					return url;
				}
				catch (UriFormatException)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Returns the encoding used for the POST request, either "application/x-www-form-urlencoded" or "multipart/form-data".
		/// </summary>
		/// <value>The encoding as a FormEncodingType.</value>
		public FormEncodingType EncodingType
		{
			get
			{
				// Only an exact, case-insensitive "multipart/form-data" selects multipart. Every
				// other value, or no value, falls back to url-encoded.
				if (node.Attributes["enctype"] != null && node.Attributes["enctype"].Value.Equals("multipart/form-data", StringComparison.InvariantCultureIgnoreCase))
				{
					return FormEncodingType.Multipart;
				}
				return FormEncodingType.Application;
			}
		}

		/// <summary>
		/// Gets the id of the form as presented in the id attribute. Null if id is not present.
		/// </summary>
		/// <value>The id as a String.</value>
		public string Id
		{
			get { return node.Attributes["id"] != null ? node.Attributes["id"].Value : null; }
		}

		/// <summary>
		/// Returns the method used to submit the data for the form (GET or POST)
		/// </summary>
		/// <value>The method as a FormMethod.</value>
		public FormMethod Method
		{
			get
			{
				// Only "post" in any case selects POST. A missing or unknown method means GET.
				if (node.Attributes["method"] != null &&
					node.Attributes["method"].Value.Equals("post", StringComparison.InvariantCultureIgnoreCase))
				{
					return FormMethod.Post;
				}
				return FormMethod.Get;
			}
		}

		/// <summary>
		/// Gets the name of the form as presented in the name attribute. Null if name is not present.
		/// </summary>
		/// <value>The name as a String.</value>
		public string Name
		{
			get { return node.Attributes["name"] != null ? node.Attributes["name"].Value : null; }
		}

		/// <summary>
		/// A collection of key, value pairs that will be sent via the request.
		/// </summary>
		/// <value>The query to be sent for the form as a NameValueCollection.</value>
		public NameValueCollection Query
		{
			get { return query; }
		}

		#region Methods

		/// <exclude/>
		private NameValueCollection CreateQuery()
		{
			var q = new NameValueCollection();

			// Inputs without a name, or with an empty name, are skipped. Submit and file inputs
			// are left out here: submit inputs are added by Submit, and file inputs are filled in
			// by the caller.
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name == "input")
				{
					HtmlAttribute type = child.Attributes["type"];
					HtmlAttribute valueAttribute = child.Attributes["value"];
					HtmlAttribute nameAttribute = child.Attributes["name"];
					string value = string.Empty;
					if (valueAttribute != null)
					{
						value = HttpUtility.HtmlDecode(valueAttribute.Value);
					}

					if (nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value))
					{
						// This writes the decoded name back into the node. Later lookups by name
						// in this form therefore compare against the decoded name.
						nameAttribute.Value = HttpUtility.HtmlDecode(nameAttribute.Value);

						if (type != null)
						{
							if (type.Value == "text" || type.Value == "password" || type.Value == "hidden")
							{
								q.Add(nameAttribute.Value, value);
							}
							else if (type.Value == "checkbox" || type.Value == "radio")
							{
								// Only checked boxes and radios are sent. A checked one with no
								// value attribute sends "on".
								var checkedAttribute = child.Attributes["checked"];
								if (checkedAttribute != null && valueAttribute != null)
								{
									q.Add(nameAttribute.Value, value);
								}
								else if (checkedAttribute != null)
								{
									q.Add(nameAttribute.Value, "on");
								}
							}
							else if (type.Value == "image")
							{
								// An image input is sent as a click at 0,0, matching the name.x
								// and name.y pairs browsers send.
								q.Add(nameAttribute.Value + ".x", "0");
								q.Add(nameAttribute.Value + ".y", "0");
							}
						}
						else
						{
							// An input with no type attribute is treated as a text input.
							q.Add(nameAttribute.Value, value);
						}
					}
				}
				else if (child.Name == "select")
				{
					HtmlAttribute nameAttribute = child.Attributes["name"];
					if (nameAttribute == null)
					{
						continue;
					}
					// The option that carries the selected attribute is used, and its text when it has
					// no value attribute. Otherwise the first option with a value is used, and a select
					// with no such option sends an empty value.
					HtmlNode selectedOptionNode =
						child.SelectSingleNode("child::option[@selected]");
					if (selectedOptionNode == null)
					{
						selectedOptionNode = child.SelectSingleNode("child::option[@value]");
					}
					if (selectedOptionNode == null)
					{
						q.Add(HttpUtility.HtmlDecode(nameAttribute.Value), string.Empty);
					}
					else
						q.Add(HttpUtility.HtmlDecode(nameAttribute.Value),
							 HttpUtility.HtmlDecode(selectedOptionNode.Attributes["value"] != null ? selectedOptionNode.Attributes["value"].Value : selectedOptionNode.InnerText.Trim()));
				}
				else if (child.Name == "textarea")
				{
					// A named textarea sends its text.
					HtmlAttribute nameAttribute = child.Attributes["name"];
					if (nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value))
					{
						q.Add(HttpUtility.HtmlDecode(nameAttribute.Value), HttpUtility.HtmlDecode(child.InnerText));
					}
				}
			}

			return q;
		}

		/// <exclude/>
		private void UpdateQuery()
		{
			// Checkbox and radio entries are read again from the nodes; the caller's other entries
			// stay.
			NameValueCollection marked = CreateQuery();
			var names = new List<string>();
			foreach (HtmlNode child in childNodes)
			{
				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute name = child.Attributes["name"];
				if (child.Name == "input" && type != null && name != null && (type.Value == "checkbox" || type.Value == "radio") && !names.Contains(name.Value))
				{
					names.Add(name.Value);
					query.Remove(name.Value);
				}
			}
			foreach (string name in names)
			{
				foreach (string value in marked.GetValues(name) ?? new string[0])
				{
					query.Add(name, value);
				}
			}
		}

		/// <summary>
		/// Sets the specified checkbox to be checked.
		/// </summary>
		/// <param name="checkBoxPosition">The number of the checkbox to be checked, zero indexed.</param>
		/// <returns>Returns true if the checkbox was found, false otherwise.</returns>
		public bool MarkCheckBox(int checkBoxPosition)
		{
			// Counts only checkbox inputs, so the position is the index among checkboxes, not
			// among all inputs.
			var i = 0;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name == "input")
				{
					HtmlAttribute type = child.Attributes["type"];
					if (type != null && type.Value == "checkbox")
					{
						if (i == checkBoxPosition)
						{
							child.SetAttributeValue("checked", "checked");
							UpdateQuery();
							return true;
						}
						if (i > checkBoxPosition)
						{
							break;
						}
						i++;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets the specified checkbox to be checked.
		/// </summary>
		/// <param name="checkBoxName">The name attribute of the checkbox to be checked, case sensitive.</param>
		/// <returns>Returns true if the checkbox was found, false otherwise.</returns>
		public bool MarkCheckBox(string checkBoxName)
		{
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name == "input")
				{
					HtmlAttribute type = child.Attributes["type"];
					HtmlAttribute name = child.Attributes["name"];
					if (type != null && type.Value == "checkbox" && name != null && name.Value == checkBoxName)
					{
						child.SetAttributeValue("checked", "checked");
						UpdateQuery();
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets the specified radio button to be checked.
		/// </summary>
		/// <param name="radioButtonGroupPosition">The radio button group index, zero indexed.</param>
		/// <param name="radioButtonPosition">The radio button inside the group to select, zero indexed.</param>
		/// <returns>Returns true if a radio button was checked, false otherwise.</returns>
		public bool MarkRadioButton(int radioButtonGroupPosition, int radioButtonPosition)
		{
			// Starts at -1 so the first radio name seen becomes group 0. A group is a run of
			// consecutive radios sharing a name. A name that appears again after another group
			// counts as a new group.
			var groupCounter = -1;
			var buttonCounter = 0;
			string currentName = null;

			var marked = false;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute name = child.Attributes["name"];

				if (name == null || type == null || type.Value != "radio")
				{
					continue;
				}

				if (currentName != name.Value)
				{
					groupCounter++;
					currentName = name.Value;
				}

				if (groupCounter == radioButtonGroupPosition)
				{
					// Every radio in the target group is cleared first, so at most one stays
					// checked. An out-of-range position leaves the whole group unchecked.
					child.Attributes.Remove("checked");
					if (buttonCounter == radioButtonPosition)
					{
						child.SetAttributeValue("checked", "checked");
						marked = true;
					}
					buttonCounter++;
				}
				else if (groupCounter > radioButtonGroupPosition)
				{
					break;
				}
			}

			UpdateQuery();
			return marked;
		}

		/// <summary>
		/// Sets the specified radio button to be checked.
		/// </summary>
		/// <param name="radioButtonGroupPosition">The radio button group index, zero indexed.</param>
		/// <param name="radioButtonValue">The value attribute of the radio button in the group to be check, case sensitive.</param>
		/// <returns>Returns true if a radio button was checked, false otherwise.</returns>
		public bool MarkRadioButton(int radioButtonGroupPosition, string radioButtonValue)
		{
			var groupCounter = -1;
			string currentName = null;

			var marked = false;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute name = child.Attributes["name"];
				HtmlAttribute valueAttribute = child.Attributes["value"];

				// Unlike the position overload, this one matches the type "radio" without regard
				// to case.
				if (type == null || name == null ||
					!type.Value.Equals("radio", StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				if (currentName != name.Value)
				{
					groupCounter++;
					currentName = name.Value;
				}

				if (groupCounter == radioButtonGroupPosition)
				{
					child.Attributes.Remove("checked");
					// A null value selects the radio buttons that have no value attribute.
					if ((valueAttribute == null && radioButtonValue == null) ||
						(valueAttribute != null && valueAttribute.Value == radioButtonValue))
					{
						child.SetAttributeValue("checked", "checked");
						marked = true;
					}
				}
				else if (groupCounter > radioButtonGroupPosition)
				{
					break;
				}
			}

			UpdateQuery();
			return marked;
		}

		/// <summary>
		/// Sets the specified radio button to be checked.
		/// </summary>
		/// <param name="radioButtonName">The name of the radio button group, case sensitive.</param>
		/// <param name="radioButtonPosition">The radio button inside the group to be check, zero indexed.</param>
		/// <returns>Returns true if a radio button was checked, false otherwise.</returns>
		public bool MarkRadioButton(string radioButtonName, int radioButtonPosition)
		{
			var buttonCounter = 0;
			var marked = false;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute name = child.Attributes["name"];

				if (name == null || type == null || type.Value != "radio" || name.Value != radioButtonName)
				{
					continue;
				}

				// All radios with this name are cleared wherever they appear, not just within one
				// consecutive run.
				child.Attributes.Remove("checked");
				if (buttonCounter == radioButtonPosition)
				{
					child.SetAttributeValue("checked", "checked");
					marked = true;
				}
				buttonCounter++;
			}

			UpdateQuery();
			return marked;
		}

		/// <summary>
		/// Sets the specified radio button to be checked.
		/// </summary>
		/// <param name="radioButtonName">The name of the radio button group, case sensitive.</param>
		/// <param name="radioButtonValue">The value attribute of the radio button in the group to be check, case sensitive.</param>
		/// <returns>Returns true if a radio button was checked, false otherwise.</returns>
		public bool MarkRadioButton(string radioButtonName, string radioButtonValue)
		{
			var marked = false;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute name = child.Attributes["name"];
				HtmlAttribute valueAttribute = child.Attributes["value"];

				if (name == null || type == null || type.Value != "radio" || name.Value != radioButtonName)
				{
					continue;
				}

				child.Attributes.Remove("checked");
				if ((valueAttribute == null && radioButtonValue == null) ||
					(valueAttribute != null && valueAttribute.Value == radioButtonValue))
				{
					child.SetAttributeValue("checked", "checked");
					marked = true;
				}
			}

			UpdateQuery();
			return marked;
		}

		/// <summary>
		/// Submits the first button in the form.
		/// </summary>
		public void Submit()
		{
			Submit(0);
		}

		/// <summary>
		/// Submits the specified button in the form.
		/// </summary>
		/// <param name="buttonPosition">The zero indexed position of the button to press.</param>
		public void Submit(int buttonPosition)
		{
			var counter = 0;
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute valueAttribute = child.Attributes["value"];
				HtmlAttribute name = child.Attributes["name"];
				string value = string.Empty;
				if (valueAttribute != null)
				{
					value = valueAttribute.Value;
				}

				// Only named submit inputs count toward the position. When no button matches, the
				// form is still submitted without a button entry.
				if (type == null || name == null || string.IsNullOrEmpty(name.Value) || type.Value != "submit")
				{
					continue;
				}

				if (buttonPosition == counter)
				{
					if (string.IsNullOrEmpty(value))
					{
						// A named button with no value is sent with the value "Submit".
						value = "Submit";
					}
					// Query is shared, so submitting the same Form twice adds the button pair a
					// second time.
					query.Add(HttpUtility.HtmlDecode(name.Value), HttpUtility.HtmlDecode(value));
					break;
				}

				counter++;
			}
			SubmitToBrowser();
		}

		/// <summary>
		/// Submits the specified button in the form.
		/// </summary>
		/// <param name="buttonName">The name attribute of the button to press, case sensitive.</param>
		public void Submit(string buttonName)
		{
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name != "input")
				{
					continue;
				}

				HtmlAttribute type = child.Attributes["type"];
				HtmlAttribute valueAttribute = child.Attributes["value"];
				HtmlAttribute name = child.Attributes["name"];
				string value = string.Empty;
				if (valueAttribute != null)
				{
					value = valueAttribute.Value;
				}

				// The button is matched by its name attribute; only the first match is added.
				if (type == null || name == null || string.IsNullOrEmpty(name.Value) || type.Value != "submit" ||
					name.Value != buttonName)
				{
					continue;
				}

				if (string.IsNullOrEmpty(value))
				{
					value = "Submit";
				}
				query.Add(HttpUtility.HtmlDecode(name.Value), HttpUtility.HtmlDecode(value));
				break;
			}
			SubmitToBrowser();
		}

		/// <exclude/>
		private void SubmitToBrowser()
		{
			// For multipart forms, a query entry whose name belongs to a file input is taken as a
			// file path. It moves from the fields into the file list, so it is not also sent as
			// text.
			if (EncodingType == FormEncodingType.Multipart)
			{
				var files = new List<FormFile>();
				foreach (HtmlNode child in childNodes)
				{
					if (child.Name != "input")
					{
						continue;
					}

					HtmlAttribute type = child.Attributes["type"];
					HtmlAttribute valueAttribute = child.Attributes["value"];
					HtmlAttribute nameAttribute = child.Attributes["name"];

					if (type == null || nameAttribute == null || string.IsNullOrEmpty(nameAttribute.Value) ||
						type.Value != "file" || query[nameAttribute.Value] == null)
					{
						continue;
					}

					files.Add(new FormFile(nameAttribute.Value, query[nameAttribute.Value]));
					query.Remove(nameAttribute.Value);
				}
				browser.MultipartPost(Action, query, files);
			}
			else
			{
				browser.Navigate(Action, query, Method);
			}
		}

		/// <summary>
		/// Rebuilds markup from the form tag and the field elements that follow it, then closes the
		/// form tag. Elements that are not fields are omitted.
		/// </summary>
		public override string ToString()
		{
			var outerHtml = new StringBuilder();
			outerHtml.AppendLine(node.OuterHtml);
			foreach (HtmlNode child in childNodes)
			{
				if (child.Name == "input" || child.Name == "button" || child.Name == "select" ||
					child.Name == "textarea")
				{
					outerHtml.AppendLine(child.OuterHtml);
				}
			}
			outerHtml.AppendLine("</form>");
			return outerHtml.ToString();
		}

		#endregion
	}
}
