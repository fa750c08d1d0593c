/*
 * Hosts the supplier statement screen and does two view-side jobs for its StatementViewModel:
 * saving exported CSV text through a save dialog, and focusing the reversal reason box. The
 * DataContextChanged handler keeps one subscription to the current model's ExportRequested and
 * PropertyChanged events. The model hears the result through Exported or its Message properties.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Pos.Core.Localization;
using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class StatementView : UserControl
{
    /// <summary>
    /// The model currently subscribed to; it is null whenever DataContext isn't a
    /// StatementViewModel.
    /// </summary>
    private StatementViewModel _vm;

    public StatementView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detaching from the old model first means a replaced model can no longer trigger
            // exports or focus changes in this view.
            if (_vm != null)
            {
                _vm.ExportRequested -= OnExport;
                _vm.PropertyChanged -= OnVmChanged;
            }
            _vm = DataContext as StatementViewModel;
            if (_vm != null)
            {
                _vm.ExportRequested += OnExport;
                _vm.PropertyChanged += OnVmChanged;
            }
        };
    }

    // Opening the reverse form puts the cursor in its reason box.
    private void OnVmChanged(object sender, PropertyChangedEventArgs e)
    {
        // BeginInvoke at Input priority runs Focus after the property change has been handled and
        // layout has caught up.
        if (e.PropertyName == nameof(StatementViewModel.Reversing) && _vm?.IsReverseOpen == true)
            Dispatcher.BeginInvoke(() => ReasonBox.Focus(), DispatcherPriority.Input);
    }

    // Asks where to save, then writes the prepared (UTF-8, BOM) text and tells the model
    // what happened — a cancelled dialog is not a failure, a denied folder is.
    private void OnExport(string fileName, string csv)
    {
        var dialog = new SaveFileDialog
        {
            FileName = fileName,
            DefaultExt = ".csv",
            Filter = $"{L.T("CSV file")} (*.csv)|*.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            // Exported(null) tells the model the user cancelled.
            _vm?.Exported(null);
            return;
        }
        try
        {
            // WriteAllText replaces any existing file of that name.
            File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            _vm?.Exported(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_vm != null)
            {
                _vm.Message = "The file couldn't be saved there. Choose another folder.";
                _vm.MessageIsError = true;
            }
        }
    }
}
