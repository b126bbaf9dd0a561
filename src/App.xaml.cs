using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using DalsaLix.Services;
using DalsaLix.ViewModels;

namespace DalsaLix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only the first running copy clears cache/, before anything reads or writes it.
            if (AppCacheService.TryAcquireFirstInstanceMutex())
                AppCacheService.CleanupAllCacheFoldersBestEffort();

            // Bindings format numbers in the window's language (en-US unless set); the editor parses
            // them with the current culture, so the window takes that culture's language.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            var window = new MainWindow();
            // Set after construction: the window subscribes to the view model in DataContextChanged.
            window.DataContext = new MainViewModel();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            (MainWindow as MainWindow)?.CleanupOnClose();
            AppCacheService.ReleaseFirstInstanceMutex();
            base.OnExit(e);
        }
    }
}
