/*
 * Serializable activity details giving an activity code and summary.
 */
using OblaRo.IO;

namespace OblaRo.Models;

public interface IActivityDetails : ISerializable
{
    public CaseActivityType GetActivityCode();
    public string GetSummary();
}
