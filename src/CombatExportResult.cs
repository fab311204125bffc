/*
 * Reports a combat export outcome: saved, cancelled, and a message.
 */
using AionDpsMeter.Services.Services.Session;
namespace Obronex.Meter;

internal sealed record CombatExportResult(bool Saved, bool Cancelled, string Message);
