/*
 * Builds the WPF roster editor and the event group composer inside the guild workspace view.
 * EditRoster clears the content area and lays out a roster switcher, a name field, group cards
 * with role and player pickers, a reserve list and a draft area, all held by one RosterEditor. A
 * player is placed either by dragging a chip onto a slot or by clicking the chip and then the
 * slot, and both routes end in AssignPlayer. A five-second DispatcherTimer and the panel's
 * Unloaded event write a local draft through GuildRosterDrafts only when the form's signature
 * string has changed. Save sends the roster with a PUT and stops the drafting, and
 * CompositionBuilder reuses the same player layout for an event's signed-up members.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Obronex.Meter;

sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    /// <summary>
    /// The roster editor: a switcher between the guild's rosters, the name, the group cards beside
    /// the players, the reserve, the local draft and the save button. A resumed draft reopens the
    /// editor on the stored draft.
    /// </summary>
    private void EditRoster(JsonElement roster, bool restoring, bool resumeDraft = false)
    {
        // The scope gives the editor's methods a way back to the view's guild, API and rosters,
        // and the timer paces the automatic draft writes.
        var editor = new RosterEditor { scope = new RosterEditScope { roster = roster, view = this }, timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) } };
        // A stored draft is loaded before anything is built, because it decides between resuming
        // at once and offering the resume and discard buttons further down.
        editor.recovery = GuildRosterDrafts.Load(S(guild, "id"), MyUser);
        // Resuming skips building this form entirely: ResumeDraft reopens the editor through a
        // second EditRoster call in restoring mode.
        if (resumeDraft && editor.recovery.ValueKind == JsonValueKind.Object)
        {
            editor.ResumeDraft();
            return;
        }
        editing = true;
        // An empty id means a new roster, which picks the heading, leaves the switcher unselected
        // and hides the delete action.
        var current = editableRosterId = S(roster, "id");
        content.Children.Clear();
        var panel = new StackPanel();
        content.Children.Add(panel);
        panel.Children.Add(OverlayUi.Heading(current.Length > 0 ? "Modifier le roster" : "Nouveau roster", "Glisse un joueur sur une place, ou clique sur le joueur puis sur la place."));
        var switcher = new WrapPanel();
        var rosters = Rows(P(rosterData, "rosters"));
        if (rosters.Length > 0)
        {
            // The switcher lists every roster by id and name and starts on the one being edited.
            var choice = Combo(rosters.Select(r => (S(r, "id"), S(r, "name", "Roster"))), current);
            if (current.Length == 0) choice.SelectedIndex = -1;
            // Refusing to leave puts the switcher back on the open roster, which then matches and
            // does nothing.
            choice.SelectionChanged += (_, _) =>
            {
                // The chosen id is looked up again among the rosters, and a non-object result or
                // the already open roster is ignored.
                var next = rosters.FirstOrDefault(r => S(r, "id") == Choice(choice));
                if (next.ValueKind != JsonValueKind.Object || S(next, "id") == current) return;
                if (!editor.DraftChanged() || Confirm("Quitter les changements non enregistrés ?")) EditRoster(next, false);
                else choice.SelectedValue = current;
            };
            switcher.Children.Add(choice);
        }
        // Passing a default JsonElement opens an empty roster, so every field read falls back to
        // its default.
        switcher.Children.Add(OverlayUi.Action("+ Nouveau roster", () => { if (!editor.DraftChanged() || Confirm("Quitter les changements non enregistrés ?")) EditRoster(default, false); }));
        // Deletion is offered only for a roster that already has an id.
        if (current.Length > 0) Mutate(switcher, "Supprimer", "/api/games/aion2/roster", new RosterDeleteBody<string>(current), "DELETE", true);
        panel.Children.Add(switcher);
        editor.name = Field(panel, "Nom du roster", S(roster, "name", "Nouveau roster"), 60);
        editor.groups = GroupCards();
        var members = Rows(P(guild, "members"));
        // The empty value and the guest marker come before the members, and Payload, Save and
        // DraftSignature test for exactly these two values.
        editor.choices = new[] { ("", "Place libre"), ("__guest__", "＋ Joueur fictif") }.Concat(members.Select(m => (S(m, "user"), S(m, "name", "Membre")))).ToArray();
        // The chip callback stores the picked player in selectedPlayer, which each slot reads back
        // through SelectedPlayer when it is clicked.
        panel.Children.Add(AssignmentLayout(editor.groups, members, id => editor.selectedPlayer = id));
        foreach (var group in Rows(P(roster, "groups"))) editor.AddGroup(group);
        // A roster without groups still opens with one default five-slot group.
        if (editor.editors.Count == 0) editor.AddEmptyGroup();
        var tools = new WrapPanel();
        tools.Children.Add(OverlayUi.Action("+ Ajouter un groupe", editor.AddEmptyGroup));
        tools.Children.Add(OverlayUi.Action("Retirer le dernier groupe", editor.RemoveLastGroup));
        panel.Children.Add(tools);
        // The reserve offers every guild member, whether or not they are also placed in a group.
        editor.reserve = new ListBox { ItemsSource = members.Select(m => new Option(S(m, "user"), S(m, "name", "Membre"))).ToArray(), DisplayMemberPath = "Label", SelectionMode = SelectionMode.Multiple, MaxHeight = 150, Background = OverlayUi.Color("#192638"), Foreground = Brushes.White };
        // Only reserve ids that match a member's option get selected, and the matching options are
        // copied to an array before SelectedItems is changed.
        var reserved = Rows(P(roster, "reserve")).Select(x => x.ToString()).ToHashSet();
        foreach (var option in editor.reserve.Items.OfType<Option>().Where(o => reserved.Contains(o.Id)).ToArray()) editor.reserve.SelectedItems.Add(option);
        panel.Children.Add(new Expander { Header = "Remplaçants · sélection multiple", Content = editor.reserve, Foreground = OverlayUi.Color("#D5E1F4"), Margin = new Thickness(0, 8, 0, 8) });
        editor.draftStatus = OverlayUi.Label("Brouillon local automatique · enregistre pour publier la composition.");
        panel.Children.Add(editor.draftStatus);
        // A restored draft never matches its opening state, so it is written again as the current
        // draft.
        editor.originalDraft = editor.persisted = (restoring ? "restored|" : "") + editor.DraftSignature();
        // The resume and discard buttons appear only on a normal open while a stored draft exists,
        // and they are inserted just under the heading.
        if (!restoring && editor.recovery.ValueKind == JsonValueKind.Object)
        {
            var draft = new DraftTools { editor = editor, tools = new WrapPanel() };
            draft.tools.Children.Add(OverlayUi.Action("Reprendre le brouillon local", editor.ResumeDraft, true));
            draft.tools.Children.Add(OverlayUi.Action("Supprimer le brouillon", draft.DiscardDraft));
            panel.Children.Insert(1, draft.tools);
        }
        // Save throws an InvalidOperationException whose message asks for every guest name when a
        // guest slot has a blank name.
        panel.Children.Add(Action("Enregistrer le roster", editor.Save, true));
        // Ticks and unloading both go through PersistDraft, and the timer starts only once the
        // whole form exists.
        editor.timer.Tick += editor.OnTimerTick;
        panel.Unloaded += editor.OnUnloaded;
        editor.timer.Start();
    }

    /// <summary>
    /// The event's composer is built by CompositionBuilder inside the panel that Form provides,
    /// with the event name in the title.
    /// </summary>
    private void EditEventGroups(JsonElement e) =>
        Form("Composer les groupes · " + S(e, "name"), panel => new CompositionBuilder { e = e, view = this }.Build(panel));

    /// <summary>
    /// The players on the left can be dragged onto a place, or clicked to pick them for the next
    /// place clicked; the groups scroll on the right.
    /// </summary>
    private FrameworkElement AssignmentLayout(Panel groups, JsonElement[] people, Action<string> select)
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var list = new StackPanel();
        list.Children.Add(OverlayUi.Label("Joueurs"));
        foreach (var person in people)
        {
            // The id is read from "user" first and then from "id".
            var id = S(person, "user", S(person, "id"));
            var chip = new Border { Background = OverlayUi.Color("#24334B"), CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 4), Cursor = Cursors.Hand, Child = OverlayUi.Label(S(person, "name", id)), ToolTip = "Glisse sur une place, ou clique puis clique sur la place" };
            // Pressing a chip already records the pick, so a drag also leaves the player picked
            // until a place uses the pick.
            chip.MouseLeftButtonDown += (_, _) => select(id);
            // DoDragDrop carries the id in the "Obronex.GuildPlayer" format, which is the only
            // format BindPlayerDrop accepts.
            chip.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragDrop.DoDragDrop(chip, new DataObject("Obronex.GuildPlayer", id), DragDropEffects.Move); };
            list.Children.Add(chip);
        }
        layout.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420, Margin = new Thickness(0, 0, 8, 0) });
        var right = GroupScroll(groups);
        Grid.SetColumn(right, 1);
        layout.Children.Add(right);
        return layout;
    }

    /// <summary>
    /// A place takes a dragged player, and while a player is picked a click places them instead of
    /// opening the list.
    /// </summary>
    private static void BindPlayerDrop(ComboBox target, Func<string> selected, Action<string> assign)
    {
        target.AllowDrop = true;
        // The drop effect is set on every DragOver, so data in any other format shows a refused
        // drop.
        target.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent("Obronex.GuildPlayer") ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        target.Drop += (_, e) => { if (e.Data.GetData("Obronex.GuildPlayer") is string id) { assign(id); e.Handled = true; } };
        // The preview handler runs before the ComboBox opens its list. With player u1 picked, a
        // click on any place assigns u1 and the click is swallowed, while with no pick the list
        // opens as usual.
        target.PreviewMouseLeftButtonDown += (_, e) => { if (selected() is { Length: > 0 } id) { assign(id); e.Handled = true; } };
    }

    /// <summary>
    /// The role glyph stands for the label, so the display path is cleared before the template is
    /// set.
    /// </summary>
    private static ComboBox RolePicker(string role)
    {
        var picker = Combo([("tank", "Tank"), ("support", "Support"), ("heal", "Soin"), ("dps", "DPS")], role);
        picker.DisplayMemberPath = "";
        picker.ItemTemplate = GuildRoleGlyph.Template;
        picker.MinWidth = 0;
        picker.Margin = new Thickness(0, 2, 6, 2);
        // The visual is applied once for the starting role and again after every change.
        picker.SelectionChanged += (_, _) => ApplySelectorVisual(picker);
        ApplySelectorVisual(picker);
        return picker;
    }

    /// <summary>
    /// Holds the roster being edited and the owning view for the editor's callbacks.
    /// </summary>
    private sealed class RosterEditScope
    {
        public JsonElement roster;
        public GuildWorkspaceView view = null!;
    }

    private sealed partial class RosterEditor
    {
        public RosterEditScope scope = null!;
        /// <summary>
        /// There is one entry per group card, in the same order as groups.Children, and
        /// RemoveLastGroup relies on that order to drop both together.
        /// </summary>
        public List<(TextBox Name, List<(ComboBox Role, ComboBox Person, TextBox Guest)> Slots)> editors = new();
        public (string, string)[] choices = [];
        public UniformGrid groups = null!;
        public string selectedPlayer = "";
        public TextBox name = null!;
        public ListBox reserve = null!;
        /// <summary>
        /// originalDraft is the opening signature used by DraftChanged, and persisted is the last
        /// signature written as a draft.
        /// </summary>
        public string originalDraft = "", persisted = "";
        /// <summary>
        /// Once set, PersistDraft writes nothing more.
        /// </summary>
        public bool saved;
        public TextBlock draftStatus = null!;
        public DispatcherTimer timer = null!;
        public JsonElement recovery;

        /// <summary>
        /// A player holds one place per group: the same player elsewhere in the target's group is
        /// freed first, and the pick is cleared once placed.
        /// </summary>
        internal void AssignPlayer(ComboBox target, string id)
        {
            var lookup = new SlotLookup { target = target };
            // First throws if no group holds the target, but every target here is a player combo
            // created by AddGroup. Clearing the other slots raises their SelectionChanged with an
            // empty choice, which assigns nothing, so the calls do not repeat. If group slots A, B
            // and C hold u1 in B, dropping u1 on A leaves B free and puts u1 in A.
            foreach (var slot in editors.First(lookup.HoldsTarget).Slots)
                if (slot.Person != target && Choice(slot.Person) == id) slot.Person.SelectedValue = "";
            target.SelectedValue = id;
            selectedPlayer = "";
        }

        internal void AddGroup(JsonElement group)
        {
            // Groups beyond twenty are silently ignored.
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
            // The group is registered before its slots are built, so the slot list fills in place.
            editors.Add((name, slots));
            var values = Rows(P(group, "slots")).ToList();
            // A saved four-slot group gains an empty support slot at index 1. For example, tank,
            // heal, dps, dps becomes tank, support, heal, dps, dps.
            if (values.Count == 4) values.Insert(1, JsonSerializer.SerializeToElement(new { role = "support", user = (string?)null }));
            // A group without slots gets the default five roles, and a saved slot without a role
            // becomes dps.
            var expectedRoles = values.Count > 0 ? values.Select(x => S(x, "role", "dps")).ToArray() : ["tank", "support", "heal", "dps", "dps"];
            for (var n = 0; n < expectedRoles.Length; n++)
            {
                var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(56) });
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                var role = RolePicker(expectedRoles[n]);
                row.Children.Add(role);
                var savedGuest = n < values.Count ? S(values[n], "guestName", "") : "";
                // A saved guest name selects the guest entry, otherwise the saved user is
                // selected, or the free place when the slot has no saved value.
                var person = Combo(choices, savedGuest.Length > 0 ? "__guest__" : n < values.Count ? S(values[n], "user", "") : "");
                person.MinWidth = 0;
                person.Margin = new Thickness(0, 2, 0, 2);
                Grid.SetColumn(person, 1);
                row.Children.Add(person);
                BindPlayerDrop(person, SelectedPlayer, id => AssignPlayer(person, id));
                // The guest box starts as "Invité" and stays hidden unless the slot was saved with
                // a guest name.
                var guest = new TextBox { Text = savedGuest.Length > 0 ? savedGuest : "Invité", MaxLength = 60, ToolTip = "Nom du joueur fictif", Visibility = savedGuest.Length > 0 ? Visibility.Visible : Visibility.Collapsed };
                OverlayUi.Input(guest);
                AutomationProperties.SetName(guest, "Nom du joueur fictif");
                var guestBox = new StackPanel();
                // The player combo is moved out of the grid into a stack with the guest box under
                // it, and that stack takes column 1.
                row.Children.Remove(person);
                guestBox.Children.Add(person);
                guestBox.Children.Add(guest);
                Grid.SetColumn(guestBox, 1);
                row.Children.Add(guestBox);
                slots.Add((role, person, guest));
                // Choosing the guest entry shows the name box, and any other choice hides it.
                // Choosing a real member also goes through AssignPlayer, the same call used when a player
                // is dropped onto the slot.
                person.SelectionChanged += (_, _) =>
                {
                    var chosen = Choice(person);
                    guest.Visibility = chosen == "__guest__" ? Visibility.Visible : Visibility.Collapsed;
                    if (chosen.Length > 0 && chosen != "__guest__") AssignPlayer(person, chosen);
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
            // The last group is never removed, and a card and its editor entry are always removed
            // together.
            if (editors.Count <= 1) return;
            editors.RemoveAt(editors.Count - 1);
            groups.Children.RemoveAt(groups.Children.Count - 1);
        }

        /// <summary>
        /// Builds one string for the whole form. A roster "A" with group "G1" holding u1 as tank
        /// and u2 in the reserve starts "A|G1:tank=u1~Invité," and ends "|u2". The guest text
        /// counts even while its box is hidden.
        /// </summary>
        internal string DraftSignature() => name.Text + "|" + string.Join("|", editors.Select(group => group.Name.Text + ":" + string.Join(",", group.Slots.Select(slot => Choice(slot.Role) + "=" + Choice(slot.Person) + "~" + slot.Guest.Text)))) + "|" + string.Join(",", reserve.SelectedItems.OfType<Option>().Select(o => o.Id));

        internal bool DraftChanged() => DraftSignature() != originalDraft;

        internal Dictionary<string, object?> Payload()
        {
            // The set holds every slot's choice, so a player placed in any group is left out of
            // the reserve.
            var assigned = editors.SelectMany(g => g.Slots).Select(s => Choice(s.Person)).ToHashSet();
            var payload = new Dictionary<string, object?>
            {
                ["schemaVersion"] = 2,
                ["name"] = name.Text,
                ["groups"] = editors.Select(g => new { name = g.Name.Text, slots = g.Slots.Select(s =>
                {
                    var user = Choice(s.Person);
                    // A free place or a guest slot is sent with a null user.
                    var item = new Dictionary<string, object?> { ["role"] = Choice(s.Role), ["user"] = user.Length > 0 && user != "__guest__" ? user : null };
                    if (user == "__guest__") item["guestName"] = s.Guest.Text.Trim();
                    return item;
                }).ToArray() }).ToArray(),
                ["reserve"] = reserve.SelectedItems.OfType<Option>().Select(o => o.Id).Where(id => !assigned.Contains(id)).ToArray()
            };
            // A new roster is sent without an id.
            if (S(scope.roster, "id").Length > 0) payload["id"] = S(scope.roster, "id");
            return payload;
        }

        internal void PersistDraft()
        {
            // Nothing is written after a save or a resumed draft, or while the form still matches the
            // state it opened with.
            if (saved || !DraftChanged()) return;
            var signature = DraftSignature();
            // A form already written in its current state is not written again.
            if (signature == persisted) return;
            // The stored draft is the same payload that Save sends, which is why ResumeDraft can
            // reopen it as a roster. After a failed write, persisted stays unchanged, so the next
            // tick tries again.
            if (GuildRosterDrafts.Save(S(scope.view.guild, "id"), scope.view.MyUser, Payload()))
            {
                persisted = signature;
                draftStatus.Text = "Brouillon local enregistré à " + DateTime.Now.ToString("HH:mm:ss");
            }
            else draftStatus.Text = "Brouillon local indisponible · enregistre la composition avant de fermer.";
        }

        internal void OnTimerTick(object sender, EventArgs args) => PersistDraft();

        internal void OnUnloaded(object sender, RoutedEventArgs args)
        {
            // The timer is stopped before the last write, so no tick follows it.
            timer.Stop();
            PersistDraft();
        }

        internal void ResumeDraft()
        {
            timer.Stop();
            // Setting saved blocks PersistDraft, so a later unload cannot write the replaced form
            // back as a draft.
            saved = true;
            // The stored payload is read back as named properties so its id can be checked.
            var draft = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(recovery)!;
            // If the draft's roster no longer appears among the rosters, its id is dropped and the
            // draft reopens as a new roster.
            if (draft.TryGetValue("id", out var id) && !Rows(P(scope.view.rosterData, "rosters")).Any(r => S(r, "id") == id.GetString())) draft.Remove("id");
            scope.view.EditRoster(JsonSerializer.SerializeToElement(draft), true);
        }

        internal async Task Save()
        {
            // The guest-name check runs before any request is sent.
            if (editors.Any(g => g.Slots.Any(s => Choice(s.Person) == "__guest__" && s.Guest.Text.Trim().Length == 0)))
                throw new InvalidOperationException("Renseigne le nom de chaque joueur fictif.");
            // If the request throws, the steps below are skipped, so drafting continues and the
            // stored draft is kept.
            var reply = await scope.view.Api("/api/games/aion2/roster", "PUT", Payload());
            saved = true;
            timer.Stop();
            GuildRosterDrafts.Clear(S(scope.view.guild, "id"), scope.view.MyUser);
            // The reply's id becomes the editable roster, and the previous id is kept when the
            // reply has none.
            scope.view.editableRosterId = S(reply, "id", scope.view.editableRosterId);
        }
    }

    /// <summary>
    /// Finds a slot by comparing its player combo with the target by reference, which is how
    /// AssignPlayer locates the target's group.
    /// </summary>
    private sealed class SlotLookup
    {
        public ComboBox target = null!;

        internal bool HoldsTarget((TextBox, List<(ComboBox, ComboBox, TextBox)>) group) => group.Item2.Any(IsTarget);

        internal bool IsTarget((ComboBox, ComboBox, TextBox) slot) => slot.Item2 == target;
    }

    private sealed class DraftTools
    {
        public WrapPanel tools = null!;
        public RosterEditor editor = null!;

        internal void DiscardDraft()
        {
            // Only the stored draft and the buttons are affected: the form stays as it is, and the
            // timer keeps running.
            GuildRosterDrafts.Clear(S(editor.scope.view.guild, "id"), editor.scope.view.MyUser);
            tools.Visibility = Visibility.Collapsed;
        }
    }

    private sealed class CompositionBuilder
    {
        public JsonElement e;
        public GuildWorkspaceView view = null!;

        internal void Build(StackPanel panel)
        {
            var editor = new CompositionEditor { builder = this };
            // A "Ludra" event, matched without regard to case, is free and can be edited without a
            // composition.
            editor.free = S(e, "type").Equals("Ludra", StringComparison.OrdinalIgnoreCase);
            editor.signups = Rows(P(e, "signups"));
            editor.ids = editor.signups.Select(m => S(m, "user")).ToHashSet();
            // Only guild members whose user id appears among the signups can be placed.
            editor.people = Rows(P(view.guild, "members")).Where(editor.IsSignedUp).ToArray();
            editor.groups = GroupCards();
            editor.editors = new List<(TextBox, List<(string, ComboBox)>)>();
            editor.selected = "";
            panel.Children.Add(view.AssignmentLayout(editor.groups, editor.people, editor.SelectPlayer));
            // Unlike the roster editor, these choices have no guest entry.
            editor.choices = new[] { ("", "Place libre") }.Concat(editor.people.Select(m => (S(m, "user"), S(m, "name")))).ToArray();
            editor.roles = Rows(P(e, "composition"));
            // When the composition is not a JSON array, it is parsed from a JSON string instead.
            if (editor.roles.Length == 0)
                try
                {
                    using var document = JsonDocument.Parse(S(e, "composition", ""));
                    // The elements are cloned because the parsed document is disposed at the end
                    // of this block.
                    editor.roles = Rows(document.RootElement).Select(x => x.Clone()).ToArray();
                }
                catch
                {
                    // Text that fails to parse counts as having no composition.
                    editor.roles = [];
                }
            // An event that is not free and has no composition shows only the player list and a
            // reload hint.
            if (editor.roles.Length == 0 && !editor.free)
            {
                panel.Children.Add(OverlayUi.Label("Composition indisponible. Recharge les activités."));
                return;
            }
            // Groups already saved on the event's roster are shown before the tools.
            foreach (var group in Rows(P(P(e, "roster"), "groups")))
                editor.AddGroup(group);

            var tools = new WrapPanel();
            tools.Children.Add(OverlayUi.Action("+ Ajouter un groupe", editor.AddEmptyGroup, false));
            tools.Children.Add(OverlayUi.Action("Retirer le dernier groupe", editor.RemoveLastGroup, false));
            panel.Children.Add(tools);
            panel.Children.Add(view.Action("Enregistrer la composition", editor.SaveAsync, true));
        }
    }

    private sealed partial class CompositionEditor
    {
        public HashSet<string> ids = null!;
        public string selected = "";
        public JsonElement[] signups = [];
        /// <summary>
        /// Each group pairs its name box with its slots, and each slot pairs a role string with its
        /// player combo.
        /// </summary>
        public List<(TextBox, List<(string, ComboBox)>)> editors = null!;
        public bool free;
        public JsonElement[] people = [];
        public (string, string)[] choices = [];
        public JsonElement[] roles = [];
        public UniformGrid groups = null!;
        public CompositionBuilder builder = null!;

        /// <summary>
        /// Filter used to keep only signed-up members.
        /// </summary>
        internal bool IsSignedUp(JsonElement m) => ids.Contains(S(m, "user"));

        /// <summary>
        /// Keeps the player picked from the chips.
        /// </summary>
        internal void SelectPlayer(string id) => selected = id;
    }
}
