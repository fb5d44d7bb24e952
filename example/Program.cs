using System;
using Atom.Web;

namespace Atom.Web.Example
{
	/// <summary>
	/// Navigates to a page, lists its forms, fills in and submits the first one, and prints the answer.
	/// Usage: <c>dotnet run --project example -- URL [name=value ...]</c>
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var browser = new HttpBrowser();
			browser.Navigate(args[0]);

			foreach (Form form in browser.Page.Forms)
			{
				Console.WriteLine("Form " + (form.Name ?? form.Id) + ": " + form.Method + " " + form.Action);
				foreach (string key in form.Query.Keys)
				{
					Console.WriteLine("  " + key + "=" + form.Query[key]);
				}
			}

			Form first = browser.Page.Forms[0];
			for (int i = 1; i < args.Length; i++)
			{
				int equals = args[i].IndexOf('=');
				first.Query[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
			}
			first.Submit();
			Console.WriteLine(HtmlUtilities.RemoveTags(browser.Page.HtmlDecoded));
		}
	}
}
