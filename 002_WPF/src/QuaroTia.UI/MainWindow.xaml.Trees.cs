/*
 * Builds the folder and file-type trees of a WPF TreeView and keeps their three-state checkboxes
 * in step with the IsSelected flags on scanned file entries. Build methods give each node a
 * starting check state from counts over _allFiles or the extension, type and folder indexes. Most
 * compute methods map a (total, selected) count to unchecked when there are no files or none are
 * selected, checked when all are selected, and indeterminate (null) otherwise. Click handlers set
 * IsSelected on the matching entries, then walk the tree to push the state down to children and
 * recompute ancestors or the ALL node. Nodes are identified by their Tag: a folder path, or a
 * reserved marker starting with "__".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaroTia.UI.Models;

namespace QuaroTia.UI;

public partial class MainWindow
{
    private TreeViewItem BuildFileTypeTree(List<TypeGroup> groups, string driveRoot)
    {
        // The ALL label sums the pre-grouped counts, while its check state comes from a fresh scan
        // of _allFiles, so the two can count different sets.
        int totalAll = groups.Sum(g => g.Count);

        // Compute checkbox state for "ALL" node
        bool? allCheckState = ComputeAllFilesCheckStateForFileTypeView();

        // This node is not selectable, so clicking the row does nothing, but its checkbox still
        // responds. The "__ALL_FILES__" tag is what UpdateAllFilesCheckbox searches for.
        TreeViewItem allNode = MakeTreeNode("💾",
            $"ALL  ({totalAll:N0} files)",
            bold: true, tag: "__ALL_FILES__", withCheckbox: true,
            expanded: true, initialCheckState: allCheckState, isSelectable: false);

        foreach (var grp in groups)
        {
            // Any type other than "Photo" or "Video" gets the audio icon.
            string typeIcon = grp.Type == "Photo" ? "📷" : grp.Type == "Video" ? "🎥" : "🎵";

            // Compute checkbox state for this file type group
            bool? typeCheckState = ComputeFileTypeCheckState(grp.Type);

            // The "__TYPE__" + type tag is used by TypeCheckBox_Click and UpdateTypeNodeCheckbox
            // to find this node. The handler strips the 8-character prefix to get the type name
            // back.
            TreeViewItem typeNode = MakeTreeNode(typeIcon,
                $"{grp.Type}  ({grp.Count:N0})",
                bold: false, tag: "__TYPE__" + grp.Type,
                withCheckbox: true, expanded: false,
                initialCheckState: typeCheckState, isSelectable: false);

            foreach (var ext in grp.Exts)
            {
                // Compute checkbox state for this extension
                bool? extCheckState = ComputeExtensionCheckState(ext.Ext, grp.Type);

                // Unlike the ALL and type nodes, extension rows can be selected.
                // ExtensionCheckBox_Click strips the 7-character "__EXT__" prefix from the tag.
                TreeViewItem extNode = MakeTreeNode("📄",
                    $"{ext.Ext}  ({ext.Count:N0})",
                    bold: false, tag: "__EXT__" + ext.Ext,
                    withCheckbox: true, expanded: false,
                    initialCheckState: extCheckState, isSelectable: true);
                typeNode.Items.Add(extNode);
            }

            allNode.Items.Add(typeNode);
        }

        return allNode;
    }

    // Aggregates are computed in one pass and rolled up bottom-up.
    private TreeViewItem BuildFolderTree(TreeData td, string driveRoot, bool deleted)
    {
        // Holds, for each path, the (total, selected) counts of that folder and all its
        // descendants. Each node below then costs one dictionary lookup instead of a scan of its
        // subtree.
        var aggregates = ComputeCheckAggregates(td, driveRoot);

        // The deleted flag changes only the label wording and which extra bucket node is appended
        // at the end.
        string rootLabel = deleted
            ? $"{driveRoot}  ({td.TotalFiles:N0} deleted)"
            : $"{driveRoot}  ({td.TotalFiles:N0} files)";

        TreeViewItem rootNode = MakeTreeNode("💾", rootLabel, bold: true,
            tag: driveRoot, withCheckbox: true, expanded: true,
            initialCheckState: TriState(aggregates.TryGetValue(driveRoot, out var rootAgg) ? rootAgg : (0, 0)),
            isSelectable: true);

        // nodeMap is keyed case-insensitively by path. A folder nests under its parent only if the
        // parent appeared earlier in td.Folders; otherwise it is attached to the root.
        var nodeMap = new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase)
        {
            [driveRoot] = rootNode
        };

        foreach (var fn in td.Folders)
        {
            // A repeated path is skipped, so the first FolderNode with a given path wins.
            if (!nodeMap.ContainsKey(fn.Path))
            {
                // Malformed leaf names from a corrupt image can make GetDirectoryName throw.
                string parentPath;
                try   { parentPath = Path.GetDirectoryName(fn.Path) ?? driveRoot; }
                catch { parentPath = driveRoot; }

                // A parent outside driveRoot is replaced by driveRoot, so stray paths still land
                // under the root node instead of being dropped.
                if (!parentPath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                    parentPath = driveRoot;

                if (!nodeMap.TryGetValue(parentPath, out TreeViewItem? parent))
                    parent = rootNode;

                // Folders with no direct files show only their name; their subtree still counts
                // toward the check state through the aggregates.
                string label    = fn.FileCount > 0 ? $"{fn.Name}  ({fn.FileCount:N0})" : fn.Name;
                bool? checkState = TriState(aggregates.TryGetValue(fn.Path, out var fnAgg) ? fnAgg : (0, 0));

                TreeViewItem node = MakeTreeNode("📁", label, bold: false,
                    tag: fn.Path, withCheckbox: true, expanded: false,
                    initialCheckState: checkState, isSelectable: true);

                parent.Items.Add(node);
                nodeMap[fn.Path] = node;
            }
        }

        // The deleted view gets a "Lost Files" bucket. Its state comes from a full scan of
        // _allFiles using IsLostFile, not from the folder aggregates.
        if (deleted && td.LostCount > 0)
        {
            bool? lostCheckState = ComputeLostFilesCheckState();
            string lostLabel = $"Lost Files  ({td.LostCount:N0})";

            TreeViewItem lostNode = MakeTreeNode("📁", lostLabel, bold: false,
                tag: "__LOSTFILES__", withCheckbox: true, expanded: false,
                initialCheckState: lostCheckState, isSelectable: true);

            rootNode.Items.Add(lostNode);
        }

        // The normal view reuses LostCount for the label, but its check state counts FOUND files
        // whose folder is empty or "\\".
        if (!deleted && td.LostCount > 0)
        {
            bool? recoveredCheckState = ComputeRecoveredFilesCheckState();
            string recoveredLabel = $"Recovered Files  ({td.LostCount:N0})";

            TreeViewItem recoveredNode = MakeTreeNode("📁", recoveredLabel, bold: false,
                tag: "__RECOVERED_FILES__", withCheckbox: true, expanded: false,
                initialCheckState: recoveredCheckState, isSelectable: true);

            rootNode.Items.Add(recoveredNode);
        }

        return rootNode;
    }

    /// <summary>
    /// Looks up the lower-cased, dot-prefixed key, which is the form _extensionIndex is keyed by.
    /// Only non-directory entries of the given type are counted. Example: 4 matching files with 4
    /// selected gives true, 1 selected gives null, 0 selected gives false.
    /// </summary>
    private bool? ComputeExtensionCheckState(string extension, string fileType)
    {
        string key = "." + extension.ToLowerInvariant();
        if (!_extensionIndex.TryGetValue(key, out var files))
            return false;

        int total = 0, sel = 0;
        foreach (var f in files)
        {
            if (!f.IsDirectory && f.Type == fileType)
            {
                total++;
                if (f.IsSelected) sel++;
            }
        }
        if (total == 0) return false;
        if (sel == 0) return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// Same counting as the extension state, but over every non-directory entry in the type's index
    /// bucket. A missing bucket means unchecked.
    /// </summary>
    private bool? ComputeFileTypeCheckState(string typeName)
    {
        if (!_typeIndex.TryGetValue(typeName, out var files))
            return false;

        int total = 0, sel = 0;
        foreach (var f in files)
        {
            if (!f.IsDirectory)
            {
                total++;
                if (f.IsSelected) sel++;
            }
        }
        if (total == 0) return false;
        if (sel == 0) return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// Only Photo, Video and Audio entries take part, so files of any other type never make the ALL
    /// node indeterminate.
    /// </summary>
    private bool? ComputeAllFilesCheckStateForFileTypeView()
    {
        int total = 0, sel = 0;
        foreach (var f in _allFiles)
        {
            if (!f.IsDirectory)
            {
                if (f.Type == "Photo" || f.Type == "Video" || f.Type == "Audio")
                {
                    total++;
                    if (f.IsSelected) sel++;
                }
            }
        }
        if (total == 0) return false;
        if (sel == 0) return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// Turns a rolled-up aggregate into a checkbox state. Example: (5,5) gives true, (5,2) gives
    /// null, (5,0) and (0,0) give false.
    /// </summary>
    private static bool? TriState((int total, int sel) agg)
    {
        if (agg.total == 0) return false;
        if (agg.sel == 0) return false;
        if (agg.sel == agg.total) return true;
        return null;
    }

    /// <summary>
    /// Works in three passes: count direct non-directory files per folder, seed every tree path
    /// with its own counts, then add each folder into its parent from the deepest level up.
    /// </summary>
    private Dictionary<string, (int total, int sel)> ComputeCheckAggregates(TreeData td, string driveRoot)
    {
        var perFolder = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);

        foreach (var kv in _folderPathIndex)
        {
            int t = 0, s = 0;
            foreach (var f in kv.Value)
                if (!f.IsDirectory) { t++; if (f.IsSelected) s++; }
            // Folders with no files are left out, so a later lookup miss means (0,0).
            if (t > 0) perFolder[kv.Key] = (t, s);
        }

        var result = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        result[driveRoot] = perFolder.TryGetValue(driveRoot, out var rootOwn) ? rootOwn : (0, 0);

        foreach (var fn in td.Folders)
            result[fn.Path] = perFolder.TryGetValue(fn.Path, out var own) ? own : (0, 0);

        // Going deepest first means a folder's totals already include all its descendants before
        // they are added to its parent. Example: C:\A owns (2,1) and C:\A\B owns (3,3); B is added
        // first, making A (5,4), and then A adds (5,4) to the root. This relies on Depth growing
        // with nesting.
        foreach (var fn in td.Folders.OrderByDescending(f => f.Depth))
        {
            string parentPath;
            try
            {
                parentPath = Path.GetDirectoryName(fn.Path) ?? driveRoot;
            }
            catch
            {
                parentPath = driveRoot;
            }

            if (!parentPath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                parentPath = driveRoot;

            var ownAgg   = result[fn.Path];
            var parentAgg = result.TryGetValue(parentPath, out var pa) ? pa : (0, 0);
            // A parent path that is not one of td.Folders still gets an entry here, starting from
            // (0,0).
            result[parentPath] = (parentAgg.Item1 + ownAgg.Item1, parentAgg.Item2 + ownAgg.Item2);
        }

        return result;
    }

    /// <summary>
    /// Scans every index key on each call, so the cost grows with the number of indexed folders.
    /// Adding the trailing backslash keeps "C:\Foo" from matching "C:\Foobar".
    /// </summary>
    private bool? ComputeCheckStateForPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
            return false;

        string normPath = NormPath(folderPath);
        string normPrefix = normPath + "\\";
        int total = 0, sel = 0;

        if (_folderPathIndex.TryGetValue(normPath, out var direct))
        {
            foreach (var f in direct)
                if (!f.IsDirectory) { total++; if (f.IsSelected) sel++; }
        }

        foreach (var kv in _folderPathIndex)
        {
            if (kv.Key.StartsWith(normPrefix, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var f in kv.Value)
                    if (!f.IsDirectory) { total++; if (f.IsSelected) sel++; }
            }
        }

        if (total == 0) return false;
        if (sel == 0)   return false;
        if (sel == total) return true;
        return null;
    }

    private bool? ComputeLostFilesCheckState()
    {
        int total = 0, sel = 0;
        foreach (var f in _allFiles)
        {
            if (!f.IsDirectory && IsLostFile(f))
            {
                total++;
                if (f.IsSelected) sel++;
            }
        }

        if (total == 0) return false;
        if (sel == 0) return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// "Recovered" here means FOUND files that have no folder, or whose folder is just "\\".
    /// </summary>
    private bool? ComputeRecoveredFilesCheckState()
    {
        int total = 0, sel = 0;
        foreach (var f in _allFiles)
        {
            if (!f.IsDirectory && f.Status == "FOUND")
            {
                if (string.IsNullOrEmpty(f.FolderPath) || f.FolderPath == "\\")
                {
                    total++;
                    if (f.IsSelected) sel++;
                }
            }
        }

        if (total == 0) return false;
        if (sel == 0) return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// Which entries count depends on _currentView: media types in "FileType", DELETED status in
    /// "Deleted", and FOUND status in any other view.
    /// </summary>
    private bool? ComputeAllFilesCheckState()
    {
        int total = 0, sel = 0;
        foreach (var f in _allFiles)
        {
            if (!f.IsDirectory)
            {
                if (_currentView == "FileType")
                {
                    if (f.Type == "Photo" || f.Type == "Video" || f.Type == "Audio")
                    {
                        total++;
                        if (f.IsSelected) sel++;
                    }
                }
                else if (_currentView == "Deleted")
                {
                    if (f.Status == "DELETED")
                    {
                        total++;
                        if (f.IsSelected) sel++;
                    }
                }
                else
                {
                    if (f.Status == "FOUND")
                    {
                        total++;
                        if (f.IsSelected) sel++;
                    }
                }
            }
        }

        if (total == 0) return false;
        if (sel == 0)   return false;
        if (sel == total) return true;
        return null;
    }

    /// <summary>
    /// Counts every entry under the path or its subfolders in _folderIndex, normalizing each key
    /// first. Unlike the other state methods, a path with no entries yields checked (true) rather
    /// than unchecked.
    /// </summary>
    private bool? ComputeCheckState(string normPath)
    {
        string normPrefix = normPath + "\\";
        int total = 0, sel = 0;

        foreach (var kv in _folderIndex)
        {
            string key = NormPath(kv.Key);
            if (key.Equals(normPath, StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith(normPrefix, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var f in kv.Value)
                {
                    total++;
                    if (f.IsSelected) sel++;
                }
            }
        }

        if (total == 0 || sel == total) return true;
        if (sel == 0) return false;
        return null;
    }

    /// <summary>
    /// Handles a click on an extension checkbox. It selects or clears every entry indexed under the
    /// extension, then refreshes the parent type node, the ALL node and the counts.
    /// </summary>
    private void ExtensionCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        string? tag = chk.Tag as string;
        if (tag == null || !tag.StartsWith("__EXT__")) return;

        string ext = tag.Substring(7);
        string extKey = "." + ext.ToLowerInvariant();

        // Capture CheckBox.IsChecked on UI thread before any heavy updates.
        bool check = chk.IsChecked == true;

        // Mutate only the entries indexed under this extension.
        if (_extensionIndex.TryGetValue(extKey, out var files))
        {
            foreach (var f in files)
            {
                // Entries are updated regardless of Type, so the extension's entries under every
                // type change. The selection origin is recorded only when checking; clearing
                // leaves the old origin fields as they were.
                f.IsSelected = check;
                if (check)
                {
                    f.SelectedFromView = "FileType";
                    f.SelectedFromExtension = ext;
                }
            }
        }

        // Update the parent Photo/Video/Audio node's tri-state — cheap, no DataGrid churn.
        var extNode = FindTreeNodeByTag(tvFolders, tag);
        // The parent is reached through its item container. Only a type node is recomputed,
        // because extension nodes are built only under type nodes.
        if (extNode != null &&
            ItemsControl.ItemsControlFromItemContainer(extNode) is TreeViewItem parentNode &&
            parentNode.Tag is string parentTag &&
            parentTag.StartsWith("__TYPE__"))
        {
            bool? state = ComputeFileTypeCheckState(parentTag.Substring(8));
            SetNodeCheckbox(parentNode, state);
        }

        // Update the "ALL" node's checkbox state
        UpdateAllFilesCheckbox();

        // Refresh DataGrid only if visible for this extension.
        if (dgFiles.Visibility == Visibility.Visible && _currentFolderFilter == tag)
        {
            // The grid is redrawn only when it is showing this extension's filter, since other
            // filters show no changed rows.
            dgFiles.Items.Refresh();
        }

        TriggerCountUpdate();
        // Marking the event handled keeps the click from bubbling up to the TreeViewItem and
        // changing the row selection.
        e.Handled = true;
    }

    private void TypeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk)
            return;

        string? tag = chk.Tag as string;
        if (tag == null || !tag.StartsWith("__TYPE__"))
            return;

        // Substring(8) removes the "__TYPE__" prefix.
        string typeName = tag.Substring(8);   // "Photo", "Video", or "Audio"

        // Capture CheckBox.IsChecked as the target state before any heavy work
        bool check = chk.IsChecked == true;

        // Scans _allFiles, not _typeIndex. Checking clears SelectedFromExtension, so the origin
        // becomes the whole type rather than one extension.
        foreach (var f in _allFiles.Where(f => f.Type == typeName))
        {
            f.IsSelected = check;
            if (check)
            {
                f.SelectedFromView = "FileType";
                f.SelectedFromExtension = null;
            }
        }

        // Update all extension nodes under this type
        var tn = FindTreeNodeByTag(tvFolders, tag);
        // Child extension boxes get the same two-state value, with no recount, because every file
        // of the type was just set alike.
        if (tn != null)
            SetAllChildCheckboxes(tn, check);

        // Update the "ALL" node's checkbox state
        UpdateAllFilesCheckbox();

        if (dgFiles.Visibility == Visibility.Visible)
        {
            dgFiles.Items.Refresh();
        }
        TriggerCountUpdate();
        e.Handled = true;
    }

    /// <summary>
    /// Recursive, depth-first: each child is set before its own children.
    /// </summary>
    private void SetAllChildCheckboxes(TreeViewItem parent, bool check)
    {
        foreach (object item in parent.Items)
        {
            if (item is TreeViewItem child)
            {
                SetNodeCheckbox(child, check);
                SetAllChildCheckboxes(child, check);
            }
        }
    }

    private void AllFilesCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        bool check = chk.IsChecked == true;

        foreach (var f in _allFiles)
        {
            if (!f.IsDirectory)
            {
                if (f.Type == "Photo" || f.Type == "Video" || f.Type == "Audio")
                {
                    f.IsSelected = check;
                    if (check)
                    {
                        f.SelectedFromView = "FileType";
                        f.SelectedFromExtension = null;
                    }
                }
            }
        }

        // Every node in tvFolders gets the same state, including type and extension nodes,
        // matching the blanket change to all media files above.
        SetAllCheckboxesInTree(tvFolders, check);

        // Only refresh DataGrid if visible.
        if (dgFiles.Visibility == Visibility.Visible)
        {
            dgFiles.Items.Refresh();
        }

        TriggerCountUpdate();
        e.Handled = true;
    }

    /// <summary>
    /// Handles a folder checkbox click. It selects or clears every file in the folder and its
    /// subfolders, then syncs the descendant nodes and recomputes the ancestors.
    /// </summary>
    private void FolderCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox clickedCheckBox) return;

        string? nodePath = clickedCheckBox.Tag as string;
        if (nodePath == null) return;

        // Capture the state the user clicked before any heavy operations
        bool check = false;
        // The state is read through the application dispatcher before the scan of _allFiles. A
        // three-state click that lands on indeterminate counts as false.
        Application.Current.Dispatcher.Invoke(() =>
        {
            check = clickedCheckBox.IsChecked == true;
        }, System.Windows.Threading.DispatcherPriority.Input);

        string normPathFolder = NormPath(nodePath);
        // Inserts a backslash after a bare drive prefix. Example: "D:Photos" becomes "D:\Photos".
        if (normPathFolder.Length >= 2 && normPathFolder[1] == ':' && !normPathFolder.Contains("\\") && normPathFolder.Length > 2)
        {
            normPathFolder = normPathFolder.Substring(0, 2) + "\\" + normPathFolder.Substring(2);
        }

        string normWithoutLabel = normPathFolder;
        // Makes a second form of the path without the drive part. Example: "C:\Photos\2020"
        // becomes "\Photos\2020", so files whose FolderPath was stored without a drive still
        // match.
        if (normPathFolder.Contains(":\\"))
        {
            var colonIndex = normPathFolder.IndexOf('\\');
            if (colonIndex >= 0)
            {
                normWithoutLabel = normPathFolder.Substring(colonIndex);
            }
        }

        string normPrefixFolder = normPathFolder + "\\";
        string normPrefixWithoutLabel = normWithoutLabel + "\\";

        // A file matches when its folder equals either form or lies under either one. The
        // backslash on the prefixes keeps sibling folders such as "\Photos2" out.
        foreach (var f in _allFiles)
        {
            if (f.IsDirectory) continue;

            string fileFolder = NormPath(f.FolderPath ?? "");
            if (fileFolder.Equals(normPathFolder, StringComparison.OrdinalIgnoreCase) ||
                fileFolder.Equals(normWithoutLabel, StringComparison.OrdinalIgnoreCase) ||
                fileFolder.StartsWith(normPrefixFolder, StringComparison.OrdinalIgnoreCase) ||
                fileFolder.StartsWith(normPrefixWithoutLabel, StringComparison.OrdinalIgnoreCase))
            {
                f.IsSelected = check;
            }
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Writes the two-state value back, so a box the click left indeterminate shows the
            // unchecked state that was applied.
            clickedCheckBox.IsChecked = check;
        }, System.Windows.Threading.DispatcherPriority.Render);

        // Descendants are synced and ancestors recomputed under both path forms, because tree tags
        // may use either one.
        SyncChildCheckboxes(tvFolders, normPathFolder, check);
        SyncChildCheckboxes(tvFolders, normWithoutLabel, check);
        FixParentCheckboxes(tvFolders, normPathFolder);
        FixParentCheckboxes(tvFolders, normWithoutLabel);

        if (dgFiles.Visibility == Visibility.Visible && dgFiles.ItemsSource != null)
        {
            dgFiles.Items.Refresh();
        }

        TriggerCountUpdate();
        e.Handled = true;
    }

    /// <summary>
    /// Sets the first CheckBox found in a StackPanel header. Nothing happens when the node is null
    /// or its header is not a StackPanel.
    /// </summary>
    private static void SetNodeCheckbox(TreeViewItem? ti, bool? state)
    {
        if (ti?.Header is StackPanel panel)
        {
            foreach (UIElement el in panel.Children)
            {
                if (el is CheckBox chk)
                {
                    chk.IsChecked = state;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Walks the whole subtree depth-first and skips any item that is not a TreeViewItem.
    /// </summary>
    private void SetAllCheckboxesInTree(ItemsControl? container, bool check)
    {
        if (container == null) return;
        foreach (object item in container.Items)
        {
            if (item is not TreeViewItem ti) continue;
            SetNodeCheckbox(ti, check);
            SetAllCheckboxesInTree(ti, check);
        }
    }

    /// <summary>
    /// Clearing and restoring ItemsSource makes the grid rebuild its rows, so cell checkboxes
    /// re-read IsSelected. UpdateLayout forces that layout pass right away.
    /// </summary>
    private void RefreshDataGridCheckboxes()
    {
        if (dgFiles == null || dgFiles.ItemsSource == null) return;
        var src = dgFiles.ItemsSource;
        dgFiles.ItemsSource = null;
        dgFiles.ItemsSource = src;
        dgFiles.UpdateLayout();
    }

    /// <summary>
    /// Same recursive walk as SetAllCheckboxesInTree, setting every descendant node to one value.
    /// </summary>
    private void SetAllCheckboxes(ItemsControl? c, bool check)
    {
        if (c == null) return;
        foreach (object item in c.Items)
        {
            if (item is not TreeViewItem ti) continue;
            SetNodeCheckbox(ti, check);
            SetAllCheckboxes(ti, check);
        }
    }

    private void SyncChildCheckboxes(ItemsControl? c, string normPath, bool check)
    {
        if (c == null) return;

        // Strips the drive part the same way FolderCheckBox_Click does, so nodes tagged with
        // either form match.
        string pathWithoutLabel = normPath;
        if (normPath.Contains(":\\"))
        {
            int slashIndex = normPath.IndexOf('\\');
            if (slashIndex >= 0)
                pathWithoutLabel = normPath.Substring(slashIndex);
        }

        foreach (object item in c.Items)
        {
            if (item is not TreeViewItem ti) continue;

            string nodeTag = ti.Tag as string ?? "";
            // Reserved "__" nodes and untagged nodes are never changed here, but the walk still
            // recurses into them.
            if (!nodeTag.StartsWith("__") && !string.IsNullOrEmpty(nodeTag))
            {
                string nodePath = NormPath(nodeTag);
                if (nodePath.Equals(normPath, StringComparison.OrdinalIgnoreCase) ||
                    nodePath.Equals(pathWithoutLabel, StringComparison.OrdinalIgnoreCase) ||
                    nodePath.StartsWith(normPath + "\\", StringComparison.OrdinalIgnoreCase) ||
                    nodePath.StartsWith(pathWithoutLabel + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    SetNodeCheckbox(ti, check);
                }
            }

            // Every node in the tree is visited, not only the matching subtree. Each recursion
            // repeats the drive-stripping on the same normPath.
            SyncChildCheckboxes(ti, normPath, check);
        }
    }

    private void FixParentCheckboxes(ItemsControl? c, string targetPath)
    {
        if (c == null) return;

        foreach (object item in c.Items)
        {
            if (item is not TreeViewItem ti) continue;

            string nodeTag = ti.Tag as string ?? "";
            // Only real path tags are considered, so the bucket and type nodes keep their states.
            if (!nodeTag.StartsWith("__") && !string.IsNullOrEmpty(nodeTag))
            {
                string nodePath = NormPath(nodeTag);
                // Matches the target and each of its ancestors. Example: target "C:\A\B" updates
                // the nodes for "C:\A" and "C:\A\B" but not "C:\AB". Each match is recomputed by a
                // full scan in ComputeCheckState.
                if (targetPath.StartsWith(nodePath + "\\", StringComparison.OrdinalIgnoreCase) ||
                    targetPath.Equals(nodePath, StringComparison.OrdinalIgnoreCase))
                {
                    bool? state = ComputeCheckState(nodePath);
                    SetNodeCheckbox(ti, state);
                }
            }

            FixParentCheckboxes(ti, targetPath);
        }
    }

    private void UpdateParentTypeCheckbox(string extension)
    {
        string? fileType = null;
        string key = "." + extension.ToLowerInvariant();

        // The image list is checked first, so an extension in more than one list is treated as
        // Photo. Unknown extensions leave the tree unchanged.
        if      (ImgExts.Contains(key)) fileType = "Photo";
        else if (VidExts.Contains(key)) fileType = "Video";
        else if (AudExts.Contains(key)) fileType = "Audio";

        if (string.IsNullOrEmpty(fileType)) return;
        UpdateTypeNodeCheckbox(fileType);
    }

    private void UpdateTypeNodeCheckbox(string fileType)
    {
        // Finding the type node is a depth-first search of the whole tree; nothing happens if that
        // type has no node.
        var typeNode = FindTreeNodeByTag(tvFolders, "__TYPE__" + fileType);
        if (typeNode != null)
        {
            bool? state = ComputeFileTypeCheckState(fileType);
            SetNodeCheckbox(typeNode, state);
        }
    }

    private void UpdateAllFilesCheckbox()
    {
        var allFilesNode = FindTreeNodeByTag(tvFolders, "__ALL_FILES__");
        if (allFilesNode != null)
        {
            // Recounts over _allFiles using the media-only filter, which matches what
            // AllFilesCheckBox_Click changes.
            bool? state = ComputeAllFilesCheckStateForFileTypeView();
            SetNodeCheckbox(allFilesNode, state);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search: a node's descendants are checked before its later siblings,
    /// and the first exact, case-sensitive tag match is returned.
    /// </summary>
    private TreeViewItem? FindTreeNodeByTag(ItemsControl? container, string tag)
    {
        if (container == null) return null;
        foreach (object item in container.Items)
        {
            if (item is not TreeViewItem node) continue;
            if (node.Tag is string t && t == tag) return node;
            var found = FindTreeNodeByTag(node, tag);
            if (found != null) return found;
        }
        return null;
    }

    private TreeViewItem MakeTreeNode(string icon, string label, bool bold,
                                       string? tag, bool withCheckbox, bool expanded,
                                       bool? initialCheckState = default,
                                       bool isSelectable = true)
    {
        var hdr = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        // A checkbox is created only when both withCheckbox is set and a tag is given, because the
        // tag both routes the click and identifies the node.
        if (withCheckbox && tag != null)
        {
            bool? state = initialCheckState ?? false;
            var chk = new CheckBox
            {
                IsChecked = state,
                IsThreeState = true,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                Tag = tag
            };

            // The handler is chosen by tag. Other "__" tags, such as the lost and recovered
            // buckets, get no Click handler here.
            if (tag == "__ALL_FILES__")
                chk.Click += AllFilesCheckBox_Click;
            else if (tag.StartsWith("__TYPE__"))
                chk.Click += TypeCheckBox_Click;
            else if (tag.StartsWith("__EXT__"))
                chk.Click += ExtensionCheckBox_Click;
            else if (!tag.StartsWith("__"))
                chk.Click += FolderCheckBox_Click;

            hdr.Children.Add(chk);
        }

        // The header is laid out as checkbox, icon and label, left to right. SetNodeCheckbox
        // relies on the checkbox being the first CheckBox in this panel.
        hdr.Children.Add(new System.Windows.Controls.TextBlock {
            Text = icon, FontSize = 13,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        hdr.Children.Add(new System.Windows.Controls.TextBlock {
            Text = label, FontSize = 12,
            FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = bold ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 95, 70))
                                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        var ti = new TreeViewItem
        {
            Header   = hdr,
            Tag      = tag,
            IsExpanded = expanded
        };

        // Non-selectable nodes cannot take focus, and any selection that still happens is undone
        // at once in the Selected handler.
        if (!isSelectable)
        {
            ti.Focusable = false;
            ti.Selected += (s, e) => {
                if (s is TreeViewItem item)
                    item.IsSelected = false;
            };
        }

        return ti;
    }

    /// <summary>
    /// Hides the grid and shows msg in its place. It also detaches ItemsSource and resets paging to
    /// page 1 of 1.
    /// </summary>
    private void ShowGridHint(string msg)
    {
        dgFiles.ItemsSource = null;
        dgFiles.Visibility = Visibility.Collapsed;
        if (lblEmptyGrid != null)
        {
            lblEmptyGrid.Text = msg;
            lblEmptyGrid.Visibility = Visibility.Visible;
        }
        if (lblCurrentFolder != null)
        {
            lblCurrentFolder.Text = "";
        }
        _totalPages = 1; _currentPage = 1;
        UpdatePagination();
    }

    /// <summary>
    /// Shows the grid and breadcrumb but leaves ItemsSource alone, so callers must bind the rows
    /// themselves.
    /// </summary>
    private void ShowFileGrid(string folderLabel, string? rawFilter = null)
    {
        SetBreadcrumb(rawFilter, folderLabel);
        if (lblEmptyGrid != null)
            lblEmptyGrid.Visibility = Visibility.Collapsed;
        dgFiles.Visibility    = Visibility.Visible;
    }
    // ── Tree data computed off the UI thread ──────────────────────────
    private sealed class TypeGroup
    {
        /// <summary>
        /// Type is compared with "Photo" and "Video" for the icon and forms the "__TYPE__" tag;
        /// Count feeds the label; Exts become child nodes in list order.
        /// </summary>
        public string Type;
        public int Count;
        public List<ExtGroup> Exts = new List<ExtGroup>();
    }

    private sealed class ExtGroup
    {
        public string Ext;
        public int Count;
    }

    /// <summary>
    /// The folder list and counts that BuildFolderTree and ComputeCheckAggregates read.
    /// </summary>
    private sealed class TreeData
    {
        /// <summary>
        /// Order matters: a folder nests under its parent only if the parent comes earlier in the
        /// list.
        /// </summary>
        public List<FolderNode> Folders;
        public int TotalFiles;
        /// <summary>
        /// Used for both the "Lost Files" and "Recovered Files" labels, depending on the view.
        /// </summary>
        public int LostCount;
    }

    private sealed class FolderNode
    {
        public string Path;
        public string Name;
        public int FileCount;
        /// <summary>
        /// Must be larger for deeper folders, because the bottom-up roll-up processes folders by
        /// descending Depth.
        /// </summary>
        public int Depth;
    }
}
