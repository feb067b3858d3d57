/*
 * Runs the AI memory part of the settings page. It asks before wiping what the AI has learned,
 * turns learning on and off, and sets how many examples are used. It also builds the rows for each
 * learned contact and each blocked address. Attach and Detach add and remove the same `changed`
 * delegate on the memory store's Changed event, and Changed sends the page redraw through the
 * page's dispatcher. Each action writes to AppSettings or the memory store first and then redraws
 * the window, so the page always shows the new state.
 */
using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    sealed class MemoryController
    {
        /// <summary>
        /// Cancel is the default button, so only an explicit "Forget All" gets past the check. The
        /// setting is switched off before the store is cleared, as the dialog text says.
        /// </summary>
        internal async void ResetAI()
        {
            var dialog = new ContentDialog
            {
                XamlRoot = window.PageRoot,
                Title = "Forget everything the AI has learned?",
                Content = "Learning from your sent mail is turned off too. Your emails themselves aren't touched.",
                PrimaryButtonText = "Forget All",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                RequestedTheme = Look.ElementTheme
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                AppSettings.Set("aiMemoryEnabled", false);
                memory.ForgetAll();
                window.Refresh();
            }
        }

        /// <summary>
        /// The redraw is queued on the page's dispatcher instead of running inline, so it runs on
        /// that page's UI thread whichever thread raised the event.
        /// </summary>
        internal void Changed(object? sender, EventArgs arguments)
        {
            page.DispatcherQueue.TryEnqueue(window.Refresh);
        }

        /// <summary>
        /// Attach and Detach must use the same `changed` instance, because `-=` with a different
        /// delegate leaves the handler subscribed.
        /// </summary>
        internal void Attach(object sender, RoutedEventArgs arguments)
        {
            memory.Changed += changed;
        }

        internal void Detach(object sender, RoutedEventArgs arguments)
        {
            memory.Changed -= changed;
        }

        internal void ToggleMemory(bool on)
        {
            AppSettings.Set("aiMemoryEnabled", on);
            // The store is only re-read when learning is switched on. Switching it off just saves
            // the setting and redraws.
            if (on) memory.Refresh();
            window.Refresh();
        }

        internal void ChangeExampleCount(int index)
        {
            // The index is a position in `counts`, and the saved value is that entry's Count. For
            // example, if `counts[2]` is (10, …), the setting becomes 10.
            AppSettings.Set("aiMemoryExamples", counts[index].Count);
        }

        internal FrameworkElement PersonRow(ReplyMemory.Person person)
        {
            // The lambda captures this row's person, so each button forgets only its own address
            // before redrawing.
            var forget = Button("Forget", () => { memory.Forget(person.Email); window.Refresh(); });
            ToolTipService.SetToolTip(forget, "Forget the emails you've sent " + person.Email + ", and don't learn from mail to them again");
            return Row(null, null, person.Email, Describe(person), forget);
        }

        internal FrameworkElement AddressRow(string email)
        {
            return Row(null, null, email, null,
                Button("Learn Again", () => { memory.Allow(email); window.Refresh(); }));
        }

        public SettingsWindow window;
        public ReplyMemory memory;
        public (int Count, string Title)[] counts;
        public FrameworkElement page;
        public EventHandler changed;
    }
}
