/*
 * Enumerates actions: Nothing, the zero value, then viewing, adding, editing and deleting pages,
 * annotations and designations.
 */
namespace OblaRo.ViewModels.Diagnostics
{
    public enum MonkeyDo
    {
        Nothing,
        ViewPages,
        DeletePages,
        ViewAnnotations,
        AddAnnotations,
        EditAnnotations,
        DeleteAnnotations,
        ViewDesignations,
        AddDesignations,
        EditDesignations,
        DeleteDesignations
    }
}
