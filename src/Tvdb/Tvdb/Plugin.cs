/*
 * Registers the TVDB metadata plugin with the server: a fixed Id, a display name shared through
 * StaticName, a description, and a PNG thumbnail loaded from the assembly's embedded resources.
 */
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Drawing;
using System;
using System.IO;

namespace Tvdb
{
    public class Plugin : BasePlugin, IHasThumbImage
    {
        /// <summary>
        /// A constant literal, so every instance reports the same Id.
        /// </summary>
        private Guid _id = new Guid("7FB7FF5E-5407-4F74-8990-B7AA643085D2");
        public override Guid Id
        {
            get
            {
                return _id;
            }
        }

        public override string Name
        {
            get
            {
                return StaticName;
            }
        }

        /// <summary>
        /// Static so providers can read the name without a plugin instance, as
        /// TvdbBaseProvider.Name does.
        /// </summary>
        public static string StaticName
        {
            get
            {
                return "TheTVDB";
            }
        }

        public override string Description
        {
            get
            {
                return "Tvdb metadata for Tv shows";
            }
        }

        public Stream GetThumbImage()
        {
            var type = GetType();
            // Resolves to the embedded resource "Tvdb.thumb.png"; GetManifestResourceStream
            // returns null when no such resource exists, and ThumbImageFormat must stay Png to
            // match it.
            return type.Assembly.GetManifestResourceStream(type.Namespace + ".thumb.png");
        }

        public ImageFormat ThumbImageFormat
        {
            get { return ImageFormat.Png; }
        }
    }
}
