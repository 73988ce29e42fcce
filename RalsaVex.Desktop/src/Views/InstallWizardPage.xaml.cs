/*
 * Code-behind for a WPF page that walks the user through installing one product as a step-by-step
 * wizard. The constructor turns an optional preset mode key into entry, activation and demo
 * choices. Page_Loaded then opens either the platform step, when a preset was recognised, or the
 * entry step. Every step change goes through GoToStep, which stops the timers and polls owned by
 * the step being left, shows only that step's panel and runs its prepare routine. Click handlers
 * store the user's choices in string fields, send telemetry and advance the wizard. Leaving for
 * the dashboard stops every timer and cancels a running install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Windows.Threading;
using RalsaVex.Desktop;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using static RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install;

namespace RalsaVex.Desktop.Views;

public partial class InstallWizardPage : Page
{
    private readonly Product _product;

    /// <summary>
    /// Each wizard page creates its own discovery, install and registry service instances rather
    /// than sharing them.
    /// </summary>
    private readonly Services.Mt5DiscoveryService _discovery = new();
    private readonly Services.PackageInstallService _installer = new();
    private readonly Services.ProductInstallRegistry _registry = new();

    private IReadOnlyList<Mt5TerminalInstance> _installTerminals = Array.Empty<Mt5TerminalInstance>();

    // Wizard state
    private WizardStep _currentStep;
    private ProductMode? _selectedMode;
    /// <summary>
    /// Set once in the constructor and true only when the preset key matched a known mode. It makes
    /// the wizard skip the Entry step on load, and makes Back on the platform step leave the wizard
    /// instead.
    /// </summary>
    private readonly bool _entryPreselected;
    // — Buy-flow wizard router members (the wizard renders BuyEmptyState/FullPanel/demo on Step1 + Step2 pages).
    private string _selectedModeId = "";
    private bool _step1cRiskPrefilled;

    private string _entryChoice = "";           // "full" | "demo"
    private string _selectedPlatform = "";      // "mt5" | "mt4"
    private string _demoSubChoice = "";         // "live" | "tester"
    private bool _cameFromActivationToDemo;
    private bool _mt4NotifyClicked;             // "Notify me" already clicked this session

    private string _activationPath = "";
    private string _accessId = "";
    private string _accessKey = "";
    private bool _needsLicense;
    private Product? _companionIndicator;
    private bool _companionInstalled;

    /// <summary>
    /// Cancelled by BackToDashboard_Click so that an install still running is asked to stop when
    /// the user leaves the wizard.
    /// </summary>
    private CancellationTokenSource? _installCts;

    private readonly List<System.Windows.Controls.CheckBox> _terminalCheckBoxes = new();
    private IReadOnlyList<Mt5TerminalInstance> _terminals = Array.Empty<Mt5TerminalInstance>();

    private readonly List<string> _selectedSymbols = new();
    private readonly List<System.Windows.Controls.CheckBox> _symbolCheckBoxes = new();
    private readonly Dictionary<string, PortableInstance> _portableTargets =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _isPortableMode;
    private string _brokerPassword = "";
    private PortableEaParams? _portableParams;
    private PortableInstance? _portableResult;

    private bool _wizardOpenTracked;
    private readonly string? _presetLegacyKey;

    private readonly System.Collections.Generic.List<UserLicenseDto> _matchedLicensesForProduct = new();
    private readonly System.Collections.Generic.List<System.Windows.Controls.CheckBox>
        _extraBotChecks = new();
    private readonly System.Collections.Generic.List<System.Windows.Controls.CheckBox>
        _indicatorChecks = new();
    private List<UserLicenseDto> _allUserLicenses = new();
    private readonly List<Product> _installPlan = new();
    private readonly List<System.Windows.Controls.CheckBox> _keyBotChecks = new();
    private readonly List<System.Windows.Controls.CheckBox> _demoBotChecks = new();
    private string _buyApiSlug = "";
    private string _buyApiProductName = "";
    private bool _installCompleted;
    private string? _resolvedInstallationVideoUrl;
    private string? _demoKeyExpiresAt;

    private bool _suppressLicenseComboEvent;

    /// <summary>
    /// Stopped both when GoToStep leaves the Terminals step and when the page unloads, so a scan
    /// never keeps ticking on a hidden panel.
    /// </summary>
    private DispatcherTimer? _terminalScanTimer;

    private string _liveIbAccessId = "";
    private string _liveIbAccessKey = "";
    /// <summary>
    /// Stopped together with the Live-IB poll whenever GoToStep leaves the KeyEntry step, and on
    /// unload.
    /// </summary>
    private DispatcherTimer? _licensePollTimer;
    private System.Windows.Window? _pollAttachedWindow;
    private DateTime _buyPollStartedUtc;
    private bool _buyInProgress;
    private bool _buyCheckBusy;

    // — Live-IB "waiting on approval" poll. Cooperative and bounded (see IsLiveIbStepActive):
    // it runs ONLY while the Live-IB key-entry step is actively awaiting approval, and stops on
    // approval / rejection / navigation away.
    private DispatcherTimer? _liveIbPollTimer;
    private DateTime _liveIbPollStartedUtc;
    private bool _liveIbPollCapped;
    private bool _liveIbCheckBusy;
    private int _liveIbGeneration;   // bumped on navigation away / re-entry, so a leftover tick can't fire
    // Live-IB UI state for the key-entry step (Step1_LiveIbStatusPanel + Step1_NextBtn):
    // input → waiting → approved | rejected.
    private LiveIbUiState _liveIbState = LiveIbUiState.Input;
    private UserLicenseDto? _liveIbLicense;  // resolved once the partner request is approved

    private bool _aiInstallRunning;
    private bool _suppressAiAutoCheckEvent;
    private Manifest? _cachedManifest;

    private bool _hasPersonalOffer;

    private bool _activationShownTracked;

    /// <summary>
    /// A non-empty preSelectedModeKey wins over preSelectedMode. When the key is null or empty, the
    /// mode's Id is used. When neither gives a value, no preset applies.
    /// </summary>
    public InstallWizardPage(Product product, ProductMode? preSelectedMode = null, string? preSelectedModeKey = null)
    {
        _product = product;
        InitializeComponent();

        // Example: key "" and a mode whose Id is "Demo-IB" give modeKey "Demo-IB". The switch
        // below lower-cases it to "demo-ib", which selects entry "demo" with sub-choice "live".
        string? modeKey = string.IsNullOrEmpty(preSelectedModeKey) ? preSelectedMode?.Id : preSelectedModeKey;
        // The original casing is kept here for telemetry. An unrecognised key is still recorded
        // even though it selects nothing below.
        _presetLegacyKey = string.IsNullOrEmpty(modeKey) ? null : modeKey;

        // A null modeKey or an unknown value matches no case, so all three choice fields stay
        // empty.
        switch (modeKey?.ToLowerInvariant())
        {
            case "full":
            case "real":
                _entryChoice = "full";
                break;
            case "live-ib":
                _entryChoice = "full";
                _activationPath = "live-ib";
                break;
            case "demo":
                _entryChoice = "demo";
                break;
            case "demo-ib":
                _entryChoice = "demo";
                _demoSubChoice = "live";
                break;
            case "tester":
                _entryChoice = "demo";
                _demoSubChoice = "tester";
                break;
        }

        // Only a recognised key sets _entryChoice. Its emptiness is therefore the test for whether
        // a preset was applied.
        _entryPreselected = _entryChoice != "";
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once for the same page, so this flag limits wizard_opened
        // to one event per page instance. The step reset below still runs on every load.
        if (!_wizardOpenTracked)
        {
            _wizardOpenTracked = true;
            TelemetryServiceV2.Instance.Track("install.wizard_opened", new
            {
                product_id = _product.Id,
                preset_mode = _presetLegacyKey,
                entry_choice = string.IsNullOrEmpty(_entryChoice) ? null : _entryChoice
            });
        }
        // With a preset, the Entry step is skipped because the full/demo choice is already made.
        GoToStep(_entryPreselected ? WizardStep.Platform : WizardStep.Entry);
    }

    /// <summary>
    /// Stops every timer this page may have started. An install in progress is not cancelled here;
    /// only BackToDashboard_Click does that.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        StopTerminalScanTimer();
        StopLicensePoll();
        StopLiveIbPoll();
    }

    /// <summary>
    /// The cleanup checks compare against _currentStep before it is overwritten, so they must run
    /// first. Moving from a step to itself, such as KeyEntry to KeyEntry, leaves its timers and
    /// polls running.
    /// </summary>
    private void GoToStep(WizardStep step)
    {
        if (_currentStep == WizardStep.Terminals && step != WizardStep.Terminals)
            StopTerminalScanTimer();
        if (_currentStep == WizardStep.KeyEntry && step != WizardStep.KeyEntry)
        {
            StopLicensePoll();
            StopLiveIbPoll();
        }

        _currentStep = step;

        // StepsScroll hosts every step except Finish, which lives in its own Step4Scroll.
        StepsScroll.Visibility = step != WizardStep.Finish ? Visibility.Visible : Visibility.Collapsed;
        Step4Scroll.Visibility = step == WizardStep.Finish ? Visibility.Visible : Visibility.Collapsed;
        Step0_EntryChoice.Visibility = step == WizardStep.Entry ? Visibility.Visible : Visibility.Collapsed;
        StepP_PlatformChoice.Visibility = step == WizardStep.Platform ? Visibility.Visible : Visibility.Collapsed;
        StepM_Mt4ComingSoon.Visibility = step == WizardStep.Mt4ComingSoon ? Visibility.Visible : Visibility.Collapsed;
        StepD_DemoChoice.Visibility = step == WizardStep.DemoChoice ? Visibility.Visible : Visibility.Collapsed;
        Step1_LicenseEntry.Visibility = step == WizardStep.KeyEntry ? Visibility.Visible : Visibility.Collapsed;
        Step1B_InstallTypeChoice.Visibility = step == WizardStep.InstallType ? Visibility.Visible : Visibility.Collapsed;
        Step1C_PortableConfig.Visibility = step == WizardStep.PortableConfig ? Visibility.Visible : Visibility.Collapsed;
        Step2_TerminalSelection.Visibility = step == WizardStep.Terminals ? Visibility.Visible : Visibility.Collapsed;
        Step3_Progress.Visibility = step == WizardStep.Installing ? Visibility.Visible : Visibility.Collapsed;

        switch (step)
        {
            case WizardStep.Entry:
                PrepareEntry();
                break;
            case WizardStep.Mt4ComingSoon:
                PrepareMt4ComingSoon();
                break;
            case WizardStep.DemoChoice:
                PrepareDemoChoice();
                break;
            case WizardStep.KeyEntry:
                // Cleared on each visit so that the activation-shown event can be tracked again
                // when the user returns to key entry.
                _activationShownTracked = false;
                PrepareStep1();
                break;
            case WizardStep.InstallType:
                // The install-type step only shows chips naming the products in the effective
                // plan.
                RenderPlanChips(Step1B_PlanStrip, Step1B_PlanChips,
                    EffectivePlan().Select(p => p.Name).ToList());
                break;
            case WizardStep.PortableConfig:
                PreparePortableConfig();
                break;
            case WizardStep.Terminals:
                PrepareStep2();
                break;
            case WizardStep.Installing:
                // The install task is started fire-and-forget; GoToStep returns without waiting
                // for it.
                _ = RunInstallAsync();
                break;
            case WizardStep.Finish:
                PrepareStep4();
                break;
        }
    }

    /// <summary>
    /// Maps a step to the label sent in telemetry. Any value not listed reports as "unknown".
    /// </summary>
    private static string StepName(WizardStep step)
    {
        switch (step)
        {
            case WizardStep.Entry: return "entry";
            case WizardStep.Platform: return "platform";
            case WizardStep.Mt4ComingSoon: return "mt4_coming_soon";
            case WizardStep.DemoChoice: return "demo_choice";
            case WizardStep.KeyEntry: return "key_entry";
            case WizardStep.InstallType: return "install_type";
            case WizardStep.PortableConfig: return "portable_config";
            case WizardStep.Terminals: return "terminals";
            case WizardStep.Installing: return "installing";
            case WizardStep.Finish: return "finish";
            default: return "unknown";
        }
    }

    private void BackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        StopTerminalScanTimer();
        StopLicensePoll();
        StopLiveIbPoll();
        _installCts?.Cancel();

        // wizard_closed is sent only when the user leaves before an install completed. Platform is
        // sent as null when none was chosen.
        if (!_installCompleted)
        {
            TelemetryServiceV2.Instance.Track("install.wizard_closed", new
            {
                product_id = _product.Id,
                step = StepName(_currentStep),
                platform = string.IsNullOrEmpty(_selectedPlatform) ? null : _selectedPlatform
            });
        }

        // NavigationService is null when the page is not hosted in a navigation container, in
        // which case nothing happens.
        NavigationService?.Navigate(new DashboardPage());
    }

    /// <summary>
    /// The full card needs a real mode. The demo card appears when either a demo mode or a tester
    /// mode exists. With neither, only an error message is shown.
    /// </summary>
    private void PrepareEntry()
    {
        Step0_Title.Text = "Install " + _product.Name;

        bool hasFull = FindRealMode() != null;
        bool hasDemo = FindDemoMode() != null || FindTesterMode() != null;

        Step0_FullCard.Visibility = hasFull ? Visibility.Visible : Visibility.Collapsed;
        Step0_DemoCard.Visibility = hasDemo ? Visibility.Visible : Visibility.Collapsed;

        if (!hasFull && !hasDemo)
        {
            Step0_Error.Text = "No installation modes are available for this product.";
            Step0_Error.Visibility = Visibility.Visible;
            return;
        }
        Step0_Error.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Both entry cards lead to the same platform step; only the stored choice differs.
    /// </summary>
    private void EntryFull_Click(object sender, MouseButtonEventArgs e)
    {
        _entryChoice = "full";
        TelemetryServiceV2.Instance.Track(new EntrySelected(_product.Id, "full"));
        GoToStep(WizardStep.Platform);
    }

    private void EntryDemo_Click(object sender, MouseButtonEventArgs e)
    {
        _entryChoice = "demo";
        TelemetryServiceV2.Instance.Track(new EntrySelected(_product.Id, "demo"));
        GoToStep(WizardStep.Platform);
    }

    private void PlatformMt5_Click(object sender, MouseButtonEventArgs e)
    {
        _selectedPlatform = "mt5";
        TelemetryServiceV2.Instance.Track(new PlatformSelected(_product.Id, "mt5"));
        ProceedWithMt5();
    }

    /// <summary>
    /// Choosing MT4 only leads to the coming-soon step; no install path exists for it here.
    /// </summary>
    private void PlatformMt4_Click(object sender, MouseButtonEventArgs e)
    {
        _selectedPlatform = "mt4";
        TelemetryServiceV2.Instance.Track(new PlatformSelected(_product.Id, "mt4"));
        GoToStep(WizardStep.Mt4ComingSoon);
    }

    /// <summary>
    /// With a preselected entry the Entry step was never shown, so Back returns to the dashboard
    /// rather than to a step the user did not see.
    /// </summary>
    private void StepP_Back_Click(object sender, RoutedEventArgs e)
    {
        if (_entryPreselected)
        {
            BackToDashboard_Click(sender, e);
            return;
        }
        GoToStep(WizardStep.Entry);
    }

    /// <summary>
    /// Routes MT5 onward. A demo entry uses the demo sub-choice: "live" selects demo-ib, "tester"
    /// selects tester, both going to key entry, and no sub-choice opens the demo choice step. A
    /// full entry selects live-ib when that activation path was preset, otherwise full.
    /// </summary>
    private void ProceedWithMt5()
    {
        if (_entryChoice == "demo")
        {
            switch (_demoSubChoice)
            {
                case "live":
                    SelectLeafMode("demo-ib", true);
                    GoToStep(WizardStep.KeyEntry);
                    return;
                case "tester":
                    SelectLeafMode("tester", true);
                    GoToStep(WizardStep.KeyEntry);
                    return;
                default:
                    GoToStep(WizardStep.DemoChoice);
                    return;
            }
        }

        SelectLeafMode(_activationPath == "live-ib" ? "live-ib" : "full", true);
        // Only the full mode of a product that IsLicenseFreeProduct accepts skips key entry. It
        // goes straight to terminal selection, or to the install-type choice when the product has
        // portable parameters.
        if (_selectedModeId == "full" && IsLicenseFreeProduct(_product))
        {
            GoToStep(_product.PortableParams == null ? WizardStep.Terminals : WizardStep.InstallType);
            return;
        }
        GoToStep(WizardStep.KeyEntry);
    }

    private void PrepareMt4ComingSoon()
    {
        TelemetryServiceV2.Instance.Track(new Mt4Interest(_product.Id, "shown"));
        // The button counts as already used when it was clicked this session or when the stored
        // notify flag is set.
        ApplyMt4NotifyState(_mt4NotifyClicked || HasMt4NotifyFlag());
    }

    private void ApplyMt4NotifyState(bool onTheList)
    {
        StepM_NotifyBtn.IsEnabled = !onTheList;
        StepM_NotifyBtn.Content = onTheList ? "✓ You're on the list" : "🔔 Notify me when MT4 is ready";
    }

    /// <summary>
    /// The guard keeps a second click, or a flag set earlier, from sending a duplicate notify_me
    /// event.
    /// </summary>
    private void StepM_Notify_Click(object sender, RoutedEventArgs e)
    {
        if (_mt4NotifyClicked || HasMt4NotifyFlag())
            return;

        _mt4NotifyClicked = true;
        TelemetryServiceV2.Instance.Track(new Mt4Interest(_product.Id, "notify_me"));
        // The flag is stored so the button stays in its "on the list" state the next time this
        // step is shown.
        SetMt4NotifyFlag();
        ApplyMt4NotifyState(true);
    }
}
