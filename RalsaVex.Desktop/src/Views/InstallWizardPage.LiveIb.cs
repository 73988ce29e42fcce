using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        private void Step1_ManualKeys_Click(object sender, RoutedEventArgs e)
        {
            // Secondary path: the user already has Access ID + Key (from an email or a previous install). Checkpointed as its own
            // acquisition funnel step — "had a key" — separate from Buy (new) and Demo (skeptical evaluator).
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.ActivationPathChosen(_product.Id, "license"));
            // A poll from the buy view would otherwise keep running behind the manual-keys view.
            StopLicensePoll();   // singleton timer — don't leave it polling the empty hero after the user went manual
            Step1_BuyEmptyState.Visibility = Visibility.Collapsed;
            Step1_FullPanel.Visibility = Visibility.Visible;
            Step1_NextBtn.Visibility = Visibility.Visible;
            Step1_BackToPackagesLink.Visibility = Visibility.Visible;
            Step1_ManualKeysSection.Visibility = Visibility.Visible;
            Step1_ManualKeysToggle.Visibility = Visibility.Collapsed;
            Step1_Subtitle.Text = "Provide the Access ID and Key from your purchase.";
        }

        private void Step1_BackToPackagesFromKeys_Click(object sender, RoutedEventArgs e)
        {
            // Back to the buy page from the manual-keys view.
            Step1_BackToPackagesLink.Visibility = Visibility.Collapsed;
            ShowBuyEmptyState();
        }

        private void Step1_TryDemo_Click(object sender, RoutedEventArgs e)
        {
            // "Explore the full product first" — checkpointed so the funnel can be cut by activation path.
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.ActivationPathChosen(_product.Id, "switch_to_demo"));
            StopLicensePoll();
            // Remembers that the demo was reached from activation rather than from mode selection.
            _cameFromActivationToDemo = true;
            _entryChoice = "demo";
            // Clears any earlier demo sub-choice so the demo step starts with nothing selected.
            _demoSubChoice = "";
            GoToStep(WizardStep.DemoChoice);
        }

        // Stamp the version/mode markers into every classic data directory.
        private static void StampClassicMarkers(Product product, ProductMode mode, IReadOnlyList<Mt5TerminalInstance> classicTerminals)
        {
            foreach (Mt5TerminalInstance terminal in classicTerminals)
            {
                // A failure in one terminal is logged and the loop moves on, so the other
                // terminals still get their marker.
                try
                {
                    PackageInstallService.VerifyAndStampBotVersion(
                        terminal.DataDirectory, product.ExpertPath, product.Name, mode.Version, mode.Id);
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.Error(ex, $"[install] {product.Id}: could not stamp the version marker in {terminal.DataDirectory}");
                }
            }
        }

        // Find the approved partner license among the user's licenses by AccessId.
        // Fail-soft: any fetch/parse problem → not found.
        private async Task LoadLiveIbLicenseAsync(string accessId)
        {
            _liveIbLicense = null;
            var auth = AuthState.Instance;
            // Returning early leaves _liveIbLicense null, which is the same result as not found.
            if (string.IsNullOrWhiteSpace(accessId) || !auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                return;
            }
            try
            {
                using var api = new UserLicensesApi();
                var licenses = await api.FetchLicensesAsync(auth.AccessToken);
                // FindByAccessId may return null when no license matches.
                _liveIbLicense = CloudSetLicenseGate.FindByAccessId(licenses, l => l.AccessId, accessId);
            }
            catch
            {
                // Fail-soft → no license found.
            }
        }

        // Slug for the Live-IB endpoints: the registry slug of the installed product,
        // falling back to the product id.
        private string LiveIbProductSlug()
        {
            // An empty or whitespace slug falls back to the product id.
            return string.IsNullOrWhiteSpace(_buyApiSlug) ? _product.Id : _buyApiSlug;
        }

        // True while the polling flow is live: partner path, key-entry step. Every
        // async continuation re-checks this (and the generation) before touching UI again.
        private bool IsLiveIbStepActive()
        {
            return _selectedModeId == "live-ib" && _currentStep == WizardStep.KeyEntry;
        }
        private void PrepareLiveIbPanel()
        {
            // Entered the partner path: reset the panel, then, when signed in, ask the server whether
            // there's already a request for this account + product; when signed out, offer sign-in.
            _liveIbPollCapped = false;
            // Clearing these means keys from an earlier approval are not reused once the path is
            // entered again.
            _liveIbAccessId = "";
            _liveIbAccessKey = "";
            _liveIbLicense = null;
            ShowLiveIbState(LiveIbUiState.Input);
            bool signedIn = AuthState.Instance.IsAuthenticated && !string.IsNullOrWhiteSpace(AuthState.Instance.AccessToken);
            Step1_LiveIbSignInLink.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            if (signedIn)
            {
                // This runs without being awaited. The generation and step checks inside the
                // method guard its result.
                _ = RefreshLiveIbStatusAsync(LiveIbCheck.Initial);
            }
        }

        // Active UI per Live-IB state: the input section, the waiting panel + Check-again, the
        // rejected panel, and Next (hidden while waiting).
        private void ShowLiveIbState(LiveIbUiState state)
        {
            _liveIbState = state;
            // Input is the only state without a status panel. Waiting, Approved and Rejected all
            // show it, each with its own colours and text.
            bool hasPanel = state != LiveIbUiState.Input;
            Step1_LiveIbStatusPanel.Visibility = hasPanel ? Visibility.Visible : Visibility.Collapsed;
            Step1_LiveIbStatusTitle.Visibility = state == LiveIbUiState.Waiting ? Visibility.Visible : Visibility.Collapsed;
            Step1_LiveIbCheckAgainBtn.Visibility = state == LiveIbUiState.Waiting ? Visibility.Visible : Visibility.Collapsed;
            Step1_LiveIbRejectedActions.Visibility = state == LiveIbUiState.Rejected ? Visibility.Visible : Visibility.Collapsed;

            // Per-state panel colors: waiting = the brand wash (reads as "in progress"; the title is
            // the status headline), approved = green, rejected = red.
            (string background, string border) = state switch
            {
                LiveIbUiState.Approved => ("#F0FDF4", "#BBF7D0"),
                LiveIbUiState.Rejected => ("#FEF2F2", "#FECACA"),
                _ => ("#EFF6FF", "#BFDBFE"),
            };
            Step1_LiveIbStatusPanel.Background = (Brush)new BrushConverter().ConvertFromString(background)!;
            Step1_LiveIbStatusPanel.BorderBrush = (Brush)new BrushConverter().ConvertFromString(border)!;

            Step1_LiveIbStatusText.Text = state switch
            {
                LiveIbUiState.Waiting => _liveIbPollCapped
                    ? LiveIbTexts.LongWaitText
                    : LiveIbTexts.WaitingText,
                LiveIbUiState.Approved => LiveIbTexts.ApprovedText,
                LiveIbUiState.Rejected => LiveIbTexts.RejectedText,
                _ => "",
            };

            // Inputs only while entering or re-editing after a rejection.
            bool inputVisible = state == LiveIbUiState.Input || state == LiveIbUiState.Rejected;
            Step1_LiveIbInputSection.Visibility = inputVisible ? Visibility.Visible : Visibility.Collapsed;
            Step1_LiveIbExits.Visibility = state == LiveIbUiState.Input ? Visibility.Visible : Visibility.Collapsed;
            // Next is hidden while waiting so the user cannot continue before approval. Every
            // state change resets Next to enabled with the "Next" label, which undoes the
            // "Sending…" state.
            Step1_NextBtn.Visibility = state == LiveIbUiState.Waiting ? Visibility.Collapsed : Visibility.Visible;
            Step1_NextBtn.IsEnabled = true;
            Step1_NextBtn.Content = "Next";

            // An error from a previous attempt shouldn't linger on a state change.
            if (state != LiveIbUiState.Input)
            {
                Step1_Error.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowLiveIbError(string text)
        {
            Step1_Error.Text = text;
            Step1_Error.Visibility = Visibility.Visible;
        }

        private async Task SubmitLiveIbRequestAsync()
        {
            string raw = LiveIbAccountBox.Text ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                ShowLiveIbError(LiveIbTexts.EmptyInput);
                return;
            }
            // Null means the input could not be turned into an account number. Whitespace-only
            // input is caught above with its own message.
            string? login = LiveIbLogic.NormalizeAccountLogin(raw);
            if (login == null)
            {
                ShowLiveIbError(LiveIbTexts.InvalidInput);
                return;
            }
            var auth = AuthState.Instance;
            if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                // Showing the link again lets the user recover if the session ended after the
                // panel was prepared.
                Step1_LiveIbSignInLink.Visibility = Visibility.Visible; // normally unreachable (gated at entry)
                ShowLiveIbError(LiveIbTexts.NotSignedIn);
                return;
            }

            // Stopping here also bumps the generation, which discards any in-flight status check.
            // That check's result must not overwrite the result of this submit.
            StopLiveIbPoll();   // re-submit after a cooled-off poll → fresh budget
            int generation = _liveIbGeneration;
            Step1_NextBtn.IsEnabled = false;
            Step1_NextBtn.Content = LiveIbTexts.Sending;
            LiveIbRequestResult result;
            using (var api = new LiveIbApi())
            {
                result = await api.SubmitRequestAsync(auth.AccessToken!, LiveIbProductSlug(), login);
            }
            // The page can be left, re-entered or the request re-submitted while the submit call
            // is awaited. The generation check drops the result from any earlier attempt, and the
            // step check drops a result that arrives after navigation, so neither can redraw the
            // panel.
            if (generation != _liveIbGeneration || !IsLiveIbStepActive()) return; // navigated away mid-flight
            Step1_NextBtn.IsEnabled = true;
            Step1_NextBtn.Content = "Next";

            // Live-IB submit tally: the product and the outcome of the request.
            TelemetryServiceV2.Instance.Track("install.live_ib_request_sent",
                new { product = _product.Id, outcome = result.Kind.ToString().ToLowerInvariant() });

            string? errorText = LiveIbLogic.ErrorText(result.Kind);
            if (errorText != null)
            {
                // Only Unauthorized offers sign-in again. Other errors leave the state unchanged,
                // so the user can retry.
                if (result.Kind == LiveIbResultKind.Unauthorized)
                {
                    Step1_LiveIbSignInLink.Visibility = Visibility.Visible;
                }
                ShowLiveIbError(errorText);
                return;
            }
            // Clearing the cap before applying lets the new Waiting result start a full ten-minute
            // poll from zero.
            _liveIbPollCapped = false; // a fresh request gets fresh polling
            ApplyLiveIbResult(result);
        }

        // Acts on a server result: show the matching state, start/stop polling, and on approval
        // keep the Access ID/Access Key and look up the matching license.
        private void ApplyLiveIbResult(LiveIbRequestResult result)
        {
            switch (LiveIbLogic.ToUiState(result.Kind))
            {
                case LiveIbUiState.Waiting:
                    ShowLiveIbState(LiveIbUiState.Waiting);
                    // A re-check while waiting returns Waiting again, so this only starts the
                    // timer when none exists. Once capped, further Waiting results from manual
                    // checks do not restart automatic polling.
                    if (_liveIbPollTimer == null && !_liveIbPollCapped)
                    {
                        StartLiveIbPoll();
                    }
                    break;
                case LiveIbUiState.Approved:
                    StopLiveIbPoll();
                    _liveIbAccessId = result.AccessId;
                    _liveIbAccessKey = result.AccessKey;
                    ShowLiveIbState(LiveIbUiState.Approved);
                    // This runs without being awaited. _liveIbLicense stays null until the fetch
                    // finishes, and it stays null on any failure.
                    _ = LoadLiveIbLicenseAsync(result.AccessId);
                    break;
                case LiveIbUiState.Rejected:
                    StopLiveIbPoll();
                    ShowLiveIbState(LiveIbUiState.Rejected);
                    break;
                default:
                    StopLiveIbPoll();
                    ShowLiveIbState(LiveIbUiState.Input);
                    break;
            }
        }

        // "auto" = the light tick, "manual" = the Check-again button (shows an in-flight state +
        // an error when not signed in), "initial" = entry probe.
        private async Task RefreshLiveIbStatusAsync(LiveIbCheck reason)
        {
            // The entry probe skips the busy guard so it always runs on entry. Without this, a
            // check left over from before navigation could block it and leave the panel with no
            // status.
            if (_liveIbCheckBusy && reason != LiveIbCheck.Initial)
            {
                return; // overlapping an in-flight check — next tick tries again
            }
            var auth = AuthState.Instance;
            if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                if (reason == LiveIbCheck.Manual)
                {
                    ShowLiveIbError(LiveIbTexts.NotSignedIn);
                }
                return;
            }

            int generation = _liveIbGeneration;
            _liveIbCheckBusy = true;
            if (reason == LiveIbCheck.Manual)
            {
                Step1_LiveIbCheckAgainBtn.IsEnabled = false;
                Step1_LiveIbCheckAgainBtn.Content = LiveIbTexts.Checking;
            }
            try
            {
                LiveIbRequestResult result;
                using (var api = new LiveIbApi())
                {
                    result = await api.GetStatusAsync(auth.AccessToken!, LiveIbProductSlug());
                }
                if (generation != _liveIbGeneration || !IsLiveIbStepActive()) return; // stale (nav away / re-entry)

                string? errorText = LiveIbLogic.ErrorText(result.Kind);
                if (errorText != null)
                {
                    // On the entry probe an Unauthorized result is silent, because the sign-in
                    // link was already set from the local auth state. Mid-wait, though, polling
                    // would keep failing, so it is stopped.
                    if (result.Kind == LiveIbResultKind.Unauthorized && reason != LiveIbCheck.Initial)
                    {
                        // Session expired mid-wait → the poll never helps; offer sign-in instead.
                        StopLiveIbPoll();
                        Step1_LiveIbSignInLink.Visibility = Visibility.Visible;
                        ShowLiveIbError(errorText);
                    }
                    else if (reason == LiveIbCheck.Manual)
                    {
                        ShowLiveIbError(errorText);
                    }
                    // light-tick network blip → quietly await the next tick
                    return;
                }

                if (reason == LiveIbCheck.Manual)
                {
                    Step1_Error.Visibility = Visibility.Collapsed; // clear the error banner
                }
                // During polling, a None result means nothing new yet, so the Waiting panel stays
                // as it is. Only the entry probe moves the panel to Input for None.
                if (result.Kind == LiveIbResultKind.None && reason != LiveIbCheck.Initial)
                {
                    return; // only the entry probe shows the "no request" state
                }
                ApplyLiveIbResult(result);
            }
            finally
            {
                // Only the check that still owns the current generation clears the busy flag. A
                // stale check finishing late must not clear it while a newer check is running, and
                // StopLiveIbPoll has already reset the flag for the new generation.
                if (generation == _liveIbGeneration)
                {
                    _liveIbCheckBusy = false;
                }
                // The Check-again button is reset on every exit path, including stale and error
                // returns, so it cannot stay stuck showing "Checking…".
                Step1_LiveIbCheckAgainBtn.IsEnabled = true;
                Step1_LiveIbCheckAgainBtn.Content = LiveIbTexts.CheckAgain;
            }
        }

        private void StartLiveIbPoll()
        {
            if (_liveIbPollTimer != null)
            {
                return;
            }
            _liveIbPollStartedUtc = DateTime.UtcNow;
            _liveIbPollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5),
            };
            _liveIbPollTimer.Tick += LiveIbPollTimer_Tick;
            _liveIbPollTimer.Start();
        }

        private void StopLiveIbPoll()
        {
            StopLiveIbTimer();
            // Bumping the generation is what cancels work already in flight. A status check that
            // started before this call will compare its captured generation after the await and
            // return without applying anything.
            _liveIbGeneration++;          // in-flight results become stale, never apply
            _liveIbCheckBusy = false;
        }

        private void StopLiveIbTimer()
        {
            if (_liveIbPollTimer == null)
            {
                return;
            }
            _liveIbPollTimer.Stop();
            _liveIbPollTimer.Tick -= LiveIbPollTimer_Tick;
            _liveIbPollTimer = null;
        }

        private async void LiveIbPollTimer_Tick(object? sender, EventArgs e)
        {
            if (!IsLiveIbStepActive() || _liveIbState != LiveIbUiState.Waiting)
            {
                // This tick can belong to a flow that has already ended, for example after leaving
                // the key-entry step or moving out of Waiting. Stopping here also bumps the
                // generation, so no check started earlier is applied.
                StopLiveIbPoll();  // defensive: stray tick after a state change
                return;
            }
            TimeSpan elapsed = DateTime.UtcNow - _liveIbPollStartedUtc;
            if (elapsed > TimeSpan.FromMinutes(10))
            {
                // Only the timer is stopped here, not the generation, so a check already in flight
                // can still apply an approval or rejection. The capped flag keeps
                // ApplyLiveIbResult from restarting the poll on a later Waiting result.
                StopLiveIbTimer();
                _liveIbPollCapped = true;
                Step1_LiveIbStatusText.Text = LiveIbTexts.LongWaitText;
                return;
            }
            // Polling backs off from 5 to 15 seconds after two minutes and stops after ten. That
            // is roughly 24 requests in the first two minutes and about 32 more before the cap.
            if (elapsed > TimeSpan.FromMinutes(2) && _liveIbPollTimer != null)
            {
                _liveIbPollTimer.Interval = TimeSpan.FromSeconds(15);
            }
            await RefreshLiveIbStatusAsync(LiveIbCheck.Auto);
        }

        private void Step1_LiveIbCheckAgain_Click(object sender, RoutedEventArgs e)
        {
            _ = RefreshLiveIbStatusAsync(LiveIbCheck.Manual);
        }
    }
}
