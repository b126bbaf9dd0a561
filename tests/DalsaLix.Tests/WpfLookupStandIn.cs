// VersionCacheManager.SyncCacheToMemory asks the running WPF application for its main window's
// view model. The tests run without WPF: these types let that file compile, and the lookup finds
// no application, as when no window is open.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public object? MainWindow => null;
    }
}

namespace DalsaLix
{
    public class MainWindow
    {
        public object? DataContext => null;
    }
}

namespace DalsaLix.ViewModels
{
    public class MainViewModel
    {
        public bool IsReplaceNamePatchActive => false;
        public Services.ItemCacheManager ItemCacheManager => null!;
    }
}
