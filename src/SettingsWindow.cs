/*
 * Builds a modal settings dialog that edits a working preferences object, with a rail of section
 * buttons on the left and one scrolled page area. Each section page is filled by a stored builder
 * the first time SelectSection opens it, and later visits reuse it. The helpers Card, Toggle,
 * Select and Slider append controls to a section's StackPanel and write each change straight into
 * Result through setter lambdas. Saving checks the DPS goal, normalizes Result, checks shortcuts
 * and sets DialogResult true, while cancel, close and Escape set it false. On Closed the live
 * palette and language go back to the initial values unless the dialog was saved.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Working object returned by initial.Copy() in the constructor, and every control writes into
    /// it. Callers should read it after the dialog closes with DialogResult true, because the
    /// Closed handler treats any other result as a cancel for palette and language.
    /// </summary>
    public MeterPreferences Result { get; }
    /// <summary>
    /// Read through a lambda by the title drag handler, so a change made after construction applies
    /// to the next drag.
    /// </summary>
    internal bool PositionLocked;
    /// <summary>
    /// Set to true only by the "detach all windows" button, after Result.DetachWindows(). Nothing
    /// in this class resets it.
    /// </summary>
    internal bool DetachRequested;
    /// <summary>
    /// Counts sections built so far. Each builder is removed from its dictionary when run, so the
    /// count rises at most once per section: it is 1 after construction and at most 7.
    /// </summary>
    internal int BuiltSectionCount { get; private set; }
    /// <summary>
    /// Receives Result.DaevaVolume and Result.DaevaDiscord and returns the status text shown under
    /// the test button. It is checked for null at click time, not when the page is built.
    /// </summary>
    internal Func<int, bool, Task<string>>? VerificationTestRequested;
    /// <summary>
    /// Assigned when the Alertes page is first built. TestVerification returns at once while it is
    /// null.
    /// </summary>
    internal Button? VerificationTestButton;
    /// <summary>
    /// Returns the status text shown in RepairResult. If it is null when clicked, a fallback
    /// message is shown instead.
    /// </summary>
    internal Func<Task<string>>? RepairRequested;
    /// <summary>
    /// Assigned when the Assistance page is first built. RepairLocal does nothing until then.
    /// </summary>
    internal Button? RepairButton;
    /// <summary>
    /// Passed to OverlayWidget.Drag as the callback for the title drag.
    /// </summary>
    internal event Action? DragFinished;
    /// <summary>
    /// Assigned in the constructor as a lambda that closes over local controls such as the page
    /// heading and the host border. Unknown section names fall back to "Assistance".
    /// </summary>
    internal Action<string> SelectSection { get; }
    /// <summary>
    /// Raised by PreviewOpacity with the clamped value, so listeners never see a value below 0.25
    /// or above 1.
    /// </summary>
    public event Action<double>? OpacityPreview;
    /// <summary>
    /// Applies the normalized palette globally at once. The Closed handler puts back the initial
    /// palette unless the dialog was saved.
    /// </summary>
    internal void PreviewPalette(string id)
    { Result.ColorPalette = LivePalette.Normalize(id); LivePalette.Set(Result.ColorPalette); }
    /// <summary>
    /// Raised by buttons on the Compte and Assistance pages. The dialog does no work for them
    /// beyond raising the event.
    /// </summary>
    public event Action? ConnectRequested, UpdateRequested, ResetProfileRequested;
    /// <summary>
    /// Works even before the Compte page exists: the same TextBlock instance is added to that page
    /// when it is built, so text set earlier is kept.
    /// </summary>
    public void SetConnectionState(bool connected)
    {
        connectionState.Text = connected
            ? "● Connecté à Obronex via Discord"
            : "Compte non connecté · connexion nécessaire pour partager";
    }

    /// <summary>
    /// The IsEnabled guard and the disable before the first await stop a second click from starting
    /// another run while one is pending. The finally block re-enables the button even when the
    /// delegate throws.
    /// </summary>
    private async Task RepairLocal()
    {
        if (RepairButton is null || !RepairButton.IsEnabled) return;
        RepairButton.IsEnabled = false;
        RepairResult.Text = "Vérification et réparation en cours…";
        try
        {
            // The delegate is read at call time, so one assigned after the page was built is still
            // used.
            RepairResult.Text = RepairRequested is null
                ? "Réparation indisponible · rouvre les paramètres."
                : await RepairRequested();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RepairResult.Text = "Réparation interrompue : " + ex.Message;
        }
        finally { RepairButton.IsEnabled = true; }
    }

    /// <summary>
    /// Uses the same guard, disable and re-enable pattern as RepairLocal, for the captcha alert
    /// test.
    /// </summary>
    private async Task TestVerification()
    {
        if (VerificationTestButton is null || !VerificationTestButton.IsEnabled) return;
        VerificationTestButton.IsEnabled = false;
        VerificationTestResult.Text = "Test en cours…";
        try
        {
            // Passes the current Result values, so unsaved volume and Discord choices are the ones
            // tested.
            VerificationTestResult.Text = VerificationTestRequested is null
                ? "Test indisponible · rouvre les paramètres."
                : await VerificationTestRequested(Result.DaevaVolume, Result.DaevaDiscord);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            VerificationTestResult.Text = "Test interrompu : " + ex.Message;
        }
        finally { VerificationTestButton.IsEnabled = true; }
    }
    /// <summary>
    /// Clamps to 0.25–1 before storing and raising. For example, a slider value of 25 becomes 0.25
    /// and stays, while an input of 1.3 becomes 1.
    /// </summary>
    internal void PreviewOpacity(double value)
    {
        Result.Opacity = Math.Clamp(value, .25, 1); OpacityPreview?.Invoke(Result.Opacity);
    }

    /// <summary>
    /// Header row. The close button is added first and docked right, the icon follows, and the
    /// title is added last so the DockPanel stretches it over the remaining width.
    /// </summary>
    internal readonly DockPanel PanelHeader = new();
    private readonly TextBlock connectionState = OverlayUi.Label("Compte non connecté");
    internal readonly TextBlock VerificationTestResult = OverlayUi.Label("");
    internal readonly TextBlock RepairResult = OverlayUi.Label("");
    /// <summary>
    /// One StackPanel per section name, created in the constructor loop before any builder runs,
    /// because Card indexes this dictionary.
    /// </summary>
    private readonly Dictionary<string,StackPanel> pages = new();
    /// <summary>
    /// Parsed once in the constructor before the first SelectSection call. Toggle uses it for every
    /// switch it creates.
    /// </summary>
    private ControlTemplate? toggleTemplate;

    public SettingsWindow(MeterPreferences initial)
    {
        // WPF accepts AllowsTransparency only together with WindowStyle.None, so both are set here
        // before the window is shown.
        WindowStyle=WindowStyle.None; AllowsTransparency=true; ShowInTaskbar=false;
        Result = initial.Copy();
        // The palette and language previews change global state while the user edits. This handler
        // keeps them only when DialogResult is true and restores the initial ones otherwise,
        // including after Escape or the close button.
        Closed += (_, _) =>
        {
            LivePalette.Set(DialogResult == true ? Result.ColorPalette : initial.ColorPalette);
            LiveLanguage.Set(DialogResult == true ? Result.Language : initial.Language);
        };
        Title="AionLive · Paramètres"; Width=780; Height=700; MinWidth=660; MinHeight=520;
        WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=Brushes.Transparent;
        Foreground=Brushes.AliceBlue; Icon=UiAssets.Brand;
        // Appearance is applied in SourceInitialized because it needs the window's native handle,
        // which does not exist yet in the constructor.
        SourceInitialized += (_, _) => WindowAppearance.Apply(this);
        LiveGlass.Configure(this, false, true, false);
        var root=new DockPanel{Margin=new Thickness(20),Background=Background};
        var header=new StackPanel();
        // The close button is the last child at this point, so the ^1 index on the next lines
        // targets it.
        var content=PanelHeader; content.Children.Add(OverlayUi.Action("×",()=>DialogResult=false,false));
        ((Button)content.Children[^1]).ToolTip="Fermer les paramètres";
        System.Windows.Automation.AutomationProperties.SetName(content.Children[^1],"Fermer les paramètres");
        DockPanel.SetDock(content.Children[^1],Dock.Right);
        content.Children.Add(new System.Windows.Controls.Image{Source=UiAssets.Brand,Width=20,Height=20,Margin=new Thickness(0,0,8,0)});
        var title=new TextBlock{Text="Paramètres",FontSize=18,FontWeight=FontWeights.Bold,Foreground=Brushes.AliceBlue};
        // The title doubles as the drag handle for this borderless window. The lock state and the
        // finish event are read through lambdas at drag time.
        OverlayWidget.Drag(this,title,()=>PositionLocked,()=>DragFinished?.Invoke());content.Children.Add(title);
        header.Children.Add(content);title.ToolTip="Personnalise ton overlay et le suivi de tes combats.";
        DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        // Captured local flag set by the Combat page's goal box. It stays true if that page is
        // never opened, since Result.DpsGoal is then left unchanged.
        bool validGoal=true;
        // Saving checks in order: the goal flag, then Result.Normalize(), then ShortcutError().
        // Any failure shows a message and returns without setting DialogResult, so the dialog
        // stays open.
        var buttons=new DockPanel{Margin=new Thickness(0,14,0,0)}; var commands=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; commands.Children.Add(OverlayUi.Action("Annuler",()=>DialogResult=false)); commands.Children.Add(OverlayUi.Action("Enregistrer",()=>{ if(!validGoal){LiveMessageBox.Show(this,"Corrige l’objectif DPS dans Combat.","Objectif DPS",MessageBoxButton.OK,MessageBoxImage.Information);return;} Result.Normalize();string? shortcutError=Result.ShortcutError();if(shortcutError!=null){LiveMessageBox.Show(this,shortcutError,"Raccourcis",MessageBoxButton.OK,MessageBoxImage.Information);return;} DialogResult=true; },true));
        DockPanel.SetDock(commands,Dock.Right);buttons.Children.Add(commands);
        // Placeholder caption added last, so it fills the space left of the docked command
        // buttons.
        buttons.Children.Add(Caption(""));
        DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
        var sectionRail = new StackPanel { Width = 154, Margin = new Thickness(0, 18, 20, 0) };
        DockPanel.SetDock(sectionRail, Dock.Left); root.Children.Add(sectionRail);
        var page = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // SelectSection later casts this heading's first two children to TextBlock and writes the
        // section title and description into them.
        var pageHeading=OverlayUi.Heading("","");
        DockPanel.SetDock(pageHeading,Dock.Top);page.Children.Add(pageHeading);
        // The host border's child is replaced by a fresh ScrollViewer each time a section is
        // selected.
        var host=new Border();page.Children.Add(host);root.Children.Add(page);
        var shell=new Border{Child=root,Background=LiveGlass.Surface("#0B1220",210),BorderBrush=OverlayUi.Color("#3A5272"),BorderThickness=new Thickness(0),CornerRadius=new CornerRadius(18)};
        Content=shell;
        // Escape is treated as a cancel, which also triggers the palette and language restore on
        // Closed.
        KeyDown += (_,e)=>{if(e.Key==System.Windows.Input.Key.Escape){DialogResult=false;e.Handled=true;}};
        // Shrinks the window to the work area minus 24 px, but never below MinWidth or MinHeight,
        // then clamps its position. For a 1280×600 work area, Height = min(700, max(520, 576)) =
        // 576 and Width stays 780. The inner Math.Max keeps the clamp's lower bound at or below
        // its upper bound when the window is wider than the area, since Math.Clamp throws
        // otherwise.
        Loaded += (_, _) => {
            double width=SystemParameters.WorkArea.Width;double height=SystemParameters.WorkArea.Height;
            Width=Math.Min(Width,Math.Max(MinWidth,width-24));Height=Math.Min(Height,Math.Max(MinHeight,height-24));
            Left=Math.Clamp(Left,SystemParameters.WorkArea.Left,Math.Max(SystemParameters.WorkArea.Left,SystemParameters.WorkArea.Right-Width));
            Top=Math.Clamp(Top,SystemParameters.WorkArea.Top,Math.Max(SystemParameters.WorkArea.Top,SystemParameters.WorkArea.Bottom-Height));
        };
        // Only the active section is constructed at startup. Inactive sections
        // are defined once as editable UI plans, then materialized on first use.
        var pageBuilders = new Dictionary<string,Action>();
        // Section keys are used internally and for page lookup. Two of them get different button
        // captions in the loop below.
        var sections = new[]{"Apparence","Fenêtres","Combat","Alertes","Capture","Connexion","Assistance"};
        var sectionButtons = new Dictionary<string,Button>();
        foreach(string name in sections)
        {
            pages[name] = new StackPanel { Margin=new Thickness(0,0,8,0) };
            // The button's lambda calls SelectSection at click time. It is assigned later in the
            // constructor, which works because clicks can only happen after construction.
            var b=OverlayUi.Action(name=="Apparence"?"Affichage":name=="Connexion"?"Compte":name,()=>SelectSection(name),false);SetIconLabel(b,name,SettingsSections.Icon(name));
            b.HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch;b.MinHeight=42;b.FontSize=12;b.Padding=new Thickness(11,8,11,8);b.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left;b.Margin=new Thickness(0,0,0,6);sectionRail.Children.Add(b);sectionButtons[name]=b;
        }
        // Switch-style CheckBox template: the label sits in the wide column and a track with a
        // knob sits in a 40 px column. Checking moves the knob right and recolours it, keyboard
        // focus changes the track border, and a disabled switch is drawn at half opacity.
        toggleTemplate=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><Grid Background='Transparent' MinHeight='32'><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='40'/></Grid.ColumnDefinitions><ContentPresenter VerticalAlignment='Center' Margin='0,0,12,0'/><Border x:Name='Track' Grid.Column='1' Width='36' Height='20' CornerRadius='10' Background='#263B56' BorderBrush='#47617F' BorderThickness='1'><Ellipse x:Name='Knob' Width='12' Height='12' Fill='#AABCD4' HorizontalAlignment='Left' Margin='3,0'/></Border></Grid><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Track' Property='Background' Value='#536FBA'/><Setter TargetName='Knob' Property='HorizontalAlignment' Value='Right'/><Setter TargetName='Knob' Property='Fill' Value='White'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Track' Property='BorderBrush' Value='#F2D799'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        pageBuilders["Apparence"]=() =>
        {
            var language=Card("Apparence","Langue / Language","Choisis la langue de l’application, des compétences et des équipements. Les identifiants AION 2 restent inchangés.");
            // The language applies immediately and the whole window is relocalized. The Closed
            // handler reverts the language on cancel.
            Select(language,"Langue d’AionLive · FR / EN",["fr","en"],Result.Language,v=>{Result.Language=v;LiveLanguage.Set(v);LiveLocalization.Apply(this);});
            var colors=Card("Apparence","Palette de couleurs","Choisis une ambiance sombre. L’aperçu est immédiat ; Enregistrer conserve la palette et Annuler restaure la précédente.");
            var swatches=new System.Windows.Controls.Primitives.UniformGrid{Columns=3};colors.Children.Add(swatches);
            var paletteButtons=new Dictionary<string,Button>();
            foreach(var palette in LivePalette.All)
            {
                // A palette button previews its palette globally, then refreshes the borders to
                // show the new selection.
                var b=OverlayUi.Action(palette.Name,()=>{PreviewPalette(palette.Id);RefreshPaletteButtons();});
                b.HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch;b.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left;b.Margin=new Thickness(0,3,6,6);b.MinHeight=30;b.FontSize=11;b.Padding=new Thickness(6,4,6,4);
                var row=new StackPanel{Orientation=Orientation.Horizontal};
                // The accent string goes through ColorConverter.ConvertFromString, which throws
                // FormatException for text that is not a colour, so every palette's Accent must be
                // valid for this page to build.
                row.Children.Add(new Border{Tag="palette-swatch", Width=16,Height=16,CornerRadius=new CornerRadius(8),Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette.Accent)),Margin=new Thickness(0,0,7,0)});
                row.Children.Add(new TextBlock{Text=palette.Name,VerticalAlignment=VerticalAlignment.Center});
                b.Content=row;System.Windows.Automation.AutomationProperties.SetName(b,$"Palette {palette.Name}");
                paletteButtons[palette.Id]=b;swatches.Children.Add(b);
            }
            // Gives the selected palette a 2 px white border and the others a 1 px dim one, and
            // adds " · sélectionnée" to its tooltip. First() cannot fail because every key came
            // from LivePalette.All.
            void RefreshPaletteButtons()
            {
                foreach(var entry in paletteButtons)
                {
                    entry.Value.BorderThickness=new Thickness(entry.Key==Result.ColorPalette?2:1);
                    entry.Value.BorderBrush=entry.Key==Result.ColorPalette?System.Windows.Media.Brushes.White:OverlayUi.Color("#3A5272");
                    entry.Value.ToolTip=$"{LivePalette.All.First(p=>p.Id==entry.Key).Name}{(entry.Key==Result.ColorPalette?" · sélectionnée":"")}";
                }
            }
            RefreshPaletteButtons();
            var overlay=Card("Apparence","Un overlay à ton goût","L’opacité change en direct pendant le réglage.");
            Toggle(overlay,"Compatibilité partage d’écran Discord (redémarrage nécessaire)",Result.StreamCompatibility,v=>Result.StreamCompatibility=v);
            overlay.Children.Add(Caption(""));
            // The slider works in percent (25–100) while Result.Opacity is a fraction. The value
            // is divided by 100 and passed through PreviewOpacity so the overlay updates live.
            Slider(overlay,"Opacité",Result.Opacity*100,25,100,v=>PreviewOpacity(v/100)," %");
            var toolbarSize = Caption($"Taille de la barre · {Result.ToolbarScale*100:0} %"); overlay.Children.Add(toolbarSize);
            // The toolbar scale slider runs 70–150 % and snaps to steps of 10. For example, 120
            // stores ToolbarScale 1.2. The − and + buttons step by 10 within the same bounds, and
            // the slider is added last so it fills between the two docked buttons.
            var sizeBar=new DockPanel{Margin=new Thickness(0,2,0,8)}; var sizeSlider=new Slider{Minimum=70,Maximum=150,Value=Result.ToolbarScale*100,TickFrequency=10,IsSnapToTickEnabled=true,VerticalAlignment=VerticalAlignment.Center}; sizeSlider.ValueChanged+=(_,e)=>{Result.ToolbarScale=e.NewValue/100;toolbarSize.Text=$"Taille de la barre · {e.NewValue:0} %";}; var minus=OverlayUi.Action("−",()=>sizeSlider.Value=Math.Max(70,sizeSlider.Value-10));minus.ToolTip="Réduire la taille de la barre";DockPanel.SetDock(minus,Dock.Left);sizeBar.Children.Add(minus); var plus=OverlayUi.Action("+",()=>sizeSlider.Value=Math.Min(150,sizeSlider.Value+10));plus.ToolTip="Agrandir la barre";DockPanel.SetDock(plus,Dock.Right);sizeBar.Children.Add(plus);sizeBar.Children.Add(sizeSlider);overlay.Children.Add(sizeBar);
            // With TickFrequency 1 and snapping, the value is always whole, so the int cast loses
            // nothing. The range is 1–6.
            Slider(overlay,"Joueurs affichés",Result.MaxPlayers,1,6,v=>Result.MaxPlayers=(int)v,"");
            Toggle(overlay,"Toujours au premier plan",Result.AlwaysOnTop,v=>Result.AlwaysOnTop=v);
            Toggle(overlay,"Ouvrir la barre au démarrage",Result.OpenOverlayOnStart,v=>Result.OpenOverlayOnStart=v);
        };
        pageBuilders["Fenêtres"]=() =>
        {
            var shortcuts=Card("Fenêtres","Raccourcis","La souris traversante te permet de cliquer dans le jeu à travers l’overlay.");
            // The click-through key offers only F6–F10. A stored value outside that list is
            // replaced by F6 and written back by Select.
            Select(shortcuts,"Raccourci · Ctrl + Alt +",["F6","F7","F8","F9","F10"],Result.ClickThroughKey,v=>Result.ClickThroughKey=v);
            // Shared choice list for the other shortcuts: "Désactivé" followed by F1 to F12, 13
            // entries in all.
            var fn=Enumerable.Range(1,12).Select(n=>"F"+n).Prepend("Désactivé").ToArray();
            Select(shortcuts,"Pause / reprendre · Ctrl + Alt +",fn,Result.PauseKey,v=>Result.PauseKey=v);
            Select(shortcuts,"Réinitialiser · Ctrl + Alt +",fn,Result.ResetKey,v=>Result.ResetKey=v);
            Select(shortcuts,"Masquer / afficher · Ctrl + Alt +",fn,Result.HideKey,v=>Result.HideKey=v);
            Select(shortcuts,"Onglet suivant · Ctrl + Alt +",fn,Result.TabKey,v=>Result.TabKey=v);
            var placement=Card("Fenêtres","Placement et ancrage","Glisse une fenêtre près d’une autre ou du bord du jeu pour l’ancrer. Le clic droit propose Ancrer à une fenêtre et le verrouillage indépendant. Positions et ancrages sont conservés.");
            Toggle(placement,"Activer l’ancrage des fenêtres",Result.WindowAnchoring,v=>Result.WindowAnchoring=v);
            // Detaching changes Result at once and sets DetachRequested. The note tells the user
            // the effect comes with saving.
            var detachNote = Caption(""); var detach=OverlayUi.Action("Désancrer toutes les fenêtres",() => { Result.DetachWindows(); DetachRequested = true; detachNote.Text = LiveLanguage.Ui("Les fenêtres seront désancrées à l’enregistrement."); }); placement.Children.Add(detach);placement.Children.Add(detachNote);
            Toggle(placement,"Ouvrir le DPS Meter au démarrage",Result.OpenDpsOnStart,v=>Result.OpenDpsOnStart=v);
            Toggle(placement,"Masquer AionLive quand je quitte le jeu",Result.HideOutsideGame,v=>Result.HideOutsideGame=v);
            Toggle(placement,"Passer AionLive derrière les menus du jeu",Result.HideInGameMenus,v=>Result.HideInGameMenus=v);
            placement.Children.Add(Caption("")); placement.Children.Add(Caption(""));
        };
        // A card's position on the page is fixed when Card is called, but controls can be added to
        // it later. That is why the volume, lead time and test controls created further down still
        // land inside the first "events" card.
        pageBuilders["Alertes"]=() =>
        {
            var events=Card("Alertes","Alertes d’événements","Un popup discret apparaît sans prendre le focus du jeu. Les alertes suivent les horaires prévus des compteurs, en heure locale.");
            Toggle(events,"Activer les alertes",Result.EventAlerts,v=>Result.EventAlerts=v);
            Toggle(events,"Jouer le bruitage discret Obronex",Result.EventSound,v=>Result.EventSound=v);
            var guild=Card("Alertes","Événements de guilde","Les nouvelles sorties de ta guilde apparaissent dans AionLive, avec un accès aux inscriptions et un badge sur la barre.");
            Toggle(guild,"Recevoir les nouveaux événements",Result.GuildEventAlerts,v=>Result.GuildEventAlerts=v);
            Toggle(guild,"Jouer le son de notification de guilde",Result.GuildEventSound,v=>Result.GuildEventSound=v);
            Slider(guild,"Volume des notifications de guilde",Result.GuildEventVolume,0,100,v=>Result.GuildEventVolume=(int)v," %");
            guild.Children.Add(OverlayUi.Action("Tester le son de guilde",()=>GuildEventSound.Play(Result.GuildEventVolume)));
            var verification=Card("Alertes","Vérification de Daeva","Reconnaît la fenêtre de vérification et émet un son. Le captcha reste à remplir dans le jeu.");
            Toggle(verification,"Alerte sonore à la détection d’un captcha",Result.DaevaAlerts,v=>Result.DaevaAlerts=v);
            Toggle(verification,"M’avertir en message privé Discord",Result.DaevaDiscord,v=>Result.DaevaDiscord=v);
            verification.Children.Add(OverlayUi.Label("Nécessite le compte Obronex connecté et les messages privés Discord ouverts."));
            Toggle(verification,"Fermer automatiquement AION à la détection",Result.DaevaStopGame,v=>Result.DaevaStopGame=v);
            verification.Children.Add(OverlayUi.Label("Cette option arrête immédiatement le jeu et déconnecte ta session. Aucun redémarrage automatique."));
            // Besides storing the volume, this slider updates the captcha alarm's volume while it
            // is being moved.
            Slider(verification,"Volume du captcha",Result.DaevaVolume,0,100,v=>{Result.DaevaVolume=(int)v;CaptchaAlarmSound.SetVolume(Result.DaevaVolume);}," %");
            verification.Children.Add(OverlayUi.Label("0 % coupe uniquement le son. Le volume des minuteurs reste indépendant."));
            verification.Children.Add(OverlayUi.Action("Arrêter le son du captcha",CaptchaAlarmSound.Stop));
            VerificationTestButton=OverlayUi.Action("Tester l’alerte captcha",()=>TestVerification());verification.Children.Add(VerificationTestButton);
            verification.Children.Add(OverlayUi.Label("Simulation : son et MP de test si Discord est activé. Le jeu reste ouvert, même si la fermeture automatique est cochée."));
            verification.Children.Add(VerificationTestResult);
            Slider(events,"Volume du bruitage",Result.EventVolume,0,100,v=>Result.EventVolume=(int)v," %");
            events.Children.Add(OverlayUi.Action("Tester le son",()=>EventAlertSound.Play(Result.EventVolume)));
            Slider(events,"Prévenir avant l’ouverture",Result.EventLeadMinutes,0,30,v=>Result.EventLeadMinutes=(int)v," min");
            var timing=Card("Alertes","Minuteurs","Les horaires sont regroupés dans le panneau compact. Choisis ici la région et les événements qui doivent te prévenir.");
            StackPanel perEvent=new StackPanel();StackPanel groupOptions=new StackPanel();
            // Shows the matchmaking group choice only when the region is "Corée", and rebuilds one
            // switch per schedule entry for the current region and group. An entry counts as
            // enabled only when neither its id nor its alias is in DisabledEvents. Unchecking adds
            // both and checking removes both: "rift" adds "rift" and "Faille".
            void RefreshTimerRows()
            {
                groupOptions.Visibility=Result.TimerRegion=="Corée"?Visibility.Visible:Visibility.Collapsed;
                perEvent.Children.Clear();
                foreach(var entry in OverlaySchedules.Entries(Result.TimerRegion,Result.TimerMatchGroup))
                {
                    // Three ids map to fixed aliases. Every other entry uses its display name as
                    // its alias.
                    string alias=entry.Id switch{"rift"=>"Faille","festival"=>"Shugo","invasion"=>"Beritra",_=>entry.Name};
                    Toggle(perEvent,entry.Name,!Result.DisabledEvents.Contains(entry.Id)&&!Result.DisabledEvents.Contains(alias),e=>{if(e){Result.DisabledEvents.Remove(entry.Id);Result.DisabledEvents.Remove(alias);}else{Result.DisabledEvents.Add(entry.Id);Result.DisabledEvents.Add(alias);}});
                }
            }
            // If the stored region is not listed, Select writes the first region back right away,
            // which runs RefreshTimerRows on panels that already exist.
            Select(timing,"Région des minuteurs",OverlaySchedules.Regions,Result.TimerRegion,v=>{Result.TimerRegion=v;RefreshTimerRows();});
            // The group number is the last character of the choice, so "Groupe 2" stores 2. A
            // stored group outside 1–3 falls back to "Groupe 1" and 1 is written back.
            Select(groupOptions,"Groupe de matchmaking",["Groupe 1","Groupe 2","Groupe 3"],"Groupe "+Result.TimerMatchGroup,v=>{Result.TimerMatchGroup=int.Parse(v[^1].ToString());RefreshTimerRows();});
            // The group options go above the per-event switches. One explicit refresh fills the
            // list for the initial region.
            timing.Children.Add(groupOptions);timing.Children.Add(perEvent);RefreshTimerRows();
            Toggle(events,"Reset boutique shugo · chaque heure pile",Result.ShugoShopResetAlert,v=>Result.ShugoShopResetAlert=v);
            events.Children.Add(Caption(""));
            // Clears the saved alert position so popups go back to the default place. The owner is
            // told too when it is an OverlayWindow.
            events.Children.Add(OverlayUi.Action("Replacer les alertes sous la barre",()=>{Result.AlertLeft=null;Result.AlertTop=null;if(Owner is OverlayWindow widget)widget.SaveAlertPosition(null);}));
            // Test popup host. It anchors to the owning overlay when there is one, and to this
            // dialog's bounds and the work area otherwise. A saved position is used only when both
            // coordinates are set, and moves are written to Result and forwarded to the owner.
            var testNotifications=new LiveNotifications{BackgroundOpacity=()=>Result.Opacity,Anchor=()=>Owner is OverlayWindow widget?widget.NotificationAnchor():(new Rect(Left,Top,ActualWidth,ActualHeight),SystemParameters.WorkArea),SavedPosition=()=>Result.AlertLeft is { } x&&Result.AlertTop is { } y?new System.Windows.Point(x,y):null,PositionChanged=p=>{Result.AlertLeft=p?.X;Result.AlertTop=p?.Y;if(Owner is OverlayWindow widget)widget.SaveAlertPosition(p);}};
            // Disposed when the dialog closes. The handler is registered only if the Alertes page
            // was actually built.
            Closed += (_,_)=>testNotifications.Dispose();
            events.Children.Add(OverlayUi.Action("Tester le popup et le son",()=>testNotifications.Push("✧ Faille · aperçu","Ouverture prévue dans 5 min",LiveEvents.All[0].Color,Result.EventSound,Result.EventVolume,null,"Ouvrir")));
        };
        pageBuilders["Combat"]=() =>
        {
            var performance=Card("Combat","Tes performances","Le bilan et l’objectif concernent uniquement ton personnage identifié. L’entraînement compare les combats sur le même mannequin.");
            Toggle(performance,"Popup du bilan en fin de combat",Result.CombatSummaryPopup,v=>Result.CombatSummaryPopup=v);
            Toggle(performance,"Mode mannequin automatique · DPS et compétences",Result.AutoTraining,v=>Result.AutoTraining=v);
            Toggle(performance,"Enregistrer automatiquement la session mannequin",Result.AutoSaveTraining,v=>Result.AutoSaveTraining=v);
            Toggle(performance,"Comparer les combats sur mannequin",Result.TrainingMode,v=>Result.TrainingMode=v);
            performance.Children.Add(Caption("")); performance.Children.Add(Caption(""));
            // The goal is shown with the "0" format, so a stored fractional goal appears rounded
            // until it is edited.
            var goal=new TextBox {Text=Result.DpsGoal.ToString("0"),Margin=new Thickness(0,4,0,8)};OverlayUi.Input(goal);performance.Children.Add(goal);
            var goalError=Caption("");performance.Children.Add(goalError);
            // Accepts only finite numbers from 0 to 1 000 000 000, parsed with the current
            // culture. Invalid text keeps the last valid goal in Result and clears validGoal,
            // which blocks saving until it is fixed.
            goal.TextChanged+=(_,__)=>{if(double.TryParse(goal.Text,out var value) && double.IsFinite(value) && value>=0 && value<=1_000_000_000){Result.DpsGoal=value;validGoal=true;goalError.Text="";}else{validGoal=false;goalError.Text="Saisis un nombre entre 0 et 1 000 000 000.";}};
            var players=Card("Combat","Joueurs suivis","Tous les joueurs détectés sont affichés par défaut. Groupe conserve uniquement ton personnage et les membres confirmés de ton groupe, sans fusionner les classes.");
            // The stored flag maps to two choices: "Groupe" sets GroupOnly, and anything else
            // clears it.
            Select(players,"Afficher les DPS",["Tous les joueurs","Groupe"],Result.GroupOnly?"Groupe":"Tous les joueurs",v=>Result.GroupOnly=v=="Groupe");
            players.Children.Add(Caption(""));
            var ranking=Card("Combat","Ton classement","Choisis les informations visibles dans l’overlay.");
            Toggle(ranking,"DPS · durée commune du combat",Result.ShowDps,v=>Result.ShowDps=v);
            Toggle(ranking,"DPS personnel · entre tes impacts",Result.ShowPersonalDps,v=>Result.ShowPersonalDps=v);
            Toggle(ranking,"Dégâts totaux",Result.ShowDamage,v=>Result.ShowDamage=v);
            Toggle(ranking,"Part des dégâts (%)",Result.ShowShare,v=>Result.ShowShare=v);
            Toggle(ranking,"Coups critiques (%)",Result.ShowCritical,v=>Result.ShowCritical=v);
            Select(ranking,"Trier les joueurs par",["DPS","DPS personnel","Dégâts"],Result.Sort,v=>Result.Sort=v);
            var trackedFights=Card("Combat","Combats suivis","Ce filtre s’applique aux prochains dégâts. Le compteur reste conservé jusqu’au reset manuel.");
            Select(trackedFights,"Type de cible",["Tous","Boss","Mannequin"],Result.CombatType,v=>Result.CombatType=v);
            var healing=Card("Combat","Soins des Clercs","Affiche les soins de groupe observés à côté du DPS moyen. Le HPS est disponible au survol. Les soins sur la durée, les soins personnels et le sursoin restent à valider en groupe.");
            Toggle(healing,"Afficher les soins et le HPS des Clercs",Result.ShowHps,v=>Result.ShowHps=v);
            var unavailable=Card("Combat","Mesures non disponibles","Les bonus aDPS / rDPS ne disposent pas encore d’un calcul validé.");
            Toggle(unavailable,"Afficher la disponibilité aDPS / rDPS",Result.ShowAdjustedDps,v=>Result.ShowAdjustedDps=v);
        };
        pageBuilders["Connexion"]=() =>
        {
            var account=Card("Connexion","Compte Obronex et Discord","Ouvre ton compte Obronex dans le navigateur et autorise AionLive. Le Discord déjà associé au site sera retrouvé dans Session.");
            // Reuses the connectionState label, so text set earlier by SetConnectionState appears
            // here.
            account.Children.Add(connectionState);account.Children.Add(OverlayUi.Action("Connecter mon compte Obronex",()=>ConnectRequested?.Invoke(),true));
            account.Children.Add(OverlayUi.Label("La connexion est conservée sur ce PC pendant 30 jours. Session affiche ton profil Discord et permet de choisir le serveur et le salon, synchronisés avec ton compte Obronex."));
        };
        pageBuilders["Assistance"]=() =>
        {
            var tutorial=Card("Assistance","Présentation d’AionLive","Retrouve toutes les fonctions et leurs exemples. Cette relecture ne bloque pas ton accès déjà validé.");
            // The tutorial opens as a modal dialog owned by this window and centred on it.
            tutorial.Children.Add(OverlayUi.Action("Revoir le tutoriel",()=> { new TutorialWindow(Regions.Root,false){Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner}.ShowDialog(); }));
            var repair=Card("Assistance","Réparer AionLive","Vérifie et reconstruit le moteur local à partir des fichiers installés. Tes réglages, ton historique et ta connexion sont conservés. Le jeu reste ouvert.");
            // The button is stored in a field so RepairLocal can disable and re-enable it around
            // the repair.
            RepairButton=OverlayUi.Action("Réparer AionLive",()=>RepairLocal());
            SetIconLabel(RepairButton,"Réparer AionLive",SettingsSections.Icon("Assistance"));
            repair.Children.Add(RepairButton);repair.Children.Add(RepairResult);
            var minimapDiagnostic=Card("Assistance","Diagnostic de la mini-carte","Deux captures du même endroit, avant et après un changement de taille ou de zoom dans AION 2, jointes au diagnostic local de la capture.");
            var minimap=new MiniMapDiagnosticCapture();var bundled=OverlayUi.Label("");minimapDiagnostic.Children.Add(minimap);
            // The file sits in the application folder. Any zip with the same base name is deleted
            // first, which File.Delete allows even when no file exists. The bundle is made only
            // when the JSON exists. IO and access errors are reported in the label rather than
            // thrown.
            minimapDiagnostic.Children.Add(OverlayUi.Action("Enregistrer le diagnostic local",()=>{var path=Path.Combine(AppContext.BaseDirectory,"Diagnostic-capture-AionLive.json");try{File.Delete(Path.ChangeExtension(path,"zip"));bundled.Text=File.Exists(path)?"Diagnostic enregistré : "+minimap.Bundle(path):"Aucun diagnostic local : la capture locale n’a pas encore démarré.";}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){bundled.Text="Diagnostic non enregistré : "+ex.Message;}}));minimapDiagnostic.Children.Add(bundled);
            var updates=Card("Assistance","Mises à jour","Version "+LiveUpdate.InstalledVersion+" · Une vérification automatique est effectuée au démarrage puis régulièrement. La proposition attend une pause dans les échanges de combat.");
            updates.Children.Add(OverlayUi.Action("Vérifier les mises à jour",()=>UpdateRequested?.Invoke()));
            var reset=Card("Assistance","Repartir de zéro","Efface l’historique, les réglages, les zones de capture, les caches et la connexion sur ce PC. Tes personnages et builds sur le site sont conservés. Les fichiers exportés hors du logiciel restent à leur emplacement."); reset.Children.Add(OverlayUi.Action("Réinitialiser AionLive",()=>ResetProfileRequested?.Invoke()));
        };
        pageBuilders["Capture"]=() =>
        {
            var identification=Card("Capture","Identification automatique","En mode Local, le moteur Obronex lit ton pseudo, ta classe et les cibles automatiquement. Aucune zone de pseudo à calibrer.");
            var autoStart=Card("Capture","Démarrage automatique","À l’ouverture d’Obronex, le personnage et les combats sont recherchés automatiquement. La veille légère lance l’overlay quand AION 2 démarre sur ce PC, après une première ouverture d’Obronex. Tu peux désactiver cette option ici.");
            Toggle(autoStart,"Lancer AionLive avec AION 2",Result.LaunchWithGame,v=>Result.LaunchWithGame=v);
            Toggle(autoStart,"Fermer AionLive quand AION 2 est quitté",Result.CloseWithGame,v=>Result.CloseWithGame=v);
            autoStart.Children.Add(OverlayUi.Label("La fermeture suit le processus du jeu après quelques secondes de confirmation. Les menus, chargements et changements de personnage ne ferment pas AionLive."));
            // The driver panel receives a callback that opens a URL through the shell
            // (UseShellExecute), so the default handler for that link opens it.
            var npcap=Card("Capture","Npcap · capture locale","Vérifie le pilote utilisé pour la lecture locale des combats.");npcap.Children.Add(NpcapUpdates.Settings(url=>Process.Start(new ProcessStartInfo(url){UseShellExecute=true})));
        };
        // Each builder runs at most once because Remove takes it out of the dictionary. The
        // previous ScrollViewer's Content is cleared before the page goes into a new one, because
        // a WPF element can have only one logical parent. Without this, coming back to a section
        // would fail.
        SelectSection = name =>
        {
            if(!pages.ContainsKey(name)) name="Assistance";
            ((TextBlock)pageHeading.Children[0]).Text=LiveLanguage.Ui(name);
            ((TextBlock)pageHeading.Children[1]).Text=LiveLanguage.Ui(SettingsSections.Description(name));
            if(pageBuilders.Remove(name,out var build)){build();BuiltSectionCount++;}
            if(host.Child is ScrollViewer previous) previous.Content=null;
            host.Child=new ScrollViewer{Content=pages[name],VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            // Highlights the active section button and resets the others to the idle colours.
            foreach(var entry in sectionButtons)
            {
                entry.Value.Background=OverlayUi.Color(entry.Key==name?"#365791":"#16253B");
                entry.Value.BorderBrush=OverlayUi.Color(entry.Key==name?"#89A9E3":"#304461");
            }
            // Palette and localization are applied again after each selection so controls built in
            // this call pick them up.
            LivePalette.Apply(this);
            LiveLocalization.Apply(this);
        };
        // Runs after the buttons exist and replaces their text content with an icon and a
        // localized label. Children indexes 0 and 1 follow the order they were added: cancel, then
        // save.
        SetIconLabel((Button)commands.Children[0],"Annuler","M4,4 L20,20 M20,4 L4,20");
        SetIconLabel((Button)commands.Children[1],"Enregistrer","M3,12 L9,18 L21,5");
        // Builds the first page during construction, which is why BuiltSectionCount starts at 1.
        SelectSection("Apparence");
        LiveLocalization.Apply(this);
    }
    /// <summary>
    /// Localizes the text and wraps it, so long descriptions stay inside the page width.
    /// </summary>
    internal static TextBlock Caption(string text,int size=11)=>new(){Text=LiveLanguage.Ui(text),FontSize=size,Foreground=Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,4)};
    /// <summary>
    /// Replaces the button's content with a 16 px stroked icon followed by the localized label, and
    /// sets the same text as the automation name. Geometry.Parse throws FormatException on invalid
    /// path data.
    /// </summary>
    internal static void SetIconLabel(Button button,string label,string geometry)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        content.Children.Add(new System.Windows.Shapes.Path { Data=System.Windows.Media.Geometry.Parse(geometry), Stroke=Brushes.LightSteelBlue, StrokeThickness=1.7, StrokeStartLineCap=System.Windows.Media.PenLineCap.Round, StrokeEndLineCap=System.Windows.Media.PenLineCap.Round, Width=16,Height=16,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center });
        content.Children.Add(new TextBlock{Text=LiveLanguage.Ui(label),VerticalAlignment=VerticalAlignment.Center});
        button.Content=content;
        System.Windows.Automation.AutomationProperties.SetName(button,LiveLanguage.Ui(label));
    }
    /// <summary>
    /// Items stay raw strings, and only their display goes through LiveChoiceConverter, so set
    /// always receives the untranslated value. If selected is not among the choices, the first
    /// choice is chosen and written back at once. For example, a stored "F12" for click-through
    /// becomes "F6". The initial SelectedItem is set before the handler is attached, so it does not
    /// call set. choices must not be empty.
    /// </summary>
    internal static void Select(StackPanel panel, string label, string[] choices, string selected, Action<string> set)
    {
        panel.Children.Add(Caption(label));
        var box = new ComboBox { ItemsSource = choices };
        var current = choices.Contains(selected) ? selected : choices[0];
        box.SelectedItem = current;
        OverlayUi.Input(box);
        var payload=new FrameworkElementFactory(typeof(TextBlock));
        payload.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding{Converter=new LiveChoiceConverter()});payload.SetValue(TextBlock.ForegroundProperty,Brushes.AliceBlue);payload.SetValue(TextBlock.FontSizeProperty,12.0);payload.SetValue(TextBlock.MinHeightProperty,18.0);box.ItemTemplate=new DataTemplate{VisualTree=payload};
        System.Windows.Automation.AutomationProperties.SetName(box,LiveLanguage.Ui(label));
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is string value) set(value); };
        if (current != selected) set(current);
        panel.Children.Add(box);
    }
    /// <summary>
    /// Appends the card to pages[page], so page must be one of the section keys. An empty
    /// description adds no caption. The returned inner stack is where callers add their controls.
    /// </summary>
    private StackPanel Card(string page,string heading,string description)
    {
        var stack=new StackPanel();var title=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,9)};
        title.Children.Add(new TextBlock{Text=LiveLanguage.Ui(heading),FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=Brushes.AliceBlue,VerticalAlignment=VerticalAlignment.Center});stack.Children.Add(title);
        if(description.Length>0)stack.Children.Add(Caption(description));
        var card=OverlayUi.Card(stack);card.Padding=new Thickness(16);card.CornerRadius=new CornerRadius(13);card.Margin=new Thickness(0,0,0,12);
        pages[page].Children.Add(card);return stack;
    }
    /// <summary>
    /// IsChecked is set in the initializer before the Checked and Unchecked handlers are attached,
    /// so building the switch never calls set. Only later user changes do.
    /// </summary>
    private void Toggle(StackPanel panel, string label, bool value, Action<bool> set)
    {
        var toggle=new CheckBox{Template=toggleTemplate,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Content=new TextBlock{Text=LiveLanguage.Ui(label),TextWrapping = TextWrapping.Wrap},IsChecked=value,Margin=new Thickness(0,5,0,5),Foreground=Brushes.AliceBlue};
        toggle.Checked += (_, _) => set(true);
        toggle.Unchecked += (_, _) => set(false);panel.Children.Add(toggle);
    }
    /// <summary>
    /// Snaps to whole steps between min and max, and updates its caption with the value and suffix
    /// on every change. Value is set before the handler is attached, so set is not called during
    /// building. If no "MapOpacitySlider" resource is found, Style becomes null and the default
    /// slider look applies.
    /// </summary>
    internal void Slider(StackPanel panel,string label,double value,double min,double max,Action<double> set,string suffix)
    {
        var text=Caption($"{label} · {value:0}{suffix}");panel.Children.Add(text);
        var slider=new Slider{Minimum=min,Maximum=max,Value=value,TickFrequency=1,IsSnapToTickEnabled=true,Margin=new Thickness(0,2,0,6)};
        slider.ValueChanged += (_, e) => { text.Text=$"{label} · {e.NewValue:0}{suffix}";set(e.NewValue); };
        slider.Style=TryFindResource("MapOpacitySlider") as Style;
        panel.Children.Add(slider);
    }
}
