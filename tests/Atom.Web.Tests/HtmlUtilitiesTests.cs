/*
 * Checks that RemoveTags strips tags, even across lines, and keeps the text.
 */
using Xunit;

namespace Atom.Web.Tests
{
	public class HtmlUtilitiesTests
	{
		[Fact]
		public void RemoveTagsStripsEveryTagIncludingOnesAcrossLines()
		{
			Assert.Equal("link bold", HtmlUtilities.RemoveTags("<a\nhref='x'>link</a> <b>bold</b>"));
		}
	}
}
