/*
 * Round-trips LogicalUrlCoder through its Url and back, checking each field, the encoded query
 * values, independence from the current culture, the refusal of a foreign scheme and the
 * file-versus-directory decoding. Timestamps travel as seconds from the instant that
 * modificationDate=0 decodes to, as the last test shows.
 */
using System;
using System.Globalization;
using Xunit;

namespace LorraRex.Tests
{
    public class LogicalUrlCoderTests
    {
        [Fact]
        public void EncodesThenDecodesItsFields()
        {
            var coder = new LogicalUrlCoder
            {
                Identifier = "42",
                Hostname = "my-pc",
                ResourcePath = "/Docs/",
                FileSize = 1234,
                CreationDate = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                ImageSize = new CGSize(640, 480),
                ImageMode = LogicalUrlCoder.ImageModeType.AspectFill,
                Permission = (FilesystemPermission)7,
                ThumbnailRequest = true
            };

            var url = coder.Url;
            // The trailing slash of "/Docs/" does not appear in url.Path, yet the decoded coder
            // gets "/Docs/" back, as the asserts below show.
            Assert.Equal("/Docs", url.Path);
            // 6940 whole days times 86400 s is 599616000, plus 3 h 4 min 5 s (11045 s) gives
            // 599627045.
            Assert.Equal("599627045", url.Queries["creationDate"]);
            // Building Url a second time must yield the identical string.
            Assert.Equal(url.ToString(), coder.Url.ToString());

            var decoded = new LogicalUrlCoder(new Url(url.ToString()));
            Assert.Equal("42", decoded.Identifier);
            Assert.Equal("my-pc", decoded.Hostname);
            Assert.Equal("/Docs/", decoded.ResourcePath);
            Assert.True(decoded.IsDirectory);
            // Here the Windows form is the same path with each slash turned into a backslash.
            Assert.Equal("\\Docs\\", decoded.WindowsResourcePath);
            Assert.True(decoded.IsWindowsDirectory);
            Assert.Equal(1234, decoded.FileSize);
            Assert.Equal(coder.CreationDate, decoded.CreationDate);
            Assert.True(decoded.HasImageSize());
            Assert.Equal(480, decoded.ImageSize.Height);
            Assert.Equal(LogicalUrlCoder.ImageModeType.AspectFill, decoded.ImageMode);
            Assert.Equal((FilesystemPermission)7, decoded.Permission);
            Assert.True(decoded.ThumbnailRequest);
            // PushedItem was never set, so it decodes as false.
            Assert.False(decoded.PushedItem);
            Assert.Contains("resourcePath: /Docs/", decoded.ToString());
            Assert.Contains("permission: 7", decoded.ToString());

            // The root is the case where the trailing slash is the whole path; it must still come
            // back as "/".
            var root = new LogicalUrlCoder { Hostname = "my-pc", ResourcePath = "/", ThumbnailRequest = true };
            var decodedRoot = new LogicalUrlCoder(new Url(root.Url.ToString()));
            Assert.Equal("/", decodedRoot.ResourcePath);
            Assert.True(decodedRoot.ThumbnailRequest);
        }

        [Fact]
        public void TimestampsAndImageSizeDoNotDependOnTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so culture-sensitive formatting would
            // write "599627045,5" and "640,5"; the asserts require a dot.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var coder = new LogicalUrlCoder
                {
                    Hostname = "my-pc",
                    ResourcePath = "/a.png",
                    ModificationDate = new DateTime(2020, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc),
                    ImageSize = new CGSize(640.5f, 480)
                };

                var url = coder.Url;
                // The 500 ms of the timestamp show up as the fraction .5 of a second.
                Assert.Equal("599627045.5", url.Queries["modificationDate"]);
                // imageQuery joins width, height and a third field with '|'; the third is 0 with
                // ImageMode left unset.
                Assert.Equal("640.5|480|0", url.Queries["imageQuery"]);
                var decoded = new LogicalUrlCoder(new Url(url.ToString()));
                Assert.Equal(coder.ModificationDate, decoded.ModificationDate);
                Assert.Equal(640.5f, decoded.ImageSize.Width);
            }
            finally
            {
                // Restoring the culture in finally keeps later tests from running under de-DE even
                // when an assert fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UrlOfAnotherSchemeLeavesTheCoderEmpty()
        {
            // Only the pastedrive scheme is decoded: this http URL leaves every field at its
            // default although it carries an identifier query.
            var coder = new LogicalUrlCoder(new Url("http://my-pc/Docs/a.txt?identifier=42"));

            Assert.Null(coder.Hostname);
            Assert.Null(coder.Identifier);
            Assert.False(coder.IsDirectory);
            Assert.False(coder.HasImageSize());
        }

        [Fact]
        public void AFileIsNoDirectory()
        {
            // The path has no trailing slash and isDirectory=0, so neither directory flag is set;
            // modificationDate=0 decodes to the epoch itself.
            var coder = new LogicalUrlCoder(new Url("pastedrive://my-pc/Docs/a.txt?isDirectory=0&modificationDate=0"));

            Assert.Equal("/Docs/a.txt", coder.ResourcePath);
            Assert.False(coder.IsDirectory);
            Assert.False(coder.IsWindowsDirectory);
            Assert.Equal(new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc), coder.ModificationDate);
        }
    }
}
