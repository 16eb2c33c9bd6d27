/*
 * Sets when a user prompt appears; GetTranscriptInfo defaults to IfNeeded, the zero value.
 */
namespace OblaRo.Services;
public enum ShowUserPrompt {
  IfNeeded = 0,
  Always = 1,
  Never = 2,
}
