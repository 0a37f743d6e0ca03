/*
 * Builds a borderless, non-activating update notice in code, owned by the launcher window. The
 * constructor stacks text blocks and buttons whose fonts, brushes and fixed labels are resource
 * references, so they follow later resource changes. Only the body and notes are written directly,
 * by Refresh, which reruns on every Loc.Changed. The buttons just raise RestartClicked or
 * LaterClicked and take no action themselves. Place recomputes the position whenever the owner
 * moves, this window loads or its size changes. The Closed handler unhooks both subscriptions, so
 * the static Loc event and the owner stop referencing a closed window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ALLELIN.Core.Update;

/// <summary>The "new launcher ready" message as a small borderless window over the launcher.
/// Placed bottom-right by the owner's LocationChanged, so it moves with the launcher, and
/// ShowActivated=false keeps it from taking focus. Strings come from Loc keys.</summary>
public sealed class UpdatePrompt : Window
{
    /// <summary>
    /// Set as plain text rather than a resource reference, because the message needs the version
    /// substituted for "v".
    /// </summary>
    private readonly TextBlock _body;
    private readonly TextBlock _notes;
    private readonly string _version;
    private readonly UpdateInfo _info;

    public event Action? RestartClicked;
    public event Action? LaterClicked;

    public UpdatePrompt(Window owner, UpdateInfo info, bool required)
    {
        _info = info;
        // Shortened once here; each Refresh after a language change reuses it.
        _version = UpdatePolicy.Short(info.Version);
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        // The width stays fixed at 380 while the height follows content, so wrapped text and the
        // optional required line grow the window. SizeChanged then re-places it so the bottom edge
        // keeps its offset.
        SizeToContent = SizeToContent.Height;
        Width = 380;
        Background = new SolidColorBrush(Color.FromRgb(11, 18, 32));
        UseLayoutRounding = true;
        SetResourceReference(TitleProperty, "updTitle");
        SetResourceReference(FontFamilyProperty, "F.Sans.400");

        var panel = new StackPanel();
        panel.Children.Add(Text("updTitle", 15, "Ink", "F.Sans.600"));
        _body = Text(null, 13, "Muted", "F.Sans.400");
        _body.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(_body);
        // A required update adds this notice, and the check at 331 leaves out Later, so Restart is
        // the only button.
        if (required)
        {
            var requiredText = Text("updRequired", 12.5, "Soft", "F.Sans.500");
            requiredText.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(requiredText);
        }
        _notes = Text(null, 12, "Dim1", "F.Sans.400");
        _notes.Margin = new Thickness(0, 8, 0, 0);
        // Long notes are capped at 80 units high and cut with an ellipsis, so they cannot stretch
        // the window.
        _notes.MaxHeight = 80;
        _notes.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(_notes);
        var uac = Text("updUac", 11.5, "Dim1", "F.Sans.400");
        uac.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(uac);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        if (!required)
        {
            var later = Button("updLater", false);
            later.Click += (_, _) => LaterClicked?.Invoke();
            later.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(later);
        }
        var restart = Button("updRestart", true);
        restart.Click += (_, _) => RestartClicked?.Invoke();
        buttons.Children.Add(restart);
        panel.Children.Add(buttons);

        Content = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = TryFindResource("Line25") as Brush ?? Brushes.Gray,
            Padding = new Thickness(18, 16, 18, 16),
            Child = panel,
        };

        // This first call fills the body and notes before the window is shown; later calls come
        // only from Loc.Changed.
        Refresh();
        Loc.Changed += Refresh;
        Closed += (_, _) =>
        {
            Loc.Changed -= Refresh;
            if (Owner is not null) Owner.LocationChanged -= Place;
        };
        owner.LocationChanged += Place;
        Loaded += (_, _) => Place(null, null);
        SizeChanged += (_, _) => Place(null, null);
    }

    private void Refresh()
    {
        _body.Text = Loc.T("updBody", ("v", _version));
        var notes = _info.NotesFor(Loc.Current);
        _notes.Text = notes;
        // Empty or whitespace notes collapse the block, so its top margin leaves no gap.
        _notes.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Bottom-right over the launcher: 28px in from its right edge, 92px up from its bottom.</summary>
    private void Place(object? s, EventArgs? e)
    {
        if (Owner is null) return;
        // Example: an owner at Left 100 and 1200 wide with this window 380 wide gives 100 + 1200 -
        // 380 - 28 = 892. Top works the same way with the heights and 92.
        Left = Owner.Left + Owner.ActualWidth - ActualWidth - 28;
        Top = Owner.Top + Owner.ActualHeight - ActualHeight - 92;
    }

    private TextBlock Text(string? key, double size, string brush, string font)
    {
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        t.SetResourceReference(TextBlock.FontFamilyProperty, font);
        if (key is not null) t.SetResourceReference(TextBlock.TextProperty, key);
        return t;
    }

    /// <summary>Button on the "Bare" style. Primary = the launcher's red fill with a hover state;
    /// the other one gets a faint translucent fill and a muted label.</summary>
    private Button Button(string key, bool primary)
    {
        var label = Text(key, 13, "Ink", primary ? "F.Sans.600" : "F.Sans.500");
        label.TextWrapping = TextWrapping.NoWrap;
        var b = new Button { Content = label, Padding = new Thickness(16, 8, 16, 8), MinWidth = 96 };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Bare");
        if (primary)
        {
            b.SetResourceReference(Control.BackgroundProperty, "BloodFill");
            // Hover swaps resource keys instead of fixed brushes, so both states still follow
            // resource changes.
            b.MouseEnter += (_, _) => b.SetResourceReference(Control.BackgroundProperty, "BloodHover");
            b.MouseLeave += (_, _) => b.SetResourceReference(Control.BackgroundProperty, "BloodFill");
        }
        else
        {
            // White at alpha 20 of 255, a faint fill over the dark background.
            b.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }
}
