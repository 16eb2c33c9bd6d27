/*
 * Carries encoding parameters (audio and video codecs, file format, maximum video lines and
 * free-form options) between an AudiovisualEncodingParameters object and XML. The constructor
 * copies every field. CopyTo writes back only the codec, format and line values that are present,
 * then rebuilds the options from scratch.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using OblaRo.Media;

namespace OblaRo.Dto
{
    [XmlType("EncodingParameters")]
    public class AudioVisualEncodingParametersDto : CreateableDto<AudiovisualEncodingParameters>
    {
        public AudioVisualEncodingParametersDto()
        { }

        public AudioVisualEncodingParametersDto(AudiovisualEncodingParameters s) : base(s)
        {
            VideoMaxLines = Dto.Create(s.VideoMaxLines);
            AudioEncoding = Dto.Create(s.AudioEncoding);
            VideoEncoding = Dto.Create(s.VideoEncoding);
            Format = Dto.Create(s.Format);

            // Each key/value pair of the source options becomes one OptionDto.
            var list = new List<OptionDto<string>>();
            foreach (var option in s.Options)
            {
                list.Add(OptionDto.Create(option.Key, option.Value));
            }
            Options = list.ToArray();
            Type = null;
        }

        public override void CopyTo(AudiovisualEncodingParameters destination, bool deepCopy = false)
        {
            if (AudioEncoding.TryGetValue(out var audioEncoding))
            {
                destination.AudioEncoding = audioEncoding;
            }

            if (VideoEncoding.TryGetValue(out var videoEncoding))
            {
                destination.VideoEncoding = videoEncoding;
            }
            
            if (Format.TryGetValue(out var format))
            {
                destination.Format = format;
            }

            if (VideoMaxLines.TryGetValue(out var lines))
            {
                destination.VideoMaxLines = lines;
            }

            // Options are cleared before rebuilding, so when no option DTOs can be created the
            // destination ends up with none rather than keeping its old ones.
            destination.Options.Clear();
            if (OptionDto.TryCreateEach<string>(Options, out var options))
            {
                foreach (var option in options)
                {
                    // A repeated option name replaces the earlier entry, so options crf=20 then
                    // crf=23 leave crf=23; a null value is stored as an empty string.
                    if (destination.Options.ContainsKey(option.Name))
                    {
                        destination.Options.Remove(option.Name);
                    }

                    destination.Options.Add(option.Name, option.Value ?? string.Empty);
                }
            }
        }

        public ValueDto<AudioCodec> AudioEncoding { get; set; }
        public ValueDto<VideoCodec> VideoEncoding { get; set; }
        public ValueDto<AudiovisualFileFormat> Format { get; set; }
        public ValueDto<int> VideoMaxLines { get; set; }
        public OptionDto<string>[] Options { get; set; }
    }
}
