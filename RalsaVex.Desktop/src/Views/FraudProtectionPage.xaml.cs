/*
 * Builds a WPF page that helps a user judge whether a contact really belongs to the publisher.
 * When the page loads, it fills XAML panels with channel rows, numbered buying steps and bulleted
 * advice, and it shows a SHA-256 fingerprint of the running executable. Pressing Enter or the
 * check button sends the pasted text to ContactVerifier.Verify. The page then turns the verdict
 * into colours, a title and explanation lines, plus per-character detail for lookalike or
 * invisible characters. Every small button carries its payload in Tag, and the shared Copy and
 * Open handlers read it from there. The report button builds a percent-encoded mailto link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Views;

/// <summary>
/// Fraud Protection page. Lists the official contact channels, checks a
/// pasted username, link or email address with <see cref="ContactVerifier"/>,
/// and shows this installer's own SHA-256 fingerprint.
/// </summary>
public partial class FraudProtectionPage : Page
{
    public FraudProtectionPage() => InitializeComponent();

    /// <summary>
    /// Loaded can fire again when the page is shown again, so each builder clears its panel before
    /// adding and the fingerprint is recomputed. Focus goes to the checker input last so the user
    /// can paste straight away.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        BuildChannelRows();
        BuildBuyingSteps();
        BuildAdvice();
        ShowInstallerFingerprint();

        // Putting the address in the button text keeps it visible even if no mail client opens
        // later.
        ReportEmailBtn.Content = $"Email {OfficialChannels.SupportEmail}";
        ContactInput.Focus();
    }

    // ------------------------------------------------------------------
    // Official channels
    // ------------------------------------------------------------------
    private void BuildChannelRows()
    {
        // Without this Clear, every repeated load would append a second set of rows.
        ChannelRows.Children.Clear();
        AddChannelRow("Telegram bot",   $"@{OfficialChannels.TelegramBotHandle}", OfficialChannels.TelegramBotUrl,
                      "Support and licence questions.");
        AddChannelRow("Telegram channel", $"@{OfficialChannels.TelegramChannelHandle}", OfficialChannels.TelegramChannelUrl,
                      "Announcements only. Nobody sells anything here.");
        // The email row passes a null note, so AddChannelRow adds only the value box beneath the
        // label.
        AddChannelRow("Email",          OfficialChannels.SupportEmail, OfficialChannels.SupportMailto, null);
        AddChannelRow("Licences and payment", OfficialChannels.LicensingHost, OfficialChannels.LicensingUrl,
                      "The only place a licence is issued or paid for.");
    }

    /// <summary>
    /// Lays out one four-column grid row: a fixed 150-unit label, a star-sized value column that
    /// takes the remaining width, and two auto-sized columns for the Copy and Open buttons. The
    /// Copy button's Tag holds the displayed value and the Open button's Tag holds the url, so the
    /// two can differ. For the email row, Copy yields the plain address while Open launches the
    /// mailto link.
    /// </summary>
    private void AddChannelRow(string label, string value, string url, string? note)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(labelText, 0);
        row.Children.Add(labelText);

        var valuePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // A borderless read-only TextBox is used instead of a TextBlock so the user can still
        // select the value and copy it by hand.
        var valueBox = new TextBox
        {
            Text = value,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13.5,
            Padding = new Thickness(0),
            Foreground = (Brush)FindResource("DarkBrush"),
        };
        valuePanel.Children.Add(valueBox);
        if (note is not null)
        {
            valuePanel.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
                Foreground = (Brush)FindResource("TextMutedBrush"),
            });
        }
        Grid.SetColumn(valuePanel, 1);
        row.Children.Add(valuePanel);

        row.Children.Add(SmallButton("Copy", 2, value, CopyText_Click));
        row.Children.Add(SmallButton("Open", 3, url, OpenLink_Click));

        ChannelRows.Children.Add(row);
    }

    /// <summary>
    /// Creates a button whose Tag is the string the click handler will act on, and places it in the
    /// given grid column. FindResource throws if the SecondaryBtn style is not defined in reach of
    /// this page.
    /// </summary>
    private Button SmallButton(string content, int column, string tag, RoutedEventHandler onClick)
    {
        var b = new Button
        {
            Content = content,
            Tag = tag,
            Style = (Style)FindResource("SecondaryBtn"),
            Padding = new Thickness(12, 5, 12, 5),
            FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += onClick;
        Grid.SetColumn(b, column);
        return b;
    }

    // ------------------------------------------------------------------
    // How real purchases and reports work
    // ------------------------------------------------------------------
    private void BuildBuyingSteps()
    {
        (string head, string rest)[] steps =
        {
            ($"Type {OfficialChannels.LicensingHost} into your browser yourself.",
             " Do not follow a link someone sent you, even if it looks right."),
            ("Check the address bar", $" says exactly {OfficialChannels.LicensingHost} before you type anything into the page."),
            ("Pay only on that page.",
             " We never accept payment to a personal card, a crypto wallet, a bank transfer, or inside a messenger. If someone asks for that, it is not us."),
            ("Your licence appears here,",
             " in this application, under My Licenses. If it never appears, you did not buy it from us."),
        };

        BuyingSteps.Children.Clear();
        // The step number is i + 1 so the list starts at 1, because NumberedLine treats 0 as a
        // request for a bullet.
        for (int i = 0; i < steps.Length; i++)
            BuyingSteps.Children.Add(NumberedLine(i + 1, steps[i].head, steps[i].rest));
    }

    private void BuildAdvice()
    {
        (string head, string rest)[] advice =
        {
            ("Do not pay yet.",
             " Nothing we sell expires in the next hour, whatever they told you. Urgency is the tool, not the offer."),
            ("Paste their username into the checker above.",
             " It takes a second and it is the whole answer."),
            ("Do not ask them to prove it.",
             " They can read our website too. A convincing answer proves nothing."),
            ("Never send anyone", " your licence key, your account password, or a code you received by SMS or email. We will never ask for any of them."),
            ("If you have already paid:", " contact your bank or card issuer today and ask about a chargeback, then tell us — the sooner we have the details, the sooner the account comes down."),
        };

        AdviceList.Children.Clear();
        // Passing 0 makes NumberedLine draw a bullet instead of a number, since these advice lines
        // are not ordered.
        foreach (var (head, rest) in advice)
            AdviceList.Children.Add(NumberedLine(0, head, rest));
    }

    /// <summary>
    /// Joins three Runs with no separator: a muted marker, a semibold head and a plain tail. That
    /// is why each tail string brings its own leading space. Any number above zero produces a
    /// marker such as "3.  "; zero or a negative number produces a bullet.
    /// </summary>
    private TextBlock NumberedLine(int number, string head, string rest)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 7),
            Foreground = (Brush)FindResource("DarkBrush"),
        };
        tb.Inlines.Add(new Run(number > 0 ? $"{number}.  " : "•  ")
        {
            Foreground = (Brush)FindResource("TextMutedBrush")
        });
        tb.Inlines.Add(new Run(head) { FontWeight = FontWeights.SemiBold });
        tb.Inlines.Add(new Run(rest));
        return tb;
    }

    // ------------------------------------------------------------------
    // This installer's own fingerprint
    // ------------------------------------------------------------------
    private void ShowInstallerFingerprint()
    {
        try
        {
            // ProcessPath can be null or blank, and the file may no longer exist at that path.
            // Both cases show the same message as the catch below and disable the copy button.
            string? path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                InstallerHashText.Text = "Could not read this application's own file.";
                CopyHashBtn.IsEnabled = false;
                return;
            }

            using FileStream stream = File.OpenRead(path);
            // HashData reads the whole stream. Convert.ToHexString returns uppercase, so the
            // result is lowercased, giving 64 hex characters for the 32-byte digest.
            string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            InstallerHashText.Text = hash;
            // The hash is stored in Tag because CopyHash_Click goes through CopyText_Click, which
            // copies only from Tag.
            CopyHashBtn.Tag = hash;
        }
        catch (Exception)
        {
            // Any read or permission error ends here. Tag is left unset and the button disabled,
            // so copy has nothing to act on.
            InstallerHashText.Text = "Could not read this application's own file.";
            CopyHashBtn.IsEnabled = false;
        }
    }

    // ------------------------------------------------------------------
    // Checker
    // ------------------------------------------------------------------
    private void ContactInput_KeyDown(object sender, KeyEventArgs e)
    {
        // KeyEventArgs derives from RoutedEventArgs, so the key event can be handed straight to
        // the click handler. Other keys fall through untouched.
        if (e.Key == Key.Enter) Check_Click(sender, e);
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        VerificationResult result = ContactVerifier.Verify(ContactInput.Text);

        // Clearing first keeps each check's output from stacking under the last one. The switch
        // below picks the bar colour, the card fill and the title for each verdict, and any
        // verdict not listed gets the plain "not us" red title.
        ResultBody.Children.Clear();
        (Brush bar, Brush cardFill, string title) = result.Verdict switch
        {
            Verdict.Ours => ((Brush)FindResource("SuccessBrush"),
                             System.Windows.Media.Brushes.Transparent as Brush,
                             OursTitle(result.Channel)),
            Verdict.OursNotForBusiness => ((Brush)FindResource("PrimaryBrush"),
                             System.Windows.Media.Brushes.Transparent as Brush,
                             "Yes — that account is ours."),
            Verdict.Impersonation => ((Brush)FindResource("DangerBrush"),
                             (Brush)FindResource("DangerBrush"),
                             result.IsRetiredHandle ? "This is not us any more."
                                                    : "This is not us — and it is built to look like us."),
            Verdict.Unreadable => ((Brush)FindResource("DangerBrush"),
                             System.Windows.Media.Brushes.Transparent as Brush,
                             "We could not read that as a username, link or email address."),
            _ => ((Brush)FindResource("DangerBrush"),
                  System.Windows.Media.Brushes.Transparent as Brush,
                  "No — this is not us."),
        };

        // Only Impersonation inverts the card, filling it with DangerBrush and writing white text.
        // For every other verdict the cardFill from the switch is ignored and BackgroundBrush is
        // used.
        bool inverted = result.Verdict == Verdict.Impersonation;

        ResultBar.Background = bar;
        ResultCard.Background = inverted ? cardFill : (Brush)FindResource("BackgroundBrush");

        Brush titleBrush = inverted ? System.Windows.Media.Brushes.White : (Brush)FindResource("DarkBrush");
        Brush mutedBrush = inverted ? System.Windows.Media.Brushes.White : (Brush)FindResource("TextMutedBrush");

        ResultBody.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = titleBrush,
        });

        // The Ours explanation begins with "One thing:", so it is shown in the muted colour as a
        // caveat. Every other line uses the title colour.
        foreach (string line in Explain(result))
        {
            ResultBody.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 13,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = line.StartsWith("One thing:", StringComparison.Ordinal) ? mutedBrush : titleBrush,
            });
        }

        // Lookalike details take priority. The invisible-character note appears only when no
        // substitutions were reported and the verdict is Impersonation.
        if (result.Confusables.Count > 0)
        {
            foreach (ConfusableFolder.Substitution c in result.Confusables)
            {
                // Index is shown 1-based, and the code point is printed as at least four uppercase
                // hex digits: a char value of 1072 appears as U+0430.
                ResultBody.Children.Add(new TextBlock
                {
                    Text = $"Character {c.Index + 1} is “{c.Original}” " +
                           $"({c.Name}, U+{(int)c.Original:X4}), " +
                           $"not the Latin letter “{c.Folded}”. They look identical.",
                    FontSize = 12.5,
                    LineHeight = 19,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = titleBrush,
                });
            }
        }
        else if (result.InvisibleCharacterCount > 0 && result.Verdict == Verdict.Impersonation)
        {
            ResultBody.Children.Add(new TextBlock
            {
                Text = $"This contains {result.InvisibleCharacterCount} invisible character" +
                       (result.InvisibleCharacterCount == 1 ? "" : "s") +
                       ". It is not the same name, even though it looks identical.",
                FontSize = 12.5,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = titleBrush,
            });
        }

        // The card becomes visible only after the first check and stays visible for later ones.
        ResultCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Any channel value without its own case gets the generic "Yes — this is ours." title.
    /// </summary>
    private static string OursTitle(OfficialChannel channel) => channel switch
    {
        OfficialChannel.TelegramBot     => "Yes — this is our official Telegram bot.",
        OfficialChannel.TelegramChannel => "Yes — this is our official Telegram channel.",
        OfficialChannel.SupportEmail    => "Yes — this is our support address.",
        OfficialChannel.Licensing       => "Yes — this is where our licences are issued.",
        _                               => "Yes — this is ours.",
    };

    /// <summary>
    /// Yields lines lazily, one group per verdict, and is consumed once by the loop in Check_Click.
    /// Inside Impersonation the three cases are checked in order: a retired handle first, then an
    /// address on our domain with another mailbox, and otherwise a general imitation naming
    /// MostSimilarOfficial. The default branch covers every verdict not listed, matching the
    /// default title.
    /// </summary>
    private static IEnumerable<string> Explain(VerificationResult result)
    {
        switch (result.Verdict)
        {
            case Verdict.Ours:
                yield return "One thing: we still never message you first. " +
                             "If this account opened the conversation, treat it as suspicious and " +
                             $"write to us at {OfficialChannels.SupportEmail} before you do anything else.";
                break;

            case Verdict.OursNotForBusiness:
                yield return "But we do not sell anything there and we do not message customers from it. " +
                             $"Licences are issued only at {OfficialChannels.LicensingHost}.";
                break;

            case Verdict.Impersonation:
                if (result.IsRetiredHandle)
                {
                    // Normalized is quoted here rather than the raw input, so the user sees the
                    // value the verifier compared.
                    yield return $"“{result.Normalized}” used to be one of our names and is not any more. " +
                                 "Anyone can have taken it since. Our only Telegram accounts are " +
                                 $"@{OfficialChannels.TelegramBotHandle} and @{OfficialChannels.TelegramChannelHandle}, exactly as written.";
                    yield return "Do not pay this account and do not send it your licence key.";
                }
                else if (result.SameDomainDifferentMailbox)
                {
                    yield return $"“{result.Normalized}” is on our domain, but {OfficialChannels.SupportEmail} is the only mailbox we publish and " +
                                 "the only one we write from. Nobody should be emailing you from any other one.";
                }
                else
                {
                    yield return $"“{result.Normalized}” is an imitation of {result.MostSimilarOfficial}.";
                    yield return "Adding words like official, support, admin or vip to our name is the most common way this works, " +
                                 "and so is swapping one letter for a lookalike from another alphabet.";
                    yield return "Do not pay this account. Do not send it your licence key or any personal details. Please report it — we can get accounts like this removed.";
                }
                break;

            case Verdict.Unreadable:
                yield return "Check for a typo — and treat anything you cannot verify as not ours. " +
                             "Our complete list of channels is below.";
                break;

            default:
                yield return "We have no account, page or address at “" + result.Normalized + "”. " +
                             "Our complete list is below, and it is the whole list.";
                yield return "Do not send money, licence keys or personal details to this contact.";
                break;
        }
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------
    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        // The url comes from the Tag set by SmallButton, and blank tags are ignored.
        // UseShellExecute must be true on .NET so the shell hands the link or mailto to its
        // registered handler.
        if (sender is Button b && b.Tag is string url && !string.IsNullOrWhiteSpace(url))
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no default handler — the value is still shown next to the button */ }
        }
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        // Serves the channel Copy buttons and the hash button alike, with blank or missing tags
        // ignored. Both callers show the value on screen, so a failed copy loses nothing.
        if (sender is Button b && b.Tag is string value && !string.IsNullOrWhiteSpace(value))
        {
            try { System.Windows.Clipboard.SetText(value); }
            catch { /* clipboard access may be denied by another process */ }
        }
    }

    /// <summary>
    /// This works only because ShowInstallerFingerprint placed the hash in this button's Tag; when
    /// that failed, the button is disabled instead.
    /// </summary>
    private void CopyHash_Click(object sender, RoutedEventArgs e) => CopyText_Click(sender, e);

    /// <summary>
    /// There is deliberately no "open the scam chat" action. The user
    /// screenshots their own conversation; we give them the address and
    /// their evidence, nothing automated against the other party.
    /// </summary>
    private void ReportByEmail_Click(object sender, RoutedEventArgs e)
    {
        // The contact is trimmed, and when nothing is left a placeholder asks the user to paste
        // the username or link into the email.
        string contact = ContactInput.Text.Trim();
        // EscapeDataString percent-encodes spaces, newlines, ampersands and question marks, so
        // pasted text cannot break the mailto query; "\n" becomes %0A, for example.
        string subject = Uri.EscapeDataString("Impersonation report");
        string body = Uri.EscapeDataString(
            "Who contacted me: " + (contact.Length > 0 ? contact : "(paste the username or link)") +
            "\n\nWhat they asked me to pay:\n\nWhere they contacted me (which app):\n\n" +
            "I have attached a screenshot of the conversation.\n");

        try
        {
            // The subject and body are appended as a query to the mailto link and opened with the
            // shell's default mail handler.
            Process.Start(new ProcessStartInfo(
                $"{OfficialChannels.SupportMailto}?subject={subject}&body={body}")
            { UseShellExecute = true });
        }
        catch
        {
            // If no mail handler can be started, the address is shown so the user can write by
            // hand.
            MessageBox.Show("Could not open your email application. " +
                            $"Please write to {OfficialChannels.SupportEmail} directly.",
                            "Report an impersonator", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
