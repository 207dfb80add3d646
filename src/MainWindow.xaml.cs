/*
 * Lists Revit Server hosts read from rsn.ini files, loads the chosen server's folder and model
 * tree through RevitServer, and downloads checked models by starting RevitServerTool.exe once per
 * model. Selecting a server first loads the top level with model dates, then walks the rest of the
 * tree, and keeps the result in the WinModel cache. Loaders, filter, cache and download all read
 * and replace winModel.TreeViewItem, the single root shown in tvModels. Checkbox handlers keep
 * each parent's three-state selection in step with its children, and a text filter shows a pruned
 * copy of the tree.
 */
using RevitServerAPILib;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace RsnBimDownloadModels {
    public partial class MainWindow : Window {
        WinModel winModel;

        public MainWindow() {
            InitializeComponent();
            winModel = new WinModel();
            DataContext = winModel;
            InitializeServers();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Title += string.Format(" {0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Each year from 2019 to 2025 is a Revit Server version whose rsn.ini is read if it
        /// exists. Blank lines are dropped, and names are uppercased before Distinct, so "srv01"
        /// and "SRV01" give one entry. Years with no names are skipped. The result is ordered by
        /// year, then by name. A name listed under two years yields two RsServer entries with
        /// different Version.
        /// </summary>
        private void InitializeServers() {
            List<int> RsVersions = new List<int>();
            for(int i = 2019; i <= 2025; i++) {
                RsVersions.Add(i);
            }

            var listServers = RsVersions
                .Select(s => {
                    var iniPath = string.Format(@"C:\ProgramData\Autodesk\Revit Server {0}\Config\rsn.ini", s);
                    List<string> servers = new List<string>();
                    if (File.Exists(iniPath)) {
                        servers = File
                            .ReadAllLines(iniPath, Encoding.UTF8)
                            .Where(l => !string.IsNullOrEmpty(l.Trim()))
                            .Select(l => l.ToUpper())
                            .Distinct()
                            .OrderBy(l => l)
                            .ToList();
                    }
                    return new {
                        version = s,
                        servers = servers
                    };
                })
                .Where(s => s.servers.Count > 0)
                .SelectMany(s => s.servers.Select(se => new RsServer { Name = se, Version = s.version }));

            winModel.RsServerList = new ObservableCollection<RsServer>(listServers);
        }

        /// <summary>
        /// Serves the tree from the cache by DisplayName when possible, otherwise loads it from the
        /// server; the window stays disabled until either path finishes or fails.
        /// </summary>
        private async void ServerListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if(lbServers.SelectedItem != null) {
                try {
                    IsEnabled = false;
                    RsServer selectedServer = lbServers.SelectedItem as RsServer;


                    pbLoadingModels.Visibility = Visibility.Visible;
                    pbDownloadModels.Visibility = Visibility.Hidden;
                    tvModels.Items.Clear();
                    var itm = winModel.GetFromCache(selectedServer.DisplayName);
                    if(itm is null) {

                    // Both loaders block on .Result inside Task.Run, so the wait happens on a pool
                    // thread and not the UI thread. The order matters: the first call sets
                    // TreeViewItem to the new root, and LoadFilesAndFolders takes no argument but
                    // walks whatever TreeViewItem holds.
                    await Task.Run(() => {
                        winModel.TreeViewItem = LoadFilesAndFoldersFirst(selectedServer).Result;
                        winModel.TreeViewItem = LoadFilesAndFolders().Result;
                        // A failed load gives an empty item with no server; it is not cached, so
                        // the next selection asks the server again.
                        if(winModel.TreeViewItem.Server != null) winModel.AddToCache(selectedServer.DisplayName, winModel.TreeViewItem);
                    });

                    
                    // These flags are set back on the UI thread after the load and apply only to a
                    // freshly loaded tree; a cached tree keeps the flags it had when it was
                    // stored.
                    winModel.TreeViewItem.IsExpanded = true;
                    winModel.TreeViewItem.IsNotLoaded = false;
                    winModel.TreeViewItem.LoadButtonVisible = false;
                    winModel.TreeViewItem.LoadButtonText = "ЗАГРУЗИТЬ ВСЕ ПАПКИ";
                    }
                    else {
                        winModel.TreeViewItem = itm;
                        
                    }
                    // The view always holds exactly one root item, which the filter later swaps
                    // for a filtered copy.
                    tvModels.Items.Add(winModel.TreeViewItem);
                    pbLoadingModels.Visibility = Visibility.Hidden;
                }
                catch(Exception ex) {
                    System.Windows.MessageBox.Show(ex.Message);
                }
                finally {
                    IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Queues a Background-priority callback that ends a nested dispatcher frame, then pushes
        /// that frame, so work queued at higher priority, such as input and rendering, runs before
        /// the method returns.
        /// </summary>
        public static void DoEvents() {
            DispatcherFrame frame = new DispatcherFrame();

            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(delegate (object f) { ((DispatcherFrame)f).Continue = false; return null; }), frame);

            Dispatcher.PushFrame(frame); // Blocks until Continue = false
        }

        /// <summary>
        /// Builds the root item with Path "\" for the server name and version, then fills its first
        /// level. The root query on the RevitServer is thrown away, but any exception it raises
        /// lands in the catch below. On any failure the user sees a message and gets an empty
        /// FileItem with no Server, which the selection handler uses to skip caching.
        /// </summary>
        private async Task<FileItem> LoadFilesAndFoldersFirst(RsServer rsserver) {
            try {
                int version = rsserver.Version;
                string name = rsserver.Name;
                RevitServer rse = new RevitServer(name, version);
                rse.GetFolderContents(@"\");
                FileItem rootItem = new FileItem {
                    IsUnLocked = true,
                    Name = name,
                    Path = @"\",
                    Size = 0,
                    IsSelected = false,
                    ServerName = name,
                    ServerVersion = version,
                    Server = rse
                };

                await AddDirectoriesAndFilesFirst(rootItem);

                return rootItem;
            }
            catch(Exception error) {
                System.Windows.MessageBox.Show("Ошибка при получении дерева моделей: " + error.Message, "Ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                return new FileItem();
            }
        }

        /// <summary>
        /// Walks from the current TreeViewItem, not from a parameter, and returns that same
        /// instance, or an empty FileItem after showing the error.
        /// </summary>
        private async Task<FileItem> LoadFilesAndFolders() {
            try {
                await AddDirectoriesAndFiles(winModel.TreeViewItem);
                return winModel.TreeViewItem;
            }
            catch(Exception error) {
                System.Windows.MessageBox.Show("Ошибка при получении дерева моделей: " + error.Message, "Ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                return new FileItem();
            }
        }

        /// <summary>
        /// Добавляет папки первого уровня
        /// </summary>
        /// <param name="parentItem"></param>
        private async Task AddDirectoriesAndFilesFirst(FileItem parentItem) {
            try {
                FolderContents folderContent = parentItem.Server.GetFolderContents(parentItem.Path, 1);

                foreach(Folder dir in folderContent.Folders) {
                    var folderItem = new FileItem {
                        IsUnLocked = true,
                        Name = System.IO.Path.GetFileName(dir.Path),
                        Path = dir.Path,
                        Size = 0,
                        IsSelected = false,
                        ServerName = parentItem.ServerName,
                        ServerVersion = parentItem.ServerVersion,
                        Server = parentItem.Server
                    };

                    parentItem.AddChildren(folderItem);
                }

                foreach(Model file in folderContent.Models) {
                    var modelItem = new FileItem {
                        IsUnLocked = file.LockState == LockState.Unlocked,
                        Name = file.Name,
                        Path = file.Path,
                        Size = file.ModelSize,
                        IsSelected = false,
                        ServerName = parentItem.ServerName,
                        ServerVersion = parentItem.ServerVersion,
                        Server = parentItem.Server,
                        IsNotLoaded = false,
                        LastModified = parentItem.Server.GetModelInfo(file.Path).DateModified
                    };
                    
                    parentItem.AddChildren(modelItem);
                }

                parentItem.IsNotLoaded = false;
                parentItem.IsExpanded = true;
                await Task.Delay(1);
            }
            catch(UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Добавляет все файлы и папки
        /// </summary>
        /// <param name="parentItem"></param>
        private async Task AddDirectoriesAndFiles(FileItem parentItem) {
            try {
                FileItem found = winModel.TreeViewItem.GetChildrenByPath(parentItem.Path);

                if(found != null) {
                    if(!found.IsNotLoaded || found.Path == winModel.TreeViewItem.Path) { // Если нашли ранее загруженную папку, то перемещаемся только внутрь
                        foreach(FileItem child in found.Children) {
                            await AddDirectoriesAndFiles(child);
                        }
                        return;
                    }
                }

                FolderContents folderContent = parentItem.Server.GetFolderContents(parentItem.Path, 1);

                foreach(Folder dir in folderContent.Folders) {
                    FileItem folderItem = new FileItem {
                        IsUnLocked = true,
                        Name = System.IO.Path.GetFileName(dir.Path),
                        Path = dir.Path,
                        Size = 0,
                        IsSelected = false,
                        ServerName = parentItem.ServerName,
                        ServerVersion = parentItem.ServerVersion,
                        Server = parentItem.Server
                    };

                    parentItem.AddChildren(folderItem);
                    await AddDirectoriesAndFiles(folderItem);
                }

                foreach(Model file in folderContent.Models) {
                    FileItem modelItem = new FileItem {
                        IsUnLocked = file.LockState == LockState.Unlocked,
                        Name = file.Name,
                        Path = file.Path,
                        Size = file.ModelSize,
                        IsSelected = false,
                        ServerName = parentItem.ServerName,
                        ServerVersion = parentItem.ServerVersion,
                        Server = parentItem.Server,
                        IsNotLoaded = false
                    };

                    parentItem.AddChildren(modelItem);
                }

                parentItem.IsNotLoaded = false;
                await Task.Delay(1);
            }
            catch(UnauthorizedAccessException) {
            }
        }

        private async void DownloadSelectedModels_Click(object sender, RoutedEventArgs e) {
            List<FileItem> selectedModels = new List<FileItem>();

            GetSelectedModels(new ObservableCollection<FileItem>(tvModels.Items.OfType<FileItem>()), selectedModels);

            if(!selectedModels.Any()) {
                System.Windows.MessageBox.Show("Ничего не выбрано");
                return;
            }

            var folderDialog = new FolderBrowserDialog();
            folderDialog.ShowNewFolderButton = true;
            folderDialog.Description = "Выберите папку для rvt файлов";

            if(folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            var distFolder = folderDialog.SelectedPath;
            bool createFolders = cbCreateFolders.IsChecked ?? false;

            // Exited handlers run on other threads, so errors is changed only through Interlocked.
            // modelsCount is decremented after display: for 3 models the label reads "осталось 3"
            // at start, then 2, 1 and 0 as each tool exits.
            int errors = 0;
            int modelsCount = selectedModels.Count();



            var prs = new ConcurrentBag<Process>();

            await Task.Run(() => {

                    pbDownloadModels.Dispatcher.Invoke(() => {
                        pbLoadingModels.Visibility = Visibility.Hidden;
                        pbDownloadModels.Visibility = Visibility.Visible;
                        bnDownloadModels.IsEnabled = false;
                        tbModelCount.Text = string.Format("осталось {0}", modelsCount--);
                        lbServers.IsEnabled = false;
                        tvModels.IsEnabled = false;
                    });

                List<string> filesFullName = new List<string>();

                foreach(FileItem selectedModelItem in selectedModels) {

                    var modelName = selectedModelItem.Name;

                    // Server names are uppercased when read from rsn.ini, so the path is
                    // uppercased too for the server prefix to match. Example: "\\SRV01\PROJ\M.RVT"
                    // on server "SRV01" becomes "SRV01\PROJ\M.RVT", and the next step makes it
                    // "PROJ\M.RVT".
                    var modelRvtPath = selectedModelItem.Path.ToUpper().Replace(@"\\", "");
                    var rsserverName = selectedModelItem.ServerName;

                    modelRvtPath = modelRvtPath.Replace('/', '\\').Replace(rsserverName + @"\", "");

                    var saveto = System.IO.Path.Combine(distFolder, modelName);
                    if(createFolders) {
                        // Drops the last segment (the file name) to mirror the server folders, so
                        // "PROJ\SUB\M.RVT" gives "PROJ\SUB". A model at the root gives an empty
                        // array, so files go straight into distFolder.
                        var folderInServer = System.IO.Path.Combine(modelRvtPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Reverse().Skip(1).Reverse().ToArray());
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(distFolder, folderInServer));
                        saveto = System.IO.Path.Combine(distFolder, folderInServer, modelName);
                    }

                    int d = 1;
                    while(System.IO.File.Exists(saveto)) {
                        // Adds a three-digit counter until the name is free: if "m.rvt" exists it
                        // tries "m(001).rvt", then "m(002).rvt", and so on.
                        string numberedName = System.IO.Path.GetFileNameWithoutExtension(modelName) + "(" + (d++).ToString().PadLeft(3, '0') + ")" + System.IO.Path.GetExtension(modelName);
                        saveto = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(saveto), numberedName);
                    }

                    
                    // The empty placeholder reserves the name at once, so a later model with the
                    // same name in this batch gets a numbered name instead of the same target.
                    // Placeholders still empty at the end are deleted.
                    File.Create(saveto).Close();
                    filesFullName.Add(saveto);
                    // The tool is picked by server version, for example <exe
                    // folder>\RSTools\RSTool2023\RevitServerTool.exe for a 2023 server.
                    var toolPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RSTools", string.Format(@"RSTool{0}", selectedModelItem.ServerVersion), "RevitServerTool.exe");

                    if(!File.Exists(toolPath)) {
                        System.Windows.MessageBox.Show("RevitServerTool не найден");
                        // This break skips the remaining models; the last block still waits for the
                        // tools already started, removes the empty placeholders and enables the window.
                        break;
                    }

                    // Each value goes through QuoteArgument, so paths with spaces, quotes or
                    // trailing backslashes reach the tool as single arguments.
                    var processStartInfo = new ProcessStartInfo(toolPath, "createLocalRvt " + QuoteArgument(modelRvtPath) + " -s " + QuoteArgument(rsserverName) + " -d " + QuoteArgument(saveto) + " -o") {
                        ErrorDialog = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Tools are started one after another without waiting, so all selected
                    // downloads run at the same time at idle priority.
                    var pr = Process.Start(processStartInfo);
                    pr.EnableRaisingEvents = true;
                    pr.PriorityClass = ProcessPriorityClass.Idle;
                    // Runs on a pool thread when the tool exits. Any output without "is
                    // successfully created" counts as one error. Failures in the UI update, for
                    // example after the window has closed, are ignored.
                    pr.Exited += (s, ev) => {
                        var p = s as Process;
                        if(!p.StandardOutput.ReadToEnd().Contains("is successfully created")) {
                            Interlocked.Increment(ref errors);
                        }

                        

                        try {
                            tbModelCount.Dispatcher.Invoke(() => {
                                tbModelCount.Text = string.Format("осталось {0}", modelsCount--);
                            });
                        }
                        catch {
                        }
                    };

                    prs.Add(pr);
                }

                // Polls every 5 seconds and rebuilds the bag from the processes still running; the
                // loop ends only when every started tool has exited.
                while(prs.Count() != 0) {
                    Thread.Sleep(5000);
                    prs = new ConcurrentBag<Process>(prs.Where(s => !s.HasExited));
                }

                // A file still zero bytes long means its tool wrote nothing, so it is removed and
                // no empty .rvt is left behind.
                foreach(string fi in filesFullName) {
                    FileInfo fileInfo = new FileInfo(fi);
                    if(fileInfo.Length == 0) {
                        fileInfo.Delete();
                    }
                }

                pbDownloadModels.Dispatcher.Invoke(() => {
                    pbDownloadModels.Visibility = Visibility.Hidden;
                    bnDownloadModels.IsEnabled = true;
                    lbServers.IsEnabled = true;
                    tvModels.IsEnabled = true;
                    if(errors != 0) {
                        // Copied count is the selection size minus the errors counted by Exited
                        // handlers; the summary appears only when at least one error occurred.
                        System.Windows.MessageBox.Show($"Скопировано файлов: {selectedModels.Count() - errors}{Environment.NewLine}" +
                            $"Ошибок копирования: {errors}{Environment.NewLine}" +
                            $"Ошибки обычно возникают из за занятости или блокировки моделей{Environment.NewLine}" +
                            $"Необходимо разблокировать или освободить все занятые файлы{Environment.NewLine}" );
                    }
                });

                // Explorer opens on the destination whether or not there were errors.
                Process.Start("explorer", distFolder);
            });
        }

        /// <summary>
        /// Wraps the value in double quotes using the Windows command-line escaping rules.
        /// Backslashes just before a quote are doubled and the quote escaped, other backslashes
        /// stay as they are, and trailing backslashes are doubled so the closing quote stays a
        /// quote. Examples: C:\Out\ gives "C:\Out\\", a"b gives "a\"b", and null gives "".
        /// </summary>
        private static string QuoteArgument(string value) {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach(char c in value ?? string.Empty) {
                if(c == '\\') {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Depth-first gathering of items whose IsSelected is exactly true (not null) and whose
        /// path ends in .rvt in any case. Folders are never returned, but their children are
        /// searched whatever the folder's own state.
        /// </summary>
        private void GetSelectedModels(ObservableCollection<FileItem> items, List<FileItem> selectedModels) {
            foreach(FileItem item in items) {
                if(item.IsSelected == true && item.Path.ToLower().EndsWith(".rvt")) {
                    selectedModels.Add(item);
                }

                if(item.Children.Any()) {
                    GetSelectedModels(item.Children, selectedModels);
                }
            }
        }

        #region Выбрать/Снять со всех

        /// <summary>
        /// Checked and Unchecked push the new state down the whole subtree, then recompute every
        /// ancestor; Indeterminate only recomputes ancestors.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            if(sender is System.Windows.Controls.CheckBox checkBox && checkBox.DataContext is FileItem item) {
                SelectAllChildren(item, true);
                UpdateParentState(item);
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e) {
            if(sender is System.Windows.Controls.CheckBox checkBox && checkBox.DataContext is FileItem item) {
                SelectAllChildren(item, false);
                UpdateParentState(item);
            }
        }

        private void CheckBox_Indeterminate(object sender, RoutedEventArgs e) {
            if(sender is System.Windows.Controls.CheckBox checkBox && checkBox.DataContext is FileItem item) {
                UpdateParentState(item);
            }
        }


        /// <summary>
        /// A locked item is forced to unchecked and its subtree is left alone. Folders are always
        /// created unlocked, so only models can stop the walk.
        /// </summary>
        private void SelectAllChildren(FileItem parentItem, bool isSelected) {

            if(!parentItem.IsUnLocked) {
                parentItem.IsSelected = false;
                return;
            }
            else {
                parentItem.IsSelected = isSelected;
            }



            foreach(var child in parentItem.Children) {
                SelectAllChildren(child, isSelected);
            }
        }

        /// <summary>
        /// Climbs one level per call and searches the whole shown tree for each parent, so the cost
        /// grows with both depth and tree size. Stops at the root, which has no parent.
        /// </summary>
        private void UpdateParentState(FileItem item) {
            if(item == null) return;

            FileItem parent = FindParent(item, new ObservableCollection<FileItem>(tvModels.Items.OfType<FileItem>()));
            if(parent != null) {
                bool? childrenState = GetChildrenState(parent);
                parent.IsSelected = childrenState;
                UpdateParentState(parent);
            }
        }

        /// <summary>
        /// Returns the first item, depth first, whose Children contains the child, or null when the
        /// child is a root.
        /// </summary>
        private FileItem FindParent(FileItem child, ObservableCollection<FileItem> items) {
            foreach(var item in items) {
                if(item.Children.Contains(child)) {
                    return item;
                }
                var parentInChildren = FindParent(child, item.Children);
                if(parentInChildren != null) {
                    return parentInChildren;
                }
            }
            return null;
        }

        /// <summary>
        /// A leaf reports its own state. Otherwise: children true and true give true, false and
        /// false give false, and true with false or null gives null (mixed).
        /// </summary>
        private bool? GetChildrenState(FileItem parent) {
            if(parent.Children.Count == 0) return parent.IsSelected;

            bool allChecked = true;
            bool allUnchecked = true;

            foreach(var child in parent.Children) {
                if(child.IsSelected != true) allChecked = false;
                if(child.IsSelected != false) allUnchecked = false;
            }

            if(allChecked) return true;

            return allUnchecked ? false : (bool?)null;
        }

        #endregion

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void tvModels_Expanded(object sender, RoutedEventArgs e) {

        }
        /// <summary>
        /// The root's button loads the whole remaining tree on a pool thread and then hides the
        /// button. Any other folder gets one level read on the UI thread, with one GetModelInfo
        /// request per model. The cache is updated in finally, so it is refreshed even after an
        /// error, under the selected server's ToString() value.
        /// </summary>
        private async void bnLoadDir_Click(object sender, RoutedEventArgs e) {
            FileItem dir = (sender as System.Windows.Controls.Button)?.DataContext as FileItem;
            if(dir == null) return;
            var selectedServer = lbServers.SelectedItem.ToString();
            IsEnabled = false;
            try {
                
                //  так надо, ибо чтобы полностью раскрыть дерево нужно использовать GetFolderContents
                //  если не грузить подпапки
                if(dir.Path == winModel.TreeViewItem.Path) {
                    pbLoadingModels.Visibility = Visibility.Visible;
                    pbDownloadModels.Visibility = Visibility.Hidden;
                    await Task.Run(() => {
                        winModel.TreeViewItem = LoadFilesAndFolders().Result;
                    });
                    winModel.TreeViewItem.IsExpanded = true;
                    winModel.TreeViewItem.IsNotLoaded = true;
                    pbLoadingModels.Visibility = Visibility.Hidden;
                    winModel.TreeViewItem.IsNotLoaded = false;
                    winModel.TreeViewItem.LoadButtonVisible = false;
                }
                else {
                    await AddDirectoriesAndFilesFirst(dir);
                }
            }
            catch(Exception ex) {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally {
                IsEnabled = true;
                winModel.AddToCache(selectedServer, winModel.TreeViewItem);
            }
        }

        /// <summary>
        /// Whitespace-only text restores the full tree. Otherwise the result of Copy() is filtered
        /// and shown, and TreeViewItem is shown again once the text is cleared. Before a server is
        /// chosen there is no tree to filter.
        /// </summary>
        private void tbTvFilter_TextChanged(object sender, TextChangedEventArgs e) {
            if(winModel.TreeViewItem == null) return;
            var filter = tbTvFilter.Text;

            if(string.IsNullOrWhiteSpace(filter)) {
                tvModels.Items.Clear();
                tvModels.Items.Add(winModel.TreeViewItem);
                return;
            }

            // FilterTreeViewItems replaces Children on the nodes it visits, so it runs on the
            // result of Copy(), which is then shown instead of TreeViewItem.
            winModel.TreeViewItemFiltered = winModel.TreeViewItem.Copy();

            FilterTreeViewItems(filter, winModel.TreeViewItemFiltered);

            tvModels.Items.Clear();
            tvModels.Items.Add(winModel.TreeViewItemFiltered);
            // Expanding everything makes matches in deep folders visible without manual clicks.
            winModel.TreeViewItemFiltered.ExpandAll();

        }

        /// <summary>
        /// Keeps every entry not ending in .rvt (folders), even ones left empty, and .rvt entries
        /// whose name without the 4-character extension contains the filter, ignoring case. With
        /// filter "ar", "AR_Main.rvt" stays, "KR.rvt" goes, and folder "Archive" stays. Stripping
        /// the extension means a filter like "rvt" does not match every model. The method then
        /// recurses into each kept folder.
        /// </summary>
        private void FilterTreeViewItems(string filter, FileItem dir) {
            // Фильтруем подэлементы
            dir.Children = new ObservableCollection<FileItem>(
                 dir.Children.Where(s =>
                 {
                     if(!s.Name.ToLower().EndsWith(".rvt")) return true;
                     if(s.Name.Substring(0, s.Name.Length - 4).ToUpper().Contains(filter.ToUpper())) return true;
                     return false;
                 })
            );


            foreach(var item in dir.Children
                .Where(s => !s.Name.ToLower().EndsWith(".rvt"))) {
                FilterTreeViewItems(filter, item);
            }
        }
    }
}
