/*
 * Checks FileItem's tree behaviour on the chain that Tree builds: path lookup including the root
 * and a miss, a pruned Copy leaving its source whole while keeping copied fields, ExpandAll
 * reaching grandchildren, and the load button of a new versus loaded item.
 */
using Xunit;

namespace RsnBimDownloadModels.Tests {
    public class FileItemTests {
        // \ -> \\SRV\Proj -> \\SRV\Proj\Sub -> \\SRV\Proj\Sub\A.rvt
        private static FileItem Tree() {
            var root = new FileItem { Path = @"\", Name = "SRV", ServerName = "SRV" };
            var proj = new FileItem { Path = @"\\SRV\Proj", Name = "Proj", ServerName = "SRV" };
            var sub = new FileItem { Path = @"\\SRV\Proj\Sub", Name = "Sub", ServerName = "SRV" };
            // The model leaf is marked loaded, so its load button is hidden.
            sub.AddChildren(new FileItem { Path = @"\\SRV\Proj\Sub\A.rvt", Name = "A.rvt", ServerName = "SRV", IsNotLoaded = false });
            proj.AddChildren(sub);
            root.AddChildren(proj);
            return root;
        }

        [Fact]
        public void GetChildrenByPath_FindsRootAndNestedFolder_NullForUnknown() {
            var root = Tree();
            Assert.Same(root, root.GetChildrenByPath(@"\"));
            Assert.Equal("Sub", root.GetChildrenByPath(@"\\SRV\Proj\Sub").Name);
            // An unknown path is searched through the whole tree before null comes back.
            Assert.Null(root.GetChildrenByPath(@"\\SRV\Other"));
        }

        [Fact]
        public void Copy_PrunedLeavesOriginalWhole() {
            var root = Tree();
            var copy = root.Copy();
            // Copy builds new Children collections at every level, so clearing here must leave
            // root's grandchild in place.
            copy.Children[0].Children.Clear();

            Assert.Single(root.Children[0].Children);
            Assert.Equal(@"\\SRV\Proj", copy.Children[0].Path);
            Assert.Equal("SRV", copy.Children[0].ServerName);
        }

        [Fact]
        public void ExpandAll_ReachesGrandchild() {
            var root = Tree();
            root.ExpandAll();
            Assert.True(root.Children[0].Children[0].IsExpanded);
        }

        [Fact]
        public void LoadButton_ShownForNewFolder_HiddenOnceLoaded() {
            var folder = new FileItem();
            Assert.True(folder.LoadButtonVisible);
            Assert.Equal("ЗАГРУЗИТЬ", folder.LoadButtonText);

            // The IsNotLoaded setter also sets LoadButtonVisible, so the button hides.
            folder.IsNotLoaded = false;
            Assert.False(folder.LoadButtonVisible);
        }
    }
}
