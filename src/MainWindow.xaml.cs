/*
 * Runs a single-window chat client. The user picks a provider from ProviderRegistry and enters
 * credentials, which are written into AppConfig and saved on each edit; messages are then sent
 * through AiClient. Each turn is kept twice: as ChatMessage entries in _history, which go out with
 * every request, and as Bubble rows shown in ChatList. Bubbles don't report their own changes, so
 * every change to their text, colors or labels is followed by RefreshBubbles. Theme and language
 * toggles are saved and re-applied to the window and to every existing bubble, and SetBusy locks
 * input while one request runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AiRunner;

public partial class MainWindow : Window
{
    private readonly AppConfig _config = AppConfig.Load();
    private readonly AiClient _client = new();
    private readonly ObservableCollection<Bubble> _bubbles = new();
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// Set while LoadProviderIntoUi writes the boxes, so the change handlers it can trigger return
    /// early instead of saving half-loaded values.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True from the start of a request until its finally block; it blocks a second SendAsync and
    /// turns the send button into Stop.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Exists only while a request is running and is null otherwise, hence the null-conditional
    /// Cancel calls.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ────────────── theme colors and localization (TR / EN, runtime toggle) ──────────────
    private static readonly Dictionary<string, Dictionary<string, string>> Themes = new()
    {
        ["dark"] = new()
        {
            ["root"] = "#141414", ["header"] = "#1E1E1E", ["panel"] = "#202020",
            ["field"] = "#2A2A2A", ["border"] = "#2D2D2D", ["title"] = "#FFFFFF",
            ["text"] = "#EDEDED", ["muted"] = "#8E8E93",
        },
        ["light"] = new()
        {
            ["root"] = "#F4F4F5", ["header"] = "#FFFFFF", ["panel"] = "#FFFFFF",
            ["field"] = "#FFFFFF", ["border"] = "#E4E4E7", ["title"] = "#18181B",
            ["text"] = "#18181B", ["muted"] = "#71717A",
        },
    };

    /// <summary>
    /// The "en" and "tr" tables use the same keys; a key missing from the active table makes S
    /// return the key itself.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Loc = new()
    {
        ["en"] = new()
        {
            ["clear"] = "🧹 Clear", ["getKey"] = "🔑 Get key", ["provider"] = "Provider",
            ["model"] = "Model", ["apiKey"] = "API key (yours — stored locally, never bundled)",
            ["baseUrl"] = "Base URL (OpenAI-compatible endpoint)", ["send"] = "Send ➜", ["stop"] = "⏹ Stop",
            ["ready"] = "Pick a provider, paste your key, and start chatting.",
            ["needKey"] = "⚠ Paste your API key first (this app ships none).",
            ["waiting"] = "Waiting for the provider…",
            ["replied"] = "{0} {1} replied.", ["canceled"] = "Canceled.",
            ["failed"] = "Request failed — see the message above.",
            ["cleared"] = "Conversation cleared.",
            ["noKeyPage"] = "This provider has no key page (local/custom).",
            ["noBrowser"] = "Couldn't open browser.",
            ["egModel"] = "e.g. model \"{0}\".",
            ["you"] = "You", ["ai"] = "AI", ["empty"] = "(empty response)",
            ["canceledMsg"] = "(canceled)", ["themeLight"] = "☀\uFE0F Light", ["themeDark"] = "🌙 Dark",
        },
        ["tr"] = new()
        {
            ["clear"] = "🧹 Temizle", ["getKey"] = "🔑 Anahtar al", ["provider"] = "Sağlayıcı",
            ["model"] = "Model", ["apiKey"] = "API anahtarı (sizin — yerelde saklanır, uygulamaya gömülmez)",
            ["baseUrl"] = "Temel URL (OpenAI uyumlu uç nokta)", ["send"] = "Gönder ➜", ["stop"] = "⏹ Durdur",
            ["ready"] = "Bir sağlayıcı seçin, anahtarınızı yapıştırın ve sohbete başlayın.",
            ["needKey"] = "⚠ Önce API anahtarınızı yapıştırın (bu uygulama anahtar içermez).",
            ["waiting"] = "Sağlayıcı bekleniyor…",
            ["replied"] = "{0} {1} yanıt verdi.", ["canceled"] = "İptal edildi.",
            ["failed"] = "İstek başarısız — yukarıdaki mesaja bakın.",
            ["cleared"] = "Sohbet temizlendi.",
            ["noKeyPage"] = "Bu sağlayıcının anahtar sayfası yok (yerel/özel).",
            ["noBrowser"] = "Tarayıcı açılamadı.",
            ["egModel"] = "örn. model \"{0}\".",
            ["you"] = "Sen", ["ai"] = "AI", ["empty"] = "(boş yanıt)",
            ["canceledMsg"] = "(iptal edildi)", ["themeLight"] = "☀\uFE0F Açık", ["themeDark"] = "🌙 Koyu",
        },
    };

    /// <summary>
    /// Any stored value other than "tr" is treated as English.
    /// </summary>
    private string Lang => _config.Lang == "tr" ? "tr" : "en";
    private string S(string key) => Loc[Lang].TryGetValue(key, out var v) ? v : key;

    // ─────────────────────────────────── ctor ───────────────────────────────────
    public MainWindow()
    {
        InitializeComponent();
        ChatList.ItemsSource = _bubbles;

        foreach (var p in ProviderRegistry.All)
            ProviderCombo.Items.Add(new ComboBoxItem { Content = $"{p.Icon}  {p.Name}", Tag = p.Id });

        SelectProviderInCombo(_config.SelectedProvider);
        ApplyLanguage();
        ApplyTheme();
    }

    /// <summary>
    /// Parses "#RRGGBB" strings from the Themes table into brushes with a new converter on each
    /// call.
    /// </summary>
    private static Brush Br(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Like Lang, any stored theme other than "light" is treated as dark, as Bubble.Retheme does.
    /// </summary>
    private string T(string key) => Themes[_config.Theme == "light" ? "light" : "dark"][key];   // theme-aware color lookup

    // ─────────────────────────────── i18n / theme ───────────────────────────────
    private void ApplyLanguage()
    {
        ClearBtn.Content = S("clear");
        KeyLinkBtn.Content = S("getKey");
        // Shows the language a click will switch to: "EN" while Turkish is active.
        LangBtn.Content = Lang == "tr" ? "EN" : "TR"; // current lang → offer the other
        ProviderLbl.Text = S("provider");
        ModelLbl.Text = S("model");
        KeyLbl.Text = S("apiKey");
        BaseUrlLbl.Text = S("baseUrl");
        SendBtn.Content = _busy ? S("stop") : S("send");
        UpdateThemeButtonText();

        // Rebuilds the status line with the localized "e.g. model" text, which replaces whatever
        // status was showing.
        LoadProviderIntoUi(); // refresh help-text pieces that depend on language
        foreach (var b in _bubbles) b.SetLang(Lang);
        RefreshBubbles();
    }

    private void LangBtn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles from the normalized Lang, so an unrecognized stored value counts as "en" and
        // becomes "tr".
        _config.Lang = Lang == "tr" ? "en" : "tr";
        _config.Save();
        ApplyLanguage();
    }

    private void UpdateThemeButtonText()
    {
        ThemeBtn.Content = _config.Theme == "dark" ? S("themeLight") : S("themeDark");
    }

    private void ApplyTheme()
    {
        Root.Background = Br(T("root"));
        Header.Background = Br(T("header"));
        ProviderBar.Background = Br(T("panel"));
        // The input and status bars reuse the header color rather than having their own entries.
        InputBar.Background = Br(T("header"));
        StatusBar.Background = Br(T("header"));
        ChatScroll.Background = Br(T("root"));
        TitleLbl.Foreground = Br(T("title"));
        foreach (var l in new TextBlock[] { ProviderLbl, ModelLbl, KeyLbl, BaseUrlLbl }) l.Foreground = Br(T("muted"));
        StatusLbl.Foreground = Br(T("muted"));
        UpdateThemeButtonText();

        var field = Br(T("field"));
        var text = Br(T("text"));
        foreach (var c in new Control[] { ModelBox, KeyBox, BaseUrlBox, InputBox, ProviderCombo })
        {
            c.Background = field;
            c.Foreground = text;
            c.BorderBrush = Br(T("border"));
        }

        // Existing bubbles keep the colors they were built with until they are rethemed and the
        // list is refreshed.
        foreach (var b in _bubbles) b.Retheme(_config.Theme);
        RefreshBubbles();
    }

    private void ThemeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Any stored value other than "dark", including an unrecognized one, becomes "dark".
        _config.Theme = _config.Theme == "dark" ? "light" : "dark";
        _config.Save();
        ApplyTheme();
    }

    // ───────────────────────────── provider / credentials ────────────────────────────
    private void SelectProviderInCombo(string id)
    {
        for (int i = 0; i < ProviderCombo.Items.Count; i++)
            if (ProviderCombo.Items[i] is ComboBoxItem ci && (string?)ci.Tag == id)
            { ProviderCombo.SelectedIndex = i; return; }
        // An id not found in the list selects the first entry, which matches ProviderRegistry.Get
        // falling back to All[0].
        ProviderCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to "gemini" when nothing is selected or the item has no string Tag.
    /// </summary>
    private string CurrentProviderId =>
        (ProviderCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "gemini";

    private void ProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _config.SelectedProvider = CurrentProviderId;
        // The UI is reloaded before saving; LoadProviderIntoUi may create an empty settings entry
        // for the new provider, and that entry is then persisted too.
        LoadProviderIntoUi();
        _config.Save();
    }

    /// <summary>Populate model / key / base-url / help text for the selected provider.</summary>
    private void LoadProviderIntoUi()
    {
        _loading = true;
        var info = ProviderRegistry.Get(CurrentProviderId);
        var ps = _config.GetSettings(info.Id);

        // A blank stored model leaves the box empty, and the registry default goes into Tag
        // instead of being copied into the settings.
        ModelBox.Text = string.IsNullOrWhiteSpace(ps.Model) ? "" : ps.Model;
        ModelBox.Tag = info.DefaultModel;
        KeyBox.Password = ps.ApiKey;
        BaseUrlPanel.Visibility = info.UsesBaseUrl ? Visibility.Visible : Visibility.Collapsed;
        // A blank stored base URL shows the registry default, but the default is only written to
        // settings once the user edits a credential box.
        BaseUrlBox.Text = string.IsNullOrWhiteSpace(ps.BaseUrl) ? info.DefaultBaseUrl : ps.BaseUrl;

        StatusLbl.Text = $"{info.Icon} {info.Name} — {info.Blurb}. " +
                         (string.IsNullOrEmpty(info.DefaultModel) ? "" : string.Format(S("egModel"), info.DefaultModel));
        _loading = false;
    }

    private void Cred_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // One handler serves all three boxes and rewrites all three fields of the current provider
        // each time, saving to disk on every change; model and URL are trimmed, the key is kept
        // exactly as typed.
        var ps = _config.GetSettings(CurrentProviderId);
        ps.Model = ModelBox.Text.Trim();
        ps.ApiKey = KeyBox.Password;
        ps.BaseUrl = BaseUrlBox.Text.Trim();
        _config.Save();
    }

    private void KeyLinkBtn_Click(object sender, RoutedEventArgs e)
    {
        var info = ProviderRegistry.Get(CurrentProviderId);
        // An empty KeyUrl, as on the custom entry, shows a status note instead of launching
        // anything.
        if (string.IsNullOrWhiteSpace(info.KeyUrl)) { StatusLbl.Text = S("noKeyPage"); return; }
        // UseShellExecute hands the URL to the shell, so it opens in the default browser.
        try { Process.Start(new ProcessStartInfo(info.KeyUrl) { UseShellExecute = true }); }
        catch { StatusLbl.Text = S("noBrowser"); }
    }

    // ─────────────────────────── input / send (non-destructive) ───────────────────────────
    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends; Shift+Enter is not handled here, so it passes on to the box.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            // Marking the key handled keeps the Enter from reaching the text box.
            e.Handled = true;
            _ = SendAsync();
        }
    }

    private void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        // While a request runs, the same button cancels it instead of sending.
        if (_busy) { _cts?.Cancel(); return; }
        _ = SendAsync();
    }

    private void ClearBtn_Click(object sender, RoutedEventArgs e)
    {
        // A running request belongs to the cleared conversation, so it is canceled with it.
        _cts?.Cancel();
        // If the pending request then ends by cancellation, its catch still runs and sets the
        // canceled status, but its placeholder bubble is no longer in the list.
        _bubbles.Clear();
        _history.Clear();
        StatusLbl.Text = S("cleared");
    }

    private async Task SendAsync()
    {
        // Guards against overlap, since Enter and the button both start sends without awaiting
        // them.
        if (_busy) return;
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;

        var info = ProviderRegistry.Get(CurrentProviderId);
        var ps = _config.GetSettings(info.Id);

        // Providers that use a base URL may be called without a key; all others need one before
        // anything is sent.
        if (string.IsNullOrWhiteSpace(ps.ApiKey) && !info.UsesBaseUrl)
        {
            StatusLbl.Text = S("needKey");
            return;
        }

        InputBox.Clear();
        AddBubble("user", text);
        // The user turn is appended before the call, so the client receives the whole conversation
        // including the new message.
        _history.Add(new ChatMessage("user", text));
        // Placeholder bubble whose Content is replaced in place by the answer, the canceled text
        // or the error.
        var thinking = AddBubble("assistant", "…");
        SetBusy(true);
        _cts = new CancellationTokenSource();

        try
        {
            var answer = await _client.SendAsync(info.Id, ps, _history, _cts.Token);
            if (string.IsNullOrWhiteSpace(answer)) answer = S("empty");
            thinking.Content = answer;
            // Only a successful reply is added to history; after a cancel or failure the user turn
            // stays in history without an answer and is sent again with the next request.
            _history.Add(new ChatMessage("assistant", answer));
            StatusLbl.Text = string.Format(S("replied"), info.Icon, info.Name);
        }
        catch (OperationCanceledException)
        {
            thinking.Content = S("canceledMsg");
            StatusLbl.Text = S("canceled");
        }
        catch (Exception ex)
        {
            thinking.Content = "⚠ " + ex.Message;
            StatusLbl.Text = S("failed");
        }
        finally
        {
            // Needed because Bubble.Content changes don't notify the list.
            RefreshBubbles();
            SetBusy(false);
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SendBtn.Content = busy ? S("stop") : S("send");
        InputBox.IsEnabled = !busy;
        // The provider and language controls are locked during a request, while the send button
        // stays enabled to act as Stop.
        ProviderCombo.IsEnabled = !busy;
        LangBtn.IsEnabled = !busy;
        // The waiting text is only set when becoming busy; on exit, the status from SendAsync is
        // kept.
        if (busy) StatusLbl.Text = S("waiting");
    }

    private Bubble AddBubble(string role, string content)
    {
        var b = new Bubble(role, content, _config.Theme, Lang);
        _bubbles.Add(b);
        RefreshBubbles();
        ChatScroll.ScrollToEnd();
        return b;
    }

    /// <summary>Re-render all rows (so an updated bubble shows up) and stay pinned to bottom.</summary>
    private void RefreshBubbles()
    {
        ChatList.Items.Refresh();
        // The scroll is queued on the dispatcher instead of running inline.
        Dispatcher.InvokeAsync(ChatScroll.ScrollToEnd);
    }
}

/// <summary>One chat row, pre-styled per role and current theme + language so the XAML stays declarative.</summary>
public class Bubble
{
    private string _content;
    private string _lang;

    public string Role { get; }
    /// <summary>
    /// Plain property with no change notification; updates show only after ChatList.Items.Refresh.
    /// </summary>
    public string Content { get => _content; set => _content = value; }
    public string Who { get; private set; } = "";
    public string Align { get; private set; } = nameof(HorizontalAlignment.Left);
    public Brush BubbleBg { get; private set; } = Brushes.Gray;
    public Brush Fg { get; private set; } = Brushes.White;
    public Brush WhoColor { get; private set; } = Brushes.Gray;

    public Bubble(string role, string content, string theme, string lang)
    {
        Role = role; _content = content; _lang = lang;
        Retheme(theme);
    }

    public void SetLang(string lang) { _lang = lang; UpdateWho(); }
    /// <summary>
    /// These labels duplicate the "you"/"ai" entries in Loc and must be kept in step with them by
    /// hand.
    /// </summary>
    private void UpdateWho() { Who = _lang == "tr" ? (Role == "user" ? "Sen" : "AI") : (Role == "user" ? "You" : "AI"); }

    public void Retheme(string theme)
    {
        bool u = Role == "user";
        // Also called from the constructor through Retheme, so Who is set from the start.
        UpdateWho();
        Align = u ? nameof(HorizontalAlignment.Right) : nameof(HorizontalAlignment.Left);
        // Bubble fills: same user/ai accent in both themes; the ai bubble flips card tone.
        var (userBg, aiBg, userFg, aiFg, userWho, aiWho) =
            theme == "light" ? ("#6366F1", "#E4E4E7", "#FFFFFF", "#18181B", "#C7D2FE", "#52525B")
                             : ("#6366F1", "#262626", "#FFFFFF", "#EDEDED", "#C7D2FE", "#9CA3AF");
        var conv = new BrushConverter();
        BubbleBg = (Brush)conv.ConvertFromString(u ? userBg : aiBg)!;
        Fg = (Brush)conv.ConvertFromString(u ? userFg : aiFg)!;
        WhoColor = (Brush)conv.ConvertFromString(u ? userWho : aiWho)!;
    }
}
