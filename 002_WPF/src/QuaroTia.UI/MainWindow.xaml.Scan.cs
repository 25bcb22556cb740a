/*
 * Runs a quick or deep scan of the selected drive and turns the results into lookup indexes and a
 * folder tree for the System, FileType and Deleted views. StartScan picks PerformBasicScan or
 * PerformDeepScan. Each one resets shared state, attaches OnFileFound to a scanner service and
 * awaits it, while UpdateScanProgress posts progress and a 2-second timer calls LiveTreeRebuild.
 * When the scan completes or is cancelled, queued entries are flushed and the folder index is
 * rebuilt on a worker thread from a copy of _allFiles. The other indexes are then rebuilt and the
 * tree is built. BuildFolderTreeAsync computes tree data off the UI thread, creates the
 * TreeViewItems on it and caches up to six trees.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaroTia.Core.Models;
using QuaroTia.Core.Services;
using QuaroTia.UI.Models;

namespace QuaroTia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Groups _allFiles into three case-insensitive lookups. The first is by Type. The second
        /// is by lowercased extension with its dot, so photo.JPG gives .jpg and a name without a
        /// dot gives the empty key. The third is by NormPath of the folder. All three are filled in
        /// locals and assigned at the same point. The skip test also needs _typeIndex to be
        /// non-empty, so after ResetScanState empties the indexes the next call always rebuilds.
        /// </summary>
        private void RebuildIndexes()
        {
            // Only rebuild if stale (>8s) or empty — avoids O(n) on every filter change
            if ((DateTime.Now - _lastIndexBuild).TotalSeconds < 8 && _typeIndex.Count > 0) return;
            var ti = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            var ei = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            var fi = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in _allFiles)
            {
                if (!ti.TryGetValue(f.Type, out var tl)) { tl = new List<FileEntry>(); ti[f.Type] = tl; }
                tl.Add(f);
                string ext = System.IO.Path.GetExtension(f.Name).ToLowerInvariant();
                if (!ei.TryGetValue(ext, out var el)) { el = new List<FileEntry>(); ei[ext] = el; }
                el.Add(f);
                // NormPath makes E:\Photos\ and E:/Photos share the key E:\Photos.
                string fp = NormPath(f.FolderPath);
                if (!fi.TryGetValue(fp, out var fl)) { fl = new List<FileEntry>(); fi[fp] = fl; }
                fl.Add(f);
            }
            _typeIndex = ti; _extensionIndex = ei; _folderPathIndex = fi;
            _lastIndexBuild = DateTime.Now;
        }

        /// <summary>
        /// Poll-based live tree — rebuilds the folder index and tree from the current _allFiles snapshot while scanning.
        /// </summary>
        private async System.Threading.Tasks.Task LiveTreeRebuild()
        {
            // Does nothing once _isScanning is cleared, or before the batch timer has flushed any
            // entry.
            if (!_isScanning || _allFiles.Count == 0) return;
            // FlushPendingFiles appends to _allFiles on the UI thread every 350 ms. The worker is
            // therefore given a copy instead of the live list, which could change while it
            // enumerates.
            var snap = _allFiles.ToList();
            // Rebuild folder index off the UI thread
            await System.Threading.Tasks.Task.Run(() => RebuildFolderIndex(snap));
            // Build tree
            await BuildFolderTreeAsync();
            // The file list is refreshed as well, but only when a folder is open in the grid.
            if (_currentFolderFilter != null)
                RefreshFileList();
        }

        /// <summary>
        /// The test != false excludes a type only when its box is unchecked; a null IsChecked or a
        /// missing checkbox leaves the type included. The values are copied into fields because
        /// OnFileFound filters on them for the whole scan, so ticking a box mid-scan has no effect
        /// until the next scan.
        /// </summary>
        private void CaptureFilterFlags()
        {
            _scanPhotos = chkPhotos?.IsChecked != false;
            _scanVideos = chkVideos?.IsChecked != false;
            _scanAudio = chkAudio?.IsChecked != false;
        }

        /// <summary>
        /// _isDeepScan comes from the scan-mode radio buttons through ScanModeChanged.
        /// </summary>
        private async System.Threading.Tasks.Task StartScan()
        {
            if (_isDeepScan)
                await PerformDeepScan();
            else
                await PerformBasicScan();
        }

        private async System.Threading.Tasks.Task PerformBasicScan()
        {
            // Returns before the try block, so when no drive is selected no timer starts and
            // EndScanButtons is not needed.
            if (!ValidateDrive()) return;

            // Let UI update to show progress bar/panel
            await Dispatcher.InvokeAsync(() =>
            {
            }, DispatcherPriority.Background);

            try
            {
                // ResetScanState must run before ScanDriveAsync. It creates the _scanCts whose
                // token is passed below, clears the previous results and starts the batch timer
                // that moves queued entries into _allFiles.
                CaptureFilterFlags();
                ResetScanState();
                SetScanUI(active: true, title: "Quick Scan — Searching Recently Deleted files so please wait...");
                SetStatus($"Scanning {_selectedDrive} …");

                // A target of 5 lets the fake ticker climb on its own only to about 5%. With no
                // files it adds 0.3 per 80 ms tick and stops after 17 ticks, at 5.1.
                _fakeProgressTarget = 5.0;
                _liveTreeTimer.Start();
                _scanner = new BasicScanService();
                _scanner.FileFound += OnFileFound;

                // The scanner reports files through the FileFound event and progress through the
                // Progress object. Progress<T> created here on the UI thread posts each
                // UpdateScanProgress call back to that thread.
                await _scanner.ScanDriveAsync(_selectedDrive!,
                    new Progress<ScanProgressInfo>(UpdateScanProgress),
                    null,
                    _scanCts!.Token);

                // The scan ended without throwing, and the tree opens in the System view.
                await FinaliseScan("System");
            }
            catch (OperationCanceledException)
            {
                // Cancellation still shows whatever was found, in the same view.
                await HandleScanCancelled("System");
            }
            catch (Exception ex)
            {
                HandleScanError(ex);
            }
            finally
            {
                // Runs after success, cancellation and error alike. It clears _isScanning and
                // stops the spinner, fake-progress and live-tree timers.
                EndScanButtons();
                _liveTreeTimer.Stop();
            }
        }

        private async System.Threading.Tasks.Task PerformDeepScan()
        {
            if (!ValidateDrive()) return;

            // Let the UI update to show the progress bar/panel
            await Dispatcher.InvokeAsync(() =>
            {
            }, DispatcherPriority.Background);

            try
            {
                CaptureFilterFlags();
                ResetScanState();
                _currentView = "FileType";   // set BEFORE scan so live tree uses correct view
                SetScanUI(active: true, title: "Deep Scan — Full Recovery (15–30 min)");
                SetStatus($"Deep scanning {_selectedDrive} …");

                // Deep scan starts with a lower fake-progress cap of 3%; the heartbeat task below
                // raises it in steps.
                _fakeProgressTarget = 3.0;
                // The phase text starts at the first entry. SpinnerTimer_Tick then advances it
                // every 380 ms while the bar is below 5%.
                _currentPhaseIndex = 0;
                if (lblScanPhase != null)
                    lblScanPhase.Text = DeepScanPhases[0];

                _liveTreeTimer.Start();

                // ── Immediate "still working" heartbeat while file-system scan runs ──
                // These timed updates prevent complete inactivity early in the scan.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // This task is not awaited, so the scan starts at once. At 3 s, 8 s and 16 s
                    // after start it raises the fake-progress cap to at least 8, 15 and 22
                    // percent. Math.Max never lowers a cap that is already higher, and
                    // Dispatcher.Invoke runs each update on the UI thread.
                    await System.Threading.Tasks.Task.Delay(3000);
                    Dispatcher.Invoke(() =>
                    {
                        _fakeProgressTarget = Math.Max(_fakeProgressTarget, 8.0);
                        if (lblScanPhase != null)
                            lblScanPhase.Text = "Scanning micro records…";
                    });
                    await System.Threading.Tasks.Task.Delay(5000);
                    Dispatcher.Invoke(() =>
                    {
                        _fakeProgressTarget = Math.Max(_fakeProgressTarget, 15.0);
                        if (lblScanPhase != null)
                            lblScanPhase.Text = "Recovering deleted entries…";
                    });
                    await System.Threading.Tasks.Task.Delay(8000);
                    Dispatcher.Invoke(() =>
                    {
                        _fakeProgressTarget = Math.Max(_fakeProgressTarget, 22.0);
                        if (lblScanPhase != null)
                            lblScanPhase.Text = "Searching at bit level now...Hold on!";
                    });
                });
                // Deep-scan results go through the same OnFileFound handler, so type filtering and
                // queuing match the quick scan.
                var svc = new AdvancedScanService();
                svc.FileFound += OnFileFound;

                await svc.DeepScanDriveAsync(
                    _selectedDrive!,
                    null,
                    new Progress<ScanProgressInfo>(UpdateScanProgress),
                    null,
                    _scanCts!.Token);

                // Deep scan already done by scanner — disable System View
                if (btnSystemView != null)
                {
                    btnSystemView.IsEnabled = false;
                    btnSystemView.Style = FindResource("InactiveTabBtn") as Style;
                }

                // Deep-scan results open in the FileType view.
                await FinaliseScan("FileType");
            }
            catch (OperationCanceledException)
            {
                if (btnSystemView != null) btnSystemView.IsEnabled = false;
                await HandleScanCancelled("FileType");
            }
            catch (Exception ex)
            {
                HandleScanError(ex);
            }
            finally
            {
                EndScanButtons();
                _liveTreeTimer.Stop();
                _fakeProgressTimer.Stop();
            }
        }

        /// <summary>
        /// Called through Progress&lt;T&gt; on the UI thread. InvokeAsync then queues the actual
        /// update at Background priority, below rendering.
        /// </summary>
        private void UpdateScanProgress(ScanProgressInfo info)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Update fake-progress anchor so the ticker resumes from real progress
                if (info.Percent > 0 && info.Percent > _fakeProgressCurrent)
                {
                    // Real progress is applied only when it is above the value already shown, so
                    // the bar never drops below what the fake ticker displayed.
                    _fakeProgressCurrent = info.Percent;
                    if (scanProgressBar != null)
                        scanProgressBar.Value = info.Percent;
                    if (lblScanPercent != null)
                        lblScanPercent.Text = $"{info.Percent}%";
                }

                // Always update phase label if present
                if (!string.IsNullOrEmpty(info.Phase) && lblScanPhase != null)
                    lblScanPhase.Text = info.Phase;

                // Always update file count
                if (info.FilesFound > 0 && lblFilesFound != null)
                    lblFilesFound.Text = $"{info.FilesFound:N0} files found";

                // ETA only when we have meaningful progress (>5%) and enough elapsed time
                if (info.Percent >= 5 && info.Percent < 100)
                {
                    var elapsed = DateTime.Now - _scanStartTime;
                    if (elapsed.TotalSeconds > 30 && lblScanETA != null)
                    {
                        // Total time is estimated as elapsed time divided by the finished
                        // fraction. For example, 60 s elapsed at 20% gives 300 s in all and 240 s
                        // left, shown as ETA: 04:00. An estimate that is not positive, or is two
                        // hours or more, leaves the previous ETA text in place.
                        var remaining = TimeSpan.FromSeconds(
                            (elapsed.TotalSeconds / (info.Percent / 100.0)) - elapsed.TotalSeconds);
                        if (remaining.TotalSeconds > 0 && remaining.TotalSeconds < 7200)
                            lblScanETA.Text = $"ETA: {remaining:mm\\:ss}";
                    }
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Shared end step for a finished scan and for ResumeScan_Click after it loads a file. The
        /// view argument becomes _currentView for the tree.
        /// </summary>
        private async System.Threading.Tasks.Task FinaliseScan(string view)
        {
            // Snap bar to 100% and let timers stop
            _fakeProgressTarget = 100;
            await System.Threading.Tasks.Task.Delay(800);  // give bar time to animate to 100%

            // Final batch flush
            _batchTimer.Stop();
            // Stopping the batch timer first means no later tick adds entries during the awaits
            // below. This direct call moves whatever is still queued into _allFiles.
            FlushPendingFiles(null, null);

            SetScanUI(active: false);

            // With nothing found, the method returns before any index or tree is built.
            if (_allFiles!.Count == 0)
            {
                SetStatus("No media files found.");
                if (lblTotalFoundBadge != null)
                    lblTotalFoundBadge.Text = "0 files";
                MessageBox.Show(
                    "No media files found on this drive.\nTry Deep Scan for deleted/lost files.",
                    "No Files Found", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // ── One clean rebuild for filter/indexing data (background thread) ────
            SetStatus("Building file index…");
            // Build folder index on a background thread from a snapshot of _allFiles
            var snapshot = _allFiles.ToList();
            // The copy is taken on the UI thread, so the worker never enumerates _allFiles itself.
            await System.Threading.Tasks.Task.Run(() => RebuildFolderIndex(snapshot));
            // After a scan, ResetScanState has emptied _typeIndex, so this rebuild is not skipped
            // by the 8-second check.
            RebuildIndexes();
            // OnFileFound marks each new file as selected. Every entry is unselected here, so a
            // new result set starts with nothing chosen.
            foreach (var f in _allFiles) f.IsSelected = false;
            _currentView = view;
            _currentFolderFilter = null;
            UpdateViewButtons();

            // ── Build tree ─────────────────────────────────────────────────────
            SetStatus("Building folder tree…");
            // force skips the cache, because a tree built live during the scan can have the same
            // view, drive and file count in its key.
            await BuildFolderTreeAsync(force: true);

            int total   = _allFiles!.Count;
            // Entries made by OnFileFound have Status DELETED or FOUND, so total minus deleted is
            // the count of existing files.
            int deleted = _allFiles!.Count(f => f.Status == "DELETED");
            if (lblTotalFoundBadge != null)
                lblTotalFoundBadge.Text = $"{total:N0} files";
            string hintText = deleted > 0
                ? $"✅ {total:N0} files found ({total - deleted:N0} existing · {deleted:N0} deleted)\n\n← Select a folder on the left"
                : $"✅ {total:N0} files found\n\n← Select a folder on the left";
            ShowGridHint(hintText);

            SetStatus($"✅ Scan complete — {total:N0} files found");
        }

        /// <summary>
        /// Does the same clean-up as FinaliseScan, without the 800 ms pause or the empty-result
        /// dialog. The badge marks the count as partial.
        /// </summary>
        private async System.Threading.Tasks.Task HandleScanCancelled(string view)
        {
            _batchTimer.Stop();
            // Entries queued before cancellation are flushed so they become part of the partial
            // result.
            FlushPendingFiles(null, null);

            SetScanUI(active: false);
            SetStatus("Scan cancelled");

            if (_allFiles!.Count > 0)
            {
                await System.Threading.Tasks.Task.Run(() => RebuildFolderIndex(_allFiles.ToList()));
                RebuildIndexes();
                foreach (var f in _allFiles) f.IsSelected = false;
                _currentView = view;
                _currentFolderFilter = null;
                UpdateViewButtons();
                await BuildFolderTreeAsync(force: true);
                ShowGridHint("Scan cancelled — select a folder to view partial results.");
                if (lblTotalFoundBadge != null)
                    lblTotalFoundBadge.Text = $"{_allFiles.Count:N0} files (partial)";
            }
            else
            {
                if (lblTotalFoundBadge != null)
                    lblTotalFoundBadge.Text = "0 files (cancelled)";
            }
        }

        /// <summary>
        /// Leaves _allFiles and the tree as they were when the error occurred. It stops every scan
        /// timer here because neither FinaliseScan nor HandleScanCancelled runs; EndScanButtons in
        /// the caller's finally clears _isScanning.
        /// </summary>
        private void HandleScanError(Exception ex)
        {
            _batchTimer.Stop();
            SetScanUI(active: false);
            _spinnerTimer.Stop();
            _fakeProgressTimer.Stop();
            _liveTreeTimer.Stop();
            MessageBox.Show("Scan error:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// _selectedDrive is set by DriveSelectionChanged or by loading a saved scan.
        /// </summary>
        private bool ValidateDrive()
        {
            if (!string.IsNullOrEmpty(_selectedDrive)) return true;
            MessageBox.Show("Please select a drive first.", "No Drive Selected",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Called at the start of each scan. It creates a new token source and empties every result
        /// list, cache and index, so nothing from an earlier drive or scan is reused.
        /// </summary>
        private void ResetScanState()
        {
            _scanCts      = new CancellationTokenSource();
            _isScanning   = true;
            _scanStartTime = DateTime.Now;

            _allFiles.Clear();
            // _folderIndex gets a new dictionary rather than Clear, the same way
            // RebuildFolderIndex swaps in a new instance.
            _folderIndex  = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            _bmpCache.Clear();
            _bmpLru.Clear();
            _cachedTrees.Clear();
            _cachedFiltered.Clear();
            _typeIndex.Clear(); _extensionIndex.Clear(); _folderPathIndex.Clear();
            // The queue is cleared under the same lock that OnFileFound and FlushPendingFiles
            // take.
            lock (_pendingLock)
                _pendingFiles.Clear();

            // From here on, queued entries reach _allFiles every 350 ms.
            _batchTimer.Start();

            // Zeroing both values makes the fake ticker start from 0 for each scan.
            _fakeProgressCurrent = 0; _fakeProgressTarget = 0;

            if (btnSystemView != null)
                btnSystemView.IsEnabled = !_isDeepScan;
        }

        /// <summary>
        /// Shows or hides the progress panel and switches the navigation controls between scan and
        /// idle states. If the panel is missing, it returns before touching any button.
        /// </summary>
        private void SetScanUI(bool active, string title = "")
        {
            if (scanProgressPanel == null) return;

            scanProgressPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

            if (active)
            {
                scanProgressBar.Value = 0;
                if (lblScanPercent != null) lblScanPercent.Text = "0%";
                if (lblFilesFound  != null) lblFilesFound.Text  = "0 files found";
                if (lblScanPhase   != null) lblScanPhase.Text   = "Starting…";
                if (lblScanTitle   != null) lblScanTitle.Text   = title;
                _spinnerTimer.Start();   // always runs during active scan
                _fakeProgressTimer.Start(); // keep bar alive in long/invisible phases
                // Flush pending dispatcher work so the panel is laid out before the fake-progress timer fires
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            }
            else
            {
                _spinnerTimer.Stop();
                _fakeProgressTimer.Stop();
                if (lblScanSpinner != null) lblScanSpinner.Text = "";
            }

            // During scan only Cancel is active — all other navigation must be disabled
            if (btnNext       != null) btnNext.IsEnabled       = !active;
            if (btnBack       != null) btnBack.IsEnabled       = !active;
            if (btnCancelScan != null) btnCancelScan.IsEnabled = active;

            // Disable all filter/view tabs during scan — cancel is the only active button
            if (btnSystemView   != null) btnSystemView.IsEnabled   = !active;
            if (btnFileTypeView != null) btnFileTypeView.IsEnabled = !active;
            if (btnDeletedView  != null) btnDeletedView.IsEnabled  = !active;

            // Also disable Select All / Clear All during scan
            var btnSelectAll = FindName("btnSelectAll") as Button;
            // These two buttons are looked up by name on each call rather than held in fields.
            var btnClearAll  = FindName("btnClearAll")  as Button;
            if (btnSelectAll != null) btnSelectAll.IsEnabled = !active;
            if (btnClearAll  != null) btnClearAll.IsEnabled  = !active;

            // When this is called from FinaliseScan, _isScanning is still true, so Save and
            // Recovery stay disabled until EndScanButtons refreshes them.
            RefreshActionButtonStates();
        }

        /// <summary>
        /// Does not re-enable the view tabs or Select All / Clear All; SetScanUI(active: false)
        /// does that.
        /// </summary>
        private void EndScanButtons()
        {
            // _isScanning is cleared before RefreshActionButtonStates runs, so Save, Resume and
            // Recovery can become enabled.
            _isScanning = false;
            if (btnNext       != null) btnNext.IsEnabled       = true;
            if (btnBack       != null) btnBack.IsEnabled       = true;
            if (btnCancelScan != null) btnCancelScan.IsEnabled = false;
            _spinnerTimer.Stop();
            _fakeProgressTimer.Stop();
            RefreshActionButtonStates();
        }

        // ── View tabs ────────────────────────────────────────────────────────

        private void UpdateViewButtons()
        {
            // FindResource throws when a key is missing, unlike the TryFindResource used when
            // creating the Save and Resume buttons.
            var active = FindResource("ActiveTabBtn") as Style;
            var inactive = FindResource("InactiveTabBtn") as Style;
            btnSystemView.Style   = _currentView == "System"   ? active : inactive;
            btnFileTypeView.Style = _currentView == "FileType" ? active : inactive;
            btnDeletedView.Style  = _currentView == "Deleted"  ? active : inactive;
        }

        // System / FileType / Deleted tab: the view's name is the button's Tag
        private async void ViewTab_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is string view)) return;
            _currentView = view;
            _currentFolderFilter = null;
            _cachedFiltered.Clear();
            UpdateViewButtons();
            // force rebuilds the tree even when one for this view, drive and file count is already
            // cached.
            await BuildFolderTreeAsync(force: true);
            ShowGridHint("Select a folder on the left to see its files.");
        }

        // ── Folder Index ─────────────────────────────────────────────────────

        // Called via Task.Run — safe to call off the UI thread (synchronous body)
        private void RebuildFolderIndex(List<FileEntry> files)
        {
            // Keys are FolderPath as stored, which OnFileFound has already normalized; a null path
            // is grouped under the empty key. Dispatcher.Invoke blocks the worker until the UI
            // thread has assigned the field, so the caller awaiting Task.Run sees the new index.
            var idx = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var fp = f.FolderPath ?? "";
                if (!idx.TryGetValue(fp, out var list))
                {
                    list = new List<FileEntry>(4);  // pre-size small to save memory
                    idx[fp] = list;
                }
                list.Add(f);
            }
            // Assign on UI thread so the tree-build (which reads _folderIndex) sees a consistent snapshot
            Dispatcher.Invoke(() => _folderIndex = idx);
        }

        // ── Tree ─────────────────────────────────────────────────────────────

        private async Task BuildFolderTreeAsync(bool force = false)
        {
            // Re-entry guard: a call made while another build is awaiting its worker returns at
            // once without building.
            if (_treeIsBuilding) return;

            // cacheKey: distinct per view + drive + file-count so exactly one entry per state is live
            string cacheKey = $"{_currentView}_{_selectedDrive}_{_allFiles.Count}";
            // For example, the key FileType_E:\_1500 names the FileType tree for drive E:\ with
            // 1,500 files. A cached tree is reused only without force, and during a scan only if
            // the last build is less than 8 s old.
            if (!force && _cachedTrees.TryGetValue(cacheKey, out var cached))
            {
                // Only use cache if idle or recently built
                if (!_isScanning || (DateTime.Now - _lastTreeBuild).TotalSeconds < 8)
                {
                    tvFolders.Items.Clear();
                    tvFolders.Items.Add(cached);
                    return;
                }
            }

            _treeIsBuilding = true;
            try
            {
                // Show a placeholder while the tree is being built
                if (tvFolders.Items.Count == 0)
                    tvFolders.Items.Add(new TreeViewItem { Header = "Loading…", IsExpanded = true });

                // 1. Snapshot on UI thread (must be CAPTURED here, not inside lambda)
                var snap      = _allFiles.ToList();
                // NormPath turns E:\ into E:, and the backslash is then put back, so driveRoot
                // always ends in exactly one backslash. With no drive selected, C:\ is used.
                string root   = NormPath(_selectedDrive ?? "C:\\");
                string driveRoot = root.EndsWith("\\") ? root : root + "\\";
                // The view is captured now because _currentView can change while the awaits below
                // yield.
                string view   = _currentView;

                TreeViewItem? rootItem = null;

                // 2a. FileType view — ALL / type / extension nodes
                if (view == "FileType")
                {
                    // Grouping runs on a worker over the copy. The TreeViewItems are created after
                    // the await, back on the UI thread, since WPF elements belong to the thread
                    // that made them.
                    var groups = await System.Threading.Tasks.Task.Run(() => ComputeFileTypeGroups(snap));
                    rootItem = BuildFileTypeTree(groups, driveRoot);
                }
                else
                {
                    // 2b. System / Deleted — folder data off the UI thread, tree built on it
                    bool deleted = view == "Deleted";
                    var folderData = await System.Threading.Tasks.Task.Run(() =>
                        ComputeFolderData(snap, driveRoot, deleted));
                    rootItem = BuildFolderTree(folderData, driveRoot, deleted);
                }

                // 4. Cache the new tree and swap it in
                if (rootItem != null)
                {
                    // Evict oldest cache entry if at capacity
                    if (_cachedTrees.Count >= 6)
                        _cachedTrees.Remove(_cachedTrees.Keys.First());
                    // When six trees are already cached, the first key in the dictionary's order
                    // is removed before adding, so at most six stay cached.
                    _cachedTrees[cacheKey] = rootItem;
                    _lastTreeBuild = DateTime.Now;
                    tvFolders.Items.Clear();
                    tvFolders.Items.Add(rootItem);
                }
            }
            catch (Exception ex) { Debug.WriteLine("Tree Error: " + ex.Message); }
            finally { _treeIsBuilding = false; }
        }

        // ── File-type group computation ────────────────────────────────────

        private List<MainWindow.TypeGroup> ComputeFileTypeGroups(List<FileEntry> snap)
        {
            // Counts files per type and per extension. Only Photo, Video and Audio are counted, so
            // Folder entries and other types are left out. For Photo files a.jpg, b.JPG and c.png
            // the result is Photo 3, with JPG 2 and PNG 1. A name with no extension counts under
            // No Extension.
            var typeExtCounts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in snap)
            {
                if (f.Type != "Photo" && f.Type != "Video" && f.Type != "Audio") continue;
                string ext = Path.GetExtension(f.Name).ToUpperInvariant().TrimStart('.');
                if (string.IsNullOrEmpty(ext)) ext = "No Extension";
                if (!typeExtCounts.TryGetValue(f.Type, out var m))
                    typeExtCounts[f.Type] = m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                m[ext] = m.TryGetValue(ext, out int c) ? c + 1 : 1;
            }
            // Groups are ordered by type name and their extensions by name. Each group's Count is
            // the sum of its extension counts.
            return typeExtCounts.OrderBy(k => k.Key).Select(kvp =>
            {
                var grp = new MainWindow.TypeGroup { Type = kvp.Key, Count = kvp.Value.Values.Sum() };
                grp.Exts.AddRange(kvp.Value.OrderBy(e => e.Key).Select(e => new MainWindow.ExtGroup { Ext = e.Key, Count = e.Value }));
                return grp;
            }).ToList();
        }

        // ── System / Deleted folder-path computation ───────────────────────

        private MainWindow.TreeData ComputeFolderData(List<FileEntry> snap, string driveRoot, bool deleted)
        {
            // Filter to the selected view
            var tl = deleted
                ? snap.Where(f => f.Status == "DELETED").ToList()
                : snap.Where(f => f.Status == "FOUND"
                            && !string.IsNullOrEmpty(f.FolderPath)
                            && !f.FolderPath.StartsWith("[")
                            && !f.FolderPath.StartsWith("\\")
                            && f.FolderPath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase)).ToList();

            // The Deleted view takes every DELETED entry. The System view takes FOUND entries
            // whose FolderPath is set, does not start with [ or \, and lies under driveRoot.
            // TotalFiles counts all of them, including those later filed under Lost Files.
            int totalFiles = tl.Count;
            int lostCount = 0;

            // Count files per folder path
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in tl)
            {
                string fPath = f.FolderPath ?? "";
                if (deleted)
                {
                    // Deleted paths under the drive are normalized. The root itself, E:\, becomes
                    // E: and then gets its backslash back, so root-level files are counted under
                    // driveRoot, which BuildSortedFolderNodes leaves out of the node list.
                    if (!string.IsNullOrEmpty(fPath) && fPath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        string cp = NormPath(fPath);
                        if (cp.Length >= 2 && cp[1] == ':' && !cp.Contains("\\")) cp += "\\";
                        counts[cp] = counts.TryGetValue(cp, out int c) ? c + 1 : 1;
                    }
                    else if (!string.IsNullOrEmpty(fPath) && fPath.Contains("\\"))
                    {
                        // Other paths containing a backslash are rebased onto the drive, so
                        // \Photos\2020 becomes E:\Photos\2020. A bare \ rebases to E:, which is
                        // not under E:\, so it goes to Lost Files.
                        string rewritten = NormPath(driveRoot + fPath.TrimStart('\\'));
                        if (rewritten.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                            counts[rewritten] = counts.TryGetValue(rewritten, out int c) ? c + 1 : 1;
                        else
                        {
                            string k = NormPath(driveRoot + "Lost Files");
                            counts[k] = counts.TryGetValue(k, out int c) ? c + 1 : 1;
                            lostCount++;
                        }
                    }
                    else
                    {
                        // Empty paths, and paths with no backslash, are counted under E:\Lost
                        // Files, and lostCount records how many there are.
                        string k = NormPath(driveRoot + "Lost Files");
                        counts[k] = counts.TryGetValue(k, out int c) ? c + 1 : 1;
                        lostCount++;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(fPath) && fPath != "\\" && fPath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        string fp = NormPath(fPath);
                        counts[fp] = counts.TryGetValue(fp, out int c) ? c + 1 : 1;
                    }
                }
            }

            // Ancestors are added so each counted folder's chain of parents exists in the tree
            // data, each with 0 files of its own.
            AddMissingAncestors(counts, driveRoot);

            var folders = BuildSortedFolderNodes(counts, driveRoot);

            return new MainWindow.TreeData { Folders = folders, TotalFiles = totalFiles, LostCount = lostCount };
        }

        // Walk up from each folder path and add missing ancestors with count 0
        private static void AddMissingAncestors(Dictionary<string, int> counts, string driveRoot)
        {
            // Iterates over a copy of the keys because the loop adds to counts. With driveRoot E:\
            // (length 3), the path E:\A\B\C adds E:\A\B and E:\A. The walk stops once the last
            // backslash is at index 3 or less, inside the root.
            var allPaths = counts.Keys.ToList();
            foreach (var p in allPaths)
            {
                string cur = p;
                while (true)
                {
                    int si = cur.LastIndexOf('\\');
                    if (si <= driveRoot.Length) break;
                    string parent = cur.Substring(0, si);
                    if (parent.Length < driveRoot.Length || !parent.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase))
                        break;
                    if (!counts.ContainsKey(parent))
                        counts[parent] = 0;
                    cur = parent;
                }
            }
        }

        // Convert counts dictionary into sorted FolderNode list
        private List<MainWindow.FolderNode> BuildSortedFolderNodes(Dictionary<string, int> counts, string driveRoot)
        {
            // driveRoot itself never becomes a node. Sorting by depth and then by path puts each
            // parent before its children.
            return counts
                .Where(kvp => !kvp.Key.Equals(driveRoot, StringComparison.OrdinalIgnoreCase))
                .Select(kvp =>
                {
                    string folderPath = kvp.Key;
                    // A key such as E:Photos, with a drive colon but no backslash, is rewritten as
                    // E:\Photos.
                    if (folderPath.Length >= 2 && folderPath[1] == ':' && !folderPath.Contains("\\") && folderPath.Length > 2)
                        folderPath = folderPath.Substring(0, 2) + "\\" + folderPath.Substring(2);
                    // Depth is the number of segments below the root: E:\A\B leaves A\B, which
                    // gives depth 2. A key shorter than driveRoot, such as E: from a root-level
                    // FOUND file, has depth 0. Because it has no file name, it uses its path as
                    // its Name.
                    string after = folderPath.Length > driveRoot.Length
                        ? folderPath.Substring(driveRoot.Length).TrimStart('\\') : "";
                    int depth = string.IsNullOrEmpty(after) ? 0
                        : after.Count(c => c == '\\') + 1;
                    string name = Path.GetFileName(folderPath);
                    if (string.IsNullOrEmpty(name)) name = folderPath;
                    return new MainWindow.FolderNode { Path = folderPath, Name = name, FileCount = kvp.Value, Depth = depth };
                })
                .OrderBy(fn => fn.Depth).ThenBy(fn => fn.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
