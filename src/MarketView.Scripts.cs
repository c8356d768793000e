using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>
/// Cloud scripts panel: the script context menu and the rename, delete and copy actions shared
/// with the folder menu.
/// </summary>
public partial class MarketView
{
    private ContextMenu BuildScriptContextMenu(ScriptBrowserItem item)
    {
        var menu = new ContextMenu();
        var relPath = item.RelPath;
        var renameItem = new MenuItem { Header = Loc.Get("StrMarketScriptRename"), Icon = TgMenuIcon("✎") };
        renameItem.Click += (_, _) => ScriptRenamePathAsync(relPath, isDir: false);

        var deleteItem = new MenuItem { Header = Loc.Get("StrMarketScriptDelete"), Icon = TgMenuGlyph("\uE74D") };
        deleteItem.Click += (_, _) => ScriptDeletePathAsync(relPath, isDir: false);

        menu.Items.Add(renameItem);
        menu.Items.Add(deleteItem);
        return menu;
    }

    /// <summary>
    /// Opens the rename overlay with the current name; the rename itself runs when the overlay is
    /// confirmed with a new name, so the returned task completes as soon as the overlay is shown.
    /// </summary>
    private Task ScriptRenamePathAsync(string relPath, bool isDir)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(relPath))
            return Task.CompletedTask;

        var srcRel = relPath.Replace('\\', '/').Trim('/');
        var slash = srcRel.LastIndexOf('/');
        var parent = slash < 0 ? "" : srcRel[..slash];
        var oldName = slash < 0 ? srcRel : srcRel[(slash + 1)..];

        ShowScriptRename(Loc.Get("StrMarketScriptRename"), srcRel, oldName, async newName =>
        {
            // The new name stays in the same folder; an unchanged name does nothing.
            var dstRel = string.IsNullOrEmpty(parent) ? newName : $"{parent}/{newName}";
            if (string.Equals(dstRel, srcRel, StringComparison.Ordinal)) return;
            if (_scripts == null || string.IsNullOrEmpty(_token)) return;
            try
            {
                await _scripts.RenameAsync(_token, srcRel, dstRel).ConfigureAwait(true);
                // The browsed folder and the selected script follow the rename, so the reload
                // below shows them under their new paths.
                _scriptsBrowsePath = ReplacePathPrefix(_scriptsBrowsePath, srcRel, dstRel);
                if (IsPathAtOrUnder(_selectedScriptRel, srcRel))
                    ApplyScriptSelection(ReplacePathPrefix(_selectedScriptRel!, srcRel, dstRel));
                // Renaming a file leaves the folder tree as it is, so only the contents list is
                // reloaded.
                await ReloadScriptsAfterMutationAsync(refreshTree: isDir).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks through the chat's confirm overlay first; the delete runs when it is confirmed, so the
    /// returned task completes as soon as the overlay is shown.
    /// </summary>
    private Task ScriptDeletePathAsync(string relPath, bool isDir)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(relPath))
            return Task.CompletedTask;

        var rel = relPath.Replace('\\', '/').Trim('/');
        var slash = rel.LastIndexOf('/');
        var name = slash < 0 ? rel : rel[(slash + 1)..];
        ShowChatConfirm($"{Loc.Get("StrMarketScriptDelete")} «{name}»?", Loc.Get("StrMarketDelete"),
            () => _ = DeleteScriptPathAsync(rel, isDir));
        return Task.CompletedTask;
    }

    private async Task DeleteScriptPathAsync(string rel, bool isDir)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token)) return;
        try
        {
            await _scripts.DeleteAsync(_token, rel).ConfigureAwait(true);
            // A deleted script (or one inside a deleted folder) can no longer be selected, so the
            // selection is dropped rather than kept by the reload; a browsed folder that was deleted
            // gives way to the deleted item's parent folder.
            if (IsPathAtOrUnder(_selectedScriptRel, rel))
            {
                _selectedScriptRel = null;
                TxtSelectedScript.Text = "";
            }
            if (IsPathAtOrUnder(_scriptsBrowsePath, rel))
            {
                var slash = rel.LastIndexOf('/');
                _scriptsBrowsePath = slash < 0 ? "" : rel[..slash];
            }
            await ReloadScriptsAfterMutationAsync(refreshTree: isDir).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
        }
    }

    /// <summary>The server makes the copy next to the folder and names it; the tree is rebuilt to show it.</summary>
    private async Task ScriptCopyFolderAsync(string relPath)
    {
        if (_scripts == null || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(relPath)) return;
        try
        {
            await _scripts.CopyFolderAsync(_token, relPath.Replace('\\', '/').Trim('/')).ConfigureAwait(true);
            await ReloadScriptsAfterMutationAsync(refreshTree: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
        }
    }

    /// <summary>
    /// True when the path is <paramref name="rel"/> itself or lies under it, compared without
    /// regard to case: "a/b/c.gfl" is under "a/b", "a/bc.gfl" is not.
    /// </summary>
    private static bool IsPathAtOrUnder(string? path, string rel)
    {
        var p = (path ?? "").Replace('\\', '/').Trim('/');
        return p.Length > 0
               && (string.Equals(p, rel, StringComparison.OrdinalIgnoreCase)
                   || p.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves a path at or under <paramref name="oldRel"/> to the same place under
    /// <paramref name="newRel"/>; any other path is returned unchanged. For example "a/b/c.gfl"
    /// with "a/b" → "a/x" gives "a/x/c.gfl".
    /// </summary>
    private static string ReplacePathPrefix(string path, string oldRel, string newRel)
    {
        if (!IsPathAtOrUnder(path, oldRel)) return path;
        var p = path.Replace('\\', '/').Trim('/');
        return newRel + p[oldRel.Length..];
    }
}
