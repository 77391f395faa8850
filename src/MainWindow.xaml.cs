/*
 * Wires the main window's controls to the display, EDID, NVIDIA, scaling and game-detection
 * services it owns. The constructor initialises them in order: DisplayService first, because the
 * EDID, NVIDIA and scaling services are given the primary display's name or string that it found.
 * Mode changes go through ConfirmKeep, which reverts unless the user keeps the new mode. Creating
 * a custom resolution tries the EDID override first and falls back to an NVIDIA custom mode,
 * reporting each route it tried. In auto mode, detection events are moved to the UI thread, and
 * _gameModeApplied records whether a game's mode is on screen so it can be reverted later.
 */
using System.Windows;
using System.Windows.Controls;
using PriveLix.Models;
using PriveLix.Services;

namespace PriveLix;

public partial class MainWindow : Window
{
    private readonly DisplayService _display = new();
    private readonly EdidOverrideService _edid = new();
    private readonly NvCustomDisplayService _nvCustom = new();
    private readonly NvScalingService _nvScaling = new();
    private readonly ScalingService _scaling = new();
    private readonly GameDetectionService _games = new();
    /// <summary>
    /// _stretchModes is indexed in step with StretchBox's items, so Apply_Click maps the selected
    /// index straight to a mode; RefreshStretchModes replaces both together.
    /// </summary>
    private List<DisplayMode> _stretchModes = new();
    /// <summary>The stored profiles as last loaded; only this window writes them.</summary>
    private List<GameProfile> _profiles = new();
    /// <summary>
    /// Set while auto mode holds a game's resolution; GameDetectionService.Stop forgets the game
    /// without raising GameExited, so turning auto mode off reverts from this.
    /// </summary>
    private bool _gameModeApplied;

    public MainWindow()
    {
        InitializeComponent();
        // Runs before the next three calls, which are given the primary device name or string it
        // found.
        _display.Initialize();
        _edid.Initialize(_display.PrimaryDeviceName);
        _nvCustom.Initialize(_display.PrimaryDeviceString);
        _nvScaling.Initialize();
        _scaling.Initialize(_display.PrimaryDeviceString);
        // The detection events come from a timer thread; the display and the controls are changed
        // on the UI thread.
        _games.GameDetected += exe => Dispatcher.InvokeAsync(() => OnGameDetected(exe));
        _games.GameExited += exe => Dispatcher.InvokeAsync(() => OnGameExited(exe));

        DisplayText.Text = $"{_display.PrimaryDeviceString}: native {Describe(_display.NativeMode)}";
        // Non-primary displays are only listed here, by their adapter string.
        var others = DisplayService.ListAttachedDisplays().Where(d => !d.IsPrimary).Select(d => d.DeviceString).ToList();
        OtherDisplaysText.Text = others.Count == 0
            ? "No other displays attached."
            : "Also attached (left unchanged): " + string.Join(", ", others);
        PresetBox.ItemsSource = GamePresets.All.Select(p => p.Game).ToList();
        RefreshStretchModes();
        RefreshCustomList();
        RefreshProfiles();
        // ShowPlan reads the license state before Window_Loaded revalidates it, which is why the
        // Downgraded case calls ShowPlan again.
        ShowPlan();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Only the two outcomes below change the UI; any other result leaves it as it is.
        switch (await LicenseService.RevalidateAtStartupAsync())
        {
            case LicenseService.StartupCheck.StaleBanner:
                ShowBanner("Pro could not be verified with the license server for a long time. It stays on; "
                           + "connect to the internet so PriveLix can check it.");
                break;
            case LicenseService.StartupCheck.Downgraded:
                ShowBanner("Pro is no longer active on this PC: the license server did not accept the key.");
                // Auto mode needs Pro, so it is switched off along with the downgrade.
                AutoModeBox.IsChecked = false;
                ShowPlan();
                break;
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Stops the watcher before disposing it, then disposes the NVAPI scaling service.
        _games.Stop();
        _games.Dispose();
        _nvScaling.Dispose();
    }

    /// <summary>
    /// For example, a 1280×960 mode at 60 Hz reads "1280×960 (4:3) at 60 Hz".
    /// </summary>
    private static string Describe(DisplayMode m) => $"{m.ResolutionLabel} ({m.AspectLabel}) at {m.Frequency} Hz";

    private void ShowBanner(string text)
    {
        BannerText.Text = text;
        BannerText.Visibility = Visibility.Visible;
    }

    private void ShowPlan() => PlanText.Text = LicenseService.IsPro ? "Plan: Pro" : "Plan: Free";

    private void RefreshStretchModes()
    {
        // Asks the display service which of the stretch candidates it offers; when the list is
        // empty, SelectedIndex stays at -1, which Apply_Click checks.
        _stretchModes = _display.GetAvailableStretchModes(StretchCandidates.All);
        StretchBox.ItemsSource = _stretchModes.Select(Describe).ToList();
        if (_stretchModes.Count > 0) StretchBox.SelectedIndex = 0;
    }

    private void RefreshCustomList()
    {
        // EDID-override modes are shown with their refresh rate, and NVIDIA custom modes are
        // marked as such, all on one line.
        var sizes = _edid.ListCustom().Select(m => $"{m.Width}×{m.Height} at {m.RefreshHz} Hz")
            .Concat(_nvCustom.ListCustomModes().Select(m => $"{m.Width}×{m.Height} (NVIDIA)"))
            .ToList();
        CustomListText.Text = sizes.Count == 0 ? "No custom resolutions." : "Custom: " + string.Join(", ", sizes);
    }

    private void RefreshProfiles()
    {
        _profiles = GameProfileStore.Load();
        ProfileList.ItemsSource = _profiles.Select(p => $"{p.ExeName}: {p.Width}×{p.Height}").ToList();
    }

    private static bool TryReadSize(TextBox widthBox, TextBox heightBox, out int width, out int height)
    {
        // Height is preset because the && chain may skip its TryParse, and an out parameter must
        // be assigned on every path; for example, "1920" and "0" return false.
        height = 0;
        return int.TryParse(widthBox.Text, out width) && width > 0
            && int.TryParse(heightBox.Text, out height) && height > 0;
    }

    private void OpenUpgrade(string? surface, string? note)
    {
        // ShowDialog blocks until the upgrade window closes, so the plan text and auto mode are
        // updated from whatever the user did there.
        new UpgradeWindow(surface, note) { Owner = this }.ShowDialog();
        ShowPlan();
        // Deactivating in the Pro window ends the Pro-only auto mode.
        if (!LicenseService.IsPro) AutoModeBox.IsChecked = false;
    }

    // ---------------------------------------------------------------- stretch mode and scaling

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (StretchBox.SelectedIndex < 0)
        {
            StatusText.Text = "Choose a resolution first.";
            return;
        }
        var mode = _stretchModes[StretchBox.SelectedIndex];
        // Only a successful apply asks for confirmation; a failure just shows its message.
        var result = _display.Apply(mode);
        StatusText.Text = result.Message;
        if (result.Success) ConfirmKeep(mode);
    }

    /// <summary>Keeps an applied mode only when the user confirms it before the countdown ends.</summary>
    private void ConfirmKeep(DisplayMode applied)
    {
        // Built right before ShowDialog, since its countdown starts in the constructor.
        var confirm = new ConfirmKeepWindow(Describe(applied)) { Owner = this };
        confirm.ShowDialog();
        // Anything but a confirmed Keep reverts to the native mode.
        if (!confirm.Keep) StatusText.Text = "Reverted. " + _display.RevertToNative().Message;
    }

    private void Revert_Click(object sender, RoutedEventArgs e) => StatusText.Text = _display.RevertToNative().Message;

    private void Scaling_Click(object sender, RoutedEventArgs e)
    {
        // NVAPI changes the driver's live setting; the registry values are the fallback.
        var nvDetail = "";
        // When NVAPI is missing or its call fails, control falls through to the registry path; a
        // failure with NVAPI present is logged first.
        if (_nvScaling.Available && _nvScaling.ApplyFullPanelScaling(out nvDetail))
        {
            StatusText.Text = nvDetail;
            return;
        }
        if (_nvScaling.Available) Log.Line("scaling: NVAPI failed: " + nvDetail);
        var result = _scaling.TrySetFullPanelScaling(out var detail);
        // Only a Written result is shown on its own; Unsupported and NotWritten also get the
        // manual steps.
        StatusText.Text = result == ScalingResult.Written ? detail : $"{detail}\nManual steps: {_scaling.ManualSteps()}";
    }

    // ---------------------------------------------------------------- custom resolutions

    private async void CreateCustom_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSize(CustomWidthBox, CustomHeightBox, out var w, out var h))
        {
            StatusText.Text = "Enter the width and height as positive whole numbers.";
            return;
        }
        // Free keeps one custom resolution.
        if (!LicenseService.IsPro && _edid.ListCustom().Count > 0)
        {
            OpenUpgrade("custom_resolutions", "Free keeps one custom resolution. Remove it first, or get Pro for unlimited ones.");
            return;
        }

        // The button stays disabled across the awaits below, so a second click cannot start
        // another creation while one is running.
        CreateCustomButton.IsEnabled = false;
        StatusText.Text = $"Creating {w}×{h}…";
        var tried = new List<string>();
        DisplayMode? applied = null;
        if (_edid.Available)
        {
            // The new mode takes the native mode's refresh rate.
            var added = _edid.AddResolutions(new[] { new EdidEditor.Mode(w, h, _display.NativeMode.Frequency) }, out var detail);
            // Windows re-reads the EDID after the monitor restart, so the mode shows up only after a while.
            if (added && await Task.Run(() => _display.WaitForModeEnumerated(w, h)))
            {
                _display.RefreshNativeDevMode();
                // Of the enumerated modes at the requested size, the one with the highest refresh
                // rate is applied; the ! assumes that a successful wait means at least one such
                // mode exists.
                applied = _display.SupportedModes.Where(m => m.Width == w && m.Height == h).MaxBy(m => m.Frequency);
                var result = _display.Apply(applied!);
                // Clearing applied lets the NVIDIA route below try next.
                if (!result.Success) { detail += " " + result.Message; applied = null; }
            }
            else if (added) detail += " The new mode never appeared in the display's mode list.";
            tried.Add($"EDID ({_edid.LastStrategy}): {detail}");
        }
        if (applied is null && _nvCustom.Available)
        {
            // NVAPI's native timing is passed when it can be read, otherwise null.
            NvApi.NativeTiming? timing = _nvScaling.TryGetNativeTiming(out var t) ? t : null;
            // EDID bytes 8–11 (maker and product code) identify the monitor in the driver's record.
            var monitorId = _edid.Edid is { Length: >= 12 } edid ? edid[8..12] : null;
            if (_nvCustom.SetActiveCustomMode(w, h, timing, monitorId, out var detail))
            {
                // The adapter restart takes the display away for seconds; wait for it off the UI thread.
                applied = await Task.Run(() => _display.WaitForReadyAndApply(w, h));
                if (applied is null)
                {
                    // The display is recovered from the adapter restart even though the mode never
                    // appeared.
                    await Task.Run(() => _display.RecoverAfterAdapterRestart());
                    detail += " The new mode never became available after the adapter restart.";
                }
            }
            tried.Add("NVIDIA: " + detail);
        }

        // The lists are refreshed whatever the outcome, since either route may have changed the
        // available modes.
        RefreshStretchModes();
        RefreshCustomList();
        CreateCustomButton.IsEnabled = true;
        if (applied is not null)
        {
            StatusText.Text = $"Created and applied {Describe(applied)}.";
            ConfirmKeep(applied);
            return;
        }

        // tried is empty only when neither route was available; otherwise each entry names a route
        // and its detail, joined with " | ".
        var route = tried.Count == 0 ? "none available (EDID not readable, no NVIDIA adapter)" : string.Join(" | ", tried);
        StatusText.Text = $"Could not create {w}×{h}: {route}";
        // Only EDID bytes 8–11 go into the report, hex-encoded into 8 characters.
        var monitor = _edid.Edid is { Length: >= 12 } id ? "EDID id " + Convert.ToHexString(id, 8, 4) : "EDID not readable";
        var report = SystemInfoService.DescribeForBugReport(monitor, Describe(_display.NativeMode), route);
        new FeedbackWindow("bug", report, $"Creating {w}×{h} failed. Send a bug report so we can fix it?") { Owner = this }
            .ShowDialog();
    }

    private async void RemoveCustom_Click(object sender, RoutedEventArgs e)
    {
        RemoveCustomButton.IsEnabled = false;
        StatusText.Text = "Removing custom resolutions…";
        // Both removals restart a device, so they run off the UI thread.
        var notes = await Task.Run(() =>
        {
            var list = new List<string>();
            // Each removal runs only when its service can act, and notes gets one line per route
            // that ran.
            if (_edid.MonitorClassKeyPath is not null)
            {
                _edid.RemoveAll(out var detail);
                list.Add(detail);
            }
            var adapterRestarted = false;
            if (_nvCustom.Available)
            {
                adapterRestarted = _nvCustom.RemoveAllCustom(out var detail);
                _nvCustom.DeleteStashedTemplate();
                list.Add(detail);
            }
            // After an adapter restart the desktop can come back in another mode.
            if (adapterRestarted) _display.RecoverAfterAdapterRestart();
            else _display.RefreshModes();
            return list;
        });
        StatusText.Text = notes.Count == 0 ? "No custom resolutions to remove." : string.Join(" ", notes);
        RefreshStretchModes();
        RefreshCustomList();
        RemoveCustomButton.IsEnabled = true;
    }

    // ---------------------------------------------------------------- auto mode and profiles

    private void AutoMode_Checked(object sender, RoutedEventArgs e)
    {
        // Free users are sent to the upgrade window, and the box is cleared first so auto mode
        // does not stay checked.
        if (!LicenseService.IsPro)
        {
            AutoModeBox.IsChecked = false;
            OpenUpgrade("auto_mode", "Auto mode is part of Pro.");
            return;
        }
        // The watch list is set before Start, so the watcher begins with it.
        UpdateWatchList();
        _games.Start();
        StatusText.Text = "Auto mode on: watching for games.";
    }

    private void AutoMode_Unchecked(object sender, RoutedEventArgs e)
    {
        _games.Stop();
        StatusText.Text = _gameModeApplied ? "Auto mode off. " + _display.RevertToNative().Message : "Auto mode off.";
        _gameModeApplied = false;
    }

    private void UpdateWatchList() =>
        _games.SetWatchList(GamePresets.AllExeNames.Concat(_profiles.Select(p => p.ExeName)));

    private void OnGameDetected(string exe)
    {
        // An event queued before auto mode was turned off is dropped.
        if (AutoModeBox.IsChecked != true) return;
        // A saved profile wins over the preset's suggestions.
        var profile = _profiles.FirstOrDefault(p => p.ExeName.Equals(exe, StringComparison.OrdinalIgnoreCase));
        // A profile gives one size, a preset gives its recommended sizes, and an unknown exe gives
        // an empty array, so no mode is found and the status says so.
        var sizes = profile is not null ? new[] { (profile.Width, profile.Height) }
            : GamePresets.IsKnownExe(exe) ? GamePresets.All.First(p => p.ExeNames.Contains(exe, StringComparer.OrdinalIgnoreCase)).Recommended
            : Array.Empty<(int, int)>();
        // FirstOrDefault takes the first mode the display service returns.
        var mode = _display.GetAvailableStretchModes(sizes).FirstOrDefault();
        if (mode is null)
        {
            StatusText.Text = $"{exe} started, but this display offers none of its resolutions.";
            return;
        }
        var result = _display.Apply(mode);
        // A failed apply leaves _gameModeApplied false, so the game's exit then changes nothing.
        _gameModeApplied = result.Success;
        StatusText.Text = $"{exe} started: {result.Message}";
    }

    private void OnGameExited(string exe)
    {
        // Only reverts what auto mode applied; an exit after a failed apply leaves the display
        // alone.
        if (!_gameModeApplied) return;
        _gameModeApplied = false;
        StatusText.Text = $"{exe} exited: {_display.RevertToNative().Message}";
    }

    private void Preset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fills the fields with the preset's first exe name and first recommended size, which the
        // user can still edit before saving.
        if (PresetBox.SelectedItem is not string name || GamePresets.Find(name) is not { } preset) return;
        ProfileExeBox.Text = preset.ExeNames[0];
        ProfileWidthBox.Text = preset.Recommended[0].Width.ToString();
        ProfileHeightBox.Text = preset.Recommended[0].Height.ToString();
        PresetNoteText.Text = preset.Note;
    }

    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsPro)
        {
            OpenUpgrade("game_profiles", "Per-game profiles are part of Pro.");
            return;
        }
        var exe = ProfileExeBox.Text.Trim();
        if (exe.Length == 0 || !TryReadSize(ProfileWidthBox, ProfileHeightBox, out var w, out var h))
        {
            StatusText.Text = "Enter the game's exe name and a positive width and height.";
            return;
        }
        // GameDetectionService reports names ending in ".exe".
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
        // Saving an exe name that already exists, in any letter case, replaces that profile, so
        // each name appears once; for example, "Game" is saved as "Game.exe".
        _profiles.RemoveAll(p => p.ExeName.Equals(exe, StringComparison.OrdinalIgnoreCase));
        _profiles.Add(new GameProfile(exe, w, h));
        SaveProfiles();
        StatusText.Text = $"Saved {exe} at {w}×{h}.";
    }

    private void RemoveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileList.SelectedIndex < 0)
        {
            StatusText.Text = "Choose a profile to remove.";
            return;
        }
        // RefreshProfiles builds the list's items from _profiles in order, so the selected index
        // addresses the same profile.
        var exe = _profiles[ProfileList.SelectedIndex].ExeName;
        _profiles.RemoveAt(ProfileList.SelectedIndex);
        SaveProfiles();
        StatusText.Text = $"Removed {exe}.";
    }

    private void SaveProfiles()
    {
        // Reloading after the save keeps _profiles and the list's items in the same order.
        GameProfileStore.Save(_profiles);
        RefreshProfiles();
        // A running watcher takes the new names from its next poll.
        if (AutoModeBox.IsChecked == true) UpdateWatchList();
    }

    // ---------------------------------------------------------------- feedback and Pro

    private void Feedback_Click(object sender, RoutedEventArgs e) => new FeedbackWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Opens the upgrade window with no surface and no note.
    /// </summary>
    private void Pro_Click(object sender, RoutedEventArgs e) => OpenUpgrade(null, null);
}
