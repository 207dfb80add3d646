using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RsnBimDownloadModels {
    /// <summary>
    /// The window's DataContext: the server list, the shown tree, its filtered copy and the trees
    /// already loaded, keyed by server DisplayName.
    /// </summary>
    public class WinModel : INotifyPropertyChanged {
        private readonly Dictionary<string, FileItem> cache = new Dictionary<string, FileItem>();
        private ObservableCollection<RsServer> rsServerList;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<RsServer> RsServerList {
            get { return rsServerList; }
            set {
                rsServerList = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RsServerList)));
            }
        }

        public FileItem TreeViewItem { get; set; }
        public FileItem TreeViewItemFiltered { get; set; }

        /// <summary>
        /// The tree cached under key, or null when there is none.
        /// </summary>
        public FileItem GetFromCache(string key) {
            FileItem item;
            return cache.TryGetValue(key, out item) ? item : null;
        }

        /// <summary>
        /// Caches item under key, replacing what was there.
        /// </summary>
        public void AddToCache(string key, FileItem item) {
            cache[key] = item;
        }
    }
}
