using Obdevel.Onboarding;
using Obdevel.Platform;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using Windows.System;

namespace Obdevel.Mail;

internal sealed partial class MessageList
{
    /// <summary>The messages of the picked rows, in list order.</summary>
    public IReadOnlyList<MessageSummary> SelectedMessages => shown.Where(r => IsPicked(r.Key)).Select(r => r.Message).ToList();

    /// <summary>Whether a row is the open one or part of the picked run.</summary>
    private bool IsPicked(string key) => key == selected || picked.Contains(key);

    /// <summary>Whether a key is held down.</summary>
    private static bool IsDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>Narrow the run to one row, or to none, and draw the rows that left it.</summary>
    private void RedrawPicked(string? only)
    {
        // The earlier set is copied before clearing so the rows that left it can be redrawn.
        var before = picked.ToList();
        picked.Clear();
        if (only is not null)
        {
            picked.Add(only);
        }

        foreach (var row in shown.Where(r => before.Contains(r.Key)))
        {
            row.Draw();
            row.Previous?.Draw();
        }
    }

    /// <summary>Drop picked rows that are no longer listed, keeping the open one.</summary>
    private void KeepPicked()
    {
        var listed = shown.Select(r => r.Key).ToHashSet();
        // The open row is kept even if it is no longer listed; with none open the run is emptied.
        picked.RemoveWhere(k => !listed.Contains(k));
        if (selected is null)
        {
            picked.Clear();
            return;
        }

        picked.Add(selected);
    }

    private bool PickedChanged()
    {
        if (selected is not null)
        {
            // The open row is always part of the run.
            picked.Add(selected);
        }

        // A run of zero or one row is recorded as empty, so only a change in a multi-row run
        // counts. The key string follows list order, not the set's order.
        var now = picked.Count <= 1 ? "" : string.Join("|", shown.Where(r => picked.Contains(r.Key)).Select(r => r.Key));
        if (now == pickedShown)
        {
            return false;
        }

        pickedShown = now;
        return true;
    }

    /// <summary>Draw every row again.</summary>
    private void RedrawAll()
    {
        foreach (var row in shown)
        {
            row.Draw();
        }
    }

    /// <summary>
    /// A row was clicked.
    /// </summary>
    /// <remarks>
    /// Control toggles a row in or out of a run, shift picks the run from the anchor to
    /// here, and a plain click is the ordinary single selection.
    /// </remarks>
    private void Click(Row row)
    {
        if (IsDown(VirtualKey.Control))
        {
            // Control-clicking the last picked row does not remove it, so the run never empties
            // this way.
            if (IsPicked(row.Key) && picked.Count > 1)
            {
                picked.Remove(row.Key);

                // The open row left the run: the first picked row takes its place.
                if (selected == row.Key)
                {
                    // The open row passes to the first picked row in list order.
                    selected = shown.FirstOrDefault(r => picked.Contains(r.Key))?.Key;
                }
            }
            else if (!IsPicked(row.Key))
            {
                picked.Add(row.Key);
                selected = row.Key;
            }

            anchor = row.Key;
            RedrawAll();
            Focus(FocusState.Programmatic);
            Announce();
            return;
        }

        if (IsDown(VirtualKey.Shift))
        {
            var to = shown.IndexOf(row);
            var from = anchor is null ? -1 : shown.FindIndex(r => r.Key == anchor);

            if (from < 0)
            {
                // The anchor scrolled away, or none was made: the nearest picked row stands in.
                var near = shown
                           .Select((r, i) => new { r, i })
                           .Where(p => IsPicked(p.r.Key))
                           .OrderBy(p => Math.Abs(p.i - to))
                           .FirstOrDefault();
                // Ties in distance go to the earlier row, as OrderBy keeps list order.
                from = near?.r is null ? -1 : near.i;
            }

            // A row that is not listed gives -1 and drops to a plain select.
            if (from >= 0 && to >= 0)
            {
                PickRun(from, to);
                return;
            }
        }

        Select(row);
    }
}
