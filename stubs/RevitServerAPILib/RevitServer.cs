// Stand-in for the Revit Server client library, which no registry serves. It serves the folder
// named like the server under the folder that REVIT_SERVER_ROOT names: a subfolder is a Folder,
// a *.rvt file is a Model, and a read-only file is locked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevitServerAPILib {
    public enum LockState {
        Unlocked,
        Locked
    }

    public class Folder {
        public string Path { get; set; }
    }

    public class Model {
        public string Name { get; set; }
        public string Path { get; set; }
        public long ModelSize { get; set; }
        public LockState LockState { get; set; }
    }

    public class ModelInfo {
        public DateTime DateModified { get; set; }
    }

    public class FolderContents {
        public List<Folder> Folders { get; set; }
        public List<Model> Models { get; set; }
    }

    public class RevitServer {
        private readonly string name;
        private readonly string root;

        public RevitServer(string name, int version) {
            this.name = name;
            root = Path.Combine(Environment.GetEnvironmentVariable("REVIT_SERVER_ROOT"), name);
        }

        public FolderContents GetFolderContents(string path) {
            return GetFolderContents(path, 1);
        }

        /// <summary>
        /// Lists one level of the folder; the window asks for no other depth. A folder that can't
        /// be read throws UnauthorizedAccessException.
        /// </summary>
        public FolderContents GetFolderContents(string path, int depth) {
            string dir = ToLocal(path);
            return new FolderContents {
                Folders = Directory.GetDirectories(dir).Select(d => new Folder { Path = ToServer(d) }).ToList(),
                Models = Directory.GetFiles(dir, "*.rvt").Select(f => {
                    var info = new FileInfo(f);
                    return new Model {
                        Name = info.Name,
                        Path = ToServer(f),
                        ModelSize = info.Length,
                        LockState = info.IsReadOnly ? LockState.Locked : LockState.Unlocked
                    };
                }).ToList()
            };
        }

        public ModelInfo GetModelInfo(string path) {
            return new ModelInfo { DateModified = File.GetLastWriteTime(ToLocal(path)) };
        }

        // "\" is the server's root; "\\NAME\Proj\A.rvt" is Proj/A.rvt below it.
        private string ToLocal(string path) {
            if(path.StartsWith(@"\\" + name, StringComparison.OrdinalIgnoreCase)) {
                path = path.Substring(name.Length + 2);
            }
            return Path.Combine(root, path.Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        private string ToServer(string localPath) {
            return @"\\" + name + @"\" + localPath.Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
        }
    }
}
