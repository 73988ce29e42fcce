using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Shown while a staged self-update is applied at start-up. Cancel (or closing the window)
/// cancels the apply through the source the caller passes, the same one its time limit uses.
/// </summary>
public partial class SelfUpdateApplyWindow : Window
{
    private readonly CancellationTokenSource _cts;

    public SelfUpdateApplyWindow(CancellationTokenSource cts)
    {
        InitializeComponent();
        _cts = cts;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelBtn.IsEnabled = false;
        CancelApply();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        CancelApply();
        base.OnClosing(e);
    }

    private void CancelApply()
    {
        // The caller disposes the source once the apply is over; a late cancel then does nothing.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
    }
}
