/*
 * Contracts for items with a settable name, and optionally a settable id.
 */
namespace OblaRo
{
    public interface IHasIdName : IHasName
    {
        string Id { get; set; }
    }

    public interface IHasName
    {
        string Name { get; set; }
    }
}
