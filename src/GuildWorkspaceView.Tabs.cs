/*
 * Builds the guild workspace's tab pages as WPF elements in the shared content panel: Discord
 * roster channel setup, the event list, overview tiles, a month calendar, the member list and
 * member profile, guild progress charts, the raid relay editor and the member edit form. The async
 * pages receive or capture the revision number before awaiting the server and drop the reply if it
 * has changed in the meantime. RenderCompactEvents is the shared event renderer. The events tab
 * lets it filter and sort the guild's events itself, while the overview, the calendar and
 * RenderGuildEventSecure hand it an array that is already chosen. Changing a filter, month or day
 * clears content and renderedEvents before the page is drawn again.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Obronex.Meter;

internal sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    private void RenderRosterDiscord()
    {
        // Without the manageRosters permission only a notice is shown, and no input or save button
        // is built.
        if (!Can("manageRosters"))
        {
            content.Children.Add(OverlayUi.Label("La configuration Discord est réservée aux responsables de la guilde."));
            return;
        }
        var channel = P(rosterData, "rosterChannel");
        content.Children.Add(OverlayUi.Heading("Publications des rosters",
            S(channel, "channelName").Length > 0 ? "Salon actuel · #" + S(channel, "channelName") : "Choisis le salon des images de roster."));
        var controls = new WrapPanel();
        // MaxLength 20 matches the upper bound of the check below, so the box cannot hold a longer
        // id.
        var input = new TextBox { Text = S(channel, "channelId"), MaxLength = 20, Width = 240, ToolTip = "Identifiant Discord du salon" };
        OverlayUi.Input(input);
        controls.Children.Add(input);
        controls.Children.Add(Action("Enregistrer", async () =>
        {
            // Surrounding spaces are trimmed first, so an id pasted with stray whitespace still
            // passes the 17 to 20 digit check.
            var value = input.Text.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{17,20}$"))
            {
                // The throw happens before the request, so an invalid id never reaches the channel
                // endpoint.
                throw new InvalidOperationException("Identifiant du salon invalide.");
            }
            await Api("/api/games/aion2/guild/rosters/channel", "POST", new { channelId = value });
        }));
        content.Children.Add(controls);
    }

    /// <summary>
    /// The default colour is the neutral tag tone; callers pass another colour only to mark a
    /// state, such as the open-event phase.
    /// </summary>
    private static Border Pill(string text, string color = "#26354B")
    {
        var label = OverlayUi.Label(text);
        label.FontSize = 10;
        label.Margin = new Thickness(0);
        return new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = OverlayUi.Color(color),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 0),
            Child = label,
        };
    }

    private void RenderCompactHeader()
    {
        // The header is cleared first, so repeated calls replace the guild name instead of
        // stacking copies.
        header.Children.Clear();
        // The tooltip joins server, tag and the member count, so the compact header can show only
        // the name.
        header.Children.Add(new TextBlock { Text = S(guild, "name"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.AliceBlue, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = S(guild, "server") + " · " + S(guild, "tag") + " · " + Rows(P(guild, "members")).Length + " membres" });
    }

    /// <summary>
    /// An unreadable or missing date becomes DateTimeOffset.MaxValue, which sorts such events after
    /// every dated one and lets callers test for it as "no date".
    /// </summary>
    private static DateTimeOffset EventStart(JsonElement e) =>
        DateTimeOffset.TryParse(S(e, "date"), out var value) ? value : DateTimeOffset.MaxValue;

    /// <summary>
    /// Cancelled and closed come from the status. Any other status is labelled by time: a start at
    /// or before now reads "En cours", and a later or unreadable start reads "Inscriptions
    /// ouvertes".
    /// </summary>
    private static string EventPhase(JsonElement e) => S(e, "status") switch
    {
        "cancelled" => "Annulé",
        "closed" => "Inscriptions fermées",
        _ => EventStart(e) <= DateTimeOffset.UtcNow ? "En cours" : "Inscriptions ouvertes",
    };

    /// <summary>
    /// With no array passed, the filter bar is drawn and the guild's events are filtered and sorted
    /// here. With an array, the filter bar is skipped and the given events are drawn in the given
    /// order.
    /// </summary>
    private void RenderCompactEvents(JsonElement[]? selectedEvents = null)
    {
        if (selectedEvents is null)
        {
            var views = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (key, label) in new[] { ("open", "Ouverts"), ("mine", "Mes inscriptions"), ("all", "Tous") })
            {
                // Each filter button stores its key, clears the page and the rendered-event ids,
                // then calls this method again. The highlighted button is the one whose key equals
                // the current eventFilter.
                views.Children.Add(OverlayUi.Action(label, () => { eventFilter = key; content.Children.Clear(); renderedEvents.Clear(); RenderCompactEvents(); }, eventFilter == key));
            }
            // Creation belongs to event management only.
            if (Can("manageEvents"))
            {
                views.Children.Add(OverlayUi.Action("+ Créer un événement", CreateEvent));
            }
            content.Children.Add(views);
        }
        // Sort order: the requested event first, then open events before the rest, then by time.
        // Past starts use negative ticks, so they come before future ones with the most recent
        // first, and future ones follow soonest first. An unreadable date maps to MaxValue ticks
        // and lands last.
        var events = selectedEvents ?? Rows(P(guild, "events"))
            .Where(e => eventFilter switch { "open" => S(e, "status") == "open", "mine" => Rows(P(e, "signups")).Any(s => Yes(s, "isMe")), _ => true })
            .OrderBy(e => S(e, "id") == requestedEvent ? 0 : 1)
            .ThenBy(e => S(e, "status") != "open")
            .ThenBy(e => EventStart(e) <= DateTimeOffset.UtcNow ? -EventStart(e).Ticks : EventStart(e).Ticks).ToArray();
        // Only the tab's own filtered list can be empty here, because the overview and calendar
        // callers check for empty arrays before calling. The message therefore depends on
        // eventFilter.
        if (events.Length == 0)
        {
            content.Children.Add(OverlayUi.Card(OverlayUi.Heading(eventFilter == "mine" ? "Aucune inscription" : "Pas de sortie ouverte", eventFilter == "mine" ? "Inscris-toi à un événement depuis l’onglet Ouverts." : "Les nouveaux événements de la guilde apparaîtront ici.")));
            return;
        }
        var list = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(list);
        foreach (var e in events)
        {
            // Each drawn event id is recorded in renderedEvents; the clears before each redraw
            // keep that set to the current page.
            var id = S(e, "id"); renderedEvents.Add(id);
            var item = new StackPanel();
            var topic = new Grid();
            topic.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            topic.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only a real date is converted to local time. Keeping MaxValue unconverted lets the
            // checks below still recognise it as the "no date" marker.
            var start = EventStart(e); if (start != DateTimeOffset.MaxValue) start = start.ToLocalTime();
            var calendar = new StackPanel();
            calendar.Children.Add(new TextBlock { Text = start == DateTimeOffset.MaxValue ? "—" : start.ToString("dd"), FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = OverlayUi.Color("#E2CA91"), HorizontalAlignment = HorizontalAlignment.Center });
            // The month abbreviation uses French names and is uppercased, so January shows as
            // "JANV.".
            calendar.Children.Add(new TextBlock { Text = start == DateTimeOffset.MaxValue ? "" : start.ToString("MMM", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")).ToUpperInvariant(), FontSize = 10, Foreground = OverlayUi.Color("#9DADC6"), HorizontalAlignment = HorizontalAlignment.Center });
            topic.Children.Add(new Border { Background = OverlayUi.Color("#24334B"), CornerRadius = new CornerRadius(11), Padding = new Thickness(5, 8, 5, 8), Margin = new Thickness(0, 0, 10, 0), Child = calendar });
            var copy = new StackPanel(); Grid.SetColumn(copy, 1);
            copy.Children.Add(new TextBlock { Text = S(e, "name"), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.AliceBlue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 6) });
            var tags = new WrapPanel();
            tags.Children.Add(Pill(S(e, "type", "Sortie de guilde")));
            tags.Children.Add(Pill(EventPhase(e), S(e, "status") == "open" ? "#24473E" : "#29354A"));
            // The third tag shows the French weekday and 24-hour time, or "Horaire à confirmer"
            // when the date was unreadable.
            tags.Children.Add(Pill(start == DateTimeOffset.MaxValue ? "Horaire à confirmer" : start.ToString("ddd HH:mm", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))));
            copy.Children.Add(tags);
            topic.Children.Add(copy);
            item.Children.Add(topic);
            var signups = Rows(P(e, "signups"));
            // If no signup matches, FirstOrDefault gives a default JsonElement whose ValueKind is
            // Undefined, which is what the next line tests.
            var mine = signups.FirstOrDefault(s => Yes(s, "isMe"));
            var mineSignedUp = mine.ValueKind != JsonValueKind.Undefined;
            // The count label is the last child just added, so [^1] reaches it to set its margin.
            item.Children.Add(OverlayUi.Label(signups.Length + " inscrit(s)" + (mineSignedUp ? " · Ton rôle : " + Role(S(mine, "role", "")) : ""))); ((FrameworkElement)item.Children[^1]).Margin = new Thickness(0, 10, 0, 6);
            // Join, leave and role choice are offered only while the event's status is open.
            if (S(e, "status") == "open")
            {
                var buttons = new WrapPanel();
                if (!mineSignedUp) buttons.Children.Add(Action("M’inscrire", () => Mutate("/api/games/aion2/guild/events/signup", new { id, action = "join" })));
                else Mutate(buttons, "Me désinscrire", "/api/games/aion2/guild/events/signup", new { id, action = "leave" }, solid: false);
                item.Children.Add(buttons);
                var picker = new StackPanel();
                var myRole = Combo([("auto", "Mon rôle automatique"), ("tank", "Tank"), ("heal", "Soin"), ("support", "Support"), ("dps", "DPS")], S(mine, "role", "auto"));
                // Changing the combo sets editing so a background refresh does not redraw over the
                // pending choice. Saving clears the flag first, then sends the selected role, or
                // "auto" when nothing is selected.
                myRole.SelectionChanged += (_, _) => editing = true; picker.Children.Add(myRole); picker.Children.Add(Action("Enregistrer mon rôle", async () => { editing = false; await Api("/api/games/aion2/guild/events/signups", "PUT", new { id, role = myRole.SelectedValue ?? "auto" }); }, false));
                item.Children.Add(new Expander { Header = "Choisir mon rôle", Content = picker, Foreground = OverlayUi.Color("#A9BAD4"), Margin = new Thickness(0, 6, 0, 0) });
            }

            // Participant rosters are hidden behind a disclosure by default so a
            // busy month of events stays compact.
            var details = new StackPanel();
            // The key pairs the guild id with the event id, so an event's open state is remembered
            // per guild across redraws.
            var detailKey = S(guild, "id") + ":" + id;
            var disclosure = new Expander
            {
                Header = "Détails · groupes et participants",
                Content = details,
                Foreground = OverlayUi.Color("#B8C8DF"),
                Margin = new Thickness(0, 8, 0, 0),
            };
            // The entry is overwritten on every redraw, so RenderGuildEventSecure finds the
            // expander that is currently on screen for this id.
            eventDisclosures[id] = disclosure;
            var builtDetails = false;
            async Task LoadDetails()
            {
                // builtDetails is set before the first await, so an Expanded event raised while
                // the load is still running returns early instead of loading twice.
                builtDetails = true;
                details.Children.Clear();
                details.Children.Add(OverlayUi.Label("Actualisation sécurisée…"));
                try
                {
                    await RenderGuildEventSecure("event-details", "open-details", id, false);
                    // The open state is recorded only after a successful load, so a failed load is
                    // not reopened automatically on the next redraw.
                    expandedEvents[detailKey] = true;
                    status.Text = "Détails de l’événement actualisés";
                }
                catch (Exception ex)
                {
                    // On failure the disclosure is collapsed, so opening it again retries, and the
                    // error is kept in its panel and shown on the status line unless the view stopped.
                    disclosure.IsExpanded = false;
                    builtDetails = false;
                    details.Children.Clear();
                    details.Children.Add(OverlayUi.Label("Actualisation impossible : " + ex.Message));
                    // A cancelled load still leaves its message in the panel but does not
                    // overwrite the status line.
                    if (ex is not OperationCanceledException) status.Text = "Actualisation impossible : " + ex.Message;
                }
            }
            disclosure.Expanded += async (_, _) =>
            {
                // After the first load, reopening the expander reuses the built panel without
                // asking the server again.
                if (builtDetails)
                {
                    return;
                }
                await LoadDetails();
            };
            // Collapsing clears the remembered state, so the next redraw leaves this event closed.
            disclosure.Collapsed += (_, _) => expandedEvents[detailKey] = false;
            item.Children.Add(disclosure);
            if (expandedEvents.GetValueOrDefault(detailKey))
            {
                // Background rerenders preserve the disclosure the user opened.
                _ = LoadDetails();
                // LoadDetails has already set builtDetails by the time this line runs, so the
                // Expanded event raised here returns without starting a second load.
                disclosure.IsExpanded = true;
            }
            if (Can("manageEvents"))
            {
                var roster = new WrapPanel();
                // The build request is started without awaiting. RenderGuildEventSecure with
                // rerender true reports its own errors on the status line.
                roster.Children.Add(OverlayUi.Action("Composer les groupes", () => _ = RenderGuildEventSecure("build", "roster-build", id)));
                // The button toggles the status: an open event offers "Fermer" and sends closed,
                // and any other status offers "Rouvrir" and sends open.
                Mutate(roster, S(e, "status") == "open" ? "Fermer" : "Rouvrir", "/api/games/aion2/guild/events/status", new { id, status = S(e, "status") == "open" ? "closed" : "open" }, "PUT", solid: false);
                // The cancel action is left out for an event that is already cancelled.
                if (S(e, "status") != "cancelled") Mutate(roster, "Annuler la sortie", "/api/games/aion2/guild/events/status", new { id, status = "cancelled" }, "PUT", solid: true);
                Mutate(roster, "Publier sur Discord", "/api/games/aion2/guild/events/publish", new { id }, solid: true);
                item.Children.Add(new Expander { Header = "Gérer cet événement", Content = roster, Foreground = OverlayUi.Color("#8FA3C1"), Margin = new Thickness(0, 8, 0, 0) });
            }
            var card = new Border { Background = OverlayUi.Color("#1A2639"), BorderBrush = OverlayUi.Color("#34455F"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), Child = item, VerticalAlignment = VerticalAlignment.Top };
            list.Children.Add(card);
            if (id == requestedEvent)
            {
                // The requested event gets a gold border and is scrolled into view once it is
                // loaded. requestedEvent is then cleared, so later redraws neither highlight it
                // nor sort it first.
                card.BorderBrush = OverlayUi.Color("#D9BC75"); card.Loaded += (_, _) => card.BringIntoView(); requestedEvent = null;
            }
        }
    }

    private async Task RenderMemberProfile(int version, string user)
    {
        // The user id is escaped so names with spaces or symbols stay a single query value.
        var report = await Api("/api/games/aion2/guild/member/insights?user=" + Uri.EscapeDataString(user), "GET");
        // If another page was drawn while the request was running, the reply is dropped instead of
        // being added to that page.
        if (version != revision)
        {
            return;
        }
        var character = P(report, "character");
        // When the report carries a character object, the full ranking profile window opens
        // instead, and the page returns to the member list.
        if (character.ValueKind == JsonValueKind.Object)
        {
            // Empty strings fill the entry's slots that the report does not carry, and the shard
            // defaults to "eu" when it is missing.
            var profileSeed = new HomeRankingsView.Entry(
                "", S(character, "name"), S(character, "className"), "", S(P(report, "member"), "level"),
                S(P(report, "member"), "gearScore"), S(P(report, "member"), "combatPower"), S(character, "shard", "eu"), S(character, "serverId"), S(character, "characterId"), null);
            new RankingProfileWindow(profileSeed, report) { Owner = Window.GetWindow(this) }.Show();
            selectedMember = null;
            RenderMembers();
            return;
        }
        content.Children.Add(OverlayUi.Action("← Tous les membres", () => { selectedMember = null; Load(); }));
        var member = P(report, "member");
        content.Children.Add(OverlayUi.Heading(S(member, "name"), MemberClass(member) + " · " + Metric(member, "gearScore", "GS") + " · " + Metric(member, "combatPower", "Puissance")));
        var progress = Rows(P(report, "history"))
            .Select(p => JsonSerializer.Deserialize<CharacterProgressPoint>(p, SiteCharacter.JsonOptions)).Where(p => p is not null).TakeLast(90).Cast<CharacterProgressPoint>().ToArray();
        var charts = new WrapPanel();
        foreach (var metric in new[] { ("Gear Score", "#EBCF8C", (Func<CharacterProgressPoint, double?>)(p => p.GearScore)), ("Puissance de combat", "#8AAEE8", (Func<CharacterProgressPoint, double?>)(p => p.CombatPower)) })
        {
            // Dates are checked and parsed with the invariant culture, so a day that passes the
            // check parses to the same date.
            charts.Children.Add(new ProgressChart(metric.Item1, progress.Where(p => DateTime.TryParse(p.Day, System.Globalization.CultureInfo.InvariantCulture, out _)).Select(p => new ProgressPoint(DateTime.Parse(p.Day, System.Globalization.CultureInfo.InvariantCulture), metric.Item3(p))), metric.Item2) { Width = 280, Margin = new Thickness(0, 0, 10, 8) });
        }
        content.Children.Add(charts);

        content.Children.Add(OverlayUi.Heading("Inscriptions aux sorties · 90 jours", "Les inscriptions ne confirment pas une présence en raid. " + S(P(report, "totals"), "registrations", "0") + " inscription(s), dont " + S(P(report, "totals"), "upcoming", "0") + " à venir."));
        var registrations = Rows(P(report, "registrations"));
        if (registrations.Length == 0) content.Children.Add(OverlayUi.Label("Aucune inscription enregistrée sur cette période."));
        foreach (var e in registrations)
        {
            // A readable date is shown in local time as day/month/year hour:minute; anything else
            // is shown as the raw text.
            var date = DateTimeOffset.TryParse(S(e, "date"), out var value) ? value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : S(e, "date");
            // Unknown statuses fall through and are shown as sent.
            var phase = S(e, "status") switch { "open" => "Ouvert", "closed" => "Fermé", "cancelled" => "Annulé", _ => S(e, "status") };
            content.Children.Add(OverlayUi.Card(OverlayUi.Label(S(e, "name") + " · " + date + " · " + phase + " · " + Role(S(e, "role")))));
        }
        // The member is looked up in the guild's own member list. Without a match, or without any
        // of the three edit permissions, no manage button appears.
        var managed = Rows(P(guild, "members")).FirstOrDefault(x => S(x, "user") == user);
        if (managed.ValueKind == JsonValueKind.Object && (Can("renameMembers") || Can("editMemberClass") || Can("manageRoles")))
        {
            content.Children.Add(OverlayUi.Action("Gérer ce membre", () => EditMember(managed)));
        }
    }

    /// <summary>
    /// The class value is passed through ClassLabel before mapping to a French name. A value that
    /// matches none of the cases shows the raw class text.
    /// </summary>
    private static string MemberClass(JsonElement m) => LiveIdentityResolver.ClassLabel(S(m, "class", "")) switch
    {
        "gladiator" => "Gladiateur",
        "templar" => "Templier",
        "ranger" => "Rôdeur",
        "sorcerer" => "Sorcier",
        "elementalist" => "Spiritualiste",
        "cleric" => "Clerc",
        "chanter" => "Aède",
        _ => S(m, "class")
    };

    private static MemberRow PresentMember(JsonElement m)
    {
        var name = S(m, "name", "?");
        // The first text element of up to two words is used, so combined characters stay whole.
        // For example, "jean dupont" becomes "JD", and the "?" default stays "?".
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => System.Globalization.StringInfo.GetNextTextElement(word))).ToUpperInvariant();
        var role = S(m, "access_role", "member");
        // The owner flag overrides the access role. Unknown roles read as "Membre", and their
        // accent is the default blue.
        var rank = Yes(m, "isOwner") ? "Chef de guilde" : role switch { "deputy" => "Adjoint", "admin" => "Administrateur", "moderator" => "Modérateur", _ => "Membre" };
        var roleTone = role switch { "deputy" => "#BD9B5E", "admin" => "#9A88D7", "moderator" => "#65A4A3", _ => "#51749A" };
        var accent = OverlayUi.Color(roleTone);
        // The avatar URL is passed only when GuildAvatarAllowed accepts it, and null otherwise.
        // History keeps the last 90 points that deserialize.
        return new MemberRow(S(m, "user"), name + (Yes(m, "isMe") ? " · toi" : ""), MemberClass(m) + " · niveau " + S(m, "level", "?"), initials, rank, S(m, "dkp", "0"), accent, GameArtwork.GuildAvatarAllowed(S(m, "avatarUrl")) ? S(m, "avatarUrl") : null, Metric(m, "gearScore", "GS"), Metric(m, "combatPower", "Puissance"), Rows(P(m, "history")).Select(p => JsonSerializer.Deserialize<CharacterProgressPoint>(p, SiteCharacter.JsonOptions)).Where(p => p is not null).TakeLast(90).Cast<CharacterProgressPoint>().ToArray(), "0", "0", Visibility.Collapsed);
    }

    private static string Metric(JsonElement member, string key, string label)
    {
        // The negated >= test also rejects NaN, because every comparison with NaN is false.
        // Negative values therefore show the dash, just like missing or non-numeric ones.
        if (!double.TryParse(S(member, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !(value >= 0))
        {
            return label + " —";
        }
        // The format groups thousands and keeps up to three decimals under the current culture.
        // For example, 12345.6789 shows as "12,345.679" in an English culture.
        return label + " " + value.ToString("#,0.###");
    }

    /// <summary>
    /// Missing, non-numeric and non-finite values read as 0, so they sort last and fall outside
    /// the activity window.
    /// </summary>
    private static double MemberNumber(JsonElement e, string key) =>
        double.TryParse(S(e, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : 0;

    private static double MemberGs(JsonElement m) => MemberNumber(m, "gearScore");

    private void RenderOverview()
    {
        var members = Rows(P(guild, "members"));
        var events = Rows(P(guild, "events"));
        // This heading repeats the compact header's server, tag and member count as visible text.
        content.Children.Add(OverlayUi.Heading(S(guild, "name"), S(guild, "server") + " · " + S(guild, "tag") + " · " + members.Length + " membres"));
        var tiles = new WrapPanel();
        // The tiles count all members, the events whose status is open, and the events that have a
        // signup marked isMe.
        foreach (var (label, value) in new[] { ("Membres", members.Length), ("Sorties ouvertes", events.Count(e => S(e, "status") == "open")), ("Mes inscriptions", events.Count(e => Rows(P(e, "signups")).Any(s => Yes(s, "isMe")))) })
        {
            var tile = new StackPanel { MinWidth = 110 };
            tile.Children.Add(OverlayUi.Label(label));
            tile.Children.Add(new TextBlock { Text = value.ToString(), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = OverlayUi.Color("#E2CA91") });
            tiles.Children.Add(GuildCard(tile).With(c => { c.Padding = new Thickness(10, 6, 10, 6); c.Margin = new Thickness(0, 0, 6, 6); }));
        }
        content.Children.Add(tiles);
        // Only rosters that IsAssigned accepts are listed, by name.
        var mine = Rows(P(rosterData, "rosters")).Where(IsAssigned).Select(r => S(r, "name")).ToArray();
        content.Children.Add(OverlayUi.Label(mine.Length > 0 ? "Tes rosters · " + string.Join(", ", mine) : "Tu n’es placé dans aucun roster pour le moment."));
        content.Children.Add(OverlayUi.Heading("Prochaines sorties", "Les trois prochains événements de la guilde."));
        // Cancelled events and events without a readable date are left out; the soonest come first.
        var upcoming = events.Where(e => S(e, "status") != "cancelled" && EventStart(e) != DateTimeOffset.MaxValue && EventStart(e) > DateTimeOffset.UtcNow).OrderBy(EventStart).Take(3).ToArray();
        if (upcoming.Length == 0) content.Children.Add(OverlayUi.Card(OverlayUi.Label("Aucune sortie prévue.")));
        else RenderCompactEvents(upcoming);
    }

    /// <summary>
    /// One month at a time, weeks starting on Monday; events are placed on their local calendar
    /// day and the chosen day's events are listed below the grid.
    /// </summary>
    private void RenderCalendar()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        // The month shown is always the one that contains calendarDay, starting on its first day.
        var month = new DateTime(calendarDay.Year, calendarDay.Month, 1);
        // Events are grouped by local calendar date, and each day's list is sorted by start time.
        // Events without a readable date are left out.
        var byDay = Rows(P(guild, "events")).Where(e => EventStart(e) != DateTimeOffset.MaxValue).GroupBy(e => EventStart(e).ToLocalTime().Date).ToDictionary(g => g.Key, g => g.OrderBy(EventStart).ToArray());
        // Show stores the chosen day and redraws the whole page, so the grid, the heading and the
        // day's list all follow that day.
        void Show(DateTime day) { calendarDay = day; content.Children.Clear(); renderedEvents.Clear(); RenderCalendar(); }
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The arrows pass the first of the neighbouring month, so changing month also selects its
        // day 1.
        var previous = OverlayUi.Action("‹", () => Show(month.AddMonths(-1)));
        var next = OverlayUi.Action("›", () => Show(month.AddMonths(1)));
        DockPanel.SetDock(previous, Dock.Left); DockPanel.SetDock(next, Dock.Right);
        bar.Children.Add(previous); bar.Children.Add(next);
        bar.Children.Add(new TextBlock { Text = culture.TextInfo.ToTitleCase(month.ToString("MMMM yyyy", culture)), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = OverlayUi.Color("#E2CA91"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(bar);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7 };
        foreach (var name in new[] { "lun.", "mar.", "mer.", "jeu.", "ven.", "sam.", "dim." })
            grid.Children.Add(new TextBlock { Text = name, FontSize = 10, Foreground = OverlayUi.Color("#9DADC6"), HorizontalAlignment = HorizontalAlignment.Center });
        // This is the count of blank cells before day 1 with Monday first. Sunday (0) gives 6
        // blanks, Monday gives 0, and a month starting on Wednesday (3) gives (3+6)%7 = 2.
        for (var blank = 0; blank < ((int)month.DayOfWeek + 6) % 7; blank++) grid.Children.Add(new Border());
        for (var day = month; day.Month == month.Month; day = day.AddDays(1))
        {
            var picked = day;
            // The day's button shows its event count after the day number, for example "14 · 2",
            // and shows no count when there are no events.
            var count = byDay.GetValueOrDefault(day)?.Length ?? 0;
            var cell = OverlayUi.Action(day.Day + (count > 0 ? " · " + count : ""), () => Show(picked), day == calendarDay.Date);
            cell.Margin = new Thickness(2); cell.Height = 32; cell.Padding = new Thickness(0);
            // Today gets a gold border, and the selected day is highlighted, so both stay visible
            // when they differ.
            if (day == DateTime.Today) cell.BorderBrush = OverlayUi.Color("#D9BC75");
            grid.Children.Add(cell);
        }
        content.Children.Add(grid);
        content.Children.Add(OverlayUi.Heading(calendarDay.ToString("dddd d MMMM", culture), "Sorties prévues ce jour."));
        if (Can("manageEvents")) content.Children.Add(OverlayUi.Action("+ Créer un événement ce jour", CreateEvent));
        // Days without events get an empty array, which takes the "Aucune sortie ce jour." branch.
        var selected = byDay.GetValueOrDefault(calendarDay.Date) ?? [];
        if (selected.Length == 0) content.Children.Add(OverlayUi.Label("Aucune sortie ce jour."));
        else RenderCompactEvents(selected);
    }

    /// <summary>
    /// The members view carries each member's history; the guild curve is the daily mean of the
    /// members read that day, and the gains compare each member's first and last reading.
    /// </summary>
    private async Task RenderProgress(int version)
    {
        var live = await Api("/api/games/aion2/guild?view=members");
        if (version != revision) return;
        // Each member is paired with the history PresentMember built, with an empty array when it
        // has none, so members without readings drop out of the averages and the gains.
        var histories = Rows(P(P(live, "guild"), "members")).Select(m => (Member: m, History: PresentMember(m).History ?? [])).ToArray();
        content.Children.Add(OverlayUi.Heading("Évolution de la guilde", "Moyenne quotidienne des relevés réels des membres · 90 jours."));
        var charts = new WrapPanel();
        foreach (var (title, color, select) in new (string, string, Func<CharacterProgressPoint, double?>)[] { ("Gear Score moyen", "#EBCF8C", p => p.GearScore), ("Puissance moyenne", "#8AAEE8", p => p.CombatPower) })
        {
            // Only readings with a parseable day and a finite, non-negative value count. Each
            // day's point is the mean of those values, so readings of 1000 and 1200 on one day
            // give 1100.
            var points = histories.SelectMany(h => h.History)
                .Where(p => DateTime.TryParse(p.Day, System.Globalization.CultureInfo.InvariantCulture, out _) && select(p) is double v && double.IsFinite(v) && v >= 0)
                .GroupBy(p => DateTime.Parse(p.Day, System.Globalization.CultureInfo.InvariantCulture).Date)
                .Select(g => new ProgressPoint(g.Key, g.Average(p => select(p)!.Value)));
            charts.Children.Add(new ProgressChart(title, points, color) { Width = 280, Margin = new Thickness(0, 0, 10, 8) });
        }
        content.Children.Add(charts);
        content.Children.Add(OverlayUi.Heading("Meilleures progressions", "Gear Score gagné entre le premier et le dernier relevé."));
        static double? Gain(CharacterProgressPoint[] history)
        {
            var values = history.Select(p => p.GearScore).OfType<double>().Where(v => double.IsFinite(v) && v >= 0).ToArray();
            // Fewer than two usable readings give null. Otherwise the gain is last minus first, so
            // readings 900, 950 and 1010 give 110.
            return values.Length < 2 ? null : values[^1] - values[0];
        }
        // Members without a gain are dropped; the rest are ranked by gain, highest first, and cut
        // to ten.
        var gains = histories.Select(h => (h.Member, Gain: Gain(h.History))).Where(x => x.Gain is not null).OrderByDescending(x => x.Gain).Take(10).ToArray();
        if (gains.Length == 0) content.Children.Add(OverlayUi.Label("Pas encore assez de relevés."));
        foreach (var (member, gain) in gains)
            content.Children.Add(OverlayUi.Card(OverlayUi.Label(S(member, "name") + " · " + MemberClass(member) + " · " + (gain >= 0 ? "+" : "") + gain!.Value.ToString("#,0.###") + " GS")));
    }

    /// <summary>
    /// The relay editor is a form: editing holds back the 30-second refresh so a half-made choice
    /// is not redrawn.
    /// </summary>
    private async Task RenderRaid(int version)
    {
        var relay = await Api("/api/guild-relay?game=aion2");
        if (version != revision) return;
        var state = P(relay, "state");
        content.Children.Add(OverlayUi.Heading("Discord Raid", Yes(state, "enabled") ? "Relais vocal actif · l’enregistrement l’arrête." : "Relais vocal arrêté."));
        var panel = new StackPanel();
        RelayConfig(panel, P(relay, "options"), P(relay, "config"), state);
        content.Children.Add(panel);
        // The flag is set after the form is built, so the refresh is held from the moment the
        // editor is on screen.
        editing = true;
    }

    private void RenderNativeMembers()
    {
        // The MemberList object holds the controls built below; its handlers read them, so every
        // field is assigned before Refresh runs.
        var memberList = new MemberList { view = this, members = Rows(P(guild, "members")) };
        content.Children.Add(OverlayUi.Heading("Membres", "Clique sur un membre pour son évolution et ses inscriptions."));
        var tools = new WrapPanel();
        // The search box starts from the stored memberSearch text, and the two combos start from
        // memberSort and memberScope, so a redraw keeps the user's choices.
        memberList.search = new TextBox { Text = memberSearch, MaxLength = 60, Width = 180, Margin = new Thickness(0, 3, 8, 6), ToolTip = "Nom ou classe" };
        OverlayUi.Input(memberList.search);
        memberList.sort = Combo([("gs", "Gear Score"), ("cp", "Puissance"), ("activity", "Activité"), ("ludra", "Ludra"), ("raid", "Raid artefact"), ("name", "Nom")], memberSort);
        memberList.role = Combo([("all", "Tous"), ("active", "Actifs · 7 jours"), ("staff", "Encadrement"), ("me", "Moi")], memberScope);
        tools.Children.Add(memberList.search); tools.Children.Add(memberList.sort); tools.Children.Add(memberList.role);
        content.Children.Add(tools);
        memberList.count = OverlayUi.Label("");
        content.Children.Add(memberList.count);
        memberList.list = new ListBox
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:local=\"clr-namespace:Obronex.Meter;assembly=Obronex.Meter\">" +
                "<Border Background=\"#1A2639\" CornerRadius=\"10\" Padding=\"8\" Margin=\"0,0,0,5\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"44\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"130\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>" +
                "<Grid Width=\"34\" Height=\"34\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\"><Ellipse Fill=\"{Binding Accent}\"/><TextBlock Text=\"{Binding Initials}\" Foreground=\"White\" FontWeight=\"SemiBold\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/><local:GuildAvatarImage Width=\"34\" Height=\"34\"/></Grid>" +
                "<StackPanel Grid.Column=\"1\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Name}\" Foreground=\"#EDF3FF\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\"/><TextBlock Text=\"{Binding Detail}\" Foreground=\"#A9BAD4\" FontSize=\"10\"/>" +
                "<TextBlock FontSize=\"10\" Foreground=\"#8FA3C1\" TextTrimming=\"CharacterEllipsis\"><Run Text=\"{Binding Role, Mode=OneWay}\" Foreground=\"{Binding Accent}\"/><Run Text=\" · DKP \"/><Run Text=\"{Binding Dkp, Mode=OneWay}\"/><Run Text=\" · \"/><Run Text=\"{Binding Ludra, Mode=OneWay}\"/><Run Text=\" · \"/><Run Text=\"{Binding Raid, Mode=OneWay}\"/></TextBlock></StackPanel>" +
                "<StackPanel Grid.Column=\"2\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Gear}\" Foreground=\"#EBCF8C\" FontSize=\"10\"/><TextBlock Text=\"{Binding Power}\" Foreground=\"#8AAEE8\" FontSize=\"10\"/><local:GuildMemberSparkline Height=\"26\" Margin=\"0,3,0,0\"/></StackPanel>" +
                "<Button Grid.Column=\"3\" Tag=\"manage-member\" Content=\"Gérer\" Visibility=\"{Binding ManageVisibility}\" Margin=\"8,0,0,0\" Padding=\"8,2\" VerticalAlignment=\"Center\"/></Grid></Border></DataTemplate>")
        };
        // With horizontal scrolling off, rows are sized to the list's width, so the star column
        // and the text trimming take effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(memberList.list, ScrollBarVisibility.Disabled);
        memberList.fit = memberList.OnScrollSizeChanged;
        memberList.search.TextChanged += memberList.OnSearchChanged;
        memberList.sort.SelectionChanged += memberList.OnSortChanged;
        memberList.role.SelectionChanged += memberList.OnRoleChanged;
        // The manage button is caught before the list selects the row, so it never opens the
        // profile.
        memberList.list.PreviewMouseLeftButtonDown += memberList.OnListClick;
        memberList.list.SelectionChanged += memberList.OnSelectionChanged;
        memberList.list.Loaded += memberList.OnLoaded;
        memberList.list.Unloaded += memberList.OnUnloaded;
        content.Children.Add(memberList.list);
        // Refresh is called last, after the controls and handlers are all in place.
        memberList.Refresh();
    }

    /// <summary>
    /// Only the fields the user may change are offered and sent, under the keys the members list
    /// carries.
    /// </summary>
    private void EditMember(JsonElement member)
    {
        Form("Gérer " + S(member, "name"), panel =>
        {
            // Each control is created only under its permission and stays null otherwise; the save
            // step sends a field only when its control exists.
            var name = Can("renameMembers") ? Field(panel, "Nom affiché", S(member, "name"), 60) : null;
            ComboBox? memberClass = null, role = null;
            if (Can("editMemberClass"))
            {
                panel.Children.Add(OverlayUi.Label("Classe"));
                // The class combo is preselected with the ClassLabel form of the member's class.
                panel.Children.Add(memberClass = Combo(ClassSections, LiveIdentityResolver.ClassLabel(S(member, "class"))));
            }
            if (Can("manageRoles"))
            {
                panel.Children.Add(OverlayUi.Label("Rang dans la guilde"));
                panel.Children.Add(role = Combo([("member", "Membre"), ("moderator", "Modérateur"), ("admin", "Administrateur"), ("deputy", "Adjoint")], S(member, "access_role", "member")));
            }
            panel.Children.Add(Action("Enregistrer le membre", async () =>
            {
                // The user id is always sent, so the change names its member even when no other
                // field is offered.
                var change = new Dictionary<string, object?> { ["user"] = S(member, "user") };
                if (name is not null) change["name"] = name.Text.Trim();
                if (memberClass is not null) change["class"] = Choice(memberClass);
                if (role is not null) change["access_role"] = Choice(role);
                await Mutate("/api/games/aion2/guild/member", change, "PUT");
                // selectedMember is cleared only after the PUT completes, so a failed save keeps
                // the current selection.
                selectedMember = null;
            }, true));
        });
    }

    /// <summary>
    /// Reads the event again from the server before showing it: "build" opens the group
    /// composition, the details fill the event's disclosure in place. With rerender the result
    /// replaces the page and errors go to the status line; without it errors reach the caller.
    /// </summary>
    private async Task RenderGuildEventSecure(string view, string action, string id, bool rerender = true)
    {
        // The revision is captured before the request; if it has changed by the time the reply
        // arrives, the reply is dropped.
        var version = revision;
        try
        {
            var reply = await Api("/api/games/aion2/guild?view=" + Encode(view) + "&action=" + Encode(action) + "&id=" + Encode(id));
            if (version != revision) return;
            // The reply is searched for the event with the same id. If it is missing, the throw
            // either lands on the status line or goes to the caller, depending on rerender.
            var e = Rows(P(P(reply, "guild"), "events")).FirstOrDefault(x => S(x, "id") == id);
            if (e.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Événement introuvable.");
            // "build" always opens the group editor. Otherwise rerender replaces the page with
            // this single event, and the in-place path fills the expander stored for this id, when
            // one exists.
            if (view == "build") EditEventGroups(e);
            else if (rerender) { content.Children.Clear(); renderedEvents.Clear(); RenderCompactEvents([e]); }
            else if (eventDisclosures.TryGetValue(id, out var disclosure))
                new EventCard { id = id, details = new StackPanel(), signups = Rows(P(e, "signups")), disclosure = disclosure, detailKey = S(guild, "id") + ":" + id, entry = new EventEntry { e = e, view = this } }.BuildDetails();
        }
        catch (Exception x) when (rerender && x is not OperationCanceledException)
        {
            // Errors are caught only when rerender is set and the operation was not cancelled. The
            // message is shown only if the page has not been redrawn in the meantime.
            if (version == revision) status.Text = x.Message;
        }
    }
}
