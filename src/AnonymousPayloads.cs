namespace Obronex.Meter;

// Request bodies and a pair that MainWindow builds. Their public property names are the JSON
// keys the site reads, so they keep the site's casing.

/// <summary>The empty body "{}" of POST …/meter/browser-session.</summary>
internal sealed class EmptyBody { }

/// <summary>A history fight paired with its label, before the favourite mark is added.</summary>
internal sealed record LabelledFight<T1, T2>(T1 Snapshot, T2 Label);

/// <summary>The body of POST …/meter/verification-alert, as in TestDaevaVerification.</summary>
internal sealed record VerificationAlertBody<T1, T2>(T1 challengeId, T2 characterName);
