/*
 * Modal picker that lists portable bases and exposes the chosen one through SelectedBase, with
 * DialogResult telling the caller whether a choice was made. OK and a double-click both accept the
 * current selection.
 */
using System.Windows;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Dialogs;

public partial class BasePickerDialog : Window
{
    public PortableBase? SelectedBase { get; private set; }

    public BasePickerDialog(IReadOnlyList<PortableBase> bases)
    {
        InitializeComponent();
        BaseList.ItemsSource = bases;
        if (bases.Count > 0)
            BaseList.SelectedIndex = 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Accept();

    private void BaseList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Accept();

    private void Accept()
    {
        // With no selection, Accept returns without setting DialogResult, so OK on an empty list
        // leaves the dialog open.
        if (BaseList.SelectedItem is not PortableBase b)
            return;
        SelectedBase = b;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
