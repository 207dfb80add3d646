/*
 * Checks WinModel's tree cache and its change notice: a missing key gives null, a later add under
 * the same key replaces the earlier one, and one server name under two versions keeps two entries;
 * assigning RsServerList raises PropertyChanged.
 */
using System.Collections.ObjectModel;
using Xunit;

namespace RsnBimDownloadModels.Tests {
    public class WinModelTests {
        [Fact]
        public void Cache_MissIsNull_SecondAddWins_VersionsKeptApart() {
            var model = new WinModel();
            var s2023 = new RsServer { Name = "SRV", Version = 2023 };
            var s2024 = new RsServer { Name = "SRV", Version = 2024 };
            Assert.Null(model.GetFromCache(s2023.DisplayName));

            var first = new FileItem();
            var second = new FileItem();
            var other = new FileItem();
            model.AddToCache(s2023.DisplayName, first);
            // The folder load button keys the cache with the selected server's ToString().
            model.AddToCache(s2023.ToString(), second);
            model.AddToCache(s2024.DisplayName, other);

            // ToString returns DisplayName, "SRV (2023)", so second overwrote first under that
            // key.
            Assert.Same(second, model.GetFromCache(s2023.DisplayName));
            // "SRV (2024)" is a different key, so the 2024 tree is kept apart.
            Assert.Same(other, model.GetFromCache(s2024.DisplayName));
        }

        [Fact]
        public void RsServerList_AssignedAfterBinding_IsAnnounced() {
            var model = new WinModel();
            string changed = null;
            model.PropertyChanged += (s, e) => changed = e.PropertyName;
            model.RsServerList = new ObservableCollection<RsServer>();
            Assert.Equal(nameof(WinModel.RsServerList), changed);
        }
    }
}
