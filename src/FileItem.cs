using RevitServerAPILib;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RsnBimDownloadModels {
    /// <summary>
    /// One folder or model of a server's tree. A new item is a folder not loaded yet, which shows
    /// its load button.
    /// </summary>
    public class FileItem : INotifyPropertyChanged {
        private bool? isSelected;
        private bool isExpanded;
        private bool isNotLoaded = true;
        private bool loadButtonVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsUnLocked { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string ServerName { get; set; }
        public int ServerVersion { get; set; }
        public RevitServer Server { get; set; }
        public string LoadButtonText { get; set; } = "ЗАГРУЗИТЬ";
        public DateTime LastModified { get; set; }
        public ObservableCollection<FileItem> Children { get; set; } = new ObservableCollection<FileItem>();

        public bool? IsSelected {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        public bool IsExpanded {
            get { return isExpanded; }
            set { Set(ref isExpanded, value); }
        }

        public bool LoadButtonVisible {
            get { return loadButtonVisible; }
            set { Set(ref loadButtonVisible, value); }
        }

        /// <summary>
        /// A folder shows its load button while it is not loaded.
        /// </summary>
        public bool IsNotLoaded {
            get { return isNotLoaded; }
            set {
                isNotLoaded = value;
                LoadButtonVisible = value;
            }
        }

        public void AddChildren(FileItem child) {
            Children.Add(child);
        }

        /// <summary>
        /// The item of this subtree, itself included, whose Path equals path; null when there is
        /// none.
        /// </summary>
        public FileItem GetChildrenByPath(string path) {
            if(Path == path) return this;
            foreach(FileItem child in Children) {
                FileItem found = child.GetChildrenByPath(path);
                if(found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// A deep copy of the subtree, so that the filter can prune it and leave this one whole.
        /// </summary>
        public FileItem Copy() {
            FileItem copy = (FileItem)MemberwiseClone();
            copy.PropertyChanged = null;
            copy.Children = new ObservableCollection<FileItem>(Children.Select(c => c.Copy()));
            return copy;
        }

        public void ExpandAll() {
            IsExpanded = true;
            foreach(FileItem child in Children) {
                child.ExpandAll();
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
