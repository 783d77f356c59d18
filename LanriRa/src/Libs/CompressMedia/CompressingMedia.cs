using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;

namespace LanriRa.Libs.CompressMedia
{
    public static class CompressingMedia
    {
        /// <summary>
        /// Compresses the file of a message waiting to be sent into the Convert folder, under the
        /// same file name. Returns the new path, or null when nothing was compressed.
        /// </summary>
        public static string CompressMedia(FileDetail fd, RecievedMessage message)
        {
            return CompressMedia(fd.LoaclName, SavePath.getConvertPath(fd.LoaclName), message, fd.Fquality);
        }
        /// <summary>
        /// Writes a smaller copy of sourceFilePath at conPath and returns the path written, whose
        /// extension may differ (.jpg for images, .mp4 for videos). Returns null when the quality is
        /// Orginal, when the image cannot be decoded, and for videos anywhere but on Android; the
        /// video needs the message whose progress it shows.
        /// </summary>
        public static string CompressMedia(string sourceFilePath, string conPath, RecievedMessage message, FileQuality quality)
        {
            switch (quality)
            {
                case FileQuality.CompressedImage:
                    return CompressImage.Compress(sourceFilePath, conPath);
                case FileQuality.CompressedVideo:
                    if (StateApp.platform == "Android")
                        return CompressVideoAndroid.getClass().Convert(sourceFilePath, conPath, message);
                    return null;
                default:
                    return null;
            }
        }
    }
}
