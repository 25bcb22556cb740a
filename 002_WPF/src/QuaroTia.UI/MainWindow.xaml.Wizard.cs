/*
 * Drives a three-step recovery wizard (pick a drive, scan and browse, recover) and saves the
 * checked files from the scanned drive into a "QuaroTia Recovered Data" folder on another drive.
 * Tree, grid, checkbox and keyboard handlers change the shared _currentFolderFilter, _currentPage
 * and _cachedFiltered state and then call RefreshFileList, or show a hint in place of the grid.
 * When a file is checked, the view and extension it was checked from are stored on its FileEntry.
 * BuildRelativePath later uses them to choose the folder layout under the destination. Saving
 * sends one file at a time to _recoveryService, prompting on name clashes and tallying results for
 * a summary dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaroTia.Core.Services;
using QuaroTia.UI.Models;
using QuaroTia.UI.Windows;

namespace QuaroTia.UI
{
    public partial class MainWindow : Window
    {
        // ── Save Recovered Files ──
        private async void StartRecovery_Click(object sender, RoutedEventArgs e)
        {
            // Unlicensed runs stop here, before any selection or destination checks.
            if (!_license.IsLicensed)
            {
                MessageBox.Show("Saving recovered files is available in the licensed version.\n\nGo to Menu → Activate Online or Activate Offline.",
                    "Demo Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only checked, non-directory entries whose Type is not "Folder" are saved, taken from
            // every scanned file rather than only the visible page.
            var selected = _allFiles.Where(f => f.IsSelected && !f.IsDirectory && f.Type != "Folder").ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("No files selected for recovery.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var destRoot = _destinationPath;
            if (string.IsNullOrWhiteSpace(destRoot))
            {
                MessageBox.Show("Please select a destination drive first.", "No Drive Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Drive roots are uppercased so "c:\" and "C:\Data" compare equal. If neither path has
            // a root, both become "" and the save is also refused.
            var srcDrive = Path.GetPathRoot(_selectedDrive)?.ToUpperInvariant() ?? "";
            var dstDrive = Path.GetPathRoot(destRoot)?.ToUpperInvariant() ?? "";
            if (srcDrive == dstDrive)
            {
                MessageBox.Show("⚠ Cannot save to the same drive as the source.\nPlease select a different drive.",
                    "Same Drive", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            // Every file goes somewhere under this one folder, and the summary dialog shows its
            // path.
            var baseFolder = Path.Combine(destRoot, "QuaroTia Recovered Data");
            try { Directory.CreateDirectory(baseFolder); }
            catch (Exception ex)
            {
                MessageBox.Show($"Cannot create destination folder:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Progress window
            var progressWin = new SaveProgressWindow { Owner = this };
            // Show is non-modal, so the loop below keeps running while the window stays open for
            // progress and overwrite prompts.
            progressWin.Show();

            int recovered = 0, failed = 0, skipped = 0, overwritten = 0;
            var failList = new List<string>();

            // Files are processed strictly in order, and the four counters feed the summary cards.
            for (int i = 0; i < selected.Count; i++)
            {
                // Cancellation is checked only at the top of each pass, so a file already in
                // progress always finishes first.
                if (progressWin.CancelRequested) break;
                var fe = selected[i];
                // i is zero-based, so the overall figure passed here counts the files finished
                // before this one.
                progressWin.UpdateOverall(i, selected.Count, fe.Name);
                progressWin.UpdatePerFile(0, 100, fe.Name);

                // For example, a default-view file with FolderPath "C:\Photos\2020" on drive "C:\"
                // gives relPath "Photos\2020\a.jpg", so it is written to baseFolder\Photos\2020.
                var relPath = BuildRelativePath(fe, _selectedDrive!);
                var destDir = Path.Combine(baseFolder, Path.GetDirectoryName(relPath) ?? "");
                var destPath = Path.Combine(destDir, fe.Name);

                try
                {
                    Directory.CreateDirectory(destDir);

                    // Handle existing file
                    if (File.Exists(destPath))
                    {
                        // RecoveryService saves beside an existing file, so an overwrite removes it first
                        if (progressWin.RememberedChoice == OverwriteChoice.OverwriteAll) { overwritten++; File.Delete(destPath); }
                        else if (progressWin.RememberedChoice == OverwriteChoice.SkipAll) { skipped++; continue; }
                        else
                        {
                            // Reached only when no "all" choice is remembered yet. Picking SkipAll
                            // or OverwriteAll here stores it, so later clashes are handled without
                            // asking.
                            var choice = progressWin.AskOverwrite(fe.Name);
                            if (choice == OverwriteChoice.Skip || choice == OverwriteChoice.SkipAll)
                            {
                                if (choice == OverwriteChoice.SkipAll) progressWin.RememberedChoice = OverwriteChoice.SkipAll;
                                skipped++;
                                continue;
                            }
                            // Cancel leaves the loop entirely, but the summary of what was done so
                            // far is still shown.
                            if (choice == OverwriteChoice.Cancel) break;
                            // Rename keeps the existing file and picks a free " (n)" name through
                            // MakeUniqueFileName.
                            if (choice == OverwriteChoice.Rename)
                            {
                                destPath = MakeUniqueFileName(destPath);
                            }
                            if (choice == OverwriteChoice.Overwrite || choice == OverwriteChoice.OverwriteAll)
                            {
                                if (choice == OverwriteChoice.OverwriteAll) progressWin.RememberedChoice = OverwriteChoice.OverwriteAll;
                                overwritten++;
                                File.Delete(destPath);
                            }
                        }
                    }

                    // Each file is wrapped in its own one-item list, so the per-file success
                    // check, prompts and cancel checks can run between files.
                    var singleFile = new List<RecoverableFile>
                    {
                        new() { Name=fe.Name, SourcePath=fe.Path, Size=fe.Size, MediaType=fe.Type, IsSelected=true, DriveLetter=_selectedDrive!, FirstCluster=fe.FirstCluster, FileSystem=fe.FileSystem }
                    };

                    // The progress callback marshals onto the UI thread with Dispatcher.Invoke
                    // before touching the progress window, using 1 as the total for this single
                    // file.
                    var progress = new Progress<RecoveryProgress>(rp =>
                        Dispatcher.Invoke(() => progressWin.UpdatePerFile(rp.RecoveredCount, 1, fe.Name, rp.Percent)));

                    using var cts = new CancellationTokenSource();
                    var result = await _recoveryService.RecoverFilesAsync(singleFile, destDir, progress, cts.Token);
                    // A file counts as recovered only when the service reports at least one
                    // recovered item. Otherwise its name goes to failList.
                    if (result.RecoveredCount > 0) recovered++;
                    else { failed++; failList.Add(fe.Name); }
                }
                catch (IOException ioEx) when (ioEx.Message.Contains("disk") || ioEx.Message.Contains("space"))
                {
                    // An IOException whose message mentions "disk" or "space" aborts the whole
                    // run: the progress window closes and no summary dialog is shown. Other I/O
                    // errors fall to the general handler and the loop continues.
                    progressWin.Close();
                    MessageBox.Show($"❌ Disk full or write error:\n{ioEx.Message}", "Write Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // Access-denied errors count as failures, but the remaining files are still
                    // attempted.
                    failed++;
                    failList.Add(fe.Name + " (access denied)");
                }
                catch (Exception ex)
                {
                    // Any other exception marks only this file as failed, keeping its message in
                    // failList.
                    failed++;
                    failList.Add(fe.Name + ": " + ex.Message);
                }
            }

            // Reached after normal completion, a cancel request or a Cancel overwrite choice.
            progressWin.Close();

            // Result dialog
            var resultDlg = new Window
            {
                Title = "Recovery Complete",
                Width = 480, Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };
            // The summary dialog is built entirely in code: a title, four stat cards, the
            // destination path and buttons.
            var stack = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
            stack.Children.Add(new TextBlock
            {
                Text = recovered > 0 ? "✅  Recovery Complete" : "Recovery Finished",
                FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Summary cards
            var summaryGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            // Four equal columns hold Recovered, Skipped, Overwritten and Failed, in that order.
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            void AddStat(string title, string value, int col, Color bg, Color fg)
            {
                // Cards get a 4-unit inner margin on each side except the outer edges of columns 0
                // and 3, so the row lines up with the dialog padding.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(bg),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(col == 0 ? 0 : 4, 0, col == 3 ? 0 : 4, 0)
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(fg) });
                sp.Children.Add(new TextBlock { Text = title, FontSize = 9, Foreground = new SolidColorBrush(fg), Opacity = 0.8 });
                card.Child = sp;
                Grid.SetColumn(card, col);
                summaryGrid.Children.Add(card);
            }
            AddStat("Recovered", recovered.ToString("N0"), 0,
                Color.FromRgb(220, 252, 231), Color.FromRgb(21, 128, 61));
            AddStat("Skipped", skipped.ToString("N0"), 1,
                Color.FromRgb(254, 249, 195), Color.FromRgb(161, 98, 7));
            AddStat("Overwritten", overwritten.ToString("N0"), 2,
                Color.FromRgb(219, 234, 254), Color.FromRgb(29, 78, 216));
            AddStat("Failed", failed.ToString("N0"), 3,
                Color.FromRgb(254, 226, 226), Color.FromRgb(185, 28, 28));
            stack.Children.Add(summaryGrid);

            // Path
            stack.Children.Add(new TextBlock
            {
                Text = "Saved to:", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)), Margin = new Thickness(0, 0, 0, 4)
            });
            stack.Children.Add(new TextBlock
            {
                Text = baseFolder, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20)
            });

            // Buttons
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The Open Folder button is offered only when at least one file was recovered.
            if (recovered > 0)
            {
                var openBtn = new Button
                {
                    Content = "📂  Open Folder", Width = 140, Height = 36,
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new SolidColorBrush(Color.FromRgb(13, 148, 136)),
                    Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold
                };
                // The folder is opened through the shell with UseShellExecute. Any failure to
                // launch is swallowed, since the dialog has already closed.
                openBtn.Click += (s2, e2) => { resultDlg.Close(); try { Process.Start(new ProcessStartInfo(baseFolder) { UseShellExecute = true }); } catch { } };
                btnPanel.Children.Add(openBtn);
            }
            var closeBtn = new Button
            {
                Content = "Close", Width = 100, Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225))
            };
            closeBtn.Click += (s2, e2) => resultDlg.Close();
            btnPanel.Children.Add(closeBtn);
            stack.Children.Add(btnPanel);

            resultDlg.Content = stack;
            // ShowDialog keeps this async handler suspended until the summary is dismissed.
            resultDlg.ShowDialog();
        }

        /// <summary>
        /// Returns the path under the recovery base folder, choosing one of four layouts from the
        /// view the file was checked in.
        /// </summary>
        private string BuildRelativePath(FileEntry fe, string driveRoot)
        {
            // For FileType view items — organize by Extension, FileType, Category
            if (fe.SelectedFromView == "FileType")
            {
                var category = fe.Type; // Image, Video, Audio, Document, etc.
                var ext = fe.SelectedFromExtension;
                // An extension recorded at check time wins. Otherwise it comes from the name:
                // "photo.jpeg" with Type "Image" becomes "ALL\Image\JPEG\photo.jpeg", and a name
                // without an extension uses "Unknown".
                if (string.IsNullOrEmpty(ext))
                {
                    ext = Path.GetExtension(fe.Name).TrimStart('.').ToUpperInvariant();
                    if (string.IsNullOrEmpty(ext)) ext = "Unknown";
                }
                return Path.Combine("ALL", category, ext, fe.Name);
            }

            if (fe.SelectedFromView == "System")
            {
                var p = fe.FolderPath ?? "";
                // The drive root is stripped to keep the original folder structure, e.g.
                // "C:\Windows\Temp" with root "C:\" gives "Windows\Temp". A folder on another
                // drive, or no folder at all, goes to "System_Recovered".
                if (!string.IsNullOrEmpty(p) && p.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                    p = p.Substring(driveRoot.Length).TrimStart('\\');
                else p = "System_Recovered";
                return Path.Combine("System_View", p, fe.Name);
            }
            if (fe.SelectedFromView == "Deleted")
            {
                var p = fe.FolderPath ?? "";
                if (!string.IsNullOrEmpty(p) && p.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                    p = p.Substring(driveRoot.Length).TrimStart('\\');
                else p = "Deleted_Root";
                return Path.Combine("Deleted_View", p, fe.Name);
            }
            // Default-view files follow the same stripping rule. A FolderPath exactly equal to the
            // root leaves an empty segment, so the file sits directly at the base.
            var path = fe.FolderPath ?? "";
            if (!string.IsNullOrEmpty(path) && path.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(driveRoot.Length).TrimStart('\\');
            else path = "Recovered";
            return Path.Combine(path, fe.Name);
        }

        /// <summary>
        /// Appends " (n)" before the extension until the name is free, e.g. "a.jpg" becomes "a
        /// (1).jpg", then "a (2).jpg".
        /// </summary>
        private string MakeUniqueFileName(string path)
        {
            var dir = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            int n = 1;
            string newPath;
            // n is incremented after use, so at most 9999 candidates are tried, ending with "
            // (9999)", which is returned whether or not it exists.
            do { newPath = Path.Combine(dir, $"{name} ({n++}){ext}"); }
            while (File.Exists(newPath) && n < 10000);
            return newPath;
        }

        // ── Wizard Step Handling ──
        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            // Next moves forward one step at a time. Step 3 has no branch because UpdateStepUI
            // hides the Next button there.
            if (_currentStep == 1)
            {
                if (string.IsNullOrEmpty(_selectedDrive))
                {
                    MessageBox.Show("Please select a drive first.", "No Drive", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _currentStep = 2;
                UpdateStepUI();
                // Disable Start/Next button during scan
                if (btnNext != null) btnNext.IsEnabled = false;
                ShowGridHint("Initializing scan engine...");
                SetStatus("Preparing to scan...");
                // Allow UI to render "Scanning" state before heavy operations begin
                await this.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                // The preceding empty InvokeAsync at Background priority lets pending layout and
                // render work run first, so the scanning state is visible before StartScan begins
                // its work.
                await StartScan();
            }
            else if (_currentStep == 2)
            {
                // Moving to recovery needs at least one checked non-directory file anywhere in the
                // scan results.
                var selectedCount = _allFiles.Count(f => f.IsSelected && !f.IsDirectory);
                if (selectedCount == 0)
                {
                    MessageBox.Show("No files selected. Please select at least one file to recover.",
                        "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The count is refreshed right away rather than debounced, so step 3 opens with an
                // up-to-date summary.
                _currentStep = 3;
                UpdateStepUI();
                DoUpdateFileCount();
            }
        }

        /// <summary>
        /// Leaving a step while scanning first requests cancellation of the scan. The step never
        /// drops below 1.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning) _scanCts?.Cancel();
            if (_currentStep > 1)
            {
                _currentStep--;
                UpdateStepUI();
            }
        }

        /// <summary>
        /// The button is disabled after one click and the phase label shows "Cancelling…" until the
        /// scan code reports otherwise.
        /// </summary>
        private void CancelScan_Click(object sender, RoutedEventArgs e)
        {
            _scanCts?.Cancel();
            if (btnCancelScan != null) btnCancelScan.IsEnabled = false;
            if (lblScanPhase != null) lblScanPhase.Text = "Cancelling…";
        }

        /// <summary>
        /// Makes exactly one of the three step panels visible and restyles the step indicator to
        /// match _currentStep.
        /// </summary>
        private void UpdateStepUI()
        {
            Step1Content.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Content.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Content.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            var activeBrush   = new SolidColorBrush(Color.FromRgb(13, 148, 136));
            var inactiveBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            var greyText      = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            // The comparison is >=, so finished steps stay highlighted too. At step 2, circles 1
            // and 2 are active and circle 3 is not.
            step1Circle.Background = _currentStep >= 1 ? activeBrush : inactiveBrush;
            step2Circle.Background = _currentStep >= 2 ? activeBrush : inactiveBrush;
            step3Circle.Background = _currentStep >= 3 ? activeBrush : inactiveBrush;

            step1Label.Foreground = _currentStep >= 1 ? activeBrush : greyText;
            step2Label.Foreground = _currentStep >= 2 ? activeBrush : greyText;
            step3Label.Foreground = _currentStep >= 3 ? activeBrush : greyText;


            btnBack.Visibility = _currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;

            // Update button text to match the current step action
            btnNext.Content = _currentStep == 1 ? "Start Scan →"
                : _currentStep == 2 ? "Proceed to Recovery →"
                : "Done";
            // At step 3 recovery is started from the step's own content, so Next is hidden.
            btnNext.Visibility = _currentStep == 3 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── Folder Tree ──
        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Tags encode the node kind: a plain string is a folder path, and strings starting
            // with "__" are virtual nodes.
            if (e.NewValue is not TreeViewItem tvi) return;
            var tag = tvi.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            if (_currentView == "FileType")
            {
                if (tag.StartsWith("__EXT__"))
                {
                    // Extension group — allow browsing files with this extension
                    _currentFolderFilter = tag;
                    // Any node that shows a list resets to page 1 and clears the cached filter
                    // result, so RefreshFileList recomputes it for the new filter.
                    _currentPage = 1;
                    _cachedFiltered.Clear();
                    RefreshFileList();
                }
                else
                {
                    // The "__ALL_FILES__" and "__TYPE__" nodes only act as checkbox groups, so the
                    // grid is hidden and a hint is shown. "__TYPE__Image", for example, reads
                    // "select/deselect all Image files".
                    _currentFolderFilter = null;
                    dgFiles.ItemsSource = null;
                    dgFiles.Visibility  = Visibility.Collapsed;
                    string hintText = tag == "__ALL_FILES__"
                        ? "✓ Use the checkbox to select/deselect ALL files.\n\nClick on any file extension (JPG, PNG, MP3, etc.) to browse files."
                        : tag.StartsWith("__TYPE__") ? "✓ Use the checkbox to select/deselect all " + tag.Substring("__TYPE__".Length) + " files.\n\nClick on any file extension (JPG, PNG, MP3, etc.) to browse files."
                        : "Select a file extension (like JPG, PNG, MP3) from the tree to see its files.";
                    if (lblEmptyGrid is not null) { lblEmptyGrid.Text = hintText; lblEmptyGrid.Visibility = Visibility.Visible; }
                    if (lblCurrentFolder is not null) lblCurrentFolder.Text = "";
                    UpdatePagination();
                }
                return;
            }

            // In folder views, any tag without the "__" prefix is treated as a real folder path.
            if (!tag.StartsWith("__"))
            {
                // Normal folder — list its files in the grid
                _currentFolderFilter = tag;
                _currentPage = 1;
                _cachedFiltered.Clear();
                RefreshFileList();
                return;
            }

            // Special virtual nodes (e.g., Lost Files)
            if (tag == "__LOSTFILES__")
            {
                _currentFolderFilter = tag;
                _currentPage = 1;
                _cachedFiltered.Clear();
                RefreshFileList();
                return;
            }

            // Any other special node (category header, etc.) - show info
            _currentFolderFilter = null;
            // Headers and other virtual nodes clear the filter and hide the grid, so no stale list
            // stays visible.
            dgFiles.ItemsSource = null;
            dgFiles.Visibility  = Visibility.Collapsed;
            if (lblEmptyGrid is not null)
            {
                lblEmptyGrid.Text       = "Select a folder from the tree to see its files.";
                lblEmptyGrid.Visibility = Visibility.Visible;
            }
            if (lblCurrentFolder is not null) lblCurrentFolder.Text = "";
            UpdatePagination();
        }

        // ── File List ──
        private void FileGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A directory row or a cleared selection passes null, which clears the preview.
            var fe = dgFiles.SelectedItem as FileEntry;
            if (fe != null && !fe.IsDirectory)
            {
                ShowPreview(fe);
            }
            else
            {
                ShowPreview(null);
            }
            TriggerCountUpdate();
        }

        private void FileCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The clicked checkbox is mapped back to its row's FileEntry through the visual tree.
            if (sender is not CheckBox cb) return;
            var row = FindAncestor<DataGridRow>(cb);
            if (row?.Item is FileEntry fe)
            {
                fe.IsSelected = cb.IsChecked == true;
                // The view and extension are recorded only when a file is checked. Unchecking
                // leaves the old values in place. Checking under "__EXT__JPG" in the FileType view
                // stores "JPG" for BuildRelativePath.
                if (fe.IsSelected)
                {
                    fe.SelectedFromView = _currentView;
                    if (_currentView == "FileType" && _currentFolderFilter != null && _currentFolderFilter.StartsWith("__EXT__"))
                        fe.SelectedFromExtension = _currentFolderFilter.Substring("__EXT__".Length);
                    else
                        fe.SelectedFromExtension = null;
                }
                // Tree checkboxes above the file's folder are brought in line with the new state.
                if (!string.IsNullOrEmpty(fe.FolderPath))
                    FixParentCheckboxes(tvFolders, NormPath(fe.FolderPath));
            }
            TriggerCountUpdate();
        }

        // Double-click a row → navigate into folder OR preview file.
        private void FileListView_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click and Enter share ActivateSelectedGridItem: folders are opened, files are
            // previewed.
            ActivateSelectedGridItem();
        }

        private void ActivateSelectedGridItem()
        {
            if (dgFiles.SelectedItem is not FileEntry fe) return;
            if (fe.IsDirectory) { NavigateIntoFolder(fe); return; }
            ShowPreview(fe);
        }

        /// <summary>
        /// Builds the child folder path from the entry's parent path and name, then navigates there
        /// like a tree selection would.
        /// </summary>
        private void NavigateIntoFolder(FileEntry folder)
        {
            if (folder is null || !folder.IsDirectory) return;
            var normCurrent = NormPath(folder.FolderPath ?? "");
            // An entry with no FolderPath is treated as a top-level folder named after the entry
            // itself.
            var target = string.IsNullOrEmpty(normCurrent)
                ? NormPath(folder.Name)
                : normCurrent + "\\" + folder.Name;
            NavigateToPath(target);
        }

        /// <summary>
        /// Resets paging and the filter cache in the same order as the tree handler before
        /// refreshing.
        /// </summary>
        private void NavigateToPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            _currentFolderFilter = path;
            _currentPage = 1;
            _cachedFiltered.Clear();
            RefreshFileList();
            // Sync tree selection so left pane highlights the same folder
            var node = FindTreeNodeByTag(tvFolders, path);
            // Selecting the matching tree node keeps the left pane in step. When that node was not
            // already selected, the tree also raises FolderTree_SelectedItemChanged.
            if (node != null) { node.IsSelected = true; node.BringIntoView(); }
        }

        /// <summary>
        /// Shows a hand cursor over directory rows to hint that they can be opened.
        /// </summary>
        private void DgFiles_MouseMove(object sender, MouseEventArgs e)
        {
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // Work is skipped while the pointer stays within the same row.
            if (row == _lastHoverRow) return;
            _lastHoverRow = row;
            bool isDir = row?.Item is FileEntry fe && fe.IsDirectory;
            dgFiles.Cursor = isDir ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        }

        private void DgFiles_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is marked handled after activation, so the grid's own Enter handling does not
            // also run.
            if (e.Key == Key.Return)
            {
                ActivateSelectedGridItem();
                e.Handled = true;
            }
            else if (e.Key == Key.Back && !string.IsNullOrEmpty(_currentFolderFilter)
                     && !_currentFolderFilter.StartsWith("__"))
            {
                // Backspace goes up one level only for real folder filters. GetDirectoryName turns
                // "C:\Docs\Old" into "C:\Docs" and gives null for a root like "C:\", which stops
                // the move.
                string? parent;
                try { parent = Path.GetDirectoryName(_currentFolderFilter); }
                catch { parent = null; }
                if (!string.IsNullOrEmpty(parent))
                {
                    NavigateToPath(parent);
                    e.Handled = true;
                }
            }
        }

        private void DataGrid_Sorting(object sender, System.Windows.Controls.DataGridSortingEventArgs e)
        {
            var col = e.Column;
            // Toggle direction ourselves so we fully own the sort.
            var newDir = (col.SortDirection ?? System.ComponentModel.ListSortDirection.Ascending) == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;
            // The direction is toggled by hand, and an unsorted (null) column counts as ascending,
            // so the first click on a new column sorts descending.
            col.SortDirection = newDir;
            bool asc = newDir == System.ComponentModel.ListSortDirection.Ascending;

            // Only the list currently bound to the grid is reordered, which is the current page
            // rather than all files.
            var files = dgFiles.ItemsSource as List<FileEntry>;
            if (files is null) { e.Handled = true; return; }

            // Names, types and statuses compare case-insensitively, while size and date use their
            // natural ordering.
            IEnumerable<FileEntry> sorted = col.SortMemberPath switch
            {
                "Name"   => asc ? files.OrderBy(x => x.Name,   StringComparer.OrdinalIgnoreCase)
                                : files.OrderByDescending(x => x.Name,   StringComparer.OrdinalIgnoreCase),
                "Size"   => asc ? files.OrderBy(x => x.Size)  : files.OrderByDescending(x => x.Size),
                "Date"   => asc ? files.OrderBy(x => x.Date)  : files.OrderByDescending(x => x.Date),
                "Type"   => asc ? files.OrderBy(x => x.Type,   StringComparer.OrdinalIgnoreCase)
                                : files.OrderByDescending(x => x.Type,   StringComparer.OrdinalIgnoreCase),
                "Status" => asc ? files.OrderBy(x => x.Status, StringComparer.OrdinalIgnoreCase)
                                : files.OrderByDescending(x => x.Status, StringComparer.OrdinalIgnoreCase),
                _ => null
            };

            // Setting Handled on every path stops the DataGrid's built-in sort. An unknown column
            // keeps its flipped arrow but its order does not change.
            if (sorted is null) { e.Handled = true; return; }
            dgFiles.ItemsSource = sorted.ToList();
            e.Handled = true;
        }

        /// <summary>
        /// Checks every non-directory file in the whole scan, not just the visible page. The
        /// extension is cleared, so FileType saves fall back to the name's extension.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var fe in _allFiles.Where(f => !f.IsDirectory))
            {
                fe.IsSelected = true;
                fe.SelectedFromView = _currentView;
                fe.SelectedFromExtension = null;
            }
            // Tree checkboxes are set to match, and grid rows are redrawn only when the grid is
            // showing.
            SetAllCheckboxes(tvFolders, true);
            // Refresh grid checkboxes only if actually showing the grid (not in empty/hint state)
            if (dgFiles.Visibility == Visibility.Visible)
                dgFiles.Items.Refresh();
            TriggerCountUpdate();
        }

        /// <summary>
        /// Only IsSelected is cleared. Each file's recorded view and extension are kept.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var fe in _allFiles.Where(f => !f.IsDirectory))
                fe.IsSelected = false;
            SetAllCheckboxes(tvFolders, false);
            if (dgFiles.Visibility == Visibility.Visible)
                dgFiles.Items.Refresh();
            TriggerCountUpdate();
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting the timer on each keystroke delays filtering until typing pauses. If the
            // timer is null, the call does nothing.
            _searchDebounce?.Stop();
            _searchDebounce?.Start();
        }

        // ── Selection count (debounced) ──
        private void TriggerCountUpdate()
        {
            // Restarting the timer merges bursts of selection changes into a single later tick.
            _countDebounce?.Stop();
            _countDebounce?.Start();
        }

        /// <summary>
        /// Counts and sums the size of every checked non-directory file, e.g. "1,204 files selected
        /// (…)", and shows an empty label when none are checked.
        /// </summary>
        private void DoUpdateFileCount()
        {
            var selected = _allFiles.Where(f => f.IsSelected && !f.IsDirectory).ToList();
            if (lblSelectedCount != null)
                lblSelectedCount.Text = selected.Count > 0
                    ? $"{selected.Count:N0} files selected ({FormatSize(selected.Sum(f => f.Size))})"
                    : "";
            RefreshActionButtonStates();
        }

        // ── Paging ──
        private void UpdatePagination()
        {
            // On page 1 of 5 Prev is disabled, and on page 5 of 5 Next is disabled.
            if (lblPageInfo != null) lblPageInfo.Text = $"Page {_currentPage} of {_totalPages}";
            if (btnPrevPage != null) btnPrevPage.IsEnabled = _currentPage > 1;
            if (btnNextPage != null) btnNextPage.IsEnabled = _currentPage < _totalPages;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // These guards repeat the button states, so extra clicks never move outside
            // 1.._totalPages.
            if (_currentPage <= 1) return;
            _currentPage--;
            RefreshFileList();
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage >= _totalPages) return;
            _currentPage++;
            RefreshFileList();
        }

        /// <summary>
        /// Walks up from an element to the nearest ancestor of type T, returning null when there is
        /// none or when the start is null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Visual and Visual3D nodes climb the visual tree. Other elements, such as text
            // content inside a cell, have no visual parent and climb the logical tree instead.
            while (current != null && !(current is T))
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            return current as T;
        }
    }
}
