/*
 * Maps a filename's extension to a MIME type string through a static list of GoogleMimeTypeMapping
 * entries that is built on first read and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALRITRO.Helpers.Google
{
    public class GoogleShared
    {
        public const string MIMETYPE_FOLDER = "application/vnd.google-apps.folder";

        /// <summary>
        /// Null until the first read of GoogleMimeTypeMappings, which fills it once.
        /// </summary>
        private static List<GoogleMimeTypeMapping> _GoogleMimeTypeMappings;
        public static List<GoogleMimeTypeMapping> GoogleMimeTypeMappings
        {
            get
            {
                if (_GoogleMimeTypeMappings == null)
                {
                    // One entry covering image extensions; its override plus AppendExtension turns
                    // each extension into an image/ type.
                    _GoogleMimeTypeMappings = new List<GoogleMimeTypeMapping>
                    {
                        new GoogleMimeTypeMapping
                        {
                            GoogleMimeType = "application/vnd.google-apps.unknown",
                            MimeTypeOverride = "image/",
                            AppendExtension = true,
                            Extensions = new List<string>
                            {
                                ".bmp",
                                ".gif",
                                ".jpg",
                                ".jpeg",
                                ".png",
                                ".psd",
                                ".svg",
                                ".tiff"
                            }
                        }
                    };
                }
                return _GoogleMimeTypeMappings;
            }
        }

        /// <summary>
        /// For "photo.png" the extension ".png" matches, giving "image/" + "png" = "image/png", and
        /// ".jpg" gives "image/jpg". The match is case-sensitive, so "PHOTO.PNG" gives an empty
        /// string, as does a name with no extension or an extension not in any entry.
        /// </summary>
        public static string GetGoogleMimeType(string filename)
        {
            var extension = System.IO.Path.GetExtension(filename);
            var map = GoogleMimeTypeMappings.Where(x => x.Extensions.Contains(extension)).FirstOrDefault();
            if(map == null)
            {
                return String.Empty;
            }
            if (!String.IsNullOrEmpty(map.MimeTypeOverride))
            {
                // TrimStart drops the leading dot kept by GetExtension before it is appended.
                return map.MimeTypeOverride + (map.AppendExtension ? extension.TrimStart('.') : String.Empty);
            }
            else
            {
                // When an entry has no override, its GoogleMimeType is returned unchanged.
                return map.GoogleMimeType;
            }
        }
    }
}
