/*
 * Builds the editing and display pieces of a guild workspace, and owns the composition editor that
 * spreads players across groups of role slots and posts the result as JSON. Each helper class
 * keeps a back-reference to the workspace view, or to its owning editor, and calls the view's Api,
 * RosterGroups, Mutate and Can rather than holding logic of its own. The shared state is the
 * editor's `selected` player and `editors` list, plus the view's `expandedRosters` and
 * `expandedEvents` maps that remember which cards are open. A GroupEditor needs `owner`, `block`
 * and `slots` set before AddSlot runs. Roster and event details are built lazily, once, on first
 * expansion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obronex.Meter;

internal sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    private sealed partial class CompositionEditor
    {
        internal string RoleOf(string id)
        {
            // Takes the role from the first signup whose user matches `id`, passing "dps" as the
            // fallback to S.
            return S(signups.FirstOrDefault(m => S(m, "user", "") == id), "role", "dps");
        }

        internal void Assign(ComboBox target, string id)
        {
            // Clears `id` from every slot in every group, the target included, so a player ends up
            // in at most one slot once the target is set again below.
            foreach (var slot in editors.SelectMany(g => g.Item2))
            {
                if (Choice(slot.Item2) == id) slot.Item2.SelectedValue = "";
            }
            target.SelectedValue = id;
            // Clears the pending selection so a later click on a drop zone does not add the same
            // player a second time.
            selected = "";
        }

        internal void AddGroup(JsonElement group)
        {
            var editor = new GroupEditor { owner = this };
            // Limits the group count: 40 in free mode, otherwise one group per person with a
            // minimum of 1. With 12 people, a thirteenth group is refused; with none, one group is
            // still allowed.
            if (editors.Count >= (free ? 40 : Math.Max(1, people.Length))) return;
            editor.block = new StackPanel();
            // The default name counts from the groups already present, so the third group added
            // becomes "Groupe 3".
            var name = Field(editor.block, "Nom du groupe", S(group, "name", "Groupe " + (editors.Count + 1)), 60);
            editor.slots = new List<(string, ComboBox)>();
            // The tuple holds the same list instance as `editor.slots`, so slots added or removed
            // later are seen by GroupPayload when saving.
            editors.Add((name, editor.slots));
            var rows = Rows(P(group, "slots"));
            if (free)
            {
                // In free mode only filled slots are restored, and each role is recomputed from
                // the player's signup rather than read from the stored slot.
                foreach (var slot in rows.Where(s => S(s, "user", "").Length > 0))
                    editor.AddSlot(RoleOf(S(slot, "user", "")), S(slot, "user", ""));
            }
            else
            {
                // In fixed mode there is one slot per configured role, filled by position. With 6
                // roles and 4 stored rows, the last two slots start empty, and rows beyond the
                // role count are ignored.
                for (int i = 0; i < roles.Length; i++)
                    editor.AddSlot(roles[i].GetString(), i < rows.Length ? S(rows[i], "user", "") : "");
            }
            if (free)
            {
                var drop = new Border
                {
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 6, 0, 0),
                    BorderThickness = new Thickness(1),
                    BorderBrush = OverlayUi.Color("#6C8CBA"),
                    CornerRadius = new CornerRadius(8),
                    Child = OverlayUi.Label("Déposer un joueur ici"),
                    AllowDrop = true
                };
                drop.DragOver += (_, ev) =>
                {
                    // Accepts only data carrying the "Obronex.GuildPlayer" format and shows it as
                    // a move.
                    ev.Effects = ev.Data.GetDataPresent("Obronex.GuildPlayer") ? DragDropEffects.Move : DragDropEffects.None;
                    ev.Handled = true;
                };
                drop.Drop += editor.OnDrop;
                // Clicking the zone adds the player currently selected in the editor, the same
                // path a drop takes.
                drop.MouseLeftButtonDown += editor.OnClick;
                editor.block.Children.Add(drop);
            }
            // Cards are appended in the same order as `editors`, which RemoveLastGroup relies on
            // to remove both by their last index.
            groups.Children.Add(OverlayUi.Card(editor.block));
        }

        internal void AddEmptyGroup()
        {
            // Passes default(JsonElement) as the group source, so AddGroup sees no stored name or
            // slots.
            AddGroup(default);
        }

        internal void RemoveLastGroup()
        {
            if (editors.Count == 0) return;
            // Drops the last editor and the last card together, keeping the two collections
            // aligned.
            editors.RemoveAt(editors.Count - 1);
            groups.Children.RemoveAt(groups.Children.Count - 1);
        }

        internal async Task SaveAsync()
        {
            await builder.view.Api("/api/games/aion2/guild/events/composition", "POST",
                new CompositionBody<string, GroupBody<string, SlotBody<string, string>[]>[]>(S(builder.e, "id", ""), editors.Select(GroupPayload).ToArray()));
        }

        internal GroupBody<string, SlotBody<string, string>[]> GroupPayload((TextBox, List<(string, ComboBox)>) g)
        {
            return new GroupBody<string, SlotBody<string, string>[]>(g.Item1.Text, g.Item2.Where(IncludeSlot).Select(SlotPayload).ToArray());
        }

        internal bool IncludeSlot((string, ComboBox) s)
        {
            // Fixed mode keeps empty slots so that positions still line up with roles; free mode
            // sends only filled slots.
            return !free || Choice(s.Item2).Length > 0;
        }

        internal SlotBody<string, string> SlotPayload((string, ComboBox) s)
        {
            // In free mode the role comes from the chosen player's signup. An empty choice is sent
            // as null instead of "".
            return new SlotBody<string, string>(free ? RoleOf(Choice(s.Item2)) : s.Item1, Choice(s.Item2).Length > 0 ? Choice(s.Item2) : null);
        }
    }

    private sealed class GroupEditor
    {
        public List<(string, ComboBox)> slots;
        public StackPanel block;
        public CompositionEditor owner;

        internal void AddSlot(string role, string user)
        {
            // Caps each group at 40 slots; AddPlayer checks the same limit before adding.
            if (slots.Count >= 40) return;
            var row = new DockPanel();
            // Only fixed mode shows a role label, because free-mode roles follow whichever player
            // is picked.
            if (!owner.free) row.Children.Add(OverlayUi.Label(Role(role)));
            var picker = Combo(owner.choices, user);
            picker.MinWidth = 190;
            // Routes drops onto the picker through owner.Assign, so the player is also cleared
            // from any other slot.
            BindPlayerDrop(picker, () => owner.selected, id => owner.Assign(picker, id));
            slots.Add((role, picker));
            if (owner.free)
            {
                var remove = OverlayUi.Action("×", () =>
                {
                    // Removes the slot by its picker reference and removes the row from the block,
                    // so the slot is no longer saved.
                    slots.RemoveAll(s => s.Item2 == picker);
                    block.Children.Remove(row);
                }, false);
                // The remove button is docked right before the picker is added last, so the picker
                // fills the remaining width.
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }
            row.Children.Add(picker);
            block.Children.Add(row);
        }

        internal void AddPlayer(string id)
        {
            // Ignores ids the editor does not know and groups that are already full.
            if (!owner.ids.Contains(id) || slots.Count >= 40) return;
            AddSlot(owner.RoleOf(id), "");
            // The slot is created empty and then filled through Assign, so the player is first
            // removed from any other slot. Because of the cap check above, Last() is the slot just
            // added.
            owner.Assign(slots.Last().Item2, id);
        }

        internal void OnDrop(object sender, DragEventArgs ev)
        {
            if (ev.Data.GetData("Obronex.GuildPlayer") is string id)
            {
                AddPlayer(id);
                ev.Handled = true;
            }
        }

        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no player is selected.
            if (owner.selected.Length > 0) AddPlayer(owner.selected);
        }
    }

    private sealed class EventForm
    {
        public TextBox date;
        public TextBox name;
        public TextBox description;
        public ComboBox type;
        public ComboBox roster;
        public GuildWorkspaceView view;

        internal async Task CreateAsync()
        {
            // Requires the exact "dd/MM/yyyy HH:mm" form, parsed with French culture, and a time
            // later than the local clock. Anything else throws, with the message shown in French.
            if (!DateTime.TryParseExact(date.Text, "dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.None, out var when) || when <= DateTime.Now)
                throw new InvalidOperationException("Renseigne une date future au format jj/mm/aaaa hh:mm.");
            // The parsed time has no kind, so DateTimeOffset applies the local offset before it is
            // converted to UTC and written in round-trip "O" format.
            await view.Api("/api/games/aion2/guild/events", "POST",
                new NewEventBody<string, string, string, string, string, int, string, RolePlaces<int, int, int, int>>(
                    name.Text, description.Text, Choice(type), new DateTimeOffset(when).ToUniversalTime().ToString("O"),
                    "Europe/Paris", 1, Choice(roster), new RolePlaces<int, int, int, int>(1, 1, 1, 2)));
        }
    }

    private sealed class RosterList
    {
        public GuildWorkspaceView view;
        public JsonElement[] rows;

        internal bool IsEditable(JsonElement r)
        {
            // A roster is editable only when its id equals the view's `editableRosterId`.
            return S(r, "id", "") == view.editableRosterId;
        }

        internal void CreateRoster()
        {
            view.EditRoster(default, false);
        }
    }

    private sealed class RosterExpansion
    {
        public bool expanded;
        public RosterList list;

        internal void Apply()
        {
            foreach (var row in list.rows)
            {
                // Sets every listed roster to one shared state, then clears and re-renders the
                // content so each card reflects it.
                list.view.expandedRosters[list.view.RosterKey(row)] = expanded;
            }
            list.view.content.Children.Clear();
            list.view.RenderRosters();
        }
    }

    private sealed class RosterEntry
    {
        public JsonElement r;
        public RosterList list;

        internal void Edit()
        {
            list.view.EditRoster(r, false);
        }
    }

    private sealed class RosterDetails
    {
        public bool created;
        public StackPanel details;
        public bool expanded;
        public string key;
        public Button toggle;
        public RosterEntry entry;

        internal void Build()
        {
            // Builds the groups and actions once; later toggles only show or hide them.
            if (created) return;
            created = true;
            entry.list.view.RosterGroups(details, entry.r);
            // The manage expander is added only for viewers with the "manageRosters" permission.
            if (entry.list.view.Can("manageRosters"))
            {
                var actions = new WrapPanel();
                actions.Children.Add(OverlayUi.Action("Modifier les groupes", entry.Edit, false));
                entry.list.view.Mutate(actions, "Supprimer", "/api/games/aion2/roster", new RosterDeleteBody<string>(S(entry.r, "id", "")), "DELETE", true);
                details.Children.Add(new Expander
                {
                    Header = "Gérer ce roster",
                    Content = actions,
                    Foreground = OverlayUi.Color("#9BAFC8"),
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
        }

        internal void Toggle()
        {
            expanded = !expanded;
            // Records the state in the same `expandedRosters` map that RosterExpansion.Apply
            // writes.
            entry.list.view.expandedRosters[key] = expanded;
            // Builds the content before making it visible, so the first expansion never shows an
            // empty panel.
            if (expanded) Build();
            details.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            toggle.Content = expanded ? "Réduire ⌃" : "Développer ⌄";
        }
    }

    private sealed class EventEntry
    {
        public JsonElement e;
        public GuildWorkspaceView view;

        internal void EditGroups()
        {
            view.EditEventGroups(e);
        }
    }

    private sealed class EventCard
    {
        public string id;
        public bool built;
        public StackPanel details;
        public JsonElement[] signups;
        public Expander disclosure;
        public string detailKey;
        public Border card;
        public EventEntry entry;

        internal async Task QuickSignupAsync()
        {
            await entry.view.Api("/api/games/aion2/guild/events/signup", "POST", new SignupBody<string, string>(id, "auto"));
        }

        internal void BuildDetails()
        {
            // Builds the details once, on the first expansion.
            if (built) return;
            built = true;
            if (S(entry.e, "description", "").Length > 0)
                details.Children.Add(OverlayUi.Label(S(entry.e, "description", "")));
            // A roster is drawn only when the event carries it as a JSON object.
            if (P(entry.e, "roster").ValueKind == JsonValueKind.Object)
                entry.view.RosterGroups(details, P(entry.e, "roster"));
            if (signups.Length != 0)
            {
                details.Children.Add(OverlayUi.Heading("Participants", ""));
                foreach (var signup in signups)
                    details.Children.Add(OverlayUi.Label(S(signup, "name", "Membre") + " · " + Role(S(signup, "role", ""))));
            }
            else
            {
                details.Children.Add(OverlayUi.Label("Les inscriptions et les groupes apparaîtront ici."));
            }
            // The disclosure receives its content only after all children have been added.
            disclosure.Content = details;
        }

        internal void OnExpanded(object sender, RoutedEventArgs e)
        {
            // Records the open state under `detailKey` before building, so it is stored even on
            // the first expansion.
            entry.view.expandedEvents[detailKey] = true;
            BuildDetails();
        }

        internal void OnCollapsed(object sender, RoutedEventArgs e)
        {
            entry.view.expandedEvents[detailKey] = false;
        }

        internal void OnReveal(object sender, RoutedEventArgs e)
        {
            card.BringIntoView();
        }
    }

    private sealed class EventRoleSignup
    {
        public ComboBox role;
        public EventCard owner;

        internal async Task SignupAsync()
        {
            // Signs up with the role chosen in the combo box, whereas QuickSignupAsync sends
            // "auto".
            await owner.entry.view.Api("/api/games/aion2/guild/events/signup", "POST", new SignupBody<string, string>(owner.id, Choice(role)));
        }
    }

    private sealed partial class MemberList
    {
        public ListBox list;
        public GuildWorkspaceView view;
        public SizeChangedEventHandler fit;
        public TextBox search;
        public ComboBox sort;
        public ComboBox role;
        public JsonElement[] members;
        public TextBlock count;

        internal void FitList()
        {
            // Reserves 115 pixels when any member-editing permission is present, otherwise 105,
            // and never goes below 100. With a 600-pixel scroll area and a permission, the list
            // gets 485; with a 180-pixel area it stays at 100.
            list.MaxHeight = Math.Max(100, view.scroll.ActualHeight - (view.Can("renameMembers") || view.Can("editMemberClass") || view.Can("manageRoles") ? 115 : 105));
        }

        internal void OnScrollSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitList();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached on Loaded and detached on Unloaded, so the scroll viewer
            // does not keep calling a list that is no longer shown.
            view.scroll.SizeChanged += fit;
            FitList();
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            view.scroll.SizeChanged -= fit;
        }

        internal double SortValue(JsonElement m)
        {
            // Unrecognised sort keys fall back to MemberGs.
            switch (view.memberSort)
            {
                case "cp":
                    return MemberNumber(m, "combatPower");
                case "activity":
                    return MemberNumber(P(m, "activity"), "lastSeen");
                case "ludra":
                    return MemberNumber(P(m, "participation"), "ludra");
                case "raid":
                    return MemberNumber(P(m, "participation"), "raidArtefact");
                default:
                    return MemberGs(m);
            }
        }
    }
}
