/*
 * Checks that Url unescapes path and query values on parsing and escapes them again when rebuilt,
 * and that user info and fragment are dropped. A LogicalUrlCoder round trip must keep '&', '=',
 * '+' and spaces inside path values.
 */
using Xunit;

namespace LorraRex.Tests
{
    public class UrlTests
    {
        [Fact]
        public void ParsesAndBuildsBackEscaped()
        {
            var url = new Url("http://user@example.com:8080/a%20b/c?x=1&y=two%20words%26more#top");

            Assert.Equal("http", url.Scheme);
            Assert.Equal("example.com", url.Host);
            Assert.Equal(8080, url.Port);
            Assert.Equal("/a b/c", url.Path);
            Assert.Equal("two words&more", url.Queries["y"]);
            // Query keeps the escaped text, whereas Queries holds the unescaped values.
            Assert.Equal("x=1&y=two%20words%26more", url.Query);
            // The rebuilt string drops "user@" and "#top" but keeps the port and the original
            // escaping.
            Assert.Equal("http://example.com:8080/a%20b/c?x=1&y=two%20words%26more", url.ToString());
            Assert.Equal("/a b/c", new Url("http://example.com/a%20b/c#top").Path);
        }

        [Fact]
        public void QueryValuesWithAmpersandEqualsAndPlusSurviveParsing()
        {
            var coder = new LogicalUrlCoder
            {
                Hostname = "my-pc",
                ResourcePath = "/Docs/Tom & Jerry+1.txt",
                UpdatedResourcePath = "/Docs/a&b=c+d.txt"
            };
            var urlString = coder.Url.ToString();

            var decoded = new LogicalUrlCoder(new Url(urlString));

            Assert.Equal("/Docs/Tom & Jerry+1.txt", decoded.ResourcePath);
            // '+' must stay a plus and not become a space, and '&' or '=' must not split the query
            // value.
            Assert.Equal("/Docs/a&b=c+d.txt", decoded.UpdatedResourcePath);
            // Parsing and rebuilding the coder's own string gives it back unchanged.
            Assert.Equal(urlString, new Url(urlString).ToString());
        }
    }
}
