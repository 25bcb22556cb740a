/*
 * Bindable data for the file list and the navigation tree. FileEntry holds scan results as plain
 * settable properties and derives its icons, badge texts, colours and integrity bar from Status,
 * Type and IntegrityScore each time they are read. Only IsSelected raises PropertyChanged, so a
 * bound view learns of no change to the derived values unless it rereads them. NavigationNode
 * forms a tree through Children, and checking or unchecking a node pushes the same state down to
 * every descendant.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace QuaroTia.UI.Models
{
    public class FileEntry : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Extension { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public string SizeFormatted { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
        public DateTime Date { get; set; }
        public int IntegrityScore { get; set; }
        public string FileSystem { get; set; }
        public string FolderPath { get; set; }
        public bool IsDirectory { get; set; }
        public uint FirstCluster { get; set; }
        public string DriveLetter { get; set; }
        public string SelectedFromView { get; set; }
        public string SelectedFromExtension { get; set; }

        /// <summary>
        /// This is a case-sensitive substring test on Status, so "Deleted (partial)" counts but
        /// "deleted" does not. A null Status means not deleted.
        /// </summary>
        public bool IsDeleted => Status != null && (Status.Contains("Deleted") || Status.Contains("Recoverable") || Status.Contains("Carved") || Status.Contains("Lost"));

        // Type icon
        public string TypeIcon => Type == "Photo" ? "🖼" : Type == "Video" ? "🎬" : Type == "Audio" ? "🎵" : Type == "Folder" ? "📁" : "📄";

        // Status icon — ✕ or ✓
        public string StatusIcon => IsDeleted ? "✕" : "✓";

        // Short status label for the small badge text
        public string StatusShort => Status != null && Status.Contains("Carved") ? "CARVED" : (IsDeleted ? "DELETED" : "");

        // Badge colors
        public string StatusBadgeBg => Status != null && Status.Contains("Existing") ? "#F0FDF4" : (IsDeleted ? "#FEF2F2" : "#F8FAFC");
        /// <summary>
        /// "Existing" is checked before the deletion markers, so a Status containing both gets the
        /// existing colours. Otherwise the deleted or the neutral colours apply.
        /// </summary>
        public string StatusBadgeFg => Status != null && Status.Contains("Existing") ? "#16A34A" : (IsDeleted ? "#DC2626" : "#475569");

        /// <summary>
        /// This compares exactly with "DELETED", unlike the substring test in IsDeleted, so
        /// "Deleted" or "Carved" get the second pair of brushes. A new brush is built on every
        /// read.
        /// </summary>
        public Brush StatusColor => Status == "DELETED"
            ? new SolidColorBrush(Color.FromRgb(254, 226, 226))
            : new SolidColorBrush(Color.FromRgb(209, 250, 229)); // background
        public Brush StatusFg => Status == "DELETED"
            ? new SolidColorBrush(Color.FromRgb(185, 28, 28))
            : new SolidColorBrush(Color.FromRgb(6, 95, 70));     // text color

        /// <summary>
        /// Maps a 0–100 score onto a 0–50 width with no clamping: 80 gives 40.0, 150 gives 75.0 and
        /// -10 gives -5.0.
        /// </summary>
        public double IntegrityBarWidth => IntegrityScore / 100.0 * 50.0;
        /// <summary>
        /// There are three bands: below 40, 40 to 69, and 70 or more. A score of 39 and a score of
        /// 40 therefore get different colours.
        /// </summary>
        public string IntegrityColor => IntegrityScore < 40 ? "#DC2626" : IntegrityScore < 70 ? "#F59E0B" : "#16A34A";

        /// <summary>
        /// New entries start selected.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class NavigationNode : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Icon { get; set; } = "📁";
        public object Tag { get; set; }
        public string FolderPath { get; set; }
        public bool IsDrive { get; set; }
        public bool HasDeletedFiles { get; set; }
        public ObservableCollection<NavigationNode> Children { get; set; } = new ObservableCollection<NavigationNode>();

        /// <summary>
        /// New nodes start checked.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            // There is no equality check, so every set raises PropertyChanged and recurses through
            // all descendants, overriding any child that differed.
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                foreach (var child in Children) child.IsChecked = value;
            }
        }
        /// <summary>
        /// Computed on read, so adding to Children raises no change notification for this property.
        /// </summary>
        public bool HasChildren => Children.Count > 0;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
