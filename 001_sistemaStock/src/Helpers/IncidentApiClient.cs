/*
 * Two value records: an SMTP outcome with an optional reason, and phase and per-attempt time
 * limits.
 */
using System.Net.Http;

namespace sistemaStock.Helpers;

internal readonly record struct SmtpAttempt(SmtpOutcome Outcome,string Reason="");

internal readonly record struct IncidentApiBudget(TimeSpan Phase,TimeSpan Attempt);
