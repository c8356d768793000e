using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class MarketView
{
    private async void ScriptFolder_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item || item.Tag is not ScriptNode { IsDir: true } node) return;
        // A folder whose only child is an untagged TreeViewItem still holds its lazy-load
        // placeholder; any other shape means it was already loaded, so re-expanding does not list
        // it again.
        if (item.Items.Count != 1 || item.Items[0] is not TreeViewItem { Tag: null }) return;
        if (_scripts == null || string.IsNullOrEmpty(_token)) return;

        // The placeholder is removed before the await, so a second Expanded event raised during
        // the listing fails the placeholder check and does not load twice. If the folder has no
        // subfolders it stays empty and expandable with no arrow content.
        item.Items.Clear();
        var loaded = new TaskCompletionSource();
        _scriptFolderLoads[item] = loaded.Task;
        try
        {
            var listing = await _scripts.ListAsync(_token, node.RelPath).ConfigureAwait(true);
            var dirEntries = listing.Entries
                .Where(x => x.Type == "dir")
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (dirEntries.Count == 0)
            {
                return;
            }

            var childRels = dirEntries
                .Select(entry => string.IsNullOrEmpty(node.RelPath) ? entry.Name : $"{node.RelPath}/{entry.Name}")
                .ToList();
            // Each child is listed once more so it can be given a placeholder only when it has
            // subfolders. Results come back in the same order as childRels, so index i matches
            // dirEntries[i].
            var hasSubdirs = await ProbeHasSubdirsAsync(childRels).ConfigureAwait(true);
            for (var i = 0; i < dirEntries.Count; i++)
            {
                item.Items.Add(CreateFolderTreeItem(childRels[i], dirEntries[i].Name, false, hasSubdirs[i]));
            }
        }
        catch (Exception ex)
        {
            // The error text becomes a child row with no ScriptNode tag, so folder lookups skip
            // it, and a later expand does not retry because the row is not the untagged
            // placeholder.
            item.Items.Add(new TreeViewItem { Header = ex.Message, Foreground = Brushes.OrangeRed });
        }
        finally
        {
            _scriptFolderLoads.Remove(item);
            loaded.SetResult();
        }
    }

    private async void ScriptsFoldersTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (_suppressScriptFolderSelect) return;
        if (ScriptsFoldersTree.SelectedItem is not TreeViewItem { Tag: ScriptNode { IsDir: true } node }) return;

        // A null RelPath means the root and is stored as an empty string, which is the form
        // LoadScriptContentsAsync and the path joins expect.
        _scriptsBrowsePath = node.RelPath ?? "";
        await LoadScriptContentsAsync(_scriptsBrowsePath).ConfigureAwait(true);
    }

    private async Task LoadScriptContentsAsync(string folderRel, bool force = false)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token)) return;
        try
        {
            var listing = await _scripts.ListAsync(_token, folderRel).ConfigureAwait(true);
            var sig = BuildEntriesSignature(listing, dirsOnly: false);
            // The folder path is part of the key, so two folders with identical listings do not
            // share a cached signature.
            var key = $"{folderRel}\n{sig}";
            // The key is stored before the list is rebuilt; a failure clears it again below.
            if (!force && string.Equals(key, _scriptsContentsSig, StringComparison.Ordinal))
            {
                return;
            }

            _scriptsContentsSig = key;

            var newItems = new List<ScriptBrowserItem>();
            foreach (var entry in listing.Entries.Where(e => e.Type != "dir" && e.Name.EndsWith(".gfl", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                var rel = string.IsNullOrEmpty(folderRel) ? entry.Name : $"{folderRel}/{entry.Name}";
                newItems.Add(new ScriptBrowserItem
                {
                    Name = entry.Name,
                    RelPath = rel,
                    IsDir = false,
                    IsGfl = true,
                    Size = entry.Size,
                    IsSelected = string.Equals(rel, _selectedScriptRel, StringComparison.OrdinalIgnoreCase)
                });
            }

            // This second check compares only paths and sizes, so a changed key with the same
            // visible .gfl files leaves the existing items and their selection state alone.
            if (!force && ScriptContentsEqual(_scriptContents, newItems))
            {
                return;
            }

            _scriptContents.Clear();
            // ItemsSource is assigned only once. Later refreshes mutate the same
            // ObservableCollection-like list in place.
            if (ScriptsContentsList.ItemsSource != _scriptContents)
                ScriptsContentsList.ItemsSource = _scriptContents;

            foreach (var item in newItems)
                _scriptContents.Add(item);
        }
        catch (Exception ex)
        {
            // The previous folder's scripts must not stand for this one's; the next load
            // rebuilds the list.
            _scriptsContentsSig = null;
            _scriptContents.Clear();
            ShowChatAlert(ex.Message);
        }
    }

    private void ScriptsContentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressScriptContentSelect) return;
        if (ScriptsContentsList.SelectedItem is not ScriptBrowserItem item) return;

        if (item.IsGfl)
        {
            ApplyScriptSelection(item.RelPath);
        }
    }

    private void ApplyScriptSelection(string relPath)
    {
        _selectedScriptRel = relPath;
        TxtSelectedScript.Text = relPath;
        foreach (var item in _scriptContents)
            item.IsSelected = string.Equals(item.RelPath, relPath, StringComparison.OrdinalIgnoreCase);
    }

    private void SelectFolderInTree(string folderRel)
    {
        // Paths are normalised to forward slashes with no leading or trailing slash. For example
        // "\\a\\b\\" becomes "a/b", matching how node paths are normalised in FindFolderTreeItem.
        folderRel = (folderRel ?? "").Replace('\\', '/').Trim('/');
        var item = FindFolderTreeItem(ScriptsFoldersTree.Items, folderRel);
        if (item == null) return;
        item.IsSelected = true;
        item.BringIntoView();
    }

    /// Ищет папку только среди уже загруженных узлов дерева (без подкачки).
    private TreeViewItem? FindFolderTreeItem(ItemCollection items, string folderRel)
    {
        foreach (var obj in items)
        {
            if (obj is not TreeViewItem ti || ti.Tag is not ScriptNode { IsDir: true } node)
                continue;
            // The root node normalises to "", so an empty folderRel finds the root.
            var rel = (node.RelPath ?? "").Replace('\\', '/').Trim('/');
            if (string.Equals(rel, folderRel, StringComparison.OrdinalIgnoreCase))
                return ti;
            var found = FindFolderTreeItem(ti.Items, folderRel);
            if (found != null) return found;
        }

        return null;
    }

    /// Раскрывает цепочку папок от корня дерева до папки назначения (лениво, как в TreeView).
    private async Task<bool> EnsureFolderPathVisibleAsync(string folderRel)
    {
        folderRel = (folderRel ?? "").Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(folderRel))
            return true;
        if (_scripts == null || string.IsNullOrEmpty(_token)) return false;

        var parts = folderRel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first top-level item is taken as the root. Each part of the path is then resolved
        // one level below the current parent.
        var parent = ScriptsFoldersTree.Items.OfType<TreeViewItem>().FirstOrDefault();
        if (parent == null) return false;

        var built = "";
        for (var i = 0; i < parts.Length; i++)
        {
            // For "a/b/c" the prefixes are "a", "a/b", "a/b/c", and each must equal a child's
            // normalised RelPath.
            built = i == 0 ? parts[0] : built + "/" + parts[i];
            // Setting IsExpanded may raise ScriptFolder_Expanded, which can remove the placeholder
            // first (so may RestoreExpandedFolderPaths before this walk). In that case the check
            // below fails, and the children are searched once that listing is in.
            parent.IsExpanded = true;

            if (parent.Items.Count == 1 && parent.Items[0] is TreeViewItem { Tag: null }
                && parent.Tag is ScriptNode pn)
            {
                parent.Items.Clear();
                try
                {
                    var listing = await _scripts.ListAsync(_token, pn.RelPath).ConfigureAwait(true);
                    var dirEntries = listing.Entries
                        .Where(x => x.Type == "dir")
                        .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var childRels = dirEntries
                        .Select(entry => string.IsNullOrEmpty(pn.RelPath)
                            ? entry.Name
                            : $"{pn.RelPath}/{entry.Name}")
                        .ToList();
                    var hasSubdirs = await ProbeHasSubdirsAsync(childRels).ConfigureAwait(true);
                    for (var di = 0; di < dirEntries.Count; di++)
                    {
                        parent.Items.Add(CreateFolderTreeItem(
                            childRels[di],
                            dirEntries[di].Name,
                            false,
                            hasSubdirs[di]));
                    }
                }
                catch
                {
                    // A listing failure leaves this parent with its placeholder removed and no
                    // children, so later expands do not load it again.
                    return false;
                }
            }
            else if (_scriptFolderLoads.TryGetValue(parent, out var expanding))
                await expanding.ConfigureAwait(true);

            TreeViewItem? next = null;
            foreach (var obj in parent.Items)
            {
                if (obj is not TreeViewItem ti || ti.Tag is not ScriptNode n)
                    continue;
                var rel = (n.RelPath ?? "").Replace('\\', '/').Trim('/');
                if (string.Equals(rel, built, StringComparison.OrdinalIgnoreCase))
                {
                    next = ti;
                    break;
                }
            }

            // A missing segment, for example a folder deleted on the server, stops the walk and
            // returns false.
            if (next == null)
                return false;
            parent = next;
        }

        return true;
    }

    private async Task<bool[]> ProbeHasSubdirsAsync(IEnumerable<string> folderRels)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token))
            return folderRels.Select(_ => false).ToArray();

        // The token is captured once so every parallel probe uses the same value even if _token
        // changes during the awaits.
        var token = _token;
        // One listing per folder runs concurrently. Task.WhenAll keeps the input order, and a
        // failed probe counts as having no subfolders instead of failing the whole batch.
        return await Task.WhenAll(folderRels.Select(async rel =>
        {
            try
            {
                var listing = await _scripts.ListAsync(token, rel).ConfigureAwait(false);
                return listing.Entries.Any(e => e.Type == "dir");
            }
            catch
            {
                return false;
            }
        })).ConfigureAwait(true);
    }

    private static string BuildEntriesSignature(CloudScriptsListResult listing, bool dirsOnly)
    {
        IEnumerable<CloudScriptEntry> entries = listing.Entries;
        if (dirsOnly)
            entries = entries.Where(e => e.Type == "dir");
        return string.Join("|",
            entries.OrderBy(e => e.Type, StringComparer.Ordinal)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => $"{e.Type}:{e.Name}:{e.Size}"));
    }

    private static bool ScriptContentsEqual(IReadOnlyList<ScriptBrowserItem> a, IReadOnlyList<ScriptBrowserItem> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            // The lists are compared position by position, which works because both are built with
            // the same name ordering.
            if (!string.Equals(a[i].RelPath, b[i].RelPath, StringComparison.OrdinalIgnoreCase)
                || a[i].Size != b[i].Size)
                return false;
        }

        return true;
    }

    private HashSet<string> CaptureExpandedFolderPaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Walk(ItemCollection items)
        {
            foreach (var obj in items)
            {
                if (obj is not TreeViewItem ti || ti.Tag is not ScriptNode node)
                    continue;
                if (ti.IsExpanded)
                {
                    // Stored in the same normalised form that RestoreExpandedFolderPaths compares
                    // against.
                    set.Add((node.RelPath ?? "").Replace('\\', '/').Trim('/'));
                }

                Walk(ti.Items);
            }
        }

        Walk(ScriptsFoldersTree.Items);
        return set;
    }

    private void RestoreExpandedFolderPaths(HashSet<string> expanded)
    {
        void Walk(ItemCollection items)
        {
            foreach (var obj in items)
            {
                if (obj is not TreeViewItem ti || ti.Tag is not ScriptNode node)
                    continue;
                var rel = (node.RelPath ?? "").Replace('\\', '/').Trim('/');
                // The root ("") is always expanded, even when it was not captured.
                if (expanded.Contains(rel) || string.IsNullOrEmpty(rel))
                {
                    ti.IsExpanded = true;
                }

                // Only the children already present are walked. Expanding a lazily loaded node
                // replaces its placeholder asynchronously, so its restored descendants are not
                // reached in this pass.
                Walk(ti.Items);
            }
        }

        Walk(ScriptsFoldersTree.Items);
    }

    private void InvalidateScriptsCache()
    {
        _scriptsTreeSig = null;
        _scriptsContentsSig = null;
    }

    private async Task RefreshScriptsContentsOnlyAsync()
    {
        _scriptsContentsSig = null;
        // The selection is captured before reloading, because the forced reload rebuilds the
        // items.
        var keepScript = _selectedScriptRel;
        await LoadScriptContentsAsync(_scriptsBrowsePath, force: true).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(keepScript)
            && _scriptContents.Any(i => string.Equals(i.RelPath, keepScript, StringComparison.OrdinalIgnoreCase)))
        {
            ApplyScriptSelection(keepScript);
            var selected = _scriptContents.First(i =>
                string.Equals(i.RelPath, keepScript, StringComparison.OrdinalIgnoreCase));
            // The flag stops SelectionChanged from reapplying the selection while it is set from
            // code.
            _suppressScriptContentSelect = true;
            ScriptsContentsList.SelectedItem = selected;
            _suppressScriptContentSelect = false;
        }
    }

    private async Task ReloadScriptsAfterMutationAsync(bool refreshTree = true)
    {
        if (refreshTree)
        {
            InvalidateScriptsCache();
            await LoadScriptsRootAsync().ConfigureAwait(true);
        }
        else
        {
            await RefreshScriptsContentsOnlyAsync().ConfigureAwait(true);
        }
    }

    private void ScriptsContentsList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any previous drag candidate is cleared on every press, so a press outside a .gfl item
        // cannot start a stale drag.
        _scriptDragPending = false;
        _scriptDragItem = null;
        if (e.OriginalSource is not DependencyObject depObj) return;
        var listItem = FindVisualParent<ListBoxItem>(depObj);
        if (listItem?.DataContext is not ScriptBrowserItem si || !si.IsGfl) return;
        _scriptDragItem = si;
        _scriptDragStart = e.GetPosition(null);
        _scriptDragPending = true;
    }

    private void ScriptsContentsList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_scriptDragPending || _scriptDragItem == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        var pos = e.GetPosition(null);
        // The drag starts only after the movement exceeds the system threshold on at least one
        // axis, so ordinary clicks still select.
        if (Math.Abs(pos.X - _scriptDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _scriptDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Cleared before DoDragDrop, which blocks until the drop ends, so moves raised during the
        // drag do not start a second one.
        _scriptDragPending = false;
        var data = new DataObject("garviria/script-rel", _scriptDragItem.RelPath);
        System.Windows.DragDrop.DoDragDrop(ScriptsContentsList, data,
            System.Windows.DragDropEffects.Copy | System.Windows.DragDropEffects.Move);
    }

    private void ScriptsFoldersTree_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The cursor shows Move only over a folder node. Anything else rejects the drop.
        e.Effects = System.Windows.DragDropEffects.None;
        if (e.Data.GetDataPresent("garviria/script-rel"))
        {
            var targetItem = FindTreeViewItemAt(e.GetPosition(ScriptsFoldersTree));
            if (targetItem?.Tag is ScriptNode { IsDir: true })
            {
                e.Effects = System.Windows.DragDropEffects.Move;
            }
        }
        e.Handled = true;
    }

    private async void ScriptsFoldersTree_Drop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent("garviria/script-rel")) return;
        if (e.Data.GetData("garviria/script-rel") is not string srcRel || string.IsNullOrEmpty(srcRel)) return;

        var targetItem = FindTreeViewItemAt(e.GetPosition(ScriptsFoldersTree));
        if (targetItem?.Tag is not ScriptNode { IsDir: true } dirNode) return;

        var fileName = System.IO.Path.GetFileName(srcRel);
        var destFolder = (dirNode.RelPath ?? "").Replace('\\', '/').Trim('/');
        // For a file at the root GetDirectoryName gives "", which equals the root destFolder, so
        // dropping onto the folder it already sits in does nothing.
        var srcFolder = (System.IO.Path.GetDirectoryName(srcRel)?.Replace('\\', '/') ?? "");
        if (string.Equals(srcFolder, destFolder, StringComparison.OrdinalIgnoreCase)) return;

        // Only the file name moves, so a file with the same name in the target folder has to be
        // dealt with by RenameAsync.
        var dstRel = string.IsNullOrEmpty(destFolder) ? fileName : $"{destFolder}/{fileName}";
        if (_scripts == null || string.IsNullOrEmpty(_token)) return;
        try
        {
            await _scripts.RenameAsync(_token, srcRel, dstRel).ConfigureAwait(true);
            // The selection follows the moved script before the reload, so
            // RefreshScriptsContentsOnlyAsync keeps it if the file is shown.
            if (string.Equals(_selectedScriptRel, srcRel, StringComparison.OrdinalIgnoreCase))
                ApplyScriptSelection(dstRel);
            // Only the contents list is reloaded. The folder tree is unchanged by moving a file.
            await ReloadScriptsAfterMutationAsync(refreshTree: false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
        }
    }

    private TreeViewItem? FindTreeViewItemAt(System.Windows.Point posRelativeToTree)
    {
        var hit = System.Windows.Media.VisualTreeHelper.HitTest(ScriptsFoldersTree, posRelativeToTree);
        if (hit?.VisualHit is not DependencyObject depObj) return null;
        return FindVisualParent<TreeViewItem>(depObj);
    }

    private void ScriptsFoldersTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject depObj) return;
        var ti = FindVisualParent<TreeViewItem>(depObj);
        if (ti == null) return;
        // Selecting the node on right-click makes the folder under the pointer the one shown.
        // Selection also loads its contents.
        ti.IsSelected = true;
        ti.Focus();
    }

    private void ScriptsContentsList_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject depObj) return;
        var li = FindVisualParent<ListBoxItem>(depObj);
        if (li == null) return;
        li.IsSelected = true;
        li.Focus();
        if (li.DataContext is ScriptBrowserItem sbi)
            ScriptsContentsList.ContextMenu = BuildScriptContextMenu(sbi);
    }

    /// <summary>Общая иконка для контекстных меню папок (текстовый глиф).</summary>
    private static FrameworkElement TgMenuIcon(string glyph, string? brushHex = null, string? fontFamily = null)
    {
        var converter = new System.Windows.Media.BrushConverter();
        // With no colour given, a default light grey-blue is used.
        var brush = (System.Windows.Media.Brush?)converter.ConvertFromString(brushHex ?? "#C8D2E0");
        return new TextBlock
        {
            Text        = glyph,
            FontSize    = 14,
            FontFamily  = new System.Windows.Media.FontFamily(fontFamily ?? "Segoe UI Symbol, Segoe UI"),
            Foreground  = brush,
            Width       = 28,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static FrameworkElement TgMenuGlyph(string mdl2Glyph)
        => TgMenuIcon(mdl2Glyph, fontFamily: "Segoe MDL2 Assets");

    private static FrameworkElement TgMenuEmoji(string emoji)
        => new EmojiIconView
        {
            Emoji = emoji,
            EmojiSize = 18,
            Width = 28,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

    private ContextMenu BuildFolderContextMenu(string relPath, bool isRoot)
    {
        var menu = new ContextMenu();
        // The root gets a single disabled label only, so it cannot be copied, renamed or deleted.
        if (isRoot)
        {
            menu.Items.Add(new MenuItem { Header = Loc.Get("StrMarketScriptsRoot"), IsEnabled = false, Icon = TgMenuIcon("📁") });
            return menu;
        }

        var copyItem = new MenuItem { Header = Loc.Get("StrMarketScriptCopy"), Icon = TgMenuIcon("⧉") };
        copyItem.Click += async (_, _) => await ScriptCopyFolderAsync(relPath).ConfigureAwait(true);

        var renameItem = new MenuItem { Header = Loc.Get("StrMarketScriptRename"), Icon = TgMenuIcon("✎") };
        renameItem.Click += (_, _) => ScriptRenamePathAsync(relPath, isDir: true);

        var deleteItem = new MenuItem { Header = Loc.Get("StrMarketScriptDelete"), Icon = TgMenuGlyph("\uE74D") };
        deleteItem.Click += (_, _) => ScriptDeletePathAsync(relPath, isDir: true);

        menu.Items.Add(copyItem);
        menu.Items.Add(renameItem);
        menu.Items.Add(deleteItem);
        return menu;
    }
}
