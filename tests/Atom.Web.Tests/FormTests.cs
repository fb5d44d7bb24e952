/*
 * Checks how a page read through HttpBrowser exposes its forms: resolved actions, method,
 * encoding, default queries, marking check boxes and radio buttons, submitting with a pressed
 * button, multipart uploads and rebuilt markup. The constructor writes one forms.html into the
 * shared server root. Each test opens that page in a new browser, then inspects a Form or submits
 * it and reads the echoed request from browser.Page.HtmlDecoded.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Xunit;

namespace Atom.Web.Tests
{
	[Collection("stub server")]
	public class FormTests
	{
		private readonly StubServer server;
		/// <summary>
		/// Relative actions resolve against this url, and a missing or empty action resolves to it.
		/// </summary>
		private readonly Uri formsUrl;

		public FormTests(StubServer server)
		{
			this.server = server;
			// The upload action is built absolute from the server url, while the other actions are
			// relative.
			formsUrl = server.Serve("forms.html", @"<html><body>
<form name=""login"" action=""/echo/login"" method=""POST"">
<input type=""text"" name=""user"" value=""bob"">
<input type=""password"" name=""pass"" value=""secret"">
<input type=""hidden"" name=""token"" value=""a&amp;b"">
<input name=""plain"" value=""p"">
<input type=""checkbox"" name=""remember"" value=""yes"">
<input type=""checkbox"" name=""news"">
<p><input type=""radio"" name=""color"" value=""red"" checked>
<input type=""radio"" name=""color"" value=""blue"">
<input type=""radio"" name=""color"" value=""green""></p>
<input type=""radio"" name=""size"" value=""s"">
<input type=""radio"" name=""size"" value=""m"" checked>
<input type=""image"" name=""map"" src=""map.png"">
<select name=""lang""><option value=""en"">English</option><option value=""fr"" selected>French</option></select>
<input type=""submit"" name=""go"" value=""Log in"">
<input type=""submit"" name=""stay"" value=""Stay"">
</form>
<form id=""search"" action=""echo/search"">
<input type=""text"" name=""q"" value=""atom"">
<input type=""submit"" name=""find"" value=""Find"">
</form>
<form name=""upload"" action=""" + server.Url("/echo/upload") + @""" method=""post"" enctype=""multipart/form-data"">
<input type=""text"" name=""title"">
<input type=""file"" name=""file"">
<input type=""submit"" name=""send"" value=""Upload"">
</form>
<form name=""bare"" method=""post""><input name=""z"" value=""1"">
<select name=""pick""><option>One</option><option selected> Two &amp; 3 </option></select>
<textarea name=""note"">a &amp; <b>b</b></textarea></form>
<form name=""next"" action=""echo/next?to=//x""></form>
<form name=""self"" action=""""></form>
</body></html>");
		}

		/// <summary>
		/// The browser stays on the page, so submitting one of its forms replaces browser.Page with
		/// the response.
		/// </summary>
		private WebPage Open(HttpBrowser browser)
		{
			browser.Navigate(formsUrl);
			return browser.Page;
		}

		/// <summary>
		/// Joins the pairs with &amp; in AllKeys order, with no url-encoding, giving each value of
		/// a repeated key its own pair: user=x and lang=fr give "user=x&amp;lang=fr".
		/// </summary>
		private static string Pairs(NameValueCollection query)
		{
			return string.Join("&", query.AllKeys.SelectMany(key => query.GetValues(key).Select(value => key + "=" + value)));
		}

		[Fact]
		public void FormsAreReadWithTheirAttributesAndFields()
		{
			var browser = new HttpBrowser();
			WebPage page = Open(browser);
			// Moving away shows that a WebPage taken earlier still holds its forms.
			browser.Navigate(server.Url("/echo/elsewhere"));

			Assert.Equal(6, page.Forms.Count);
			Assert.Same(page.Forms[0], page.Forms["login"]);
			Assert.Same(page.Forms[1], page.Forms["search"]);
			// An unknown name gives null and does not throw.
			Assert.Null(page.Forms["missing"]);

			Form login = page.Forms["login"], search = page.Forms["search"], upload = page.Forms["upload"], bare = page.Forms["bare"];
			Assert.Equal(server.Url("/echo/login"), login.Action);
			Assert.Equal(server.Url("/echo/search"), search.Action);
			Assert.Equal(server.Url("/echo/upload"), upload.Action);
			// The bare form has no action, and self has action="", yet both resolve to the page
			// url.
			Assert.Equal(formsUrl, bare.Action);
			// The query in the action stays, and //x inside it is not read as a host.
			Assert.Equal(server.Url("/echo/next?to=//x"), page.Forms["next"].Action);
			Assert.Equal(formsUrl, page.Forms["self"].Action);
			Assert.Equal(FormMethod.Post, login.Method);
			// A form without a method attribute is sent by GET.
			Assert.Equal(FormMethod.Get, search.Method);
			Assert.Equal(FormEncodingType.Multipart, upload.EncodingType);
			Assert.Equal(FormEncodingType.Application, login.EncodingType);
			Assert.Equal("search", search.Id);
			// Name is null for a form with only an id, and Forms["search"] still finds it by that
			// id.
			Assert.Null(search.Name);

			// Fields are listed in document order with entities decoded. Unchecked boxes and
			// unchecked radios are left out, while the checked radio of each group stays. The
			// image input gives map.x=0 and map.y=0, the select gives its selected option, and no
			// submit button is listed.
			Assert.Equal("user=bob&pass=secret&token=a&b&plain=p&color=red&size=m&map.x=0&map.y=0&lang=fr", Pairs(login.Query));
			Assert.Equal("q=atom", Pairs(search.Query));
			// The empty text field appears with an empty value, but the file input and the button
			// do not.
			Assert.Equal("title=", Pairs(upload.Query));
			// An option without a value uses its trimmed, decoded text. The textarea content is
			// decoded, and its <b> tag is kept as text.
			Assert.Equal("z=1&pick=Two & 3&note=a & <b>b</b>", Pairs(bare.Query));
		}

		[Fact]
		public void MarkedCheckBoxesAndRadioButtonsAreSent()
		{
			var browser = new HttpBrowser();
			Form login = Open(browser).Forms["login"];
			login.Query["user"] = "alice";

			// Check boxes are counted among the form's check boxes only, so 0 is remember and 1 is
			// news. Index 2 is out of range and returns false.
			Assert.True(login.MarkCheckBox(0));
			// The news box has no value attribute, and the echoed body shows it sent as news=on.
			Assert.True(login.MarkCheckBox("news"));
			Assert.False(login.MarkCheckBox(2));
			// The first number picks the radio group (0 is color) and the second picks the button
			// (1 is blue). Marking a button replaces the group's value in Query.
			Assert.True(login.MarkRadioButton(0, 1));
			Assert.Equal("blue", login.Query["color"]);
			Assert.True(login.MarkRadioButton("color", "green"));
			Assert.Equal("green", login.Query["color"]);
			Assert.True(login.MarkRadioButton("size", 0));
			Assert.Equal("s", login.Query["size"]);
			// Group 1 is size, and marking its already checked value m still returns true.
			Assert.True(login.MarkRadioButton(1, "m"));
			Assert.False(login.MarkRadioButton("missing", 0));
			login.Submit("go");

			// The body is url-encoded, so a&b becomes a%26b and spaces become +. Marked boxes and
			// radios come after the other fields, and the pressed button comes last.
			Assert.EndsWith("\nuser=alice&pass=secret&token=a%26b&plain=p&map.x=0&map.y=0&lang=fr&remember=yes&news=on&color=green&size=m&go=Log+in\n</pre></body></html>",
				browser.Page.HtmlDecoded);
		}

		[Fact]
		public void SubmitSendsThePressedButtonByTheFormsMethod()
		{
			var browser = new HttpBrowser();
			// Index 1 is the second submit button, stay, and the body ends with it alone.
			Open(browser).Forms["login"].Submit(1);
			Assert.Contains("POST\n/echo/login\n", browser.Page.HtmlDecoded);
			Assert.EndsWith("&lang=fr&stay=Stay\n</pre></body></html>", browser.Page.HtmlDecoded);

			// The page is opened again because the browser now shows the echo. The GET form puts
			// its fields and button into the query string.
			Open(browser).Forms["search"].Submit("find");
			Assert.Contains("GET\n/echo/search?q=atom&find=Find\n", browser.Page.HtmlDecoded);
		}

		[Fact]
		public void SubmitSendsMultipartFormsWithTheirFiles()
		{
			// The file sits under the fixture root, so Dispose deletes it with that root.
			string notes = Path.Combine(server.Root, "notes.txt");
			File.WriteAllText(notes, "my notes");
			var browser = new HttpBrowser();
			Form upload = Open(browser).Forms["upload"];
			upload.Query["title"] = "Notes";
			// For a multipart form, the value under a file input's name is a local path that gets
			// uploaded.
			upload.Query["file"] = notes;

			upload.Submit();

			string echo = browser.Page.HtmlDecoded;
			Assert.Contains("POST\n/echo/upload\nmultipart/form-data; boundary=", echo);
			Assert.Contains("name=\"title\"\r\n\r\nNotes\r\n", echo);
			Assert.Contains("name=\"send\"\r\n\r\nUpload\r\n", echo);
			// The file part carries only the bare file name and a Content-Type that fits .txt.
			Assert.Contains("name=\"file\"; filename=\"notes.txt\"\r\nContent-Type: text/plain\r\n\r\nmy notes\r\n", echo);
		}

		[Fact]
		public void ToStringRebuildsTheFormAndItsFields()
		{
			Form search = Open(new HttpBrowser()).Forms["search"];

			// Attributes are rebuilt as written, so the action stays the unresolved "echo/search".
			// Each element goes on its own line.
			Assert.Equal("<form id=\"search\" action=\"echo/search\">\n<input type=\"text\" name=\"q\" value=\"atom\">\n<input type=\"submit\" name=\"find\" value=\"Find\">\n</form>\n",
				search.ToString());
		}
	}
}
