/*
 * Moves registration options between RegistrationSettings and XML. The constructor flattens each
 * file-extension list into one space-separated string, and CopyTo splits it back with
 * SplitAndStrip, so each list is stored as one XML text value rather than as an array. CopyTo
 * writes a destination member only when the DTO holds a usable value, so absent or blank entries
 * leave the current settings in place.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType("RegistrationSettings")]
public class RegistrationSettingsDto : DataTransferObject<RegistrationSettings>
{
    #region [ Constructors ]

    public RegistrationSettingsDto() { }

    /// <summary>
    /// Requires a non-null s. A null extension list passes through ?.Join as null, so Dto.Create
    /// receives null for that entry.
    /// </summary>
    public RegistrationSettingsDto(RegistrationSettings s)
    {
        AutoUpdateDocuments                 = Dto.Create(s.AutoUpdateDocuments);
        Delimiter                           = Dto.Create(s.Delimiter);
        CustomDelimiter                     = Dto.Create(s.CustomDelimiter);
        DelimiterOccurrence                 = Dto.Create(s.DelimiterOccurrence);
        FilenamesAreBates                   = Dto.Create(s.FilenamesAreBates);
        ShowAdvancedOptions                 = Dto.Create(s.ShowAdvancedOptions);
        // Join(" ") flattens the list: for example, the entries mp3 and wav become the single
        // string "mp3 wav".
        AudioFileExtensions                 = Dto.Create(s.AudioFileExtensions    ?.Join(" "));
        VideoFileExtensions                 = Dto.Create(s.VideoFileExtensions    ?.Join(" "));
        ImageFileExtensions                 = Dto.Create(s.ImageFileExtensions    ?.Join(" "));
        PdfFileExtensions                   = Dto.Create(s.PdfFileExtensions      ?.Join(" "));
        SvgFileExtensions                   = Dto.Create(s.SvgFileExtensions      ?.Join(" "));
        DepositionFileExtensions            = Dto.Create(s.DepositionFileExtensions?.Join(" "));
        TextFileExtensions                  = Dto.Create(s.TextFileExtensions     ?.Join(" "));
        AutoOffsetAudiovisualEditLists      = Dto.Create(s.AutoOffsetAudiovisualEditLists);
        DefaultCreateDocumentTreatmentHandling= Dto.Create(s.DefaultCreateDocumentTreatmentHandling);
        CombineFolderedMediaAsL1            = Dto.Create(s.CombineFolderedMediaAsL1);
    }

    #endregion
    #region [ Overrides ]

    /// <summary>
    /// Extension strings are applied first, then the enums and flags. Each assignment is
    /// independent of the others, and deepCopy is not read.
    /// </summary>
    public override void CopyTo(RegistrationSettings destination, bool deepCopy = false)
    {
        // Empty or whitespace-only text is skipped as well as a missing value, so a blank element
        // such as "  " cannot wipe out the destination's extension list.
        if(AudioFileExtensions.TryGetValue(out var audioFileExtensions) && !string.IsNullOrWhiteSpace(audioFileExtensions))
            destination.AudioFileExtensions = audioFileExtensions.SplitAndStrip();

        if(VideoFileExtensions.TryGetValue(out var videoFileExtensions) && !string.IsNullOrWhiteSpace(videoFileExtensions))
            destination.VideoFileExtensions = videoFileExtensions.SplitAndStrip();

        if(ImageFileExtensions.TryGetValue(out var imageFileExtensions) && !string.IsNullOrWhiteSpace(imageFileExtensions))
            destination.ImageFileExtensions = imageFileExtensions.SplitAndStrip();

        if(PdfFileExtensions.TryGetValue(out var pdfFileExtensions) && !string.IsNullOrWhiteSpace(pdfFileExtensions))
            destination.PdfFileExtensions = pdfFileExtensions.SplitAndStrip();

        if(SvgFileExtensions.TryGetValue(out var svgFileExtensions) && !string.IsNullOrWhiteSpace(svgFileExtensions))
            destination.SvgFileExtensions = svgFileExtensions.SplitAndStrip();

        if(DepositionFileExtensions.TryGetValue(out var depositionFileExtensions) && !string.IsNullOrWhiteSpace(depositionFileExtensions))
            destination.DepositionFileExtensions = depositionFileExtensions.SplitAndStrip();

        if(TextFileExtensions.TryGetValue(out var textFileExtensions) && !string.IsNullOrWhiteSpace(textFileExtensions))
            destination.TextFileExtensions = textFileExtensions.SplitAndStrip();

        // CombineFolderedMediaAsL1 and the treatment-handling enum go through TryGetValue, so a
        // missing value keeps the destination's setting.
        if(CombineFolderedMediaAsL1.TryGetValue(out var combineFolderedMediaAsL1))
            destination.CombineFolderedMediaAsL1 = combineFolderedMediaAsL1;

        if(DefaultCreateDocumentTreatmentHandling.TryGetValue(out var defaultCreateDocumentTreatmentHandling))
            destination.DefaultCreateDocumentTreatmentHandling = defaultCreateDocumentTreatmentHandling;

        // These members are compared with default and then read through Value instead of going
        // through TryGetValue. CustomDelimiter below is compared with null instead.
        if(Delimiter != default)
            destination.Delimiter = Delimiter.Value;

        if(FilenamesAreBates != default)
            destination.FilenamesAreBates = FilenamesAreBates.Value;

        if(CustomDelimiter != null)
            destination.CustomDelimiter = CustomDelimiter.Value;

        if(ShowAdvancedOptions != default)
            destination.ShowAdvancedOptions = ShowAdvancedOptions.Value;

        if(AutoUpdateDocuments != default)
            destination.AutoUpdateDocuments = AutoUpdateDocuments.Value;

        if(DelimiterOccurrence != default)
            destination.DelimiterOccurrence = DelimiterOccurrence.Value;

        // Copied through TryGetValue like the members above the block of default comparisons.
        if(AutoOffsetAudiovisualEditLists.TryGetValue(out var autoOffsetAudiovisualEditLists))
            destination.AutoOffsetAudiovisualEditLists = autoOffsetAudiovisualEditLists;
    }

    #endregion

    /// <summary>
    /// Extension lists are held as StringDto text rather than string arrays, matching the Join and
    /// SplitAndStrip round trip.
    /// </summary>
    public ValueDto<bool> FilenamesAreBates                     { get; set; }
    public ValueDto<RegistrationDelimiter> Delimiter                           { get; set; }
    public StringDto CustomDelimiter                      { get; set; }
    public ValueDto<bool> AutoOffsetAudiovisualEditLists        { get; set; }
    public ValueDto<bool> ShowAdvancedOptions                   { get; set; }
    public ValueDto<bool> CombineFolderedMediaAsL1              { get; set; }
    public ValueDto<bool> AutoUpdateDocuments                   { get; set; }
    public StringDto AudioFileExtensions                  { get; set; }
    public StringDto VideoFileExtensions                  { get; set; }
    public StringDto ImageFileExtensions                  { get; set; }
    public StringDto PdfFileExtensions                    { get; set; }
    public StringDto SvgFileExtensions                    { get; set; }
    public StringDto DepositionFileExtensions             { get; set; }
    public StringDto TextFileExtensions                   { get; set; }
    public ValueDto<int> DelimiterOccurrence                      { get; set; }
    public ValueDto<CreateDocumentTreatmentHandling> DefaultCreateDocumentTreatmentHandling { get; set; }
}
