/*
 * Focus is queued at Input priority each time the dialog becomes visible. Escape is caught in the
 * tunneling preview phase, so this handler sees it before any child control does.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Presentation.Updates;

namespace Pos.Desktop.Views
{
    /// <summary>Dialog keeper: when the dialog shows, focus moves to its main button; Escape takes the "remind me later" path or closes the dialog.</summary>
    public partial class UpdateDialogView : UserControl
    {
        public UpdateDialogView()
        {
            InitializeComponent();
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true)
                    Dispatcher.BeginInvoke(FocusMainButton, System.Windows.Threading.DispatcherPriority.Input);
            };
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void FocusMainButton()
        {
            // When the update-now button is hidden, focus moves to the first focusable element in
            // the dialog instead.
            if (UpdateNowButton.IsVisible) UpdateNowButton.Focus();
            else MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is marked handled whenever the DataContext is an UpdateCenter, even when
            // neither command runs.
            if (e.Key != Key.Escape || DataContext is not UpdateCenter uc) return;
            if (uc.ShowChoices) uc.RemindLaterCommand.Execute(null);
            else if (uc.CanCloseDialog) uc.CloseDialogCommand.Execute(null);
            e.Handled = true;
        }
    }
}
