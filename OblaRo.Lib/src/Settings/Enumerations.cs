namespace OblaRo.Settings
{
   /// <summary>
   ///    <para>Defines the format for specifying the filename when exporting a presentation.</para>
   ///    <para>Eg: Id (12345.pptx) or IdName (12345 A key moment.pptx) or Name (A key moment.pptx)</para>
   /// </summary>
   public enum ExportFilenameFormat
   {
      /// <summary>
      /// Default value when no format has been chosen.
      /// </summary>
      Unknown,

      /// <summary>Filename should include the presentation id.</summary>
      Id,

      /// <summary>Filename should include the presentation id and name.</summary>
      IdName,

      /// <summary>Filename should include the presentation name.</summary>
      Name,
   }

   /// <summary>
   ///    <para>Defines the format for specifying the filename when saving a report.</para>
   ///    <para>Eg: Id (12345.pdf) or IdName (12345 A key moment.pdf) or Name (A key moment.pdf)</para>
   /// </summary>
   public enum ReportFilenameFormat
   {
      /// <summary>
      /// Default value when no format has been chosen.
      /// </summary>
      Unknown,

      /// <summary>Filename should include the presentation id.</summary>
      Id,

      /// <summary>Filename should include the presentation id and name.</summary>
      IdName,

      /// <summary>Filename should include the name and period from in/out points.</summary>
      Name,
   }
}
