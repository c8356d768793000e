/*
 * Runs the market overlays of the chat view: creating a lot from a script, a rename prompt, the
 * lot card, editing one's own lot, reviewing a bought lot and listing a user's reviews. Each
 * overlay opens through ShowMarketOverlay and closes through HideMarketOverlay. What the open
 * overlay will act on is kept in fields (_scriptRenameOkAction, _createLotOkAction, _lotCardTcs,
 * _editLotId, _reviewLotId), which are set when it is shown and cleared when it is hidden. The lot
 * card hands the user's choice back as a Task from a TaskCompletionSource, and TryOpenLotAsync
 * awaits that Task to decide between buying, editing and reviewing. Backdrop clicks and cancel
 * buttons close an overlay without acting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace GarviRia.Operator.UI
{
    public partial class MarketView : System.Windows.Controls.UserControl, IDisposable
    {
        // -------------------- creating a Lot from a script --------------

        private void BeginCreateLotForScript(string scriptRel)
        {
            // Nothing opens without a market client and a script path.
            if (_market is null || string.IsNullOrEmpty(scriptRel)) return;
            ApplyScriptSelection(scriptRel);
            // Finds the script's row by case-insensitive path so the contents list shows it as
            // selected.
            var item = _scriptContents.FirstOrDefault(i =>
                string.Equals(i.RelPath, scriptRel, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                // The flag is raised only for this assignment, so code that checks it can skip
                // this selection made by the code itself.
                _suppressScriptContentSelect = true;
                ScriptsContentsList.SelectedItem = item;
                _suppressScriptContentSelect = false;
            }
            // This callback runs only after CreateLotOk_Click has validated the form, so price is
            // already a whole-number string of at least 1.
            ShowCreateLotOverlay(scriptRel, async (title, desc, price) =>
            {
                try
                {
                    // The chat is read before the await, because the comparison below needs the
                    // chat the lot was created in, not the one open when the reply arrives.
                    string channel = _channel;
                    var msg = await _market.CreateLotAsync(channel, title, desc, price, scriptRel);
                    // After a switch the open list is another chat's, so the lot goes to the list
                    // of the chat it was created in.
                    if (!string.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase))
                    {
                        AppendToChannelCache(channel, MessageVm.From(msg, _login, _settings));
                        return;
                    }
                    // Skips the insert when a message with the same Id is already listed, so the
                    // lot never appears twice.
                    if (!_messages.Any(m => m.Id == msg.Id))
                    {
                        InsertMessageSorted(MessageVm.From(msg, _login, _settings));
                        // After the insert, the list is regrouped, pinned to the bottom, scrolled
                        // to the end and marked read, so the creator lands on their own new lot.
                        ApplyTelegramGrouping(_messages);
                        _stickToBottom = true;
                        ScrollMessagesToEnd();
                        MarkChannelReadToEnd();
                    }
                }
                catch (Exception ex) { ShowChatAlert(ex.Message); }
            });
        }

        // -------------------- rename overlay ----------------------------

        private void ShowScriptRename(string title, string label, string initial, Action<string> onOk)
        {
            // Hiding the overlay clears this callback, so it can never fire once the prompt is
            // gone.
            _scriptRenameOkAction = onOk;
            TxtScriptRenameTitle.Text = title;
            TxtScriptRenameLabel.Text = label;
            TxtScriptRenameInput.Text = initial ?? "";
            ShowMarketOverlay(ScriptRenameOverlay);
            // Input priority runs after the dispatcher's Render and Loaded work, so the box is
            // already visible and laid out when it takes focus and selects its text.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TxtScriptRenameInput.Focus();
                TxtScriptRenameInput.SelectAll();
            }));
        }

        private void HideScriptRename()
        {
            HideMarketOverlay(ScriptRenameOverlay);
            _scriptRenameOkAction = null;
        }

        private void ScriptRenameOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideScriptRename();
            e.Handled = true;
        }

        /// <summary>
        /// Marking the click inside the card handled stops it from bubbling to the backdrop
        /// handler, which would close the overlay.
        /// </summary>
        private void ScriptOverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ScriptRenameCancel_Click(object sender, RoutedEventArgs e)
        {
            HideScriptRename();
            e.Handled = true;
        }

        private void ScriptRenameOk_Click(object sender, RoutedEventArgs e)
        {
            var val = (TxtScriptRenameInput.Text ?? "").Trim();
            // The callback is copied first because HideScriptRename sets _scriptRenameOkAction to
            // null.
            var action = _scriptRenameOkAction;
            HideScriptRename();
            // Blank or whitespace-only input just closes the prompt without calling the action.
            if (!string.IsNullOrEmpty(val) && action != null) action(val);
            e.Handled = true;
        }

        private void TxtScriptRenameInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the OK handler, passing the KeyEventArgs as its RoutedEventArgs.
            if (e.Key == Key.Enter) { ScriptRenameOk_Click(sender, e); e.Handled = true; }
            else if (e.Key == Key.Escape) { HideScriptRename(); e.Handled = true; }
        }

        private void ShowCreateLotOverlay(string scriptRel, Func<string, string, string, Task> onOk)
        {
            _createLotOkAction = onOk;
            TxtCreateLotScript.Text = scriptRel;
            // The title defaults to the file name without its extension, so "tools/parser.py"
            // gives "parser". The price defaults to 1, the lowest value accepted.
            TxtCreateLotTitle.Text = System.IO.Path.GetFileNameWithoutExtension(scriptRel) ?? "";
            TxtCreateLotDesc.Text = "";
            TxtCreateLotPrice.Text = "1";
            ShowMarketOverlay(CreateLotOverlay);
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TxtCreateLotTitle.Focus();
                TxtCreateLotTitle.SelectAll();
            }));
        }

        private void HideCreateLotOverlay()
        {
            HideMarketOverlay(CreateLotOverlay);
            _createLotOkAction = null;
        }

        private void CreateLotOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideCreateLotOverlay();
            e.Handled = true;
        }

        private void CreateLotCancel_Click(object sender, RoutedEventArgs e)
        {
            HideCreateLotOverlay();
            e.Handled = true;
        }

        private async void CreateLotOk_Click(object sender, RoutedEventArgs e)
        {
            var title = (TxtCreateLotTitle.Text ?? "").Trim();
            var desc = (TxtCreateLotDesc.Text ?? "").Trim();
            var priceRaw = (TxtCreateLotPrice.Text ?? "").Trim();
            // Each invalid field returns while the overlay stays open and no message is shown.
            if (string.IsNullOrEmpty(title))
            {
                e.Handled = true;
                return;
            }
            // The invariant culture is tried first after commas become dots, so "2,5" and "2.5"
            // both give 2.5. The current culture is used only if that fails.
            if (!decimal.TryParse(priceRaw.Replace(',', '.'), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var priceVal)
                && !decimal.TryParse(priceRaw, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out priceVal))
            {
                e.Handled = true;
                return;
            }
            // Midpoints round away from zero: 2.5 becomes 3, and 0.4 becomes 0, which the check
            // below rejects. A value outside the long range makes the cast throw.
            var priceInt = (long)Math.Round(priceVal, MidpointRounding.AwayFromZero);
            if (priceInt < 1L)
            {
                e.Handled = true;
                return;
            }
            // Invariant formatting yields plain digits with no group separators.
            var price = priceInt.ToString(CultureInfo.InvariantCulture);
            // Copied before hiding, because HideCreateLotOverlay sets _createLotOkAction to null.
            var action = _createLotOkAction;
            HideCreateLotOverlay();
            // ConfigureAwait(true) keeps the rest of the handler on the UI thread.
            if (action != null) await action(title, desc, price).ConfigureAwait(true);
            e.Handled = true;
        }

        // -------------------- download lot file -------------------------

        private async void BtnDownloadFile_Click(object sender, RoutedEventArgs e)
        {
            // Download buttons carry their message view model in Tag.
            if (sender is FrameworkElement fe && fe.Tag is MessageVm vm)
                await DownloadFileAsync(vm);
        }

        private async void MenuDownload_Click(object sender, RoutedEventArgs e)
        {
            // The message is looked for in this order: the menu item's DataContext, then a Tag,
            // then the list's selected item.
            MessageVm? vm = null;
            if (sender is MenuItem mi && mi.DataContext is MessageVm fromMenu)
                vm = fromMenu;
            else if (sender is FrameworkElement fe && fe.Tag is MessageVm fromTag)
                vm = fromTag;
            else if (MessageList.SelectedItem is MessageVm sel)
                vm = sel;
            if (vm != null) await DownloadFileAsync(vm);
        }

        // -------------------- lot card overlay --------------------------

        private async Task TryOpenLotAsync(MessageVm vm)
        {
            // Only lot messages with a positive LotId can open a card.
            if (vm is not { IsLot: true, LotId: > 0 } || _market is null) return;
            MarketLotDetail detail;
            try
            {
                // Fresh details are fetched every time. A failure shows an alert and no card
                // opens.
                detail = await _market.GetLotDetailAsync(vm.LotId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
                return;
            }
            var lot = detail.Lot;
            // Server values win, and blank server fields fall back to what the message already
            // holds. Status uses ?? only, so an empty but non-null server status is kept.
            var st = lot.Status ?? vm.LotStatus ?? "";
            var title = !string.IsNullOrWhiteSpace(lot.Title) ? lot.Title : (vm.LotTitle ?? "");
            var desc = !string.IsNullOrWhiteSpace(lot.Description) ? lot.Description : (vm.LotDescription ?? "");
            var seller = !string.IsNullOrWhiteSpace(lot.Seller) ? lot.Seller : (vm.LotSeller ?? "");
            var price = !string.IsNullOrWhiteSpace(lot.Price) ? lot.Price : (vm.LotPrice ?? "");
            // The merged values are written back so the message in the list shows the latest lot
            // data.
            vm.LotTitle = title;
            vm.LotDescription = desc;
            vm.LotPrice = price;
            vm.LotSeller = seller;
            vm.LotStatus = st;
            if (!string.IsNullOrEmpty(price)) vm.LotPriceDisplay = price;

            var isSold = string.Equals(st, "sold", StringComparison.OrdinalIgnoreCase);
            var isMine = string.Equals(seller, _login, StringComparison.OrdinalIgnoreCase);
            var isAuthorBuyer = string.Equals(lot.Buyer, _login, StringComparison.OrdinalIgnoreCase);
            LotCardMode mode;
            // The order of checks matters. A sold lot whose buyer is the current login and which
            // detail.CanReview allows gives BuyerSold. Any other sold lot gives Sold, even one's
            // own. An unsold lot of one's own gives OwnOpen, and any other lot gives Buy.
            if (isSold && isAuthorBuyer && detail.CanReview) mode = LotCardMode.BuyerSold;
            else if (isSold) mode = LotCardMode.Sold;
            else if (isMine) mode = LotCardMode.OwnOpen;
            else mode = LotCardMode.Buy;
            // Waits until the card is closed by a button or a backdrop click.
            var action = await ShowLotCardOverlayAsync(vm.LotId, title, desc, seller, price, st, mode)
                .ConfigureAwait(true);
            if (action == LotCardAction.Edit)
            {
                await ShowLotEditOverlayAsync(vm.LotId, title, desc, price).ConfigureAwait(true);
                return;
            }
            if (action == LotCardAction.Review)
            {
                await ShowLotReviewOverlayAsync(vm.LotId, title).ConfigureAwait(true);
                return;
            }
            // None, from a backdrop click or Cancel, ends the flow here.
            if (action != LotCardAction.Buy) return;

            try
            {
                var result = await _market.BuyLotAsync(vm.LotId);
                if (!result.Ok)
                {
                    // Status 402 shows the insufficient-funds text. Other failures show the
                    // server's error, or a generic message when it sends none.
                    var msg = result.StatusCode == 402
                        ? Loc.Get("StrMarketInsufficient")
                        : (result.Error ?? Loc.Get("StrUnknownError"));
                    ShowChatAlert(msg);
                    return;
                }
                var t = title;
                // A lot without a title is logged by id, for example "#42".
                if (string.IsNullOrWhiteSpace(t)) t = $"#{vm.LotId}";
                // The amount the server reports is preferred, with the listed price as the
                // fallback.
                var gross = result.Gross ?? price ?? "?";
                PrependTrade(TradeLogVm.Buy(gross, t, seller ?? "?"), lotId: vm.LotId);
                // Scripts and trades are reloaded after a successful purchase. Neither call is
                // awaited here.
                LoadScriptsRootAsync(silent: true);
                LoadTradesAsync();
            }
            catch (Exception ex) { ShowChatAlert(ex.Message); }
        }

        private Task<LotCardAction> ShowLotCardOverlayAsync(long lotId, string lotTitle, string? description,
            string? seller, string? price, string status, LotCardMode mode)
        {
            // A card still pending is completed with None, so whatever awaits it is not left
            // waiting forever.
            _lotCardTcs?.TrySetResult(LotCardAction.None);
            // With asynchronous continuations, the awaiting TryOpenLotAsync resumes later, not
            // inline inside the TrySetResult call in the click handler.
            var tcs = new TaskCompletionSource<LotCardAction>(TaskCreationOptions.RunContinuationsAsynchronously);
            _lotCardTcs = tcs;
            _lotCardLotId = lotId;

            var st = status ?? "";
            // "sold" and "open" get localized labels, any other status is shown as it stands, and
            // a blank status shows a dash.
            var statusLabel = string.Equals(st, "sold", StringComparison.OrdinalIgnoreCase)
                ? Loc.Get("StrMarketStatusSold")
                : (string.Equals(st, "open", StringComparison.OrdinalIgnoreCase)
                    ? Loc.Get("StrMarketStatusOpen")
                    : (string.IsNullOrWhiteSpace(st) ? "—" : st));

            // Resulting buttons per mode: Buy shows Buy and Ok. OwnOpen shows Edit and Cancel.
            // BuyerSold shows the banner, Review and Cancel. Sold shows only the banner, so that
            // card closes through its backdrop.
            LotCardSoldBanner.Visibility = mode == LotCardMode.Sold || mode == LotCardMode.BuyerSold
                ? Visibility.Visible
                : Visibility.Collapsed;
            TxtLotCardTitle.Text = string.IsNullOrWhiteSpace(lotTitle) ? "—" : lotTitle;
            TxtLotCardDesc.Text = string.IsNullOrWhiteSpace(description) ? "—" : description;
            TxtLotCardSeller.Text = string.IsNullOrWhiteSpace(seller) ? "—" : seller;
            TxtLotCardPrice.Text = string.IsNullOrWhiteSpace(price) ? "—" : price;
            TxtLotCardStatus.Text = statusLabel;

            BtnLotCardBuy.Visibility = mode == LotCardMode.Buy ? Visibility.Visible : Visibility.Collapsed;
            BtnLotCardEdit.Visibility = mode == LotCardMode.OwnOpen ? Visibility.Visible : Visibility.Collapsed;
            BtnLotCardReview.Visibility = mode == LotCardMode.BuyerSold ? Visibility.Visible : Visibility.Collapsed;
            BtnLotCardCancel.Visibility = mode is LotCardMode.Sold or LotCardMode.BuyerSold or LotCardMode.OwnOpen
                ? Visibility.Visible : Visibility.Collapsed;
            BtnLotCardOk.Visibility = mode is not (LotCardMode.Sold or LotCardMode.BuyerSold or LotCardMode.OwnOpen)
                ? Visibility.Visible : Visibility.Collapsed;
            if (mode == LotCardMode.OwnOpen) BtnLotCardOk.Visibility = Visibility.Collapsed;
            if (mode == LotCardMode.Sold)
                BtnLotCardCancel.Visibility = Visibility.Collapsed;

            ShowMarketOverlay(LotCardOverlay);
            // The task completes when HideLotCardOverlay runs.
            return tcs.Task;
        }

        private void HideLotCardOverlay(LotCardAction action)
        {
            HideMarketOverlay(LotCardOverlay);
            // The field is cleared before completing, so the finished source is never reused and a
            // second hide completes nothing.
            var tcs = _lotCardTcs;
            _lotCardTcs = null;
            tcs?.TrySetResult(action);
        }

        private void LotCardOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideLotCardOverlay(LotCardAction.None);
            e.Handled = true;
        }

        private void LotCardCancel_Click(object sender, RoutedEventArgs e)
        {
            HideLotCardOverlay(LotCardAction.None);
            e.Handled = true;
        }

        private void LotCardBuy_Click(object sender, RoutedEventArgs e)
        {
            HideLotCardOverlay(LotCardAction.Buy);
            e.Handled = true;
        }

        private void LotCardEdit_Click(object sender, RoutedEventArgs e)
        {
            HideLotCardOverlay(LotCardAction.Edit);
            e.Handled = true;
        }

        private void LotCardReview_Click(object sender, RoutedEventArgs e)
        {
            HideLotCardOverlay(LotCardAction.Review);
            e.Handled = true;
        }

        // -------------------- own lot edit ------------------------------

        private async Task ShowLotEditOverlayAsync(long lotId, string title, string? desc, string? price)
        {
            // A zero _editLotId means no edit is in progress. LotEditOk_Click refuses to act in
            // that case.
            _editLotId = lotId;
            TxtLotEditTitle.Text = title ?? "";
            TxtLotEditDesc.Text = desc ?? "";
            TxtLotEditPrice.Text = price ?? "";
            ShowMarketOverlay(LotEditOverlay);
            // The focus request is queued at Input priority and awaited, so the method returns
            // only after the title box has focus.
            await Dispatcher.InvokeAsync(() =>
            {
                TxtLotEditTitle.Focus();
                TxtLotEditTitle.SelectAll();
            }, DispatcherPriority.Input);
        }

        private void HideLotEditOverlay()
        {
            HideMarketOverlay(LotEditOverlay);
            _editLotId = 0;
        }

        private void LotEditOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideLotEditOverlay();
            e.Handled = true;
        }

        private void LotEditCancel_Click(object sender, RoutedEventArgs e)
        {
            HideLotEditOverlay();
            e.Handled = true;
        }

        private async void LotEditOk_Click(object sender, RoutedEventArgs e)
        {
            if (_market is null || _editLotId <= 0) return;
            var title = (TxtLotEditTitle.Text ?? "").Trim();
            var desc = (TxtLotEditDesc.Text ?? "").Trim();
            var priceRaw = (TxtLotEditPrice.Text ?? "").Trim();
            // An empty title shows an alert and leaves the overlay open.
            if (string.IsNullOrEmpty(title))
            {
                ShowChatAlert(Loc.Get("StrMarketLotTitle"));
                return;
            }
            // The id is copied first because HideLotEditOverlay resets _editLotId to 0.
            var id = _editLotId;
            HideLotEditOverlay();
            try
            {
                // The price is sent as typed, with no parsing or rounding here.
                await _market.EditLotAsync(id, title, desc, priceRaw).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
            }
            e.Handled = true;
        }

        // -------------------- review overlay ----------------------------

        private async Task ShowLotReviewOverlayAsync(long lotId, string? lotTitle)
        {
            // A new review starts at five stars with empty text.
            _reviewLotId = lotId;
            _reviewStars = 5;
            TxtLotReviewLotTitle.Text = lotTitle ?? "";
            TxtLotReviewText.Text = "";
            ApplyReviewStarUi(5);
            UpdateLotReviewCounterUi();
            ShowMarketOverlay(LotReviewOverlay);
            // The method completes right after the overlay is shown. Submission happens in
            // LotReviewOk_Click.
            await Task.CompletedTask;
        }

        private void TxtLotReviewText_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLotReviewCounterUi();
        }

        /// <summary>Shows chars left; switches counter and frame to the alert brush when limit is reached.</summary>
        private void UpdateLotReviewCounterUi()
        {
            // Text over the limit, as after a paste, is cut to ReviewTextMaxLength with the caret
            // kept in range. Setting Text raises TextChanged again, and that second pass finds the
            // length at the limit and only refreshes the counter.
            var len = TxtLotReviewText?.Text?.Length ?? 0;
            if (len > ReviewTextMaxLength)
            {
                var caret = TxtLotReviewText.CaretIndex;
                TxtLotReviewText.Text = TxtLotReviewText.Text.Substring(0, ReviewTextMaxLength);
                TxtLotReviewText.CaretIndex = Math.Min(caret, ReviewTextMaxLength);
                len = ReviewTextMaxLength;
            }
            var left = ReviewTextMaxLength - len;
            TxtLotReviewCounter.Text = left.ToString();
            var atLimit = left <= 0;
            LotReviewTextFrame.BorderBrush = atLimit ? ReviewLimitAlertBrush : ReviewFrameNormalBrush;
            TxtLotReviewCounter.Foreground = atLimit ? ReviewLimitAlertBrush : ReviewLimitNormalBrush;
        }

        private void HideLotReviewOverlay()
        {
            HideMarketOverlay(LotReviewOverlay);
            _reviewLotId = 0;
        }

        private void LotReviewOverlay_Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideLotReviewOverlay();
            e.Handled = true;
        }

        private void LotReviewCancel_Click(object sender, RoutedEventArgs e)
        {
            HideLotReviewOverlay();
            e.Handled = true;
        }

        private void LotReviewStar_Click(object sender, RoutedEventArgs e)
        {
            // Star buttons carry their number as a string Tag; a Tag that does not parse is
            // ignored.
            if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out var n))
                ApplyReviewStarUi(n);
            e.Handled = true;
        }

        private void ApplyReviewStarUi(int stars)
        {
            // Values are clamped to 1 to 5. With 3, the first three buttons get the first brush
            // and the last two get the second.
            _reviewStars = Math.Clamp(stars, 1, 5);
            var btns = new[] { BtnStar1, BtnStar2, BtnStar3, BtnStar4, BtnStar5 };
            for (var i = 0; i < btns.Length; i++)
            {
                btns[i].Foreground = (i < _reviewStars)
                    ? MarketBrushes.Freeze(232, 197, 71)
                    : MarketBrushes.Freeze(138, 155, 176);
            }
        }

        private async void LotReviewOk_Click(object sender, RoutedEventArgs e)
        {
            if (_market is null || _reviewLotId <= 0) return;
            // The lot id and rating are copied before HideLotReviewOverlay resets _reviewLotId.
            var id = _reviewLotId;
            var rating = _reviewStars;
            var text = (TxtLotReviewText.Text ?? "").Trim();
            // The trimmed text is capped once more in case it reached the limit some other way.
            if (text.Length > ReviewTextMaxLength)
                text = text.Substring(0, ReviewTextMaxLength);
            HideLotReviewOverlay();
            try
            {
                await _market.CreateReviewAsync(id, rating, text).ConfigureAwait(true);
                ShowToast(Loc.Get("StrMarketReviewSubmitted"), ToastKind.Success);
                // The stored ratings load task is dropped before EnsureRatingsLoadedAsync is
                // awaited after the new review.
                _ratingsLoadTask = null;
                await EnsureRatingsLoadedAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
            }
            e.Handled = true;
        }

        private async void RatingBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled first, so it stops bubbling even when the method returns
            // early.
            e.Handled = true;
            string? login = null;
            // The rating badge belongs to the message's sender, whose reviews are listed.
            if (sender is FrameworkElement fe && fe.Tag is MessageVm vm)
                login = vm.Sender;
            if (string.IsNullOrWhiteSpace(login) || _market is null) return;
            await ShowUserReviewsOverlayAsync(login).ConfigureAwait(true);
        }

        private async Task ShowUserReviewsOverlayAsync(string login)
        {
            if (_market is null) return;
            try
            {
                var (rating, rawList) = await _market.GetUserReviewsAsync(login).ConfigureAwait(true);
                // The average is shown with one decimal in the invariant culture, so 4.67 becomes
                // "4.7". A missing average shows a dash.
                var avg = rating.Avg?.ToString("0.0", CultureInfo.InvariantCulture) ?? "—";
                TxtUserReviewsHeader.Text = $"★ {avg} · {login} · {rating.Count}";
                _userReviewsRaw = rawList.ToList();
                // The guard flag is off while the sort resets, so SelectionChanged does not
                // refresh on its own; the explicit refresh below builds the list once.
                _userReviewsSortReady = false;
                CmbUserReviewsSort.SelectedIndex = 0;
                _userReviewsSortReady = true;
                RefreshUserReviewsList();
                TxtUserReviewsEmpty.Visibility = _userReviewsRaw.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ShowMarketOverlay(UserReviewsOverlay);
            }
            catch (Exception ex)
            {
                ShowChatAlert(ex.Message);
            }
        }

        private void CmbUserReviewsSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list is re-sorted only on the user's changes while the overlay is open, not
            // during setup in ShowUserReviewsOverlayAsync.
            if (!_userReviewsSortReady || UserReviewsOverlay.Visibility != Visibility.Visible)
                return;
            RefreshUserReviewsList();
        }

        private void RefreshUserReviewsList()
        {
            // The Tag of the selected item picks the sort order. A missing or unknown tag falls to
            // the default case, newest first.
            var mode = "newest";
            if (CmbUserReviewsSort.SelectedItem is ComboBoxItem cbi
                && cbi.Tag is string tag
                && !string.IsNullOrEmpty(tag))
                mode = tag;

            IEnumerable<MarketReviewInfo> ordered = _userReviewsRaw;
            switch (mode)
            {
                case "oldest":
                    // Reviews without a readable date count as MaxValue when sorting oldest first
                    // and as MinValue otherwise, so they end up last in both date orders and last
                    // among equal ratings.
                    ordered = ordered.OrderBy(r => ParseReviewDate(r.CreatedAt) ?? DateTime.MaxValue);
                    break;
                case "best":
                    ordered = ordered
                        .OrderByDescending(r => r.Rating)
                        .ThenByDescending(r => ParseReviewDate(r.CreatedAt) ?? DateTime.MinValue);
                    break;
                case "worst":
                    ordered = ordered
                        .OrderBy(r => r.Rating)
                        .ThenByDescending(r => ParseReviewDate(r.CreatedAt) ?? DateTime.MinValue);
                    break;
                default:
                    ordered = ordered.OrderByDescending(r => ParseReviewDate(r.CreatedAt) ?? DateTime.MinValue);
                    break;
            }

            var items = ordered.Select(r =>
            {
                // The rating is clamped to 0 to 5: a 4 gives four filled stars and one empty star,
                // and a 7 gives five filled stars and no empty ones.
                var filled = Math.Clamp(r.Rating, 0, 5);
                return new ReviewListItemVm
                {
                    Buyer = r.Buyer,
                    LotTitle = string.IsNullOrWhiteSpace(r.LotTitle) ? "—" : r.LotTitle,
                    Text = string.IsNullOrWhiteSpace(r.Text) ? "—" : r.Text,
                    FilledStars = new string('★', filled),
                    EmptyStars = new string('★', 5 - filled),
                    DateText = FormatReviewDate(r.CreatedAt),
                };
            }).ToList();
            UserReviewsList.ItemsSource = items;
            TxtUserReviewsEmpty.Visibility = items.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// The round-trip invariant parse is tried first, then the current culture. A result in UTC
        /// is converted to local time, unspecified and local results are returned as parsed, and
        /// unreadable or blank input gives null.
        /// </summary>
        private static DateTime? ParseReviewDate(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var dt))
                return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
            if (DateTime.TryParse(iso, out dt))
                return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
            return null;
        }

        private static string FormatReviewDate(string? iso)
        {
            var parsed = ParseReviewDate(iso);
            if (parsed is null) return "—";
            // An unreadable date shows a dash; a readable one uses the current culture's month
            // names with a 24-hour time.
            return parsed.Value.ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
        }
    }
}
