using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Obronex.Meter;

internal sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    private void RenderRosterDiscord()
    {
        // Members without manageRosters see only the notice, and no channel control is built.
        if (!Can("manageRosters"))
        {
            content.Children.Add(OverlayUi.Label("La configuration Discord est réservée aux responsables de la guilde."));
            return;
        }
        var channel = P(rosterData, "rosterChannel");
        content.Children.Add(OverlayUi.Heading("Publications des rosters",
            S(channel, "channelName").Length > 0 ? "Salon actuel · #" + S(channel, "channelName") : "Choisis le salon des images de roster."));
        var controls = new WrapPanel();
        var input = new TextBox { Text = S(channel, "channelId"), MaxLength = 20, Width = 240, ToolTip = "Identifiant Discord du salon" };
        OverlayUi.Input(input);
        controls.Children.Add(input);
        controls.Children.Add(Action("Enregistrer", async () =>
        {
            var value = input.Text.Trim();
            // Discord channel ids are snowflakes of 17 to 20 digits. The text box's MaxLength of
            // 20 matches the upper bound, and the exception surfaces through Action.
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{17,20}$"))
            {
                throw new InvalidOperationException("Identifiant du salon invalide.");
            }
            await Api("/api/games/aion2/guild/rosters/channel", "POST", new { channelId = value });
        }));
        content.Children.Add(controls);
    }

    /// <summary>
    /// Default colour is the neutral tag background. The status pill passes a green tone for open
    /// events.
    /// </summary>
    private static System.Windows.Controls.Border Pill(string text, string color = "#26354B")
    {
        var label = OverlayUi.Label(text);
        label.FontSize = 10;
        label.Margin = new Thickness(0);
        return new System.Windows.Controls.Border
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
        header.Children.Clear();
        header.Children.Add(new TextBlock { Text = S(guild, "name"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.AliceBlue, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = S(guild, "server") + " · " + S(guild, "tag") + " · " + Rows(P(guild, "members")).Length + " membres" });
    }

    private static DateTimeOffset EventStart(JsonElement e) =>
        DateTimeOffset.TryParse(S(e, "date"), out var value) ? value : DateTimeOffset.MaxValue;

    private static string EventPhase(JsonElement e) => S(e, "status") switch
    {
        "cancelled" => "Annulé",
        "closed" => "Inscriptions fermées",
        _ => EventStart(e) <= DateTimeOffset.UtcNow ? "En cours" : "Inscriptions ouvertes",
    };

    private void RenderCompactEvents(JsonElement[]? selectedEvents = null)
    {
        if (selectedEvents is null)
        {
            var views = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (key, label) in new[] { ("open", "Ouverts"), ("mine", "Mes inscriptions"), ("all", "Tous") })
            {
                // Switching filters clears the whole content and the rendered-event set before
                // redrawing, so a card never shows up twice.
                views.Children.Add(OverlayUi.Action(label, () => { eventFilter = key; content.Children.Clear(); renderedEvents.Clear(); RenderCompactEvents(); }, eventFilter == key));
            }
            // Creation belongs to event management only.
            if (Can("manageEvents"))
            {
                views.Children.Add(OverlayUi.Action("+ Créer un événement", CreateEvent));
            }
            content.Children.Add(views);
        }
        // Sort order is the requested event first, then open before any other status, then by
        // start time. Building the filter bar only on an unfiltered call keeps a caller passing
        // its own selectedEvents from getting a second bar.
        var events = selectedEvents ?? Rows(P(guild, "events"))
            .Where(e => eventFilter switch { "open" => S(e, "status") == "open", "mine" => Rows(P(e, "signups")).Any(s => Yes(s, "isMe")), _ => true })
            .OrderBy(e => S(e, "id") == requestedEvent ? 0 : 1)
            .ThenBy(e => S(e, "status") != "open")
            .ThenBy(e => EventStart(e) <= DateTimeOffset.UtcNow ? -EventStart(e).Ticks : EventStart(e).Ticks).ToArray();
        if (events.Length == 0)
        {
            content.Children.Add(OverlayUi.Card(OverlayUi.Heading(eventFilter == "mine" ? "Aucune inscription" : "Pas de sortie ouverte", eventFilter == "mine" ? "Inscris-toi à un événement depuis l’onglet Ouverts." : "Les nouveaux événements de la guilde apparaîtront ici.")));
            return;
        }
        var list = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        content.Children.Add(list);
        foreach (var e in events)
        {
            var id = S(e, "id"); renderedEvents.Add(id);
            var item = new StackPanel();
            var topic = new Grid();
            topic.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            topic.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The start is converted to local time only when it is real, because MaxValue has no
            // room for a positive offset shift.
            var start = EventStart(e); if (start != DateTimeOffset.MaxValue) start = start.ToLocalTime();
            var calendar = new StackPanel();
            calendar.Children.Add(new TextBlock { Text = start == DateTimeOffset.MaxValue ? "—" : start.ToString("dd"), FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = OverlayUi.Color("#E2CA91"), HorizontalAlignment = HorizontalAlignment.Center });
            calendar.Children.Add(new TextBlock { Text = start == DateTimeOffset.MaxValue ? "" : start.ToString("MMM", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")).ToUpperInvariant(), FontSize = 10, Foreground = OverlayUi.Color("#9DADC6"), HorizontalAlignment = HorizontalAlignment.Center });
            topic.Children.Add(new Border { Background = OverlayUi.Color("#24334B"), CornerRadius = new CornerRadius(11), Padding = new Thickness(5, 8, 5, 8), Margin = new Thickness(0, 0, 10, 0), Child = calendar });
            var copy = new StackPanel(); System.Windows.Controls.Grid.SetColumn(copy, 1);
            copy.Children.Add(new TextBlock { Text = S(e, "name"), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.AliceBlue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 6) });
            var tags = new WrapPanel();
            tags.Children.Add(Pill(S(e, "type", "Sortie de guilde")));
            tags.Children.Add(Pill(EventPhase(e), S(e, "status") == "open" ? "#24473E" : "#29354A"));
            tags.Children.Add(Pill(start == DateTimeOffset.MaxValue ? "Horaire à confirmer" : start.ToString("ddd HH:mm", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))));
            copy.Children.Add(tags);
            topic.Children.Add(copy);
            item.Children.Add(topic);
            var signups = Rows(P(e, "signups"));
            var mine = signups.FirstOrDefault(s => Yes(s, "isMe"));
            // FirstOrDefault on a JsonElement array returns default(JsonElement), whose kind is
            // Undefined, so that kind means "not signed up".
            var mineSignedUp = mine.ValueKind != JsonValueKind.Undefined;
            item.Children.Add(OverlayUi.Label(signups.Length + " inscrit(s)" + (mineSignedUp ? " · Ton rôle : " + Role(S(mine, "role", "")) : ""))); ((FrameworkElement)item.Children[^1]).Margin = new Thickness(0, 10, 0, 6);
            if (S(e, "status") == "open")
            {
                var buttons = new WrapPanel();
                if (!mineSignedUp) buttons.Children.Add(Action("M’inscrire", () => Mutate("/api/games/aion2/guild/events/signup", new { id, action = "join" })));
                else Mutate(buttons, "Me désinscrire", "/api/games/aion2/guild/events/signup", new { id, action = "leave" }, solid: false);
                item.Children.Add(buttons);
                var picker = new StackPanel();
                var myRole = Combo([("auto", "Mon rôle automatique"), ("tank", "Tank"), ("heal", "Soin"), ("support", "Support"), ("dps", "DPS")], S(mine, "role", "auto"));
                // Changing the combo sets editing, which is cleared again only by saving. Nothing
                // is sent until the save button is pressed. A null selection is saved as "auto".
                myRole.SelectionChanged += (_, _) => editing = true; picker.Children.Add(myRole); picker.Children.Add(Action("Enregistrer mon rôle", async () => { editing = false; await Api("/api/games/aion2/guild/events/signups", "PUT", new { id, role = myRole.SelectedValue ?? "auto" }); }, false));
                item.Children.Add(new Expander { Header = "Choisir mon rôle", Content = picker, Foreground = OverlayUi.Color("#A9BAD4"), Margin = new Thickness(0, 6, 0, 0) });
            }

            // Participant rosters are hidden behind a disclosure by default so a
            // busy month of events stays compact.
            var details = new StackPanel();
            // The key includes the guild id, so an event id reused in another guild does not
            // reopen its details.
            var detailKey = S(guild, "id") + ":" + id;
            var disclosure = new Expander
            {
                Header = "Détails · groupes et participants",
                Foreground = OverlayUi.Color("#B8C8DF"),
                Margin = new Thickness(0, 8, 0, 0),
            };
            // builtDetails stops repeated Expanded events from reloading. It is reset on failure
            // so that opening the disclosure again retries.
            var builtDetails = false;
            async System.Threading.Tasks.Task LoadDetails()
            {
                builtDetails = true;
                details.Children.Clear();
                details.Children.Add(OverlayUi.Label("Actualisation sécurisée…"));
                try
                {
                    var report = RenderGuildEventSecure("event-details", "open-details", id, false);
                    await report;
                    // The expanded state is remembered only after a successful load, so a failed
                    // load is not reopened on the next rerender.
                    expandedEvents[detailKey] = true;
                    status.Text = "Détails de l’événement actualisés";
                }
                catch (Exception ex)
                {
                    // On failure the disclosure is collapsed and the error is shown in its place.
                    disclosure.IsExpanded = false;
                    builtDetails = false;
                    details.Children.Clear();
                    details.Children.Add(OverlayUi.Label("Actualisation impossible : " + ex.Message));
                }
            }
            disclosure.Expanded += async (_, _) =>
            {
                if (builtDetails)
                {
                    return;
                }
                await LoadDetails();
            };
            disclosure.Collapsed += (_, _) => expandedEvents[detailKey] = false;
            item.Children.Add(disclosure);
            // Details load before IsExpanded is set, so builtDetails is already true when the
            // Expanded handler runs, and the handler does not start a second load.
            if (expandedEvents.GetValueOrDefault(detailKey))
            {
                // Background rerenders preserve the disclosure the user opened.
                _ = LoadDetails();
                disclosure.IsExpanded = true;
            }
            if (Can("manageEvents"))
            {
                var roster = new WrapPanel();
                roster.Children.Add(OverlayUi.Action("Composer les groupes", () => _ = RenderGuildEventSecure("build", "roster-build", id)));
                // The toggle flips between open and closed. On a cancelled event it shows
                // "Rouvrir" and sets the status to open.
                Mutate(roster, S(e, "status") == "open" ? "Fermer" : "Rouvrir", "/api/games/aion2/guild/events/status", new { id, status = S(e, "status") == "open" ? "closed" : "open" }, "PUT", solid: false);
                if (S(e, "status") != "cancelled") Mutate(roster, "Annuler la sortie", "/api/games/aion2/guild/events/status", new { id, status = "cancelled" }, "PUT", solid: true);
                Mutate(roster, "Publier sur Discord", "/api/games/aion2/guild/events/publish", new { id }, solid: true);
                item.Children.Add(new Expander { Header = "Gérer cet événement", Content = roster, Foreground = OverlayUi.Color("#8FA3C1"), Margin = new Thickness(0, 8, 0, 0) });
            }
            var card = new Border { Background = OverlayUi.Color("#1A2639"), BorderBrush = OverlayUi.Color("#34455F"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), Child = item, VerticalAlignment = VerticalAlignment.Top };
            list.Children.Add(card);
            if (id == requestedEvent)
            {
                // requestedEvent is cleared after its first match, so later rerenders neither
                // highlight it again nor scroll to it.
                card.BorderBrush = OverlayUi.Color("#D9BC75"); card.Loaded += (_, _) => card.BringIntoView(); requestedEvent = null;
            }
        }
    }

    private async System.Threading.Tasks.Task RenderMemberProfile(int version, string user)
    {
        var report = await Api("/api/games/aion2/guild/member/insights?user=" + Uri.EscapeDataString(user), "GET");
        // The profile request may return after the view has moved on. A changed revision means the
        // report is stale and gets dropped.
        if (version != revision)
        {
            return;
        }
        var character = P(report, "character");
        // When the report carries a character object, the profile opens in a separate window and
        // the list view is restored. The inline profile below is used only when there is no
        // character object.
        if (character.ValueKind == JsonValueKind.Object)
        {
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
            // Dates are checked with the current culture but parsed with the invariant culture. A
            // day that passes the check can still fail or differ when parsed.
            charts.Children.Add(new ProgressChart(metric.Item1, progress.Where(p => DateTime.TryParse(p.Day, out _)).Select(p => new ProgressPoint(DateTime.Parse(p.Day, System.Globalization.CultureInfo.InvariantCulture), metric.Item3(p))), metric.Item2) { Width = 280, Margin = new Thickness(0, 0, 10, 8) });
        }
        content.Children.Add(charts);

        content.Children.Add(OverlayUi.Heading("Inscriptions aux sorties · 90 jours", "Les inscriptions ne confirment pas une présence en raid. " + S(P(report, "totals"), "registrations", "0") + " inscription(s), dont " + S(P(report, "totals"), "upcoming", "0") + " à venir."));
        var registrations = Rows(P(report, "registrations"));
        if (registrations.Length == 0) content.Children.Add(OverlayUi.Label("Aucune inscription enregistrée sur cette période."));
        foreach (var e in registrations)
        {
            // A date that cannot be parsed is shown as the raw string instead of being dropped.
            var date = DateTimeOffset.TryParse(S(e, "date"), out var value) ? value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : S(e, "date");
            var phase = S(e, "status") switch { "open" => "Ouvert", "closed" => "Fermé", "cancelled" => "Annulé", _ => S(e, "status") };
            content.Children.Add(OverlayUi.Card(OverlayUi.Label(S(e, "name") + " · " + date + " · " + phase + " · " + Role(S(e, "role")))));
        }
        var managed = Rows(P(guild, "members")).FirstOrDefault(x => S(x, "user") == user);
        // The manage button needs both the member in the loaded guild list and at least one of the
        // three member permissions.
        if (managed.ValueKind == JsonValueKind.Object && (Can("renameMembers") || Can("editMemberClass") || Can("manageRoles")))
        {
            content.Children.Add(OverlayUi.Action("Gérer ce membre", () => EditMember(managed)));
        }
    }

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
        // Initials take the first text element of up to two words, so a combining sequence or
        // surrogate pair stays whole. For example, "Élise Marchand" gives "ÉM", and a single word
        // gives one letter.
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => System.Globalization.StringInfo.GetNextTextElement(word))).ToUpperInvariant();
        var role = S(m, "access_role", "member");
        // The owner flag overrides access_role for the label, but the colour below still follows
        // access_role alone.
        var owner = Yes(m, "isOwner") ? "Chef de guilde" : role switch { "deputy" => "Adjoint", "admin" => "Administrateur", "moderator" => "Modérateur", _ => "Membre" };
        var ownerTone = role switch { "deputy" => "#BD9B5E", "admin" => "#9A88D7", "moderator" => "#65A4A3", _ => "#51749A" };
        var accent = OverlayUi.Color(ownerTone);
        // The avatar URL is passed on only when GameArtwork allows it, and null otherwise.
        return new MemberRow(S(m, "user"), name + (Yes(m, "isMe") ? " · toi" : ""), MemberClass(m) + " · niveau " + S(m, "level", "?"), initials, owner, S(m, "dkp", "0"), accent, GameArtwork.GuildAvatarAllowed(S(m, "avatarUrl")) ? S(m, "avatarUrl") : null, Metric(m, "gearScore", "GS"), Metric(m, "combatPower", "Puissance"), Rows(P(m, "history")).Select(p => JsonSerializer.Deserialize<CharacterProgressPoint>(p, SiteCharacter.JsonOptions)).Where(p => p is not null).TakeLast(90).Cast<CharacterProgressPoint>().ToArray(), "0", "0", Visibility.Collapsed);
    }

    private static string Metric(JsonElement member, string key, string label)
    {
        // The negated comparison also rejects NaN, which fails every comparison, so NaN, negative
        // numbers and missing values all show a dash.
        if (!double.TryParse(S(member, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !(value >= 0))
        {
            return label + " —";
        }
        // The format groups thousands and keeps up to three decimals. For example, 12345.5 becomes
        // "12,345.5" and 3000 becomes "3,000", with separators from the current culture.
        return label + " " + value.ToString("#,0.###");
    }
}
