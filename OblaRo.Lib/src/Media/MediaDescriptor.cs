/*
 * Describes one piece of media as it is to be shown, with values fixed at construction: its
 * parameters, type, size, rotation and page number.
 */
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Media.Transcripts;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Media
{
    public class MediaDescriptor
    {
        /// <summary>
        /// pageNumber defaults to 1. The parameters are kept private, and no member here exposes
        /// them.
        /// </summary>
        public MediaDescriptor(MediaParameters parameters, MediaType mediaType, Size size, float rotation, int pageNumber = 1)
        {
            MediaParameters = parameters;
            MediaType = mediaType;
            PageNumber = pageNumber;
            Size = size;
            Rotation = rotation;
        }
        
        public MediaType MediaType { get; }
        private IMediaParameters MediaParameters { get; }
        public Size Size { get; }
        public float Rotation { get; }
        public int PageNumber { get; }

    }
}
