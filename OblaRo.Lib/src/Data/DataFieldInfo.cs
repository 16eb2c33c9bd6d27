/*
 * Holds a field's position, name and key role; the two Is-properties read the protected key so
 * callers see only the primary or parent foreign key status.
 */
namespace OblaRo.Data;

public class DataFieldInfo
{
    protected DataKeyField Key { get; }

    public int Index { get; }
    public string Name { get; }
    public bool IsPrimaryKey => Key == DataKeyField.PrimaryKey;
    public bool IsParentForeignKey => Key == DataKeyField.ParentForeignKey;

    public DataFieldInfo(int index, string name, DataKeyField key = DataKeyField.None)
    {
        Index = index;
        Name = name;
        Key = key;
    }
}
