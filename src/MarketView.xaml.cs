using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI.Browser;

namespace GarviRia.Operator.UI;

public partial class MarketView : UserControl, IDisposable
{
    #region Инициализация и секции данных чата
    // Единый идентификатор раунда инициализации.
    private int _initEpoch;

    // Mini-guard: не даём двум initial-loading'ам одновременно создавать айтемы.
    private int _hardReloadGate;

    // После встраивания ссылки временно подавляем активацию медиа-вьюпорта.
    private long _embedActivateGraceUntil;

    private BulkObservableCollection<MessageVm> _messages = null!;
    private readonly ObservableCollection<PresenceVm> _presence = new();
    private readonly ObservableCollection<TradeLogVm> _trades = new();

    // Список чатов в правом сайдбаре (как в «Телеграме»): Global + автоматически
    // заведённые DM-беседы. Хранится отдельно от ActiveDmUser, чтобы переключение
    // собеседника не сбрасывало его из списка.
    private readonly ObservableCollection<ChatListItemVm> _chatList = new();
    // collectionView над _chatList;
    private ICollectionView _chatListView = null!;
    // Последняя прочитанная операторская метка по каждой доске. Если новое время
    // строго больше — чат считается непрочитанным.
    private readonly Dictionary<string, long> _lastReadByChannel = new(StringComparer.OrdinalIgnoreCase);
    // DM'ы, по которым юзер явно нажал «Удалить собеседника» (их мы намеренно
    // убираем из списка и больше не автоподхватываем).
    private readonly HashSet<string> _closedDmPeers = new(StringComparer.OrdinalIgnoreCase);
    // Какой канал сейчас открыт в чате: «global», DM-канал или `group:<id>`.
    // Собеседника DM хранит _dmPeer.
    private string _channel = "global";
    // Закреплённые в списке чаты.
    private readonly HashSet<string> _pinnedChatKeys = new(StringComparer.OrdinalIgnoreCase);

    // Кеш загруженных историй и позиций скролла по доскам, чтобы при возвращении
    // не дёргать историю и FAB/якорь показывали корректные позиции.
    private readonly Dictionary<string, ChannelCache> _channelCache = new(StringComparer.OrdinalIgnoreCase);
    // Последние открытые каналы — для быстрого переключения между несколькими
    // Global/DM/Group-чатами.
    private readonly List<string> _recentChannels = new();
    // Семафор, ограничивающий число одновременных фоновых 'history'-запросов
    // (не открытых DM/Global).
    private readonly SemaphoreSlim _prefetchGate = new(2, 2);
    /// <summary>
    /// Incremented to invalidate prefetches already in flight so their results are dropped.
    /// </summary>
    private int _prefetchGen;
    private readonly Dictionary<long, string[]> _groupMembersCache = new();
    private CancellationTokenSource? _softRefreshCts;
    /// <summary>
    /// Shared by all instances, so temporary ids for pending messages stay unique across views.
    /// </summary>
    private static long _tempIdSeq;

    // Загрузка истории: _sessionActive — окно активно; _loadingMessages — идёт
    // запрос истории; _loadGen — увеличивается при каждой смене доски, чтобы
    // не выполнялось старый результат после переключения.
    // Серверный запрос — строго один за раз: иначе вторая подгрузка стартует до
    // приёма ответа, первый и второй ответы пересекаются и связь падает.
    private readonly SemaphoreSlim _outboundSendGate = new(1, 1);

    private bool _sessionActive;
    private bool _loadingMessages;
    private bool _loadingOlder;
    private bool _loadingNewer; // подгрузка более свежих при просмотре старых сообщений
    private bool _loadingScripts;
    private int _loadGen;
    private int _channelSwitchGen;
    private string? _pendingSwitchKey;
    private string? _lastOpenedChatKey;
    private long _lastOpenedChatTick;

    // Кеш последнего состояния для рендера без повторных запросов при разности
    // фоновых событий (scripts / presence) — убирает мигание.
    private string? _scriptsTreeSig;
    private string? _scriptsContentsSig;

    private DispatcherTimer? _scriptsTimer;
    private DispatcherTimer? _inboxTimer;
    #endregion

    #region Скрипт-панель и выбор элемента
    // Браузер скриптов
    private string _scriptsBrowsePath = "";
    private string? _selectedScriptRel;
    private readonly ObservableCollection<ScriptBrowserItem> _scriptContents = new();
    private bool _suppressScriptContentSelect;
    private bool _suppressScriptFolderSelect;
    // Folders whose expand is listing their subfolders; EnsureFolderPathVisibleAsync waits on them.
    private readonly Dictionary<TreeViewItem, Task> _scriptFolderLoads = new();

    // Перетаскивание скрипта из списка.
    private Point _scriptDragStart;
    private ScriptBrowserItem? _scriptDragItem;
    private bool _scriptDragPending;
    #endregion

    #region Реплай, редактирование, контекстное меню
    // Реплай
    private MessageVm? _replyTarget;

    // Редактирование собственного сообщения
    private MessageVm? _editTarget;

    // Сообщение, под которое открыт контекст-режим
    private MessageVm? _contextMessage;
    private ChatListItemVm? _contextChatItem;

    // Кастомные диалоги чата (вместо системных MessageBox)
    private Action? _chatConfirmOkAction;
    private Action<string>? _scriptRenameOkAction;
    private Func<string, string, string, Task>? _createLotOkAction;
    #endregion

    #region Оверлей лота, отзывы
    // Оверлей карточки лота
    private TaskCompletionSource<LotCardAction>? _lotCardTcs;
    private long _lotCardLotId;
    private long _editLotId;
    private long _reviewLotId;
    private int _reviewStars = 5;

    // Оверлей обзора продавца
    private bool _userReviewsSortReady;
    private List<MarketReviewInfo> _userReviewsRaw = new();

    // Один раз грузим репутацию у сервера и подписываемся на push — все карточки обновляются онлайн.
    private Task? _ratingsLoadTask;
    #endregion

    #region Отправка медиа со ссылкой
    // Отправка картинки/гиф с подписью (превью как у ссылки)
    private string? _mediaSendPath;

    // Отправка медиа со ссылкой (превью как в мини-браузере)
    private string? _mediaSendLinkUrl;
    private TaskCompletionSource<LinkSendOverlayResult>? _linkSendTcs;
    private int _linkSendPreviewGen;
    private int? _linkSendDurationSec;
    private string _linkSendProvider = "";
    private string _linkSendTitle = "";
    private string _linkSendAuthor = "";
    private bool _linkSendCanPlay = true;
    private System.Windows.Media.ImageSource? _linkSendThumb;
    private int _linkSendNaturalW;
    private int _linkSendNaturalH;

    // Общий потолок на вложение чата — заодно ограничивает RAM, жрущий при
    // decode (в первую очередь крупные GIF). 10 МБ.
    private const long MaxChatUploadBytes = 10L * 1024 * 1024;
    #endregion

    #region Подсветка чата при сообщении
    private bool _chatDropActive;
    private bool _chatDropArming;
    private bool _globalReplyAttention;

    /// <summary>
    /// Непросмотренный ответ на моё сообщение или реплай инвойса золотых — подсветка кнопки
    /// NAV «Чат» в главном окне. Не сбрасывается, пока пользователь на этой вкладке; при уходе
    /// с неё (и при автопрочтении на этой вкладке) сбрасывается — считается просмотренным.
    /// </summary>
    public event Action<bool>? UnreadAttentionChanged;
    #endregion

    #region Голосовые и запись
    // Голосовые сообщения
    private VoiceRecorder? _voiceRecorder;
    private DispatcherTimer? _voiceUiTimer;
    private bool _voiceSending;
    private bool _voiceFinishing;
    #endregion

    #region Скролл истории, пагинация, DI
    // Пагинация / скролл истории
    private ScrollViewer? _messageScroll;
    private int _unreadBelow;
    private bool _stickToBottom = true;
    private bool _hasMoreOlder = true;
    private bool _suppressScrollHandler;
    private bool _suppressReadSync;
    private int _scrollToEndGen;
    private bool _hasMoreNewer;          // есть ли загруженные позже кеша сообщения (можно листать вниз дальше)
    private bool _scrollPagingEnabled;   // подгрузки прокруткой только после смены чата и первого рендера
    private bool _markReadAfterLoad;     // дочитать лэст-активное окно, когда пагинация вверх/вниз закончилась
    private bool _initialHistoryReady;   // первый рендер истории

    /// <summary>
    /// Number of messages requested per history page.
    /// </summary>
    private const int PageSize = 30;

    // Подписки PropertyChanged по бордерам элементов списка чатов — снимаем их,
    // чтобы не накапливать хвосты подписок при повторных открытиях.
    private readonly Dictionary<Border, PropertyChangedEventHandler> _chatItemBlinkHandlers = new();
    #endregion

    #region Презенс и реакции
    // Презенс в чате.
    private bool _suppressPresenceSelect;

    private HashSet<string>? _presenceScopeLogins;
    private int _presenceScopeGen;

    // Эмодзи-пикер.
    private DispatcherTimer? _emojiCloseTimer;
    #endregion

    #region Группы: оверлей
    // --- Группы: оверлей создания/редактирования -----------------------------
    private const int MaxGroupTitleLength = 18;
    private readonly ObservableCollection<MarketGroupInfo> _groupSearchHits = new();
    private DispatcherTimer? _groupSearchTimer;
    // ID группы, в которой юзер сейчас. `null` — Global/DM.
    private long? _activeGroupId;
    // Копия редактируемой группы для PATCH и сравнения отправляемых полей.
    private MarketGroupInfo? _editingGroup;
    private string? _pendingGroupIconRel, _pendingGroupBgRel;
    private string? _pendingGroupIconLocal, _pendingGroupBgLocal;
    private string? _pendingGroupIconListPath, _pendingGroupBgListPath;
    private string _pendingGroupIconBorderColor = "#5BBEFF";
    private string _pendingGroupPreviewColor = "#8A9BB0";
    private GroupColorPickTarget _groupColorPickTarget;
    private double _groupColorHue;
    private double _groupColorSat = 0.2;
    private double _groupColorVal = 0.95;
    private bool _groupColorSvDragging, _groupColorHueDragging;
    private IReadOnlyList<ImageSource>? _pendingGroupIconFrames;
    private IReadOnlyList<int>? _pendingGroupIconDelays;
    private IReadOnlyList<ImageSource>? _pendingGroupBgFrames;
    private IReadOnlyList<int>? _pendingGroupBgDelays;

    // --- Кроп изображения (иконка 200px квадрат) ----------------------------
    private double _groupCropMaskW = 200.0;
    private double _groupCropMaskH = 200.0;
    private string? _groupCropSourcePath;
    private bool _groupCropForIcon = true;
    private Point _groupCropPan;            // смещение картинки внутри маски в экранных пикселях
    private double _groupCropZoom = 1.0;    // масштаб на картинку (1 == «впаивает меньшую сторону»)
    private bool _groupCropDragging;
    private Point _groupCropDragOrigin;
    private Point _groupCropPanOrigin;
    private bool _groupCropIsVideo;
    private int _groupCropImgW, _groupCropImgH;
    #endregion

    #region Настройки чата
    private AppSettings? _settings;
    private string? _token;
    private string? _login;
    private MarketService? _market;
    private CloudScriptsHttpClient? _scripts;

    /// <summary>Последний открытый DM-собеседник; не сбрасывается на Global.</summary>
    private string? _dmPeer;

    /// <summary>DM-собеседник, выбранный в списке без очистки его истории; подгружается при входе на вкладку.</summary>
    private string? _deferredDmOpenPeer;
    #endregion

    #region Просмотр изображений и панели
    private const double ImageViewerMinZoom = 0.25;
    private const double ImageViewerMaxZoom = 8.0;
    private const double ImageViewerMargin = 48.0;
    private const int ReviewTextMaxLength = 120;
    private const double LeftPanelWidthPx = 280.0;
    private const double PresencePanelRatio = 0.1;
    private const double RailColumnWidth = 48.0;
    /// <summary>
    /// Default share of the scripts panel given to the folder list.
    /// </summary>
    private const double DefaultScriptsFoldersRatio = 0.6216216216216216;
    internal const double ChatListRowHeight = 72.0;
    /// <summary>
    /// Width-to-height ratio of a chat list row background, 3.5555… = 16 / 4.5, i.e. 256 / 72 to
    /// match the row content width and height.
    /// </summary>
    internal const double ChatListBgAspect = ChatListRowContentWidth / ChatListRowHeight;
    internal const double ChatListRowContentWidth = 256.0;
    private const int ToastMaxVisible = 4;
    private const double ToastHoldSeconds = 2.6;

    private double _imageViewerZoom = 1.0;
    private double _imageViewerFitScale = 1.0;
    private readonly List<FrameworkElement> _hwndSuspended = new();
    private int _leftPanelKind = 1;
    private bool _participantsPanelVisible = true;
    #endregion

    public MarketView()
    {
        InitializeComponent();
        // The initial channel's cache collection is bound directly, so the list shows the cached
        // messages of that channel and switching channels rebinds to another cache's collection
        // rather than copying items.
        BindMessageList(GetOrCreateChannelCache(_channel).Messages);
        PresenceList.ItemsSource = _presence;
        TradeLogList.ItemsSource = _trades;
        InitChatListView();
        ScriptsContentsList.ItemsSource = _scriptContents;
        EmojiPickerList.ItemsSource = EmojiCatalog.PickerEmojis;
        ContextPopups.QuickReactionList.ItemsSource = QuickReactions;
        ContextPopups.ReactionEmojiExpandList.ItemsSource = EmojiCatalog.PickerEmojis;
        LoadReadPositions();
        LoadClosedDmPeers();
        ChatPlaybackHub.PlaybackStarting += OnChatPlaybackStarting;
        SizeChanged += MarketView_SizeChanged;
    }

    /// <summary>
    /// Lazily creates one cache per channel key; keys compare case-insensitively, so "Global" and
    /// "global" share a cache.
    /// </summary>
    private ChannelCache GetOrCreateChannelCache(string channel)
    {
        if (!_channelCache.TryGetValue(channel, out var cache))
        {
            cache = new ChannelCache();
            _channelCache[channel] = cache;
        }
        return cache;
    }

    /// <summary>
    /// Keeps _messages and the list's ItemsSource pointing at the same collection; assigning
    /// ItemsSource only when it differs avoids a needless rebind and the scroll reset that comes
    /// with it.
    /// </summary>
    private void BindMessageList(BulkObservableCollection<MessageVm> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        _messages = messages;
        if (!ReferenceEquals(MessageList.ItemsSource, messages))
            MessageList.ItemsSource = messages;
    }

    /// <summary>
    /// Raised when any chat player starts; every other active link embed is turned off so only one
    /// plays at a time. The event may arrive off the UI thread, hence the dispatch before touching
    /// _messages.
    /// </summary>
    private void OnChatPlaybackStarting(object source)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var vm in _messages)
            {
                if (!vm.LinkEmbedActive)
                    continue;
                // The embed that raised the event keeps its state; any other source type
                // deactivates every active embed.
                var embed = source as LinkEmbedView;
                if (embed == null || !ReferenceEquals(embed.DataContext, vm))
                    vm.SetLinkEmbedActive(false);
            }
        }));
    }

    /// <summary>
    /// Can be called again for a new session: the scripts client and market service are created
    /// once and only their session is replaced, so event handlers are attached exactly once.
    /// </summary>
    public void SetSession(string token, string login, AppSettings settings)
    {
        _token = token;
        _login = login;
        _settings = settings;
        ApplySidePanelsFromSettings();
        LoadPinnedChats();

        // The scripts client keeps the settings it was first built with; a later call does not
        // recreate it.
        _scripts ??= new CloudScriptsHttpClient(settings);

        if (_market == null)
        {
            _market = new MarketService(settings, Dispatcher);
            _market.MessageReceived += OnMessageReceived;
            _market.LotUpdated += OnLotUpdated;
            _market.PresenceChanged += OnPresenceChanged;
            _market.StatusChanged += OnMarketStatusChanged;
            _market.ReactionsUpdated += OnReactionsUpdated;
            _market.MessageEdited += OnMessageEdited;
            _market.MessageDeleted += OnMessageDeleted;
            _market.RatingUpdated += OnRatingUpdated;
            _market.GroupMemberJoined += OnGroupMemberJoined;
            _market.GroupMemberLeft += OnGroupMemberLeft;
        }
        _market.SetSession(token, login);

        // Player and preview hooks are static and are reassigned on every call, so they always
        // read the current _market; they return null while no service exists.
        ChatMediaPlayer.ResolveLocalPath = async (rel, name, ct) =>
        {
            if (_market == null)
                return null;
            return await _market.EnsureLocalAttachmentAsync(rel, name, ct).ConfigureAwait(false);
        };
        ChatMediaPlayer.TryGetCachedPath = (rel, name) => _market?.TryGetCachedAttachment(rel, name);
        ChatMediaPlayer.InvalidateLocalPath = (rel, name) => _market?.InvalidateLocalAttachment(rel, name);
        // Awaiting a completed task only makes the lambda async for the delegate type; the work
        // runs synchronously. Only messages with a link are opened, in the in-app browser of the
        // main window.
        ChatMediaPlayer.RequestForceResolve = async player =>
        {
            await Task.CompletedTask;
            if (player.DataContext is MessageVm vm && !string.IsNullOrEmpty(vm.LinkUrl))
            {
                if (Window.GetWindow(this) is OperatorMainWindow main)
                    main.OpenInAppBrowser(vm.LinkUrl, true);
            }
        };
        ChatImagePreview.ResolveLocalPath = ChatMediaPlayer.ResolveLocalPath;
    }

    /// <summary>
    /// Does nothing until SetSession has supplied a service, token and login. Background loads are
    /// started without awaiting; any synchronous exception is shown in a dialog rather than
    /// propagated.
    /// </summary>
    public void OnActivated()
    {
        if (_market == null || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_login))
            return;

        try
        {
            _sessionActive = true;
            _market.Connect();
            _market.SetFocused(true);
            EnsureScriptsTimer();
            EnsureInboxTimer();
            LoadScriptsRootAsync(true);
            LoadPresenceAsync();
            LoadTradesAsync();
            WarmChatListThenPrefetchAsync();
            EnsureRatingsLoadedAsync();

            // A remembered DM peer takes priority over Global. History is force-reloaded only when
            // the channel has never loaded history and holds no cached messages, so returning to
            // the tab reuses the cache.
            if (!string.IsNullOrEmpty(_dmPeer) && !string.IsNullOrEmpty(_login))
            {
                var dmChannel = MarketService.DmChannel(_login, _dmPeer);
                // For example, a cache with zero messages but HistoryLoaded set counts as having
                // history and is not reloaded.
                bool hasHistory = _channelCache.TryGetValue(dmChannel, out var dmCache)
                                  && (dmCache.HistoryLoaded || dmCache.Messages.Count > 0);
                SwitchToChannel(dmChannel, _dmPeer, !hasHistory);
            }
            else
            {
                bool hasHistory = _channelCache.TryGetValue("global", out var globalCache)
                                  && (globalCache.HistoryLoaded || globalCache.Messages.Count > 0);
                OpenGlobalChatTab(!hasHistory);
            }
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle", null));
        }
    }

    private void OpenGlobalChatTab(bool forceReload = false)
    {
        SwitchToChannel("global", null, forceReload);
    }

    /// <summary>
    /// The DM peer is reused only when the current channel is a DM; _dmPeer survives a switch to
    /// Global or a group, so checking the channel keeps a group or Global from turning back into
    /// the old DM.
    /// </summary>
    private void SelectActiveChannel(bool forceReload = false)
    {
        // Without a login no DM channel name can be built, so Global is the only choice.
        if (string.IsNullOrEmpty(_login))
        {
            SwitchToChannel("global", null, forceReload);
            return;
        }

        if (!string.IsNullOrEmpty(_dmPeer)
            && !string.Equals(_channel, "global", StringComparison.OrdinalIgnoreCase)
            && !_channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
        {
            SwitchToChannel(MarketService.DmChannel(_login, _dmPeer), _dmPeer, forceReload);
            return;
        }

        // Group channels pass no peer; the group id is carried in the "group:<id>" key itself.
        if (_channel.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
        {
            SwitchToChannel(_channel, null, forceReload);
            return;
        }

        SwitchToChannel("global", null, forceReload);
    }
}
