/*
 * Converts PrintSettings to and from an XML-serializable form under the type name PrintSettings:
 * printer name, paper size, copy and collation options, font sizes, annotation inclusion and job
 * splitting, plus print templates. The constructor snapshots each scalar into a ValueDto and each
 * template into a PrinterTemplateDto. CopyTo goes the other way and guards every member, so only
 * values present in the DTO overwrite the destination, and everything missing keeps its current
 * setting.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType("PrintSettings")]
public class PrintSettingsDto : DataTransferObject<PrintSettings>
{
    #region [ Constructors ]

    public PrintSettingsDto() { }

    /// <summary>
    /// Requires a non-null s, since its members are read without a guard.
    /// </summary>
    public PrintSettingsDto(PrintSettings s)
    {
        // Template is only created when s.Template is set; a null s.Template leaves it null.
        Template                  = s.Template is null ? null : new PrinterTemplateDto(s.Template);
        // Each template becomes its own PrinterTemplateDto, written to XML as a Template item
        // because of the XmlArrayItem attribute on Templates.
        Templates                 = s.Templates.SelectToArray(t => new PrinterTemplateDto(t));
        // Printer is kept as a plain string rather than a ValueDto, so CopyTo tests it with a null
        // check instead of TryGetValue.
        Printer                   = s.Printer;
        PaperSizeInches           = Dto.Create(s.PaperSizeInches);
        AutoRotate                = Dto.Create(s.AutoRotate);
        CopyCount                 = Dto.Create(s.CopyCount);
        IsDoubleSided             = Dto.Create(s.IsDoubleSided);
        IsCollated                = Dto.Create(s.IsCollated);
        IsFirstPageOnly           = Dto.Create(s.IsFirstPageOnly);
        IncludeSlipSheets         = Dto.Create(s.IncludeSlipSheets);
        IncludeSubnotebooks       = Dto.Create(s.IncludeSubnotebooks);
        FontSizeLarge             = Dto.Create(s.FontSizeLarge);
        FontSizeMedium            = Dto.Create(s.FontSizeMedium);
        FontSizeSmall             = Dto.Create(s.FontSizeSmall);
        FontSizeTiny              = Dto.Create(s.FontSizeTiny);
        MaxIncludedBarcodeSegments= Dto.Create(s.MaxIncludedBarcodeSegments);
        IncludeOnlyAnnotations    = Dto.Create(s.IncludeOnlyAnnotations);
        IncludeNestedAnnotations  = Dto.Create(s.IncludeNestedAnnotations);
        NewJobPerDocument         = Dto.Create(s.NewJobPerDocument);
        NewJobPerNotebook         = Dto.Create(s.NewJobPerNotebook);
        SelectedFontSize          = Dto.Create(s.SelectedFontSize);
    }

    #endregion
    #region [ Overrides ]

    /// <summary>
    /// Applies the DTO onto an existing PrintSettings field by field. Each member is guarded, so an
    /// absent value leaves the destination's current value in place rather than resetting it.
    /// deepCopy is not read here.
    /// </summary>
    public override void CopyTo(PrintSettings destination, bool deepCopy = false)
    {
        // Template.TryCreate builds a new PrintTemplate from the DTO, and the destination's
        // Template is replaced only when that succeeds.
        if(Template.TryCreate(out var template))
            destination.Template = template;

        // TryCreateEach turns the PrinterTemplateDto entries into PrintTemplate objects. Only when
        // it succeeds is the result passed to the destination collection's SetItems; otherwise the
        // existing templates are left as they are.
        if(Templates.TryCreateEach(out IReadOnlyArray<PrintTemplate>? templates))
            destination.Templates.SetItems(templates);

        // Only null is skipped, so an empty string still overwrites: a DTO with Printer = "" gives
        // destination.Printer = "".
        if(Printer is not null)
            destination.Printer = Printer;

        if(PaperSizeInches.TryGetValue(out var paperSizeInches))
            destination.PaperSizeInches = paperSizeInches;

        if(AutoRotate.TryGetValue(out var autoRotate))
            destination.AutoRotate = autoRotate;

        if(CopyCount.TryGetValue(out var copyCount))
            destination.CopyCount = copyCount;

        if(IsDoubleSided.TryGetValue(out var isDoubleSided))
            destination.IsDoubleSided = isDoubleSided;

        if(IsCollated.TryGetValue(out var isCollated))
            destination.IsCollated = isCollated;

        if(IsFirstPageOnly.TryGetValue(out var isFirstPageOnly))
            destination.IsFirstPageOnly = isFirstPageOnly;

        if(IncludeSlipSheets.TryGetValue(out var includeSlipSheets))
            destination.IncludeSlipSheets = includeSlipSheets;

        if(IncludeSubnotebooks.TryGetValue(out var includeSubnotebooks))
            destination.IncludeSubnotebooks = includeSubnotebooks;

        if(FontSizeLarge.TryGetValue(out var fontSizeLarge))
            destination.FontSizeLarge = fontSizeLarge;

        if(FontSizeMedium.TryGetValue(out var fontSizeMedium))
            destination.FontSizeMedium = fontSizeMedium;

        if(FontSizeSmall.TryGetValue(out var fontSizeSmall))
            destination.FontSizeSmall = fontSizeSmall;

        if(FontSizeTiny.TryGetValue(out var fontSizeTiny))
            destination.FontSizeTiny = fontSizeTiny;

        // SelectedFontSize is copied on its own and is not compared with the four named sizes, so
        // it can hold a value that matches none of them.
        if(SelectedFontSize.TryGetValue(out var selectedFontSize))
            destination.SelectedFontSize = selectedFontSize;

        if(MaxIncludedBarcodeSegments.TryGetValue(out var maxIncludedBarcodeSegments))
            destination.MaxIncludedBarcodeSegments = maxIncludedBarcodeSegments;

        if(IncludeNestedAnnotations.TryGetValue(out var includeNestedAnnotations))
            destination.IncludeNestedAnnotations = includeNestedAnnotations;

        if(IncludeOnlyAnnotations.TryGetValue(out var includeOnlyAnnotations))
            destination.IncludeOnlyAnnotations = includeOnlyAnnotations;

        if(NewJobPerDocument.TryGetValue(out var newJobPerDocument))
            destination.NewJobPerDocument = newJobPerDocument;

        if(NewJobPerNotebook.TryGetValue(out var newJobPerNotebook))
            destination.NewJobPerNotebook = newJobPerNotebook;
    }

    #endregion

    /// <summary>
    /// Carried separately from Templates and applied to destination.Template, not added to the
    /// list.
    /// </summary>
    public PrinterTemplateDto        Template                   { get; set; }

    [XmlArrayItem("Template")]
    public PrinterTemplateDto[]      Templates                  { get; set; }

    /// <summary>
    /// Each string in this array is serialized as a MediaType element.
    /// </summary>
    [XmlArrayItem("MediaType")]
    public string[]                  MediaTypes                 { get; set; }
    public string                    Printer                    { get; set; }
    public ValueDto<Size>            PaperSizeInches            { get; set; }
    public ValueDto<bool>            AutoRotate                 { get; set; }
    public ValueDto<int>             CopyCount                  { get; set; }
    public ValueDto<bool>            IsDoubleSided              { get; set; }
    public ValueDto<bool>            IsCollated                 { get; set; }
    public ValueDto<bool>            IsFirstPageOnly            { get; set; }
    public ValueDto<bool>            IncludeSlipSheets          { get; set; }
    public ValueDto<bool>            IncludeTreatments          { get; set; }
    public ValueDto<bool>            IncludeNonTreatments       { get; set; }
    public ValueDto<bool>            IncludeSubnotebooks        { get; set; }
    public ValueDto<float>           FontSizeLarge              { get; set; }
    public ValueDto<float>           FontSizeMedium             { get; set; }
    public ValueDto<float>           FontSizeSmall              { get; set; }
    public ValueDto<float>           FontSizeTiny               { get; set; }
    public ValueDto<float>           SelectedFontSize           { get; set; }
    public ValueDto<int>             MaxIncludedBarcodeSegments { get; set; }
    public ValueDto<bool>            IncludeNestedAnnotations   { get; set; }
    public ValueDto<bool>            IncludeOnlyAnnotations     { get; set; }
    public ValueDto<bool>            NewJobPerDocument          { get; set; }
    public ValueDto<bool>            NewJobPerNotebook          { get; set; }
}
