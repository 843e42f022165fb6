/*
 * Runs a four-step wizard that turns a saved base profile into a new per-game profile tied to one
 * game executable. The step field picks the page RenderStep shows, and Next_Click re-checks every
 * earlier step before it moves on. On the last step it copies the base profile's XML, may replace
 * the output device, applies the chosen feedback preset and passes the result to
 * NexusGameProfileStore.Create. Trigger and audio previews share previewDevice, the preview flags,
 * triggerLease and previewTimer. StopPreview runs before any step change or new preview, when the
 * timer fires and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using DS4Windows;
using DS4Windows.InputDevices;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

public partial class NexusGameWizard : Window
{
    /// <summary>
    /// Controller slot used to start an audio preview and to restore that slot's stored audio
    /// haptics settings afterwards.
    /// </summary>
    private readonly int deviceIndex;
    private readonly AutoProfileHolder rules;
    private readonly DispatcherTimer previewTimer = new();
    private DS4Device previewDevice;
    /// <summary>
    /// Captured once in the constructor; CurrentDevice hands out its device only while IsCurrent
    /// holds and the service is running.
    /// </summary>
    private readonly NexusFeedbackTarget feedbackTarget;
    /// <summary>
    /// Handle returned by PreviewTriggerLab; StopPreview disposes it so a trigger preview can end
    /// before its three seconds are up.
    /// </summary>
    private IDisposable triggerLease;
    private bool previewingAudio, previewingTriggers;
    /// <summary>
    /// Page index from 0 to 3; Next_Click raises it up to 3 and Back_Click lowers it to no less
    /// than 0.
    /// </summary>
    private int step;
    public string CreatedName { get; private set; }
    public string GamePath => gamePath.Text;
    /// <summary>
    /// Item 0 is "All controllers", so it maps to -1, and "Controller 1" at index 1 maps to slot 0.
    /// </summary>
    public int TargetSlot => targetController.SelectedIndex - 1;
    /// <summary>
    /// Item 0 is the keep-feedback choice, so item k maps to NexusImmersionPreset.All[k - 1]; null
    /// means the base profile's feedback is kept.
    /// </summary>
    private NexusImmersionPreset Preset => feelPreset.SelectedIndex > 0 ? NexusImmersionPreset.All[feelPreset.SelectedIndex - 1] : null;

    public NexusGameWizard(ProfileList profiles, AutoProfileHolder rules, int deviceIndex)
    {
        InitializeComponent();
        this.rules = rules; this.deviceIndex = deviceIndex;
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width;
        feedbackTarget = NexusFeedbackTarget.Capture(deviceIndex);
        baseProfile.ItemsSource = profiles.ProfileListCol; baseProfile.SelectedIndex = 0;
        targetController.Items.Add("All controllers");
        for (int index = 1; index <= ControlService.CURRENT_DS4_CONTROLLER_LIMIT; index++)
            targetController.Items.Add($"Controller {index}");
        targetController.SelectedIndex = 0;
        feelPreset.Items.Add("Keep the base profile's feedback");
        foreach (var preset in NexusImmersionPreset.All) feelPreset.Items.Add(preset.Name);
        feelPreset.SelectedIndex = 0;
        // The timer ends a preview once its interval elapses, and closing the window ends any
        // preview still running.
        previewTimer.Tick += (_, _) => StopPreview(); Closed += (_, _) => StopPreview();
    }

    /// <summary>
    /// Null whenever the service is stopped or the captured target is no longer current, which
    /// makes previews refuse to start and stops StopPreview restoring audio to a different device.
    /// </summary>
    private DS4Device CurrentDevice => App.rootHub?.running == true && feedbackTarget?.IsCurrent == true ? feedbackTarget.Device : null;

    /// <summary>
    /// Always overwrites the profile name, unlike Browse_Click, which fills it only when empty; for
    /// example "Foo.exe" gives "Foo · Nexus".
    /// </summary>
    internal void SelectExecutable(string path)
    {
        gamePath.Text = path; profileName.Text = Path.GetFileNameWithoutExtension(path) + " · Nexus";
    }

    private void Browse_Click(object _, RoutedEventArgs __)
    {
        var dialog = new OpenFileDialog { Filter = "Game executable (*.exe)|*.exe", CheckFileExists = true, Title = "Select the game's executable" };
        if (dialog.ShowDialog(this) != true) return;
        gamePath.Text = dialog.FileName;
        if (string.IsNullOrWhiteSpace(profileName.Text))
            profileName.Text = Path.GetFileNameWithoutExtension(dialog.FileName) + " · Nexus";
        status.Text = "";
    }

    /// <summary>
    /// Throws an exception instead of returning a result; Next_Click shows the message in status.
    /// The path must exist and end in .exe in any letter case, and no existing Auto Profiles rule
    /// may match it.
    /// </summary>
    private void ValidateGame()
    {
        if (!File.Exists(GamePath) || !string.Equals(Path.GetExtension(GamePath), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select an installed game executable first.");
        if (rules.GetSnapshot().Any(r => NexusGameProfileStore.PathMatches(r.Path, GamePath)))
            throw new InvalidOperationException("An existing Auto Profiles rule may already match this game. Review it in Auto Profiles first.");
    }
    private void ValidateProfile()
    {
        if (baseProfile.SelectedItem is not ProfileEntity) throw new InvalidOperationException("Create and save a base profile in Profiles first, then return to this wizard.");
        // The checked name is written back, so the file-exists test and Create both use the same
        // value.
        profileName.Text = NexusGameProfileStore.ValidateName(profileName.Text);
        if (File.Exists(Path.Combine(Global.appdatapath, "Profiles", profileName.Text + ".xml")))
            throw new InvalidOperationException("That profile name already exists. Choose a new name.");
    }

    /// <summary>
    /// The game is re-checked on every click, and the profile from step 1 on. Values changed after
    /// going Back are therefore validated again before anything is created.
    /// </summary>
    private void Next_Click(object _, RoutedEventArgs __)
    {
        try
        {
            StopPreview(); status.Text = ""; ValidateGame();
            if (step >= 1) ValidateProfile();
            if (step < 3) { step++; RenderStep(); return; }
            var source = (ProfileEntity)baseProfile.SelectedItem;
            var xml = NexusGameProfileStore.ReadXml(Path.Combine(Global.appdatapath, "Profiles", source.Name + ".xml"));
            // Index 0 keeps the base profile's output. Indexes 1 to 3 pick a device name from the
            // array, and old elements are removed first so only one of each remains.
            if (outputType.SelectedIndex > 0)
            {
                xml.Root.Elements("OutputContDevice").Remove();
                xml.Root.Add(new XElement("OutputContDevice", new[] { "", "Xbox 360", "DualShock 4", "DualSense" }[outputType.SelectedIndex]));
                xml.Root.Elements("DinputOnly").Remove(); xml.Root.Add(new XElement("DinputOnly", false));
            }
            // With no preset, the copied feedback settings stay untouched.
            Preset?.Apply(xml, GamePath);
            NexusGameProfileStore.Create(Global.appdatapath, profileName.Text, GamePath, xml, TargetSlot, null);
            // Setting DialogResult closes the dialog; the caller reads CreatedName, GamePath and
            // TargetSlot.
            CreatedName = profileName.Text; DialogResult = true;
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private void Back_Click(object _, RoutedEventArgs __) { StopPreview(); step = Math.Max(0, step - 1); status.Text = ""; RenderStep(); }

    private void RenderStep()
    {
        // Array order must match the step numbers, since page index equals step.
        StackPanel[] pages = [gamePage, profilePage, feelPage, reviewPage];
        for (int index = 0; index < pages.Length; index++) pages[index].Visibility = step == index ? Visibility.Visible : Visibility.Collapsed;
        stepTitle.Text = new[] { "1 · Choose your game", "2 · Build its profile", "3 · Choose the feel", "4 · Review & create" }[step];
        nextButton.Content = step == 3 ? "Create game profile" : "Continue →";
        backButton.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The review text is built only on the last step, after ValidateProfile has confirmed that
        // a base profile is selected.
        if (step == 3)
            reviewText.Text = $"Game: {GamePath}\nNew profile: {profileName.Text}\nBased on: {((ProfileEntity)baseProfile.SelectedItem).Name}\nApplies to: {targetController.SelectedItem}\nOutput: {((ComboBoxItem)outputType.SelectedItem).Content}\nFeedback: {feelPreset.SelectedItem}\n\nWhen the game loses focus: {(Global.AutoProfileRevertDefaultProfile ? "return to the default profile" : "keep the last active profile")}. This follows your existing Auto Profiles setting.";
    }

    private void Feel_Changed(object _, SelectionChangedEventArgs __)
    {
        // Returns while previewStatus is still null, so selection changes made before the window's
        // controls are all assigned are ignored.
        if (previewStatus == null) return;
        StopPreview(); var preset = Preset;
        feelDescription.Text = preset?.Description ?? "Preserve all feedback settings from the base profile.";
        if (preset == null) feelValues.Text = "No feedback settings will be replaced.";
        else { var triggers = preset.Triggers().Left; feelValues.Text = $"Audio gain {preset.Gain}% · mix mode\nTrigger {triggers.Mode} · start {triggers.StartPercent}% · force {triggers.ForcePercent}%"; }
        // With no preset there is nothing to preview, so both preview buttons are disabled.
        triggerPreview.IsEnabled = preset != null; audioPreview.IsEnabled = preset != null;
    }

    private void TriggerPreview_Click(object _, RoutedEventArgs __)
    {
        StopPreview();
        // Trigger previews need a DualSense; any other device, or no current device, only gets a
        // message.
        if (Preset == null || CurrentDevice is not DualSenseDevice device) { previewStatus.Text = "Connect a DualSense, select it in Nexus and start the service to preview triggers."; return; }
        try
        {
            previewDevice = device; previewingTriggers = true;
            var triggers = Preset.Triggers();
            // Fields are set before this check so the catch's StopPreview clears them if feedback
            // output is disabled.
            if ((device.FeatureSet & VidPidFeatureSet.NoOutputData) != 0) throw new InvalidOperationException("Physical controller feedback is disabled in Advanced settings.");
            triggerLease = device.PreviewTriggerLab(triggers.Left, triggers.Right, TimeSpan.FromSeconds(3));
            // The timer interval matches the three-second span given to PreviewTriggerLab.
            previewTimer.Interval = TimeSpan.FromSeconds(3); previewTimer.Start();
            previewStatus.Text = "Trigger preview · 3 seconds. Pull gently to feel it. Stop preview ends it immediately.";
        }
        catch (Exception ex) { StopPreview(); previewStatus.Text = "Preview could not start: " + ex.Message; }
    }

    private void AudioPreview_Click(object _, RoutedEventArgs __)
    {
        StopPreview();
        if (Preset == null || CurrentDevice is not DS4Device device || !AudioHapticsService.SupportsDevice(device)) { previewStatus.Text = "Connect a supported controller, select it in Nexus and start the service to preview audio haptics."; return; }
        try
        {
            previewDevice = device; previewingAudio = true;
            // A false return ends the preview right away with a retry hint instead of starting the
            // five-second timer.
            if (!App.rootHub.PreviewNexusAudio(deviceIndex, device, Preset.Audio(GamePath, true))) { StopPreview(); previewStatus.Text = "Controller changed. Select it again and retry."; return; }
            previewTimer.Interval = TimeSpan.FromSeconds(5); previewTimer.Start();
            previewStatus.Text = "Audio preview · 5 seconds from the Windows default output. Play a sound now. " + App.rootHub.GetAudioHapticsStatus(deviceIndex).Message;
        }
        catch (Exception ex) { StopPreview(); previewStatus.Text = "Preview could not start: " + ex.Message; }
    }
    private void StopPreview_Click(object _, RoutedEventArgs __) { StopPreview(); }
    /// <summary>
    /// Safe to call when nothing is running: it stops the timer and returns without changing
    /// status. Audio is restored by resending the stored audioHapticsSettings for deviceIndex, and
    /// only when the previewed device is still current.
    /// </summary>
    private void StopPreview()
    {
        previewTimer.Stop(); triggerLease?.Dispose(); triggerLease = null;
        bool previewedFeedback = previewingAudio || previewingTriggers;
        try
        {
            if (previewDevice != null && previewDevice == CurrentDevice && previewingAudio)
                App.rootHub.PreviewNexusAudio(deviceIndex, previewDevice, Global.store.audioHapticsSettings[deviceIndex]);
            if (previewedFeedback && previewStatus != null) previewStatus.Text = "Preview ended. The connected device uses its current profile settings; reconnected devices load their own profile.";
        }
        catch (Exception fault) { AppLogger.LogToGui("Nexus beta restoration: " + fault.Message, true, false); if (previewStatus != null) previewStatus.Text = "Could not restore feedback. Stop and start the controller service."; }
        finally { previewingAudio = previewingTriggers = false; previewDevice = null; }
    }
}
