/*
 * Converts between a typed description of a resource request and a Url with the pastedrive scheme,
 * carrying a host, a resource path and a set of query parameters. The Url-taking constructor reads
 * each known query key into a property, and the Url getter writes the properties back as queries,
 * so both directions must agree on keys and encodings. Directory status travels as an isDirectory
 * flag instead of a trailing slash: the getter strips the slash and sets the flag, and the
 * constructor restores the slash from it. Parse and build failures are logged and leave a partly
 * filled object or Url instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace LorraRex
{
    public class LogicalUrlCoder
    {
        public string Identifier { get; set; }
        public string ResourcePath { get; set; }
        /// <summary>
        /// Derived on every read from ResourcePath through the ToWindowsPath extension; it is not
        /// stored, so it follows later changes to ResourcePath.
        /// </summary>
        public string WindowsResourcePath => ResourcePath.ToWindowsPath();
        public string Hostname { get; set; }
        public string SessionId { get; set; }
        public string UpdatedResourcePath { get; set; }
        /// <summary>
        /// Zero doubles as absent: the Url getter omits filesize, offset and length unless they are
        /// positive.
        /// </summary>
        public long FileSize { get; set; } = 0;
        public long Offset { get; set; } = 0;
        public long Length { get; set; } = 0;
        /// <summary>
        /// A default DateTime has zero ticks, which the Url getter treats as no date and leaves
        /// out.
        /// </summary>
        public DateTime CreationDate { get; set; } = new DateTime();
        public DateTime ModificationDate { get; set; } = new DateTime();
        public CGSize ImageSize { get; set; }
        public FilesystemPermission Permission { get; set; }
        public ImageModeType ImageMode { get; set; }
        public bool ThumbnailRequest { get; set; } = false;
        public bool ExchangeRequest { get; set; } = false;
        public bool PushedItem { get; set; } = false;

        /// <summary>
        /// A resource is a directory exactly when its path ends with a slash; null or empty paths
        /// count as files.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(ResourcePath))
                    return false;

                return ResourcePath.EndsWith("/");
            }
        }
        public bool IsWindowsDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(WindowsResourcePath))
                    return false;

                return WindowsResourcePath.EndsWith("\\");
            }
        }

        /// <summary>
        /// The Url constructor rejects any url whose Scheme differs from this value, compared
        /// case-sensitively.
        /// </summary>
        public const string SCHEME = "pastedrive";
        protected const string IS_DIRECTORY_KEY = "isDirectory";
        protected const string IDENTIFIER_KEY = "identifier";
        protected const string RESOURCE_PATH_KEY = "resourcePath";
        protected const string HOSTNAME_KEY = "hostname";
        protected const string SESSION_ID_KEY = "sessionID";
        protected const string IMAGE_QUERY_KEY = "imageQuery";
        protected const string FILESIZE_KEY = "filesize";
        protected const string OFFSET_KEY = "offset";
        protected const string LENGTH_KEY = "length";
        protected const string PERMISSION_KEY = "permission";
        protected const string CREATION_DATE_KEY = "creationDate";
        protected const string MODIFICATION_DATE_KEY = "modificationDate";
        protected const string THUMBNAIL_REQUEST_KEY = "requestThumbnail";
        protected const string EXCHANGE_REQUEST_KEY = "requestExchange";
        protected const string PUSHED_ITEM_KEY = "pushedItem";
        protected const string UPDATED_RESOURCE_PATH_KEY = "updatedResourcePath";

        private static NLog.Logger logger = NLog.LogManager.GetLogger(nameof(LogicalUrlCoder));

        public enum ImageModeType
        {
            AspectFit,
            AspectFill
        }

        public LogicalUrlCoder() { }

        /// <summary>
        /// On a null url or a foreign scheme it logs and returns with every property at its
        /// default, so a rejected url looks like an empty one except in the log.
        /// </summary>
        public LogicalUrlCoder(Url url)
        {
            if (url == null)
            {
                logger.Warn("Problem creating {0} due to url is null", ClassName());
                return;
            }

            if (!SCHEME.Equals(url.Scheme))
            {
                logger.Warn("Problem creating {0} due to invalid scheme: expected={1} found={2}", ClassName(), SCHEME, url.Scheme);
                return;
            }

            Hostname = url.Host;
            ResourcePath = url.Path;
            if (url.Queries != null)
            {
                try
                {
                    var queries = url.Queries;
                    // Enumerating a NameValueCollection yields its keys, so item is a key and
                    // queries[key] its value; a key repeated in the query gives comma-joined
                    // values, which make the numeric conversions below throw.
                    foreach (var item in queries)
                    {
                        var key = item.ToString();
                        if (key.Equals(IS_DIRECTORY_KEY))
                        {
                            // Any nonzero integer means true. The slash is appended only when
                            // missing and not for the root, so "/docs" with isDirectory=1 becomes
                            // "/docs/", and a null path with the flag becomes "/".
                            bool directory = Convert.ToInt32(queries[key]) != 0;
                            if (!"/".Equals(ResourcePath) && directory && ResourcePath?.EndsWith("/") != true)
                            {
                                ResourcePath += "/";
                            }
                        }
                        else if (key.Equals(IDENTIFIER_KEY))
                        {
                            Identifier = queries[key];
                        }
                        else if (key.Equals(SESSION_ID_KEY))
                        {
                            SessionId = queries[key];
                        }
                        else if (key.Equals(IMAGE_QUERY_KEY))
                        {
                            // The value is width|height|mode, e.g. "320|240|1" gives a 320 by 240
                            // size in AspectFill mode; sizes are parsed in invariant culture so a
                            // dot is the decimal separator, and any other token count is ignored.
                            var tokens = queries[key].Split('|');
                            if (tokens.Count() == 3)
                            {
                                double width = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                                double height = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                                ImageSize = new CGSize((float)width, (float)height);
                                // The number is cast without a range check, so a value outside the
                                // enum is kept as is.
                                ImageMode = (ImageModeType)Convert.ToUInt32(tokens[2]);
                            }
                        }
                        else if (key.Equals(FILESIZE_KEY))
                        {
                            FileSize = Convert.ToInt64(queries[key]);
                        }
                        else if (key.Equals(OFFSET_KEY))
                        {
                            Offset = Convert.ToInt64(queries[key]);
                        }
                        else if (key.Equals(LENGTH_KEY))
                        {
                            Length = Convert.ToInt64(queries[key]);
                        }
                        else if (key.Equals(PERMISSION_KEY))
                        {
                            Permission = (FilesystemPermission)Convert.ToUInt32(queries[key]);
                        }
                        else if (key.Equals(CREATION_DATE_KEY))
                        {
                            // Dates travel as a double parsed in invariant culture, matching the
                            // Utils.TimestampFromReferenceDate call used when the Url getter
                            // writes them.
                            CreationDate = Utils.DateTimeFromReferenceTimestamp(Convert.ToDouble(queries[key], CultureInfo.InvariantCulture));
                        }
                        else if (key.Equals(MODIFICATION_DATE_KEY))
                        {
                            ModificationDate = Utils.DateTimeFromReferenceTimestamp(Convert.ToDouble(queries[key], CultureInfo.InvariantCulture));
                        }
                        else if (key.Equals(THUMBNAIL_REQUEST_KEY))
                        {
                            ThumbnailRequest = Convert.ToInt32(queries[key]) != 0;
                        }
                        else if (key.Equals(EXCHANGE_REQUEST_KEY))
                        {
                            ExchangeRequest = Convert.ToInt32(queries[key]) != 0;
                        }
                        else if (key.Equals(PUSHED_ITEM_KEY))
                        {
                            PushedItem = Convert.ToInt32(queries[key]) != 0;
                        }
                        else if (key.Equals(UPDATED_RESOURCE_PATH_KEY))
                        {
                            UpdatedResourcePath = queries[key];
                        }
                        else
                        {
                            // Unknown keys are logged and skipped, so an extra key does not stop
                            // parsing.
                            logger.Warn("Unable to process query item {0}={1}", key, queries[key]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A conversion failure ends the loop: properties set from earlier keys are
                    // kept and later keys are not read.
                    logger.Warn("Problem creating {0} due to {1}", ClassName(), ex.Message);
                }
            }
        }

        /// <summary>
        /// True only when both dimensions are positive, the same test the Url getter applies before
        /// writing imageQuery.
        /// </summary>
        public bool HasImageSize()
        {
            return ImageSize.Width > 0 && ImageSize.Height > 0;
        }

        /// <summary>
        /// Builds a fresh Url on each read. Optional values are written only when set, while the
        /// four flags are always written as 0 or 1. If anything throws, for instance when
        /// ResourcePath is null, the warning is logged and a Url holding only scheme and host, with
        /// no path or queries, is returned.
        /// </summary>
        public Url Url
        {
            get
            {
                var url = new Url();

                try
                {
                    url.Scheme = SCHEME;
                    url.Host = Hostname;

                    //
                    // The underlying Url class deals properly with illegal characters
                    // but there is one thing we must do here: remove trailing slash
                    // from isDirectory=path, so the otherside understands what we meant
                    //
                    bool directoryPath = false;
                    string resourcePath = ResourcePath;
                    // Example: "/docs/" is sent as path "/docs" with isDirectory=1, and the
                    // constructor turns that back into "/docs/".
                    if (resourcePath.EndsWith("/"))
                    {
                        directoryPath = true;
                        resourcePath = resourcePath.PathByTrimmingTrailingSlash();
                    }
                    url.Path = resourcePath;

                    //
                    // Queries
                    //
                    var queries = new System.Collections.Specialized.NameValueCollection();
                    if (!string.IsNullOrEmpty(Identifier))
                    {
                        queries.Add(IDENTIFIER_KEY, Identifier);
                    }
                    if (!string.IsNullOrEmpty(SessionId))
                    {
                        queries.Add(SESSION_ID_KEY, SessionId);
                    }
                    if (CreationDate.Ticks != 0)
                    {
                        double timestamp = Utils.TimestampFromReferenceDate(CreationDate);
                        queries.Add(CREATION_DATE_KEY, timestamp.ToString(CultureInfo.InvariantCulture));
                    }
                    if (ModificationDate.Ticks != 0)
                    {
                        double timestamp = Utils.TimestampFromReferenceDate(ModificationDate);
                        queries.Add(MODIFICATION_DATE_KEY, timestamp.ToString(CultureInfo.InvariantCulture));
                    }
                    if (FileSize > 0)
                    {
                        queries.Add(FILESIZE_KEY, FileSize.ToString());
                    }
                    if (Offset > 0)
                    {
                        queries.Add(OFFSET_KEY, Offset.ToString());
                    }
                    if (Length > 0)
                    {
                        queries.Add(LENGTH_KEY, Length.ToString());
                    }
                    // Permission is written as its unsigned numeric value, the form the
                    // constructor reads back with Convert.ToUInt32.
                    if (Permission > 0)
                    {
                        queries.Add(PERMISSION_KEY, Convert.ToUInt32(Permission).ToString());
                    }
                    if (!string.IsNullOrEmpty(UpdatedResourcePath))
                    {
                        queries.Add(UPDATED_RESOURCE_PATH_KEY, UpdatedResourcePath);
                    }
                    if (ImageSize.Width > 0 && ImageSize.Height > 0)
                    {
                        // Invariant culture matches the constructor's invariant parse, e.g. width
                        // 320.5 in AspectFit gives "320.5|240|0" whatever the local decimal
                        // separator.
                        var imageQuery = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}", ImageSize.Width, ImageSize.Height, Convert.ToUInt32(ImageMode));
                        queries.Add(IMAGE_QUERY_KEY, imageQuery);
                    }
                    // these are flags, add them regardless of their values
                    queries.Add(IS_DIRECTORY_KEY, Convert.ToString(Convert.ToUInt32(directoryPath)));
                    queries.Add(THUMBNAIL_REQUEST_KEY, Convert.ToString(Convert.ToUInt32(ThumbnailRequest)));
                    queries.Add(EXCHANGE_REQUEST_KEY, Convert.ToString(Convert.ToUInt32(ExchangeRequest)));
                    queries.Add(PUSHED_ITEM_KEY, Convert.ToString(Convert.ToUInt32(PushedItem)));

                    url.Queries = queries;
                }
                catch (Exception ex)
                {
                    logger.Warn("Problem creating URL due to {0}", ex.Message);
                }

                return url;
            }
        }


        /// <summary>
        /// Lists the main fields in a dictionary rendered by PrettyPrint, showing null strings as
        /// empty.
        /// </summary>
        public override string ToString()
        {
            return (new System.Collections.Generic.Dictionary<string, object>()
            {
                { IDENTIFIER_KEY, string.IsNullOrEmpty(Identifier) ? string.Empty : Identifier },
                { RESOURCE_PATH_KEY, string.IsNullOrEmpty(ResourcePath) ? string.Empty : ResourcePath },
                { HOSTNAME_KEY, string.IsNullOrEmpty(Hostname) ? string.Empty : Hostname },
                { IS_DIRECTORY_KEY, IsDirectory },
                { CREATION_DATE_KEY, CreationDate },
                { MODIFICATION_DATE_KEY, ModificationDate },
                { OFFSET_KEY, Offset },
                { LENGTH_KEY, Length },
                { PERMISSION_KEY, Permission },
                { THUMBNAIL_REQUEST_KEY, ThumbnailRequest },
                { EXCHANGE_REQUEST_KEY, ExchangeRequest },
                { PUSHED_ITEM_KEY, PushedItem },
                { "imageSize", string.Format("width:{0} height:{1}", ImageSize.Width, ImageSize.Height) },
                { "imageMode", ImageMode }
            }).PrettyPrint();
        }

        private string ClassName()
        {
            return nameof(LogicalUrlCoder);
        }
    }
}
