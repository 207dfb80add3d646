using System.Windows;

namespace RsnBimDownloadModels {
    public partial class App : Application {
    }
}
