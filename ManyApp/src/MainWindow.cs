/*
 * Builds the whole window anew on every Refresh from App's settings, engine and license state, by
 * clearing _root and adding fresh rows. Long-lived controls are kept in fields and re-added on
 * each rebuild, so their state and typed text survive it. These are the hero, the map, the
 * spinner, the key box and each main's code box. Bind subscribes to whichever engine App is
 * running now, and its events, like license changes, reach Refresh only through the window's
 * Dispatcher. Until the .onboarded marker exists only setup is built; after that comes a main or
 * secondary section, then the switches and the license section.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Many.Core;

namespace Many.App;

/// <summary>
/// The window App opens: first-run setup, then the main's map of screens or the secondary's list
/// of mains, the sharing switches and the license. Engine events arrive on other threads and are
/// moved to this window's thread before anything is shown.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly StackPanel _root = new() { Margin = new Thickness(24) };
    private readonly ConnectionHero _hero = new();
    private readonly LayoutCanvas _map = new() { Height = 360, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Spinner _spinner = new() { Margin = new Thickness(8, 0, 0, 0) };
    private readonly Pulse _pulse = new() { Width = 28, Height = 28 };
    private readonly TextBox _key = new() { Width = 280 };
    /// <summary>
    /// One code box per main's id, kept so that a half-typed pairing code survives Refresh
    /// rebuilding the rows.
    /// </summary>
    private readonly Dictionary<string, TextBox> _codes = [];
    /// <summary>
    /// Latest PeerStatus text per peer id, written only on the window thread and shown after that
    /// peer's online state.
    /// </summary>
    private readonly Dictionary<string, string> _status = [];
    /// <summary>
    /// Set by either role button during setup; it alone enables Start, and it lives only in memory.
    /// </summary>
    private bool _roleChosen;
    /// <summary>
    /// Null until the firewall rules are checked, then the cached answer, replaced by Allow's
    /// result once that button is used.
    /// </summary>
    private bool? _firewallOk;
    /// <summary>
    /// Id of the main a Pair request went to; that row shows the spinner until the link comes up or
    /// a non-Ok result arrives.
    /// </summary>
    private string? _pairing;
    /// <summary>
    /// Message from the last Activate or Deactivate, kept so that later rebuilds still show it.
    /// </summary>
    private string _licenseMessage = "";
    /// <summary>
    /// The engines this window is subscribed to, so that Bind can unsubscribe them when App
    /// replaces them.
    /// </summary>
    private MainEngine? _boundMain;
    private SecondaryEngine? _boundSecondary;

    public MainWindow()
    {
        Title = "Many Desktops";
        Width = 900;
        Height = 820;
        Background = Brushes.White;
        Content = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Moved reports the drag as a delta that is added to the stored offset: a placement at
        // OffsetX 1920 dragged by dx -40 is set to 1880. Nothing happens if the id has no
        // placement or no main engine runs.
        _map.Moved += (id, dx, dy) =>
        {
            var p = App.Settings.Placements.FirstOrDefault(x => x.PeerId == id);
            if (p != null) App.MainPc?.SetPlacement(id, p.OffsetX + dx, p.OffsetY + dy);
        };
        // EngineChanged may be raised on another thread, so Bind is queued on the window's
        // Dispatcher.
        App.EngineChanged += () => Dispatcher.BeginInvoke(Bind);
        App.License.Changed += Later;
        // A tray program: closing the window only hides it, and the tray's Quit ends the program.
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        Bind();
    }

    private void Later() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Writing _status inside the queued call keeps the dictionary touched only on the window
    /// thread.
    /// </summary>
    private void OnPeerStatus(string id, string text) => Dispatcher.BeginInvoke(() => { _status[id] = text; Refresh(); });

    /// <summary>Follows the running engine: App starts a new one when the role or the license changes.</summary>
    private void Bind()
    {
        // Unsubscribing first stops a replaced engine from triggering refreshes. It also means a
        // second Bind for the same engine leaves one subscription, not two.
        if (_boundMain != null) { _boundMain.StateChanged -= Later; _boundMain.PeerStatus -= OnPeerStatus; }
        if (_boundSecondary != null) _boundSecondary.StateChanged -= Later;
        _boundMain = App.MainPc;
        _boundSecondary = App.Secondary;
        if (_boundMain != null) { _boundMain.StateChanged += Later; _boundMain.PeerStatus += OnPeerStatus; }
        if (_boundSecondary != null) _boundSecondary.StateChanged += Later;
        Refresh();
    }

    private void Refresh()
    {
        // A drag on the map owns the mouse; the map is rebuilt once it has been dropped.
        if (_map.IsMouseCaptured) return;
        // Clearing _root drops keyboard focus. Kept controls such as the key box are re-added
        // below, so focus is given back once the rows exist again.
        var focused = Keyboard.FocusedElement;
        _root.Children.Clear();
        if (!File.Exists(Path.Combine(Settings.Dir, ".onboarded"))) Onboarding();
        else
        {
            // The pulse shows while the main sends input to a peer or while this secondary is
            // controlled.
            var active = App.MainPc?.ActivePeer != null || App.Secondary?.Controlled == true;
            _pulse.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            Add(Row(Heading(App.Settings.Role == Role.MainPc ? "This PC shares its mouse and keyboard" : "This PC is controlled from a main PC"), Free(_pulse)));
            if (App.Locked) Add(Note("The trial has ended: mouse & keyboard sharing and shared folders are paused until a license is added.", Brushes.Firebrick));
            if (App.MainPc != null) MainSection(App.MainPc);
            if (App.Secondary != null) SecondarySection(App.Secondary);
            Add(Check("Share mouse & keyboard", App.Settings.InputSharing, App.SetInputSharing));
            // The setting is saved first and then applied to Windows start-up.
            Add(Check("Start with Windows", App.Settings.StartWithWindows, on =>
            {
                App.Settings.StartWithWindows = on;
                App.Settings.Save();
                AutoStart.Apply(on);
            }));
            LicenseSection();
        }
        if (focused != null) Keyboard.Focus(focused);
    }

    private void Onboarding()
    {
        Add(Heading("Welcome to Many Desktops"));
        // Reset here because the same hero instance is later driven by the main or secondary
        // section.
        _hero.Mode = HeroMode.Searching;
        _hero.RemoteName = "";
        Add(Free(_hero));
        Add(Note("Which PC is this?"));
        Add(Row(
            Button("The main PC: its mouse and keyboard are shared", () => { _roleChosen = true; App.SetRole(Role.MainPc); }),
            Button("A secondary PC: it is controlled from the main", () => { _roleChosen = true; App.SetRole(Role.Relay); })));
        if (_roleChosen) Add(Note(App.Settings.Role == Role.MainPc ? "This PC is the main." : "This PC is a secondary."));
        // ??= probes the rules only while the answer is unknown, so a rebuild does not query the
        // firewall again.
        _firewallOk ??= Firewall.RulesPresent(App.Settings);
        if (_firewallOk == false)
            Add(Button("Allow Many through the firewall (local network only)", () => { _firewallOk = Firewall.Allow(App.Settings); Refresh(); }));
        var start = Button("Start", () => { App.FinishOnboarding(); App.StartEngine(); });
        start.IsEnabled = _roleChosen;
        Add(start);
    }

    private void MainSection(MainEngine main)
    {
        var online = App.Settings.Placements.Where(p => main.Peers.LinkTo(p.PeerId) != null).ToList();
        var active = App.Settings.Placements.FirstOrDefault(p => p.PeerId == main.ActivePeer);
        // The mode is picked in order: Controlling if the active peer is a saved placement, else
        // Connected if any placement is online, else Offline if any is saved, else Searching. For
        // example, two saved PCs with one linked and none active give Connected, named after the
        // linked one.
        _hero.Mode = active != null ? HeroMode.Controlling : online.Count > 0 ? HeroMode.Connected
            : App.Settings.Placements.Count > 0 ? HeroMode.Offline : HeroMode.Searching;
        _hero.RemoteName = (active ?? online.FirstOrDefault())?.Name ?? "";
        Add(Free(_hero));
        Add(Note($"To add a PC, start Many there as a secondary PC and type this code: {App.Settings.PairCode}"));
        _map.ActiveId = main.ActivePeer;
        _map.SetViews(main.Layout());
        Add(Free(_map));
        foreach (var p in App.Settings.Placements)
        {
            var id = p.PeerId;
            // No link gives offline; a link whose remote does not allow input now gives the third
            // text.
            var state = main.Peers.LinkTo(id) == null ? "offline" : main.RemoteAllows(id) ? "online" : "online, not allowing input now";
            Add(Row(
                Check(p.Name, p.Enabled, on => main.SetPcEnabled(id, on)),
                Note($"  {state}  {_status.GetValueOrDefault(id, "")}"),
                Button("Forget", () => main.Forget(id))));
        }
    }

    private void SecondarySection(SecondaryEngine secondary)
    {
        // Being controlled wins over merely having a link; with no link at all the hero shows
        // Searching and an empty name.
        _hero.Mode = secondary.Controlled ? HeroMode.Controlling : secondary.Peers.Links.Count > 0 ? HeroMode.Connected : HeroMode.Searching;
        _hero.RemoteName = secondary.Peers.Links.FirstOrDefault()?.Peer?.name ?? "";
        Add(Free(_hero));
        Add(Note(secondary.Controlled ? "Being controlled from the main now." : "Not being controlled now."));
        // Only peers seen with the MainPc role are listed; secondaries on the network are left
        // out.
        var mains = secondary.Peers.Seen.Where(p => p.Role == Role.MainPc).ToList();
        if (mains.Count == 0) Add(Note("Looking for a main PC on this network…"));
        foreach (var m in mains)
        {
            var id = m.Id;
            var name = m.Name.Length > 0 ? m.Name : id;
            var linked = secondary.Peers.LinkTo(id) != null;
            // A link gives connected, and an Ok result without a link gives no text. Any other
            // result shows with its detail, for example WrongCode followed by the detail.
            var result = linked ? "connected" : m.LastResult == HandshakeResult.Ok ? "" : $"{m.LastResult}: {m.LastDetail}";
            // Clears the pending pair once the link is up or the last handshake was not Ok, which
            // takes the spinner out of this row.
            if (_pairing == id && (linked || m.LastResult != HandshakeResult.Ok)) _pairing = null;
            var row = Row(Note($"{name}  {result}  "));
            if (App.Settings.PairedHosts.Any(h => h.PeerId == id))
                row.Children.Add(Button("Unpair", () => secondary.Unpair(id)));
            else
            {
                // Created once per id and kept, so the same box and its text return on every
                // rebuild.
                if (!_codes.TryGetValue(id, out var code)) _codes[id] = code = new TextBox { Width = 120 };
                row.Children.Add(Free(code));
                // _pairing is set before the request so that the Refresh right after shows the
                // spinner; the code is read only when Pair is clicked.
                row.Children.Add(Button("Pair", () => { _pairing = id; secondary.Pair(id, name, code.Text); Refresh(); }));
            }
            if (_pairing == id) row.Children.Add(Free(_spinner));
            Add(row);
        }
    }

    private void LicenseSection()
    {
        var license = App.License;
        Add(Heading("License"));
        // The default arm covers Licensed, where the plan picks between the two wordings.
        Add(Note(license.State switch
        {
            LicenseState.Trial => $"Trial: {license.DaysLeft} days left.",
            LicenseState.TrialEnded => "The trial has ended.",
            _ => $"Licensed: {(license.Plan == Plan.Unlimited ? "any number of PCs" : "two PCs")}  {license.MaskedKey}",
        }));
        if (license.State == LicenseState.Licensed)
            Add(Button("Deactivate", async () => { _licenseMessage = (await license.Deactivate()).message; Refresh(); }));
        else
        {
            Add(Row(Link($"Buy for two PCs ({Licensing.PriceTwoPcs})", Licensing.Polar.CheckoutTwoPcs),
                Note("   "), Link($"Buy for any number of PCs ({Licensing.PriceUnlimited})", Licensing.Polar.CheckoutUnlimited)));
            Add(Row(Free(_key), Button("Activate", async () =>
            {
                // The key is sent with this PC's name and id; the returned message is stored, then
                // shown by the rebuild.
                _licenseMessage = (await license.Activate(_key.Text, App.Settings.DeviceName, App.Settings.DeviceId)).message;
                Refresh();
            })));
        }
        if (_licenseMessage.Length > 0) Add(Note(_licenseMessage));
    }

    // ---- building blocks ----

    private void Add(UIElement e) => _root.Children.Add(e);

    /// <summary>Takes a kept element out of its old panel so it can be placed again.</summary>
    private static T Free<T>(T e) where T : FrameworkElement
    {
        (e.Parent as Panel)?.Children.Remove(e);
        return e;
    }

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var i in items) row.Children.Add(i);
        return row;
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 8, 8) };

    private static TextBlock Note(string text, Brush? color = null) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = color ?? Brushes.Black };

    private static Button Button(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        b.Click += (_, _) => click();
        return b;
    }

    private static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        // Reads the state after WPF has toggled it on click, so changed gets the value the box now
        // shows.
        c.Click += (_, _) => changed(c.IsChecked == true);
        return c;
    }

    private static TextBlock Link(string text, string url)
    {
        var link = new Hyperlink(new Run(text));
        // UseShellExecute must be true for a URL to open in the default browser, because .NET
        // defaults it to false.
        link.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return new TextBlock(link) { VerticalAlignment = VerticalAlignment.Center };
    }
}
