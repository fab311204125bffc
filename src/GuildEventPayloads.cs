namespace Obronex.Meter;

// Request bodies of the guild API sent from GuildWorkspaceView; each property name is the JSON key
// the server reads, as in the named payloads of the same requests.

/// <summary>POST guild/events/composition: the event id and its groups.</summary>
internal sealed record CompositionBody<T1, T2>(T1 id, T2 groups);

/// <summary>A group of a composition or roster: its name and its places.</summary>
internal sealed record GroupBody<T1, T2>(T1 name, T2 slots);

/// <summary>A place: its role and the member placed there, or null when free.</summary>
internal sealed record SlotBody<T1, T2>(T1 role, T2 user);

/// <summary>POST guild/events: a new event, its start as a UTC ISO date and its composition.</summary>
internal sealed record NewEventBody<T1, T2, T3, T4, T5, T6, T7, T8>(T1 name, T2 description, T3 type, T4 date, T5 timezone, T6 groups, T7 roster, T8 composition);

/// <summary>Places per role in each group of a new event.</summary>
internal sealed record RolePlaces<T1, T2, T3, T4>(T1 tank, T2 support, T3 heal, T4 dps);

/// <summary>DELETE roster: the roster to delete.</summary>
internal sealed record RosterDeleteBody<T1>(T1 rosterId);

/// <summary>POST guild/events/signup: the event and the role chosen.</summary>
internal sealed record SignupBody<T1, T2>(T1 id, T2 role);
