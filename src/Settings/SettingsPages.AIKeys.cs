/*
 * Builds the AI settings cards: one section per key-based provider, and one for a custom
 * OpenAI-compatible service. Each section is rebuilt from the settings and shared static state
 * every time window.Refresh runs. The sets Checking, KeyModels and KeyProblems, and the fields
 * customModels, customStatus and customFailed, carry work in progress and its results from one
 * rebuild to the next. Async checks mark themselves busy, call Refresh so the busy label shows,
 * then call Refresh again when they finish.
 */
using Obdevel.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    static FrameworkElement KeySection(AIProvider provider, bool isChosen, SettingsWindow window)
    {
        var key = AISettings.ApiKey(provider);
        var rows = new List<FrameworkElement>();

        // A saved key gets a masked summary and a model picker. With no key, the row becomes an
        // entry field with a Save button.
        if (key != null)
        {
            var actions = new List<FrameworkElement>();
            if (!isChosen)
            {
                var use = Button("Use", () => UseProvider(provider, window));
                ToolTipService.SetToolTip(use, $"Use {AIProviders.Name(provider)} for summaries, replies and Ask AI");
                actions.Add(use);
            }
            actions.Add(RedButton("Remove", () => ForgetKey(provider, window)));
            // Only the last four characters are shown. Math.Max keeps the slice valid for keys
            // shorter than four, so "abc" shows as "••••abc".
            rows.Add(Row(ProviderIcon(provider), AIProviders.Tint(provider), $"{AIProviders.Name(provider)} API key",
                "Saved in Credential Manager · ••••" + key[Math.Max(0, key.Length - 4)..], Inline([.. actions])));

            var model = AISettings.Model(provider);
            var models = KeyModels.GetValueOrDefault(provider) ?? [];
            // If the stored model is not among the fetched models, it is put first as its own
            // entry, with the id used as the name. This keeps the current choice visible and
            // selectable even when the fetch failed or the list is out of date.
            var listed = models.Any(candidate => candidate.Id == model) ? models : [new AIModel(model, model), .. models];
            // With only one entry there is nothing to choose, so the picker is disabled. This
            // happens when the list is empty and only the stored model was prepended.
            var picker = new ComboBox { Width = 240, FontSize = 13, IsEnabled = listed.Count > 1 };
            foreach (var candidate in listed)
                picker.Items.Add(new ComboBoxItem { Content = candidate.Name, Tag = candidate.Id });
            picker.SelectedIndex = Math.Max(0, listed.FindIndex(candidate => candidate.Id == model));
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is ComboBoxItem { Tag: string id })
                    AISettings.SetModel(id, provider);
            };
            rows.Add(Row(null, null, "Model", null, picker));

            // Each provider's list is fetched once. A cached result, even an empty one left by a
            // failure, and a fetch already in flight both stop this rebuild from starting another.
            if (!KeyModels.ContainsKey(provider) && !Checking.Contains(provider))
                _ = FetchModels(provider, key, window);
        }
        else
        {
            var field = new PasswordBox { PlaceholderText = AIProviders.KeyPlaceholder(provider), Width = 200, FontSize = 13 };
            // busy is read once, when the row is built. The Refresh that ends a check rebuilds the
            // row, and that rebuild re-enables it.
            var busy = Checking.Contains(provider);
            var save = Button(busy ? "Checking…" : "Save", () => _ = SaveKey(provider, field.Password.Trim(), window));
            save.IsEnabled = false;
            field.PasswordChanged += (_, _) => save.IsEnabled = field.Password.Trim().Length > 0 && !busy;
            field.PreviewKeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter && save.IsEnabled) save.Command?.Execute(null); };
            rows.Add(Row(ProviderIcon(provider), AIProviders.Tint(provider), $"{AIProviders.Name(provider)} API key",
                $"Paste a key to use {AIProviders.Name(provider)}.", Inline(field, save)));
        }

        if (KeyProblems.GetValueOrDefault(provider) is { } problem)
            rows.Add(Row(Mark("!", 0.62), Palette.Orange, problem));

        // The link to the provider's key page is shown only when no key is saved and the provider
        // has such a page.
        var link = key == null && AIProviders.KeysUrl(provider) is { } keys ? AISummaryBox.Link($"Get a {AIProviders.Company(provider)} API key", null, () => Ui.Open(keys)) : null;
        return Section(
            ProviderHeader(AIProviders.Name(provider), isChosen),
            Card([.. rows]),
            link);
    }

    /// <summary>
    /// Caches the provider's models for the picker. On failure it caches an empty list, which stops
    /// later rebuilds from fetching again, and keeps the error text for the warning row.
    /// </summary>
    static async Task FetchModels(AIProvider provider, string key, SettingsWindow window)
    {
        Checking.Add(provider);
        try { KeyModels[provider] = await AIClient.Models(provider, key); KeyProblems.Remove(provider); }
        catch (Exception error) { KeyModels[provider] = []; KeyProblems[provider] = error.Message; }
        finally { Checking.Remove(provider); }
        // Refresh runs after Checking is cleared, so the rebuilt section shows the results rather
        // than the busy state.
        window.Refresh();
    }

    /// <summary>
    /// Asks the service for its models first, using the typed key. The key is stored, and the
    /// provider made the chosen one, only if that call succeeds. A rejected key just leaves a
    /// problem message.
    /// </summary>
    static async Task SaveKey(AIProvider provider, string key, SettingsWindow window)
    {
        Checking.Add(provider);
        KeyProblems.Remove(provider);
        // This first Refresh makes the rebuilt row show "Checking…" and clears any old problem
        // before the network call.
        window.Refresh();
        try
        {
            var models = await AIClient.Models(provider, key);
            KeyModels[provider] = models;
            AISettings.SetApiKey(key, provider);
            AISettings.Provider = provider;
            AIModelCatalog.Shared.Load(provider, applyRecommended: true);
            Log($"{provider} key saved: {models.Count} models");
        }
        catch (Exception error) { KeyProblems[provider] = error.Message; Log($"{provider} key not saved: {error.GetType().Name}: {error.Message}"); }
        finally { Checking.Remove(provider); }
        window.Refresh();
    }

    /// <summary>
    /// Adds one line to ai.log, stamped with a round-trip ("o") timestamp. Any I/O error is
    /// ignored, so logging can never make a save fail.
    /// </summary>
    static void Log(string line)
    {
        try { File.AppendAllText(Path.Combine(AppSettings.Folder, "ai.log"), $"{DateTimeOffset.Now:o} {line}{Environment.NewLine}"); }
        catch (Exception) { }
    }

    static PlainButton RedButton(string title, Action action)
    {
        // Follows the button's layout (Border, then StackPanel, then its last TextBlock) to
        // recolor the label. The casts throw if Button builds its content any other way.
        var button = Button(title, action);
        ((TextBlock)((StackPanel)((Border)button.Content).Child).Children.Last()).Foreground = Ui.Brush(Palette.Red);
        return button;
    }

    static FrameworkElement CustomSection(bool isChosen, SettingsWindow window)
    {
        var base0 = AppSettings.GetString("aiCustom.baseURL") ?? "";
        // base0 is the raw stored text. Both the preset match and the later checks use its
        // normalized form, which is null when the text is not a usable address.
        var currentPreset = CustomAI.Preset(CustomAI.Normalized(base0));

        // The button's own action does nothing. Clicking it opens the flyout of presets attached
        // below.
        var fillIn = Button("Fill In", () => { });
        var menu = new MenuFlyout();
        foreach (var preset in CustomAI.Presets)
        {
            var item = new MenuFlyoutItem { Text = preset.Name };
            item.Click += (_, _) =>
            {
                AppSettings.SetString("aiCustom.name", preset.Name);
                AppSettings.SetString("aiCustom.baseURL", preset.BaseUrl.ToString());
                // Clearing the models and status makes the next rebuild look up models again at
                // the new address (see the check near the end).
                customModels = [];
                customStatus = null;
                window.Refresh();
            };
            menu.Items.Add(item);
        }
        fillIn.Flyout = menu;

        var nameBox = AISettingBox("aiCustom.name", "Optional, like “OpenRouter”");
        var addressBox = AISettingBox("aiCustom.baseURL", "https://openrouter.ai/api/v1");
        // Editing the address sets off the same reset, but only when the box loses focus, not on
        // each keystroke.
        addressBox.LostFocus += (_, _) => { customModels = []; customStatus = null; window.Refresh(); };

        var rows = new List<FrameworkElement>
        {
            Row(
                currentPreset != null
                    ? AIChrome.Logo(currentPreset.Logo, 14, Microsoft.UI.Colors.White)
                    : SettingsSections.Stroke(ServerIcon, 14),
                currentPreset?.Tint ?? Palette.Indigo,
                "OpenAI-compatible service",
                "OpenRouter, Groq, Ollama, LM Studio, or any other service that works like OpenAI's API.",
                fillIn),
            Row(null, null, "Name", null, nameBox),
            Row(null, null, "Address", null, addressBox),
        };

        var key = AISettings.ApiKey(AIProvider.Custom);
        if (key != null)
        {
            rows.Add(Row(null, null, "API key", null, Inline(
                Ui.Text("••••" + key[Math.Max(0, key.Length - 4)..], 13, color: Ui.Secondary),
                RedButton("Remove", () => { AISettings.SetApiKey("", AIProvider.Custom); CustomAI.Changed(); window.Refresh(); }))));
        }
        else
        {
            var keyBox = new PasswordBox { PlaceholderText = "Optional", Width = 200, FontSize = 13 };
            keyBox.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) Save(); };
            var save = Button("Save", Save);
            rows.Add(Row(null, null, "API key", null, Inline(keyBox, save)));

            void Save()
            {
                var typed = keyBox.Password.Trim();
                // Blank or all-whitespace input is ignored. Enter and the Save button both go
                // through this check.
                if (typed.Length > 0)
                {
                    AISettings.SetApiKey(typed, AIProvider.Custom);
                    CustomAI.Changed();
                    window.Refresh();
                }
            }
        }

        var model = new TextBox { Text = AppSettings.GetString(AISettings.ModelKey(AIProvider.Custom)) ?? "", PlaceholderText = "openai/gpt-4o-mini", Width = 220, FontSize = 13, IsSpellCheckEnabled = false };
        model.TextChanged += (_, _) =>
        {
            // Each edit saves the trimmed text right away, so there is no separate save step for
            // the model.
            AISettings.SetModel(model.Text.Trim(), AIProvider.Custom);
            CustomAI.Changed();
        };
        var modelInline = new List<FrameworkElement> { model };
        if (customModels.Count > 0)
        {
            var pickModel = Button("", () => { }, "M8,6 L20,6 M8,12 L20,12 M8,18 L20,18 M4,6 L4.01,6 M4,12 L4.01,12 M4,18 L4.01,18");
            ToolTipService.SetToolTip(pickModel, "Choose from the service's models");
            var flyout = new MenuFlyout();
            foreach (var found in customModels)
            {
                // An entry shows only its id when the name equals the id, and "Name (id)"
                // otherwise.
                var item = new MenuFlyoutItem { Text = found.Name == found.Id ? found.Id : $"{found.Name} ({found.Id})" };
                // Choosing from the list writes to the text box too. That fires TextChanged and
                // saves the model a second time, with the same value.
                item.Click += (_, _) => { model.Text = found.Id; AISettings.SetModel(found.Id, AIProvider.Custom); CustomAI.Changed(); };
                flyout.Items.Add(item);
            }
            pickModel.Flyout = flyout;
            modelInline.Add(pickModel);
        }
        rows.Add(Row(null, null, "Model", null, Inline([.. modelInline])));

        var baseUrl = CustomAI.Normalized(base0);
        var check = Button(customStatus == "checking" ? "Checking…" : "Check Connection", () =>
        {
            if (CustomAI.BaseUrl != null)
                LookUpModels(window, false);  // shows the busy status, then the outcome
        });
        // customStatus does double duty. The "checking" value marks a check in flight and disables
        // the button. Any other non-null value is the last result, drawn in red when customFailed
        // is set.
        check.IsEnabled = baseUrl != null && customStatus != "checking";
        FrameworkElement status = customStatus is null or "checking" ? null
            : Ui.Text(customStatus, 12.5, color: customFailed ? Ui.ErrorText : Palette.Green);
        if (status is TextBlock statusText) { statusText.TextWrapping = TextWrapping.Wrap; statusText.MaxWidth = 340; }
        rows.Add(Row(null, null, "Connection", null, status != null ? Inline(status, check) : check));

        FrameworkElement page = null;
        // The footnote about a bad address comes first. The preset's key link is offered only when
        // the address is valid, no key is saved, and the address matches a preset's.
        if (base0.Trim().Length > 0 && baseUrl == null)
            page = Footnote("That isn't a web address. It usually ends in /v1, like https://openrouter.ai/api/v1.");
        else if (key == null && CustomAI.Presets.FirstOrDefault(p => p.BaseUrl == baseUrl)?.KeysUrl is { } keys)
            page = AISummaryBox.Link("Get an API key", null, () => Ui.Open(keys));

        // Runs a lookup when a valid address has no models and no result yet, such as the first
        // view or just after the address or preset changed.
        if (customModels.Count == 0 && customStatus == null && baseUrl != null)
            LookUpModels(window, true);

        return Section(ProviderHeader("Custom", isChosen), Card([.. rows]), page);
    }

    /// <summary>
    /// async void makes this fire-and-forget, so it can be started from a click or from building
    /// the section. The 600 ms delay is used only for the automatic lookup.
    /// </summary>
    static async void LookUpModels(SettingsWindow window, bool delay)
    {
        if (delay) await Task.Delay(600);
        await CheckCustom(window);
    }

    static async Task CheckCustom(SettingsWindow window)
    {
        // Returns if there is no usable address or a check is already running. This stops a
        // repeated rebuild from starting overlapping requests.
        if (CustomAI.BaseUrl is not { } baseUrl || customStatus == "checking") return;
        customStatus = "checking";
        window.Refresh();
        try
        {
            // The key may be missing here, since the key field for this service is optional.
            customModels = await AIClient.Models(AIProvider.Custom, AISettings.ApiKey(AIProvider.Custom), baseUrl);
            customFailed = false;
            // An empty list still counts as connected. Three models read "✓ Connected · 3 models".
            customStatus = customModels.Count == 0 ? "✓ Connected" : $"✓ Connected · {customModels.Count} models";
            // the only model the service has is the chosen one; a real list leaves the choice to the person
            if (AISettings.Model(AIProvider.Custom).Length == 0 && customModels.Count == 1)
                AISettings.SetModel(customModels[0].Id, AIProvider.Custom);
        }
        catch (Exception error) { customFailed = true; customStatus = error.Message; }
        window.Refresh();
    }

    static FrameworkElement AutoSuggestPage(SettingsWindow window)
    {
        var on = AISettings.IsEnabled;
        var toggle = Row(
            SettingsSections.Stroke("M4,5 L20,5 L20,16 L9,16 L5,20 L5,16 L4,16 Z", 14),
            Palette.Blue,
            "Suggest replies automatically",
            "Replies the AI suggests show as soon as an email from a person opens. Newsletters, promotions, codes, receipts and notifications get a Suggest Replies button instead, as does every email when this is off.",
            Switch(AISettings.SuggestsReplies, value => AISettings.SuggestsReplies = value));

        // The switch stays usable but is dimmed, with a note, while AI features are turned off.
        return Page(SettingsSection.AutoSuggest, Group(null, Dimmed(Card(toggle), on), on ? null : "Turn on AI features in AI to have replies suggested."));
    }

    static ComboBox Picker(string[] titles, int selected, Action<int> changed, double width = 200)
    {
        var picker = new ComboBox { Width = width, FontSize = 13 };
        foreach (var title in titles) picker.Items.Add(new ComboBoxItem { Content = title });
        // A negative index falls back to the first title.
        picker.SelectedIndex = Math.Max(0, selected);
        // An index of -1 means nothing is selected, so the callback is not called for it.
        picker.SelectionChanged += (_, _) => { if (picker.SelectedIndex >= 0) changed(picker.SelectedIndex); };
        return picker;
    }
}
