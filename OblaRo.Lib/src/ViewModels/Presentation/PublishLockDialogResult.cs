/*
 * Carries the choices made in the publish lock dialog; a result with all four flags false, such as
 * default, counts as cancelled.
 */
namespace OblaRo.ViewModels.Presentation;

public readonly struct PublishLockDialogResult
{
   public bool IsCancelled => !Publish && !AdmitPublished && !AdmitL1 && !TurnOffPublishLock;

   public bool Publish { get; }
   public bool AdmitPublished { get; }
   public bool AdmitL1 { get; }

   public bool TurnOffPublishLock { get; }

   public PublishLockDialogResult
   (
      bool publish,
      bool admitPublished,
      bool admitParent,
      bool turnOffPublishLock
   )
   {
      Publish = publish;
      AdmitPublished = admitPublished;
      // The admitParent argument is stored as AdmitL1.
      AdmitL1 = admitParent;
      TurnOffPublishLock = turnOffPublishLock;
   }
}
