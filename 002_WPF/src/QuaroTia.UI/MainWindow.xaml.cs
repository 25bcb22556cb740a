/*
 * Builds the breadcrumb for the selected folder, fills the file grid with a filtered, sorted and
 * paged list, and previews the selected entry in an image, media or info panel. RefreshFileList
 * rebuilds the indexes off the UI thread when they are empty or at least 8 seconds old. It then
 * narrows the files by view, by folder key and by search text, sorts them, caches the result by
 * its inputs, and hands one page to the grid on the dispatcher. ShowPreview resets every panel
 * through HideAllPreviews, reads found files straight from disk, and asks the recovery or preview
 * service for the rest. Decoded images go into a capped cache: _bmpCache and _bmpLru have to
 * change together. The media buttons and seek bar share the _mediaIsPlaying and _isSeeking flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaroTia.UI.Models;
using QuaroTia.Core.Services;

namespace QuaroTia.UI
{
    public partial class MainWindow : Window
    {
        #region Navigation & Breadcrumb

        /// <summary>
        /// Collects the normalized path and each ancestor by repeatedly taking
        /// Path.GetDirectoryName, then reverses the list so the root comes first. For a path such
        /// as "H:\Photos\2020" the segments become "H:\", "H:\Photos" and "H:\Photos\2020". Each
        /// segment becomes one inline.
        /// </summary>
        private void SetBreadcrumb(string rawPath, string fallbackLabel)
        {
            if (lblCurrentFolder == null) return;
            // Clearing first makes each call replace the breadcrumb instead of appending to the
            // previous one.
            lblCurrentFolder.Inlines.Clear();

            if (string.IsNullOrEmpty(rawPath) || rawPath.StartsWith("__"))
            {
                // Virtual node (All Files, Lost Files, type groups) — plain label
                lblCurrentFolder.Inlines.Add(new System.Windows.Documents.Run(fallbackLabel ?? ""));
                return;
            }

            // Split path into segments
            var segments = new List<string>();
            string normPath = NormPath(rawPath);
            while (!string.IsNullOrEmpty(normPath))
            {
                segments.Add(normPath);
                // A bare drive such as "H:" is kept as the top segment and ends the walk.
                if (normPath.Length <= 2 && normPath.EndsWith(":")) break;
                string parent;
                // A path that GetDirectoryName rejects is treated as having no parent, so the walk
                // just stops there.
                try { parent = Path.GetDirectoryName(normPath); } catch { parent = null; }
                // The walk also stops if the parent equals the current path, so it cannot loop
                // forever on a root.
                if (string.IsNullOrEmpty(parent) || parent == normPath) break;
                normPath = parent;
            }
            // Segments were collected leaf-first, so reversing them puts the drive on the left.
            segments.Reverse();

            var sepBrush       = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            var lastSegBrush   = new SolidColorBrush(Color.FromRgb(6, 95, 70));
            var chevronBrush   = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            for (int i = 0; i < segments.Count; i++)
            {
                string seg = segments[i];
                // Display: drive letter stays as-is (e.g. "H:\"), other segments show Name only
                string displayName = i == 0
                    ? seg  // drive root: "H:\"
                    : Path.GetFileName(seg);
                // GetFileName returns an empty string for a segment that ends in a separator, so
                // that segment shows in full.
                if (string.IsNullOrEmpty(displayName)) displayName = seg;

                // Only the last segment skips both the hyperlink and the chevron, so separators
                // appear only between segments.
                bool isLast = (i == segments.Count - 1);

                var run = new System.Windows.Documents.Run(displayName);
                if (isLast)
                {
                    // Last segment = current folder, green bold, not clickable
                    run.Foreground = lastSegBrush;
                    run.FontWeight = FontWeights.SemiBold;
                    lblCurrentFolder.Inlines.Add(run);
                }
                else
                {
                    // Clickable ancestor segment
                    var link = new System.Windows.Documents.Hyperlink(run)
                    {
                        Foreground = sepBrush,
                        TextDecorations = null  // no underline
                    };
                    // Each link's handler captures its own segment's full path, so clicking an
                    // ancestor navigates straight to that folder.
                    string targetPath = seg;
                    link.Click += (s, e) => NavigateToPath(targetPath);
                    link.Cursor = System.Windows.Input.Cursors.Hand;
                    lblCurrentFolder.Inlines.Add(link);

                    // › separator between segments
                    var chevron = new System.Windows.Documents.Run("  ›  ")
                    {
                        Foreground = chevronBrush
                    };
                    lblCurrentFolder.Inlines.Add(chevron);
                }
            }
        }


        #endregion

        /// <summary>
        /// Runs as async void, so the try/catch below is the only place its errors surface; they
        /// are shown in the grid hint.
        /// </summary>
        private async void RefreshFileList()
        {
            if (string.IsNullOrEmpty(_currentFolderFilter))
            {
                ShowGridHint("Select a folder on the left to see its files.");
                return;
            }

            try
            {
                // Index rebuilds run on a worker thread when no type index exists yet or the last
                // build was at least 8 seconds ago.
                if (_typeIndex.Count == 0 || (DateTime.Now - _lastIndexBuild).TotalSeconds >= 8)
                    await System.Threading.Tasks.Task.Run(() => RebuildIndexes());

                // ── Cache key: same inputs → same result ─────────────────────────
                string flt     = _currentFolderFilter;
                string view    = _currentView;
                string search  = txtSearch?.Text?.Trim() ?? "";
                // The page number is not part of the key, so moving between pages reuses one
                // filtered list. For example, view "Deleted", filter "__LOSTFILES__", search "jpg"
                // and page size 100 give "Deleted___LOSTFILES___jpg_100".
                string cacheKey = $"{view}_{flt}_{search}_{_pageSize}";

                List<FileEntry> filtered;
                // A cache hit is still recomputed once the index age reaches the same 8-second
                // threshold. The chain below applies the view filter first, then the folder key,
                // then the search text.
                if (!_cachedFiltered.TryGetValue(cacheKey, out filtered) ||
                    (DateTime.Now - _lastIndexBuild).TotalSeconds >= 8)
                {
                    // ── View filter ───────────────────────────────────────────────
                    if (view == "Deleted")
                        filtered = _allFiles.Where(f => f.Status == "DELETED").ToList();
                    else if (view == "FileType")
                        filtered = _allFiles.Where(f => f.Type == "Photo" || f.Type == "Video" || f.Type == "Audio").ToList();
                    else
                        filtered = _allFiles.Where(f => f.Status == "FOUND").ToList();

                    // ── Folder filter ─────────────────────────────────────────────
                    if (flt == "__ALL_FILES__")
                    {
                        // All files — no further filtering
                    }
                    else if (flt == "__LOSTFILES__")
                        filtered = filtered.Where(f => !f.IsDirectory && IsLostFile(f)).ToList();
                    else if (flt == "__RECOVERED_FILES__")
                        filtered = filtered.Where(f => !f.IsDirectory && (string.IsNullOrEmpty(f.FolderPath) || f.FolderPath == "\\")).ToList();
                    else if (flt.StartsWith("__TYPE__"))
                    {
                        // "__TYPE__" is 8 characters, so "__TYPE__Photo" gives "Photo". This
                        // branch and the extension branch replace the view-filtered list with the
                        // index list.
                        string typeName = flt.Substring(8);
                        // The index list is copied because the sort and the search below would
                        // otherwise change the index itself.
                        filtered = _typeIndex.TryGetValue(typeName, out var tl) ? new List<FileEntry>(tl) : new List<FileEntry>();
                    }
                    else if (flt.StartsWith("__EXT__"))
                    {
                        // "__EXT__" is 7 characters, so "__EXT__JPG" becomes ".jpg", the
                        // lowercase, dotted form used for lookup.
                        string ext = "." + flt.Substring(7).ToLowerInvariant();
                        filtered = _extensionIndex.TryGetValue(ext, out var el) ? new List<FileEntry>(el) : new List<FileEntry>();
                    }
                    else
                    {
                        // Normalize selected path for lookup
                        string normFlt = NormPath(flt);
                        // The "Recovered Files" node is the selected drive plus that name, for
                        // example "H:\Recovered Files" before normalization.
                        string recoveredNorm = NormPath(_selectedDrive + "Recovered Files");

                        if (normFlt == recoveredNorm)
                        {
                            // Recovered Files root: entries without a path on the selected drive
                            filtered = filtered.Where(f =>
                            {
                                // Entries with no folder path, or one outside the selected drive,
                                // belong under the Recovered Files root.
                                if (string.IsNullOrEmpty(f.FolderPath)) return true;
                                return !f.FolderPath.StartsWith(_selectedDrive, StringComparison.OrdinalIgnoreCase);
                            }).ToList();
                        }
                        else
                        {
                            // Use O(1) dictionary lookup, then fallback to normalized keys
                            List<FileEntry> folderContents = null;

                            // Try exact match first
                            if (!_folderPathIndex.TryGetValue(normFlt, out folderContents))
                            {
                                // Try without drive letter prefix
                                string keyOnly = normFlt;
                                // On a miss, the drive part up to the first backslash is stripped,
                                // so "H:\Photos" is retried as "\Photos".
                                if (normFlt.Contains(":\\"))
                                {
                                    var backslashIdx = normFlt.IndexOf('\\');
                                    if (backslashIdx >= 0)
                                        keyOnly = normFlt.Substring(backslashIdx);
                                }
                                // A failed TryGetValue leaves folderContents null, and the next
                                // check depends on that.
                                _folderPathIndex.TryGetValue(keyOnly, out folderContents);

                                if (folderContents == null && !string.IsNullOrEmpty(keyOnly))
                                {
                                    // As a last try, trailing backslashes are dropped, so
                                    // "\Photos\" is looked up as "\Photos".
                                    var noTrailing = keyOnly.TrimEnd('\\');
                                    _folderPathIndex.TryGetValue(noTrailing, out folderContents);
                                }
                            }

                            // The match is copied so the sort cannot reorder the index list. A
                            // folder with no match shows an empty grid.
                            filtered = folderContents != null
                                ? new List<FileEntry>(folderContents)
                                : new List<FileEntry>();
                        }
                    }

                    // ── Search filter ─────────────────────────────────────────────
                    if (!string.IsNullOrEmpty(search))
                    {
                        // Matches the search text anywhere in the name, ignoring case.
                        filtered = filtered.Where(f => f.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    }

                    // Sort by name — use direct List.Sort, no LINQ
                    filtered.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                    // Cache — max 12 entries to prevent memory bloat
                    if (_cachedFiltered.Count >= 12) _cachedFiltered.Clear();
                    // Reaching 12 entries empties the whole cache rather than evicting one entry.
                    // The stored list is already sorted and is reused as it is on later hits.
                    _cachedFiltered[cacheKey] = filtered;
                }

                // There is always at least one page. With 250 files and a page size of 100,
                // Ceiling(2.5) gives 3 pages, and 0 files gives 1.
                _totalPages = Math.Max(1, (int)Math.Ceiling((double)filtered.Count / _pageSize));
                // The current page is clamped into 1.._totalPages, so page 5 becomes page 3 when a
                // new filter leaves only 3 pages.
                _currentPage = Math.Max(1, Math.Min(_currentPage, _totalPages));

                // Build label
                string folderLabel = BuildFolderLabel(flt);

                // On page 3 of 250 files with size 100, 200 files are skipped and the remaining 50
                // are shown.
                var page = filtered
                    .Skip((_currentPage - 1) * _pageSize)
                    .Take(_pageSize)
                    .ToList();

                // Update UI
                await Dispatcher.InvokeAsync(() =>
                {
                    // The grid, its source and the pagination controls are updated together on the
                    // dispatcher at Background priority.
                    ShowFileGrid(folderLabel, flt);
                    dgFiles.ItemsSource = page;
                    UpdatePagination();
                }, System.Windows.Threading.DispatcherPriority.Background);

                TriggerCountUpdate();
            }
            catch (Exception ex)
            {
                // Show error in UI
                await Dispatcher.InvokeAsync(() =>
                {
                    // Any failure, whether in the index rebuild, the filtering or the UI update,
                    // ends up as this hint text.
                    ShowGridHint("Error loading files: " + ex.Message);
                });
            }
        }

        /// <summary>
        /// A lost file is a non-directory whose folder path is null, empty, the root "\", "\Lost
        /// Files" or "\Lost Folders".
        /// </summary>
        private static bool IsLostFile(FileEntry f)
        {
            if (f.IsDirectory) return false;
            string folder = f.FolderPath ?? "";
            return string.IsNullOrEmpty(folder) || folder == "\\" || folder == "\\Lost Files" || folder == "\\Lost Folders";
        }

        /// <summary>
        /// Uses the same key prefixes as RefreshFileList: "__EXT__JPG" gives "JPG files", and a
        /// real path gives its last name.
        /// </summary>
        private static string BuildFolderLabel(string flt)
        {
            if (flt == "__ALL_FILES__")        return "All Files";
            if (flt == "__LOSTFILES__")    return "Lost Files";
            if (flt == "__RECOVERED_FILES__") return "Recovered Files";
            if (flt.StartsWith("__TYPE__")) return flt.Substring(8);
            if (flt.StartsWith("__EXT__"))  return flt.Substring(7) + " files";
            return Path.GetFileName(flt);
        }

        #region Preview Engine

        // The extensions the core's scan services call Photo, Video and Audio
        private static HashSet<string> ImgExts => BasicScanService.PhotoExts;
        private static HashSet<string> VidExts => BasicScanService.VideoExts;
        private static HashSet<string> AudExts => BasicScanService.AudioExts;

        /// <summary>
        /// Every preview starts from this state, and stopping the media here keeps a hidden player
        /// from going on playing.
        /// </summary>
        private void HideAllPreviews()
        {
            previewEmpty.Visibility = Visibility.Collapsed;
            previewImagePanel.Visibility = Visibility.Collapsed;
            previewInfoPanel.Visibility = Visibility.Collapsed;
            previewMediaPanel.Visibility  = Visibility.Collapsed;
            StopMedia();
        }

        /// <summary>
        /// Setting Source to null unloads the media. The flag and the button are reset even if Stop
        /// throws.
        /// </summary>
        private void StopMedia()
        {
            try
            {
                if (previewMedia?.Source != null)
                {
                    previewMedia.Stop();
                    previewMedia.Source = null;
                }
            }
            catch { }
            _mediaIsPlaying = false;
            UpdatePlayPauseButton();
        }

        private void UpdatePlayPauseButton()
        {
            // Shows ⏸ while playing and ▶ otherwise, so the icon reflects _mediaIsPlaying, not the
            // player itself.
            if (lblPlayPauseIcon != null)
                lblPlayPauseIcon.Text = _mediaIsPlaying ? "⏸" : "▶";
        }

        /// <summary>
        /// Found files that still exist are read from disk. Deleted or lost files go through the
        /// recovery or preview service. Audio for those files is refused, and other types get an
        /// info panel.
        /// </summary>
        private async void ShowPreview(FileEntry file)
        {
            HideAllPreviews();

            if (file == null || file.IsDirectory || file.Type == "Folder")
            {
                previewEmpty.Visibility = Visibility.Visible;
                return;
            }

            // Update header name & meta (AFTER HideAllPreviews so they are not hidden)
            if (lblPreviewName != null)  lblPreviewName.Text  = file.Name;
            // The header is set after HideAllPreviews has run, so these labels are not hidden
            // again.
            if (lblPreviewMeta != null)  lblPreviewMeta.Text  = $"{file.SizeFormatted}  ·  {file.Date:dd MMM yyyy}";

            string ext = Path.GetExtension(file.Name);
            // Only FOUND entries with a path that exists on disk take the direct path; everything
            // else is treated as deleted or lost.
            bool isExist = file.Status == "FOUND" && !string.IsNullOrEmpty(file.Path)
                           && SafeFileExists(file.Path);

            if (isExist)
            {
                // ── Recovered file: load directly from disk ──────────────
                if (ImgExts.Contains(ext))
                {
                    previewImagePanel.Visibility = Visibility.Visible;
                    try
                    {
                        // Decoding at 280 pixels wide runs on a worker thread. The bitmap is
                        // frozen, so the UI thread can use it.
                        var bmpExist = await Task.Run(() => LoadBitmapSafe(file.Path, 280));
                        if (bmpExist != null)
                            previewImage.Source = bmpExist;
                        else
                            ShowInfo(file, "⚠ Preview not available — file may be corrupted.");
                    }
                    catch { ShowInfo(file, "⚠ Preview not available."); }
                }
                else if (VidExts.Contains(ext) || AudExts.Contains(ext))
                {
                    previewMediaPanel.Visibility = Visibility.Visible;
                    try
                    {
                        // A path that cannot be turned into a Uri, or a player error, lands in the
                        // catch and shows the info panel.
                        previewMedia.Source = new Uri(file.Path);
                        previewMedia.Play();
                        _mediaIsPlaying = true;
                    }
                    catch { ShowInfo(file, "⚠ Media preview failed."); }
                    UpdatePlayPauseButton();
                }
                else
                {
                    ShowInfo(file, "ℹ Preview not supported for this file type.");
                }
                return;
            }

            // ── Deleted / lost: request preview from the preview service ──────────
            if (AudExts.Contains(ext))
            {
                ShowInfo(file, "🎵 Recover this file first to preview.");
                return;
            }

            if (ImgExts.Contains(ext))
            {
                previewImagePanel.Visibility = Visibility.Visible;
                // Cached images are keyed by file path. A hit is shown at once and does not move
                // the entry in _bmpLru.
                if (_bmpCache.TryGetValue(file.Path, out BitmapImage cached))
                {
                    previewImage.Source = cached;
                    return;
                }

                BitmapImage bmp = null;
                try
                {
                    // When FirstCluster is above zero, the recovery service reads up to 20 * 1024
                    // * 1024 = 20,971,520 bytes. The bytes are wrapped as an Available result, and
                    // req is used only in the preview service branch.
                    var req = new PreviewRequest { Path = file.Path, Name = file.Name, Type = "Photo", Size = file.Size };
                    // A deleted file on a FAT or exFAT volume is read from its clusters by the matching parser
                    var res = file.FirstCluster > 0
                        ? new PreviewResult { Status = PreviewStatus.Available, ImageData = await Task.Run(() =>
                            _recoveryService.PreviewDeletedFile(file.DriveLetter, file.FirstCluster, (uint)file.Size, 20 * 1024 * 1024)) }
                        : await Task.Run(() => _previewService.GetPreview(req, null));

                    // OnLoad decodes the whole stream inside EndInit, and DecodePixelWidth 280
                    // keeps the bitmap small. Freeze lets a bitmap built on the worker thread go
                    // to the UI.
                    if (res.Status == PreviewStatus.Available && res.ImageData != null)
                    {
                        bmp = await Task.Run(() =>
                        {
                            try
                            {
                                var b = new BitmapImage();
                                b.BeginInit();
                                b.StreamSource    = new MemoryStream(res.ImageData);
                                b.CacheOption     = BitmapCacheOption.OnLoad;
                                b.DecodePixelWidth = 280;
                                b.EndInit();
                                b.Freeze();
                                return b;
                            }
                            catch { return null; }
                        });
                    }
                }
                catch (Exception) { }

                // Only successful decodes are cached, so a failed image is requested again the
                // next time it is selected.
                if (bmp != null)
                {
                    AddToPreviewCache(file.Path, bmp);
                    previewImage.Source = bmp;
                }
                else
                {
                    ShowInfo(file, "⚠ Preview not available.");
                }
                return;
            }

            if (VidExts.Contains(ext))
            {
                try
                {
                    var req = new PreviewRequest { Path = file.Path, Name = file.Name, Type = "Video", Size = file.Size };
                    // For video, the service is expected to return a temporary file path, which
                    // the player opens like a normal file.
                    var res = await Task.Run(() => _previewService.GetPreview(req, null));
                    if (res.Status == PreviewStatus.Available && !string.IsNullOrEmpty(res.TempVideoPath))
                    {
                        previewMediaPanel.Visibility = Visibility.Visible;
                        previewMedia.Source = new Uri(res.TempVideoPath);
                        previewMedia.Play();
                        _mediaIsPlaying = true;
                        UpdatePlayPauseButton();
                        return;
                    }
                }
                catch (Exception) { }
                // Reached on an unavailable result, an empty temp path or an exception.
                ShowInfo(file, "⚠ Video preview requires recovery first.");
                return;
            }

            ShowInfo(file, "ℹ Preview not supported.");
        }

        /// <summary>
        /// _bmpLru holds paths newest-first, and the last node is evicted once BmpCacheMax is
        /// reached. Cache hits do not reorder the list, so eviction follows insertion order.
        /// </summary>
        private void AddToPreviewCache(string path, BitmapImage bmp)
        {
            if (_bmpLru.Count >= BmpCacheMax)
            {
                string oldest = _bmpLru.Last.Value;
                _bmpLru.RemoveLast();
                _bmpCache.Remove(oldest);
            }
            _bmpCache[path] = bmp;
            _bmpLru.AddFirst(path);
        }



        /// <summary>
        /// Returns null on any failure instead of throwing. OnLoad reads the image during EndInit,
        /// so the bitmap keeps no stream open afterwards.
        /// </summary>
        private static BitmapImage LoadBitmapSafe(string path, int decodeWidth)
        {
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                b.UriSource        = new Uri(path);
                b.CacheOption      = BitmapCacheOption.OnLoad;
                b.DecodePixelWidth = decodeWidth;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        private static bool SafeFileExists(string path)
        {
            // Any exception here counts as the file not existing.
            try { return File.Exists(path); } catch { return false; }
        }

        private void ShowInfo(FileEntry file, string msg)
        {
            // ShowInfo hides the image or media panel that ShowPreview may have just made visible,
            // so callers can switch to it at any point.
            HideAllPreviews();
            previewInfoPanel.Visibility = Visibility.Visible;
            // The icon depends on the entry's Type, not its extension; anything that is not Video
            // or Audio gets the picture icon.
            if (previewFileIcon != null) previewFileIcon.Text = file.Type == "Video" ? "🎥" : file.Type == "Audio" ? "🎵" : "🖼";
            if (previewFileName != null) previewFileName.Text = file.Name;
            if (previewFileSize != null) previewFileSize.Text = $"{file.SizeFormatted}  ·  {Path.GetExtension(file.Name).ToUpperInvariant()}  ·  {file.Date:dd MMM yyyy}";
            if (previewStatusMsg != null)
            {
                previewStatusMsg.Text       = msg;
                // An empty message hides the status line instead of leaving a blank row.
                previewStatusMsg.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void MediaSeekBar_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            // The bar runs from 0 to 100 percent of the duration and seeks only while the user
            // drags. For example, 25 on a 4-minute clip is 600,000,000 of 2,400,000,000 ticks,
            // which is 1 minute.
            if (_isSeeking && previewMedia?.NaturalDuration.HasTimeSpan == true)
            {
                try { previewMedia.Position = TimeSpan.FromTicks((long)(mediaSeekBar.Value / 100.0 * previewMedia.NaturalDuration.TimeSpan.Ticks)); }
                catch { }
            }
        }

        private void MediaSeekBar_MouseDown(object s, System.Windows.Input.MouseButtonEventArgs e) => _isSeeking = true;
        /// <summary>
        /// Releasing the bar ends the drag and applies the final position once more, in case no
        /// value change came after the press.
        /// </summary>
        private void MediaSeekBar_MouseUp(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isSeeking = false;
            if (previewMedia?.NaturalDuration.HasTimeSpan == true)
            {
                try { previewMedia.Position = TimeSpan.FromTicks((long)(mediaSeekBar.Value / 100.0 * previewMedia.NaturalDuration.TimeSpan.Ticks)); }
                catch { }
            }
        }

        private void MediaMute_Click(object s, RoutedEventArgs e)
        {
            if (previewMedia == null) return;
            // Mute toggles the player directly, and the icon follows its new state.
            previewMedia.IsMuted = !previewMedia.IsMuted;
            if (lblMuteIcon != null) lblMuteIcon.Text = previewMedia.IsMuted ? "🔇" : "🔊";
        }

        private void MediaPlayPause_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // The toggle goes by _mediaIsPlaying, so that flag has to match the player for
                // Pause and Play to alternate correctly.
                if (_mediaIsPlaying)
                {
                    previewMedia.Pause();
                    _mediaIsPlaying = false;
                }
                else
                {
                    previewMedia.Play();
                    _mediaIsPlaying = true;
                }
                UpdatePlayPauseButton();
            }
            catch { }
        }

        private void MediaStop_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // MediaElement.Stop returns to the start, so the next Play restarts from the
                // beginning.
                previewMedia.Stop();
                _mediaIsPlaying = false;
                UpdatePlayPauseButton();
            }
            catch { }
        }

        private void PreviewMedia_Opened(object s, RoutedEventArgs e) { }
        private void PreviewMedia_Ended(object s, RoutedEventArgs e)
        {
            // Clearing the flag at the end makes the next button press call Play.
            _mediaIsPlaying = false;
            UpdatePlayPauseButton();
        }

        private void PreviewMedia_Failed(object s, ExceptionRoutedEventArgs e)
        {
            // Switches from the player to the info panel's status message, then resets the play
            // state so the button shows ▶.
            previewMediaPanel.Visibility = Visibility.Collapsed;
            if (previewInfoPanel != null) previewInfoPanel.Visibility = Visibility.Visible;
            if (previewStatusMsg  != null) { previewStatusMsg.Text = "⚠ Media preview not available."; previewStatusMsg.Visibility = Visibility.Visible; }
            _mediaIsPlaying = false;
            UpdatePlayPauseButton();
        }

        #endregion
    }
}
