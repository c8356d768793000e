/*
 * Runs the market view's side columns, its toast notifications and a few local-storage helpers.
 * The left column shows the scripts panel, the chats panel or nothing. Its mode and the
 * participants column's visibility are read from settings, laid out into grid widths and saved
 * back whenever a toggle button changes them. The chats rail blinks while chats outside the open
 * column need attention. Read positions and closed direct-message peers are saved as JSON through
 * one chained background task, so writes reach disk in the order they were requested. Toasts stack
 * newest-first in a host panel, animate in, and fade out after a hold timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI
{
    public partial class MarketView
    {
        /// <summary>
        /// The first entry adds U+FE0F after the heart, which asks for emoji rather than text
        /// presentation.
        /// </summary>
        private static readonly string[] QuickReactions =
            { "❤\uFE0F", "🔥", "👍", "🤝", "💯", "🫡", "🤣", "🥰", "😁" };

        /// <summary>
        /// Static, so one cache is shared by every view instance; keys match regardless of letter
        /// case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, GroupMediaLocalEntry> GroupMediaLocalByRel =
            new ConcurrentDictionary<string, GroupMediaLocalEntry>(StringComparer.OrdinalIgnoreCase);

        private static readonly Brush ReviewFrameNormalBrush = MarketBrushes.Freeze(30, 40, 54);
        private static readonly Brush ReviewLimitNormalBrush = MarketBrushes.Freeze(138, 155, 176);
        private static readonly Brush ReviewLimitAlertBrush = MarketBrushes.Freeze(240, 106, 106);

        /// <summary>
        /// One cached entry: a path for the animated form plus a still image.
        /// </summary>
        private sealed class GroupMediaLocalEntry
        {
            public string AnimPath;
            public ImageSource Still;
        }

        // The background writes of the local JSON files run one after another, in the order they
        // were asked for, so an older snapshot never lands after a newer one.
        private Task _localFileWrites = Task.CompletedTask;

        private void SaveReadPositions()
        {
            // If copying the read positions throws, nothing is written this time.
            Dictionary<string, long> snapshot;
            try { snapshot = _lastReadByChannel.ToDictionary(kv => kv.Key, kv => kv.Value); }
            catch { return; }
            // Serializing on the calling thread fixes the snapshot now, so later changes to the
            // map cannot leak into this write.
            var json = JsonSerializer.Serialize(snapshot);
            var path = ReadPositionsPath();
            // Chaining onto the previous write task makes the writes run one at a time in request
            // order; a failed write is swallowed and does not stop the ones queued after it.
            _localFileWrites = _localFileWrites.ContinueWith(_ =>
            {
                try { File.WriteAllText(path, json); } catch { }
            }, TaskScheduler.Default);
        }

        private string ClosedDmPath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarviRia", "Operator");
            // Creating the directory on every call means callers can write to the returned path
            // without checking that the folder exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "market_dm_closed.json");
        }

        private void LoadClosedDmPeers()
        {
            try
            {
                var path = ClosedDmPath();
                // A missing file just leaves the closed set as it is.
                if (!File.Exists(path)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A root that is not a JSON array is ignored rather than treated as an error.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // A non-string element makes GetString throw, so the catch below abandons the
                    // rest of the array; logins added before that point stay in the set.
                    var login = el.GetString();
                    if (!string.IsNullOrWhiteSpace(login))
                        _closedDmPeers.Add(login);
                }
            }
            catch { }
        }

        private void SaveClosedDmPeers()
        {
            // Sorting keeps the file contents in a stable order for the same set of logins.
            var json = JsonSerializer.Serialize(_closedDmPeers.OrderBy(x => x).ToList());
            var path = ClosedDmPath();
            _localFileWrites = _localFileWrites.ContinueWith(_ =>
            {
                try { File.WriteAllText(path, json); } catch { }
            }, TaskScheduler.Default);
        }

        private async Task UpgradeAvatarAsync(MessageVm vm)
        {
            // System messages and messages without a sender have no avatar to fetch.
            if (_settings == null || vm.IsSystem || string.IsNullOrEmpty(vm.Sender))
                return;
            string url = GarviRia.Operator.Services.AuthService.AvatarUrl(_settings, vm.Sender);
            var photo = await AvatarHelper.TryLoadPhotoAsync(vm.Sender, url, 128);
            // A null photo leaves whatever avatar is already shown.
            if (photo == null)
                return;
            // ApplyPhotoToUi is run through the dispatcher so it updates the UI on the UI thread.
            await Dispatcher.InvokeAsync(() => ApplyPhotoToUi(vm.Sender, photo));
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree; the root itself counts, the first
        /// match wins and null means none was found.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv) return sv;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var r = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (r != null) return r;
            }
            return null;
        }

        // === Side panels control ===========================================
        // Режимы левой колонки: 0 – нет, 1 – ScriptsPanel, 2 – ChatsPanel.

        /// <summary>Применяет сохранённое состояние панелей из настроек: режим левой колонки,
        /// видимость участников и пропорцию колонок обозревателя скриптов.</summary>
        private void ApplySidePanelsFromSettings()
        {
            if (_settings == null) return;
            // An out-of-range stored value is clamped, so 5 becomes 2 and -1 becomes 0; the
            // clamped value is not written back.
            _leftPanelKind = Math.Clamp(_settings.MarketLeftPanelKind, 0, 2);
            _participantsPanelVisible = _settings.MarketParticipantsPanelVisible;
            ApplySidePanelsLayout();
            ApplyScriptsBrowserSplitterRatio(_settings.MarketScriptsFoldersRatio);
            ApplyChatsRailBlink();
        }

        /// <summary>Раскладывает колонки по режимам без изменения сохранённого состояния
        /// (см. ApplySidePanelsFromSettings для запуска с диска).</summary>
        private void ApplySidePanelsLayout()
        {
            bool inScripts = _leftPanelKind == 1;
            bool inChats = _leftPanelKind == 2;
            // Одна общая левая колонка: показывается либо ScriptsPanel, либо ChatsPanel.
            bool leftVisible = inScripts || inChats;

            ScriptsPanel.Visibility = inScripts ? Visibility.Visible : Visibility.Collapsed;
            ChatsPanel.Visibility = inChats ? Visibility.Visible : Visibility.Collapsed;
            ScriptsColBorder.Visibility = leftVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnToggleScripts.ToolTip = Loc.Get(inScripts ? "StrMarketHideScripts" : "StrMarketShowScripts");
            BtnToggleScripts.Opacity = inScripts ? 1.0 : 0.85;
            BtnToggleChats.ToolTip = Loc.Get(inChats ? "StrMarketHideChats" : "StrMarketShowChats");
            // While the rail needs attention, the button's opacity belongs to ApplyChatsRailBlink,
            // which pins it at full.
            if (!NeedsChatsRailAttention())
                BtnToggleChats.Opacity = inChats ? 1.0 : 0.85;

            bool visible = _participantsPanelVisible;
            PresencePanel.Visibility = visible
                ? Visibility.Visible : Visibility.Collapsed;
            PresenceColBorder.Visibility = visible
                ? Visibility.Visible : Visibility.Collapsed;
            BtnToggleParticipants.ToolTip = Loc.Get(visible
                ? "StrMarketHideParticipants" : "StrMarketShowParticipants");
            BtnToggleParticipants.Opacity = visible ? 1.0 : 0.85;

            // Widths are recalculated after visibility changes so a hidden column collapses to
            // zero.
            UpdateSidePanelColumnWidths();
            ApplyChatsRailBlink();
        }

        /// <summary>Ширины колонок: левая 280 px, присутствие — 10 % ширины окна,
        /// центральный чат — остаток.</summary>
        private void UpdateSidePanelColumnWidths()
        {
            double total = ActualWidth;
            // Before the first layout ActualWidth is 0, so widths are left alone until SizeChanged
            // calls this again.
            if (total <= 0) return;
            bool leftVisible = _leftPanelKind == 1 || _leftPanelKind == 2;
            ColScriptsRail.Width = new GridLength(RailColumnWidth);
            ColPresenceRail.Width = new GridLength(RailColumnWidth);
            // Minimum widths are cleared so a hidden column can really shrink to zero.
            ColScripts.MinWidth = 0;
            ColPresence.MinWidth = 0;
            ColScripts.Width = leftVisible
                ? new GridLength(LeftPanelWidthPx) : new GridLength(0);
            // The presence width scales with the view: a ratio of 0.1 on a 1200-px view gives 120
            // px.
            ColPresence.Width = _participantsPanelVisible
                ? new GridLength(total * PresencePanelRatio)
                : new GridLength(0);
            // Центральный чат — всё оставшееся.
            ColChat.Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>Задаёт пропорцию колонок «Папки» / GFL: доля в (0.15..0.85),
        /// иначе — значение по умолчанию.</summary>
        private void ApplyScriptsBrowserSplitterRatio(double foldersRatio)
        {
            // Both bounds are exclusive, so exactly 0.15 or 0.85 also falls back to the default;
            // 0.3 gives star widths of 0.3 and 0.7.
            double a = (foldersRatio > 0.15 && foldersRatio < 0.85)
                ? foldersRatio
                : DefaultScriptsFoldersRatio;
            double b = 1.0 - a;
            ColScriptsFolders.Width = new GridLength(a, GridUnitType.Star);
            ColScriptsGfl.Width = new GridLength(b, GridUnitType.Star);
        }

        /// <summary>После отпускания разделителя «Папки» — GFL: запомнить долю;
        /// min/max ширины панелей не меняем.</summary>
        private void ScriptsBrowserSplitter_DragCompleted(
            object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (_settings == null)
                return;

            // Actual widths after the drag give the ratio the user chose, for example 300 and 700
            // px give 0.3.
            double wf = ColScriptsFolders.ActualWidth;
            double wn = ColScriptsGfl.ActualWidth;
            double sum = wf + wn;
            // A sum under one pixel means the columns are collapsed, and no meaningful ratio
            // exists.
            if (sum < 1)
                return;

            double ratio = wf / sum;
            // Same exclusive bounds as ApplyScriptsBrowserSplitterRatio, so any saved ratio is
            // accepted again on the next load.
            if (ratio <= 0.15 || ratio >= 0.85)
                return;
            // Changes under 0.001 are not saved, which avoids a settings write for a click without
            // a real drag.
            if (Math.Abs(ratio - _settings.MarketScriptsFoldersRatio) < 0.001)
                return;

            _settings.MarketScriptsFoldersRatio = ratio;
            _settings.Save();
        }

        private void MarketView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width matters, because the presence column is sized as a share of the view's
            // width.
            if (e.WidthChanged)
                UpdateSidePanelColumnWidths();
        }

        /// <summary>Сохраняет текущее состояние панелей в настройки.</summary>
        private void PersistSidePanels()
        {
            if (_settings == null)
                return;
            _settings.MarketLeftPanelKind = _leftPanelKind;
            _settings.MarketParticipantsPanelVisible = _participantsPanelVisible;
            _settings.Save();
        }

        private void SetLeftPanelKind(int kind)
        {
            kind = Math.Clamp(kind, 0, 2);
            // Re-selecting the current mode returns early, so there is no layout pass and no
            // settings save.
            if (_leftPanelKind == kind) return;
            _leftPanelKind = kind;
            ApplySidePanelsLayout();
            PersistSidePanels();

            // Opening chats reruns the blink check, which always stops the blink while that column
            // is open.
            if (kind == 2)
            {
                ClearChatsRailAttentionOnOpen();
            }
        }

        private void SetParticipantsPanelVisible(bool visible)
        {
            // An unchanged value is ignored, so no settings save happens.
            if (_participantsPanelVisible == visible) return;
            _participantsPanelVisible = visible;
            ApplySidePanelsLayout();
            PersistSidePanels();
        }

        private void BtnToggleScripts_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the scripts button with scripts open hides the column; with chats open it
            // switches straight to scripts.
            SetLeftPanelKind(_leftPanelKind == 1 ? 0 : 1);
        }

        private void BtnToggleChats_Click(object sender, RoutedEventArgs e)
        {
            SetLeftPanelKind(_leftPanelKind == 2 ? 0 : 2);
        }

        private void BtnToggleParticipants_Click(object sender, RoutedEventArgs e)
        {
            SetParticipantsPanelVisible(!_participantsPanelVisible);
        }

        // ---------------------------------------------------------------
        // Chats rail attention blink
        // ---------------------------------------------------------------

        private bool NeedsChatsRailAttention()
        {
            // With the chats column open, the user can already see the chats, so the rail never
            // blinks.
            if (_leftPanelKind == 2)
                return false;
            if (_globalReplyAttention)
                return true;
            // The global chat is left out here; only the reply flag above brings it into play.
            return _chatList.Any(c => !c.IsGlobal && (c.NeedsAttention || c.UnreadCount > 0));
        }

        /// <summary>При открытии колонки чатов пересчитывает мигание.</summary>
        private void ClearChatsRailAttentionOnOpen()
        {
            ApplyChatsRailBlink();
        }

        private void ApplyChatsRailBlink()
        {
            // Either control can be null if this runs before they exist, so it does nothing then.
            if (ChatsRailChrome == null || BtnToggleChats == null) return;

            // Passing null removes the running animation so the local values set next take effect.
            ChatsRailChrome.BeginAnimation(OpacityProperty, null);
            ChatsRailChrome.Opacity = 1;
            // Frozen brushes cannot be animated and have nothing to stop, so only an unfrozen old
            // brush is cleared.
            if (ChatsRailChrome.BorderBrush is SolidColorBrush solidOld && !solidOld.IsFrozen)
                solidOld.BeginAnimation(SolidColorBrush.ColorProperty, null);

            if (!NeedsChatsRailAttention())
            {
                ChatsRailChrome.BorderThickness = new Thickness(0);
                ChatsRailChrome.BorderBrush = System.Windows.Media.Brushes.Transparent;
                BtnToggleChats.Opacity = _leftPanelKind == 2 ? 1.0 : 0.85;
                return;
            }

            BtnToggleChats.Opacity = 1;
            ChatsRailChrome.BorderThickness = new Thickness(1.5);
            var idle = Color.FromRgb(42, 53, 69);
            var alert = Color.FromRgb(240, 154, 58);
            // A new brush is made for each blink, because the Transparent brush used in the idle
            // state is frozen and cannot be animated.
            var brush = new SolidColorBrush(idle);
            ChatsRailChrome.BorderBrush = brush;
            // Each 550 ms leg reverses, so one full colour and opacity pulse takes 1.1 s and
            // repeats until the next call clears it.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(idle, alert,
                TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            ChatsRailChrome.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.55,
                TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }

        // ---------------------------------------------------------------
        // Toasts — всплывающие уведомления
        // ---------------------------------------------------------------

        private void ShowToast(string message, ToastKind kind = ToastKind.Success)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            if (!Dispatcher.CheckAccess())
            {
                // Calls from other threads are queued to the UI thread and return at once, without
                // waiting for the toast to appear.
                Dispatcher.BeginInvoke(new Action(() => ShowToast(message, kind)));
                return;
            }
            if (ToastHost == null) return;

            // Не больше четырёх карточек — самое раннее уходит первым.
            while (ToastHost.Children.Count >= ToastMaxVisible)
                ToastHost.Children.RemoveAt(ToastHost.Children.Count - 1);

            // Kinds without their own colour fall through to the last accent.
            Color accent = kind switch
            {
                ToastKind.Success => Color.FromRgb(0x3D, 0xDC, 0x97),
                ToastKind.Warning => Color.FromRgb(0xE8, 0xB8, 0x4A),
                ToastKind.Error => Color.FromRgb(0xF0, 0x6A, 0x6A),
                _ => Color.FromRgb(0x5B, 0xBE, 0xFF),
            };

            // The card starts 10 px up and transparent, and the animations below bring it into
            // place.
            var slide = new TranslateTransform(0, -10);

            var bar = new Border
            {
                Width = 3,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(accent),
                Margin = new Thickness(0, 1, 12, 1),
                VerticalAlignment = VerticalAlignment.Stretch
            };
            DockPanel.SetDock(bar, Dock.Left);

            var content = new DockPanel { LastChildFill = true };
            content.Children.Add(bar);
            content.Children.Add(new TextBlock
            {
                Text = message.Trim(),
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xF7)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x22, 0x2E)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x35, 0x45)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 16, 10),
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 220,
                MaxWidth = 420,
                Opacity = 0,
                RenderTransform = slide,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.45,
                    Color = Colors.Black
                },
                Child = content
            };

            ToastHost.Children.Insert(0, card);

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var slideIn = new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            card.BeginAnimation(OpacityProperty, fadeIn);
            slide.BeginAnimation(TranslateTransform.YProperty, slideIn);

            // Each toast has its own timer, which stops itself on the first tick so the dismissal
            // runs once.
            var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastHoldSeconds) };
            hold.Tick += (_, _) =>
            {
                hold.Stop();
                DismissToast(card, slide);
            };
            hold.Start();
        }

        private void DismissToast(Border card, TranslateTransform slide)
        {
            // The card may already have been pushed out by the trim in ShowToast, in which case
            // there is nothing to dismiss.
            if (ToastHost == null || !ToastHost.Children.Contains(card)) return;

            // Starting from the current opacity and offset means a dismissal during the fade-in
            // continues from where it is, with no jump.
            var fadeOut = new DoubleAnimation(card.Opacity, 0, TimeSpan.FromMilliseconds(220))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            var slideOut = new DoubleAnimation(slide.Y, -8, TimeSpan.FromMilliseconds(220))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            // The card is removed from the host only after the fade finishes, so it does not
            // vanish abruptly.
            fadeOut.Completed += (_, _) => ToastHost.Children.Remove(card);

            card.BeginAnimation(OpacityProperty, fadeOut);
            slide.BeginAnimation(TranslateTransform.YProperty, slideOut);
        }
    }
}
