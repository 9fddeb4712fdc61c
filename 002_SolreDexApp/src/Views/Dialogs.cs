/*
 * Builds and shows small Avalonia message dialogs. ShowAsync creates a fixed-width window with a
 * bold title, the formatted message and a right-aligned row of buttons. It returns the index of
 * the clicked button, or the cancel index if the window is closed another way. MessageView turns
 * the message text into stacked paragraphs with bullet lines. MessageAsync is the single-button
 * form.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolreDex.App.Views;

// Small in-app message dialogs.
public static class Dialogs
{
    public static Task MessageAsync(Window? owner, string title, string message)
        => ShowAsync(owner, title, message, new[] { "OK" });

    /// <summary>
    /// Button indexes are zero-based. The last button is always the accented default button, and it
    /// is also the cancel button unless cancel is given. For {"No", "Yes"} with no cancel,
    /// cancelIndex is 1, so Enter and Escape both pick "Yes".
    /// </summary>
    public static async Task<int> ShowAsync(Window? owner, string title, string message, string[] buttons, int? cancel = null)
    {
        // A click sets the result and then closes the window, which fires Closed. TrySetResult
        // lets the first result win, so the click's index is not overwritten by the cancel index.
        var result = new TaskCompletionSource<int>();
        int cancelIndex = cancel ?? buttons.Length - 1;

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Branding.WindowBackground,
            Icon = Branding.WindowIcon,
            ShowInTaskbar = owner is null,
            Topmost = owner is null
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        for (int i = 0; i < buttons.Length; i++)
        {
            // Each handler captures its own copy of the index, because the for-loop variable is
            // shared across iterations.
            int index = i;
            var button = new Button { Content = buttons[i], MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (i == buttons.Length - 1)
            {
                button.Classes.Add("accent");
                button.IsDefault = true;
            }
            if (i == cancelIndex) button.IsCancel = true;
            button.Click += (_, _) =>
            {
                result.TrySetResult(index);
                dialog.Close();
            };
            buttonRow.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                MessageView(message),
                buttonRow
            }
        };

        // Closing via the title bar counts as cancel.
        dialog.Closed += (_, _) => result.TrySetResult(cancelIndex);

        // With no owner, or a hidden one, the dialog opens non-modally, so awaiting the result
        // below is what keeps the caller waiting.
        if (owner is not null && owner.IsVisible)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        return await result.Task;
    }

    static Control MessageView(string message)
    {
        // Paragraphs stay separated and indented bullet lines get a fixed marker column.
        var paragraphs = new StackPanel { Spacing = 12 };
        // Only LF separators are split. A blank line starts a new paragraph and a single newline
        // starts a new line.
        foreach (string paragraph in message.Split("\n\n"))
        {
            var lines = new StackPanel { Spacing = 6 };
            foreach (string line in paragraph.Split('\n'))
            {
                if (line.StartsWith("• "))
                {
                    // Drops the two-character "• " prefix. The marker sits in an auto-width
                    // column, so wrapped body text stays aligned to the right of it.
                    var body = MessageText(line[2..]);
                    body.Margin = new Thickness(8, 0, 0, 0);
                    Grid.SetColumn(body, 1);
                    lines.Children.Add(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children = { MessageText("•"), body }
                    });
                }
                else
                {
                    lines.Children.Add(MessageText(line));
                }
            }
            paragraphs.Children.Add(lines);
        }
        return paragraphs;
    }

    static TextBlock MessageText(string text) => new()
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Branding.Secondary
    };
}
