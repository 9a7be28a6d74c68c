/*
 * Six named outcomes, from Accepted through Partial, for callers to report.
 */
namespace Garlavex {
  internal enum InputResult { Accepted, CursorUnavailable, NoActiveWindow, HigherIntegrity, Rejected, Partial }
}
