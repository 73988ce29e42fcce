/*
 * Builds the install wizard's whole widget tree in code. InitializeComponent calls one layout
 * method per step. Each method creates its controls, stores the ones other code needs in the
 * internal fields, wires their click, selection and check events to handlers, and returns the
 * step's root panel. Every step panel except the entry choice starts collapsed, and they all sit
 * in one vertical stack inside StepsScroll; the completion screen sits in a separate Step4Scroll
 * in the same grid cell, so moving between steps means changing Visibility rather than swapping
 * content. The static helpers at the end give texts, errors, buttons, cards, combos, stacks and
 * rows their shared margins and styling, and the fields hold no controls until InitializeComponent
 * has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        /// <summary>
        /// StepsScroll scrolls the stacked step panels. BackToDashboardBtn is the first child of
        /// that stack, so it sits above whichever step is visible.
        /// </summary>
        internal ScrollViewer StepsScroll;
        internal Button BackToDashboardBtn;

        /// <summary>
        /// Step 0 fields. Step0_EntryChoice is the only step panel created without
        /// Visibility.Collapsed, so it is the step on screen when the page first appears.
        /// </summary>
        internal StackPanel Step0_EntryChoice;
        internal TextBlock Step0_Title;
        internal Border Step0_FullCard;
        internal Border Step0_DemoCard;
        internal TextBlock Step0_Error;

        /// <summary>
        /// Platform step. Its two choices are Borders, not Buttons, so they react to
        /// MouseLeftButtonUp instead of Click.
        /// </summary>
        internal StackPanel StepP_PlatformChoice;
        internal Border StepP_Mt5Card;
        internal Border StepP_Mt4Card;

        /// <summary>
        /// MetaTrader 4 notice step. Its two action buttons are kept as fields; its Back button is
        /// a local inside LayoutMt4ComingSoon.
        /// </summary>
        internal StackPanel StepM_Mt4ComingSoon;
        internal Button StepM_NotifyBtn;
        internal Button StepM_ContinueMt5Btn;

        /// <summary>
        /// Demo step: two clickable cards and an error line that starts collapsed and empty.
        /// </summary>
        internal StackPanel StepD_DemoChoice;
        internal Border StepD_LiveCard;
        internal Border StepD_TesterCard;
        internal TextBlock StepD_Error;

        /// <summary>
        /// Step 1 has the most fields because its root panel holds several alternative sub-panels
        /// whose visibility is set independently: path selector, demo, live IB, full license, buy
        /// state and tester.
        /// </summary>
        internal StackPanel Step1_LicenseEntry;
        internal TextBlock Step1_Title;
        internal TextBlock Step1_Subtitle;
        internal Grid Step1_PathSelector;
        internal Border Step1_PathLicenseCard;
        internal Border Step1_PathLiveIbCard;
        internal StackPanel Step1_DemoPanel;
        internal StackPanel Step1_DemoIbPanel;
        internal TextBox BrokerAccountBox;
        internal Button Step1_DemoIbSignInLink;
        internal StackPanel Step1_DemoBotsSection;
        internal StackPanel Step1_DemoBotSelectPanel;
        internal Border Step1_DemoKeysInfo;
        internal TextBlock Step1_DemoAccessId;
        internal TextBlock Step1_DemoAccessKey;
        internal TextBlock Step1_DemoExpires;
        internal StackPanel Step1_LiveIbPanel;
        internal Border Step1_LiveIbStatusPanel;
        internal TextBlock Step1_LiveIbStatusTitle;
        internal TextBlock Step1_LiveIbStatusText;
        internal Button Step1_LiveIbCheckAgainBtn;
        internal StackPanel Step1_LiveIbRejectedActions;
        internal StackPanel Step1_LiveIbInputSection;
        internal TextBox LiveIbAccountBox;
        internal Button Step1_LiveIbSignInLink;
        internal StackPanel Step1_LiveIbExits;
        internal StackPanel Step1_FullPanel;
        internal Border Step1_LicenseDetectedBanner;
        internal TextBlock Step1_LicenseLoadingText;
        internal StackPanel Step1_LicenseComboPanel;
        internal ComboBox Step1_LicenseCombo;
        internal Border Step1_LicenseDetailsCard;
        internal Border Step1_LicBadge;
        internal TextBlock Step1_LicBadgeText;
        internal TextBlock Step1_LicTierText;
        internal TextBlock Step1_LicDetailSlots;
        internal TextBlock Step1_LicDetailAvailable;
        internal TextBlock Step1_LicDetailExpires;
        internal StackPanel Step1_BotsSection;
        internal StackPanel Step1_BotSelectPanel;
        internal TextBlock Step1_LicenseFetchHint;
        internal Button Step1_ManualKeysToggle;
        internal StackPanel Step1_ManualKeysSection;
        internal TextBox AccessIdBox;
        internal TextBox AccessKeyBox;
        internal Button Step1_BackToPackagesLink;
        internal StackPanel Step1_BuyEmptyState;
        internal Border Step1_OfferBanner;
        internal TextBlock Step1_OfferBannerText;
        internal TextBlock Step1_BuyHeadline;
        internal TextBlock Step1_PackagesLoading;
        internal WrapPanel Step1_PackagesPanel;
        internal StackPanel Step1_PackagesLoadFailed;
        internal Border Step1_BuyWaitingPanel;
        internal TextBlock Step1_BuyWaitingText;
        internal Button Step1_BuyCheckNowBtn;
        internal TextBlock Step1_BuyOtherAccountHint;
        internal Border Step1_BuyAltLiveIb;
        internal Button Step1_TryDemoLink;
        internal Button Step1_SignInLink;
        internal StackPanel Step1_TesterPanel;
        internal TextBlock Step1_Error;
        internal Button Step1_NextBtn;

        /// <summary>
        /// Install type choice. This step, Step1C, Step2 and Step3 each have their own plan strip
        /// and chip panel; they are never shared.
        /// </summary>
        internal StackPanel Step1B_InstallTypeChoice;
        internal Border Step1B_PlanStrip;
        internal WrapPanel Step1B_PlanChips;
        internal Border Step1B_PortableCard;
        internal Border Step1B_ClassicCard;

        /// <summary>
        /// Portable configuration fields, grouped roughly in the order the controls appear in
        /// Step1C_PortableConfig.
        /// </summary>
        internal StackPanel Step1C_PortableConfig;
        internal Border Step1C_PlanStrip;
        internal WrapPanel Step1C_PlanChips;
        internal StackPanel Step1C_BaseSection;
        internal ComboBox Step1C_BaseCombo;
        internal Button Step1C_CreateBaseBtn;
        internal TextBlock Step1C_BaseHint;
        internal Border Step1C_CreateBaseCard;
        internal ComboBox Step1C_ServerCombo;
        internal TextBox Step1C_BrokerLoginBox;
        internal TextBlock Step1C_DemoAccountHint;
        internal PasswordBox Step1C_PasswordBox;
        internal ComboBox Step1C_CloudSetCombo;
        internal ComboBox Step1C_DepthCombo;
        internal RadioButton Step1C_MmAutoRadio;
        internal RadioButton Step1C_MmOwnRadio;
        internal ComboBox Step1C_MmCombo;
        internal TextBlock Step1C_LotLabel;
        internal TextBox Step1C_LotBox;
        internal TextBlock Step1C_RiskLabel;
        internal TextBox Step1C_RiskBox;
        internal TextBlock Step1C_MmHint;
        internal StackPanel Step1C_SymbolsPanel;
        internal TextBox Step1C_SuffixBox;
        internal TextBlock Step1C_BotCountNote;
        internal CheckBox Step1C_FortressCheck;
        internal StackPanel Step1C_IndicatorsPanel;
        internal TextBlock Step1C_ExtraBotsLabel;
        internal StackPanel Step1C_ExtraBotsPanel;
        internal StackPanel Step1C_AdminSection;
        internal TextBlock Step1C_BrokerLoadError;
        internal ComboBox Step1C_BrokerCompanyCombo;
        internal ComboBox Step1C_BrokerServerCombo;
        internal ComboBox Step1C_AccountTypeCombo;
        internal CheckBox Step1C_ScreenshotsEnable;
        internal ComboBox Step1C_ScreenshotsMode;
        internal TextBlock Step1C_Error;
        internal Button Step1C_NextBtn;

        /// <summary>
        /// Terminal selection fields. TerminalListPanel has no Step2_ prefix but belongs to this
        /// step's panel.
        /// </summary>
        internal StackPanel Step2_TerminalSelection;
        internal TextBlock Step2_Subtitle;
        internal Border Step2_PlanStrip;
        internal WrapPanel Step2_PlanChips;
        internal Border Step2_NoTerminals;
        internal TextBlock Step2_NoTerminalsHint;
        internal Button Step2_DownloadMt5Btn;
        internal Button Step2_RescanBtn;
        internal TextBlock Step2_AutoScanHint;
        internal StackPanel TerminalListPanel;
        internal Border Step2_CompanionPanel;
        internal CheckBox Step2_CompanionCheck;
        internal TextBlock Step2_CompanionHint;
        internal StackPanel Step2_SelectActions;
        internal TextBlock Step2_Error;
        internal Button Step2_NextBtn;

        /// <summary>
        /// Progress step fields. Two rows of text under the bar (speed and ETA) are separate
        /// TextBlocks, so each can be updated alone.
        /// </summary>
        internal StackPanel Step3_Progress;
        internal Border Step3_PlanStrip;
        internal WrapPanel Step3_PlanChips;
        internal Border Step3_LicenseInfo;
        internal TextBlock Step3_LicenseId;
        internal TextBlock Step3_StatusText;
        internal ProgressBar Step3_ProgressBar;
        internal TextBlock Step3_PercentText;
        internal TextBlock Step3_SpeedText;
        internal TextBlock Step3_EtaText;
        internal Button Step3_CancelBtn;
        internal TextBlock Step3_Error;
        internal Border Step3_FileLocked;
        internal Button Step3_CloseMt5Btn;
        internal Button Step3_RetryBtn;

        /// <summary>
        /// Step4Scroll is separate from StepsScroll and shares the root grid's single cell with it.
        /// The completion screen is not part of the step stack.
        /// </summary>
        internal ScrollViewer Step4Scroll;
        internal StackPanel Step4_Complete;
        internal TextBlock Step4_VersionText;
        internal Border Step4_IndicatorHintPanel;
        internal TextBlock Step4_IndicatorHintText;
        internal StackPanel Step4_DocsPanel;
        internal StackPanel Step4_DocsList;
        internal StackPanel Step4_PortableInfo;
        internal TextBlock Step4_PortableAccount;
        internal TextBlock Step4_PortableServer;
        internal TextBlock Step4_FortressNote;
        internal StackPanel Step4_TerminalsPanel;
        internal StackPanel Step4_TerminalsList;
        internal StackPanel Step4_TesterActions;
        internal TextBlock Step4_AiStepMark;
        internal StackPanel Step4_AiActionRow;
        internal Button Step4_AiDownloadBtn;
        internal StackPanel Step4_AiProgressPanel;
        internal ProgressBar Step4_AiProgressBar;
        internal TextBlock Step4_AiProgressText;
        internal TextBlock Step4_AiDoneText;
        internal TextBlock Step4_AiErrorText;
        internal CheckBox Step4_AiAutoCheck;
        internal TextBlock Step4_TesterHowToText;

        /// <summary>
        /// Builds the tree by hand and assigns it to Content. Each Layout call both returns a panel
        /// and fills the fields it owns, so every field is set before the method ends. The order of
        /// the AddAll arguments is the top-to-bottom order on screen. The root Grid has no row or
        /// column definitions, so both scroll viewers overlap in one cell, and Step4Scroll, added
        /// last, draws on top when visible; it starts collapsed so the steps show first.
        /// </summary>
        private void InitializeComponent()
        {
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;

            BackToDashboardBtn = LayoutButton("← Dashboard");
            BackToDashboardBtn.Click += BackToDashboard_Click;

            var steps = new StackPanel { Margin = new Thickness(24) };
            AddAll(steps,
                BackToDashboardBtn,
                LayoutEntryChoice(),
                LayoutPlatformChoice(),
                LayoutMt4ComingSoon(),
                LayoutDemoChoice(),
                LayoutLicenseStep(),
                LayoutInstallTypeChoice(),
                LayoutPortableConfig(),
                LayoutTerminalSelection(),
                LayoutProgress());
            StepsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = steps
            };

            Step4Scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = LayoutComplete(),
                Visibility = Visibility.Collapsed
            };

            var root = new Grid();
            root.Children.Add(StepsScroll);
            root.Children.Add(Step4Scroll);
            Content = root;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 0 - ENTRY CHOICE / PLATFORM / DEMO CHOICE
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutEntryChoice()
        {
            // LayoutText's second argument is the font size. Step headings use 22, and body text
            // gets the default of 13.
            Step0_Title = LayoutText("How would you like to start?", 22);
            // Cards made with clickable: true get a hand cursor. They are wired through
            // MouseLeftButtonUp, since Border has no Click event.
            Step0_FullCard = LayoutCard(LayoutText("Install robots"), clickable: true);
            Step0_FullCard.MouseLeftButtonUp += EntryFull_Click;
            Step0_DemoCard = LayoutCard(LayoutText("Try on a demo account first"), clickable: true);
            Step0_DemoCard.MouseLeftButtonUp += EntryDemo_Click;
            // Error lines from LayoutError start collapsed and without text, so they take no space
            // until they are filled and shown.
            Step0_Error = LayoutError();

            // No Visibility is set here, unlike every later step panel, so this is the visible
            // step at start-up.
            Step0_EntryChoice = new StackPanel();
            AddAll(Step0_EntryChoice, Step0_Title, Step0_FullCard, Step0_DemoCard, Step0_Error);
            return Step0_EntryChoice;
        }

        private StackPanel LayoutPlatformChoice()
        {
            // Same card pattern as the entry step. The heading below is created inline because
            // nothing else needs a reference to it.
            StepP_Mt5Card = LayoutCard(LayoutText("MetaTrader 5"), clickable: true);
            StepP_Mt5Card.MouseLeftButtonUp += PlatformMt5_Click;
            StepP_Mt4Card = LayoutCard(LayoutText("MetaTrader 4"), clickable: true);
            StepP_Mt4Card.MouseLeftButtonUp += PlatformMt4_Click;
            // The Back button stays a local. Only its Click subscription refers to it, so no field
            // is kept.
            var back = LayoutButton("Back");
            back.Click += StepP_Back_Click;

            // Starts collapsed like every step after the entry choice.
            StepP_PlatformChoice = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(StepP_PlatformChoice,
                LayoutText("Which platform do you use?", 22),
                StepP_Mt5Card,
                StepP_Mt4Card,
                LayoutRow(back));
            return StepP_PlatformChoice;
        }

        private StackPanel LayoutMt4ComingSoon()
        {
            // The two action buttons share one horizontal row; the Back button gets a row of its
            // own below them.
            StepM_NotifyBtn = LayoutButton("Notify me");
            StepM_NotifyBtn.Click += StepM_Notify_Click;
            StepM_ContinueMt5Btn = LayoutButton("Continue with MetaTrader 5");
            StepM_ContinueMt5Btn.Click += StepM_ContinueMt5_Click;
            var back = LayoutButton("Back");
            back.Click += StepM_Back_Click;

            // Starts collapsed; heading, action row and Back row are stacked in that order.
            StepM_Mt4ComingSoon = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(StepM_Mt4ComingSoon,
                LayoutText("MetaTrader 4 support is coming soon", 22),
                LayoutRow(StepM_NotifyBtn, StepM_ContinueMt5Btn),
                LayoutRow(back));
            return StepM_Mt4ComingSoon;
        }

        private StackPanel LayoutDemoChoice()
        {
            // The card stored as StepD_LiveCard is labelled "Demo account"; mouse-up on it runs
            // DemoLive_Click, and on the other card DemoTester_Click.
            StepD_LiveCard = LayoutCard(LayoutText("Demo account"), clickable: true);
            StepD_LiveCard.MouseLeftButtonUp += DemoLive_Click;
            StepD_TesterCard = LayoutCard(LayoutText("Strategy tester"), clickable: true);
            StepD_TesterCard.MouseLeftButtonUp += DemoTester_Click;
            // StepD_Error is added between the cards and the Back row, so a message appears under
            // the choices and above Back.
            StepD_Error = LayoutError();
            var back = LayoutButton("Back");
            back.Click += StepD_Back_Click;

            StepD_DemoChoice = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(StepD_DemoChoice,
                LayoutText("How would you like to test?", 22),
                StepD_LiveCard,
                StepD_TesterCard,
                StepD_Error,
                LayoutRow(back));
            return StepD_DemoChoice;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 1 - LICENSE
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutLicenseStep()
        {
            // Step1_Title and Step1_Subtitle are fields, unlike the inline headings of earlier
            // steps, so their text can be changed after layout.
            Step1_Title = LayoutText("License", 22);
            Step1_Subtitle = LayoutText("");

            // The two path cards share a two-column grid. The left card has a right margin of 6
            // and the right card a left margin of 6, which gives a 12-unit gap, the same as the
            // cards' bottom margin.
            Step1_PathLicenseCard = LayoutCard(LayoutText("I have a license"), clickable: true);
            Step1_PathLicenseCard.Margin = new Thickness(0, 0, 6, 12);
            Step1_PathLicenseCard.MouseLeftButtonUp += PathLicense_Click;
            Step1_PathLiveIbCard = LayoutCard(LayoutText("Live IB account"), clickable: true);
            Step1_PathLiveIbCard.Margin = new Thickness(6, 0, 0, 12);
            Step1_PathLiveIbCard.MouseLeftButtonUp += PathLiveIb_Click;
            // Only the second card sets a column; the first stays in column 0 by default. Without
            // this call both cards would overlap in column 0.
            Grid.SetColumn(Step1_PathLiveIbCard, 1);

            Step1_PathSelector = new Grid();
            // Two ColumnDefinitions with the default star width split the grid evenly, so the two
            // cards are always the same width.
            Step1_PathSelector.ColumnDefinitions.Add(new ColumnDefinition());
            Step1_PathSelector.ColumnDefinitions.Add(new ColumnDefinition());
            Step1_PathSelector.Children.Add(Step1_PathLicenseCard);
            Step1_PathSelector.Children.Add(Step1_PathLiveIbCard);

            // Step1_TesterPanel starts collapsed and with no children.
            Step1_TesterPanel = new StackPanel { Visibility = Visibility.Collapsed };
            Step1_Error = LayoutError();

            var back = LayoutButton("Back");
            back.Click += Step1_Back_Click;
            Step1_NextBtn = LayoutButton("Next");
            Step1_NextBtn.Click += Step1_Next_Click;

            // The sub-panels are added in a fixed order. Which ones are visible decides what this
            // step shows, and the Back/Next row is always the last child.
            Step1_LicenseEntry = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step1_LicenseEntry,
                Step1_Title,
                Step1_Subtitle,
                Step1_PathSelector,
                LayoutDemoPanel(),
                LayoutLiveIbPanel(),
                LayoutFullPanel(),
                LayoutBuyEmptyState(),
                Step1_TesterPanel,
                Step1_Error,
                LayoutRow(back, Step1_NextBtn));
            return Step1_LicenseEntry;
        }

        private StackPanel LayoutDemoPanel()
        {
            // The guide card has a transparent background from LayoutCard, so a click anywhere
            // inside it reaches OpenDemoTestGuide_Click.
            var guideCard = LayoutCard(LayoutText("How to create a free demo account"), clickable: true);
            guideCard.MouseLeftButtonUp += OpenDemoTestGuide_Click;

            // Input boxes use the same 8-unit bottom margin as LayoutText, so labels and fields
            // keep even spacing.
            BrokerAccountBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            var openBroker = LayoutButton("Get a free login");
            openBroker.Click += OpenDemoBroker_Click;
            // Step1_DemoIbSignInLink, Step1_LiveIbSignInLink and Step1_SignInLink all subscribe
            // Step1_SignIn_Click.
            Step1_DemoIbSignInLink = LayoutButton("I signed in");
            Step1_DemoIbSignInLink.Click += Step1_SignIn_Click;

            // The Robots heading sits inside Step1_DemoBotsSection next to the selection panel, so
            // hiding the section also hides its heading.
            Step1_DemoBotSelectPanel = new StackPanel();
            Step1_DemoBotsSection = new StackPanel();
            AddAll(Step1_DemoBotsSection, LayoutText("Robots"), Step1_DemoBotSelectPanel);

            // Three text lines inside one card. Each is a field, so each line's text can be set
            // separately.
            Step1_DemoAccessId = LayoutText("");
            Step1_DemoAccessKey = LayoutText("");
            Step1_DemoExpires = LayoutText("");
            Step1_DemoKeysInfo = LayoutCard(LayoutStack(Step1_DemoAccessId, Step1_DemoAccessKey, Step1_DemoExpires));

            // PrepareStep1 shows Step1_DemoIbPanel for the demo leaves and keeps Step1_DemoPanel
            // hidden, so the two are siblings and the robots section and keys card sit in the
            // demo IB panel, each toggled by code.
            Step1_DemoIbPanel = new StackPanel();
            AddAll(Step1_DemoIbPanel,
                guideCard,
                LayoutText("Broker account"),
                BrokerAccountBox,
                LayoutRow(openBroker, Step1_DemoIbSignInLink),
                Step1_DemoBotsSection,
                Step1_DemoKeysInfo);
            Step1_DemoPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // Both panels are wrapped in a plain vertical stack, and that wrapper is what
            // Step1_LicenseEntry receives. The wrapper has no field and no visibility setting of
            // its own.
            return LayoutStack(Step1_DemoPanel, Step1_DemoIbPanel);
        }

        private StackPanel LayoutLiveIbPanel()
        {
            // Same transparent clickable card as the demo guide, but wired to
            // OpenFreeIbGuide_Click.
            var guideCard = LayoutCard(LayoutText("How the Live IB path works"), clickable: true);
            guideCard.MouseLeftButtonUp += OpenFreeIbGuide_Click;

            // Status title, button labels and the partner and support captions come from
            // Services.LiveIbTexts, so those strings are edited there.
            Step1_LiveIbStatusTitle = LayoutText(Services.LiveIbTexts.WaitingTitle, 16);
            Step1_LiveIbStatusText = LayoutText("");
            Step1_LiveIbCheckAgainBtn = LayoutButton(Services.LiveIbTexts.CheckAgain);
            Step1_LiveIbCheckAgainBtn.Click += Step1_LiveIbCheckAgain_Click;

            // This partner button and the one in the input section are separate instances because
            // a WPF element can have only one parent; both subscribe OpenLiveIbPartner_Click.
            var rejectedPartner = LayoutButton(Services.LiveIbTexts.OpenPartnerLink);
            rejectedPartner.Click += OpenLiveIbPartner_Click;
            // Likewise, this support button and the one in Step1_LiveIbExits are separate
            // instances that share Step1_LiveIbSupport_Click.
            var rejectedSupport = LayoutButton(Services.LiveIbTexts.ContactSupport);
            rejectedSupport.Click += Step1_LiveIbSupport_Click;
            // Stored as a field, so its visibility can be set as one unit, apart from the status
            // text and the check button.
            Step1_LiveIbRejectedActions = LayoutRow(rejectedPartner, rejectedSupport);

            // The status card stacks title, text, the check-again button and the rejected-actions
            // row, in that order.
            Step1_LiveIbStatusPanel = LayoutCard(LayoutStack(
                Step1_LiveIbStatusTitle,
                Step1_LiveIbStatusText,
                Step1_LiveIbCheckAgainBtn,
                Step1_LiveIbRejectedActions));

            var inputPartner = LayoutButton(Services.LiveIbTexts.OpenPartnerLink);
            inputPartner.Click += OpenLiveIbPartner_Click;
            LiveIbAccountBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            // Step1_LiveIbSignInLink is added to Step1_LiveIbPanel directly, not to
            // Step1_LiveIbInputSection, so hiding the input section leaves this button on screen.
            Step1_LiveIbSignInLink = LayoutButton("I signed in");
            Step1_LiveIbSignInLink.Click += Step1_SignIn_Click;
            Step1_LiveIbInputSection = LayoutStack(
                inputPartner,
                LayoutText("Account"),
                LiveIbAccountBox);

            var exitSupport = LayoutButton(Services.LiveIbTexts.ContactSupport);
            exitSupport.Click += Step1_LiveIbSupport_Click;
            // "Use license keys instead" runs Step1_LiveIbUseKeys_Click, a handler that no other
            // button here uses.
            var useKeys = LayoutButton("Use license keys instead");
            useKeys.Click += Step1_LiveIbUseKeys_Click;
            Step1_LiveIbExits = LayoutRow(exitSupport, useKeys);

            // Starts collapsed, unlike Step1_DemoIbPanel, which starts visible inside its
            // collapsed parent.
            Step1_LiveIbPanel = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step1_LiveIbPanel,
                guideCard,
                Step1_LiveIbStatusPanel,
                Step1_LiveIbInputSection,
                Step1_LiveIbSignInLink,
                Step1_LiveIbExits);
            return Step1_LiveIbPanel;
        }

        private StackPanel LayoutFullPanel()
        {
            Step1_LicenseLoadingText = LayoutText("Loading your licenses...");
            // The banner and the loading text are separate, because the banner is collapsed while
            // the licenses load.
            Step1_LicenseDetectedBanner = LayoutCard(LayoutText("✓ License detected"));

            // SelectionChanged is subscribed while the combo is still empty, so building it raises
            // no event.
            Step1_LicenseCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1_LicenseCombo.SelectionChanged += Step1_LicenseCombo_SelectionChanged;

            // The badge is a rounded Border around Step1_LicBadgeText. Padding of 8 by 2 and left
            // alignment make it hug its text instead of stretching across the card. No background
            // or border brush is set here.
            Step1_LicBadgeText = new TextBlock();
            Step1_LicBadge = new Border
            {
                Child = Step1_LicBadgeText,
                Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The tier line uses font size 16; the three detail lines use the default 13.
            Step1_LicTierText = LayoutText("", 16);
            Step1_LicDetailSlots = LayoutText("");
            Step1_LicDetailAvailable = LayoutText("");
            Step1_LicDetailExpires = LayoutText("");
            Step1_LicenseDetailsCard = LayoutCard(LayoutStack(
                Step1_LicBadge,
                Step1_LicTierText,
                Step1_LicDetailSlots,
                Step1_LicDetailAvailable,
                Step1_LicDetailExpires));

            // The combo and the details card share one stack, so a single Visibility change covers
            // both.
            Step1_LicenseComboPanel = LayoutStack(Step1_LicenseCombo, Step1_LicenseDetailsCard);

            // Step1_BotSelectPanel starts empty, with its Robots heading held in the same section.
            Step1_BotSelectPanel = new StackPanel();
            Step1_BotsSection = LayoutStack(LayoutText("Robots"), Step1_BotSelectPanel);

            // The fetch hint, the manual-keys toggle and the collapsed keys section follow the
            // robots section in that order.
            Step1_LicenseFetchHint = LayoutText("");
            Step1_ManualKeysToggle = LayoutButton("Enter keys manually");
            Step1_ManualKeysToggle.Click += Step1_ManualKeysToggle_Click;

            AccessIdBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            AccessKeyBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            // This "Back to packages" runs Step1_BackToPackagesFromKeys_Click. The button of the
            // same label in the buy waiting panel runs Step1_BackToPackages_Click.
            Step1_BackToPackagesLink = LayoutButton("Back to packages");
            Step1_BackToPackagesLink.Click += Step1_BackToPackagesFromKeys_Click;
            Step1_ManualKeysSection = LayoutStack(
                LayoutText("Access ID"),
                AccessIdBox,
                LayoutText("Access key"),
                AccessKeyBox,
                Step1_BackToPackagesLink);
            // Collapsed at start, so the access ID and key boxes stay hidden until the section is
            // made visible.
            Step1_ManualKeysSection.Visibility = Visibility.Collapsed;

            // The full-license panel starts hidden. The buy empty state is its sibling, not its
            // child: the two are shown as alternatives.
            Step1_FullPanel = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step1_FullPanel,
                Step1_LicenseDetectedBanner,
                Step1_LicenseLoadingText,
                Step1_LicenseComboPanel,
                Step1_BotsSection,
                Step1_LicenseFetchHint,
                Step1_ManualKeysToggle,
                Step1_ManualKeysSection);
            return Step1_FullPanel;
        }

        private StackPanel LayoutBuyEmptyState()
        {
            // Both the banner's text block and the banner card are fields, so the text and the
            // card's visibility can be set apart.
            Step1_OfferBannerText = LayoutText("");
            Step1_OfferBanner = LayoutCard(Step1_OfferBannerText);
            Step1_BuyHeadline = LayoutText("", 16);
            // At start the loading text shows, the packages panel is empty, and the failure and
            // waiting blocks are collapsed.
            Step1_PackagesLoading = LayoutText("Loading packages...");
            // A WrapPanel lets package tiles flow onto new lines when the page is narrow.
            Step1_PackagesPanel = new WrapPanel();

            var viewWeb = LayoutButton("View packages on the web");
            viewWeb.Click += Step1_ViewPackagesWeb_Click;
            // The failure message and its web button are one stack, so they are shown or hidden
            // together.
            Step1_PackagesLoadFailed = LayoutStack(LayoutText("Couldn't load packages"), viewWeb);
            Step1_PackagesLoadFailed.Visibility = Visibility.Collapsed;

            Step1_BuyWaitingText = LayoutText("");
            Step1_BuyCheckNowBtn = LayoutButton("Check now");
            Step1_BuyCheckNowBtn.Click += Step1_BuyCheckNow_Click;
            var backToPackages = LayoutButton("Back to packages");
            backToPackages.Click += Step1_BackToPackages_Click;
            // The waiting card holds its status text above a row with "Check now" and a separate
            // "Back to packages" button.
            Step1_BuyWaitingPanel = LayoutCard(LayoutStack(
                Step1_BuyWaitingText,
                LayoutRow(Step1_BuyCheckNowBtn, backToPackages)));
            // Collapsed at start, like the failure block.
            Step1_BuyWaitingPanel.Visibility = Visibility.Collapsed;

            Step1_BuyOtherAccountHint = LayoutText("");
            // This card runs PathLiveIb_Click, the same handler as Step1_PathLiveIbCard, so both
            // lead into the same handler.
            Step1_BuyAltLiveIb = LayoutCard(LayoutText("Use a Live IB account instead"), clickable: true);
            Step1_BuyAltLiveIb.MouseLeftButtonUp += PathLiveIb_Click;

            var manualKeys = LayoutButton("I have keys");
            manualKeys.Click += Step1_ManualKeys_Click;
            Step1_TryDemoLink = LayoutButton("Try a demo first");
            Step1_TryDemoLink.Click += Step1_TryDemo_Click;
            Step1_SignInLink = LayoutButton("Sign in");
            Step1_SignInLink.Click += Step1_SignIn_Click;

            // No Visibility is set, so inside the collapsed Step1_LicenseEntry this buy state
            // starts visible, next to the collapsed Step1_FullPanel.
            Step1_BuyEmptyState = new StackPanel();
            AddAll(Step1_BuyEmptyState,
                Step1_OfferBanner,
                Step1_BuyHeadline,
                Step1_PackagesLoading,
                Step1_PackagesPanel,
                Step1_PackagesLoadFailed,
                Step1_BuyWaitingPanel,
                Step1_BuyOtherAccountHint,
                Step1_BuyAltLiveIb,
                LayoutRow(manualKeys, Step1_TryDemoLink, Step1_SignInLink));
            return Step1_BuyEmptyState;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 1B / 1C - INSTALL TYPE AND PORTABLE CONFIGURATION
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutInstallTypeChoice()
        {
            // Each step from 1B to 3 builds its own chip WrapPanel and strip card. An element can
            // sit in only one parent, so chips meant for several steps have to be placed into each
            // panel separately.
            Step1B_PlanChips = new WrapPanel();
            Step1B_PlanStrip = LayoutCard(Step1B_PlanChips);
            // Portable and classic cards are the two choices of this step, running
            // PortableChoice_Click and ClassicChoice_Click.
            Step1B_PortableCard = LayoutCard(LayoutText("Portable install"), clickable: true);
            Step1B_PortableCard.MouseLeftButtonUp += PortableChoice_Click;
            Step1B_ClassicCard = LayoutCard(LayoutText("Classic install"), clickable: true);
            Step1B_ClassicCard.MouseLeftButtonUp += ClassicChoice_Click;
            var back = LayoutButton("Back");
            back.Click += Step1B_Back_Click;

            // Starts collapsed. The plan strip is added first, above the heading.
            Step1B_InstallTypeChoice = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step1B_InstallTypeChoice,
                Step1B_PlanStrip,
                LayoutText("How would you like to install?", 22),
                Step1B_PortableCard,
                Step1B_ClassicCard,
                LayoutRow(back));
            return Step1B_InstallTypeChoice;
        }

        private StackPanel LayoutPortableConfig()
        {
            // Same plan strip pattern as Step1B, with its own chip panel.
            Step1C_PlanChips = new WrapPanel();
            Step1C_PlanStrip = LayoutCard(Step1C_PlanChips);

            // Step1C_BaseCombo_Changed runs on every selection change of the base picker.
            Step1C_BaseCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_BaseCombo.SelectionChanged += Step1C_BaseCombo_Changed;
            Step1C_CreateBaseBtn = LayoutButton("Create new");
            Step1C_CreateBaseBtn.Click += Step1C_CreateBase_Click;
            Step1C_BaseHint = LayoutText("");
            // Shown only while the person has no base of their own (PopulateBaseCombo).
            Step1C_CreateBaseCard = LayoutCard(LayoutText("You have no base of your own yet. Create one to use your broker's servers."));
            // The base picker, the create button, the hint and the card form one section, so the
            // whole base choice can be hidden as a unit.
            Step1C_BaseSection = LayoutStack(LayoutText("Base"), Step1C_BaseCombo, Step1C_CreateBaseBtn, Step1C_BaseHint, Step1C_CreateBaseCard);

            // Editable, because the portable install reads the server as typed text.
            Step1C_ServerCombo = new ComboBox { IsEditable = true, Margin = new Thickness(0, 0, 0, 8) };
            // Login and password boxes share the account card with the server field and the demo
            // hint.
            Step1C_BrokerLoginBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_DemoAccountHint = LayoutText("");
            Step1C_PasswordBox = new PasswordBox { Margin = new Thickness(0, 0, 0, 8) };
            // The server, login and password fields stay visible whatever base is chosen.
            var accountFields = LayoutCard(LayoutStack(
                LayoutText("Server"),
                Step1C_ServerCombo,
                LayoutText("Login"),
                Step1C_BrokerLoginBox,
                Step1C_DemoAccountHint,
                LayoutText("Password"),
                Step1C_PasswordBox));

            // The set and depth pickers start empty, and no selection handler is wired to them
            // here.
            Step1C_CloudSetCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_DepthCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };

            // Both radios share GroupName Step1C_MmSource, so checking one unchecks the other,
            // even though they sit in a LayoutRow. Neither starts checked.
            Step1C_MmAutoRadio = new RadioButton { Content = "Automatic", GroupName = "Step1C_MmSource", Margin = new Thickness(0, 0, 12, 8) };
            // Only Checked is wired. Switching source raises Checked on the radio that was just
            // chosen, which is enough to see the new choice.
            Step1C_MmAutoRadio.Checked += Step1C_MmSource_Changed;
            Step1C_MmOwnRadio = new RadioButton { Content = "My own", GroupName = "Step1C_MmSource", Margin = new Thickness(0, 0, 12, 8) };
            Step1C_MmOwnRadio.Checked += Step1C_MmSource_Changed;
            // Each item's Tag is a digit string read back in place of the label, so renaming a
            // label does not change the value read.
            Step1C_MmCombo = LayoutCombo(("FixedLot", "0"), ("FixedRisk", "1"), ("Margin %", "2"), ("Optimized", "3"));
            // Subscribed after LayoutCombo has added the items. Adding items without a selection
            // raises no SelectionChanged.
            Step1C_MmCombo.SelectionChanged += Step1C_MmCombo_Changed;
            // The lot and risk labels are fields like their boxes, so a label and its box can be
            // shown or hidden as a pair.
            Step1C_LotLabel = LayoutText("Lot");
            Step1C_LotBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_RiskLabel = LayoutText("Risk");
            Step1C_RiskBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_MmHint = LayoutText("");

            // Step1C_SymbolsPanel starts empty; the Select all and Deselect all row below it acts
            // on its contents through the two handlers.
            Step1C_SymbolsPanel = new StackPanel();
            var selectAll = LayoutButton("Select all");
            selectAll.Click += Step1C_SelectAllSymbols;
            var deselectAll = LayoutButton("Deselect all");
            deselectAll.Click += Step1C_DeselectAllSymbols;
            // The suffix box and the bot count note follow the symbol buttons.
            Step1C_SuffixBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            Step1C_BotCountNote = LayoutText("");

            // Checked and Unchecked both call Step1C_BotSelectionChanged, so every toggle is
            // reported, not only turning it on.
            Step1C_FortressCheck = new CheckBox { Content = "Fortress", Margin = new Thickness(0, 0, 0, 8) };
            Step1C_FortressCheck.Checked += Step1C_BotSelectionChanged;
            Step1C_FortressCheck.Unchecked += Step1C_BotSelectionChanged;
            // The indicators panel and the extra robots panel start empty; the extra robots label
            // is a field, so it can be hidden with its panel.
            Step1C_IndicatorsPanel = new StackPanel();
            Step1C_ExtraBotsLabel = LayoutText("Extra robots");
            Step1C_ExtraBotsPanel = new StackPanel();

            // The broker error line is the first item of the admin section, above the broker
            // pickers.
            Step1C_BrokerLoadError = LayoutError();
            Step1C_BrokerCompanyCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // Only the company combo has a handler here; the server, account type and screenshot
            // mode combos are not wired.
            Step1C_BrokerCompanyCombo.SelectionChanged += Step1C_BrokerCompanyCombo_Changed;
            Step1C_BrokerServerCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // The account type items carry Tags demo and real, plus an "(auto)" entry.
            Step1C_AccountTypeCombo = LayoutCombo(("(auto)", ""), ("Demo", "demo"), ("Real", "real"));
            // The screenshots checkbox has no handler here; its mode combo follows it in the same
            // section.
            Step1C_ScreenshotsEnable = new CheckBox { Content = "Screenshots", Margin = new Thickness(0, 0, 0, 8) };
            Step1C_ScreenshotsMode = LayoutCombo(("Mode 1", "1"), ("Mode 2", "2"));
            // The admin controls form one stack, so the whole block can be hidden with one
            // Visibility change.
            Step1C_AdminSection = LayoutStack(
                Step1C_BrokerLoadError,
                LayoutText("Broker"),
                Step1C_BrokerCompanyCombo,
                LayoutText("Server"),
                Step1C_BrokerServerCombo,
                LayoutText("Account type"),
                Step1C_AccountTypeCombo,
                Step1C_ScreenshotsEnable,
                Step1C_ScreenshotsMode);

            // Step1C_Error sits just above the Back/Next row.
            Step1C_Error = LayoutError();
            var back = LayoutButton("Back");
            back.Click += Step1C_Back_Click;
            Step1C_NextBtn = LayoutButton("Next");
            Step1C_NextBtn.Click += Step1C_Next_Click;

            // Children are listed top to bottom. The MM radio row comes before the MM combo and
            // the lot and risk pairs, and the admin section comes after the robot choices.
            Step1C_PortableConfig = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step1C_PortableConfig,
                Step1C_PlanStrip,
                Step1C_BaseSection,
                accountFields,
                LayoutText("Set"),
                Step1C_CloudSetCombo,
                LayoutText("Depth"),
                Step1C_DepthCombo,
                LayoutRow(Step1C_MmAutoRadio, Step1C_MmOwnRadio),
                Step1C_MmCombo,
                Step1C_LotLabel,
                Step1C_LotBox,
                Step1C_RiskLabel,
                Step1C_RiskBox,
                Step1C_MmHint,
                LayoutText("Symbols"),
                Step1C_SymbolsPanel,
                LayoutRow(selectAll, deselectAll),
                LayoutText("Symbol suffix"),
                Step1C_SuffixBox,
                Step1C_BotCountNote,
                Step1C_FortressCheck,
                Step1C_IndicatorsPanel,
                Step1C_ExtraBotsLabel,
                Step1C_ExtraBotsPanel,
                Step1C_AdminSection,
                Step1C_Error,
                LayoutRow(back, Step1C_NextBtn));
            return Step1C_PortableConfig;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 2 - TERMINAL SELECTION
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutTerminalSelection()
        {
            // The subtitle starts with no text and is a field, so it can be set per visit.
            Step2_Subtitle = LayoutText("");
            Step2_PlanChips = new WrapPanel();
            Step2_PlanStrip = LayoutCard(Step2_PlanChips);

            // The hint is a field inside the no-terminals card, so its text can change while the
            // buttons stay fixed.
            Step2_NoTerminalsHint = LayoutText("");
            Step2_DownloadMt5Btn = LayoutButton("Download MetaTrader 5");
            Step2_DownloadMt5Btn.Click += DownloadMt5_Click;
            Step2_RescanBtn = LayoutButton("Rescan");
            Step2_RescanBtn.Click += RescanTerminals_Click;
            // Collapsed at start; the download and rescan buttons share one row inside the card.
            Step2_NoTerminals = LayoutCard(LayoutStack(
                Step2_NoTerminalsHint,
                LayoutRow(Step2_DownloadMt5Btn, Step2_RescanBtn)));
            Step2_NoTerminals.Visibility = Visibility.Collapsed;

            // The auto-scan hint sits above the terminal list.
            Step2_AutoScanHint = LayoutText("");
            // TerminalListPanel starts empty.
            TerminalListPanel = new StackPanel();

            // The companion checkbox has no Content and no handler here; its hint is a separate
            // text line below it.
            Step2_CompanionCheck = new CheckBox { Margin = new Thickness(0, 0, 0, 8) };
            Step2_CompanionHint = LayoutText("");
            Step2_CompanionPanel = LayoutCard(LayoutStack(Step2_CompanionCheck, Step2_CompanionHint));

            // Select all and Deselect all run SelectAll_Click and DeselectAll_Click.
            var selectAll = LayoutButton("Select all");
            selectAll.Click += SelectAll_Click;
            var deselectAll = LayoutButton("Deselect all");
            deselectAll.Click += DeselectAll_Click;
            // The select row is kept as a field, so both buttons can be hidden together.
            Step2_SelectActions = LayoutRow(selectAll, deselectAll);

            Step2_Error = LayoutError();
            var back = LayoutButton("Back");
            back.Click += Step2_Back_Click;
            // This step's forward button is labelled Install, and Step2_Next_Click handles it.
            Step2_NextBtn = LayoutButton("Install");
            Step2_NextBtn.Click += Step2_Next_Click;

            // Starts collapsed. The fixed heading comes first, followed by the subtitle and the
            // plan strip.
            Step2_TerminalSelection = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step2_TerminalSelection,
                LayoutText("Choose terminals", 22),
                Step2_Subtitle,
                Step2_PlanStrip,
                Step2_NoTerminals,
                Step2_AutoScanHint,
                TerminalListPanel,
                Step2_CompanionPanel,
                Step2_SelectActions,
                Step2_Error,
                LayoutRow(back, Step2_NextBtn));
            return Step2_TerminalSelection;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 3 - PROGRESS
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutProgress()
        {
            // The progress step has its own plan strip and a license card above the status line.
            Step3_PlanChips = new WrapPanel();
            Step3_PlanStrip = LayoutCard(Step3_PlanChips);
            Step3_LicenseId = LayoutText("");
            Step3_LicenseInfo = LayoutCard(Step3_LicenseId);
            Step3_StatusText = LayoutText("");
            // A range of 0 to 100 means Value is a percentage, so 37 fills 37 percent of the bar.
            // A height of 8 keeps the bar thin.
            Step3_ProgressBar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 8) };
            Step3_PercentText = LayoutText("");
            Step3_SpeedText = LayoutText("");
            Step3_EtaText = LayoutText("");
            // Step3_CancelBtn runs Step3_Cancel_Click.
            Step3_CancelBtn = LayoutButton("Cancel");
            Step3_CancelBtn.Click += Step3_Cancel_Click;
            Step3_Error = LayoutError();

            // The close-and-retry button lives inside the file-locked card, which starts
            // collapsed.
            Step3_CloseMt5Btn = LayoutButton("Close MetaTrader 5 and retry");
            Step3_CloseMt5Btn.Click += Step3_CloseMt5Retry_Click;
            Step3_FileLocked = LayoutCard(LayoutStack(
                LayoutText("Some files are in use by MetaTrader 5."),
                Step3_CloseMt5Btn));
            Step3_FileLocked.Visibility = Visibility.Collapsed;

            // Step3_RetryBtn has no Visibility setting, so it starts visible inside
            // Step3_Progress, unlike the file-locked card.
            Step3_RetryBtn = LayoutButton("Retry");
            Step3_RetryBtn.Click += Step3_Retry_Click;

            // Starts collapsed. Children run plan strip, license card, status, bar, percent,
            // speed, ETA, cancel, error, file-locked card and retry.
            Step3_Progress = new StackPanel { Visibility = Visibility.Collapsed };
            AddAll(Step3_Progress,
                Step3_PlanStrip,
                Step3_LicenseInfo,
                Step3_StatusText,
                Step3_ProgressBar,
                Step3_PercentText,
                Step3_SpeedText,
                Step3_EtaText,
                Step3_CancelBtn,
                Step3_Error,
                Step3_FileLocked,
                Step3_RetryBtn);
            return Step3_Progress;
        }

        // ════════════════════════════════════════════════════════════════
        // STEP 4 - COMPLETE
        // ════════════════════════════════════════════════════════════════

        private StackPanel LayoutComplete()
        {
            // Version text starts empty; the indicator hint is a text field inside its own card.
            Step4_VersionText = LayoutText("");
            Step4_IndicatorHintText = LayoutText("");
            Step4_IndicatorHintPanel = LayoutCard(Step4_IndicatorHintText);

            // Step4_DocsList starts empty under a size-16 heading, and the two share one stack.
            Step4_DocsList = new StackPanel();
            Step4_DocsPanel = LayoutStack(LayoutText("Documentation", 16), Step4_DocsList);

            // The portable info block holds account, server and fortress lines above a button that
            // runs Step4_OpenPortableInstalls_Click.
            Step4_PortableAccount = LayoutText("");
            Step4_PortableServer = LayoutText("");
            Step4_FortressNote = LayoutText("");
            var openPortable = LayoutButton("Open portable installs");
            openPortable.Click += Step4_OpenPortableInstalls_Click;
            Step4_PortableInfo = LayoutStack(Step4_PortableAccount, Step4_PortableServer, Step4_FortressNote, openPortable);

            // Step4_TerminalsList starts empty under its own heading.
            Step4_TerminalsList = new StackPanel();
            Step4_TerminalsPanel = LayoutStack(LayoutText("Terminals", 16), Step4_TerminalsList);

            // The AI area starts with the step mark and an action row of Download and "Choose
            // months"; the months button is a local.
            Step4_AiStepMark = LayoutText("");
            Step4_AiDownloadBtn = LayoutButton("Download");
            Step4_AiDownloadBtn.Click += Step4_AiDownload_Click;
            var chooseMonths = LayoutButton("Choose months");
            chooseMonths.Click += Step4_ChooseMonths_Click;
            Step4_AiActionRow = LayoutRow(Step4_AiDownloadBtn, chooseMonths);

            // Same 0 to 100 percentage range and 8-unit height as the install progress bar.
            Step4_AiProgressBar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 8) };
            Step4_AiProgressText = LayoutText("");
            Step4_AiProgressPanel = LayoutStack(Step4_AiProgressBar, Step4_AiProgressText);
            // Collapsed at start, so only the action row shows in the AI area until progress
            // begins.
            Step4_AiProgressPanel.Visibility = Visibility.Collapsed;

            // The done text is collapsed at start, and the error text from LayoutError is
            // collapsed too.
            Step4_AiDoneText = LayoutText("");
            Step4_AiDoneText.Visibility = Visibility.Collapsed;
            Step4_AiErrorText = LayoutError();

            // Checked and Unchecked both call Step4_AiAuto_Changed, so turning the option off is
            // reported as well.
            Step4_AiAutoCheck = new CheckBox { Content = "Update automatically", Margin = new Thickness(0, 0, 0, 8) };
            Step4_AiAutoCheck.Checked += Step4_AiAuto_Changed;
            Step4_AiAutoCheck.Unchecked += Step4_AiAuto_Changed;

            // The how-to text and the tester guide button close the tester actions stack.
            Step4_TesterHowToText = LayoutText("");
            var testerGuide = LayoutButton("Strategy tester guide");
            testerGuide.Click += Step4_StrategyTesterGuide_Click;

            // The AI controls and tester guide form one stack, so the whole block can be hidden
            // together.
            Step4_TesterActions = LayoutStack(
                Step4_AiStepMark,
                Step4_AiActionRow,
                Step4_AiProgressPanel,
                Step4_AiDoneText,
                Step4_AiErrorText,
                Step4_AiAutoCheck,
                Step4_TesterHowToText,
                testerGuide);

            // A second dashboard button runs BackToDashboard_Click, the same handler as
            // BackToDashboardBtn, because that button belongs to the steps stack in StepsScroll,
            // not to this screen.
            var backToDashboard = LayoutButton("Back to dashboard");
            backToDashboard.Click += BackToDashboard_Click;

            // The 24-unit margin matches the steps stack in InitializeComponent, so both scroll
            // viewers show their content at the same inset.
            Step4_Complete = new StackPanel { Margin = new Thickness(24) };
            AddAll(Step4_Complete,
                LayoutText("Installation complete", 22),
                Step4_VersionText,
                Step4_IndicatorHintPanel,
                Step4_DocsPanel,
                Step4_PortableInfo,
                Step4_TerminalsPanel,
                Step4_TesterActions,
                backToDashboard);
            return Step4_Complete;
        }

        // ════════════════════════════════════════════════════════════════
        // Layout helpers
        // ════════════════════════════════════════════════════════════════

        private static TextBlock LayoutText(string text, double fontSize = 13) =>
            new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };

        /// <summary>
        /// Errors start collapsed and without text. They get 8 units above as well as below, where
        /// LayoutText uses 8 below only, so a message stands apart from the control above it.
        /// </summary>
        private static TextBlock LayoutError() =>
            new TextBlock
            {
                Foreground = Brushes.IndianRed,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
                Visibility = Visibility.Collapsed
            };

        /// <summary>
        /// Left alignment keeps buttons at their content width inside vertical stacks. The 8-unit
        /// right margin spaces buttons placed side by side in a LayoutRow.
        /// </summary>
        private static Button LayoutButton(string text) =>
            new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalAlignment = HorizontalAlignment.Left
            };

        /// <summary>
        /// Background is Transparent rather than unset because WPF hit-tests only painted areas;
        /// with no background, clicks on a card's empty padding would not raise MouseLeftButtonUp.
        /// A null Cursor lets non-clickable cards inherit the parent's cursor.
        /// </summary>
        private static Border LayoutCard(UIElement child, bool clickable = false) =>
            new Border
            {
                Child = child,
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.SlateGray,
                Background = Brushes.Transparent,
                Cursor = clickable ? Cursors.Hand : null
            };

        /// <summary>
        /// Each item is a ComboBoxItem whose Tag is the string the wizard reads back.
        /// </summary>
        private static ComboBox LayoutCombo(params (string Label, string Tag)[] items)
        {
            // Items are added without a selection, so the combo starts with SelectedIndex -1. A
            // SelectionChanged handler attached afterwards sees no event from this.
            var combo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // Each tuple is deconstructed into the item's visible Content and its Tag.
            foreach (var (label, tag) in items)
                combo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
            return combo;
        }

        private static StackPanel LayoutStack(params UIElement[] items)
        {
            // A plain vertical stack with no margin of its own; spacing comes from the children's
            // margins.
            var panel = new StackPanel();
            AddAll(panel, items);
            return panel;
        }

        private static StackPanel LayoutRow(params UIElement[] items)
        {
            // A horizontal row with 8 units on top, so a row of buttons sits a little below the
            // content before it.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            AddAll(row, items);
            return row;
        }

        private static void AddAll(Panel panel, params UIElement[] items)
        {
            // Children.Add throws if an element already has a parent, so each element passed in
            // must not have one yet. That is why repeated buttons such as "Back to packages" and
            // the support buttons are separate instances.
            foreach (var item in items)
                panel.Children.Add(item);
        }
    }
}
