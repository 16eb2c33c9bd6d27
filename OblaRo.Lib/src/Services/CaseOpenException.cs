using System;

namespace OblaRo.Services;

/// <summary>
/// A case could not be opened; the message tells the user why.
/// </summary>
public class CaseOpenException : Exception
{
    public CaseOpenException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The case folder does not exist.
/// </summary>
public class CaseFolderNotFoundException : CaseOpenException
{
    public CaseFolderNotFoundException()
        : base("The case folder could not be found.")
    {
    }
}

/// <summary>
/// The case folder cannot be written to.
/// </summary>
public class CaseFolderNotWriteableException : CaseOpenException
{
    public CaseFolderNotWriteableException()
        : base("The case folder cannot be written to.")
    {
    }
}

/// <summary>
/// The case folder holds no case database.
/// </summary>
public class CaseDatabaseNotFoundException : CaseOpenException
{
    public CaseDatabaseNotFoundException()
        : base("The case database could not be found in the case folder.")
    {
    }
}
