/*
 * Plaintiff or Defendant; Plaintiff is 0, so it is the default.
 */
namespace OblaRo.Models;

public enum Party
{
    Plaintiff,
    Defendant,
}
