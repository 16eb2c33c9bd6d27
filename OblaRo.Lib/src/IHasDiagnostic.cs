/*
 * Declares diagnostic text that implementers expose and can be told to invalidate.
 */
namespace OblaRo
{
   public interface IHasDiagnostic
   {
      void   InvalidateDiagnostic();
      string Diagnostic { get; }
   }
}
