/*
 * Keeps the list of secondary caption windows that sit beside a primary panel. A window opens only
 * while a meeting is joined and fewer than three windows are visible. Broadcasts act on a copy of
 * the list and log each panel's failure, so one faulty window does not stop the rest.
 */
namespace ZalreLia.UI.Panels;

using System;
using System.Collections.Generic;
using System.Linq;
using ZalreLia.Infrastructure.Logging;

/// <summary>手動複数枚の標準パネルを維持する。</summary>
internal sealed class StandardPanelWindowCoordinator
{
    internal const int MaximumWindowCount = 3;
    private readonly List<PanelStream> secondaryPanels = new();

    /// <summary>
    /// Closed panels are skipped, so the index of a closed window counts as free; among duplicates
    /// the first registered wins.
    /// </summary>
    internal PanelStream? Find(int index) => secondaryPanels.FirstOrDefault(panel => !panel.IsClosed && panel.MultiWindowIndex == index);

    internal PanelStream OpenProfile(MainWindow owner, PanelStream primary, int index)
    {
        // Refuses without an owner or with a closed primary, and also when the meeting id is blank
        // or equals the excluded literal.
        if (owner is null || primary is null || primary.IsClosed || string.IsNullOrWhiteSpace(primary.MeetingId) || primary.MeetingId == "{***}")
            throw new InvalidOperationException("会議に参加すると字幕ウィンドウを表示できます。");
        PanelStream? existing = Find(index);
        // Asking for an index that is already open brings that window forward instead of creating
        // a second one, and skips the limit check.
        if (existing is not null)
        {
            existing.Show();
            existing.Activate();
            return existing;
        }

        // The count includes a visible primary. Example: a primary plus two open secondaries gives
        // 3, so a new window throws.
        if (CountOpened(primary) >= MaximumWindowCount)
            throw new InvalidOperationException(string.Format(MultiWindow.MultiWindowText.WindowLimit, MaximumWindowCount));
        PanelStream window = new(owner) { IsPrimaryPanel = false };
        try
        {
            window.InitAsSubWindow(primary, index);
            Register(window);
            window.Show();
            window.Activate();
            window.UpdateUI(false);
            return window;
        }
        catch
        {
            // Any failure disposes the half-built window and rethrows, so the caller still sees
            // the error.
            window.Dispose();
            throw;
        }
    }

    public void Register(PanelStream panel)
    {
        if (panel is not null) secondaryPanels.Add(panel);
    }

    public void Unregister(PanelStream panel)
    {
        if (panel is not null) secondaryPanels.Remove(panel);
    }

    public int CountOpened(ZalreLia.UI.Shared.ITranscriptionBoardLifecycle? primaryBoard)
        => (primaryBoard is null || !primaryBoard.IsVisible || primaryBoard.IsClosed ? 0 : 1) + secondaryPanels.Count(IsOpen);

    public IReadOnlyList<PanelStream> GetOpened(PanelStream? primaryPanel)
    {
        List<PanelStream> panels = new();
        if (IsOpen(primaryPanel)) panels.Add(primaryPanel!);
        panels.AddRange(secondaryPanels.Where(IsOpen));
        return panels;
    }

    /// <summary>現在の副標準を一時的な一覧へコピーする。</summary>
    public IReadOnlyList<PanelStream> GetSecondarySnapshot() => secondaryPanels.ToList();

    public void OpenAdditional(MainWindow owner, PanelStream primaryPanel, bool isEnabled)
    {
        // Returns silently when disabled, with no owner, with a primary that is not open, or with
        // no meeting id; only the limit is reported.
        if (!isEnabled || owner is null || !IsOpen(primaryPanel) || string.IsNullOrWhiteSpace(primaryPanel.MeetingId)) return;
        if (CountOpened(primaryPanel) >= MaximumWindowCount)
        {
            ZalreLia.UI.Shared.PopupHelper.ShowMessage(string.Format("文字起こし画面は最大{0}つまで開けます。", MaximumWindowCount));
            return;
        }

        PanelStream window = new(owner) { IsPrimaryPanel = false };
        // The index is one past the number of registered secondaries, closed ones still in the
        // list included; with one entry registered, the new window gets 2.
        int index = secondaryPanels.Count + 1;
        window.InitAsSubWindow(primaryPanel, index);
        Register(window);
        window.Show();
        window.Activate();
        window.UpdateUI(false);
    }

    public void NotifyNetworkAvailability(bool isAvailable)
    {
        ForEachVisible(panel => panel.ChangeNetworkAvailability(isAvailable));
    }

    public void SetTopmost(bool value)
    {
        ForEachVisible(panel => panel.Topmost = value);
    }

    public void RestoreTopmost()
    {
        ForEachVisible(panel => panel.TopMostFallBack());
    }

    public void RefreshTranslationMirrorSetting()
    {
        // Works on a copy, so the list may change during the call without breaking the loop;
        // hidden panels are refreshed too.
        foreach (PanelStream panel in secondaryPanels.ToList()) panel?.RefreshTranslationMirrorSetting();
    }

    public void CloseAll()
    {
        foreach (PanelStream panel in secondaryPanels.ToList())
        {
            try { panel?.ForceCloseSubWindow(); }
            catch (Exception exception) { ClsLog.Error(exception); }
        }
        // Runs after the loop, so panels whose close failed are dropped as well.
        secondaryPanels.Clear();
    }

    public void DisposeAll()
    {
        foreach (PanelStream panel in secondaryPanels.ToList())
        {
            try { panel?.Dispose(); }
            catch (Exception exception) { ClsLog.Error(exception); }
        }
        secondaryPanels.Clear();
    }

    private void ForEachVisible(Action<PanelStream> action)
    {
        foreach (PanelStream panel in secondaryPanels.ToList())
        {
            try
            {
                if (panel?.IsVisible == true) action(panel);
            }
            // 通知の群れ一つの失敗で横の副標準を取り残さない。
            catch (Exception exception) { ClsLog.Error(exception); }
        }
    }

    private static bool IsOpen(PanelStream? panel) => panel?.IsVisible == true && !panel.IsClosed;
}
