/*
 * TryHold reports through its bool whether a case context was obtained.
 */
namespace OblaRo.Services;

public interface ICaseContextSource
{
    bool TryHold(out ICaseContext? caseContext);
}
