/*
 * Holds the window's shared state (services, the master _allFiles list, indexes, caches and
 * dispatcher timers) and sets up drive selection, the scan-mode choice and the Save Scan and
 * Resume Scan buttons. The timers are created in InitializeApp, which runs on the Loaded event, so
 * they are null before the window loads. Scanner results enter through OnFileFound, which filters
 * and converts each one and queues it under _pendingLock. The 350 ms batch timer's
 * FlushPendingFiles then moves the queue into _allFiles on the UI thread. Save Scan writes
 * _allFiles as a binary file, and Resume Scan reads it back in the same field order before handing
 * the list to FinaliseScan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuaroTia.Core.Models;
using QuaroTia.Core.Services;
using QuaroTia.UI.Models;
using Microsoft.Win32;

namespace QuaroTia.UI
{
    public partial class MainWindow : Window
    {
        // ---- Services & collections ----------------------------------------
        private readonly RecoveryService      _recoveryService = new RecoveryService();
        private readonly PreviewService       _previewService  = new PreviewService();
        private readonly LicenseService       _license         = new LicenseService();

        /// <summary>
        /// Master result list. FlushPendingFiles and ResumeScan_Click fill it, and ResetScanState
        /// empties it, all on the UI thread; tree and index workers are handed a ToList copy.
        /// </summary>
        private readonly List<FileEntry>      _allFiles        = new List<FileEntry>();
        private readonly ObservableCollection<DriveEntry> _availableDrives = new ObservableCollection<DriveEntry>();

        /// <summary>
        /// Set only for quick scans; a deep scan uses a local AdvancedScanService.
        /// </summary>
        private BasicScanService               _scanner;
        /// <summary>
        /// Drive root such as E:\, set from the drive list or from a saved scan.
        /// </summary>
        private string                         _selectedDrive;
        /// <summary>
        /// Null when no folder is open; LiveTreeRebuild refreshes the file list only when it is
        /// set.
        /// </summary>
        private string                         _currentFolderFilter;
        private CancellationTokenSource        _scanCts;
        private bool                           _isScanning;

        /// <summary>
        /// Files grouped by FolderPath; RebuildFolderIndex replaces the whole dictionary on the UI
        /// thread.
        /// </summary>
        private Dictionary<string, List<FileEntry>> _folderIndex
            = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);

        private int    _currentStep     = 1;
        private int    _currentPage     = 1;
        private int    _pageSize        = 100;
        private int    _totalPages      = 1;
        /// <summary>
        /// One of System, FileType or Deleted. It is also the first part of each tree cache key.
        /// </summary>
        private string _currentView     = "System";
        /// <summary>
        /// Deep scan is the default until ScanModeChanged reads the radio buttons.
        /// </summary>
        private bool   _isDeepScan       = true;
        /// <summary>
        /// Copied from the type checkboxes by CaptureFilterFlags at scan start; OnFileFound drops
        /// results of an unticked type.
        /// </summary>
        private bool   _scanPhotos       = true;
        private bool   _scanVideos       = true;
        private bool   _scanAudio        = true;

        // Scan-result persistence (Save Scan / Resume Scan)
        private Button _btnSaveScan, _btnResumeScan;
        /// <summary>
        /// First string of every saved scan file; ResumeScan_Click rejects a file whose first
        /// string differs.
        /// </summary>
        private const string ScanFileMagic = "QUAROTIA_SCAN_V1";

        private string _destinationPath;
        private bool   _isSeeking;
        private bool   _mediaIsPlaying;
        /// <summary>
        /// True while BuildFolderTreeAsync is building; a second call made meanwhile returns at
        /// once.
        /// </summary>
        private bool   _treeIsBuilding;
        private DataGridRow _lastHoverRow;

        // Timers
        private DispatcherTimer _spinnerTimer;
        private int             _spinnerDot;
        /// <summary>
        /// SpinnerTimer_Tick cycles through these, wrapping after the eighth entry, until the bar
        /// reaches 5%.
        /// </summary>
        private static readonly string[] DeepScanPhases = {
            "Scanning FAT32 / FAT16 directory entries…",
            "Reading MFT records (NTFS)…",
            "Deep-scanning folders…",
            "Reading MFT records (NTFS)…",
            "Scanning FAT32 / FAT16 directory entries…",
            "Reconstructing folder tree…",
            "Carving raw file signatures…",
            "Reading MFT records (NTFS)…" };

        private DispatcherTimer   _fakeProgressTimer;
        /// <summary>
        /// The target caps where FakeProgressTimer_Tick may move the bar. The current value is what
        /// was last shown, and UpdateScanProgress also raises it with real progress.
        /// </summary>
        private double            _fakeProgressTarget;
        private double            _fakeProgressCurrent;
        private int               _currentPhaseIndex;

        /// <summary>
        /// OnFileFound fills this queue and FlushPendingFiles drains it; each access takes
        /// _pendingLock.
        /// </summary>
        private List<FileEntry>   _pendingFiles = new List<FileEntry>();
        private object            _pendingLock  = new object();

        /// <summary>
        /// Ticks every 2 s during a scan to rebuild the tree from the results found so far.
        /// </summary>
        private DispatcherTimer   _liveTreeTimer;
        private DateTime          _scanStartTime;

        /// <summary>
        /// Moves queued results into _allFiles every 350 ms while a scan runs.
        /// </summary>
        private DispatcherTimer   _batchTimer;
        private DispatcherTimer   _searchDebounce;

        // ---- Caches ---------------------------------------------------------
        private Dictionary<string, List<FileEntry>> _typeIndex
            = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<FileEntry>> _extensionIndex
            = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<FileEntry>> _folderPathIndex
            = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last RebuildIndexes run, which refills the three lookups above together.
        /// MinValue makes the first age check stale.
        /// </summary>
        private DateTime _lastIndexBuild = DateTime.MinValue;
        private const int IndexStaleSec  = 8;

        /// <summary>
        /// Built trees keyed by view, drive and file count, with at most six kept.
        /// </summary>
        private readonly Dictionary<string, TreeViewItem> _cachedTrees
            = new Dictionary<string, TreeViewItem>();
        private readonly Dictionary<string, List<FileEntry>> _cachedFiltered
            = new Dictionary<string, List<FileEntry>>();
        private DateTime _lastTreeBuild  = DateTime.MinValue;
        private const int TreeStaleSec   = 8;

        /// <summary>
        /// ResetScanState empties these bitmap caches at each scan start.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _bmpCache
            = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<string> _bmpLru = new LinkedList<string>();
        private const int MaxCacheItems = 6;
        private const int BmpCacheMax   = 60;

        private DispatcherTimer _countDebounce;

        // ---- Constructor ----------------------------------------------------
        public MainWindow()
        {
            // InitializeComponent must run first so the named controls exist. The Save button is
            // added here because it needs only the XAML tree, while timers, drives and the Resume
            // button wait for Loaded.
            InitializeComponent();
            dgFiles.MouseMove      += DgFiles_MouseMove;
            dgFiles.PreviewKeyDown += DgFiles_PreviewKeyDown;
            SetupSaveResumeButtons();
            Loaded += (s, e) => InitializeApp();
        }

        // ---- Save / Resume scan buttons ------------------------------------
        private void SetupSaveResumeButtons()
        {
            // The Save button joins the StackPanel that holds the view tabs. If btnDeletedView has
            // no StackPanel parent, nothing is added.
            var bar = btnDeletedView?.Parent as StackPanel;
            if (bar == null) return;

            // TryFindResource returns null for a missing style, so the button keeps its default
            // look instead of throwing.
            var secBtnStyle = TryFindResource("SecondaryBtn") as Style;

            var sep = new System.Windows.Shapes.Rectangle
            {
                Width = 1,
                Fill  = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                Margin = new Thickness(10, 0, 10, 0)
            };
            bar.Children.Add(sep);

            var btnSave = new Button
            {
                Content = "💾  Save Scan",
                Margin  = new Thickness(0, 0, 6, 0)
            };
            if (secBtnStyle != null) btnSave.Style = secBtnStyle;
            btnSave.Click += SaveScan_Click;
            bar.Children.Add(btnSave);
            _btnSaveScan = btnSave;
        }

        // _btnResumeScan lives next to the drive-selection UI, not in the
        // top toolbar above.
        private void SetupResumeScanButton()
        {
            // If driveInfoPanel has no Panel parent, no Resume button is created and
            // _btnResumeScan stays null, which RefreshActionButtonStates tolerates.
            var host = driveInfoPanel?.Parent as Panel;
            if (host == null) return;

            var secBtnStyle = TryFindResource("SecondaryBtn") as Style;

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 10, 0, 0)
            };

            var btnResume = new Button
            {
                Content = "📂  Resume Scan",
                Padding = new Thickness(10, 6, 10, 6)
            };
            if (secBtnStyle != null) btnResume.Style = secBtnStyle;
            btnResume.Click += ResumeScan_Click;
            row.Children.Add(btnResume);
            _btnResumeScan = btnResume;

            row.Children.Add(new TextBlock
            {
                Text              = "Load a previously saved scan (.dat) instead of scanning again",
                FontSize          = 11,
                Foreground        = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(10, 0, 0, 0)
            });

            // Insert right below the drive info panel; append instead if the
            // panel is not a direct child of the host.
            int idx = host.Children.IndexOf(driveInfoPanel);
            // IndexOf gives -1 when the panel is not a direct child. When the panel is the last
            // child, inserting at idx + 1 is the same as appending.
            if (idx >= 0 && idx + 1 <= host.Children.Count)
                host.Children.Insert(idx + 1, row);
            else
                host.Children.Add(row);

            // Gives the new button its enabled state right away.
            RefreshActionButtonStates();
        }

        // Enables the Save, Resume and Recovery buttons according to the
        // scan state and the current selection.
        private void RefreshActionButtonStates()
        {
            // Save needs results and no running scan. Resume needs only that no scan is running.
            // Recovery needs at least one selected file that is not a directory. Any stops at the
            // first match, but with nothing selected it walks all of _allFiles.
            bool hasFiles = _allFiles.Count > 0;
            bool hasSelection = _allFiles.Any(f => f.IsSelected && !f.IsDirectory);

            if (_btnSaveScan   != null) _btnSaveScan.IsEnabled   = hasFiles && !_isScanning;
            if (_btnResumeScan != null) _btnResumeScan.IsEnabled = !_isScanning;
            if (btnStartRecovery != null) btnStartRecovery.IsEnabled = hasSelection && !_isScanning;
        }

        private void SaveScan_Click(object sender, RoutedEventArgs e)
        {
            if (_allFiles.Count == 0)
            {
                MessageBox.Show("There are no scan results to save yet. Run a scan first.",
                    "Nothing to Save", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // E:\ becomes E in the suggested file name; with no drive selected, the name uses the
            // word drive instead.
            string drivePart = (_selectedDrive ?? "drive").TrimEnd('\\').TrimEnd(':');
            var dlg = new SaveFileDialog
            {
                Filter   = "QuaroTia Scan File (*.dat)|*.dat",
                FileName = $"QuaroTia_Scan_{drivePart}_{DateTime.Now:yyyyMMdd_HHmmss}.dat"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                SetStatus("Saving scan results…");
                // Layout: the magic string, the drive, the view and an Int32 count, then the
                // per-file fields in exactly the order below. BinaryWriter writes each string with
                // a length prefix. Nulls are written as empty strings, so a reloaded entry has
                // empty text, not null. ResumeScan_Click must read the same types in the same
                // order.
                using (var fs = File.Create(dlg.FileName))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(ScanFileMagic);
                    bw.Write(_selectedDrive ?? "");
                    bw.Write(_currentView ?? "System");
                    bw.Write(_allFiles.Count);

                    foreach (var f in _allFiles)
                    {
                        bw.Write(f.Name ?? "");
                        bw.Write(f.Extension ?? "");
                        bw.Write(f.Type ?? "");
                        bw.Write(f.Size);
                        bw.Write(f.SizeFormatted ?? "");
                        bw.Write(f.Path ?? "");
                        bw.Write(f.Status ?? "");
                        // ToBinary keeps the DateTimeKind, and DateTime.FromBinary restores it on
                        // load.
                        bw.Write(f.Date.ToBinary());
                        bw.Write(f.IntegrityScore);
                        bw.Write(f.FileSystem ?? "");
                        bw.Write(f.FolderPath ?? "");
                        bw.Write(f.IsDirectory);
                        bw.Write(f.FirstCluster);
                        bw.Write(f.DriveLetter ?? "");
                        bw.Write(f.SelectedFromView ?? "");
                        bw.Write(f.SelectedFromExtension ?? "");
                    }
                }

                SetStatus($"✅ Scan saved — {_allFiles.Count:N0} files");
                MessageBox.Show(
                    $"Scan results saved successfully.\n\n{_allFiles.Count:N0} files written to:\n{dlg.FileName}",
                    "Scan Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Save failed.");
                MessageBox.Show("Could not save the scan file.\n\n" + ex.Message,
                    "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ResumeScan_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "QuaroTia Scan File (*.dat)|*.dat"
            };
            if (dlg.ShowDialog() != true) return;

            if (_isScanning)
            {
                MessageBox.Show("Please wait for the current scan to finish before loading a saved one.",
                    "Scan In Progress", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Results are read into locals first, so if any read fails, _allFiles and the current
            // view stay untouched.
            List<FileEntry> loaded;
            string loadedDrive, loadedView;
            try
            {
                SetStatus("Loading saved scan…");
                using (var fs = File.OpenRead(dlg.FileName))
                using (var br = new BinaryReader(fs))
                {
                    string magic = br.ReadString();
                    // A file that does not start with the expected magic string is rejected before
                    // anything else is read.
                    if (magic != ScanFileMagic)
                        throw new InvalidDataException("This doesn't look like an QuaroTia scan file.");

                    loadedDrive = br.ReadString();
                    loadedView  = br.ReadString();
                    int count   = br.ReadInt32();
                    // The count sizes the list. A negative value makes the List constructor throw,
                    // and a count larger than the file holds ends in an end-of-stream error; the
                    // catch below reports both.
                    loaded = new List<FileEntry>(count);

                    for (int i = 0; i < count; i++)
                    {
                        // Object-initializer assignments run top to bottom, so these reads follow
                        // the order in which SaveScan_Click wrote the fields.
                        var fe = new FileEntry
                        {
                            Name                  = br.ReadString(),
                            Extension             = br.ReadString(),
                            Type                  = br.ReadString(),
                            Size                  = br.ReadInt64(),
                            SizeFormatted         = br.ReadString(),
                            Path                  = br.ReadString(),
                            Status                = br.ReadString(),
                            Date                  = DateTime.FromBinary(br.ReadInt64()),
                            IntegrityScore        = br.ReadInt32(),
                            FileSystem            = br.ReadString(),
                            FolderPath            = br.ReadString(),
                            IsDirectory           = br.ReadBoolean(),
                            FirstCluster          = br.ReadUInt32(),
                            DriveLetter           = br.ReadString(),
                            SelectedFromView      = br.ReadString(),
                            SelectedFromExtension = br.ReadString()
                        };
                        loaded.Add(fe);
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("Load failed.");
                MessageBox.Show("Could not load this scan file. It may be corrupted or from an incompatible version.\n\n" + ex.Message,
                    "Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // An empty saved scan leaves the current results in place.
            if (loaded.Count == 0)
            {
                MessageBox.Show("This saved scan contains no files.", "Empty Scan",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Cached trees and filtered lists belong to the previous results, so they are dropped
            // before the new list goes in.
            _cachedTrees.Clear();
            _cachedFiltered.Clear();

            _allFiles.Clear();
            _allFiles.AddRange(loaded);
            // An empty saved drive keeps the current _selectedDrive, and an empty view falls back
            // to System.
            _selectedDrive = string.IsNullOrEmpty(loadedDrive) ? _selectedDrive : loadedDrive;
            _currentView   = string.IsNullOrEmpty(loadedView) ? "System" : loadedView;

            _currentStep = 2;
            UpdateStepUI();
            ShowGridHint("Loading saved scan…");
            SetStatus("Loading saved scan…");
            if (lblTotalFoundBadge != null) lblTotalFoundBadge.Text = $"{loaded.Count:N0} files";

            // FinaliseScan treats the loaded list like a fresh scan: it flushes the queue,
            // rebuilds the indexes, clears selections and forces a tree build.
            await FinaliseScan(_currentView);
        }

        // ---- App init -------------------------------------------------------
        private void InitializeApp()
        {
            // Every timer is created here, on Loaded, so any code that starts or stops one must
            // run after this.
            _batchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _batchTimer.Tick += FlushPendingFiles;

            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
            // Each debounce timer stops itself on its first tick, so it fires once per start. This
            // one resets the page to 1 and refreshes the list.
            _searchDebounce.Tick += (s, e) => { _searchDebounce.Stop(); _currentPage = 1; RefreshFileList(); };

            _countDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            _countDebounce.Tick += (s, e) => { _countDebounce.Stop(); DoUpdateFileCount(); };

            _spinnerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
            _spinnerTimer.Tick += SpinnerTimer_Tick;

            _fakeProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _fakeProgressTimer.Tick += FakeProgressTimer_Tick;

            _liveTreeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The async lambda is an async void handler. A tick can arrive while an earlier
            // rebuild is still awaiting, and the _treeIsBuilding guard turns that tick away.
            _liveTreeTimer.Tick += async (s, e) => { await LiveTreeRebuild(); };

            LoadDrives();
            _license.ValidateLocalLicense();
            UpdateLicenseUI();
            UpdateStepUI();
            ShowGridHint("Select a drive and start a scan to find recoverable files.");
            SetupResumeScanButton();

            // Next is enabled only once a drive has been selected.
            if (btnNext != null) btnNext.IsEnabled = _selectedDrive != null;

            // Re-sync the scan-mode toggle and its styling once the window
            // has fully loaded.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // ScanModeChanged reads rbDeepScan itself and ignores its arguments, so passing
                // the button and null is enough.
                ScanModeChanged(rbDeepScan, null);
                UpdateScanModeStyles();
            }), DispatcherPriority.Loaded);
        }

        // ---- Drive loading --------------------------------------------------
        private void LoadDrives()
        {
            try
            {
                // The drive list and the destination combo box share one collection, so both show
                // the same drives.
                _availableDrives.Clear();
                var drives = new DriveInfoService().GetAllDrives();
                foreach (var d in drives)
                    _availableDrives.Add(d);

                lbDrives.ItemsSource = _availableDrives;
                cbDestinationDrive.ItemsSource = _availableDrives;
                // The first drive is selected by default.
                if (_availableDrives.Count > 0)
                    lbDrives.SelectedIndex = 0;
            }
            catch (Exception)
            {
                // Any error only changes the status text; the lists keep whatever was added before
                // it.
                SetStatus("Error loading drives — please restart the application.");
            }
        }

        private void DriveSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(lbDrives.SelectedItem is DriveEntry d)) return;

            // _selectedDrive is the drive's Letter plus a backslash; OnFileFound and
            // SaveScan_Click trim the backslash and colon back off.
            _selectedDrive = d.Letter + "\\";
            lblSelectedDriveInfo.Text = d.DisplayName;
            driveInfoPanel.Visibility = Visibility.Visible;
            SetStatus($"Selected: {d.DisplayName} — ready to scan");
            if (btnNext != null) btnNext.IsEnabled = true;
        }

        // Step 3: recovered files go to the root of the chosen destination drive
        private void DestinationDrive_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cbDestinationDrive.SelectedItem is DriveEntry d)) return;
            // The destination is the root of the chosen drive, formed the same way as
            // _selectedDrive.
            _destinationPath = d.Letter + "\\";
            SetStatus($"Destination: {d.DisplayName}");
        }

        private void SetStatus(string message)
        {
            if (lblStatus != null) lblStatus.Text = message;
        }

        private void UpdateLicenseUI()
        {
            if (lblLicense != null)
                lblLicense.Text = _license.IsLicensed ? "✔ Licensed" : "Demo mode — saving recovered files needs a licence";
        }

        // Path key of every index and tree node: '/' → '\', no trailing '\' ("E:\" → "E:")
        private static string NormPath(string path) => (path ?? "").Replace('/', '\\').TrimEnd('\\');

        private static string FormatSize(long bytes) => DriveEntry.FormatSize(bytes);

        private void ScanModeChanged(object sender, RoutedEventArgs e)
        {
            // Reads the radio button directly, so it works whichever control raised the event, and
            // also with a null sender.
            _isDeepScan = rbDeepScan?.IsChecked == true;
            UpdateScanModeStyles();
        }

        // Clicking anywhere on a scan-mode card (not just its RadioButton)
        // selects that mode.
        private void QuickScanBorder_Click(object sender, MouseButtonEventArgs e)
        {
            if (rbQuickScan != null) rbQuickScan.IsChecked = true;
        }

        private void DeepScanBorder_Click(object sender, MouseButtonEventArgs e)
        {
            if (rbDeepScan != null) rbDeepScan.IsChecked = true;
        }

        // Highlights whichever scan-mode card is currently selected.
        private void UpdateScanModeStyles()
        {
            bool deep = _isDeepScan;

            // New brushes are made on each call; the selected card gets the first pair and the
            // other card the plain pair.
            SolidColorBrush selectedBg     = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            SolidColorBrush selectedBorder = new SolidColorBrush(Color.FromRgb(110, 231, 183));
            SolidColorBrush plainBg        = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            SolidColorBrush plainBorder    = new SolidColorBrush(Color.FromRgb(226, 232, 240));

            if (deepScanBorder != null)
            {
                deepScanBorder.Background  = deep ? selectedBg : plainBg;
                deepScanBorder.BorderBrush = deep ? selectedBorder : plainBorder;
            }
            if (quickScanBorder != null)
            {
                quickScanBorder.Background  = deep ? plainBg : selectedBg;
                quickScanBorder.BorderBrush = deep ? plainBorder : selectedBorder;
            }
        }

        // ---- Scan engine callbacks ----------------------------------------
        private void OnFileFound(ScanResult result)
        {
            // Drops nulls and any directory that is not deleted. Deleted directories are kept as
            // Folder entries, which appear in the Deleted view but not in the FileType groups.
            if (result == null) return;
            if (result.IsDirectory && !result.IsDeleted) return;
            // Type filters use the flags captured at scan start.
            if (result.Type == "Photo"  && !_scanPhotos) return;
            if (result.Type == "Video"  && !_scanVideos) return;
            if (result.Type == "Audio"  && !_scanAudio)  return;

            string folderPath = result.FolderPath ?? "";
            // A missing folder path is taken from FullPath, except for names that start with [. If
            // GetDirectoryName throws on a malformed path, the folder path is left empty.
            if (string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(result.FullPath) &&
                !result.FullPath.StartsWith("["))
            {
                try { folderPath = Path.GetDirectoryName(result.FullPath) ?? ""; }
                catch { folderPath = ""; }
            }
            if (!string.IsNullOrEmpty(folderPath))
                folderPath = NormPath(folderPath);

            string drive = result.DriveLetter;
            // With no drive letter from the scanner, E:\ yields E.
            if (string.IsNullOrEmpty(drive) && !string.IsNullOrEmpty(_selectedDrive))
                drive = _selectedDrive.TrimEnd('\\').TrimEnd(':');

            // Status comes from IsDeleted as DELETED or FOUND, and each new non-directory entry
            // starts selected.
            var fe = new FileEntry
            {
                Name           = result.Name ?? "Unknown",
                Type           = result.IsDirectory ? "Folder" : (result.Type ?? "File"),
                Size           = result.Size,
                SizeFormatted  = result.IsDirectory ? "" : FormatSize(result.Size),
                Path           = result.FullPath ?? "",
                Status         = result.IsDeleted ? "DELETED" : "FOUND",
                Date           = result.LastModified,
                IsSelected     = !result.IsDirectory,
                IsDirectory    = result.IsDirectory,
                FolderPath     = folderPath,
                FirstCluster   = result.FirstCluster,
                FileSystem     = result.FileSystem ?? "",
                DriveLetter    = drive
            };

            // The entry is only queued here; it reaches _allFiles on the next FlushPendingFiles.
            lock (_pendingLock) _pendingFiles.Add(fe);
        }

        private void FlushPendingFiles(object sender, EventArgs e)
        {
            List<FileEntry> toAdd;
            lock (_pendingLock)
            {
                // With nothing queued, returns without touching the label.
                if (_pendingFiles.Count == 0) return;
                // The queue is copied and cleared inside the lock and appended outside it, so
                // OnFileFound waits only for the copy.
                toAdd = new List<FileEntry>(_pendingFiles);
                _pendingFiles.Clear();
            }
            _allFiles.AddRange(toAdd);
            if (lblFilesFound != null)
                lblFilesFound.Text = $"{_allFiles.Count:N0} files found";
        }

        private void SpinnerTimer_Tick(object sender, EventArgs e)
        {
            string[] dots = { "⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏" };
            // Ten spinner frames; the index wraps with a modulo.
            _spinnerDot = (_spinnerDot + 1) % dots.Length;
            if (lblScanSpinner != null) lblScanSpinner.Text = dots[_spinnerDot];

            // During a deep scan, while the bar is under 5%, each 380 ms tick also shows the next
            // phase name.
            if (_isDeepScan && scanProgressBar.Value < 5)
            {
                // Cycle the phase text until real progress takes over
                _currentPhaseIndex = (_currentPhaseIndex + 1) % DeepScanPhases.Length;
                if (lblScanPhase != null) lblScanPhase.Text = DeepScanPhases[_currentPhaseIndex];
            }
        }

        private void FakeProgressTimer_Tick(object sender, EventArgs e)
        {
            // Works only while scanning, and stops once the shown value reaches the current cap.
            if (!_isScanning) return;
            if (_fakeProgressCurrent >= _fakeProgressTarget) return;

            int fileCount = _allFiles.Count;
            if (fileCount > 0)
            {
                // With files present, the bar follows the file count, not time. 500 files give
                // 15%. 4,000 give 30 + 13 = 43, because the middle and top bands use integer
                // division. 40,000 give 70 + 9 = 79. The value never goes above 99. It can pass
                // the cap, after which ticks stop until the cap rises.
                double estimated = 0;
                if (fileCount < 1000)   estimated = Math.Min(30, fileCount / 33.3);
                else if (fileCount < 10000) estimated = 30 + Math.Min(40, (fileCount - 1000) / 225);
                else                        estimated = 70 + Math.Min(29, (fileCount - 10000) / 3333);
                _fakeProgressCurrent = Math.Min(99, estimated);
            }
            else
            {
                // With no files yet, it creeps up 0.3 per 80 ms tick, never above 10%.
                _fakeProgressCurrent = Math.Min(10, _fakeProgressCurrent + 0.3);
            }

            if (scanProgressBar != null) scanProgressBar.Value = _fakeProgressCurrent;
            // The label shows only the integer part, so 15.015 appears as 15%.
            if (lblScanPercent  != null) lblScanPercent.Text   = $"{(int)_fakeProgressCurrent}%";
        }
    }
}
