using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Settings;

/// <summary>
/// One template's editor: its name, who it goes to, its subject and its text. Used in
/// Settings → Templates and in a template's own window; `openInWindow` pops it out.
/// </summary>
internal sealed class TemplateEditor : Grid
{
    private readonly EmailTemplate template;
    private readonly TextBox name, to, subject, body;

    public TemplateEditor(EmailTemplate template, nint hwnd, Action? openInWindow = null)
    {
        this.template = template;
        name = new TextBox { Text = template.Name, PlaceholderText = "Template name", FontSize = 13 };
        to = new TextBox { Text = string.Join(", ", template.To.Select(a => a.Email)), PlaceholderText = "To", FontSize = 13 };
        subject = new TextBox { Text = template.Subject, PlaceholderText = "Subject", FontSize = 13 };
        body = new TextBox { Text = template.Body, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 13, MinHeight = 220 };
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(16) };
        stack.Children.Add(name);
        stack.Children.Add(to);
        stack.Children.Add(subject);
        stack.Children.Add(body);
        if (openInWindow is not null)
        {
            var pop = new HyperlinkButton { Content = "Open in Window", Padding = new Thickness(0), FontSize = 12.5 };
            pop.Click += (_, _) => openInWindow();
            stack.Children.Add(pop);
        }
        Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Saved as it's left, so a closed window or another pick loses nothing.
        LostFocus += (_, _) => SaveNow();
    }

    /// <summary>Writes what's typed into the template, when anything changed.</summary>
    public void SaveNow()
    {
        var addresses = to.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (name.Text == template.Name && subject.Text == template.Subject && body.Text == template.Body
            && addresses.SequenceEqual(template.To.Select(a => a.Email))) return;
        template.Name = name.Text;
        template.Subject = subject.Text;
        template.Body = body.Text;
        template.To = addresses.Select(email => template.To.FirstOrDefault(a => a.Email == email) ?? new TemplateAddress { Email = email }).ToList();
        EmailTemplates.Shared.Save(template);
    }
}
