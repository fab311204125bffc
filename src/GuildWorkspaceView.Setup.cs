/*
 * Sets up a grid-based workspace view: a parsed template restyles the Expanders inside the grid as
 * flat disclosure rows, load and unload events call Start and Stop, a timer tick reloads only when
 * idle, and two records carry option and member data.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using Microsoft.Web.WebView2.Wpf;

namespace Obronex.Meter
{
sealed partial class GuildWorkspaceView: Grid, IDisposable
{
  /// <summary>
  /// The Body presenter starts collapsed and only the IsExpanded trigger shows it; the
  /// ToggleButton's two-way binding to IsExpanded is what lets a click toggle it, and IsChecked
  /// swaps the arrow glyph.
  /// </summary>
  void InstallDisclosureStyle(){
    var template=(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Expander"">
 <StackPanel>
  <ToggleButton IsChecked=""{Binding IsExpanded, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}"" Content=""{TemplateBinding Header}"" Foreground=""{TemplateBinding Foreground}"" Background=""Transparent"" HorizontalContentAlignment=""Left"" Cursor=""Hand"">
   <ToggleButton.Template><ControlTemplate TargetType=""ToggleButton"">
    <Border x:Name=""Edge"" Background=""{TemplateBinding Background}"" CornerRadius=""4"" Padding=""4,5""><DockPanel><TextBlock x:Name=""Arrow"" Text=""›"" Width=""18"" FontSize=""16"" Foreground=""{TemplateBinding Foreground}""/><ContentPresenter Content=""{TemplateBinding Content}"" VerticalAlignment=""Center""/></DockPanel></Border>
    <ControlTemplate.Triggers><Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""Arrow"" Property=""Text"" Value=""⌄""/></Trigger><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Edge"" Property=""Background"" Value=""#293B53""/></Trigger></ControlTemplate.Triggers>
   </ControlTemplate></ToggleButton.Template>
  </ToggleButton>
  <ContentPresenter x:Name=""Body"" Content=""{TemplateBinding Content}"" Visibility=""Collapsed"" Margin=""0,8,0,0""/>
 </StackPanel>
 <ControlTemplate.Triggers><Trigger Property=""IsExpanded"" Value=""True""><Setter TargetName=""Body"" Property=""Visibility"" Value=""Visible""/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>");
    var expanderStyle=new Style(typeof(Expander));
    expanderStyle.Setters.Add(new Setter(Control.TemplateProperty,template));
    expanderStyle.Setters.Add(new Setter(Control.FontSizeProperty,11d));
    // Keying the style by the Expander type makes it the implicit style for Expanders below this
    // grid that set no Style of their own.
    Resources[typeof(Expander)]=expanderStyle;
  }
  /// <summary>
  /// Pairs each internal id with its display label, in a fixed order.
  /// </summary>
  internal static readonly (string Id,string Name)[] ClassSections=new[]{("templar","Templier"),("gladiator","Gladiateur"),("ranger","Ranger"),("chanter","Aède"),("sorcerer","Sorcier"),("elementalist","Spirit"),("cleric","Clerc"),("assassin","Assassin")};
  void OnLoaded(object sender,RoutedEventArgs e)=>Start();
  void OnUnloaded(object sender,RoutedEventArgs e)=>Stop();
  /// <summary>
  /// A tick is ignored while either flag is set, so reloading resumes on the first tick after both
  /// are cleared.
  /// </summary>
  void OnTick(object sender,EventArgs e){if(!editing&&!busy)Load();}

  internal sealed record Option(string Id, string Label);
  /// <summary>
  /// Trailing fields default to placeholder text and "0" counts; History stays null unless given,
  /// and the manage controls stay collapsed unless a caller passes Visible.
  /// </summary>
  internal sealed record MemberRow(string User, string Name, string Detail, string Initials,
    string Role, string Dkp, Brush Accent, string AvatarUrl,
    string Gear = "GS —", string Power = "Puissance —", CharacterProgressPoint[] History = null,
    string Ludra = "0", string Raid = "0",
    Visibility ManageVisibility = Visibility.Collapsed);
}
}
