using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarviRia.Operator.UI;

/// <summary>
/// The message menu and reaction popups of MarketView. Popup content is not in the view's visual
/// tree, so each click is passed on to the MarketView that holds this control.
/// </summary>
public partial class MarketContextPopups : UserControl
{
    public MarketContextPopups()
    {
        InitializeComponent();
    }

    /// <summary>This control itself sits in the view's tree, so the view is found from it.</summary>
    private MarketView? Owner
    {
        get
        {
            for (DependencyObject? d = this; d != null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
            {
                if (d is MarketView view) return view;
            }
            return null;
        }
    }

    private void QuickReaction_Click(object sender, RoutedEventArgs e) => Owner?.QuickReaction_Click(sender, e);

    private void BtnExpandReactions_Click(object sender, RoutedEventArgs e) => Owner?.BtnExpandReactions_Click(sender, e);

    private void MsgReply_Click(object sender, RoutedEventArgs e) => Owner?.MsgReply_Click(sender, e);

    private void MsgCopy_Click(object sender, RoutedEventArgs e) => Owner?.MsgCopy_Click(sender, e);

    private void MsgDownload_Click(object sender, RoutedEventArgs e) => Owner?.MsgDownload_Click(sender, e);

    private void MsgEdit_Click(object sender, RoutedEventArgs e) => Owner?.MsgEdit_Click(sender, e);

    private void MsgDelete_Click(object sender, RoutedEventArgs e) => Owner?.MsgDelete_Click(sender, e);
}
