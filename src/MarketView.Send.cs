using System;
using System.Windows;

namespace GarviRia.Operator.UI;

/// <summary>
/// The media overlay's send button, the local trade row after a buy, the group invite card's
/// button and the voice bar's cancel.
/// </summary>
public partial class MarketView
{
    /// <summary>
    /// Also called from TxtMediaSendCaption_KeyDown on Enter. In link mode the pending
    /// ShowLinkSendOverlayAsync caller gets the link with the caption and the loaded preview; in
    /// file mode the file is uploaded with the caption (none when empty).
    /// </summary>
    private async void MediaSendOk_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var caption = (TxtMediaSendCaption.Text ?? "").Trim();

        var tcs = _linkSendTcs;
        if (tcs != null && !string.IsNullOrEmpty(_mediaSendLinkUrl))
        {
            var result = new LinkSendOverlayResult
            {
                Url = _mediaSendLinkUrl,
                Caption = caption,
                Title = _linkSendTitle,
                Provider = _linkSendProvider,
                Author = _linkSendAuthor,
                DurationSec = _linkSendDurationSec,
                CanPlay = _linkSendCanPlay,
                Thumb = _linkSendThumb,
                NaturalWidth = _linkSendNaturalW,
                NaturalHeight = _linkSendNaturalH
            };
            // The source is detached first, so hiding the overlay (which cancels a pending link
            // send with null) leaves it to be completed with the result.
            _linkSendTcs = null;
            HideMediaSendOverlay();
            tcs.TrySetResult(result);
            return;
        }

        var path = _mediaSendPath;
        if (string.IsNullOrEmpty(path)) return;
        HideMediaSendOverlay();
        await UploadAttachedFileAsync(path, caption.Length > 0 ? caption : null);
    }

    /// <summary>
    /// Shows a trade at the top of the log at once (the log is newest first), before the reload
    /// from the server replaces the list.
    /// </summary>
    private void PrependTrade(TradeLogVm trade, long lotId)
    {
        // TradeLogVm.Buy leaves the lot unset; the row is tied to the bought lot here.
        trade.LotId = lotId;
        _trades.Insert(0, trade);
        TradeLogList.ScrollIntoView(trade);
    }

    /// <summary>
    /// The invite card's button (Tag = the card's MessageVm): a member opens the group like a chat
    /// list row; anyone else gets the join overlay with the card's invite code filled in.
    /// </summary>
    private void GroupInviteCard_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: MessageVm vm }) return;
        var card = vm.GroupInviteItem;
        if (vm.GroupInviteIsMember && card != null)
        {
            // The list row is preferred, so the open marks the row the user sees as active.
            OpenChatListItem(FindGroupItem(card.GroupId) ?? card);
            return;
        }
        ShowJoinGroupOverlay(null, vm.GroupInviteCode);
    }

    private void BtnVoiceCancel_Click(object sender, RoutedEventArgs e)
    {
        CancelVoiceRecording();
        e.Handled = true;
    }
}
