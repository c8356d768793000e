/*
 * Builds modal dark-themed dialogs entirely in code: plain messages, OK/Cancel confirmations, a
 * delete confirmation with a text preview, a one-line text prompt, and a marketplace lot card.
 * Every dialog starts from CreateShell, which makes an owned, centered window and passes it to
 * DarkWindowChrome for sizing and theming. The shell is then filled with controls from the shared
 * button, field and label factories. Each public dialog blocks on ShowDialog and reads the user's
 * choice from a local flag that only the affirmative button's click handler sets, so any other way
 * of closing counts as a negative answer. Fixed colors are frozen brushes from FreezeRgb, and
 * theme colors come from DarkWindowChrome.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarviRia.Operator.Helpers;

namespace GarviRia.Operator.UI;

/// <summary>
/// Holds no state: every call builds a new window and new controls, so nothing is shared between
/// dialogs except frozen brushes and DarkWindowChrome's brushes.
/// </summary>
internal static class DarkMessageBox
{
    /// <summary>
    /// Offers only an OK button and discards ShowCore's result. A null title falls back to the
    /// localized error title.
    /// </summary>
    public static void Show(Window owner, string message, string? title = null)
    {
        ShowCore(owner, message, title ?? Loc.Get("StrErrorTitle"), okCancel: false);
    }

    /// <summary>
    /// Returns true only when OK is clicked. Cancel, Escape or closing the window from its title
    /// bar all return false. A null title falls back to the localized market title.
    /// </summary>
    public static bool Confirm(Window owner, string message, string? title = null)
    {
        return ShowCore(owner, message, title ?? Loc.Get("StrMarketTitle"), okCancel: true);
    }

    public static bool ConfirmDelete(Window owner, string preview)
    {
        // Sizes the window to its content, so its height follows the stack. Width is held between
        // 340 and 420, and the window can't be resized.
        var win = CreateShell(Loc.Get("StrMarketDelete"), owner, sizeToContent: true);
        win.MinWidth = 340;
        win.MaxWidth = 420;
        win.ResizeMode = ResizeMode.NoResize;

        var stack = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = FreezeRgb(58, 26, 26),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = "🗑",
                FontSize = 18,
                Foreground = FreezeRgb(240, 106, 106),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headerText.Children.Add(new TextBlock
        {
            Text = Loc.Get("StrMarketDelete"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = DarkWindowChrome.TextBrush,
        });
        headerText.Children.Add(new TextBlock
        {
            Text = Loc.Get("StrMarketConfirmDelete"),
            FontSize = 12,
            Foreground = DarkWindowChrome.MutedBrush,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        header.Children.Add(headerText);
        stack.Children.Add(header);

        // A null preview counts as empty. Text longer than 120 characters keeps its first 117 and
        // gets an ellipsis, so a 150-character preview shows 118 characters. If nothing is left
        // after trimming, the preview box is left out.
        var previewText = (preview ?? "").Trim();
        if (previewText.Length > 120)
            previewText = previewText[..117] + "…";
        if (!string.IsNullOrEmpty(previewText))
        {
            stack.Children.Add(new Border
            {
                Background = DarkWindowChrome.FieldBrush,
                BorderBrush = DarkWindowChrome.BorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock
                {
                    Text = previewText,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = DarkWindowChrome.SecondaryTextBrush,
                    LineHeight = 18,
                },
            });
        }

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The Delete click handler captures this flag, and it stays false otherwise. Escape, the
        // Cancel button and the title-bar close button therefore all make the method return false.
        bool ok = false;

        // IsDefault means pressing Enter anywhere in the dialog activates Delete.
        var deleteBtn = new Button
        {
            Content = Loc.Get("StrMarketDelete"),
            Padding = new Thickness(16, 8, 16, 8),
            MinWidth = 110,
            Margin = new Thickness(0, 0, 8, 0),
            Background = FreezeRgb(74, 30, 30),
            Foreground = FreezeRgb(240, 106, 106),
            BorderBrush = FreezeRgb(106, 42, 42),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsDefault = true,
        };
        deleteBtn.Click += (_, _) =>
        {
            ok = true;
            win.DialogResult = true;
            win.Close();
        };

        var cancelBtn = CreateSecondaryButton(Loc.Get("StrMarketCancel"));
        // IsCancel makes Escape click this button. Its margin is reset to zero because it is the
        // last button in the row.
        cancelBtn.IsCancel = true;
        cancelBtn.Margin = new Thickness(0);
        cancelBtn.Click += (_, _) =>
        {
            win.DialogResult = false;
            win.Close();
        };

        btnPanel.Children.Add(deleteBtn);
        btnPanel.Children.Add(cancelBtn);
        stack.Children.Add(btnPanel);

        win.Content = stack;
        // Blocks until the window closes, and only then is the captured flag read.
        win.ShowDialog();
        return ok;
    }

    /// <summary>
    /// Setting Owner lets CenterOwner place the dialog over the owner window and keeps it above it,
    /// and it is hidden from the taskbar. Sizing and theming run after the base properties are set.
    /// Callers may still override size limits and ResizeMode on the returned window, as
    /// ConfirmDelete and Prompt do.
    /// </summary>
    public static Window CreateShell(string title, Window owner, bool sizeToContent = false)
    {
        var win = new Window
        {
            Title = title,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = DarkWindowChrome.BgBrush,
            Foreground = DarkWindowChrome.TextBrush,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            ShowInTaskbar = false,
        };
        DarkWindowChrome.ApplyStandardSize(win, sizeToContent);
        DarkWindowChrome.Apply(win);
        return win;
    }

    /// <summary>
    /// The right margin of 8 separates this button from a following one. Callers that place it last
    /// or alone reset the margin to zero.
    /// </summary>
    public static Button CreatePrimaryButton(string content) => new()
    {
        Content = content,
        Padding = new Thickness(16, 8, 16, 8),
        MinWidth = 100,
        Margin = new Thickness(0, 0, 8, 0),
        Background = DarkWindowChrome.PrimaryBtnBgBrush,
        Foreground = DarkWindowChrome.AccentBrush,
        BorderBrush = DarkWindowChrome.PrimaryBtnBorderBrush,
        BorderThickness = new Thickness(1),
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Has no margin, because it usually sits at the end of a button row.
    /// </summary>
    public static Button CreateSecondaryButton(string content) => new()
    {
        Content = content,
        Padding = new Thickness(16, 8, 16, 8),
        MinWidth = 90,
        Background = DarkWindowChrome.BtnBgBrush,
        Foreground = DarkWindowChrome.SecondaryTextBrush,
        BorderBrush = DarkWindowChrome.BtnBorderBrush,
        BorderThickness = new Thickness(1),
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Null text becomes an empty string. In multiline mode, Enter inserts a new line instead of
    /// triggering a default button, and the box has a fixed height of 100 and scrolls vertically.
    /// </summary>
    public static TextBox CreateField(string? text = null, bool multiline = false)
    {
        var box = new TextBox
        {
            Text = text ?? "",
            Margin = new Thickness(0, 0, 0, 10),
            Background = DarkWindowChrome.FieldBrush,
            Foreground = DarkWindowChrome.TextBrush,
            BorderBrush = DarkWindowChrome.BorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            CaretBrush = DarkWindowChrome.AccentBrush,
            SelectionBrush = DarkWindowChrome.PrimaryBtnBgBrush,
        };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.MinHeight = 80;
            box.Height = 100;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.TextWrapping = TextWrapping.Wrap;
        }
        return box;
    }

    public static TextBlock CreateLabel(string text) => new()
    {
        Text = text,
        Foreground = DarkWindowChrome.MutedBrush,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// Returns the trimmed text only when OK was clicked and something is left after trimming. For
    /// example, "  abc " gives "abc". Cancel, Escape, closing the window or whitespace-only input
    /// all give null.
    /// </summary>
    public static string? Prompt(Window owner, string title, string label, string initial)
    {
        var win = CreateShell(title, owner, sizeToContent: true);
        win.MinWidth = 360;
        win.MaxWidth = 480;
        win.ResizeMode = ResizeMode.NoResize;

        var field = CreateField(initial);
        field.Margin = new Thickness(0, 0, 0, 14);
        // Selects the initial text so that typing replaces it. Focus is set later, in the Loaded
        // handler, because the field can't take keyboard focus before the window is shown.
        field.SelectAll();

        var stack = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
        stack.Children.Add(CreateLabel(label));
        stack.Children.Add(field);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        bool ok = false;
        // The "OK" label is a literal and isn't localized, unlike the Cancel label.
        var okBtn = CreatePrimaryButton("OK");
        okBtn.IsDefault = true;
        okBtn.Click += (_, _) => { ok = true; win.DialogResult = true; win.Close(); };
        var cancelBtn = CreateSecondaryButton(Loc.Get("StrMarketCancel"));
        cancelBtn.IsCancel = true;
        cancelBtn.Margin = new Thickness(0);
        cancelBtn.Click += (_, _) => { win.DialogResult = false; win.Close(); };
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        stack.Children.Add(btnPanel);

        win.Content = stack;
        // Subscribes before ShowDialog, because Loaded fires during that call.
        win.Loaded += (_, _) => field.Focus();
        win.ShowDialog();
        if (!ok) return null;
        var result = (field.Text ?? "").Trim();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// Returns true only in Buy mode when Buy is clicked. In any other mode the single OK button is
    /// both default and cancel, so Enter, Escape and a click all close the card and return false.
    /// </summary>
    public static bool ShowLotCard(
        Window owner,
        string lotTitle,
        string? description,
        string? seller,
        string? price,
        string? status,
        LotCardMode mode)
    {
        var win = CreateShell(Loc.Get("StrMarketTitle"), owner, sizeToContent: false);

        var root = new DockPanel { Margin = new Thickness(16) };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // In a DockPanel, children docked to the bottom stack upward in the order they are added.
        // Actions, fee hint and meta are added in that order, so the buttons sit lowest and the
        // meta grid sits above the fee hint. The content panel is added last and fills whatever
        // space remains.
        DockPanel.SetDock(actions, Dock.Bottom);
        bool confirmed = false;
        if (mode == LotCardMode.Buy)
        {
            var buyBtn = CreatePrimaryButton(Loc.Get("StrMarketBuy"));
            buyBtn.MinWidth = 120;
            buyBtn.IsDefault = true;
            buyBtn.Click += (_, _) => { confirmed = true; win.DialogResult = true; win.Close(); };
            var cancelBtn = CreateSecondaryButton(Loc.Get("StrMarketCancel"));
            cancelBtn.IsCancel = true;
            cancelBtn.Margin = new Thickness(0);
            cancelBtn.Click += (_, _) => { win.DialogResult = false; win.Close(); };
            actions.Children.Add(buyBtn);
            actions.Children.Add(cancelBtn);
        }
        else
        {
            var okBtn = CreatePrimaryButton("OK");
            okBtn.IsDefault = true;
            // One button acts as both default and cancel, so Enter and Escape both dismiss the
            // card without setting confirmed.
            okBtn.IsCancel = true;
            okBtn.Margin = new Thickness(0);
            okBtn.Click += (_, _) => { win.DialogResult = true; win.Close(); };
            actions.Children.Add(okBtn);
        }

        var feeHint = new TextBlock
        {
            Text = Loc.Get("StrMarketFeeHint"),
            Foreground = FreezeRgb(95, 111, 132),
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
        };
        DockPanel.SetDock(feeHint, Dock.Bottom);

        // Status matching ignores case. "sold" and "open" map to localized strings, null or
        // whitespace shows a dash, and any other value is shown as given. For example, "OPEN"
        // shows the localized open text and "pending" shows "pending".
        var st = status ?? "";
        var statusText = string.Equals(st, "sold", StringComparison.OrdinalIgnoreCase)
            ? Loc.Get("StrMarketStatusSold")
            : string.Equals(st, "open", StringComparison.OrdinalIgnoreCase)
                ? Loc.Get("StrMarketStatusOpen")
                : string.IsNullOrWhiteSpace(st) ? "—" : st;

        // Three equal star columns, one each for seller, price and status. A null seller or price
        // shows a dash.
        var meta = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.Children.Add(MakeMetaCell(Loc.Get("StrMarketLotSeller"), seller ?? "—", 0));
        meta.Children.Add(MakeMetaCell(Loc.Get("StrMarketLotPrice"), price ?? "—", 1));
        meta.Children.Add(MakeMetaCell(Loc.Get("StrMarketLotStatus"), statusText, 2));
        DockPanel.SetDock(meta, Dock.Bottom);

        var content = new DockPanel { LastChildFill = true };

        // The sold badge depends only on the mode argument, not on the status string. A card can
        // therefore show the badge while its status cell reads something else.
        if (mode == LotCardMode.Sold)
        {
            var soldBadge = new Border
            {
                Background = FreezeRgb(42, 24, 24),
                BorderBrush = FreezeRgb(90, 42, 42),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 12),
                Child = new TextBlock
                {
                    Text = Loc.Get("StrMarketSold"),
                    Foreground = FreezeRgb(240, 154, 58),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            DockPanel.SetDock(soldBadge, Dock.Top);
            content.Children.Add(soldBadge);
        }

        // A blank or whitespace title is shown as a dash.
        var titleBlock = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(lotTitle) ? "—" : lotTitle,
            Foreground = DarkWindowChrome.TextBrush,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
        };
        DockPanel.SetDock(titleBlock, Dock.Top);
        content.Children.Add(titleBlock);

        var descLabel = CreateLabel(Loc.Get("StrMarketLotDesc"));
        DockPanel.SetDock(descLabel, Dock.Top);
        content.Children.Add(descLabel);

        // The description border is not docked. As the last child of the content panel, it fills
        // the remaining height, and its scroll viewer scrolls long descriptions vertically while
        // wrapping them horizontally.
        var descBorder = new Border
        {
            Background = DarkWindowChrome.FieldBrush,
            BorderBrush = DarkWindowChrome.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 6, 8),
        };
        var descScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(description) ? "—" : description,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = DarkWindowChrome.SecondaryTextBrush,
            },
        };
        descBorder.Child = descScroll;
        content.Children.Add(descBorder);

        // The order of adding sets the docking layout: the bottom-docked parts first, then
        // content, which fills the rest.
        root.Children.Add(actions);
        root.Children.Add(feeHint);
        root.Children.Add(meta);
        root.Children.Add(content);
        win.Content = root;
        win.ShowDialog();
        return confirmed;
    }

    /// <summary>
    /// Builds a label/value pair and places it in the given grid column. The first column has no
    /// left margin, so it lines up with the card's left edge, and the others get 6 on each side.
    /// Values that are too long for their equal-width column are cut with a character ellipsis.
    /// </summary>
    private static UIElement MakeMetaCell(string label, string value, int column)
    {
        var cell = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 6, 0, 6, 0) };
        cell.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = DarkWindowChrome.MutedBrush,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2),
        });
        cell.Children.Add(new TextBlock
        {
            Text = value,
            Foreground = DarkWindowChrome.AccentBrush,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Each call creates a new brush and freezes it. A frozen brush can't be changed afterward and
    /// can be used by any control without further copying by WPF.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush FreezeRgb(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shared by Show and Confirm. The button row is docked at the bottom and added before the
    /// scroll viewer, so the message fills the space above it and scrolls when it is long. When
    /// okCancel is false, no button has IsCancel, so Escape doesn't close the dialog. The result is
    /// true only when OK is clicked.
    /// </summary>
    private static bool ShowCore(Window owner, string message, string title, bool okCancel)
    {
        var win = CreateShell(title, owner, sizeToContent: false);
        var dock = new DockPanel { Margin = new Thickness(16) };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        DockPanel.SetDock(btnPanel, Dock.Bottom);
        bool ok = false;
        var okBtn = CreatePrimaryButton("OK");
        okBtn.IsDefault = true;
        // Setting DialogResult records the answer for ShowDialog, but the method returns the
        // captured ok flag instead.
        okBtn.Click += (_, _) => { ok = true; win.DialogResult = true; win.Close(); };
        btnPanel.Children.Add(okBtn);
        if (okCancel)
        {
            var cancelBtn = CreateSecondaryButton(Loc.Get("StrMarketCancel"));
            cancelBtn.IsCancel = true;
            cancelBtn.Margin = new Thickness(0);
            cancelBtn.Click += (_, _) => { win.DialogResult = false; win.Close(); };
            btnPanel.Children.Add(cancelBtn);
        }
        dock.Children.Add(btnPanel);

        dock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = DarkWindowChrome.TextBrush,
                LineHeight = 20,
            },
        });

        win.Content = dock;
        win.ShowDialog();
        // Returns false when the user closes the window from its title bar, even if only an OK
        // button was offered.
        return ok;
    }
}
