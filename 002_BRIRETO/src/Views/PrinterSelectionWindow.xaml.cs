/*
 * Lets the user choose what to do when a scanned serial number already matches printers in the
 * database: move one, install one, register a new printer, or cancel. Each button stores a
 * PrinterSelectionAction, and for move or install also the chosen list item, then closes with a
 * dialog result. The opener reads Action and SelectedPrinter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BRIRETO.Models;

namespace BRIRETO.Views
{
        public partial class PrinterSelectionWindow : Window
        {
        public PrintersBySerialItem? SelectedPrinter { get; private set; }
        public PrinterSelectionAction Action { get; private set; }

        public PrinterSelectionWindow(List<PrintersBySerialItem> printers, string serialNumber, string newIpAddress)
        {
            InitializeComponent();
            
            // A null or empty list is rejected, so the window always opens with at least one row.
            // Selecting index 0 fires SelectionChanged, which enables the move and install buttons
            // that start disabled in XAML.
            if (printers == null || !printers.Any())
                throw new ArgumentException("프린터 목록이 비어있습니다.", nameof(printers));

            InfoText.Text = $"시리얼: {serialNumber} / 새 IP: {newIpAddress}";
            PrinterListBox.ItemsSource = printers;

            if (printers.Any())
                PrinterListBox.SelectedIndex = 0;
        }

        private void PrinterListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var hasSelection = PrinterListBox.SelectedItem != null;
            // The null checks keep the handler from failing if it runs before the named buttons
            // are assigned.
            if (MoveButton != null) MoveButton.IsEnabled = hasSelection;
            if (InstallButton != null) InstallButton.IsEnabled = hasSelection;
        }

        private void MoveButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedPrinter = PrinterListBox.SelectedItem as PrintersBySerialItem;
            Action = PrinterSelectionAction.Move;
            DialogResult = true;
            Close();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedPrinter = PrinterListBox.SelectedItem as PrintersBySerialItem;
            Action = PrinterSelectionAction.Install;
            DialogResult = true;
            Close();
        }

        private void NewRegistrationButton_Click(object sender, RoutedEventArgs e)
        {
            // New registration clears SelectedPrinter so the opener cannot act on a highlighted
            // row.
            SelectedPrinter = null;
            Action = PrinterSelectionAction.New;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Action = PrinterSelectionAction.None;
            DialogResult = false;
            Close();
        }
    }
}
