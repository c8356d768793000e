namespace GarviRia.Operator.UI;

/// <summary>The toast's accent: Info takes the blue default of ShowToast's switch.</summary>
internal enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>What the user chose on the lot card overlay; None when it was closed or replaced.</summary>
internal enum LotCardAction
{
    None,
    Buy,
    Edit,
    Review,
}

/// <summary>
/// Which buttons a lot card offers: the in-view overlay uses Buy, OwnOpen, Sold and BuyerSold,
/// DarkMessageBox.ShowLotCard View, Sold and Buy.
/// </summary>
internal enum LotCardMode
{
    View,
    Sold,
    Buy,
    OwnOpen,
    BuyerSold,
}

/// <summary>The group editor colour the picker is open for; the default is the title.</summary>
internal enum GroupColorPickTarget
{
    Title,
    IconBorder,
    Preview,
}

/// <summary>Delivery of an own message: None for rows that are not this client's sends.</summary>
internal enum MsgDelivery
{
    None,
    Sending,
    Sent,
    Failed,
}
