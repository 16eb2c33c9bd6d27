/*
 * Holds one pending media import: the L1 record, its source path or child paths, a selection flag,
 * a flag-based status and a list of L2 child records. ResetIdAndName builds the record's ID and
 * name from the source file name, split at a chosen occurrence of a delimiter. Changes to the
 * child list copy its count into the record and raise notices for PageCount and Count. Setting
 * Status or IsSelected raises notices for the properties derived from it.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using System;
using System.IO;
using System.Linq;

namespace OblaRo.Models
{
        public class MediaRegistration : ObservableObject
        {
                /// <summary>
                /// Child records; the constructor subscribes to their ItemsChanged event so the
                /// record's ChildCount follows this list.
                /// </summary>
                readonly RecordList<IL2MediaWithFile> _l2Media = new();         
                bool _isSelected;
                MediaRegistrationStatus _status = MediaRegistrationStatus.Waiting;

                public MediaRegistration(
                        IL1MediaWithFile? record, string sourcePath,
                        IReadOnlyArray<string>? childSourcePaths, string relativeSourcePath)
                {
                        // Assigned through the property rather than the field, so change
                        // notification runs; every registration starts selected.
                        IsSelected = true;
                        L1Media = record;
                        SourcePath = sourcePath;
                        ChildSourcePaths = childSourcePaths;
                        RelativeSourcePath = relativeSourcePath;
                        // From here on, any change to the child list updates L1Media.ChildCount
                        // and the count properties.
                        _l2Media.ItemsChanged += L2MediaItemsChanged;
                }

                /// <summary>
                /// Called if the source path is changed after an ID and name have already
                /// been generated for this registration, and the ID and name need
                /// to be regenerated based on the new source path.
                /// </summary>                
                public void ResetIdAndName(char? delimiter, int delimiterOccurrence, 
                        bool forceAppendMediaType = false)
                {
                        // An existing file loses its extension; any other path, such as a folder,
                        // keeps its whole last segment, so a folder named "a.b" stays "a.b".
                        var filename = File.Exists(SourcePath) ?
                                Path.GetFileNameWithoutExtension(SourcePath) : Path.GetFileName(SourcePath);

                        if (delimiter is not null)
                                filename = CleanseLeadingAndDuplicateDelimiters(filename, delimiter.Value);

                        // Falls back to the record's own file name, then to "ID", when cleansing
                        // leaves nothing, e.g. a name made only of delimiters.
                        if (string.IsNullOrWhiteSpace(filename))
                                filename = Path.GetFileNameWithoutExtension(L1Media.Filename) ?? "ID";
        
                        int occurrenceCount = 0;
                        int firstDelimiter = -1;
                        if (delimiter is not null)
                        {
                                firstDelimiter = filename.IndexOf(delimiter.Value);
                                if (firstDelimiter >= 0)
                                {
                                        // Stops at the delimiterOccurrence-th delimiter. For
                                        // "A_B_C" with '_' and occurrence 2, the count reaches 2
                                        // at i = 3, giving ID "A_B" and name "C". With fewer
                                        // delimiters than asked for, the first one found above is
                                        // kept. An occurrence of 0 matches at i = 0, since leading
                                        // delimiters were stripped, so the whole name becomes the
                                        // ID.
                                        for (int i = 0; i < filename.Length - 1; i++)
                                        {
                                                if (filename[i] == delimiter)
                                                {
                                                        occurrenceCount++;
                                                }

                                                if (occurrenceCount == delimiterOccurrence)
                                                {
                                                        firstDelimiter = i;
                                                        break;
                                                }
                                        }
                                }
                        }

                        string id, name;
            
                        // With no delimiter, or a split at index 0, the whole file name is the ID
                        // and the name is empty.
                        if (firstDelimiter <= 0)
                        {
                                id = filename;
                                name = string.Empty;
                        }
                        else
                        {
                                id = filename[..firstDelimiter];
                                name = filename[(firstDelimiter + 1)..].TrimStartNonAlphanumeric(
                                        "_`~!@#$%^&*([{<+='\"".ToCharArray());
                        }

                        var mediaTypeAppend = "_" + L1Media.MediaType.ToString();
                        // The suffix is kept when the previous ID already ended with it, in any
                        // case, so regenerating does not lose it.
                        var originalIdEndsWithMediaType = L1Media.Id?.EndsWith(mediaTypeAppend,
                                StringComparison.OrdinalIgnoreCase) ?? false;

                        if (forceAppendMediaType || originalIdEndsWithMediaType)
                                id += mediaTypeAppend;
    
                        L1Media.Id = id;
                        L1Media.Name = name;
                }

                /// <summary>
                /// Removes leading delimiters and collapses each run of delimiters into one, e.g.
                /// "__a___b" becomes "a_b".
                /// </summary>
                static string CleanseLeadingAndDuplicateDelimiters(string source, char delimiter)
                {
                        if (source.Length == 0)
                                return source;

                        while (source.StartsWith(delimiter.ToString()))
                                source = source[delimiter.ToString().Length..];

                        var singleDelimiterStr = new string(delimiter, 1);
                        var doubleDelimiterStr = new string(delimiter, 2);

                        // This repeats because one Replace pass turns "___" into "__", which needs
                        // a second pass to become "_".
                        while (source.Contains(doubleDelimiterStr))
                                source = source.Replace(doubleDelimiterStr, singleDelimiterStr);

                        return source;
                }

                private void L2MediaItemsChanged(object? sender, 
                        CollectionChangeEventArgs<IL2MediaWithFile> e)
                {
                        // Keeps the record's child count equal to the list length after each add
                        // or remove.
                        L1Media.ChildCount = L2Media.Count;
                        OnPropertyChanged(nameof(PageCount));
                        OnPropertyChanged(nameof(Count));
                }
                                
                public RecordList<IL2MediaWithFile> L2Media => _l2Media;

                /// <summary>
                /// Only Documents report pages; the value is null when there are no children or the
                /// file is flagged missing or invalid.
                /// </summary>
                public int? PageCount => L1Media is Document ? L2Media.Count <= 0 || !IsFileValid ? null : L2Media.Count : null;

                /// <summary>
                /// Documents and Audiovisual records report their child count, or null while the
                /// file is flagged missing or invalid; other types always give null.
                /// </summary>
                public int? Count => L1Media is (Document or Audiovisual) ? !IsFileValid ? null : L2Media.Count : null;

                public MediaRegistrationConflictResolutionMethod ConflictResolutionMethod { get; set; }

                public bool IsSelected 
                {
                        get => _isSelected;
                        set
                        {
                                // When SetProperty reports no change, the dependent notices below
                                // are skipped.
                                if (!Notifier.SetProperty(ref _isSelected, value, out _)) return;
                                OnPropertyChanged(nameof(DisplayStatus));
                                OnPropertyChanged(nameof(IsSelected));
                        }
                }

                public MediaRegistrationStatus Status 
                {
                        get => _status;
                        set
                        {
                                // Count, IsFileValid, HasError and HasWarning are all computed
                                // from Status, so each gets a notice here.
                                if (!Notifier.SetProperty(ref _status, value, out _)) return;
                                OnPropertyChanged(nameof(Count));
                                OnPropertyChanged(nameof(DisplayStatus));
                                OnPropertyChanged(nameof(IsFileValid));
                                OnPropertyChanged(nameof(HasError));
                                OnPropertyChanged(nameof(HasWarning));
                                OnPropertyChanged(nameof(Status));
                        }
                }

                /// <summary>
                /// A deselected registration shows NoStatus whatever its real status is.
                /// </summary>
                public MediaRegistrationStatus DisplayStatus => !IsSelected ? MediaRegistrationStatus.NoStatus : Status;

                /// <summary>
                /// Status is a set of bit flags; the file counts as valid only when neither the
                /// FileInvalid bit nor the FileMissing bit is set.
                /// </summary>
                public bool IsFileValid => (Status & MediaRegistrationStatus.FileInvalid) == 0 
                        && (Status & MediaRegistrationStatus.FileMissing) == 0;

                public bool HasError => (Status & MediaRegistrationStatus.FatalErrorMask) != 0;

                public bool HasWarning => (Status & MediaRegistrationStatus.WarningMask) != 0;

                public IL1MediaWithFile L1Media { get; }

                /// <summary>
                /// Contains a list of all of the media file paths to be imported, which
                /// includes any sub files if this registration represents a filed set of
                /// media.
                /// </summary>
                public IReadOnlyArray<string> AllSourcePaths => ChildSourcePaths 
                        ?? ReadOnlyArray.AsReadOnlyArrayOf(SourcePath);

                public string SourcePath { get; }

                public IReadOnlyArray<string>? ChildSourcePaths { get; }

                public string RelativeSourcePath { get; }

                /// <summary>
                /// True when child paths were given; AllSourcePaths then returns those paths in
                /// place of the single SourcePath.
                /// </summary>
                public bool IsSourceFoldered => ChildSourcePaths is not null;

                /// <summary>
                /// A shared getter and setter pair for the ID of any record, labelled "ID";
                /// NameProvider below does the same for Name.
                /// </summary>
                public static ValueProvider<IL1MediaWithFile, string> IdProvider { get; } = 
                        new(r => r.Id, (r, v) => r.Id = v, "ID");

                public static ValueProvider<IL1MediaWithFile, string> NameProvider { get; } = 
                        new(r => r.Name, (r, v) => r.Name = v, "Name");
        }
}
