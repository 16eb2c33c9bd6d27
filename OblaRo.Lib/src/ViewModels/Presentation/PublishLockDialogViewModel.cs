/*
 * Drives the publish lock dialog. Assigning RecordsToPublish rebuilds every caption from the
 * records' parent media and admittable media. Four choice flags decide whether continuing is
 * allowed and which continue caption shows, with the most recently enabled flag choosing the
 * caption. IgnorePublishLock is switched on when the view appears, so continuing is allowed from
 * the start. The dialog closes through Cancel, Continue or AdmitL1AndContinue, and each of them
 * passes a PublishLockDialogResult to TryClose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Humanizer;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

using StringExtensions = OblaRo.Extensions.StringExtensions;

namespace OblaRo.ViewModels.Presentation;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new Type[] { typeof(IPublishLockDialogViewModel) })]
public class PublishLockDialogViewModel
   : DialogViewModelBase<PublishLockDialogResult>, IPublishLockDialogViewModel
{
   // These are the continue button captions; which one shows depends on the last flag switched on.
   private readonly string ContinueCaption_Publish = "Publish";
   private readonly string ContinueCaption_PublishAnyway = "Publish Anyway";
   private readonly string ContinueCaption_AdmitAndPublish = "Admit and Publish";

   private string _recordsCaption = string.Empty;
   private string _admitL2Caption = string.Empty;
   private string _admitL1Caption = string.Empty;
   private string _admitL1ButtonCaption = string.Empty;

   private bool _markL2AsAdmitted;
   private bool _markL1AsAdmitted;
   private bool _turnOffPublishLock;
   private bool _ignorePublishLock;
   private string _continueCaption;
   private IReadOnlyArray<IMediaRecord> _recordsToPublish = ReadOnlyArray<IMediaRecord>.Empty;
   private bool _canAdmitL2;

   public PublishLockDialogViewModel(IViewModelContext viewModelContext)
      : base(viewModelContext)
   {
      DisplayName = "Publish Lock";
      // The plain publish caption shows until a flag is switched on.
      _continueCaption = ContinueCaption_Publish;
   }

   public string RecordsCaption
   {
      get => _recordsCaption;
      set => Notifier.SetProperty(ref _recordsCaption, value, nameof(RecordsCaption));
   }

   public string AdmitL2Caption
   {
      get => _admitL2Caption;
      set => Notifier.SetProperty(ref _admitL2Caption, value, nameof(AdmitL2Caption));
   }

   public string AdmitL1Caption
   {
      get => _admitL1Caption;
      set => Notifier.SetProperty(ref _admitL1Caption, value, nameof(AdmitL1Caption));
   }

   public string AdmitL1ButtonCaption
   {
      get => _admitL1ButtonCaption;
      set => Notifier.SetProperty(ref _admitL1ButtonCaption, value, nameof(AdmitL1ButtonCaption));
   }

   // True when any of the four flags is on. It has no backing field, so every flag setter
   // re-raises it.
   public bool CanContinue =>
      MarkL2AsAdmitted || MarkL1AsAdmitted || TurnOffPublishLock || IgnorePublishLock;

   public string ContinueCaption
   {
      get => _continueCaption;
      set => Notifier.SetProperty(ref _continueCaption, value, nameof(ContinueCaption));
   }

   public bool CanAdmitL2
   {
      get => _canAdmitL2;
      set => Notifier.SetProperty(ref _canAdmitL2, value, nameof(CanAdmitL2));
   }

   public IReadOnlyArray<IMediaRecord> RecordsToPublish
   {
      get => _recordsToPublish;
      set
      {
         if (!Notifier.SetProperty(ref _recordsToPublish, value, out _, true, nameof(RecordsToPublish)))
            return;

         // Captions are rebuilt before RecordsToPublish is re-raised, so bindings that read the
         // records also see matching captions.
         OnRecordsChanged();
         OnPropertyChanged(nameof(RecordsToPublish));
      }
   }

   public bool MarkL2AsAdmitted
   {
      get => _markL2AsAdmitted;
      set
      {
         if (!Notifier.SetProperty(ref _markL2AsAdmitted, value, out _, true, nameof(MarkL2AsAdmitted)))
            return;

         // Switching a flag off leaves ContinueCaption unchanged, and only switching one on
         // changes it, so the caption follows the last flag enabled.
         if (value)
            ContinueCaption = ContinueCaption_AdmitAndPublish;

         OnPropertyChanged(nameof(CanContinue));
         OnPropertyChanged(nameof(MarkL2AsAdmitted));
      }
   }

   public bool MarkL1AsAdmitted
   {
      get => _markL1AsAdmitted;
      set
      {
         if (!Notifier.SetProperty(ref _markL1AsAdmitted, value, out _, true, nameof(MarkL1AsAdmitted)))
            return;

         if (value)
            ContinueCaption = ContinueCaption_AdmitAndPublish;

         OnPropertyChanged(nameof(CanContinue));
         OnPropertyChanged(nameof(MarkL1AsAdmitted));
      }
   }

   public bool TurnOffPublishLock
   {
      get => _turnOffPublishLock;
      set
      {
         if (!Notifier.SetProperty(ref _turnOffPublishLock, value, out _, true, nameof(TurnOffPublishLock)))
            return;

         if (value)
            ContinueCaption = ContinueCaption_Publish;

         OnPropertyChanged(nameof(CanContinue));
         OnPropertyChanged(nameof(TurnOffPublishLock));
      }
   }

   public bool IgnorePublishLock
   {
      get => _ignorePublishLock;
      set
      {
         if (!Notifier.SetProperty(ref _ignorePublishLock, value, out _, true, nameof(IgnorePublishLock)))
            return;

         if (value)
            ContinueCaption = ContinueCaption_PublishAnyway;

         OnPropertyChanged(nameof(CanContinue));
         OnPropertyChanged(nameof(IgnorePublishLock));
      }
   }

   // default gives a result with all flags false, which IsCancelled reports as cancelled.
   public Task Cancel() => TryClose(default);

   public Task Continue()
   {
      // Publish is always true here. The result has no field for IgnorePublishLock, so ignoring
      // the lock alone yields Publish true with the other three flags false.
      var result = new PublishLockDialogResult
         (true, MarkL2AsAdmitted, MarkL1AsAdmitted, TurnOffPublishLock);

      return TryClose(result);
   }

   public Task AdmitL1AndContinue()
   {
      // Admits the parents and publishes whatever the checkbox flags say: Publish and AdmitL1 are
      // true and the rest are false.
      var result = new PublishLockDialogResult(true, admitPublished: false, true, false);
      return TryClose(result);
   }

   protected override void OnViewAppeared()
   {
      base.OnViewAppeared();
      // Switching ignore on when the view appears makes CanContinue true and sets the caption to
      // Publish Anyway before the user picks anything.
      IgnorePublishLock = true;

   }

   private void OnRecordsChanged()
   {
      // Each record is replaced by its attachment, or by itself, before any caption is built.
      var records =
         ReadOnlyArray.ToReadOnly(RecordsToPublish.Select(static r => Record.GetAttachmentOrSelf(r, true)));

      // With no records, RecordsCaption reads none., the admit captions are cleared and L2
      // admission is turned off.
      if (records.Count is 0)
      {
         RecordsCaption = "none.";
         AdmitL2Caption = string.Empty;
         AdmitL1Caption = string.Empty;
         CanAdmitL2 = false;
      }
      else
      {
         // Barcodes are de-duplicated and joined with Str.Nl, with 5 passed to Join.
         RecordsCaption =
            records.Select(static r => r.Barcode).Distinct().Join(Str.Nl, 5);

         // Parents are the related IL1Media that are admittable, de-duplicated by equivalence, so
         // two records that share a parent count it once.
         var l1 = ReadOnlyArray.ToReadOnly(records.SelectMany
            (static (r) => r.FindRelations<IL1Media>(static l1 => l1 is IAdmittableRecord))
            .DistinctByEquivalence());

         var types = l1.Select(static r => r.MediaType).Distinct().ToList();

         if( l1.Count > 1 )
         {
            var barcodes = StringExtensions.Join( l1.Select( r => r.Barcode ), ", "," and ",5);
            AdmitL1Caption = $"all of {barcodes}";
            // Mixed parent types give a generic label. For example, three parents of two types
            // make the button read 3 Exhibits, while three parents of one type use that type's
            // plural label.
            var mediaString = types.Count > 1 ? "Exhibits" : types[0].GetLabel().Pluralize();

            AdmitL1ButtonCaption = $"{l1.Count} {mediaString}";
         }
         else if( l1.Count is 1 )
         {
            // Reached only when exactly one parent is found.
            var mediaString = types[0].GetLabel();
            // With one parent, the caption reads all of, then the lowercased label and the
            // barcode, and the button reads Full followed by the label.
            var barcode = l1[0].Barcode;
            AdmitL1Caption = "all of " + mediaString.ToLower() + " " + barcode;
            AdmitL1ButtonCaption = "Full " + mediaString;
         }
         else
         {
            AdmitL1Caption = string.Empty;
            AdmitL1ButtonCaption = string.Empty;
         }

         // Only admittable media that are IL2Media and not yet admitted are counted, de-duplicated
         // by equivalence.
         var media = ReadOnlyArray.ToReadOnly(records.Select(static r => r.FindAdmittable())
            .OfType<IL2Media>().Where(static r => r is not null and { IsAdmitted: false })
            .DistinctByEquivalence());

         CanAdmitL2 = media.Count > 0;

         var mediaTypes = media.Select(static r => r.MediaType).Distinct().ToList();

         // The caption depends on the spread. Several types give these exhibits, several items of
         // one type give the lowercased plural label, and a single item gives its label and
         // barcode.
         if( mediaTypes.Count > 1 )
         {
            AdmitL2Caption = $"these exhibits";
         }
         else if( media.Count > 1 )
         {
            AdmitL2Caption = $"these " + mediaTypes[0].GetLabel().ToLower().Pluralize();
         }
         else
         {
               var mediaString = mediaTypes.Count > 0 ? mediaTypes[0].GetLabel().ToLower() : null;
               var barcode = media.Count > 0 ? media[0].Barcode : null;
               // When nothing is admittable, media and mediaTypes are empty, so mediaString is
               // null and the caption becomes an empty string.
               AdmitL2Caption = CanAdmitL2 ? $"{mediaString} {barcode}" : mediaString ?? "";
         }
      }
   }
}
