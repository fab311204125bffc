// Stands in for the missing AionDpsMeter library's entity tracker: the session's players, their names and the current user.
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Services.Entity;

/// <summary>Safe across threads. IdentityRevision goes up whenever a player, a name, a class or the current user changes.</summary>
public sealed class EntityTracker
{
    private readonly object gate = new();
    private readonly Dictionary<int, PlayerEntity> players = new();
    private int currentUser;
    private long revision;

    public long IdentityRevision { get { lock (gate) return revision; } }
    public string CurrentUserName => GetCurrentUserPlayer()?.Name ?? "";

    public PlayerEntity? GetPlayerEntity(int id) { lock (gate) return players.GetValueOrDefault(id); }
    public PlayerEntity? GetCurrentUserPlayer() { lock (gate) return players.GetValueOrDefault(currentUser); }

    /// <summary>Makes localId the current user; the previous one stops being it.</summary>
    public void ConfirmCurrentUserSession(int localId)
    {
        lock (gate)
        {
            if (localId == currentUser) return;
            if (players.TryGetValue(currentUser, out var previous)) previous.IsUser = false;
            if (players.TryGetValue(localId, out var next)) next.IsUser = true;
            currentUser = localId;
            revision++;
        }
    }

    /// <summary>Adds the player to this session; a known class replaces the one held.</summary>
    public PlayerEntity GetOrCreateSessionPlayer(int id, CharacterClass? characterClass)
    {
        lock (gate)
        {
            if (!players.TryGetValue(id, out var player))
            {
                players[id] = player = new PlayerEntity { Id = id, IsUser = id == currentUser };
                revision++;
            }
            if (characterClass is not null && player.CharacterClass != characterClass)
            {
                player.CharacterClass = characterClass;
                revision++;
            }
            return player;
        }
    }

    /// <summary>Names the player, who then counts as identified; isUser also makes them the current user.</summary>
    public void SetSessionPlayerName(int id, string name, int combatPower, string serverName, bool isUser)
    {
        lock (gate)
        {
            var player = GetOrCreateSessionPlayer(id, null);
            if (isUser) ConfirmCurrentUserSession(id);
            if (player.IsIdentified && player.Name == name) return;
            player.Name = name;
            player.IsIdentified = true;
            revision++;
        }
    }

    /// <summary>The party filter: the current user and the players of this session are shown, others are not.</summary>
    public bool IsDpsVisible(int id) { lock (gate) return id == currentUser || players.ContainsKey(id); }
}
