/*
 * Non-generic DTO root, plus a generic base that requires a CopyTo writing the DTO's values onto
 * an existing TSource.
 */
namespace OblaRo.Dto;

public abstract class DataTransferObject<TSource> : DataTransferObject, ICanCopyTo<TSource>
    where TSource : class
{
    public abstract void CopyTo( TSource destination, bool deepCopy = false );
}


public abstract class DataTransferObject : Dto
{
    protected DataTransferObject()
    { }
} // class DataTransferObject
