/*
 * Filters, sorts and shows the guild's member list, and passes row clicks and selection back to
 * the owning view. Each change to the search, sort or role control reruns Refresh. Refresh stores
 * the current choices on the view, keeps members that match both the text and the chosen scope,
 * orders them and turns each into a MemberRow. Clicking a row's manage button opens the editor for
 * the member with that row's user. Selecting a row records that user on the view and reloads it,
 * unless the view is busy.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AionDpsMeter.Core;

namespace Obronex.Meter;

internal sealed partial class GuildWorkspaceView : Grid, IDisposable
{
    private sealed partial class MemberList
    {
        internal void Refresh()
        {
            // The choices are saved on the view before filtering, because Matches reads the scope
            // back from view.memberScope.
            view.memberSearch = search.Text;
            view.memberSort = Choice(sort);
            view.memberScope = Choice(role);
            IEnumerable<JsonElement> matching = members.Where(Matches);
            // "name" sorts A to Z. Any other choice sorts by SortValue, highest first, and equal keys
            // fall back to name so the order is stable.
            IEnumerable<JsonElement> sorted = view.memberSort == "name" ? matching.OrderBy(m => S(m, "name", "")) : matching.OrderByDescending(SortValue).ThenBy(m => S(m, "name", ""));
            list.ItemsSource = sorted.Select(ToRow).ToArray();
            // Shows how many members are listed against the total, so 12 matches out of 40 members
            // reads "12 / 40 membres".
            count.Text = $"{sorted.Count()} / {members.Length} membres · inscriptions passées sur 90 jours";
        }

        internal bool Matches(JsonElement m)
        {
            // The search text is matched case-insensitively against name, raw class and
            // MemberClass joined by spaces, so an empty box matches every member.
            bool matches = (S(m, "name", "") + " " + S(m, "class", "") + " " + MemberClass(m)).Contains(search.Text, StringComparison.OrdinalIgnoreCase);
            if (matches)
            {
                bool inScope;
                switch (view.memberScope)
                {
                    case "active":
                        {
                            double lastSeen = MemberNumber(P(m, "activity"), "lastSeen");
                            // Active means seen within the last seven days, comparing lastSeen as
                            // Unix milliseconds against now minus seven days.
                            inScope = lastSeen >= DateTimeOffset.UtcNow.AddDays(-7.0).ToUnixTimeMilliseconds();
                            break;
                        }
                    case "staff":
                        {
                            // Staff means the owner, or a member whose access_role is deputy,
                            // admin or moderator.
                            bool staff = Yes(m, "isOwner");
                            if (!staff)
                            {
                                string accessRole = S(m, "access_role", "");
                                staff = accessRole == "deputy" || accessRole == "admin" || accessRole == "moderator";
                            }
                            inScope = staff;
                            break;
                        }
                    case "me":
                        inScope = Yes(m, "isMe");
                        break;
                    // Any other scope keeps every member that passed the text search.
                    default:
                        inScope = true;
                        break;
                }
                matches = inScope;
            }
            return matches;
        }

        internal MemberRow ToRow(JsonElement m)
        {
            return PresentMember(m) with
            {
                Ludra = "Ludra · " + S(P(m, "participation"), "ludra", "0"),
                Raid = "Raid artefact · " + S(P(m, "participation"), "raidArtefact", "0"),
                ManageVisibility = (view.Can("renameMembers") || view.Can("editMemberClass") || view.Can("manageRoles")) ? Visibility.Visible : Visibility.Collapsed
            };
        }

        internal void OnSearchChanged(object _, TextChangedEventArgs __)
        {
            Refresh();
        }

        internal void OnSortChanged(object _, SelectionChangedEventArgs __)
        {
            Refresh();
        }

        internal void OnRoleChanged(object _, SelectionChangedEventArgs __)
        {
            Refresh();
        }

        internal void OnListClick(object _, MouseButtonEventArgs ev)
        {
            DependencyObject element = ev.OriginalSource as DependencyObject;
            // Walks up from the clicked element to the nearest Button, so a click on the button's
            // inner text or icon still counts.
            while (element != null && element is not Button)
            {
                element = VisualTreeHelper.GetParent(element);
            }
            if (element is Button button && button.Tag is string tag && tag == "manage-member" && button.DataContext is MemberRow row)
            {
                // Marking the event handled stops it from bubbling further once the editor is
                // opened.
                ev.Handled = true;
                // Single expects exactly one member whose user matches the row's user.
                view.EditMember(members.Single(m => S(m, "user", "") == row.User));
            }
        }

        internal void OnSelectionChanged(object _, SelectionChangedEventArgs __)
        {
            // Selection changes are ignored while the view is busy, so no second Load starts
            // during one.
            if (list.SelectedItem is MemberRow memberRow && !view.busy)
            {
                view.selectedMember = memberRow.User;
                view.Load();
            }
        }
    }
}
