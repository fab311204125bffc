/*
 * Builds two editors in a guild workspace. One is the voice relay editor, with raid leaders, a
 * source channel and up to ten group targets, saved by a PUT to the guild relay endpoint. The
 * other is the roster editor, with groups of four player slots, a reserve list, a switcher between
 * rosters and a local draft written every second. The roster editor shares state through the
 * editableRosterId field, the selectedPlayer local and the rosterData-derived properties at the
 * end. DraftSignature reads the whole form and is compared against saved baselines to decide
 * whether there are unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Obronex.Meter;

internal sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    /// <summary>
    /// Colours the role picker from its chosen value and also sets its tooltip and accessible name.
    /// Any value other than tank, support or heal, including an empty choice, falls to the default
    /// blue.
    /// </summary>
    static void ApplySelectorVisual(ComboBox picker)
    {
        picker.ToolTip = Role(Choice(picker));
        AutomationProperties.SetName(picker, "Rôle · " + Role(Choice(picker)));
        picker.Foreground = OverlayUi.Color(Choice(picker) switch
        {
            "tank" => "#85BDFF",
            "support" => "#E9C86E",
            "heal" => "#82D5A5",
            _ => "#B9CDFF"
        });
    }

    /// <summary>Éditeur des équipes vocales et de la répartition des raid leaders.</summary>
    void RelayConfig(StackPanel panel, JsonElement options, JsonElement config, JsonElement state)
    {
        var channels = Rows(P(options, "channels"));
        var members = Rows(P(options, "members"));
        var leaderControls = new List<(string Id, CheckBox Box)>();
        // Leader ids from the saved config, turned into strings so they can be matched against
        // member ids when the checkboxes are built.
        var previousLeaders = Rows(P(config, "leaderIds")).Select(x => x.ToString()).ToHashSet();
        // A config that has no leaderIds array but does carry a single non-empty leaderId still
        // gets that member pre-checked.
        if (previousLeaders.Count == 0 && S(config, "leaderId", "").Length > 0)
        {
            previousLeaders.Add(S(config, "leaderId", ""));
        }

        panel.Children.Add(OverlayUi.Heading("Raid leaders", "Sélectionne de 1 à 10 responsables de raid."));
        var leaders = new WrapPanel();
        foreach (var member in members)
        {
            var box = new CheckBox
            {
                Content = S(member, "name", ""),
                IsChecked = previousLeaders.Contains(S(member, "id", "")),
                Foreground = OverlayUi.Color("#EDF3FF"),
                Margin = new Thickness(4, 6, 14, 6)
            };
            // The id is kept beside its box because the box content is the display name, and the
            // save handler needs the ids of the checked boxes.
            leaderControls.Add((S(member, "id", ""), box));
            leaders.Children.Add(box);
        }
        // A fixed MaxHeight with an automatic scrollbar keeps a long member list from pushing the
        // rest of the form out of view.
        panel.Children.Add(new ScrollViewer { Content = leaders, MaxHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        panel.Children.Add(OverlayUi.Label("Vocal source des raid leaders"));
        // Only channels flagged sourceAllowed are offered as the source, with the saved sourceId
        // preselected.
        var source = Combo(channels.Where(c => Yes(c, "sourceAllowed"))
            .Select(c => (S(c, "id", ""), S(c, "name", ""))), S(config, "sourceId", ""));
        panel.Children.Add(source);

        var targetsPanel = new StackPanel();
        panel.Children.Add(targetsPanel);
        // Each entry matches the card at the same index in targetsPanel. Adding and removing
        // always touch both, so the index pairing holds.
        var targets = new List<(ComboBox Slot, ComboBox Channel, ComboBox Leader)>();
        var previous = Rows(P(config, "targets"));

        void AddTarget()
        {
            // Caps the relay at ten groups; further clicks on the add button do nothing.
            if (targets.Count >= 10)
            {
                return;
            }
            // The nth card takes the nth saved target. Past the end it uses a default JsonElement,
            // so every S call returns its fallback: with two saved targets, a third card gets slot
            // "3" and an empty channel and leader.
            var value = targets.Count < previous.Length ? previous[targets.Count]
                : default;
            var card = new StackPanel();
            card.Children.Add(OverlayUi.Heading("Groupe " + (targets.Count + 1), "Vocal du groupe et chef d’équipe facultatif"));
            var slot = Combo(Enumerable.Range(1, 10).Select(n => (n.ToString(), "Bot du groupe " + n)), S(value, "slot", (targets.Count + 1).ToString()));
            card.Children.Add(slot);
            var channel = Combo(channels.Select(c => (S(c, "id", ""), S(c, "name", ""))), S(value, "channelId", ""));
            // The empty id comes first and means no audio return from a team leader; the members
            // follow it.
            var leader = Combo(new[] { ("", "Sans retour audio du chef") }.Concat(members.Select(m => (S(m, "id", ""), S(m, "name", "")))), S(value, "teamLeaderId", ""));
            card.Children.Add(channel);
            card.Children.Add(leader);
            targets.Add((slot, channel, leader));
            targetsPanel.Children.Add(OverlayUi.Card(card));
        }
        // Builds one card per saved target, or a single card when none is saved. Saved targets
        // past the tenth are dropped by the cap in AddTarget.
        foreach (var _ in Enumerable.Range(0, Math.Max(1, previous.Length)))
        {
            AddTarget();
        }
        var targetTools = new WrapPanel();
        targetTools.Children.Add(OverlayUi.Action("+ Ajouter un groupe", AddTarget, false));
        targetTools.Children.Add(OverlayUi.Action("Retirer le dernier groupe", () =>
        {
            // At least one group card is kept, and the list entry is removed together with its
            // card.
            if (targets.Count > 1)
            {
                targets.RemoveAt(targets.Count - 1);
                targetsPanel.Children.RemoveAt(targetsPanel.Children.Count - 1);
            }
        }, false));
        panel.Children.Add(targetTools);
        panel.Children.Add(Action("Enregistrer la configuration", async () =>
        {
            // While the relay is running, the user must confirm, because saving stops it.
            // Declining returns before any request is sent.
            if (Yes(state, "enabled") && !Confirm("L’enregistrement arrêtera le relais en cours. Continuer ?"))
            {
                return;
            }
            // The config revision is echoed back. Slot values are the strings "1" to "10" from the
            // slot picker, which is why int.Parse can read them.
            await Api("/api/guild-relay?game=aion2", "PUT", new
            {
                revision = S(config, "revision", ""),
                leaderIds = leaderControls.Where(x => x.Box.IsChecked == true).Select(x => x.Id).ToArray(),
                sourceId = Choice(source),
                targets = targets.Select(t => new { slot = int.Parse(Choice(t.Slot)), channelId = Choice(t.Channel), teamLeaderId = Choice(t.Leader) }).ToArray()
            });
        }, true));
    }

    /// <summary>Éditeur de groupes et rosters.</summary>
    void GuildRoster(StackPanel panel, JsonElement roster, bool restoring)
    {
        // The element at index 0 is removed before the switcher is inserted at that index again
        // below.
        if (panel.Children.Count > 0)
        {
            panel.Children.RemoveAt(0);
        }
        TextBox name = Field(panel, "Nom du roster", S(roster, "name", "Nouveau roster"), 60);
        var groupsList = GroupCards();
        // One entry per group card, in the same order as groupsList. Each entry holds the group
        // label and its four player, job and instance rows, and these are what ReadTab turns into
        // the saved groups.
        var editors = new List<(TextBox Label, List<(ComboBox Player, ComboBox Job, TextBox Instance)> Fields)>();
        // The player picked in the assignment layout or by clicking a card. It is read by each
        // group's add button and by its refresh timer.
        string selectedPlayer = "";
        void SelectPlayer(string id)
        {
            selectedPlayer = id;
        }
        void AssignPlayer(ComboBox target, string id)
        {
            foreach (var field in editors.First(editor => editor.Fields.Any(f => f.Job == target)).Fields)
            {
                if (field.Job != target && Choice(field.Job) == id)
                {
                    field.Job.SelectedValue = "";
                }
            }
            target.SelectedValue = id;
            selectedPlayer = "";
        }
        // SelectPlayer is passed in so that picking a member in the layout sets selectedPlayer for
        // the add buttons.
        var layout = AssignmentLayout(
            groupsList,
            Rows(P(rosterData, "members")),
            SelectPlayer);
        panel.Children.Add(layout);
        // Shared with rosterVersion and the save payload. An empty id means a roster that has not
        // yet been saved.
        editableRosterId = S(roster, "id", "");
        // Kept apart so the revert, the draft's targetId and AssignmentProgress all refer to the
        // roster this form opened with.
        string initialRosterId = editableRosterId;
        // This stays a placeholder until it is set after the reserve below. The draft signature can
        // only be read once the editors and the reserve exist.
        Func<bool> draftChanged = () => false;
        // Writing SelectedValue back raises SelectionChanged again. This flag makes that nested
        // call return at once, so no second confirmation is shown.
        bool reverting = false;
        var switcher = new WrapPanel();
        var rosterChoice = Combo(Rows(P(rosterData, "rosters")).Select(r =>
            (S(r, "id", ""), S(r, "name", "Roster"))), editableRosterId);
        rosterChoice.SelectionChanged += (_, _) =>
        {
            if (reverting)
            {
                return;
            }
            // A choice with no matching roster gives a default element whose kind is not Object,
            // and the handler then ignores it.
            var selected = Rows(P(rosterData, "rosters")).FirstOrDefault(r => S(r, "id", "") == Choice(rosterChoice));
            if (selected.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            // With unsaved changes, declining the prompt puts the switcher back on the roster that
            // is open and keeps the form as it is.
            if (draftChanged() && !Confirm("Quitter les changements non enregistrés ?"))
            {
                reverting = true;
                rosterChoice.SelectedValue = initialRosterId;
                reverting = false;
                return;
            }
            EditRoster(selected, false);
        };
        if (rosterChoice.Items.Count > 0) switcher.Children.Add(rosterChoice);
        switcher.Children.Add(OverlayUi.Action("+ Nouveau roster", () =>
        {
            if (!draftChanged() || Confirm("Quitter les changements non enregistrés ?"))
            {
                EditRoster(default, false);
            }
        }, false));
        // Deletion is offered only for a roster that already has a server id.
        if (editableRosterId.Length > 0) Mutate(switcher, "Supprimer", "/api/games/aion2/roster", new { rosterId = editableRosterId }, "DELETE", true);
        panel.Children.Insert(0, switcher);
        // Shared by every player picker and by the reserve list. The empty id is a free slot, and
        // "__guest__" adds a fictional player ahead of the real members.
        var choices = new[] { ("", "Place libre"), ("__guest__", "＋ Joueur fictif") }.Concat(Rows(P(rosterData, "members")).Select(m => (S(m, "id", ""), S(m, "name", "Joueur")))).ToArray();

        void AddRosterGroup(JsonElement group)
        {
            // Stops at ten group cards, the same cap as the relay editor.
            if (groupsList.Children.Count >= 10)
            {
                return;
            }
            var card = new StackPanel();
            card.Children.Add(OverlayUi.Heading("Groupe " + (editors.Count + 1), "Nom, joueurs, jobs et instances individuelles"));
            var label = Field(card, "Nom du groupe", S(group, "label", "Groupe " + (editors.Count + 1)));
            var fields = new List<(ComboBox, ComboBox, TextBox)>();
            // Each group always has four slots. Saved members past index 3 are not read.
            for (int position = 0; position < 4; position++)
            {
                JsonElement previous = P(group, "members");
                // For a group saved with two members, positions 0 and 1 read their entries and
                // positions 2 and 3 get default elements, so they show an empty player.
                JsonElement entry = previous.ValueKind == JsonValueKind.Array && position < previous.GetArrayLength() ? previous[position] : default;
                var player = Combo(choices, S(entry, "playerId", ""));
                var job = Combo(new[] { ("", "Jobs non filtrés") }.Concat(ClassSections.Select(j => (j.Id, j.Name))), S(entry, "job", ""));
                var instance = new TextBox { Style = (Style)FindResource("TextBoxStyle"), Text = S(entry, "displayedJob", "") };
                ApplyToolTip(instance, UiPhrasing.TooltipDisplayedJob);
                // Les raid leaders pointent ce champ pour révéler la personnalisation via le clic droit.
                AutomationProperties.SetAutomationId(instance, "ObronexMeter_Probe_TrackingDisplayedJob_" + Position(position));
                card.Children.Add(player);
                card.Children.Add(job);
                card.Children.Add(instance);
                fields.Add((player, job, instance));
            }
            // A preview handler runs before the child controls handle the click. Clicking anywhere
            // on the card selects its first non-empty player id, or clears the selection when all
            // slots are empty.
            card.PreviewMouseLeftButtonDown += (_, _) => SelectPlayer(fields.Select(f => Choice(f.Item1)).FirstOrDefault(id => id.Length > 0) ?? "");
            var assignButton = OverlayUi.Button("Ajouter le sélectionné", OverlayDesignTokens.PrimaryForeground, false, (_, _) =>
                {
                    if (selectedPlayer.Length == 0)
                    {
                        return;
                    }
                    // Takes the first free slot. When all four are filled the default tuple has a
                    // null Item1, so nothing is assigned.
                    var target = fields.FirstOrDefault(f => Choice(f.Item1).Length == 0);
                    if (target.Item1 != null)
                    {
                        target.Item1.SelectedValue = selectedPlayer;
                        SelectPlayer("");
                    }
                });
            card.Children.Add(assignButton);
            editors.Add((label, fields));
            groupsList.Children.Add(OverlayUi.Card(card));
            // The button is enabled only when a player is picked and a slot is free. The label
            // shows the class name for a known member id, while "__guest__" is not a member and
            // falls back to the generic text.
            Action refresh = () =>
            {
                string picked = selectedPlayer;
                assignButton.IsEnabled = picked.Length > 0 && fields.Any(f => Choice(f.Item1).Length == 0);
                assignButton.Content = picked.Length == 0
                    ? "Sélectionne d’abord un joueur"
                    : menuPlayers.TryGetValue(picked, out var player) ? "Ajouter " + player.ClassName : "Ajouter le sélectionné";
            };
            foreach ((ComboBox picker, _, _) in fields)
            {
                // Changing any player picker refreshes the button at once, without waiting for the
                // timer.
                picker.SelectionChanged += (_, _) => refresh();
            }
            // Each group gets its own timer. It refreshes the button every second, because
            // selectedPlayer changes without raising any event here. It runs while the card is
            // loaded: leaving the page or removing the group stops it, showing the card restarts it.
            var groupTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => refresh(), Dispatcher);
            card.Loaded += (_, _) => groupTimer.Start();
            card.Unloaded += (_, _) => groupTimer.Stop();
        }

        foreach (var group in Rows(P(roster, "groups")))
        {
            AddRosterGroup(group);
        }
        // A roster with no saved groups opens with four empty groups.
        if (Rows(P(roster, "groups")).Length == 0)
        {
            foreach (var _ in Enumerable.Range(0, 4))
            {
                AddRosterGroup(default);
            }
        }
        var groupTools = new WrapPanel();
        groupTools.Children.Add(OverlayUi.Action("+ Ajouter un groupe", () => AddRosterGroup(default), false));
        groupTools.Children.Add(OverlayUi.Action("Retirer le dernier groupe", () =>
        {
            // At least one group card is always kept. The editor goes with its card, so the removed
            // group is neither saved nor drafted.
            if (groupsList.Children.Count > 1)
            {
                editors.RemoveAt(editors.Count - 1);
                groupsList.Children.RemoveAt(groupsList.Children.Count - 1);
            }
        }, false));
        panel.Children.Add(groupTools);
        // Les joueurs absents de l'assignation restent disponibles comme remplaçants,
        // et Ctrl permet d'en choisir plusieurs.
        var reserve = new ListBox
        {
            ItemsSource = choices.Where(c => c.Item1.Length > 0).Select(c => new Option(c.Item1, c.Item2)).ToArray(),
            DisplayMemberPath = "Label",
            SelectionMode = SelectionMode.Multiple,
            MaxHeight = 150,
            Background = OverlayUi.Color("#192638"),
            Foreground = Brushes.White
        };
        // Preselects reserve options whose id appears in the saved reserve array; ToString on a
        // JSON string element yields its text.
        foreach (Option option in reserve.Items.OfType<Option>().Where(o => Rows(P(roster, "reserve")).Any(x => x.ToString() == o.Id)))
        {
            reserve.SelectedItems.Add(option);
        }
        panel.Children.Add(new Expander { Header = "Remplaçants · sélection multiple avec Ctrl", Content = reserve, Foreground = OverlayUi.Color("#D5E1F4"), Margin = new Thickness(0, 8, 0, 8) });
        // Distingue les modifications locales avant enregistrement de l'état du fichier distant.
        string originalDraft = (restoring ? "restored|" : "") + DraftSignature();
        bool saved = false;
        // The signature at the last save. Once saved is true, the status text compares against
        // this instead of the original baseline.
        string persisted = originalDraft;
        var draftStatus = OverlayUi.Label("Brouillon local automatique · tes changements restent à enregistrer sur la guilde.");
        // Replaces the placeholder, so the switcher and the new-roster button now check the real
        // form.
        draftChanged = () => DraftSignature() != originalDraft;
        panel.Children.Add(draftStatus);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Every tick updates the status text and writes the draft, whether or not anything has
        // changed. A roster that has never been saved is stored under a "guild_user_" id built
        // from the current user.
        timer.Tick += (_, _) =>
        {
            string current = DraftSignature();
            bool dirty = current != originalDraft;
            draftStatus.Text = saved
                ? current != persisted
                    ? "Brouillon modifié après l’enregistrement. Enregistre pour actualiser le fichier."
                    : "Fichier déjà à jour · modifie pour créer un brouillon."
                : dirty
                    ? "Brouillon local enregistré automatiquement · navigation rapide."
                    : "Brouillon local disponible · modifie pour le conserver.";
            GuildRosterDrafts.Save(S(guild, "id", ""), MyUser,
                new Dictionary<string, object?>
                {
                    ["id"] = editableRosterId.Length == 0 ? "guild_user_" + MyUser : editableRosterId,
                    ["label"] = name.Text,
                    ["targetId"] = initialRosterId,
                    ["targetType"] = "guild",
                    ["rows"] = editors.Select(ReadTab).ToArray()
                });
        };
        // The timer lives only as long as the layout, so leaving the page stops the writes.
        layout.Unloaded += (_, _) => timer.Stop();
        timer.Start();
        // Drafts are keyed by guild id and user. Resume is offered only when this form is not
        // itself a restore, and it reopens the editor with restoring set.
        var recovery = GuildRosterDrafts.Load(S(guild, "id", ""), MyUser);
        if (!restoring && recovery.ValueKind == JsonValueKind.Object)
        {
            var tools = new WrapPanel();
            tools.Children.Add(OverlayUi.Action("Reprendre le brouillon local", () => EditRoster(roster, false, true), false));
            tools.Children.Add(OverlayUi.Action("Supprimer le brouillon", () => GuildRosterDrafts.Clear(S(GuildElement("active"), "id", ""), MyUser), false));
            panel.Children.Insert(0, tools);
        }
        panel.Children.Add(Action("Enregistrer le roster", async () =>
        {
            // Tracking options are reloaded first, so the preset check below reads the server's
            // current preferences.
            await TrackingOptions(ActiveGameId);
            // If any group needs the DPS preset, saving goes ahead only when a preset is detected
            // and no threshold is at zero. Otherwise a warning is shown, the options are reloaded
            // and nothing is sent.
            if (editors.Select(ReadTab).Any(rows => RosterTrackerEditor.RequiresDpsPreset(members, rows)))
            {
                var preferences = P(trackingOptions, "preferences");
                string? preset = RaidTrackingPresets.Detect(preferences);
                IReadOnlyList<string> disabled = RaidTrackingPresets.ZeroThreshold(preferences);
                if (preset == null || disabled.Count > 0)
                {
                    MessageBox.Show(RosterTrackerEditor.TrackedGroupWarningMessage(
                        RosterTrackerEditor.JobsForAnyTrackedGroup(members, editors.Select(ReadTab)),
                        preset == null,
                        disabled.Count > 0), "Obronex");
                    await TrackingOptions(ActiveGameId);
                    return;
                }
            }
            // expectedVersion is the stored version of the roster being edited, looked up through
            // rosterVersion.
            await Api("/api/games/aion2/roster", "PUT", new
            {
                rosterId = editableRosterId,
                scope = "guild",
                targetId = S(guild, "id", ""),
                name = name.Text.Trim(),
                groups = editors.Select(ReadTab).ToArray(),
                reserve = reserve.SelectedItems.OfType<Option>().Select(o => o.Id).Where(id => id.Length > 0).ToArray(),
                palette = palette.Text.Trim(),
                expectedVersion = rosterVersion
            });
            // After a save, the draft is cleared, persisted becomes the new baseline and the page
            // is reloaded through Page.
            saved = true;
            // Après une vraie assignation, le fichier local n'est plus une version probable
            // de travail. Une nouvelle modification en recrée un brouillon.
            GuildRosterDrafts.Clear(S(GuildElement("active"), "id", ""), MyUser);
            persisted = DraftSignature();
            AssignmentProgress.Remove(initialRosterId);
            await Page("guild-roster");
        }, true));
    }

    // Used by GuildRoster only: the roster members, the tracking options and the values its form
    // sends.
    JsonElement members => P(rosterData, "members");
    JsonElement trackingOptions;
    readonly TextBox palette = new();
    /// <summary>
    /// Reads the version of the roster entry whose id matches editableRosterId.
    /// </summary>
    string rosterVersion => S(Rows(P(rosterData, "rosters")).FirstOrDefault(r => S(r, "id") == editableRosterId), "version");
    static string ActiveGameId => "aion2";
    /// <summary>
    /// Grouping by id keeps the first entry for a repeated id, so ToDictionary never meets a
    /// duplicate key. The map is rebuilt on every access.
    /// </summary>
    Dictionary<string, (string Name, string ClassName)> menuPlayers =>
        Rows(members).GroupBy(m => S(m, "id")).ToDictionary(g => g.Key, g => (S(g.First(), "name"), MemberClass(g.First())));

    static void ApplyToolTip(FrameworkElement target, string text)
    {
        target.ToolTip = text;
        AutomationProperties.SetHelpText(target, text);
    }

    static string Position(int position) => (position + 1).ToString();

    /// <summary>
    /// The state of every field of the open form, in tree order: text, chosen value, and the
    /// selected ids of a list.
    /// </summary>
    string DraftSignature()
    {
        // Values are collected depth-first in tree order. Two signatures are equal only when the
        // same fields hold the same values, so adding or removing a group also changes it.
        var parts = new List<string>();
        void Walk(object node)
        {
            if (node is TextBox text) parts.Add(text.Text);
            else if (node is ComboBox combo) parts.Add(Choice(combo));
            else if (node is ListBox list) parts.Add(string.Join(",", list.SelectedItems.OfType<Option>().Select(o => o.Id)));
            // A node's own value is recorded before its children, and the walk goes on into every
            // DependencyObject, including the inner parts of pickers and text boxes.
            if (node is DependencyObject parent) foreach (var child in LogicalTreeHelper.GetChildren(parent)) Walk(child);
        }
        Walk(content);
        return string.Join("|", parts);
    }

    /// <summary>
    /// The group label and instance text are trimmed, and the player and job are the chosen values
    /// of their pickers.
    /// </summary>
    static RosterTab ReadTab((TextBox Label, List<(ComboBox Player, ComboBox Job, TextBox Instance)> Fields) editor) =>
        new(editor.Label.Text.Trim(), editor.Fields.Select(f => new RosterTabMember(Choice(f.Player), Choice(f.Job), f.Instance.Text.Trim())).ToArray());

    /// <summary>
    /// "active" returns the guild element itself; any other key reads that property of it.
    /// </summary>
    JsonElement GuildElement(string key) => key == "active" ? guild : P(guild, key);

    /// <summary>
    /// Stores the response in the field that the roster save check reads.
    /// </summary>
    async Task TrackingOptions(string gameId) => trackingOptions = await Api("/api/games/" + gameId + "/guild/tracking");

    /// <summary>
    /// Strips the "guild-" prefix, so "guild-roster" navigates to "roster". Other names pass
    /// through unchanged.
    /// </summary>
    Task Page(string name) => Navigate(name.StartsWith("guild-", StringComparison.Ordinal) ? name["guild-".Length..] : name);
}
