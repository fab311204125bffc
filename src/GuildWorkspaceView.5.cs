using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Obronex.Meter;

sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    private sealed partial class ir
    {
        internal void AddGroup(JsonElement group)
        {
            // Groups are capped at 20. Past that, AddGroup does nothing and gives no message.
            if (editors.Count >= 20)
                return;

            var box = new StackPanel();
            var name = new TextBox
            {
                MaxLength = 60,
                Text = S(group, "name", $"Groupe {editors.Count + 1}"),
                Margin = new Thickness(0, 0, 0, 6),
                MinHeight = 28,
                ToolTip = "Nom du groupe"
            };
            OverlayUi.Input(name);
            AutomationProperties.SetName(name, "Nom du groupe");
            box.Children.Add(name);
            var slots = new List<(ComboBox Role, ComboBox Person, TextBox Guest)>();
            editors.Add((name, slots));
            var values = Rows(P(group, "slots")).ToList();
            // A saved group with exactly four slots gets an empty support slot inserted at index
            // 1, so it lines up with the five-slot default order tank, support, heal, dps, dps.
            if (values.Count == 4) values.Insert(1, JsonSerializer.SerializeToElement(new { role = "support", user = (string?)null }));
            // With no saved slots, the group falls back to the five default roles. Otherwise each
            // saved slot keeps its role, and a missing role reads as "dps".
            var expectedRoles = values.Count > 0 ? values.Select(x => S(x, "role", "dps")).ToArray() : ["tank", "support", "heal", "dps", "dps"];
            for (var n = 0; n < expectedRoles.Length; n++)
            {
                var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(56) });
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                var role = RolePicker(expectedRoles[n]);
                row.Children.Add(role);
                var savedGuest = n < values.Count ? S(values[n], "guestName", "") : "";
                // A non-empty guestName takes priority over any saved user, so the picker opens on
                // the guest entry rather than a member.
                var person = Combo(choices, savedGuest.Length > 0 ? "__guest__" : n < values.Count ? S(values[n], "user", "") : "");
                person.MinWidth = 0;
                person.Margin = new Thickness(0, 2, 0, 2);
                Grid.SetColumn(person, 1);
                row.Children.Add(person);
                BindPlayerDrop(person, SelectedPlayer, id => cwh(person, id));
                var guest = new TextBox { Text = savedGuest.Length > 0 ? savedGuest : "Invité", MaxLength = 60, ToolTip = "Nom du joueur fictif", Visibility = savedGuest.Length > 0 ? Visibility.Visible : Visibility.Collapsed };
                OverlayUi.Input(guest);
                AutomationProperties.SetName(guest, "Nom du joueur fictif");
                var guestBox = new StackPanel();
                // The person picker is moved out of the row into a stack with the guest name box,
                // so the name box shows directly under it in column 1.
                row.Children.Remove(person);
                guestBox.Children.Add(person);
                guestBox.Children.Add(guest);
                Grid.SetColumn(guestBox, 1);
                row.Children.Add(guestBox);
                slots.Add((role, person, guest));
                // Choosing the guest entry shows the name box, and any other choice hides it.
                // Choosing a real member also goes through cwh, the same call used when a player
                // is dropped onto the slot.
                person.SelectionChanged += (_, _) =>
                {
                    var chosen = Choice(person);
                    guest.Visibility = chosen == "__guest__" ? Visibility.Visible : Visibility.Collapsed;
                    if (chosen.Length > 0 && chosen != "__guest__") cwh(person, chosen);
                };
                box.Children.Add(row);
            }
            var card = GuildCard(box);
            card.Padding = new Thickness(8);
            card.Margin = new Thickness(3);
            groups.Children.Add(card);
        }

        internal string SelectedPlayer() => selectedPlayer;

        internal void AddEmptyGroup() => AddGroup(default);

        internal void RemoveLastGroup()
        {
            // At least one group always remains. Removing drops the last editor and the last card
            // together, so editors and groups.Children stay index-aligned.
            if (editors.Count <= 1) return;
            editors.RemoveAt(editors.Count - 1);
            groups.Children.RemoveAt(groups.Children.Count - 1);
        }

        /// <summary>
        /// The signature joins the name, each group's slots as role=person~guestText, and the
        /// reserve ids. The guest text is included even while its box is hidden, so editing it
        /// still counts as a change.
        /// </summary>
        internal string DraftSignature() => name.Text + "|" + string.Join("|", editors.Select(group => group.Item1.Text + ":" + string.Join(",", group.Item2.Select(slot => Choice(slot.Item1) + "=" + Choice(slot.Item2) + "~" + slot.Item3.Text)))) + "|" + string.Join(",", reserve.SelectedItems.OfType<Option>().Select(o => o.Id));

        internal bool DraftChanged() => DraftSignature() != originalDraft;

        internal Dictionary<string, object?> Payload()
        {
            // Anyone placed in a slot is filtered out of the reserve below, so a member never
            // appears in both places.
            var assigned = editors.SelectMany(g => g.Item2).Select(s => Choice(s.Item2)).ToHashSet();
            var payload = new Dictionary<string, object?>
            {
                ["schemaVersion"] = 2,
                ["name"] = name.Text,
                ["groups"] = editors.Select(g => new { name = g.Item1.Text, slots = g.Item2.Select(s =>
                {
                    var user = Choice(s.Item2);
                    // The "__guest__" marker is never sent as a user. A guest slot sends user null
                    // plus a trimmed guestName, and an empty choice sends user null alone.
                    var item = new Dictionary<string, object?> { ["role"] = Choice(s.Item1), ["user"] = user.Length > 0 && user != "__guest__" ? user : null };
                    if (user == "__guest__") item["guestName"] = s.Item3.Text.Trim();
                    return item;
                }).ToArray() }).ToArray(),
                ["reserve"] = reserve.SelectedItems.OfType<Option>().Select(o => o.Id).Where(id => !assigned.Contains(id)).ToArray()
            };
            // The id is sent only when the current roster has one, so a new roster is created
            // rather than updated.
            if (S(cwd.roster, "id").Length > 0) payload["id"] = S(cwd.roster, "id");
            return payload;
        }

        internal void PersistDraft()
        {
            // Nothing is written after a save or discard, or while the form still matches the
            // state it opened with.
            if (saved || !DraftChanged()) return;
            var signature = DraftSignature();
            // The same unsaved state is never written twice. persisted is updated only when the
            // write succeeds, so a failed write is retried on the next tick.
            if (signature == persisted) return;
            if (GuildRosterDrafts.Save(S(cwd.cvz.guild, "id"), cwd.cvz.MyUser, Payload()))
            {
                persisted = signature;
                draftStatus.Text = "Brouillon local enregistré à " + DateTime.Now.ToString("HH:mm:ss");
            }
            else draftStatus.Text = "Brouillon local indisponible · enregistre la composition avant de fermer.";
        }

        internal void OnTimerTick(object sender, EventArgs args) => PersistDraft();

        internal void OnUnloaded(object sender, RoutedEventArgs args)
        {
            // The timer is stopped first so no tick can run alongside this final write.
            timer.Stop();
            PersistDraft();
        }

        internal void Discard()
        {
            timer.Stop();
            // Setting saved blocks PersistDraft, so a later unload cannot write the discarded
            // state back as a draft.
            saved = true;
            var normal = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(recovery)!;
            // The recovery id is removed when that roster no longer exists on the server, so the
            // reload does not point at a deleted roster.
            if (normal.TryGetValue("id", out var id) && !Rows(P(cwd.cvz.rosterData, "rosters")).Any(r => S(r, "id") == id.GetString())) normal.Remove("id");
            cwd.cvz.EditRoster(JsonSerializer.SerializeToElement(normal), true);
        }

        internal async Task Save()
        {
            // Every guest slot must have a non-blank name before anything is sent.
            if (editors.Any(g => g.Item2.Any(s => Choice(s.Item2) == "__guest__" && s.Item3.Text.Trim().Length == 0)))
                throw new InvalidOperationException("Renseigne le nom de chaque joueur fictif.");
            var j = await cwd.cvz.Api("/api/games/aion2/roster", "PUT", Payload());
            // These steps run only after the PUT returns without throwing. If it fails, the draft
            // and timer are kept.
            saved = true;
            timer.Stop();
            GuildRosterDrafts.Clear(S(cwd.cvz.guild, "id"), cwd.cvz.MyUser);
            // If the response has no id, the current editable roster id is kept.
            cwd.cvz.editableRosterId = S(j, "id", cwd.cvz.editableRosterId);
        }
    }

    private sealed class SlotLookup
    {
        public ComboBox target = null!;

        internal bool HoldsTarget((TextBox, List<(ComboBox, ComboBox, TextBox)>) group) => group.Item2.Any(IsTarget);

        internal bool IsTarget((ComboBox, ComboBox, TextBox) slot) => slot.Item2 == target;
    }

    private sealed class DraftTools
    {
        public WrapPanel tools = null!;
        public ir editor = null!;

        internal void DiscardDraft()
        {
            GuildRosterDrafts.Clear(S(editor.cwd.cvz.guild, "id"), editor.cwd.cvz.MyUser);
            // This clears only the stored draft and hides the tools. The controls on screen are
            // left as they are.
            tools.Visibility = Visibility.Collapsed;
        }
    }

    private sealed class CompositionBuilder
    {
        public JsonElement e;
        public GuildWorkspaceView view = null!;

        internal void Build(StackPanel panel)
        {
            var scope = new jf { builder = this };
            // For "Ludra" (case-insensitive), the builder does not require the composition to
            // load.
            scope.free = S(e, "type").Equals("Ludra", StringComparison.OrdinalIgnoreCase);
            scope.signups = Rows(P(e, "signups"));
            scope.ids = scope.signups.Select(m => S(m, "user")).ToHashSet();
            // Only guild members whose user id appears in the signups are offered as choices.
            scope.people = Rows(P(view.guild, "members")).Where(scope.IsSignedUp).ToArray();
            scope.groups = GroupCards();
            scope.editors = new List<(TextBox, List<(string, ComboBox)>)>();
            scope.selected = "";
            panel.Children.Add(view.AssignmentLayout(scope.groups, scope.people, scope.SelectPlayer));
            scope.choices = new[] { ("", "Place libre") }.Concat(scope.people.Select(m => (S(m, "user"), S(m, "name")))).ToArray();
            scope.roles = Rows(P(e, "composition"));
            // The composition may come as a JSON array or as a string holding JSON. The parsed
            // rows are cloned because the document is disposed.
            if (scope.roles.Length == 0)
                try
                {
                    using var jsonDocument = JsonDocument.Parse(S(e, "composition", ""));
                    scope.roles = Rows(jsonDocument.RootElement).Select(x => x.Clone()).ToArray();
                }
                catch
                {
                    scope.roles = [];
                }
            if (scope.roles.Length == 0 && !scope.free)
            {
                panel.Children.Add(OverlayUi.Label("Composition indisponible. Recharge les activités."));
                return;
            }
            foreach (var group in Rows(P(P(e, "roster"), "groups")))
                scope.cye(group);

            var tools = new WrapPanel();
            tools.Children.Add(OverlayUi.Action("+ Ajouter un groupe", scope.cyg, false));
            tools.Children.Add(OverlayUi.Action("Retirer le dernier groupe", scope.cyh, false));
            panel.Children.Add(tools);
            panel.Children.Add(view.Action("Enregistrer la composition", scope.cyi, true));
        }
    }

    private sealed partial class jf
    {
        public HashSet<string> ids = null!;
        public string selected = "";
        public JsonElement[] signups = [];
        public List<(TextBox, List<(string, ComboBox)>)> editors = null!;
        public bool free;
        public JsonElement[] people = [];
        public (string, string)[] choices = [];
        public JsonElement[] roles = [];
        public System.Windows.Controls.Primitives.UniformGrid groups = null!;
        public CompositionBuilder builder = null!;

        internal bool IsSignedUp(JsonElement m) => ids.Contains(S(m, "user"));

        internal void SelectPlayer(string id) => selected = id;
    }
}
