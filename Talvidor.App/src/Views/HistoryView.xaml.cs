/*
 * Code-behind for a view that lists saved optimization changes and lets the user preview, confirm
 * or cancel restoring one of them. History, preview and restore each run on a background task, and
 * the results are applied to the controls when the await resumes. The fields _preview, _restoring
 * and _previewRevision are shared by all handlers. Each clear or confirm bumps the revision so
 * preview results still in flight are dropped, and _restoring blocks other actions until a restore
 * and its rescan finish.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talvidor.App.Actions;
using Talvidor.App.Focus;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Preview awaiting confirmation; null when nothing can be confirmed, and also set to null once
    /// a restore has returned.
    /// </summary>
    private OptimizationPreview? _preview;
    private bool _restoring;
    /// <summary>
    /// Counter compared before and after a preview await; any change in between means the result is
    /// stale.
    /// </summary>
    private int _previewRevision;
    private Optimizer Optimizer => App.Current.Services.Optimizer;

    public HistoryView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Skipped while a restore runs, so navigating away and back does not reset the texts
            // the restore is still setting.
            if (!_restoring)
            {
                ClearPreview();
                Refresh();
            }
        };
        Unloaded += (_, _) =>
        {
            if (!_restoring)
                ClearPreview();
        };
    }

    private async void Refresh()
    {
        try
        {
            // History is read off the UI thread; the assignments below run after the await
            // resumes.
            var changes = await Task.Run(Optimizer.History);
            HistoryList.ItemsSource = changes;
            HistoryProblem.Text = "";
            EmptyText.Visibility = changes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // The list is cleared and the empty text hidden so the error is not contradicted by a
            // "no changes" message.
            HistoryList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Collapsed;
            HistoryProblem.Text = $"Change history could not be read. It has been kept unchanged. {ex.Message}";
        }
    }

    private async void OnPreviewRestore(object sender, RoutedEventArgs e)
    {
        if (_restoring ||
            sender is not FrameworkElement { DataContext: OptimizationChange change })
            return;

        ClearPreview();
        // Example: previewing A captures revision 1; clicking B first bumps it to 2, so A's result
        // arrives with 1 != 2 and is discarded.
        var revision = _previewRevision;
        try
        {
            RestoreResult.Text = "Reading the current Windows setting…";
            var preview = await Task.Run(() => Optimizer.Preview(change.Id));
            if (revision != _previewRevision || !IsLoaded || _restoring)
                return;
            _preview = preview;
            RestoreResult.Text = "";
            RestoreHeading.Text = $"Restore {change.Title}";
            RestoreDescription.Text = _preview.Description;
            // A setting changed outside the app is still described, but confirming is blocked.
            RestoreConfirm.Content = _preview.ChangedExternally ? "External change kept" : "Restore and verify";
            RestoreConfirm.IsEnabled = !_preview.ChangedExternally;
            RestoreCancel.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            if (revision == _previewRevision && IsLoaded && !_restoring)
                RestoreResult.Text = $"Could not prepare restore. {ex.Message}";
        }
    }

    private async void OnConfirmRestore(object sender, RoutedEventArgs e)
    {
        if (_preview is null || _restoring) return;
        var preview = _preview;
        _restoring = true;
        // Drops any preview still being read so it cannot overwrite the restore's output.
        _previewRevision++;
        RestoreCancel.IsEnabled = HistoryList.IsEnabled = RestoreConfirm.IsEnabled = false;
        RestoreResult.Text = "Restoring the saved value and checking Windows settings…";

        try
        {
            var result = await Task.Run(() => Optimizer.Restore(preview));
            RestoreHeading.Text = result.Failed ? "Restore needs attention" : "Restore verified";
            RestoreDescription.Text = FocusOptimizationPresentation.RestoreOutcome(preview, result);
            RestoreResult.Text = result.Detail;
            // Only a successful restore clears LastOptimizedAt, and only when it is set, avoiding
            // a needless settings update.
            if (!result.Failed && App.Current.Settings.LastOptimizedAt is not null)
            {
                App.Current.UpdateSettings(App.Current.Settings with { LastOptimizedAt = null });
            }

            // Nulling _preview before the rescan lets the catch block tell a restore that returned
            // apart from one that threw.
            _preview = null;
            RestoreCancel.Visibility = Visibility.Collapsed;
            await App.Current.Services.Scan.RunAsync(false);
            Refresh();
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // A restore that returned keeps its result and the failed rescan follows it; a restore
            // that threw is shown as needing attention.
            if (_preview is not null) RestoreHeading.Text = "Restore needs attention";
            RestoreResult.Text = (_preview is null ? RestoreResult.Text + " Rescan failed: " : "Restore could not be completed. ") + ex.Message;
            Refresh();
        }
        finally
        {
            _restoring = false;
            // Confirm stays disabled until a new preview enables it.
            RestoreCancel.IsEnabled = HistoryList.IsEnabled = true;
        }
    }

    private void ClearPreview()
    {
        // Also invalidates any preview still being read.
        _previewRevision++;
        _preview = null;
        RestoreHeading.Text = "Restore a saved change";
        RestoreDescription.Text =
            "Choose a change to compare its saved value with the current Windows setting. Nothing changes until you confirm.";
        RestoreResult.Text = "";
        RestoreConfirm.IsEnabled = false;
        RestoreCancel.Visibility = Visibility.Collapsed;
    }

    private void OnCancelRestore(object sender, RoutedEventArgs e)
    {
        if (!_restoring)
            ClearPreview();
    }

    private void OnReviewClick(object sender, RoutedEventArgs e) =>
        App.Current.Window?.Navigate(Section.Optimize);
}
