/*
 * Holds the binding data for one reaction chip: its emoji, the Mine flag, its brush and an
 * observable list of the users who reacted. Each user entry has a login, a margin and an avatar
 * image that notifies bindings when it is replaced.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace GarviRia.Operator.UI
{
    // ViewModel чипа реакции: emoji, своя ли реакция, кисть чипа и список юзеров.
    internal sealed class ReactionChipVm
    {
        /// <summary>
        /// Owner is the only settable property; the others are fixed at initialization.
        /// </summary>
        public MessageVm? Owner { get; set; }
        public string Emoji { get; init; } = "";
        public bool Mine { get; init; }
        public Brush ChipBrush { get; init; } = MarketBrushes.Freeze(42, 58, 76);
        /// <summary>
        /// The collection instance never changes; users are added or removed in place, so bindings
        /// follow the change.
        /// </summary>
        public ObservableCollection<ReactionUserVm> Users { get; } = new();
    }

    // VM юзера реакции — AvatarImage уведомляет об изменении.
    internal sealed class ReactionUserVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private ImageSource? _avatarImage;
        public ImageSource? AvatarImage
        {
            get => _avatarImage;
            // PropertyChanged is raised only when a different instance is assigned; reassigning
            // the same image, or null over null, raises nothing.
            set { if (ReferenceEquals(_avatarImage, value)) return; _avatarImage = value; PropertyChanged?.Invoke(this, new(nameof(AvatarImage))); }
        }

        /// <summary>
        /// Login and OverlapMargin are init-only and raise no change notifications.
        /// </summary>
        public string Login { get; init; } = "";

        public Thickness OverlapMargin { get; init; }
    }
}
