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
        /// <summary>
        /// Persists the current search, sort and scope on the owner before filtering, so they still
        /// apply after the list is rebuilt. The enumeration is re-run for the rows and again for
        /// the count, which gives the same result because members is not changed in between.
        /// </summary>
        internal void Refresh()
        {
            view.memberSearch = search.Text;
            view.memberSort = Choice(sort);
            view.memberScope = Choice(role);
            IEnumerable<JsonElement> source = members.Where(Matches);
            // "name" sorts A to Z. Any other choice sorts by SortValue, highest first, and equal keys
            // fall back to name so the order is stable.
            IEnumerable<JsonElement> source2 = ((view.memberSort == "name") ? source.OrderBy((JsonElement m) => S(m, "name", "")) : source.OrderByDescending(SortValue).ThenBy((JsonElement m) => S(m, "name", "")));
            list.ItemsSource = source2.Select(ToRow).ToArray();
            count.Text = $"{source2.Count()} / {members.Length} membres · inscriptions passées sur 90 jours";
        }

        internal bool Matches(JsonElement m)
        {
            // The search text is matched, ignoring case, against name, class and the resolved
            // class label joined with spaces. An empty search matches every member.
            bool flag = (S(m, "name", "") + " " + S(m, "class", "") + " " + MemberClass(m)).Contains(search.Text, StringComparison.OrdinalIgnoreCase);
            if (flag)
            {
                string memberScope = view.memberScope;
                string text = memberScope;
                bool flag2;
                switch (text)
                {
                    case "active":
                        {
                            // A member with no lastSeen presumably reads as 0, which falls outside
                            // the 7-day window. lastSeen is compared in Unix milliseconds.
                            double num = MemberNumber(P(m, "activity"), "lastSeen");
                            DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow;
                            flag2 = num >= dateTimeOffset.AddDays(-7.0).ToUnixTimeMilliseconds();
                            break;
                        }
                    case "staff":
                        {
                            // The owner counts as staff whatever access_role holds. Otherwise only
                            // deputy, admin or moderator count.
                            bool flag3 = Yes(m, "isOwner");
                            if (!flag3)
                            {
                                string text2 = S(m, "access_role", "");
                                string text3 = text2;
                                bool flag4 = text3 == "deputy" || text3 == "admin" || text3 == "moderator";
                                flag3 = flag4;
                            }
                            flag2 = flag3;
                            break;
                        }
                    case "me":
                        flag2 = Yes(m, "isMe");
                        break;
                    // Any unknown scope, including "all", keeps every member that passed the
                    // search.
                    default:
                        flag2 = true;
                        break;
                }
                flag = flag2;
            }
            return flag;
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
            DependencyObject dependencyObject = ev.OriginalSource as DependencyObject;
            // Walks up from the clicked element to the nearest Button, so a click on text or an
            // icon inside the button still counts.
            while (dependencyObject != null && !(dependencyObject is Button))
            {
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }
            if (dependencyObject is Button button && button.Tag is string text && text == "manage-member" && button.DataContext is MemberRow row)
            {
                ev.Handled = true;
                // Single throws if no member, or more than one, has this user value. Rows are
                // therefore expected to map one-to-one to members by user.
                view.EditMember(members.Single((JsonElement m) => S(m, "user", "") == row.User));
            }
        }

        internal void OnSelectionChanged(object _, SelectionChangedEventArgs __)
        {
            // Selection is ignored while a load is in progress, so a second Load does not start
            // over it.
            if (list.SelectedItem is MemberRow memberRow && !view.busy)
            {
                view.selectedMember = memberRow.User;
                view.Load();
            }
        }
    }
}
