using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using DalsaLix.ViewModels;
using DalsaLix.Controls;
using DalsaLix.Models;

namespace DalsaLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pop-out shop window for table 24; null until the menu opens it and reset to null by its
        /// Closed handler. While it is open, UpdateNpcShopPreviewWindow reloads it on every
        /// SelectedRow change in that table.
        /// </summary>
        private NpcShopPreviewWindow? _npcShopPreviewWindow;
        
        // Path Icon Preview Window
        private PathIconPreviewWindow? _pathIconPreviewWindow;

        // NPC Shop Trade Window
        private NpcShopTradeWindow? _npcShopTradeWindow;
        /// <summary>
        /// Pop-out window for table 221, handled like the other pop-outs: created on demand, reused
        /// while open, cleared on Closed, and reloaded on selection changes while table 221 is
        /// selected.
        /// </summary>
        private ItemTradeWindow? _itemTradeWindow;

        // Lấy ViewModel từ DataContext
        private MainViewModel? ViewModel => DataContext as MainViewModel;
        
        // Helper method to convert record ID
        private static int ConvertToRecordId(object? idObj)
        {
            // A missing ID becomes record 0, the same fallback the other dirty-marking paths in
            // this window use.
            if (idObj == null) return 0;

            // An int passes through; a long is cast when it is at most int.MaxValue, so 5L gives 5
            // while 3000000000L throws OverflowException. Any other type, such as a string or
            // double, goes to Convert.ToInt32, which throws for text that is not a number.
            return idObj switch
            {
                int i => i,
                long l when l <= int.MaxValue => (int)l,
                long l => throw new OverflowException($"ID value {l} exceeds int32 range"),
                _ => Convert.ToInt32(idObj)
            };
        }
        
        /// <summary>
        /// Set while a drop swap writes into SelectedRow; while true, ViewModel_PropertyChanged
        /// ignores every notification except HasUnsavedChanges, so the previews are not reloaded
        /// halfway through the swap.
        /// </summary>
        private bool _isProcessingDragDrop = false;
        /// <summary>
        /// True while a jump from a search result to its source record, or a delayed search
        /// navigation scroll, is in progress. The SelectedRow handler reads it to avoid starting a
        /// second navigation and to keep the details pane from scrolling to the top.
        /// </summary>
        private bool _isNavigating = false;
        /// <summary>
        /// Set by CheckLicenseOnStartup when the license check fails; pop-out windows opened
        /// afterwards start disabled and dimmed.
        /// </summary>
        private bool _isTrialExpired = false;
        /// <summary>
        /// Holds the last state passed to UpdateLoginState.
        /// </summary>
        private bool _isLoggedIn = false;

        /// <summary>
        /// All event wiring happens here, once per window; the handlers read SelectedRow and
        /// SelectedTable when each event fires rather than capturing them.
        /// </summary>
        public MainWindow()
        {
            // Must run first: it creates the named controls that the subscriptions below refer to.
            InitializeComponent();

            // The startup sequence runs from Loaded, after the window and its controls exist.
            this.Loaded += MainWindow_Loaded;
            // Cleanup runs on each close attempt; nothing here cancels the close.
            this.Closing += MainWindow_Closing;

            // Subscribe to ViewModel events
            this.DataContextChanged += (s, e) =>
            {
                // If DataContext is set during InitializeComponent, this handler is not attached
                // yet and never sees that change; MainWindow_Loaded covers PropertyChanged and
                // RowPropertyChanged for that case.
                if (ViewModel != null)
                {
                    ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                    // SearchNavigationRequested is subscribed only here, not again in
                    // MainWindow_Loaded.
                    ViewModel.SearchNavigationRequested += ViewModel_SearchNavigationRequested;
                    // Subscribe to row property changes to refresh RecordsListBox display
                    ViewModel.RowPropertyChanged += ViewModel_RowPropertyChanged;
                }
            };

            // Subscribe to NPC Shop Preview Control events
            if (NpcShopPreviewControl != null)
            {
                // The table 24 embedded control shares its focus and quick-edit handlers with the
                // pop-out shop window, so both routes write the same way into SelectedRow; its
                // item drop has its own handler that refreshes the embedded control.
                NpcShopPreviewControl.ColumnFocusRequested += NpcShopPreviewControl_ColumnFocusRequested;
                NpcShopPreviewControl.ItemQuickEditRequested += NpcShopPreviewControl_ItemQuickEditRequested;
                NpcShopPreviewControl.ItemDropped += NpcShopPreviewControl_ItemDropped;
            }

            // Subscribe to Gift Bag Preview Control events
            if (GiftBagPreviewControl != null)
            {
                // The gift bag control (table 105) reuses the shop quick-edit handler, whose
                // in-place branch includes table 105, and then reloads itself.
                GiftBagPreviewControl.ItemQuickEditRequested += GiftBagPreviewControl_ItemQuickEditRequested;
            }

            // Subscribe to Trade Control events
            if (NpcShopTradeControl != null)
            {
                // Table 95 trade control: focus and quick edit go to the shared shop handlers, a
                // dropped trade group is swapped in place and marked dirty, and a slot paste is
                // flushed to the cache.
                NpcShopTradeControl.ColumnFocusRequested += NpcShopTradeControl_ColumnFocusRequested;
                NpcShopTradeControl.ItemQuickEditRequested += NpcShopTradeControl_ItemQuickEditRequested;
                NpcShopTradeControl.TradeGroupDropped += NpcShopTradeControl_TradeGroupDropped;
                NpcShopTradeControl.TradeSlotPasted += NpcShopTradeControl_TradeSlotPasted;
            }
            if (ItemTradeControl != null)
            {
                // Table 221 item trade control, wired the same way as the table 95 control but
                // with its own drop handler and table ID.
                ItemTradeControl.ColumnFocusRequested += ItemTradeControl_ColumnFocusRequested;
                ItemTradeControl.ItemQuickEditRequested += ItemTradeControl_ItemQuickEditRequested;
                ItemTradeControl.ItemTradeGroupDropped += ItemTradeControl_ItemTradeGroupDropped;
                ItemTradeControl.TradeSlotPasted += ItemTradeControl_TradeSlotPasted;
            }

            // Subscribe to Monster Drop Preview Control events
            if (MonsterDropPreviewControl != null)
            {
                // A change applied in the monster drop preview only sets HasUnsavedChanges here.
                MonsterDropPreviewControl.DropTableDataChanged += MonsterDropPreviewControl_DropTableDataChanged;
            }
        }

        /// <summary>
        /// async void: the awaited steps run one after another on the UI thread, so the license
        /// dialogs, the auto-login and the update prompt come in sequence; an exception escaping a
        /// step is not caught in this method.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Ensure event subscription
            if (ViewModel != null)
            {
                // Removing before adding leaves exactly one subscription whether or not
                // DataContextChanged already attached the handler.
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                // Same for RowPropertyChanged, which drives the list refresh after ID or Name
                // edits.
                ViewModel.RowPropertyChanged -= ViewModel_RowPropertyChanged;
                ViewModel.RowPropertyChanged += ViewModel_RowPropertyChanged;
            }

            // Check license first
            await CheckLicenseOnStartup();

            // Update login state first (before auto-login)
            UpdateLoginState(false);

            // Try auto-login with saved credentials
            await TryAutoLoginAsync();

            // Check for updates
            await CheckForUpdatesAsync();
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            CleanupOnClose();
        }

        /// <summary>
        /// Public method to cleanup database connections - can be called from App.OnExit
        /// </summary>
        public void CleanupOnClose()
        {
            // With no view model nothing is cleaned up; the Closing handler and outside callers
            // both go through this one method.
            ViewModel?.CleanupOnExit();
        }

        /// <summary>
        /// Keeps the title's leading "* " marker in step with HasUnsavedChanges while leaving the
        /// rest of the title as other code set it.
        /// </summary>
        private void UpdateWindowTitle()
        {
            string baseTitle = Title;
            // Any number of leading asterisks and the space after them are removed: "** Items"
            // becomes "Items" before the marker is decided again.
            if (baseTitle.StartsWith("*"))
            {
                baseTitle = baseTitle.TrimStart('*').TrimStart();
            }

            // Compared with true so a null view model counts as saved and the title stays
            // unmarked.
            if (ViewModel?.HasUnsavedChanges == true)
            {
                Title = "* " + baseTitle;
            }
            else
            {
                Title = baseTitle;
            }
        }

        /// <summary>
        /// Startup license gate. It shuts the application down when no hardware ID can be read or
        /// the check throws; an invalid result locks the View menu and the embedded previews but
        /// keeps the app running; a valid trial on a clock that TimeGuardService flags as rolled
        /// back locks the Tools and View menus.
        /// </summary>
        private async Task CheckLicenseOnStartup()
        {
            try
            {
                // The time guard is taken before the license call; its IsTimeTampered flag is read
                // only in the valid-license branch below.
                var timeGuard = Services.TimeGuardService.Instance;
                var hwid = Services.HardwareHelper.GetHardwareId();
                // A null or empty hardware ID ends the application before any license call is
                // made.
                if (string.IsNullOrEmpty(hwid))
                {
                    MessageBox.Show("Không thể lấy Hardware ID của máy tính.", "License Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                    // Shutdown does not stop this method, so the return keeps the license check
                    // from running with an empty ID.
                    return;
                }

                // The tuple is (valid, text to show, remaining trial days); the message text is
                // shown as-is in the dialogs below.
                var (isValid, message, trialDaysLeft) = await Services.LicenseManager.Instance.CheckLicenseAsync(hwid);

                // Update title with username
                var userName = Services.LicenseManager.Instance.GetCurrentUserName();
                // When the name is empty the title keeps its current text.
                if (!string.IsNullOrEmpty(userName))
                {
                    Title = $"JD Elements Editor - {userName}";
                }

                // Reapplies the unsaved-changes marker to the title just set.
                UpdateWindowTitle();

                // Expired or invalid: the flag makes later pop-out windows view-only and the View
                // menu and five embedded previews are disabled, but the method returns normally
                // and the app stays open.
                if (!isValid)
                {
                    // Trial expired - LOCK ALL FEATURES
                    _isTrialExpired = true;

                    // Disable View menu completely
                    ViewMenu.IsEnabled = false;
                    ViewMenu.ToolTip = "Menu bị khóa do hết thời gian dùng thử";

                    // Also disable preview interaction
                    DisablePreviewInteraction();

                    // The dialog offers to copy the hardware ID; Yes puts it on the clipboard.
                    var result = MessageBox.Show(
                        message + $"\n\nHWID của bạn: {hwid}\n\n" +
                        "Menu View đã bị khóa do hết thời gian dùng thử.\n" +
                        "Preview chỉ xem, không thể chỉnh sửa.\n" +
                        "Menu Tools vẫn hoạt động bình thường.\n\n" +
                        "Vui lòng liên hệ để kích hoạt license chính thức.\n\n" +
                        "Bạn có muốn copy HWID không?",
                        "Hết hạn dùng thử",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        Clipboard.SetText(hwid);
                        MessageBox.Show("Đã copy HWID vào clipboard!", "Copy Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    Debug.WriteLine("[License] View menu locked - trial expired");
                }
                else
                {
                    // ✅ VALID license/trial found
                    // Check if this is trial user (userName == "Trial User" or trialDaysLeft > 0)
                    bool isTrialUser = userName == "Trial User" || trialDaysLeft > 0;

                    // A user counts as trial when the name is the literal "Trial User" or trial
                    // days remain, and only such a user is locked for a rolled-back clock.
                    // Otherwise, with zero or fewer trial days, the guard is reset: a licensed
                    // user with 0 days and a flagged clock passes through that reset, while "Trial
                    // User" with 0 days and a flagged clock is locked instead.
                    if (isTrialUser && timeGuard.IsTimeTampered)
                    {
                        // ⚠️ Trial user with time tampering detected - LOCK ALL FEATURES
                        MainToolsMenu.IsEnabled = false;
                        ViewMenu.IsEnabled = false;
                        MainToolsMenu.ToolTip = "Menu bị khóa do phát hiện gian lận thời gian";
                        ViewMenu.ToolTip = "Menu bị khóa do phát hiện gian lận thời gian";

                        MessageBox.Show(
                            "Phát hiện thời gian hệ thống bị lùi về quá khứ!\n\n" +
                            "Các tính năng Tools và View đã bị khóa để bảo vệ tính năng dùng thử.\n\n" +
                            "Vui lòng đồng bộ lại thời gian hệ thống hoặc liên hệ để kích hoạt license chính thức.",
                            "Cảnh báo bảo mật",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        Debug.WriteLine("[License] Tools and View menu locked - time tampering detected");
                    }
                    else if (trialDaysLeft <= 0)
                    {
                        // Clean state - reset TimeGuard for official users
                        timeGuard.ResetTimeGuard();
                    }

                    // Normal flow - show trial info if applicable
                    if (trialDaysLeft > 0)
                    {
                        // Reached for any remaining trial days; the text is extended only when the
                        // clock was flagged, which for a trial user is exactly the case that also
                        // locked the menus above.
                        string warningMessage = timeGuard.IsTimeTampered
                            ? $"{message}\n\nHWID: {hwid}\n\n⚠️ Các tính năng Tools và View đã bị khóa do phát hiện gian lận thời gian."
                            : $"{message}\n\nHWID: {hwid}";

                        MessageBox.Show(warningMessage, "Đang dùng thử", MessageBoxButton.OK,
                            timeGuard.IsTimeTampered ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    }
                    else
                    {
                        // Official license - menu enabled (already default, no need to set)
                        // Just log for info
                        Debug.WriteLine($"✓ {message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the hardware ID, license or guard calls, including one thrown
                // after menus were already changed, ends in an error box and shutdown.
                MessageBox.Show($"Lỗi kiểm tra license:\n{ex.Message}", "License Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Update check run last at startup. Failures, whether reported in ErrorMessage or thrown,
        /// go only to debug output, so the user sees nothing unless an update is offered.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var result = await Services.UpdateChecker.CheckForUpdatesAsync();

                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    // Silently fail - don't bother users if update check fails
                    Debug.WriteLine($"Update check failed: {result.ErrorMessage}");
                    return;
                }

                // An update is offered only when the checker reports one and supplied its version
                // details; the release date is shown as day/month/year.
                if (result.UpdateAvailable && result.LatestVersion != null)
                {
                    string updateMessage = $"Phiên bản mới đã có sẵn!\n\n" +
                                         $"Phiên bản hiện tại: {result.CurrentVersion}\n" +
                                         $"Phiên bản mới: {result.LatestVersion.Version}\n" +
                                         $"Ngày phát hành: {result.LatestVersion.ReleaseDate:dd/MM/yyyy}\n\n" +
                                         $"Thay đổi:\n{result.LatestVersion.ChangeLog}\n\n" +
                                         $"Ứng dụng sẽ tự động tải về và cài đặt phiên bản mới.\n" +
                                         $"Bạn có muốn cập nhật ngay không?";

                    var dialogResult = MessageBox.Show(updateMessage, "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information);

                    // Only an explicit Yes starts the download; No leaves the current version
                    // running.
                    if (dialogResult == MessageBoxResult.Yes)
                    {
                        // Download and install update automatically
                        await DownloadAndInstallUpdateAsync(result.LatestVersion.DownloadUrl, result.LatestVersion.Version);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Update check exception: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Shows a small non-modal progress window owned by this one, awaits the checker's
        /// download, and on success writes the new version string into the application base
        /// directory before shutting the application down. Exceptions from the download are not
        /// caught here and reach the catch in CheckForUpdatesAsync.
        /// </summary>
        private async Task DownloadAndInstallUpdateAsync(string downloadUrl, string newVersion)
        {
            // Create progress window
            var progressWindow = new Window
            {
                Title = "Downloading Update",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow
            };

            var stackPanel = new StackPanel { Margin = new Thickness(20) };

            var statusText = new TextBlock
            {
                Text = "Đang tải về phiên bản mới...",
                Margin = new Thickness(0, 0, 0, 10),
                FontSize = 12
            };

            var progressBar = new ProgressBar
            {
                Height = 25,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            var percentText = new TextBlock
            {
                Text = "0%",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0),
                FontWeight = FontWeights.Bold
            };

            stackPanel.Children.Add(statusText);
            stackPanel.Children.Add(progressBar);
            stackPanel.Children.Add(percentText);
            progressWindow.Content = stackPanel;

            // Show rather than ShowDialog, so the method goes on to start the download while the
            // window is visible.
            progressWindow.Show();

            // Progress reporting
            var progress = new Progress<int>(percent =>
            {
                Dispatcher.Invoke(() =>
                {
                    progressBar.Value = percent;
                    percentText.Text = $"{percent}%";

                    // The status line changes only on an exact report of 100; a download whose
                    // last report is 99 keeps the first text.
                    if (percent == 100)
                    {
                        statusText.Text = "Tải về hoàn tất! Đang chuẩn bị cài đặt...";
                    }
                });
            });

            // Download and install
            var success = await Services.UpdateChecker.DownloadAndInstallUpdateAsync(
                downloadUrl,
                progress
            );

            if (success)
            {
                // Write new version to temp file
                var versionFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt.tmp");
                // The temporary file holds only the new version text and is written before
                // Shutdown, so it exists when the process exits.
                System.IO.File.WriteAllText(versionFilePath, newVersion);

                // The progress window is not closed here; Shutdown closes it along with the other
                // windows.
                Application.Current.Shutdown();
            }
            else
            {
                // Download failed - close progress window and show error
                Dispatcher.Invoke(() =>
                {
                    // Failure path: the progress window is closed before the error box appears,
                    // and the app keeps running on the old version.
                    progressWindow.Close();
                    MessageBox.Show(
                        "Không thể tải về bản cập nhật.\n" +
                        "Vui lòng thử lại sau hoặc tải về thủ công.",
                        "Update Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                });
            }
        }
        
        /// <summary>
        /// Central reaction to view-model changes. HasUnsavedChanges always updates the title, even
        /// during a drop swap; SelectedRow either starts a jump out of search results or refreshes
        /// the details pane and every preview; SelectedTable switches which preview is visible; a
        /// new SelectedRowProperties collection gets the value-change handler attached.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update window title when HasUnsavedChanges changes
            if (e.PropertyName == "HasUnsavedChanges")
            {
                UpdateWindowTitle();
            }

            // Skip all notifications during drag-drop processing to prevent UI rebinding
            if (_isProcessingDragDrop) return;
            
            // When a search is active and the picked row carries _SourceTable, the pick is a
            // search hit: the flag is raised and NavigateToOriginalRecord clears the search and
            // selects the real row. That later selection comes back through this handler with the
            // search cleared and _isNavigating true, so it takes the else branch and refreshes the
            // previews.
            if (e.PropertyName == "SelectedRow")
            {
                // Auto navigate when drilling down in search results
                if (!_isNavigating && ViewModel != null && !string.IsNullOrWhiteSpace(ViewModel.SearchText) &&
                    ViewModel.SelectedRow != null && ViewModel.SelectedRow.TryGetValue("_SourceTable", out var sourceObj) && sourceObj is ElementTable)
                {
                    _isNavigating = true;
                    // Perform instant navigate (which restores normal view)
                    NavigateToOriginalRecord();
                }
                else
                {
                    // A fresh pick scrolls the details pane to the top; during navigation the pane
                    // is left where it is.
                    if (!_isNavigating)
                    {
                        RecordDetailsScrollViewer.ScrollToTop();
                    }
                    TriggerRecordSelectionAnimation();

                    // Each Update method checks the selected table's ID itself, so only the
                    // previews for the current table, and any matching open pop-out windows,
                    // actually reload.
                    UpdateNpcShopPreviewWindow(); // Update open shop preview window
                    UpdateNpcShopPreviewControl(); // Update embedded shop preview
                    UpdateNpcShopTradeControl(); // Update NPC trade shop preview
                    UpdateItemTradeControl(); // Update item trade preview
                    UpdateDropTablePreview(); // Update drop table preview
                    UpdateMonsterDropPreview(); // Update monster drop preview
                    UpdateAddonPreview(); // Update addon preview
                    UpdatePStonePreview(); // Update perm stone preview
                    UpdateGiftBagPreviewControl(); // Update embedded gift bag preview

                    // Refresh drop rate column for Table 19/45 when SelectedRow directly changes
                    // (e.g., navigation back to cache, file load, record selection)
                    if (ViewModel?.SelectedTable?.Id == 19 || ViewModel?.SelectedTable?.Id == 45)
                    {
                        // For tables 19 and 45 the drop table control's display is redrawn after
                        // UpdateDropTablePreview above reloaded its data.
                        if (DropTablePreviewControl != null)
                        {
                            System.Diagnostics.Debug.WriteLine($"[MainWindow] SelectedRow property changed for Table {ViewModel.SelectedTable.Id} → Refreshing DropControl display");
                            DropTablePreviewControl.RefreshDisplay();
                        }
                    }
                }
            }
            else if (e.PropertyName == "SelectedTable")
            {
                // A table switch animates the tables panel, shows the preview control for the new
                // table and hides the others, and reloads the monster drop preview when the new
                // table is 21.
                TriggerTableSelectionAnimation();
                UpdatePreviewVisibility();
                UpdateMonsterDropPreview(); // Update when table changes
            }
            else if (e.PropertyName == "SelectedRowProperties")
            {
                // The view model supplied a new property collection; the value-change handler is
                // attached to each item in it.
                SubscribeToPropertyChanges();
            }
        }

        /// <summary>
        /// Focus entry for value boxes in the details pane: the current text is saved in Tag, which
        /// the Escape handler restores, and the whole text is selected.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Store original value to restore if Escape or invalid, etc.
                textBox.Tag = textBox.Text;
                
                // Select all text in the TextBox after the layout updates
                textBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Input priority so the selection is made after the mouse click that
                    // gave focus has been processed; run directly, the click would place the caret
                    // and clear the selection.
                    textBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
                
                // Focusing a box also pulses the selected table and record, showing which record
                // is being edited.
                TriggerCurrentSelectionReminder();
            }
        }
        
        /// <summary>
        /// Per-keystroke filter for numeric fields of the selected table; setting e.Handled drops
        /// the typed text. Pasted text does not pass through this event, so TextBox_LostFocus still
        /// parses whatever ends up in the box.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Kiểm tra nếu TextBox dùng để edit EditableProperty
            if (sender is TextBox textBox && textBox.DataContext is EditableProperty prop)
            {
                // Tìm field type
                var field = ViewModel?.SelectedTable?.Fields.FirstOrDefault(f => f.Name == prop.Key);
                // Fields not found in the selected table are not filtered at all.
                if (field == null) return;
                
                // Lower-cased so "Int32" and "int32" in the table definition behave the same.
                string dataType = field.DataType.ToLower();
                // e.Text is the text the keystroke would insert, normally one character.
                string input = e.Text;
                
                // Character filtering based on data type
                if (dataType == "int32" || dataType == "int64")
                {
                    // Only allow digits and minus sign
                    if (input == "-")
                    {
                        // Allow minus only at the beginning and only once
                        e.Handled = textBox.Text.Contains("-") || textBox.SelectionStart != 0;
                    }
                    else if (!Regex.IsMatch(input, "^[0-9]+$"))
                    {
                        // Anything other than digits is dropped. The minus sign is allowed only at
                        // caret position 0 while none is present: in "12" with the caret at 0 it
                        // is accepted, in "-12" it is not.
                        e.Handled = true;
                    }
                }
                else if (dataType == "float" || dataType == "double")
                {
                    // Allow digits, minus sign, decimal point (. or ,)
                    if (input == "-")
                    {
                        // Allow minus only at the beginning and only once
                        e.Handled = textBox.Text.Contains("-") || textBox.SelectionStart != 0;
                    }
                    else if (input == "." || input == ",")
                    {
                        // Allow decimal point only once
                        e.Handled = textBox.Text.Contains(".") || textBox.Text.Contains(",");
                    }
                    else if (!Regex.IsMatch(input, "^[0-9]+$"))
                    {
                        // Float and double accept one decimal separator, either "." or ",", so
                        // "1.5" rejects a following ","; other non-digit text is dropped here.
                        e.Handled = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Escape restores the text saved on focus, writes it back to the property with the field's
        /// type and moves focus on; Enter only moves focus, which commits through the normal
        /// LostFocus path.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && sender is TextBox textBox)
            {
                // 檢查在我們的 RecordDetails 裡是否還有保存原始值
                var originalValue = textBox.Tag as string;
                // Tag holds a string only after TextBox_GotFocus ran; otherwise the text is left
                // as it is, but Escape is still consumed.
                if (originalValue != null)
                {
                    // 回復到編輯前的值
                    textBox.Text = originalValue;
                    
                    // 然後手動觸發 LostFocus 所需的驗證與儲存邏輯
                    if (textBox.DataContext is EditableProperty prop)
                {
                    // Without a matching field the text is restored but the property value is not
                    // touched here; LostFocus then returns early for the same reason.
                    var field = ViewModel?.SelectedTable?.Fields.FirstOrDefault(f => f.Name == prop.Key);
                    if (field != null)
                    {
                        string dataType = field.DataType.ToLower();
                        try
                        {
                            // Data type names are compared exactly, so a type such as "int16"
                            // falls through to the string branch.
                            if (dataType == "int32")
                            {
                                // Escape puts back the text saved on focus and writes it to the
                                // value with the field's type. Unparseable text becomes 0.
                                prop.Value = int.TryParse(originalValue, out int val) ? val : 0;
                            }
                            else if (dataType == "int64")
                            {
                                // As for int32, unparseable text becomes the zero of the type, 0L
                                // here.
                                prop.Value = long.TryParse(originalValue, out long val) ? val : 0L;
                            }
                            else if (dataType == "float")
                            {
                                // float.TryParse uses the current culture, so whether "1,5" parses
                                // depends on its decimal separator.
                                prop.Value = float.TryParse(originalValue, out float val) ? val : 0f;
                            }
                            else if (dataType == "double")
                            {
                                prop.Value = double.TryParse(originalValue, out double val) ? val : 0.0;
                            }
                            else
                            {
                                // Strings and any other data type get the saved text unchanged.
                                prop.Value = originalValue;
                            }
                        }
                        catch { prop.Value = originalValue; }
                    }
                }
                    // 最後再轉移 Focus 到其他地方，這時候 LostFocus 會讀取回去最新存好的數值
                    textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                
                // Escape is always consumed here
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && sender is TextBox tBox)
            {
                // Enter: commit and move focus to the next field
                tBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                // Marking Enter handled stops the key from reaching anything else once focus has
                // moved, such as the next control or a default button.
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Commit point for value boxes in the details pane, also called directly by
        /// CommitFocusedValueBox. It trims the text, converts it to the field's data type,
        /// normalises what the box shows, enforces the wstring length limit, and for ID or Name
        /// edits in item tables refreshes the item cache.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is EditableProperty prop)
            {
                // Validate and convert value based on field type
                var field = ViewModel?.SelectedTable?.Fields.FirstOrDefault(f => f.Name == prop.Key);
                // Unknown fields keep whatever the binding already wrote.
                if (field == null) return;
                
                // Leading and trailing spaces are dropped before parsing, so " 12 " stores 12.
                string text = textBox.Text?.Trim() ?? string.Empty;
                string dataType = field.DataType.ToLower();
                
                try
                {
                    // Empty or unparseable integer text stores 0 and shows "0"; an int32 field
                    // given "3000000000" fails int.TryParse and becomes 0 too, while an int64
                    // field keeps it.
                    if (dataType == "int32" || dataType == "int64")
                    {
                        // Validate integer
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            prop.Value = 0;
                            textBox.Text = "0";
                        }
                        else if (dataType == "int64" && long.TryParse(text, out long longValue))
                        {
                            prop.Value = longValue;
                        }
                        else if (int.TryParse(text, out int intValue))
                        {
                            // Reached for int32, or for int64 text that long.TryParse rejected,
                            // which int.TryParse rejects as well.
                            prop.Value = intValue;
                        }
                        else
                        {
                            // Invalid input - revert to 0
                            prop.Value = 0;
                            textBox.Text = "0";
                        }
                    }
                    else if (dataType == "float")
                    {
                        // Validate float
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            prop.Value = 0.0f;
                            textBox.Text = "0.000000";
                        }
                        else if (float.TryParse(text, out float floatValue))
                        {
                            prop.Value = floatValue;
                            // The box is rewritten with six decimals, so "1.5" shows as 1.500000,
                            // using the current culture's separator.
                            textBox.Text = floatValue.ToString("0.000000");
                        }
                        else
                        {
                            // Unparseable float text stores 0 and shows the zero in the
                            // six-decimal form.
                            prop.Value = 0.0f;
                            textBox.Text = "0.000000";
                        }
                    }
                    else if (dataType == "double")
                    {
                        // Validate double
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            prop.Value = 0.0;
                            textBox.Text = "0.000000";
                        }
                        else if (double.TryParse(text, out double doubleValue))
                        {
                            prop.Value = doubleValue;
                            // Double follows the same rules as float: six decimals shown, zero for
                            // empty or unparseable text.
                            textBox.Text = doubleValue.ToString("0.000000");
                        }
                        else
                        {
                            prop.Value = 0.0;
                            textBox.Text = "0.000000";
                        }
                    }
                    else if (dataType.StartsWith("wstring:") || dataType.StartsWith("string"))
                    {
                        // For strings, validate wstring max length if available
                        // wstring:50 means max 50 characters
                        if (dataType.StartsWith("wstring:"))
                        {
                            // A type "wstring:50" splits into "wstring" and "50"; a limit that is
                            // missing or not a number, such as "wstring:x", skips the length check
                            // and stores the text as typed.
                            var parts = dataType.Split(':');
                            if (parts.Length == 2 && int.TryParse(parts[1], out int maxLength))
                            {
                                // Example: 60 characters in a wstring:50 field keeps the first 50,
                                // stores and shows them, then warns with both versions.
                                if (text.Length > maxLength)
                                {
                                    string originalText = text;
                                    text = text.Substring(0, maxLength);
                                    prop.Value = text;
                                    textBox.Text = text;
                                    MessageBox.Show(
                                        $"Text was truncated from {originalText.Length} to {maxLength} characters.\n\n" +
                                        $"Field: {prop.Key}\n" +
                                        $"Max length: {maxLength} characters\n\n" +
                                        $"Original text: {originalText}\n" +
                                        $"Truncated text: {text}",
                                        "Character Limit Exceeded",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning
                                    );
                                    System.Diagnostics.Debug.WriteLine($"[Validation] String truncated: '{originalText}' -> '{text}' (max: {maxLength})");
                                    // The early return after truncation skips the ID/Name
                                    // item-cache update below.
                                    return;
                                }
                            }
                        }
                        // Plain "string" types and wstring text within its limit are stored as the
                        // trimmed text.
                        prop.Value = text;
                    }
                    
                    // Update cache for ID or Name changes
                    if ((prop.Key.Equals("ID", StringComparison.OrdinalIgnoreCase) || 
                         prop.Key.Equals("Name", StringComparison.OrdinalIgnoreCase)) &&
                        ViewModel?.SelectedTable != null && ViewModel?.SelectedRow != null)
                    {
                        var table = ViewModel.SelectedTable;
                        var record = ViewModel.SelectedRow;
                        
                        // Only tables the item cache manager recognises as item tables are written
                        // to it; other tables leave that cache alone.
                        if (ViewModel.ItemCacheManager.IsItemTable(table))
                        {
                            ViewModel.ItemCacheManager.UpdateItem(table, record, ViewModel.DataPath);
                            Debug.WriteLine($"✓ Updated cache for {prop.Key}: {prop.Value}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A conversion or cache error is only logged; any value already assigned
                    // before the throw stays.
                    Debug.WriteLine($"[Validation] Error: {ex.Message}");
                    // Keep original value on error
                }
            }
        }

        /// <summary>
        /// The first click on an unfocused box only focuses it and swallows the click, so the caret
        /// is not placed and the select-all from TextBox_GotFocus survives; later clicks pass
        /// through for normal caret placement and selection.
        /// </summary>
        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Only focus if not already focused (allow text selection after focus)
                if (!textBox.IsKeyboardFocusWithin)
                {
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        private void SubscribeToPropertyChanges()
        {
            if (ViewModel == null) return;
            // All the record's properties, the ones LoadMoreProperties shows later included; the
            // handler is removed first so each change reaches it once.
            foreach (var prop in ViewModel.SelectedRowProperties)
            {
                prop.PropertyValueChanged -= EditableProperty_PropertyValueChanged;
                prop.PropertyValueChanged += EditableProperty_PropertyValueChanged;
            }
        }

        /// <summary>
        /// Commits the value box being typed in, as leaving it does (its binding, then
        /// TextBox_LostFocus), so Save, Save As and Ctrl+S write what is in the box. The File menu
        /// and Ctrl+S run it first; the box keeps the focus.
        /// </summary>
        private void CommitFocusedValueBox()
        {
            if (FocusManager.GetFocusedElement(this) is TextBox box && box.DataContext is EditableProperty)
            {
                // Only a binding with text not yet pushed to the property is updated; a clean
                // binding is left alone.
                if (box.GetBindingExpression(TextBox.TextProperty) is { IsDirty: true } binding)
                    binding.UpdateSource();
                // The LostFocus logic is called with a fresh RoutedEventArgs so parsing,
                // normalising and truncation happen while the box keeps focus; a too-long wstring
                // shows its warning from here too.
                TextBox_LostFocus(box, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Committing on menu open happens before Save or Save As can be picked.
        /// </summary>
        private void FileMenu_SubmenuOpened(object sender, RoutedEventArgs e) => CommitFocusedValueBox();

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl alone counts, so Ctrl+Shift+S does not commit. The key is not marked
            // handled and travels on to later handlers.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
                CommitFocusedValueBox();
        }

        /// <summary>
        /// Convert value to match field type (int32, int64, float, double, string)
        /// </summary>
        private object? ConvertValueToFieldType(object? value, ElementField? field)
        {
            // A null value or unknown field is returned as is, so a cleared value stays null in
            // the other selected rows.
            if (value == null || field == null)
                return value;

            try
            {
                var dataType = field.DataType.ToLower();

                // Examples: "7" for int32 gives 7, an int 7 for int64 gives 7L, a double 0.5 for
                // float gives 0.5f; any other data type, such as wstring, keeps the value
                // unchanged.
                return dataType switch
                {
                    "int32" => Convert.ToInt32(value),
                    "int64" => value is int i ? (long)i : Convert.ToInt64(value),
                    "float" => Convert.ToSingle(value),
                    "double" => Convert.ToDouble(value),
                    _ => value
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error converting value for field {field.Name}: {ex.Message}");
                // On a failed conversion the original object is returned, so "abc" for an int32
                // field is stored as that string.
                return value;
            }
        }

        /// <summary>
        /// Handle value changes of properties in the detail view
        /// </summary>
        private void EditableProperty_PropertyValueChanged(string propertyName)
        {
            // Runs for each value change in the details pane. It marks the selected record dirty
            // and writes it to both caches, copies the change to the other selected rows,
            // refreshes list labels after ID or Name edits, relocks drop-rate fields for tables 19
            // and 45, and finally re-announces SelectedRow. The value is read back from
            // SelectedRow, so a name the row does not hold ends the handler early.
            if (ViewModel?.SelectedRow == null || ViewModel.SelectedTable == null)
                return;

            // Get the new value
            if (!ViewModel.SelectedRow.TryGetValue(propertyName, out var newValue))
                return;
            
            // Get table ID and record ID
            int tableId = ViewModel.SelectedTable.Id;
            // A row without an ID is handled as record 0; an ID that Convert.ToInt32 cannot take
            // throws out of this handler.
            int recordId = ViewModel.SelectedRow.TryGetValue("ID", out var idVal) ? Convert.ToInt32(idVal) : 0;

            Debug.WriteLine($"[ValueAdjustment] Property {propertyName} changed to {newValue} for Table {tableId} Record {recordId}");
            
            // Mark record as dirty
            ViewModel.VersionCacheManager.MarkRecordDirty(tableId, recordId);
            // Update cache immediately so dirty view shows current data
            ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
            // Also update ItemCacheManager
            ViewModel.ItemCacheManager.UpdateItem(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
            // Dirty mark, version cache, item cache, in that order, so the dirty view and item
            // lookups both see the value just typed.
            Debug.WriteLine($"[ValueAdjustment] Updated cache for Table {tableId} Record {recordId}");
            
            // Multi-select editing - Apply change to other selected records
            if (ViewModel.SelectedRows.Count > 1)
            {
                // Multi-edit applies the same new value to every other selected row of the table.
                Debug.WriteLine($"[Multi-Edit] Applying {propertyName} = {newValue} to {ViewModel.SelectedRows.Count} records");
                // The field definition is looked up once and used to convert the value for each
                // other row.
                var field = ViewModel.SelectedTable?.Fields.FirstOrDefault(f => f.Name == propertyName);
                
                foreach (var row in ViewModel.SelectedRows)
                {
                    // The primary row is skipped by reference; it already holds the value.
                    if (row == ViewModel.SelectedRow)
                        continue; // Skip the primary record (already updated)
                        
                    // A list-only row is completed first, as a dialog's change does, so it holds
                    // the field.
                    if (ViewModel.SelectedTable != null && ViewModel.VersionCacheManager.CompleteListOnlyRow(ViewModel.SelectedTable, row, ViewModel.DataPath) is { } fullRow)
                        foreach (var kvp in fullRow) row[kvp.Key] = kvp.Value;
                    // Rows lacking the column, even after completion, are skipped rather than
                    // given a new key.
                    if (row.ContainsKey(propertyName))
                    {
                        // Conversion keeps the stored type in line with the field, e.g. an int
                        // from the primary row becomes a long for an int64 field.
                        var convertedValue = ConvertValueToFieldType(newValue, field);
                        row[propertyName] = convertedValue;
                        Debug.WriteLine($"[Multi-Edit] Updated row ID={row.GetValueOrDefault("ID")} field {propertyName}");
                        
                        // Mark each record as dirty (all in the same table) so the save writes it to
                        // elements.data. A row without an ID is marked dirty under record ID 0.
                        int multiRecordId = row.TryGetValue("ID", out var rowId) ? Convert.ToInt32(rowId) : 0;
                        ViewModel.VersionCacheManager.MarkRecordDirty(tableId, multiRecordId);
                        
                        // Update both caches immediately
                        if (ViewModel.SelectedTable != null)
                        {
                            // Both caches are updated per row, so each edited row is saved and
                            // shown with its new value.
                            ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, row, ViewModel.DataPath);
                            ViewModel.ItemCacheManager.UpdateItem(ViewModel.SelectedTable, row, ViewModel.DataPath);
                        }
                    }
                }
            }
            
            if (propertyName.Equals("ID", StringComparison.OrdinalIgnoreCase) ||
                propertyName.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                Debug.WriteLine($"Property changed: {propertyName}");
                
                // After an ID or Name change, each affected row is refreshed so the list shows the
                // new label. Each refresh replaces that row's dictionary; the selected row's
                // refresh re-points SelectedRow at its copy.
                if (ViewModel.SelectedRows.Count > 1)
                {
                    // Iterates a snapshot, so changes RefreshRecordInList makes to the collections
                    // holding these rows cannot disturb the loop.
                    foreach (var row in ViewModel.SelectedRows.ToList())
                    {
                        RefreshRecordInList(row);
                    }
                }
                else
                {
                    // Single-row edit: only the selected row is refreshed, which also rebuilds the
                    // details pane from its copy.
                    RefreshRecordInList(ViewModel.SelectedRow);
                }
            }
            
            // Drop rate validation for Table 19 (monster) and 45 (Hero)
            if (tableId == 19 || tableId == 45)
            {
                // Names are matched by substring: "Item_Drop_Chance_3" and
                // "Materials_2_Probability" are rate fields, "Item_ID_5" and "Materials_4_ID" are
                // item ID fields. A changed item ID matters because only slots with an ID above 0
                // count toward the total.
                bool isDropRateField = propertyName.Contains("Drop_Chance") || propertyName.Contains("Probability");
                bool isItemIdField = propertyName.Contains("Item_ID") || (propertyName.Contains("Materials_") && propertyName.Contains("_ID"));
                
                if (isDropRateField || isItemIdField)
                {
                    Debug.WriteLine($"[MainWindow] Drop rate or Item ID changed, updating lock state...");
                    // Recomputes the rate total and sets the rate fields read-only exactly when it
                    // is 100%.
                    UpdateDropRateFieldsLockState();
                }
            }
            
            // Notify that the selected row changed (even if the reference hasn't changed)
            ViewModel.NotifySelectedRowChanged(); 
        }
        
        /// <summary>
        /// Clicking empty space in the details area (the GroupBox, its ScrollViewer or content
        /// presenter, not a control inside) drops keyboard focus, which runs the focused value
        /// box's LostFocus commit, and pulses the current selection.
        /// </summary>
        private void RecordDetailsGroupBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (source is GroupBox || source is System.Windows.Controls.ScrollViewer || source is ScrollContentPresenter)
            {
                System.Windows.Input.Keyboard.ClearFocus();
                TriggerCurrentSelectionReminder();
            }
        }

        /// <summary>
        /// Handle TradeBehavior control value changes
        /// </summary>
        private void TradeBehaviorControl_ValueChanged(object sender, int newValue)
        {
            // Get the EditableProperty from the sender's DataContext
            if (sender is System.Windows.FrameworkElement element &&
                element.Parent is System.Windows.Controls.Grid grid &&
                grid.DataContext is EditableProperty prop)
            {
                // Update the property value
                prop.Value = newValue;
                
                // Update ViewModel
                Debug.WriteLine($"[TradeBehavior] Updated {prop.Key} to {newValue}");
                
                // After the primary property is set, the same value, converted to the field's
                // type, is copied into each other selected row that has the column; the primary
                // row is skipped by reference.
                if (ViewModel != null && ViewModel.SelectedRows.Count > 1)
                {
                    Debug.WriteLine($"[TradeBehavior Multi-Edit] Applying to {ViewModel.SelectedRows.Count} records");
                    var field = ViewModel.SelectedTable?.Fields.FirstOrDefault(f => f.Name == prop.Key);
                    foreach (var row in ViewModel.SelectedRows)
                    {
                        if (row == ViewModel.SelectedRow) continue;
                        if (row.ContainsKey(prop.Key))
                        {
                            var convertedValue = ConvertValueToFieldType(newValue, field);
                            row[prop.Key] = convertedValue;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads more properties into the details pane as the user scrolls near the bottom.
        /// </summary>
        private void RecordDetailsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (ViewModel == null) return;
            
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null) return;
            
            // Ignore horizontal scroll changes
            if (e.VerticalChange == 0) return;
            
            // Prevent division by 0
            if (scrollViewer.ExtentHeight <= 0) return;
            
            // Calculate scroll percentage reaching the view bottom
            var scrollPercentage = (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight) / scrollViewer.ExtentHeight;
            
            // Example: offset 400, viewport 200 and extent 700 give (400+200)/700, about 0.857,
            // above 0.8, so more properties are requested; at offset 300 the ratio is about 0.714
            // and nothing happens.
            Debug.WriteLine($"Scroll: {scrollPercentage:P0} (Offset={scrollViewer.VerticalOffset:F0}, Viewport={scrollViewer.ViewportHeight:F0}, Extent={scrollViewer.ExtentHeight:F0})");
            
            // Trigger load more when scrolling past 80% view height
            if (scrollPercentage > 0.8)
            {
                Debug.WriteLine("🔽 Scroll threshold reached, loading more...");
                // Runs on every vertical scroll change while past the threshold, so several
                // requests can arrive during one scroll gesture.
                ViewModel.LoadMoreProperties();
            }
        }
        /// <summary>
        /// Replaces a row with a copy so the records list redraws its label, and for the selected
        /// row also re-points SelectedRow and rebuilds the details pane.
        /// </summary>
        private void RefreshRecordInList(Dictionary<string, object?> row)
        {
            if (row == null || ViewModel?.CurrentRows == null) return;
                
            Debug.WriteLine($"RefreshRecordInList called for row: ID={row.GetValueOrDefault("ID")}");
            
            // Dictionaries compare by reference here, so a row not held in CurrentRows, such as
            // one from another table, gives -1 and nothing is refreshed.
            var rowIndex = ViewModel.CurrentRows.IndexOf(row);
            Debug.WriteLine($"Row index: {rowIndex}, CurrentRows count: {ViewModel.CurrentRows.Count}");
            
            if (rowIndex >= 0)
            {
                // Create new dictionary to ensure binding updates
                var updatedRow = new Dictionary<string, object?>(row);
                // The row is copied into a new dictionary and put back at the same index. The
                // replace notification makes the list redraw the entry, which a change inside the
                // same dictionary would not do. From here on, the table's rows, the view model's
                // rows, CurrentRows and SelectedRow refer to the copy, not the old instance.
                bool wasSelected = ReferenceEquals(ViewModel.SelectedRow, row);
                ViewModel.ReplaceRow(row, updatedRow);
                Debug.WriteLine($"Row refreshed at index {rowIndex}");

                // Update SelectedRow as well, only for the selected row: the other rows of a
                // multi-select refresh leave the selection where it is
                if (!wasSelected) return;
                ViewModel.SelectedRow = updatedRow;
                
                // Regenerate SelectedRowProperties to reflect the new values
                if (ViewModel.SelectedTable != null)
                {
                    // The properties are rebuilt with the copy as their backing row, so later
                    // edits in the pane go to the dictionary the list now holds.
                    UpdateSelectedRowProperties(updatedRow);
                }
            }
        }
        /// <summary>
        /// Update SelectedRowProperties based on current row
        /// </summary>
        private async void UpdateSelectedRowProperties(Dictionary<string, object?> row)
        {
            // Rebuilds the details pane from a given row: one EditableProperty per table field, in
            // field order, built on a worker thread and then put into the existing collection on
            // the UI thread.
            if (ViewModel?.SelectedTable?.Fields == null) return;
            
            // Always build SelectedRowProperties from the row passed in,
            // which comes from CurrentRows and holds the current edited values.
            
            var properties = await Task.Run(() =>
            {
                var props = new List<EditableProperty>();
                
                // Fields missing from the row still get a property, with a null value.
                foreach (var field in ViewModel.SelectedTable.Fields)
                {
                    // Look up value from the SPECIFIC row variable that was passed in
                    var value = row.GetValueOrDefault(field.Name);
                    var prop = new EditableProperty(field.Name, value, row);
                    props.Add(prop);
                }
                
                return props;
            });

            // After the await the code is back on the UI thread, which the ObservableCollection
            // needs for its change notifications to reach the bound view.
            var collection = ViewModel.SelectedRowProperties;
            
            // Clear old collection instead of creating new one
            // This preserves binding (the view tracks ObservableCollection changes)
            collection.Clear();
            
            // Add new properties to existing collection
            foreach (var prop in properties)
            {
                // Each new property gets exactly one value-change handler; removing first guards
                // against one already attached.
                prop.PropertyValueChanged -= EditableProperty_PropertyValueChanged;
                prop.PropertyValueChanged += EditableProperty_PropertyValueChanged;
                collection.Add(prop);
            }
            
            // Update Item_Drop_Chance and Materials_*_Probability fields lock state based on Table 19/45
            if (ViewModel.SelectedTable?.Id == 19 || ViewModel.SelectedTable?.Id == 45)
            {
                // The lock state is applied only once the collection is full, since it finds
                // properties by key.
                UpdateDropRateFieldsLockState();
            }
        }

        /// <summary>
        /// Lock drop rate fields (Item_Drop_Chance_N / Materials_N_Probability) when total = 100%, unlock otherwise
        /// Conditions: Table 19 or 45 AND total rate = 1.0 (100%)
        /// </summary>
        private void UpdateDropRateFieldsLockState()
        {
            // Applies only to tables 19 (64 item slots) and 45 (32 material slots).
            if (ViewModel?.SelectedTable?.Id != 19 && ViewModel?.SelectedTable?.Id != 45)
                return;

            if (ViewModel?.SelectedRow == null || ViewModel?.SelectedRowProperties == null)
                return;

            // Calculate total drop rate: sum of drop chances of slots whose item ID > 0
            float totalRate = 0f;
            int tableId = ViewModel.SelectedTable.Id;
            // Table 45 uses Materials_N_ID and Materials_N_Probability for N from 1 to 32; table
            // 19 uses Item_ID_N and Item_Drop_Chance_N for N from 1 to 64.
            int maxSlot = tableId == 45 ? 32 : 64;
            
            for (int i = 1; i <= maxSlot; i++)
            {
                string itemIdField = tableId == 45 ? $"Materials_{i}_ID" : $"Item_ID_{i}";
                string dropChanceField = tableId == 45 ? $"Materials_{i}_Probability" : $"Item_Drop_Chance_{i}";
                
                if (ViewModel.SelectedRow.TryGetValue(itemIdField, out var itemIdObj) && itemIdObj != null)
                {
                    // The ID is compared through its text, so int, long or string IDs all work; an
                    // ID of 0, a negative ID, or text that is not a number leaves that slot's
                    // chance out of the total.
                    if (int.TryParse(itemIdObj.ToString(), out int itemId) && itemId > 0)
                    {
                        if (ViewModel.SelectedRow.TryGetValue(dropChanceField, out var dropObj) && dropObj != null)
                        {
                            float dropValue = 0f;
                            // A float is used directly; any other value is parsed from its text,
                            // e.g. a double 0.25 becomes 0.25f, and unparseable text counts as 0.
                            if (dropObj is float f)
                                dropValue = f;
                            else if (float.TryParse(dropObj.ToString(), out float f2))
                                dropValue = f2;
                            
                            // Example: slots 1 and 2 with item IDs 100 and 200 and chances 0.6 and
                            // 0.4 add to 1.0, inside the 0.99999 to 1.00001 band, so the rate
                            // fields lock; a third slot with ID 0 and chance 0.5 is ignored.
                            totalRate += dropValue;
                        }
                    }
                }
            }

            // Check if total = 100% (with small tolerance for floating point errors)
            bool shouldLockDropRates = totalRate >= 0.99999f && totalRate <= 1.00001f;

            Debug.WriteLine($"[MainWindow] Table {tableId}: Total rate = {totalRate * 100:F2}%, Lock drop rate fields: {shouldLockDropRates}");

            // Update IsReadOnly for Item_Drop_Chance_N or Materials_N_Probability fields
            int lockedCount = 0;
            int unlockedCount = 0;
            
            // Every slot's rate field gets the same read-only state, empty slots included; a
            // property is written only when its state actually changes, and the counters record
            // how many changed.
            for (int i = 1; i <= maxSlot; i++)
            {
                string dropChanceField = tableId == 45 ? $"Materials_{i}_Probability" : $"Item_Drop_Chance_{i}";
                // Each slot does a linear search over the properties, so up to 64 searches run per
                // call.
                var dropProp = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == dropChanceField);
                
                if (dropProp != null)
                {
                    if (dropProp.IsReadOnly != shouldLockDropRates)
                    {
                        dropProp.IsReadOnly = shouldLockDropRates;
                        if (shouldLockDropRates)
                            lockedCount++;
                        else
                            unlockedCount++;
                        Debug.WriteLine($"[MainWindow] {dropChanceField}: IsReadOnly = {shouldLockDropRates}");
                    }
                }
            }
            
            Debug.WriteLine($"[MainWindow] Lock update complete: {lockedCount} locked, {unlockedCount} unlocked");
        }
        /// <summary>
        /// Updates visibility of preview controls based on selected table
        /// </summary>
        private void UpdatePreviewVisibility()
        {
            // With no table selected every flag is false, so only the default preview shows. Table
            // IDs used: 19 and 45 drop tables, 24 NPC shop, 95 NPC trade, 21 monster drop, 0
            // addon, 105 gift bag, 221 item trade, 54 perm stone.
            bool isDropTable = ViewModel?.SelectedTable?.Id == 19 || ViewModel?.SelectedTable?.Id == 45;
            bool isNpcShopTable = ViewModel?.SelectedTable?.Id == 24;
            bool isNpcShopTradeTable = ViewModel?.SelectedTable?.Id == 95;
            bool isMonsterDropTable = ViewModel?.SelectedTable?.Id == 21;
            bool isAddonTable = ViewModel?.SelectedTable?.Id == 0;
            bool isGiftBagTable = ViewModel?.SelectedTable?.Id == 105;
            bool isItemTradeTable = ViewModel?.SelectedTable?.Id == 221;
            bool isPStoneTable = ViewModel?.SelectedTable?.Id == 54;
            
            // Any of these tables hides the default preview scroll; for every other table it is
            // the only preview shown.
            bool hasEmbeddedPreview = isDropTable || isNpcShopTable || isNpcShopTradeTable || 
                                     isItemTradeTable || isMonsterDropTable || isAddonTable || 
                                     isGiftBagTable || isPStoneTable;
            
            // Toggle preview controls visibility
            if (DropTablePreviewControl != null)
                DropTablePreviewControl.Visibility = isDropTable ? Visibility.Visible : Visibility.Collapsed;
            
            if (NpcShopPreviewControl != null)
                NpcShopPreviewControl.Visibility = isNpcShopTable ? Visibility.Visible : Visibility.Collapsed;
            
            if (NpcShopTradeControl != null)
                NpcShopTradeControl.Visibility = isNpcShopTradeTable ? Visibility.Visible : Visibility.Collapsed;

            if (ItemTradeControl != null)
                ItemTradeControl.Visibility = isItemTradeTable ? Visibility.Visible : Visibility.Collapsed;

            if (MonsterDropPreviewControl != null)
                MonsterDropPreviewControl.Visibility = isMonsterDropTable ? Visibility.Visible : Visibility.Collapsed;

            if (AddonPreviewControl != null)
                AddonPreviewControl.Visibility = isAddonTable ? Visibility.Visible : Visibility.Collapsed;

            if (GiftBagPreviewControl != null)
                GiftBagPreviewControl.Visibility = isGiftBagTable ? Visibility.Visible : Visibility.Collapsed;
                
            if (PStonePreviewControl != null)
                PStonePreviewControl.Visibility = isPStoneTable ? Visibility.Visible : Visibility.Collapsed;
            
            // Hide default preview scroll if any embedded control is visible
            if (DefaultPreviewScroll != null)
                DefaultPreviewScroll.Visibility = hasEmbeddedPreview ? Visibility.Collapsed : Visibility.Visible;

            // Hide default preview elements if MonsterDropPreviewControl or GiftBagPreviewControl is visible
            if (isMonsterDropTable || isGiftBagTable)
            {
                // Tables 21 and 105 also hide the individual default preview elements; every other
                // table makes them visible again.
                if (PreviewIcon != null) PreviewIcon.Visibility = Visibility.Collapsed;
                if (PreviewId != null) PreviewId.Visibility = Visibility.Collapsed;
                if (PreviewName != null) PreviewName.Visibility = Visibility.Collapsed;
                if (PreviewType != null) PreviewType.Visibility = Visibility.Collapsed;
                if (PreviewStackAmt != null) PreviewStackAmt.Visibility = Visibility.Collapsed;
                if (PreviewPrice != null) PreviewPrice.Visibility = Visibility.Collapsed;
                if (PreviewSeparator != null) PreviewSeparator.Visibility = Visibility.Collapsed;
                if (PreviewWebInfoLabel != null) PreviewWebInfoLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Restore default preview elements
                if (PreviewIcon != null) PreviewIcon.Visibility = Visibility.Visible;
                if (PreviewId != null) PreviewId.Visibility = Visibility.Visible;
                if (PreviewName != null) PreviewName.Visibility = Visibility.Visible;
                if (PreviewType != null) PreviewType.Visibility = Visibility.Visible;
                if (PreviewStackAmt != null) PreviewStackAmt.Visibility = Visibility.Visible;
                if (PreviewPrice != null) PreviewPrice.Visibility = Visibility.Visible;
                if (PreviewSeparator != null) PreviewSeparator.Visibility = Visibility.Visible;
                if (PreviewWebInfoLabel != null) PreviewWebInfoLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Table 0 only: loads the addon preview from the selected row and sets which value fields
        /// are editable for its Type.
        /// </summary>
        private void UpdateAddonPreview()
        {
            if (ViewModel?.SelectedTable?.Id == 0 && ViewModel?.SelectedRow != null && AddonPreviewControl != null)
            {
                AddonPreviewControl.LoadAddonData(ViewModel.SelectedRow);
                
                // Update parameter locks based on type value
                UpdateAddonParamLocks();
            }
        }

        /// <summary>
        /// Update Perm Stone Preview for Table 54 (Player Stone)
        /// </summary>
        private void UpdatePStonePreview()
        {
            // Table 54 only. Before loading the perm stone preview it gives the control a lookup
            // from addon ID to an addon row of table 0, so the preview can describe its
            // parameters.
            if (ViewModel?.SelectedTable?.Id == 54 && ViewModel?.SelectedRow != null && PStonePreviewControl != null)
            {
                // Set addon lookup function for dynamically calculating parameter descriptions
                if (ViewModel.Tables != null)
                {
                    var addonTable = ViewModel.Tables.FirstOrDefault(t => t.Id == 0);
                    if (addonTable != null)
                    {
                        // Table 0 may never have been opened, and an opened one holds list-only
                        // rows: its list is read here, and an addon is taken whole from its bytes.
                        var reader = new Services.ElementDataReaderV2();
                        // An unloaded table 0 gets only its ID and Name columns read, enough to
                        // find rows by ID; the full row comes from ParseListOnlyRow at lookup
                        // time.
                        if (!addonTable.IsDataLoaded)
                            reader.LoadTableFieldsSelectively(addonTable, ViewModel.DataPath, new List<string> { "ID", "Name" });
                        // The lookup captures this reader and table and is replaced on each
                        // selection in table 54.
                        PStonePreviewControl.SetAddonLookup(addonId =>
                        {
                            // Each lookup scans table 0's rows for the first whose ID text parses
                            // to the requested number.
                            var row = addonTable.Rows.FirstOrDefault(r =>
                                r.TryGetValue("ID", out var idObj) &&
                                idObj != null &&
                                int.TryParse(idObj.ToString(), out int id) &&
                                id == addonId);
                            // No match gives null; a match gives the parsed full row, or the list
                            // row itself when ParseListOnlyRow returns null.
                            return row == null ? null : reader.ParseListOnlyRow(addonTable, row) ?? row;
                        });
                    }
                }
                
                PStonePreviewControl.LoadPStoneData(ViewModel.SelectedRow);
            }
        }

        /// <summary>
        /// Sets Value_2 and Value_3 of the addon details to read-only or editable from the row's
        /// Type, using the parameter counts in GetAddonTypes.
        /// </summary>
        private void UpdateAddonParamLocks()
        {
            if (ViewModel?.SelectedRow == null || ViewModel?.SelectedRowProperties == null)
                return;

            // A missing or null Type counts as "0", and text that is not a number leaves type at
            // 0; type 0 has no entry in GetAddonTypes, so Value_2 stays locked.
            string typeValue = ViewModel.SelectedRow.ContainsKey("Type") ? ViewModel.SelectedRow["Type"]?.ToString() ?? "0" : "0";
            int type = 0;
            int.TryParse(typeValue, out type);
            
            // Value_2 is enabled for the types that take 2 parameters in GetAddonTypes (Skill ID
            // and a second value); it is disabled for all other types (1, 2, 3, 4, 5, ...)
            bool enableValue2 = GetAddonTypes().FirstOrDefault(t => t.TypeId == type)?.ParamCount == 2;
            
            // Value_3 is always disabled (not used)
            bool enableValue3 = false;

            // Update Value_2 (disabled by default)
            var value2Prop = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == "Value_2");
            // Example: Type 34 has ParamCount 2, so Value_2 becomes editable; Type 7 has 1, and a
            // Type absent from the list, such as 28, gives no entry, so both lock it. The property
            // is written only when its state differs.
            if (value2Prop != null && value2Prop.IsReadOnly != !enableValue2)
            {
                value2Prop.IsReadOnly = !enableValue2;
            }

            // Update Value_3 (disabled by default)
            var value3Prop = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == "Value_3");
            // Value_3 is locked for every Type.
            if (value3Prop != null && value3Prop.IsReadOnly != !enableValue3)
            {
                value3Prop.IsReadOnly = !enableValue3;
            }
        }

        /// <summary>
        /// Tables 19 and 45 only: hands the drop table control the selected row, its properties and
        /// two callbacks. The first runs on an edit in the control and marks the record dirty and
        /// writes both caches; the second runs after the control's apply and reselects the row to
        /// rebuild the details without marking it dirty.
        /// </summary>
        private void UpdateDropTablePreview()
        {
            // -1 stands for no table and matches neither drop table.
            int tableId = ViewModel?.SelectedTable?.Id ?? -1;
            bool isDropOrMaterialsTable = (tableId == 19 || tableId == 45);
            
            if (isDropOrMaterialsTable && ViewModel?.SelectedRow != null && ViewModel?.SelectedRowProperties != null && DropTablePreviewControl != null)
            {
                // Pass the item cache manager to the preview control
                DropTablePreviewControl.SetItemCacheManager(ViewModel.ItemCacheManager, ViewModel.DataPath);
                
                // Get record ID for dirty-marking
                int recordId = ViewModel.SelectedRow.TryGetValue("ID", out var idObj) ? Convert.ToInt32(idObj) : 0;
                
                // recordId is captured now, at load time, and the dirty mark in the first callback
                // uses that value.
                DropTablePreviewControl.LoadDropTableData(
                    ViewModel.SelectedRow, 
                    ViewModel.SelectedRowProperties,
                    tableId,
                    () =>
                    {
                        // Callback 1: Mark record as dirty for the save AND update main cache
                        // Both VersionCacheManager AND ItemCacheManager are updated so:
                        // - Main view reads updated values from cache
                        // - elements.data will contain edited data when saved
                        System.Diagnostics.Debug.WriteLine($"[MainWindow] Marking Table {tableId} Record {recordId} as DIRTY (from DropTablePreview callback)");
                        ViewModel.VersionCacheManager.MarkRecordDirty(tableId, recordId);
                        
                        // Also update the cache immediately so the main view shows updated values
                        System.Diagnostics.Debug.WriteLine($"[MainWindow] Updating cache for Table {tableId} Record {recordId} in real-time");
                        if (ViewModel.SelectedTable != null && ViewModel.SelectedRow != null)
                        {
                            // The caches receive whatever SelectedRow is at the moment the
                            // callback runs.
                            ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
                            ViewModel.ItemCacheManager.UpdateItem(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
                        }
                    },
                    () =>
                    {
                        // Callback 2: ONLY refresh SelectedRowProperties (do NOT mark dirty)
                        System.Diagnostics.Debug.WriteLine($"[MainWindow] Apply completed → Refreshing SelectedRowProperties for Table {tableId} Record {recordId}");
                        
                        // Set selection to null then back
                        var currentRow = ViewModel.SelectedRow;
                        // SelectedRow is set to null at Render priority and restored at Background
                        // priority, so it changes twice and its handlers rebuild the details pane
                        // and previews from the row's current values.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Clear selection
                            ViewModel.SelectedRow = null;
                            
                            // Then set it back (Background priority)
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // currentRow was captured before clearing, so the same dictionary
                                // instance is reselected.
                                ViewModel.SelectedRow = currentRow;
                                System.Diagnostics.Debug.WriteLine($"[MainWindow] Updating drop rate field lock state after Apply");
                            }, System.Windows.Threading.DispatcherPriority.Background);
                        }, System.Windows.Threading.DispatcherPriority.Render);
                    }
                );
            }
        }

        private void UpdateGiftBagPreviewControl()
        {
            // Only the table is checked; SelectedRow can be null and is passed on to the control
            // as is.
            if (ViewModel?.SelectedTable?.Id == 105 && GiftBagPreviewControl != null)
            {
                // Forward the item cache manager
                if (ViewModel.ItemCacheManager != null)
                {
                    GiftBagPreviewControl.SetItemCacheManager(ViewModel.ItemCacheManager, ViewModel.DataPath);
                }
                GiftBagPreviewControl.LoadGiftBagData(ViewModel.SelectedRow);
            }
        }

        /// <summary>
        /// Quick edit from the gift bag control goes through the shared shop handler, whose
        /// in-place branch covers table 105, and then the gift bag preview is reloaded to show the
        /// edited values.
        /// </summary>
        private void GiftBagPreviewControl_ItemQuickEditRequested(object sender, ItemQuickEditEventArgs e)
        {
            Debug.WriteLine($"[GiftBag] Quick edit requested with {e.UpdatedProperties.Count} properties");
            foreach (var kvp in e.UpdatedProperties)
            {
                Debug.WriteLine($"[GiftBag]   {kvp.Key} = {kvp.Value}");
            }
            // Reuse NPC Shop quick edit handler
            NpcShopPreviewWindow_ItemQuickEditRequested(sender, e);

            // Refresh the gift bag preview after edit
            UpdateGiftBagPreviewControl();
        }

        /// <summary>
        /// Table 24 only: gives the embedded shop control the table list and item cache for item
        /// lookups, then loads the selected shop row.
        /// </summary>
        private void UpdateNpcShopPreviewControl()
        {
            if (ViewModel?.SelectedTable?.Id == 24 && ViewModel?.SelectedRow != null && NpcShopPreviewControl != null)
            {
                // Set item table references for proper item display
                if (ViewModel.Tables != null && !string.IsNullOrEmpty(ViewModel.DataPath))
                {
                    // A new list copy of the tables is handed over on every selection; with no
                    // DataPath the lookup data is not set and only the shop row is loaded.
                    NpcShopPreviewControl.SetItemLookupData(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    NpcShopPreviewControl.SetItemCacheManager(ViewModel.ItemCacheManager);
                }
                
                NpcShopPreviewControl.LoadShopData(ViewModel.SelectedRow);
            }
        }

        private void UpdateNpcShopTradeControl()
        {
            // Same pattern for the table 95 trade control.
            if (ViewModel?.SelectedTable?.Id == 95 && ViewModel?.SelectedRow != null && NpcShopTradeControl != null)
            {
                if (ViewModel.Tables != null && !string.IsNullOrEmpty(ViewModel.DataPath))
                {
                    NpcShopTradeControl.SetItemLookupData(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    NpcShopTradeControl.SetItemCacheManager(ViewModel.ItemCacheManager);
                }
                
                NpcShopTradeControl.LoadShopData(ViewModel.SelectedRow);
            }
        }

        private void UpdateItemTradeControl()
        {
            // Same pattern for the table 221 item trade control, whose load method is
            // LoadTradeData.
            if (ViewModel?.SelectedTable?.Id == 221 && ViewModel?.SelectedRow != null && ItemTradeControl != null)
            {
                if (ViewModel.Tables != null && !string.IsNullOrEmpty(ViewModel.DataPath))
                {
                    ItemTradeControl.SetItemLookupData(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    ItemTradeControl.SetItemCacheManager(ViewModel.ItemCacheManager);
                }

                ItemTradeControl.LoadTradeData(ViewModel.SelectedRow);
            }
        }

        private void UpdateMonsterDropPreview()
        {
            // Table 21 only; the control gets both cache managers and the data path with every
            // load.
            if (ViewModel?.SelectedTable?.Id == 21 && ViewModel?.SelectedRow != null && MonsterDropPreviewControl != null)
            {
                MonsterDropPreviewControl.LoadMonsterDropData(ViewModel.SelectedRow, ViewModel.ItemCacheManager, ViewModel.VersionCacheManager, ViewModel.DataPath);
            }
        }

        /// <summary>
        /// Reacts to single field changes in the selected row: ID or Name refreshes the records
        /// list, addon fields in table 0 refresh the addon preview and adjust Count, drop fields in
        /// table 21 refresh the monster drop preview.
        /// </summary>
        private void ViewModel_RowPropertyChanged(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return;

            // Refresh RecordsListBox display if ID or Name changed
            if (propertyName == "ID" || propertyName == "Name")
            {
                if (RecordsListBox != null)
                {
                    // Items.Refresh regenerates the list's item views so a changed ID or Name
                    // shows without replacing the row.
                    RecordsListBox.Items.Refresh();
                }
            }

            // Update Addon Preview if in Table 0 and parameter-related properties changed
            if (ViewModel?.SelectedTable?.Id == 0)
            {
                // Type, Value_1 to Value_3 and Count are the addon fields that change the preview
                // text or the parameter locks.
                if (propertyName == "Type" || propertyName == "Value_1" || 
                    propertyName == "Value_2" || propertyName == "Value_3" || 
                    propertyName == "Count")
                {
                    UpdateAddonPreview();
                    UpdatePStonePreview();

                    // Auto-fill Count based on Type change
                    if (propertyName == "Type" && ViewModel?.SelectedRow != null && ViewModel?.SelectedRowProperties != null)
                    {
                        string typeValue = ViewModel.SelectedRow.ContainsKey("Type") ? ViewModel.SelectedRow["Type"]?.ToString() ?? "0" : "0";
                        int type = 0;
                        // Same Type parsing as UpdateAddonParamLocks: missing, null or non-numeric
                        // gives 0.
                        int.TryParse(typeValue, out type);
                        
                        // Update Count field based on type, as GetAddonTypes lists it:
                        // - Type 34, 35, 38, 61, 62, 255: 2 parameters (Skill ID + a second value)
                        // - All other types: 1 parameter
                        string countValue = GetAddonTypes().FirstOrDefault(t => t.TypeId == type)?.ParamCount == 2 ? "2" : "1";
                        
                        // Count is set as the text "2" or "1": type 62 gives "2", type 7 gives
                        // "1", and a type with no entry also gives "1". It is written only when
                        // its current text differs.
                        var countProp = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == "Count");
                        if (countProp != null && countProp.Value?.ToString() != countValue)
                        {
                            countProp.Value = countValue;
                        }
                    }
                }
            }

            // Update Monster Drop Preview if in Table 21 and Drop-related properties changed
            if (ViewModel?.SelectedTable?.Id == 21)
            {
                // Any field named Drop_Table_* or Drop_Chance_* triggers the reload.
                if (propertyName.StartsWith("Drop_Table_") || propertyName.StartsWith("Drop_Chance_"))
                {
                    UpdateMonsterDropPreview();
                    Debug.WriteLine($"[MainWindow] MonsterDropPreview refreshed after {propertyName} changed");
                }
            }
        }
        
        /// <summary>
        /// Handle callback when MonsterDropPreviewControl applies changes - mark unsaved changes
        /// </summary>
        private void MonsterDropPreviewControl_DropTableDataChanged(int tableId, int recordId, Dictionary<string, object?> updatedRowData)
        {
            // Only the unsaved flag is set; the table, record and row data are used for the debug
            // line alone.
            if (ViewModel == null)
                return;

            // Mark unsaved changes
            ViewModel.HasUnsavedChanges = true;
            System.Diagnostics.Debug.WriteLine($"[MainWindow] Table {tableId} Record {recordId} updated via MonsterDropPreview (SQLite cache is source of truth)");
        }
        
        /// <summary>
        /// Keeps open pop-out windows in step with the selection: each reloads only while it is
        /// open and the selected table matches its own (24, 95 or 221); otherwise it keeps showing
        /// the last row loaded into it.
        /// </summary>
        private void UpdateNpcShopPreviewWindow()
        {
            // Update NPC Shop Preview Window if it's open
            if (_npcShopPreviewWindow != null && !_npcShopPreviewWindow.IsClosed &&
                ViewModel?.SelectedTable?.Id == 24 && ViewModel?.SelectedRow != null)
            {
                // A missing or null Name shows as "Unknown Shop".
                var shopName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue)
                    ? nameValue?.ToString() ?? "Unknown Shop"
                    : "Unknown Shop";

                _npcShopPreviewWindow.LoadShopData(ViewModel.SelectedRow, shopName);
            }

            // Update NPC Shop Trade Window if it's open
            if (_npcShopTradeWindow != null && !_npcShopTradeWindow.IsClosed &&
                ViewModel?.SelectedTable?.Id == 95 && ViewModel?.SelectedRow != null)
            {
                var shopName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue)
                    ? nameValue?.ToString() ?? "Unknown Shop"
                    : "Unknown Shop";

                _npcShopTradeWindow.LoadShopData(ViewModel.SelectedRow, shopName);
            }

            // Update Item Trade Window if it's open
            if (_itemTradeWindow != null && !_itemTradeWindow.IsClosed &&
                ViewModel?.SelectedTable?.Id == 221 && ViewModel?.SelectedRow != null)
            {
                var tradeName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue)
                    ? nameValue?.ToString() ?? "Unknown Trade"
                    : "Unknown Trade";

                _itemTradeWindow.LoadTradeData(ViewModel.SelectedRow, tradeName);
            }
        }
        
        /// <summary>
        /// Sync selected items of RecordsListBox to ViewModel.SelectedRows
        /// </summary>
        private void RecordsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedRows is rebuilt from scratch on each selection change, in SelectedItems
            // order; items that are not row dictionaries are skipped.
            if (ViewModel == null || RecordsListBox == null)
                return;

            // Sync selected items to ViewModel.SelectedRows
            ViewModel.SelectedRows.Clear();
            foreach (var item in RecordsListBox.SelectedItems)
            {
                if (item is Dictionary<string, object?> row)
                {
                    ViewModel.SelectedRows.Add(row);
                }
            }
        }

        /// <summary>
        /// Handle mouse left button up on RecordsListBox to ensure navigation on click
        /// even if item doesn't trigger selection change (e.g., same record).
        /// </summary>
        private void RecordsListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // When linear mode is off, a row carrying _OriginalRow is a search result and goes to
            // NavigateToSearchResult; in linear mode, or for other rows, the click falls through
            // to NavigateToOriginalRecord, which does nothing for a row without _SourceTable.
            if (ViewModel != null && !ViewModel.IsSearchLinearMode)
            {
                if (ViewModel.SelectedRow != null && ViewModel.SelectedRow.ContainsKey("_OriginalRow"))
                {
                    ViewModel.NavigateToSearchResult(ViewModel.SelectedRow);
                    return;
                }
            }
            
            // Fallback
            NavigateToOriginalRecord();
        }

        /// <summary>
        /// Turning linear mode off makes RecordsListBox_MouseLeftButtonUp send search-result clicks
        /// to NavigateToSearchResult.
        /// </summary>
        private void SearchResultsMode_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.IsSearchLinearMode = false;
        }

        /// <summary>
        /// Hands what the user types to the view model, which applies it to SearchText once typing stops.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
                ViewModel?.QueueSearch(textBox.Text);
        }
        
        /// <summary>
        /// ViewModel requests to navigate to a different table and select record
        /// </summary>
        private void ViewModel_SearchNavigationRequested(ElementTable table, Dictionary<string, object?> row)
        {
            // The flag stays up for the whole delay, so SelectedRow changes during it neither
            // start another navigation nor scroll the details to the top.
            _isNavigating = true;
            
            // Delay navigation slightly to let UI bindings like dynamic columns and RecordsListBox update
            var timer = new System.Windows.Threading.DispatcherTimer 
            { 
                Interval = TimeSpan.FromMilliseconds(250) 
            };
            // The tick fires once, at least 250 ms later on the UI thread; stopping the timer
            // first prevents repeats, and the finally clears the flag even if scrolling throws.
            timer.Tick += (s, e) => 
            {
                timer.Stop();
                try
                {
                    // Scroll Tables ListBox
                    ScrollListBoxToIndex(TablesListBox, table);
                    // Scroll Records ListBox
                    ScrollListBoxToIndex(RecordsListBox, row);
                }
                finally
                {
                    _isNavigating = false;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Helper method to scroll a ListBox to a specific index and highlight it
        /// </summary>
        private void ScrollListBoxToIndex(ListBox listBox, object item)
        {
            // Selects an item by reference in a ListBox, scrolls it into view and focuses its
            // container; an item not in the list leaves everything unchanged.
            int targetIndex = -1;
            
            // Object == compares references here, so only the same instance matches, not an equal
            // copy.
            for (int i = 0; i < listBox.Items.Count; i++)
            {
                if (listBox.Items[i] == item)
                {
                    targetIndex = i;
                    break;
                }
            }
            
            if (targetIndex < 0) return;

            listBox.SelectedIndex = targetIndex;
            // UpdateLayout forces the new selection to be laid out so the items panel and
            // containers can be found below.
            listBox.UpdateLayout();

            // Directly bring index into view
            var itemsPanel = this.FindVisualChild<System.Windows.Controls.VirtualizingStackPanel>(listBox);
            // With a VirtualizingStackPanel the index is brought into view through the panel,
            // which also works when the item's container has not been generated yet; without one,
            // ScrollIntoView is used.
            if (itemsPanel != null)
            {
                itemsPanel.BringIndexIntoViewPublic(targetIndex);
                listBox.UpdateLayout();
            }
            else
            {
                listBox.ScrollIntoView(listBox.Items[targetIndex]);
                listBox.UpdateLayout();
            }

            // Focus the item for visual confirmation
            if (listBox.ItemContainerGenerator.ContainerFromIndex(targetIndex) is ListBoxItem container)
            {
                // The container exists only once the item is realized; if it still is not, the
                // item stays selected but unfocused.
                container.BringIntoView();
                container.Focus();
            }
        }


        /// <summary>
        /// The first visual descendant of type T under parent, depth first; null when there is none.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Pre-order depth-first search: each child is tested, then its whole subtree, before
            // the next sibling, so the first match may lie deep under an early child.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }
        
        /// <summary>
        /// Navigate to the original source table and highlight the selected record
        /// </summary>
        public void NavigateToOriginalRecord()
        {
            // Jumps from a search hit to the same record in its source table. The hit must carry
            // _SourceTable and an ID; the record is found by ID, the search is cleared, the table
            // reselected, and the row selected and scrolled into view on later dispatcher passes.
            if (ViewModel == null || ViewModel.SelectedRow == null)
                return;

            // Check if this row has _SourceTable metadata (from search results)
            if (ViewModel.SelectedRow.TryGetValue("_SourceTable", out var sourceTableObj) && 
                sourceTableObj is ElementTable sourceTable)
            {
                // Get the ID to search for; a navigation that cannot go on clears the caller's flag
                if (!ViewModel.SelectedRow.TryGetValue("ID", out var searchId))
                {
                    _isNavigating = false;
                    return;
                }

                // Find the matching row in the source table
                var originalRow = sourceTable.Rows.FirstOrDefault(r => 
                    r.TryGetValue("ID", out var id) && Equals(id, searchId));

                // originalRow is null when no row's ID Equals the hit's ID; boxed Equals also
                // compares types, so an int 5 does not match a long 5.
                if (originalRow != null)
                {
                    // Instantly clear search and navigate without delay
                    ViewModel.SearchText = "";
                    // The flag is set here so the selection changes caused by the table switch
                    // below are not treated as new search hits.
                    _isNavigating = true;

                    // Deselect the table first to ensure ListBox refreshes selection state
                    ViewModel.SelectedTable = null;
                    // Setting null first makes the switch raise a change even when the source
                    // table is already selected.
                    ViewModel.SelectedTable = sourceTable;
                    
                    // Bring the selected table into view
                    if (TablesListBox.SelectedItem != null)
                    {
                        TablesListBox.ScrollIntoView(TablesListBox.SelectedItem);
                    }

                    // Select the record and scroll
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Queued at Loaded priority so pending binding and layout from the table
                        // switch are done before the row is selected; the nested step then
                        // scrolls, reports the status and clears the flag after that selection has
                        // been laid out.
                        ViewModel.SelectedRow = originalRow;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ScrollToSelectedItem();
                            ViewModel.StatusMessage = $"Navigated to record ID {searchId} in {sourceTable.Name}";
                            _isNavigating = false;
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                        
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else
                {
                    // No matching row: the flag is cleared and the search stays as it is.
                    _isNavigating = false;
                }
            }
        }
        
        /// <summary>
        /// Scroll RecordsListBox to show selected item and highlight it
        /// </summary>
        private void ScrollToSelectedItem()
        {
            // Centres the selected record in the records list, or scrolls it into view and retries
            // the centring once its container exists.
            if (RecordsListBox.SelectedItem == null)
                return;
            
            // Get the ListBoxItem container for the selected item
            var container = RecordsListBox.ItemContainerGenerator.ContainerFromItem(RecordsListBox.SelectedItem) as ListBoxItem;
            
            if (container != null)
            {
                // Center the item in view
                try
                {
                    double viewportHeight = RecordsListBox.ActualHeight;
                    double itemHeight = container.ActualHeight;
                    // Example: a 400-high list and a 20-high item give offset 190; the requested
                    // rectangle starts 190 above the item and is 400 high, which places the item
                    // in the middle.
                    double offset = (viewportHeight - itemHeight) / 2;
                    
                    // Use bring into view with offset to center
                    container.BringIntoView(new Rect(0, -offset, container.ActualWidth, viewportHeight));
                }
                catch
                {
                    // Fallback to standard ScrollIntoView
                    RecordsListBox.ScrollIntoView(RecordsListBox.SelectedItem);
                }
            }
            else
            {
                // Container not generated yet, use standard ScrollIntoView
                RecordsListBox.ScrollIntoView(RecordsListBox.SelectedItem);
                
                // Schedule re-centering after UI updates
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If the container is still missing at this later pass, the item stays where
                    // ScrollIntoView put it.
                    var delayedContainer = RecordsListBox.ItemContainerGenerator.ContainerFromItem(RecordsListBox.SelectedItem) as ListBoxItem;
                    if (delayedContainer != null)
                    {
                        try
                        {
                            double viewportHeight = RecordsListBox.ActualHeight;
                            double itemHeight = delayedContainer.ActualHeight;
                            double offset = (viewportHeight - itemHeight) / 2;
                            
                            delayedContainer.BringIntoView(new Rect(0, -offset, delayedContainer.ActualWidth, viewportHeight));
                        }
                        catch { }
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Hide internal columns (_RowIndex, _SourceTable, _OriginalRow, etc.)
            if (e.PropertyName.StartsWith("_"))
            {
                e.Cancel = true;
                return;
            }
            
            // Get MainViewModel from DataContext
            if (DataContext is MainViewModel viewModel && viewModel.SelectedTable != null)
            {
                // Find field definition from selected table
                var field = viewModel.SelectedTable.Fields.FirstOrDefault(f => f.Name == e.PropertyName);
                // Columns whose names are not among the table's fields keep the grid's default
                // order and width.
                if (field != null)
                {
                    // Get field position in the list
                    var fieldIndex = viewModel.SelectedTable.Fields.IndexOf(field);
                    
                    // Set column display order to match field order
                    e.Column.DisplayIndex = fieldIndex;
                    
                    // Set width based on type
                    if (field.DataType.StartsWith("wstring"))
                    {
                        // Any type starting with "wstring" gets 200 wide, every other type 100.
                        e.Column.Width = new DataGridLength(200);
                    }
                    else
                    {
                        e.Column.Width = new DataGridLength(100);
                    }
                }
            }
            
            // Replace underscores with spaces in column header
            var header = e.PropertyName.Replace("_", " ");
            // "Item_ID_1" is shown as "Item ID 1".
            e.Column.Header = header;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens or brings forward the single pop-out shop window for table 24 and loads the
        /// selected shop into it.
        /// </summary>
        private void OpenNpcShopPreview_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null)
            {
                MessageBox.Show("Please select a shop record first.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Check if current table is Shop table (ID 24)
            if (ViewModel.SelectedTable?.Id != 24)
            {
                MessageBox.Show("This feature is only available for NPC Shop table (ID: 24).",
                    "Invalid Table", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            var shopName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue) 
                ? nameValue?.ToString() ?? "Unknown Shop"
                : "Unknown Shop";
            
            // Window management
            if (_npcShopPreviewWindow == null || _npcShopPreviewWindow.IsClosed)
            {
                // Create new window
                _npcShopPreviewWindow = new NpcShopPreviewWindow();
                // The Closed handler clears the field, so the next click creates a fresh window.
                _npcShopPreviewWindow.Closed += (s, args) => _npcShopPreviewWindow = null;
                // Focus and quick-edit requests share handlers with the embedded controls; drops
                // go to NpcShopPreview_ItemDropped, which refreshes this window.
                _npcShopPreviewWindow.ColumnFocusRequested += NpcShopPreviewWindow_ColumnFocusRequested;
                _npcShopPreviewWindow.ItemQuickEditRequested += NpcShopPreviewWindow_ItemQuickEditRequested;
                _npcShopPreviewWindow.ItemDropped += NpcShopPreview_ItemDropped;
                
                // Set table references for item name lookup
                if (ViewModel != null)
                {
                    // The window gets a list copy of all tables and the data path for item name
                    // lookup, plus the shared item cache.
                    _npcShopPreviewWindow.SetTableReferences(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    _npcShopPreviewWindow.ShopPreview.SetItemCacheManager(ViewModel.ItemCacheManager);
                }

                // Disable for trial expired user (view-only mode)
                if (_isTrialExpired)
                {
                    // An expired trial makes the window view-only: disabled, dimmed and with a
                    // note added to its title.
                    _npcShopPreviewWindow.IsEnabled = false;
                    _npcShopPreviewWindow.Opacity = 0.6;
                    _npcShopPreviewWindow.Title += " (🔒 Chỉ xem - Trial hết hạn)";
                }
                
                // Shown modeless and without an owner, so the main window stays usable.
                _npcShopPreviewWindow.Show();
            }
            else
            {
                // Activate existing window
                _npcShopPreviewWindow.Activate();
            }
            
            // Load data
            if (ViewModel?.SelectedRow != null)
            {
                // Data is loaded for a new window and for a reused one alike, so the window always
                // shows the current selection.
                _npcShopPreviewWindow.LoadShopData(ViewModel.SelectedRow, shopName);
            }
        }
        
        /// <summary>
        /// Handle request to focus on a specific column in the record details
        /// Scrolls the property row into view and focuses its text box
        /// </summary>
        private void NpcShopPreviewWindow_ColumnFocusRequested(object? sender, string columnName)
        {
            // Focuses the value box of the named column in the details pane. The property is
            // matched by exact key; an unknown column does nothing.
            var property = ViewModel?.SelectedRowProperties.FirstOrDefault(p => p.Key == columnName);
            if (property != null)
            {
                // Deferred to Loaded priority so the details containers have been generated when
                // they are looked up.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (FindName("RecordDetailsItemsControl") is ItemsControl itemsControl)
                    {
                        // A property whose container has not been generated, for instance one not
                        // yet displayed in the pane, gives no container and nothing is focused.
                        if (itemsControl.ItemContainerGenerator.ContainerFromItem(property) is FrameworkElement container)
                        {
                            container.BringIntoView();
                            // The first TextBox inside the row is focused and its text fully
                            // selected.
                            var textBox = this.FindVisualChild<TextBox>(container);
                            if (textBox != null)
                            {
                                textBox.Focus();
                                textBox.SelectAll();
                            }
                        }
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        
        /// <summary>
        /// Handle column focus request from embedded preview control (Table 24)
        /// </summary>
        private void NpcShopPreviewControl_ColumnFocusRequested(object? sender, string columnName)
        {
            NpcShopPreviewWindow_ColumnFocusRequested(sender, columnName);
        }
        
        /// <summary>
        /// Handle quick edit request from embedded preview control (Table 24)
        /// </summary>
        private void NpcShopPreviewControl_ItemQuickEditRequested(object? sender, ItemQuickEditEventArgs e)
        {
            NpcShopPreviewWindow_ItemQuickEditRequested(sender, e);
        }
        
        /// <summary>
        /// Handle item drop from embedded NpcShopPreviewControl - swap Item_ID fields and refresh UI
        /// </summary>
        private void NpcShopPreviewControl_ItemDropped(object? sender, ItemDroppedEventArgs e)
        {
            // Swaps the values of two columns of the selected shop row after a drop in the
            // embedded control, then redraws the control's current tab.
            if (ViewModel?.SelectedRow == null) return;

            try
            {
                _isProcessingDragDrop = true;
                
                // Get the current values from SelectedRow dictionary (primary model)
                var sourceValue1 = ViewModel.SelectedRow[e.SourceColumnName];
                // Indexing throws KeyNotFoundException when either column is missing from the row;
                // the finally still clears the flag and the exception leaves the handler.
                var targetValue1 = ViewModel.SelectedRow[e.TargetColumnName];
                
                // Update SelectedRow dictionary
                ViewModel.SelectedRow[e.SourceColumnName] = targetValue1;
                ViewModel.SelectedRow[e.TargetColumnName] = sourceValue1;
                
                // Also update the EditableProperty collection
                var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == e.SourceColumnName);
                var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == e.TargetColumnName);
                
                // The displayed properties are swapped only when both exist; the row dictionary is
                // swapped either way.
                if (sourceProperty != null && targetProperty != null)
                {
                    sourceProperty.Value = targetValue1;
                    targetProperty.Value = sourceValue1;
                }
                
                // Update status
                ViewModel.StatusMessage = $"Swapped items: {e.SourceColumnName} ↔ {e.TargetColumnName}";

                // Refresh the NpcShopPreviewControl UI to show the swap
                if (NpcShopPreviewControl != null)
                {
                    NpcShopPreviewControl.RefreshCurrentTab();
                }
            }
            finally
            {
                _isProcessingDragDrop = false;
            }
        }
        
        /// <summary>
        /// Handle quick edit request from preview window - update ViewModel.SelectedRow directly
        /// </summary>
        private void NpcShopPreviewWindow_ItemQuickEditRequested(object? sender, DalsaLix.Controls.ItemQuickEditEventArgs e)
        {
            // Applies quick edits from any preview. For tables 95, 221, 24 and 105 the edits go
            // into the selected row, its displayed properties and the version cache; for any other
            // table the item with the edit's ID is looked up across all tables and only its cache
            // copies are updated.
            if (ViewModel == null)
                return;

            bool isTradeShop = ViewModel.SelectedTable?.Id == 95;
            bool isItemTrade = ViewModel.SelectedTable?.Id == 221;
            bool isNpcShop = ViewModel.SelectedTable?.Id == 24;
            bool isGiftBag = ViewModel.SelectedTable?.Id == 105;

            // If editing within trade shop tables, update in-place
            if ((isTradeShop || isItemTrade || isNpcShop || isGiftBag) && ViewModel.SelectedRow != null)
            {
                // Update the current shop row with edited properties
                foreach (var kvp in e.UpdatedProperties)
                {
                    // Each edited key is written into the row, added if it was not there before.
                    ViewModel.SelectedRow[kvp.Key] = kvp.Value;

                    // Also update SelectedRowProperties for display
                    var prop = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == kvp.Key);
                    if (prop != null)
                    {
                        prop.Value = kvp.Value;
                    }
                }
                
                // Mark record as dirty for saving
                if (ViewModel.SelectedTable != null && !string.IsNullOrEmpty(ViewModel.DataPath) && ViewModel.SelectedRow.TryGetValue("ID", out var editIdObj) && editIdObj != null)
                {
                    // Dirty marking needs a data path and a non-null ID; otherwise the row and
                    // display change but nothing is queued for saving. Only the version cache is
                    // updated on this path.
                    int recordIdInt = ConvertToRecordId(editIdObj);
                    ViewModel.VersionCacheManager.MarkRecordDirty(ViewModel.SelectedTable.Id, recordIdInt);
                    ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
                }

                ViewModel.StatusMessage = $"Updated {e.UpdatedProperties.Count} trade fields in current shop";
            }
            else
            {
                // Otherwise, try to find and update standalone item records
                foreach (var table in ViewModel.Tables)
                {
                    // Tables are searched in list order and the first table holding a row with
                    // that ID wins; an ID that Convert.ToInt32 cannot take throws.
                    var targetRecord = table.Rows.FirstOrDefault(r => 
                        r.ContainsKey("ID") && ConvertToRecordId(r["ID"]) == e.ItemId);

                    // The record is copied, so the table's own row dictionary is not changed; only
                    // the caches receive the edited values.
                    if (targetRecord != null)
                    {
                        // Create a snapshot of the record to update
                        var recordToUpdate = new Dictionary<string, object?>(targetRecord);

                        // Update only the fields that were edited
                        foreach (var kvp in e.UpdatedProperties)
                        {
                            // Only keys the record already has are changed; other edited keys are
                            // ignored.
                            if (recordToUpdate.ContainsKey(kvp.Key))
                            {
                                recordToUpdate[kvp.Key] = kvp.Value;
                            }
                        }

                        // Mark record as dirty for saving
                        if (!string.IsNullOrEmpty(ViewModel.DataPath) && recordToUpdate.TryGetValue("ID", out var recordIdVal) && recordIdVal != null)
                        {
                            int recordIdInt = ConvertToRecordId(recordIdVal);
                            ViewModel.VersionCacheManager.MarkRecordDirty(table.Id, recordIdInt);
                            ViewModel.VersionCacheManager.UpdateRecordInCache(table, recordToUpdate, ViewModel.DataPath);
                            
                            if (ViewModel.ItemCacheManager.IsItemTable(table))
                            {
                                ViewModel.ItemCacheManager.UpdateItem(table, recordToUpdate, ViewModel.DataPath);
                            }
                        }

                        // Update status
                        ViewModel.StatusMessage = $"Updated item {e.ItemId} with {e.UpdatedProperties.Count} properties";
                        // The search stops at the first match; with no match nothing is changed
                        // and the status stays as it was.
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Handle item drop from NpcShopPreviewWindow - refresh UI display
        /// </summary>
        private void NpcShopPreview_ItemDropped(object? sender, ItemDroppedEventArgs e)
        {
            // Swap handler for drops in the pop-out shop window. Unlike the embedded control's
            // handler it tolerates missing columns: a missing side reads as null and is created by
            // the swap.
            if (ViewModel?.SelectedRow == null) return;

            _isProcessingDragDrop = true;
            try
            {
                // Get the current values from SelectedRow dictionary (primary model)
                var sourceValue = ViewModel.SelectedRow.ContainsKey(e.SourceColumnName) ? ViewModel.SelectedRow[e.SourceColumnName] : null;
                var targetValue = ViewModel.SelectedRow.ContainsKey(e.TargetColumnName) ? ViewModel.SelectedRow[e.TargetColumnName] : null;
                
                // Update SelectedRow dictionary
                ViewModel.SelectedRow[e.SourceColumnName] = targetValue;
                ViewModel.SelectedRow[e.TargetColumnName] = sourceValue;
                
                // Also update the EditableProperty collection
                var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == e.SourceColumnName);
                var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == e.TargetColumnName);
                
                // Each displayed property is updated on its own, so a swap with one column missing
                // from the pane still updates the other.
                if (sourceProperty != null)
                {
                    sourceProperty.Value = targetValue;
                }
                
                if (targetProperty != null)
                {
                    targetProperty.Value = sourceValue;
                }
                
                // Update status
                ViewModel.StatusMessage = $"Swapped items: {e.SourceColumnName} ↔ {e.TargetColumnName}";
                
                // Refresh the shop preview window UI to show the swap
                if (_npcShopPreviewWindow != null && !_npcShopPreviewWindow.IsClosed)
                {
                    _npcShopPreviewWindow.RefreshCurrentTab();
                }
            }
            finally
            {
                _isProcessingDragDrop = false;
            }
        }

        /// <summary>
        /// Table 95 counterpart of OpenNpcShopPreview_Click: one reusable pop-out trade window,
        /// view-only after an expired trial, loaded with the selected row.
        /// </summary>
        private void OpenNpcShopTrade_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null)
            {
                MessageBox.Show("Please select a trade shop record first.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Check if current table is NPC Trade List (ID 95)
            if (ViewModel.SelectedTable?.Id != 95)
            {
                MessageBox.Show("This feature is only available for NPC Trade Shop table (ID: 95).",
                    "Invalid Table", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            var shopName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue) 
                ? nameValue?.ToString() ?? "Unknown Trade Shop"
                : "Unknown Trade Shop";
            
            // Window management
            if (_npcShopTradeWindow == null || _npcShopTradeWindow.IsClosed)
            {
                // Create new window
                _npcShopTradeWindow = new NpcShopTradeWindow();
                _npcShopTradeWindow.Closed += (s, args) => _npcShopTradeWindow = null;
                // Focus and quick edit reuse the shop handlers; a trade group drop in this window
                // goes to NpcShopTrade_TradeGroupDropped, while a slot paste shares the embedded
                // control's handler and its flush to the cache.
                _npcShopTradeWindow.ColumnFocusRequested += NpcShopPreviewWindow_ColumnFocusRequested;
                _npcShopTradeWindow.ItemQuickEditRequested += NpcShopPreviewWindow_ItemQuickEditRequested;
                _npcShopTradeWindow.TradeGroupDropped += NpcShopTrade_TradeGroupDropped;
                _npcShopTradeWindow.TradeSlotPasted += NpcShopTradeControl_TradeSlotPasted;
                
                // Set table references for item name lookup
                if (ViewModel != null)
                {
                    _npcShopTradeWindow.SetTableReferences(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    _npcShopTradeWindow.ShopTrade.SetItemCacheManager(ViewModel.ItemCacheManager);
                }

                // Disable for trial expired user (view-only mode)
                if (_isTrialExpired)
                {
                    _npcShopTradeWindow.IsEnabled = false;
                    _npcShopTradeWindow.Opacity = 0.6;
                    _npcShopTradeWindow.Title += " (🔒 Chỉ xem - Trial hết hạn)";
                }
                
                _npcShopTradeWindow.Show();
            }
            else
            {
                // Activate existing window
                _npcShopTradeWindow.Activate();
            }
            
            // Load data
            if (ViewModel?.SelectedRow != null)
            {
                _npcShopTradeWindow.LoadShopData(ViewModel.SelectedRow, shopName);
            }
        }

        /// <summary>
        /// Table 221 counterpart, with its own quick-edit handler that reloads this window after
        /// applying edits.
        /// </summary>
        private void OpenItemTrade_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null)
            {
                MessageBox.Show("Please select an item trade record first.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Check if current table is Item Trade (ID 221)
            if (ViewModel.SelectedTable?.Id != 221)
            {
                MessageBox.Show("This feature is only available for Item Trade table (ID: 221).",
                    "Invalid Table", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var tradeName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue)
                ? nameValue?.ToString() ?? "Unknown Trade"
                : "Unknown Trade";

            // Window management
            if (_itemTradeWindow == null || _itemTradeWindow.IsClosed)
            {
                // Create new window
                _itemTradeWindow = new ItemTradeWindow();
                _itemTradeWindow.Closed += (s, args) => _itemTradeWindow = null;
                _itemTradeWindow.ColumnFocusRequested += NpcShopPreviewWindow_ColumnFocusRequested;
                // This window's quick edits go to ItemTradeWindow_ItemQuickEditRequested rather
                // than the shared shop handler.
                _itemTradeWindow.ItemQuickEditRequested += ItemTradeWindow_ItemQuickEditRequested;
                _itemTradeWindow.ItemTradeGroupDropped += ItemTrade_ItemTradeGroupDropped;
                _itemTradeWindow.TradeSlotPasted += ItemTradeControl_TradeSlotPasted;

                // Set table references for item name lookup
                if (ViewModel != null)
                {
                    _itemTradeWindow.SetTableReferences(ViewModel.Tables.ToList(), ViewModel.DataPath);
                    _itemTradeWindow.TradeControl.SetItemCacheManager(ViewModel.ItemCacheManager);
                }

                // Disable for trial expired user (view-only mode)
                if (_isTrialExpired)
                {
                    _itemTradeWindow.IsEnabled = false;
                    _itemTradeWindow.Opacity = 0.6;
                    _itemTradeWindow.Title += " (🔒 Chỉ xem - Trial hết hạn)";
                }

                _itemTradeWindow.Show();
            }
            else
            {
                // Activate existing window
                _itemTradeWindow.Activate();
            }

            // Load data
            if (ViewModel?.SelectedRow != null)
            {
                _itemTradeWindow.LoadTradeData(ViewModel.SelectedRow, tradeName);
            }
        }

        /// <summary>
        /// Applies quick edits from the pop-out item trade window to the selected row and its
        /// displayed properties, refreshes the details list and reloads the window; any exception
        /// is shown in a message box.
        /// </summary>
        private void ItemTradeWindow_ItemQuickEditRequested(object? sender, ItemQuickEditEventArgs e)
        {
            if (ViewModel?.SelectedRow == null) return;

            try
            {
                // Keys are written whatever table is selected, and missing keys are added.
                foreach (var kvp in e.UpdatedProperties)
                {
                    // Update the in-memory row
                    ViewModel.SelectedRow[kvp.Key] = kvp.Value;

                    // Update the property collection
                    var prop = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == kvp.Key);
                    if (prop != null)
                    {
                        prop.Value = kvp.Value;
                    }
                }

                // Refresh the record details
                RecordDetailsItemsControl?.Items.Refresh();

                // Refresh the trade window if open
                if (_itemTradeWindow != null && !_itemTradeWindow.IsClosed)
                {
                    var tradeName = ViewModel.SelectedRow.TryGetValue("Name", out var nameValue)
                        ? nameValue?.ToString() ?? "Unknown Trade"
                        : "Unknown Trade";
                    _itemTradeWindow.LoadTradeData(ViewModel.SelectedRow, tradeName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error applying quick edits: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Swaps two trade groups of the selected row after a drop in the pop-out trade window. The
        /// source values are saved first, then target values are copied into the source fields,
        /// then the saved values go to the target fields, pairing the two lists by index.
        /// </summary>
        private void NpcShopTrade_TradeGroupDropped(object? sender, TradeGroupDroppedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null) return;

            // Collect values BEFORE any modifications
            var sourceValues = new Dictionary<string, object?>();
            // Example: sources A1, A2 and targets B1, B2. A1 and A2 are saved, A1 and A2 receive
            // B1 and B2, then B1 and B2 receive the saved values, so the two groups end up
            // exchanged.
            foreach (var sourceField in e.SourceFields)
            {
                if (ViewModel.SelectedRow.ContainsKey(sourceField))
                {
                    sourceValues[sourceField] = ViewModel.SelectedRow[sourceField];
                }
            }

            // Copy target values into source fields
            for (int i = 0; i < e.SourceFields.Count; i++)
            {
                // TargetFields must be at least as long as SourceFields, or indexing throws.
                string sourceField = e.SourceFields[i];
                string targetField = e.TargetFields[i];

                // Check if fields exist before swapping
                if (!ViewModel.SelectedRow.ContainsKey(sourceField) || !ViewModel.SelectedRow.ContainsKey(targetField))
                    continue;

                // Get current target value
                var targetValue = ViewModel.SelectedRow[targetField];

                // Update SelectedRow dictionary
                ViewModel.SelectedRow[sourceField] = targetValue;

                // Also update the EditableProperty collection for display
                var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == sourceField);
                if (sourceProperty != null)
                {
                    sourceProperty.Value = targetValue;
                }
            }

            // Write the source's original values to target fields
            for (int i = 0; i < e.TargetFields.Count; i++)
            {
                string targetField = e.TargetFields[i];
                string sourceField = e.SourceFields[i];

                // Check if fields exist before swapping
                if (!ViewModel.SelectedRow.ContainsKey(targetField))
                    continue;

                // Write source's original value to target field
                if (sourceValues.ContainsKey(sourceField))
                {
                    ViewModel.SelectedRow[targetField] = sourceValues[sourceField];

                    // Also update the EditableProperty collection for display
                    var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == targetField);
                    if (targetProperty != null)
                    {
                        targetProperty.Value = sourceValues[sourceField];
                    }
                }
            }

            // Tabs are shown 1-based; slot indexes are shown as they arrive.
            ViewModel.StatusMessage = $"Swapped trade groups: Goods_{e.SourceSlotIndex} (Page {e.SourceTabIndex + 1}) ↔ Goods_{e.TargetSlotIndex} (Page {e.TargetTabIndex + 1})";

            // Refresh the trade window if open
            if (_npcShopTradeWindow != null && !_npcShopTradeWindow.IsClosed)
            {
                // Only the pop-out trade window is redrawn here.
                _npcShopTradeWindow.RefreshCurrentTab();
            }
        }

        /// <summary>
        /// Table 221 version of the two-phase group swap above, redrawing the pop-out item trade
        /// window.
        /// </summary>
        private void ItemTrade_ItemTradeGroupDropped(object? sender, ItemTradeGroupDroppedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null) return;

            // Collect values BEFORE any modifications
            var sourceValues = new Dictionary<string, object?>();
            foreach (var sourceField in e.SourceFields)
            {
                if (ViewModel.SelectedRow.ContainsKey(sourceField))
                {
                    sourceValues[sourceField] = ViewModel.SelectedRow[sourceField];
                }
            }

            // Copy target values into source fields
            for (int i = 0; i < e.SourceFields.Count; i++)
            {
                string sourceField = e.SourceFields[i];
                string targetField = e.TargetFields[i];

                // Check if fields exist before swapping
                if (!ViewModel.SelectedRow.ContainsKey(sourceField) || !ViewModel.SelectedRow.ContainsKey(targetField))
                    continue;

                // Get current target value
                var targetValue = ViewModel.SelectedRow[targetField];

                // Update SelectedRow dictionary
                ViewModel.SelectedRow[sourceField] = targetValue;

                // Also update the EditableProperty collection for display
                var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == sourceField);
                if (sourceProperty != null)
                {
                    sourceProperty.Value = targetValue;
                }
            }

            // Write the source's original values to target fields
            for (int i = 0; i < e.TargetFields.Count; i++)
            {
                string targetField = e.TargetFields[i];
                string sourceField = e.SourceFields[i];

                // Check if fields exist before swapping
                if (!ViewModel.SelectedRow.ContainsKey(targetField))
                    continue;

                // Write source's original value to target field
                if (sourceValues.ContainsKey(sourceField))
                {
                    ViewModel.SelectedRow[targetField] = sourceValues[sourceField];

                    // Also update the EditableProperty collection for display
                    var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == targetField);
                    if (targetProperty != null)
                    {
                        targetProperty.Value = sourceValues[sourceField];
                    }
                }
            }

            ViewModel.StatusMessage = $"Swapped item groups: Item_{e.SourceSlotIndex} (Tab {e.SourceTabIndex + 1}) ↔ Item_{e.TargetSlotIndex} (Tab {e.TargetTabIndex + 1})";

            // Refresh the trade window if open
            if (_itemTradeWindow != null && !_itemTradeWindow.IsClosed)
            {
                _itemTradeWindow.RefreshCurrentTab();
            }
        }

        /// <summary>
        /// Shows the machine's hardware ID in a small modal dialog with Copy and Close buttons; an
        /// empty ID or an exception gives a message box instead.
        /// </summary>
        private void DeviceId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var hardwareId = Services.HardwareHelper.GetHardwareId();
                if (!string.IsNullOrEmpty(hardwareId))
                {
                    // Create a dialog with HWID and Copy button
                    var dialog = new Window
                    {
                        Title = "Hardware ID",
                        Width = 450,
                        Height = 250,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this,
                        ResizeMode = ResizeMode.NoResize,
                        Background = System.Windows.Media.Brushes.White
                    };
                    
                    var stackPanel = new StackPanel 
                    { 
                        Margin = new Thickness(20),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    
                    // Title
                    var titleText = new TextBlock 
                    { 
                        Text = "Hardware ID (HWID):", 
                        FontWeight = FontWeights.Bold, 
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 10)
                    };
                    
                    // HWID value in TextBox for easy selection
                    var hwidTextBox = new TextBox
                    {
                        Text = hardwareId,
                        IsReadOnly = true,
                        FontSize = 18,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Padding = new Thickness(10, 8, 10, 8),
                        Margin = new Thickness(0, 0, 0, 10),
                        BorderThickness = new Thickness(2),
                        BorderBrush = System.Windows.Media.Brushes.LightBlue
                    };
                    
                    // Instruction text
                    var instructionText = new TextBlock
                    {
                        Text = "(Mã này dùng để tạo license cho máy tính)",
                        FontStyle = FontStyles.Italic,
                        FontSize = 11,
                        Foreground = System.Windows.Media.Brushes.Gray,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 20)
                    };
                    
                    // Copy button
                    var copyButton = new Button
                    {
                        Content = "Copy",
                        Width = 90,
                        Height = 32,
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 10, 0),
                        Cursor = Cursors.Hand
                    };
                    
                    // Close button
                    var closeButton = new Button
                    {
                        Content = "Close",
                        Width = 90,
                        Height = 32,
                        FontSize = 13,
                        Cursor = Cursors.Hand
                    };
                    
                    // Button actions
                    copyButton.Click += (s, ev) => 
                    {
                        // The copy handler captures hardwareId, so it copies the value read when
                        // the dialog opened.
                        System.Windows.Clipboard.SetText(hardwareId);
                        MessageBox.Show("Đã copy Hardware ID vào clipboard!", "Copy Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    };
                    
                    closeButton.Click += (s, ev) => dialog.Close();
                    
                    stackPanel.Children.Add(titleText);
                    stackPanel.Children.Add(hwidTextBox);
                    stackPanel.Children.Add(instructionText);

                    // Button panel with copy and close buttons
                    var buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    buttonPanel.Children.Add(copyButton);
                    buttonPanel.Children.Add(closeButton);
                    stackPanel.Children.Add(buttonPanel);

                    dialog.Content = stackPanel;
                    // Modal: the main window is blocked until the dialog closes.
                    dialog.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Không thể lấy Hardware ID.", "Hardware ID",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi lấy Hardware ID:\n{ex.Message}", "Hardware ID Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the license check again on demand and shows its result, the hardware ID and any
        /// remaining trial days in a modal dialog; the wait cursor is shown for the duration of the
        /// check.
        /// </summary>
        private async void LicenseInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var hardwareId = Services.HardwareHelper.GetHardwareId();
                if (string.IsNullOrEmpty(hardwareId))
                {
                    MessageBox.Show("Không thể lấy Hardware ID.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Show loading
                this.Cursor = System.Windows.Input.Cursors.Wait;

                var (isValid, message, trialDaysLeft) = await Services.LicenseManager.Instance.CheckLicenseAsync(hardwareId);

                // The cursor is restored here on success and in the catch on failure.
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                var status = isValid ? "✓ Hợp lệ" : "✗ Không hợp lệ";
                var details = $"Status: {status}\n\n{message}\n\nHWID: {hardwareId}";

                // Trial days are added only when above 0.
                if (trialDaysLeft > 0)
                    details += $"\n\nChế độ dùng thử: {trialDaysLeft} ngày còn lại";

                // Create custom dialog with copy button
                var dialog = new Window
                {
                    Title = "License Information",
                    Width = 500,
                    Height = 350,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize,
                    Background = System.Windows.Media.Brushes.White
                };

                var stackPanel = new StackPanel
                {
                    Margin = new Thickness(20),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Icon and title
                var icon = new TextBlock
                {
                    Text = isValid ? "✓" : "⚠",
                    FontSize = 48,
                    FontWeight = FontWeights.Bold,
                    Foreground = isValid ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Orange,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 20)
                };

                // License details
                var textBlock = new TextBlock
                {
                    Text = details,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 20),
                    TextAlignment = TextAlignment.Left
                };

                // Button panel
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                var copyButton = new Button
                {
                    Content = "Copy HWID",
                    Width = 100,
                    Height = 32,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 10, 0),
                    Cursor = Cursors.Hand
                };

                var closeButton = new Button
                {
                    Content = "Close",
                    Width = 100,
                    Height = 32,
                    FontSize = 13,
                    Cursor = Cursors.Hand
                };

                // Button actions
                copyButton.Click += (s, ev) =>
                {
                    System.Windows.Clipboard.SetText(hardwareId);
                    MessageBox.Show("Đã copy HWID vào clipboard!", "Copy Success", MessageBoxButton.OK, MessageBoxImage.Information);
                };

                closeButton.Click += (s, ev) => dialog.Close();

                buttonPanel.Children.Add(copyButton);
                buttonPanel.Children.Add(closeButton);

                stackPanel.Children.Add(icon);
                stackPanel.Children.Add(textBlock);
                stackPanel.Children.Add(buttonPanel);

                dialog.Content = stackPanel;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                MessageBox.Show($"Lỗi: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("JD Elements Editor v1.0\n\n" +
                          "A tool for editing Jade Dynasty elements.data files.\n\n" +
                          "Features:\n" +
                          "- Load and parse .cfg configuration files\n" +
                          "- Read and write .data binary files\n" +
                          "- Edit element properties\n" +
                          "- Add/Delete rows\n" +
                          "- Search functionality\n\n" +
                          "© 2025",
                "About JD Elements Editor",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #region Account Menu Event Handlers

        /// <summary>
        /// Handle Account Login menu click - Show login window
        /// </summary>
        private void AccountLogin_Click(object sender, RoutedEventArgs e)
        {
            // The login dialog is modal and owned by this window; only a dialog result of true
            // switches the UI to logged in.
            var loginWindow = new Windows.LoginWindow();
            loginWindow.Owner = this;

            if (loginWindow.ShowDialog() == true)
            {
                // Login successful - update UI to reflect logged in state
                UpdateLoginState(true);
            }
        }

        /// <summary>
        /// Handle Account Register menu click - Show register window
        /// </summary>
        private void AccountRegister_Click(object sender, RoutedEventArgs e)
        {
            var registerWindow = new Windows.RegisterWindow();
            registerWindow.Owner = this;
            // Registration does not change the login state.
            registerWindow.ShowDialog();
        }

        /// <summary>
        /// Handle Account Logout menu click - Clear session and update UI
        /// </summary>
        private void AccountLogout_Click(object sender, RoutedEventArgs e)
        {
            // Logging out asks first; on Yes the saved credentials are cleared, so the next start
            // does not log in automatically.
            var result = MessageBox.Show(
                "Bạn có chắc muốn đăng xuất?\nPreview sẽ bị khóa cho đến khi đăng nhập lại.",
                "Đăng xuất",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Clear saved credentials
                Services.SecureStorage.ClearCredentials();

                // Update UI to reflect logged out state
                UpdateLoginState(false);
                MessageBox.Show("Đã đăng xuất thành công.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Update UI state to reflect login/logout status
        /// </summary>
        private void UpdateLoginState(bool loggedIn)
        {
            // Enables the Preview group box and the logout item only when logged in, Login and
            // Register only when logged out, and rebuilds the title from the user name or the
            // default.
            _isLoggedIn = loggedIn;

            // Enable/disable Preview tab controls
            PreviewGroupBox.IsEnabled = loggedIn;
            // Logged out, the previews are disabled and drawn at half opacity.
            PreviewGroupBox.Opacity = loggedIn ? 1.0 : 0.5;

            // Update menu item states
            MenuLogin.IsEnabled = !loggedIn;
            MenuRegister.IsEnabled = !loggedIn;
            MenuLogout.IsEnabled = loggedIn;

            // Update menu header to show username when logged in
            if (loggedIn)
            {
                // A null user name shows "Account" in the menu header; the title is rebuilt here
                // and then marked for unsaved changes below.
                var userName = Services.LicenseManager.Instance.GetCurrentUserName();
                AccountMenu.Header = $"👤 {userName ?? "Account"}";
                Title = $"JD Elements Editor - {userName}";
            }
            else
            {
                AccountMenu.Header = "_Account";
                // MainWindow_Loaded calls this with false right after the license check, so the
                // title set by that check is replaced by the default until a login succeeds.
                Title = "JD Elements Editor";
            }

            UpdateWindowTitle();
        }

        /// <summary>
        /// Try auto-login with saved credentials on app startup
        /// </summary>
        private async Task TryAutoLoginAsync()
        {
            // Only saved credentials with RememberMe set are tried; without them the window stays
            // logged out.
            var credentials = Services.SecureStorage.LoadCredentials();
            if (credentials != null && credentials.RememberMe)
            {
                System.Diagnostics.Debug.WriteLine("[AutoLogin] Đang thử đăng nhập tự động...");

                // A missing hardware ID is sent as an empty string.
                var hwid = Services.HardwareHelper.GetHardwareId();
                var (isValid, message, daysLeft) = await Services.LicenseManager.Instance
                    .LoginAsync(credentials.Email, credentials.Password, hwid ?? "");

                if (isValid)
                {
                    UpdateLoginState(true);
                    System.Diagnostics.Debug.WriteLine($"[AutoLogin] Thành công: {credentials.Email}");
                }
                else
                {
                    // A rejected login also deletes the saved credentials, so it is not retried on
                    // the next start.
                    System.Diagnostics.Debug.WriteLine($"[AutoLogin] Thất bại: {message}");
                    // Clear invalid credentials
                    Services.SecureStorage.ClearCredentials();
                }
            }
        }

        #endregion

        // Path Icon Preview Methods
        private void OpenPathIconPreview_Click(object sender, RoutedEventArgs e)
        {
            // The menu entry and the icon path button open the same window.
            OpenPathIconPreviewWindow();
        }

        private void IconPathIdButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPathIconPreviewWindow();
        }

        private void OpenPathIconPreviewWindow()
        {
            try
            {
                // A window is created when there is none or it is no longer loaded; otherwise the
                // existing one is activated. Unlike the shop windows, this one is owned by the
                // main window.
                if (_pathIconPreviewWindow == null || !_pathIconPreviewWindow.IsLoaded)
                {
                    _pathIconPreviewWindow = new PathIconPreviewWindow();
                    _pathIconPreviewWindow.Owner = this;
                    // Selecting an icon writes Icon_Path_ID and closes the window.
                    _pathIconPreviewWindow.IconSelectedWithDetails += PathIconPreviewWindow_IconSelectedWithDetails;
                    _pathIconPreviewWindow.Closed += (s, args) => _pathIconPreviewWindow = null;

                    // Disable for trial expired user (view-only mode)
                    if (_isTrialExpired)
                    {
                        _pathIconPreviewWindow.IsEnabled = false;
                        _pathIconPreviewWindow.Opacity = 0.6;
                        _pathIconPreviewWindow.Title += " (🔒 Chỉ xem - Trial hết hạn)";
                    }

                    _pathIconPreviewWindow.Show();
                }
                else
                {
                    _pathIconPreviewWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Path Icon Preview: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the chosen icon ID into the selected record's Icon_Path_ID property, matched
        /// case-insensitively, then closes the picker whether or not the field was found.
        /// </summary>
        private void PathIconPreviewWindow_IconSelectedWithDetails(object? sender, IconSelectionEventArgs e)
        {
            try
            {
                // Update the current record's Icon_Path_ID field
                if (ViewModel?.SelectedRow == null) return;

                var iconPathIdProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => 
                    p.Key.Equals("Icon_Path_ID", StringComparison.OrdinalIgnoreCase));

                if (iconPathIdProperty != null)
                {
                    iconPathIdProperty.Value = e.IconId;

                    // Refresh the data display
                    if (RecordDetailsItemsControl != null)
                    {
                        // Items.Refresh regenerates the details list so the new value shows.
                        RecordDetailsItemsControl.Items.Refresh();
                    }

                    MessageBox.Show($"Đã cập nhật Icon_Path_ID = {e.IconId}", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Không tìm thấy trường Icon_Path_ID trong record hiện tại.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Close the popup window
                if (_pathIconPreviewWindow != null)
                {
                    _pathIconPreviewWindow.Close();
                    // The Closed handler also clears the field; clearing it here too leaves it
                    // null either way.
                    _pathIconPreviewWindow = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating icon: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lấy danh sách tất cả các Type và mô tả
        /// </summary>
        private List<AddonTypeInfo> GetAddonTypes()
        {
            // A new list is built on each call; it feeds the type combo box, the Value_2 lock and
            // the Count auto-fill. Six types take two parameters: 34, 35, 38, 61, 62 and 255; all
            // others take one, and numbers not listed, such as 28, 30 or 46, have no entry.
            return new List<AddonTypeInfo>
            {
                // Type từ 1-33: Chỉ cần 1 parameter (value)
                new AddonTypeInfo(1, "HP+", "Tăng HP tối đa", 1, ""),
                new AddonTypeInfo(2, "MP+", "Tăng MP tối đa", 1, ""),
                new AddonTypeInfo(3, "Damage+", "Tăng sát thương (Damage)", 1, ""),
                new AddonTypeInfo(4, "Defense+", "Tăng phòng thủ vật lý (Defense)", 1, ""),
                new AddonTypeInfo(5, "Attack+", "Tăng tấn công vật lý (Attack)", 1, ""),
                new AddonTypeInfo(6, "Armor+", "Tăng giáp (Armor)", 1, ""),
                new AddonTypeInfo(7, "Crit Rate+", "Tăng tỷ lệ chí mạng (%)", 1, ""),
                new AddonTypeInfo(8, "Crit Damage+", "Tăng sát thương chí mạng (%)", 1, ""),
                new AddonTypeInfo(9, "Metal Res+", "Tăng kháng Kim (Metal)", 1, ""),
                new AddonTypeInfo(10, "Wood Res+", "Tăng kháng Mộc (Wood)", 1, ""),
                new AddonTypeInfo(11, "Water Res+", "Tăng kháng Thủy (Water)", 1, ""),
                new AddonTypeInfo(12, "Fire Res+", "Tăng kháng Hỏa (Fire)", 1, ""),
                new AddonTypeInfo(13, "Earth Res+", "Tăng kháng Thổ (Earth)", 1, ""),
                new AddonTypeInfo(14, "All Res+", "Tăng kháng tất cả nguyên tố", 1, ""),
                new AddonTypeInfo(15, "HP% +", "Tăng HP theo %", 1, ""),
                new AddonTypeInfo(16, "MP% +", "Tăng MP theo %", 1, ""),
                new AddonTypeInfo(17, "Damage% +", "Tăng damage theo %", 1, ""),
                new AddonTypeInfo(18, "Defense% +", "Tăng defense theo %", 1, ""),
                new AddonTypeInfo(19, "Metal Res% +", "Tăng kháng Kim theo %", 1, ""),
                new AddonTypeInfo(20, "Wood Res% +", "Tăng kháng Mộc theo %", 1, ""),
                new AddonTypeInfo(21, "Water Res% +", "Tăng kháng Thủy theo %", 1, ""),
                new AddonTypeInfo(22, "Fire Res% +", "Tăng kháng Hỏa theo %", 1, ""),
                new AddonTypeInfo(23, "Earth Res% +", "Tăng kháng Thổ theo %", 1, ""),
                new AddonTypeInfo(24, "All Res% +", "Tăng kháng tất cả theo %", 1, ""),
                new AddonTypeInfo(25, "Run Speed+", "Tăng tốc độ chạy", 1, ""),
                new AddonTypeInfo(26, "HP Regen% +", "Tăng HP hồi phục theo %", 1, ""),
                new AddonTypeInfo(27, "MP Regen% +", "Tăng MP hồi phục theo %", 1, ""),
                new AddonTypeInfo(29, "EXP% +", "Tăng EXP nhận được (%)", 1, ""),
                new AddonTypeInfo(31, "Money% +", "Tăng tiền nhận được (%)", 1, ""),
                new AddonTypeInfo(32, "Dmg Reduce+", "Giảm sát thương nhận (điểm)", 1, ""),
                new AddonTypeInfo(33, "Dmg Reduce% +", "Giảm sát thương nhận (%)", 1, ""),
                
                // Type 34-39: Cần 2 parameters (Skill ID, Level)
                new AddonTypeInfo(34, "Skill Level+", "Tăng cấp kỹ năng", 2, "Skill ID, Cấp tăng"),
                new AddonTypeInfo(35, "Skill CD-", "Giảm cooldown kỹ năng", 2, "Skill ID, Thời gian giảm (s)"),
                new AddonTypeInfo(36, "Spec Damage+", "Tăng sát thương đặc biệt", 1, ""),
                new AddonTypeInfo(37, "Mount Speed+", "Tăng tốc độ cưỡi", 1, ""),
                new AddonTypeInfo(38, "Learn Skill", "Học kỹ năng mới", 2, "Skill ID, Skill Level"),
                new AddonTypeInfo(39, "Talisman Auto", "Pháp bảo tự động", 1, "Config ID"),
                
                // Type 40-76
                new AddonTypeInfo(40, "Fly Speed+", "Tăng tốc độ bay", 1, ""),
                new AddonTypeInfo(41, "Anti-Crit+", "Tăng kháng chí mạng", 1, ""),
                new AddonTypeInfo(42, "Anti-Crit Dmg% +", "Giảm sát thương chí mạng nhận (%)", 1, ""),
                new AddonTypeInfo(43, "Skill Armor% +", "Tăng giáp kỹ năng (%)", 1, ""),
                new AddonTypeInfo(44, "Skill Attack% +", "Tăng tấn công kỹ năng (%)", 1, ""),
                new AddonTypeInfo(45, "Skill Damage+", "Tăng sát thương kỹ năng", 1, ""),
                new AddonTypeInfo(47, "Cult Defense Metal+", "Tăng phòng thủ tu chân Kim", 1, ""),
                new AddonTypeInfo(48, "Cult Defense Wood+", "Tăng phòng thủ tu chân Mộc", 1, ""),
                new AddonTypeInfo(49, "Cult Defense Water+", "Tăng phòng thủ tu chân Thủy", 1, ""),
                new AddonTypeInfo(50, "Cult Defense Fire+", "Tăng phòng thủ tu chân Hỏa", 1, ""),
                new AddonTypeInfo(51, "Cult Defense Earth+", "Tăng phòng thủ tu chân Thổ", 1, ""),
                new AddonTypeInfo(52, "Cult Defense All+", "Tăng phòng thủ tu chân tất cả", 1, ""),
                new AddonTypeInfo(53, "Pet Attack% +", "Tăng tấn công pet (%)", 1, ""),
                new AddonTypeInfo(54, "Pet Defense% +", "Tăng phòng thủ pet (%)", 1, ""),
                new AddonTypeInfo(55, "Anti-Diet+", "Kháng suy yếu", 1, ""),
                new AddonTypeInfo(56, "Ignore Def% +", "Xuyên giáp (%)", 1, ""),
                new AddonTypeInfo(57, "Dmg Change% +", "Thay đổi sát thương (%)", 1, ""),
                new AddonTypeInfo(58, "Cult Attack Metal+", "Tăng tấn công tu chân Kim", 1, ""),
                new AddonTypeInfo(59, "Cult Attack Wood+", "Tăng tấn công tu chân Mộc", 1, ""),
                new AddonTypeInfo(60, "Cult Attack Water+", "Tăng tấn công tu chân Thủy", 1, ""),
                new AddonTypeInfo(61, "Learn Skill Perm", "Học kỹ năng vĩnh viễn", 2, "Skill ID, Skill Level"),
                new AddonTypeInfo(62, "Trigger Skill", "Kích hoạt kỹ năng ngẫu nhiên", 2, "Skill ID, Tỷ lệ (%)"),
                new AddonTypeInfo(63, "DP+", "Tăng Divine Power (DP)", 1, ""),
                new AddonTypeInfo(64, "DP% +", "Tăng DP theo %", 1, ""),
                new AddonTypeInfo(65, "Metal Res Pro+", "Thành thạo kháng Kim", 1, ""),
                new AddonTypeInfo(66, "Wood Res Pro+", "Thành thạo kháng Mộc", 1, ""),
                new AddonTypeInfo(67, "Water Res Pro+", "Thành thạo kháng Thủy", 1, ""),
                new AddonTypeInfo(68, "Fire Res Pro+", "Thành thạo kháng Hỏa", 1, ""),
                new AddonTypeInfo(69, "Earth Res Pro+", "Thành thạo kháng Thổ", 1, ""),
                new AddonTypeInfo(70, "All Res Pro+", "Thành thạo kháng tất cả", 1, ""),
                new AddonTypeInfo(71, "Metal Res Ten+", "Kiên cố kháng Kim", 1, ""),
                new AddonTypeInfo(72, "Wood Res Ten+", "Kiên cố kháng Mộc", 1, ""),
                new AddonTypeInfo(73, "Water Res Ten+", "Kiên cố kháng Thủy", 1, ""),
                new AddonTypeInfo(74, "Fire Res Ten+", "Kiên cố kháng Hỏa", 1, ""),
                new AddonTypeInfo(75, "Earth Res Ten+", "Kiên cố kháng Thổ", 1, ""),
                new AddonTypeInfo(76, "All Res Ten+", "Kiên cố kháng tất cả", 1, ""),
                
                // Type 255: Skill Stone - Need 2 parameters (Skill ID, Skill Level)
                new AddonTypeInfo(255, "Skill Stone", "Đá kỹ năng (học skill tạm thời)", 2, "Skill ID, Skill Level")
            };
        }
        
        /// <summary>
        /// Lấy danh sách tất cả các Perm Stone Type và mô tả
        /// </summary>
        private List<PropertyTypeInfo> GetPropertyTypes()
        {
            // A new list on each call, feeding the perm stone type combo box; its 35 entries cover
            // every type from 0 to 34 without gaps.
            return new List<PropertyTypeInfo>
            {
                new PropertyTypeInfo(0, "DAMAGE", "Sát thương"),
                new PropertyTypeInfo(1, "DEF", "Phòng ngự"),
                new PropertyTypeInfo(2, "HP", "Sinh lực"),
                new PropertyTypeInfo(3, "MP", "Mana"),
                new PropertyTypeInfo(4, "ATTACK", "Công kích"),
                new PropertyTypeInfo(5, "ARMOR", "Giáp"),
                new PropertyTypeInfo(6, "CRIT_RATE", "Tỷ lệ bạo kích"),
                new PropertyTypeInfo(7, "CRIT_ANTI", "Kháng bạo kích"),
                new PropertyTypeInfo(8, "CRIT_DAMAGE", "Sát thương bạo kích"),
                new PropertyTypeInfo(9, "CRIT_DAMAGE_ANTI", "Kháng ST bạo kích"),
                new PropertyTypeInfo(10, "SKILL_ATTACK_RATE", "Công kích kỹ năng"),
                new PropertyTypeInfo(11, "SKILL_ARMOR_RATE", "Phòng thủ kỹ năng"),
                new PropertyTypeInfo(12, "RESISTANCE_1", "Kháng 1 (Kim)"),
                new PropertyTypeInfo(13, "RESISTANCE_2", "Kháng 2 (Mộc)"),
                new PropertyTypeInfo(14, "RESISTANCE_3", "Kháng 3 (Thủy)"),
                new PropertyTypeInfo(15, "RESISTANCE_4", "Kháng 4 (Hỏa)"),
                new PropertyTypeInfo(16, "RESISTANCE_5", "Kháng 5 (Thổ)"),
                new PropertyTypeInfo(17, "CULT_DEFANCE_1", "Phòng thủ phái 1"),
                new PropertyTypeInfo(18, "CULT_DEFANCE_2", "Phòng thủ phái 2"),
                new PropertyTypeInfo(19, "CULT_DEFANCE_3", "Phòng thủ phái 3"),
                new PropertyTypeInfo(20, "CULT_ATTACK_1", "Công kích phái 1"),
                new PropertyTypeInfo(21, "CULT_ATTACK_2", "Công kích phái 2"),
                new PropertyTypeInfo(22, "CULT_ATTACK_3", "Công kích phái 3"),
                new PropertyTypeInfo(23, "SKILLED_1", "Tinh thông 1"),
                new PropertyTypeInfo(24, "SKILLED_2", "Tinh thông 2"),
                new PropertyTypeInfo(25, "SKILLED_3", "Tinh thông 3"),
                new PropertyTypeInfo(26, "SKILLED_4", "Tinh thông 4"),
                new PropertyTypeInfo(27, "SKILLED_5", "Tinh thông 5"),
                new PropertyTypeInfo(28, "TOUGHNESS_1", "Cường hóa 1"),
                new PropertyTypeInfo(29, "TOUGHNESS_2", "Cường hóa 2"),
                new PropertyTypeInfo(30, "TOUGHNESS_3", "Cường hóa 3"),
                new PropertyTypeInfo(31, "TOUGHNESS_4", "Cường hóa 4"),
                new PropertyTypeInfo(32, "TOUGHNESS_5", "Cường hóa 5"),
                new PropertyTypeInfo(33, "MOVE_SPEED", "Tốc độ di chuyển"),
                new PropertyTypeInfo(34, "FLY_SPEED", "Tốc độ bay")
            };
        }
        
        /// <summary>
        /// Fills the combo box each time it loads and shows the description of a value already
        /// selected.
        /// </summary>
        private void AddonTypeComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Set the items source
                var types = GetAddonTypes();
                comboBox.ItemsSource = types;
                
                // Update description if already selected
                if (comboBox.SelectedValue != null)
                {
                    UpdateAddonTypeDescription(comboBox);
                }
            }
        }
        
        private void AddonTypeDescription_Loaded(object sender, RoutedEventArgs e)
        {
            // Find parent StackPanel to locate associated ComboBox
            if (sender is TextBlock descriptionTextBlock)
            {
                var parent = VisualTreeHelper.GetParent(descriptionTextBlock);
                // Walks up the visual tree to the nearest StackPanel and uses its first ComboBox;
                // nothing happens if there is none or nothing is selected.
                while (parent != null && !(parent is StackPanel))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                
                if (parent is StackPanel stackPanel)
                {
                    var comboBox = stackPanel.Children.OfType<ComboBox>().FirstOrDefault();
                    if (comboBox != null && comboBox.SelectedValue != null)
                    {
                        UpdateAddonTypeDescription(comboBox);
                    }
                }
            }
        }
        
        /// <summary>
        /// Selecting a type updates the description next to the box and sets the record's Count to
        /// that type's parameter count, e.g. 2 for type 38.
        /// </summary>
        private void AddonTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && 
                comboBox.SelectedItem is AddonTypeInfo selectedType)
            {
                UpdateAddonTypeDescription(comboBox);
                
                // Update Count field
                if (ViewModel?.SelectedRow != null)
                {
                    var countProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => 
                        p.Key.Equals("Count", StringComparison.OrdinalIgnoreCase));
                    
                    if (countProperty != null)
                    {
                        countProperty.Value = selectedType.ParamCount;
                    }
                }
            }
        }
        
        /// <summary>
        /// Needs the combo box's direct visual parent to be a StackPanel; its first TextBlock gets
        /// the description and "(Count: N)", plus a second line with the parameter list when the
        /// type has one, as type 34 does.
        /// </summary>
        private void UpdateAddonTypeDescription(ComboBox comboBox)
        {
            // Find the associated TextBlock
            var parent = VisualTreeHelper.GetParent(comboBox);
            if (parent is StackPanel stackPanel)
            {
                var descriptionTextBlock = stackPanel.Children.OfType<TextBlock>().FirstOrDefault();
                if (descriptionTextBlock != null && 
                    comboBox.SelectedItem is AddonTypeInfo selectedType)
                {
                    descriptionTextBlock.Text = $"{selectedType.Description} (Count: {selectedType.ParamCount})";
                    if (!string.IsNullOrEmpty(selectedType.ParamDescription))
                    {
                        descriptionTextBlock.Text += $"\nTham số: {selectedType.ParamDescription}";
                    }
                }
            }
        }
        
        /// <summary>
        /// Same as the addon type box, with perm stone types and a description only.
        /// </summary>
        private void PropertyTypeComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Set the items source
                var types = GetPropertyTypes();
                comboBox.ItemsSource = types;
                
                // Update description if already selected
                if (comboBox.SelectedValue != null)
                {
                    UpdatePropertyTypeDescription(comboBox);
                }
            }
        }
        
        private void PropertyTypeDescription_Loaded(object sender, RoutedEventArgs e)
        {
            // Find parent StackPanel to locate associated ComboBox
            if (sender is TextBlock descriptionTextBlock)
            {
                var parent = VisualTreeHelper.GetParent(descriptionTextBlock);
                while (parent != null && !(parent is StackPanel))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                
                if (parent is StackPanel stackPanel)
                {
                    var comboBox = stackPanel.Children.OfType<ComboBox>().FirstOrDefault();
                    if (comboBox != null && comboBox.SelectedValue != null)
                    {
                        UpdatePropertyTypeDescription(comboBox);
                    }
                }
            }
        }
        
        private void PropertyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && 
                comboBox.SelectedItem is PropertyTypeInfo selectedType)
            {
                UpdatePropertyTypeDescription(comboBox);
            }
        }
        
        /// <summary>
        /// Same lookup rule as UpdateAddonTypeDescription; a null description shows as empty text.
        /// </summary>
        private void UpdatePropertyTypeDescription(ComboBox comboBox)
        {
            // Find the associated TextBlock
            var parent = VisualTreeHelper.GetParent(comboBox);
            if (parent is StackPanel stackPanel)
            {
                var descriptionTextBlock = stackPanel.Children.OfType<TextBlock>().FirstOrDefault();
                if (descriptionTextBlock != null && 
                    comboBox.SelectedItem is PropertyTypeInfo selectedType)
                {
                    descriptionTextBlock.Text = selectedType.Description ?? "";
                }
            }
        }
        
        #region NPC Shop Trade Control Event Handlers
        
        private void NpcShopTradeControl_ColumnFocusRequested(object? sender, string columnName)
        {
            // Handle column focus request from trade control
            NpcShopPreviewWindow_ColumnFocusRequested(sender, columnName);
        }
        
        private void NpcShopTradeControl_ItemQuickEditRequested(object? sender, ItemQuickEditEventArgs e)
        {
            // Handle quick edit request from trade control
            NpcShopPreviewWindow_ItemQuickEditRequested(sender, e);
        }
        
        /// <summary>
        /// Swaps trade groups of table 95 after a drop in the embedded control, one field pair at a
        /// time, then marks the record dirty, writes the version cache and redraws the control.
        /// </summary>
        private void NpcShopTradeControl_TradeGroupDropped(object? sender, TradeGroupDroppedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null)
                return;
            
            try
            {
                _isProcessingDragDrop = true;
                // Swap trade group values for NPC Trade Shop
                foreach (var sourceField in e.SourceFields)
                {
                    // Each source field is paired with the target at the index where that name
                    // first appears in SourceFields.
                    var targetField = e.TargetFields[e.SourceFields.IndexOf(sourceField)];
                    
                    // A pair is skipped when either field is missing from the row.
                    if (!ViewModel.SelectedRow.ContainsKey(sourceField) || !ViewModel.SelectedRow.ContainsKey(targetField))
                        continue;
                    
                    // Get current values
                    var sourceValue = ViewModel.SelectedRow[sourceField];
                    // Both values are read before either is written, so each pair is exchanged
                    // directly without a saved copy.
                    var targetValue = ViewModel.SelectedRow[targetField];
                    
                    // Update SelectedRow dictionary
                    ViewModel.SelectedRow[sourceField] = targetValue;
                    ViewModel.SelectedRow[targetField] = sourceValue;
                    
                    // Update the EditableProperty collection for display
                    var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == sourceField);
                    var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == targetField);
                    
                    if (sourceProperty != null) sourceProperty.Value = targetValue;
                    if (targetProperty != null) targetProperty.Value = sourceValue;
                }
                
                // Update status
                ViewModel.StatusMessage = $"Swapped trade groups: Tab{e.SourceTabIndex + 1}[{e.SourceSlotIndex + 1}] ↔ Tab{e.TargetTabIndex + 1}[{e.TargetSlotIndex + 1}]";
                
                // Mark dirty for save
                if (ViewModel.SelectedTable != null && ViewModel.SelectedTable.Id == 95 && !string.IsNullOrEmpty(ViewModel.DataPath) && ViewModel.SelectedRow.TryGetValue("ID", out var idObj) && idObj != null)
                {
                    // Marking needs table 95 to be selected, a data path and a non-null ID.
                    int recordId = ConvertToRecordId(idObj);
                    ViewModel.VersionCacheManager.MarkRecordDirty(95, recordId);
                    ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
                }
                
                // Refresh NpcShopTradeControl UI to show the swap
                if (NpcShopTradeControl != null)
                {
                    NpcShopTradeControl.RefreshCurrentTab();
                }
            }
            finally
            {
                _isProcessingDragDrop = false;
            }
        }

        private void NpcShopTradeControl_TradeSlotPasted(object? sender, EventArgs e)
        {
            // Flush edited data for NPC trade shop (Table 95) immediately so Save All will include changes
            SyncRecordToCacheAfterSlotPaste(95);
        }
        
        private void ItemTradeControl_TradeSlotPasted(object? sender, EventArgs e)
        {
            // Flush edited data for item trade (Table 221)
            SyncRecordToCacheAfterSlotPaste(221);
        }
        
        /// <summary>
        /// Marks the selected record dirty and writes it to the version cache after a slot paste,
        /// but only when the selected table is the one the paste came from, a data path is set and
        /// the row has an ID.
        /// </summary>
        private void SyncRecordToCacheAfterSlotPaste(int expectedTableId)
        {
            if (ViewModel?.SelectedRow == null)
                return;
            // A paste reported while another table is selected is ignored.
            if (ViewModel.SelectedTable == null || ViewModel.SelectedTable.Id != expectedTableId)
                return;
            if (string.IsNullOrEmpty(ViewModel.DataPath))
                return;
            
            if (!ViewModel.SelectedRow.TryGetValue("ID", out var idObj) || idObj == null)
                return;
            int recordId = ConvertToRecordId(idObj);
            
            // Mark dirty and refresh in-memory caches
            ViewModel.VersionCacheManager.MarkRecordDirty(expectedTableId, recordId);
            ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
            
            // Show small hint
            ViewModel.StatusMessage = "Slot pasted; changes will be saved with the file.";
        }
        
        #endregion
        #region Item Trade Control Event Handlers
        
        private void ItemTradeControl_ColumnFocusRequested(object? sender, string columnName)
        {
            // Handle column focus request from trade control
            NpcShopPreviewWindow_ColumnFocusRequested(sender, columnName);
        }
        
        private void ItemTradeControl_ItemQuickEditRequested(object? sender, ItemQuickEditEventArgs e)
        {
            // Handle quick edit request from trade control
            NpcShopPreviewWindow_ItemQuickEditRequested(sender, e);
        }
        
        /// <summary>
        /// Table 221 counterpart of NpcShopTradeControl_TradeGroupDropped: the same pairwise swap,
        /// dirty mark and redraw.
        /// </summary>
        private void ItemTradeControl_ItemTradeGroupDropped(object? sender, ItemTradeGroupDroppedEventArgs e)
        {
            if (ViewModel?.SelectedRow == null)
                return;
            
            try
            {
                _isProcessingDragDrop = true;
                // Swap item group values for Item Trade
                foreach (var sourceField in e.SourceFields)
                {
                    var targetField = e.TargetFields[e.SourceFields.IndexOf(sourceField)];
                    
                    if (!ViewModel.SelectedRow.ContainsKey(sourceField) || !ViewModel.SelectedRow.ContainsKey(targetField))
                        continue;
                    
                    // Get current values
                    var sourceValue = ViewModel.SelectedRow[sourceField];
                    var targetValue = ViewModel.SelectedRow[targetField];
                    
                    // Update SelectedRow dictionary
                    ViewModel.SelectedRow[sourceField] = targetValue;
                    ViewModel.SelectedRow[targetField] = sourceValue;
                    
                    // Update the EditableProperty collection for display
                    var sourceProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == sourceField);
                    var targetProperty = ViewModel.SelectedRowProperties.FirstOrDefault(p => p.Key == targetField);
                    
                    if (sourceProperty != null) sourceProperty.Value = targetValue;
                    if (targetProperty != null) targetProperty.Value = sourceValue;
                }
                
                // Update status
                ViewModel.StatusMessage = $"Swapped trade groups: Tab{e.SourceTabIndex + 1}[{e.SourceSlotIndex + 1}] ↔ Tab{e.TargetTabIndex + 1}[{e.TargetSlotIndex + 1}]";
                
                // Mark dirty for save
                if (ViewModel.SelectedTable != null && ViewModel.SelectedTable.Id == 221 && !string.IsNullOrEmpty(ViewModel.DataPath) && ViewModel.SelectedRow.TryGetValue("ID", out var idObj) && idObj != null)
                {
                    int recordId = ConvertToRecordId(idObj);
                    ViewModel.VersionCacheManager.MarkRecordDirty(221, recordId);
                    ViewModel.VersionCacheManager.UpdateRecordInCache(ViewModel.SelectedTable, ViewModel.SelectedRow, ViewModel.DataPath);
                }
                
                // Refresh ItemTradeControl UI to show the swap
                if (ItemTradeControl != null)
                {
                    ItemTradeControl.RefreshCurrentTab();
                }
            }
            finally
            {
                _isProcessingDragDrop = false;
            }
        }
        
        #endregion

        #region Animation Helpers
        
        /// <summary>
        /// Briefly thickens a group box border and fades it from a highlight colour back to its
        /// original colour.
        /// </summary>
        private void AnimateGroupBoxHighlight(GroupBox? groupBox, System.Windows.Media.Color highlightColor)
        {
            if (groupBox == null) return;
            
            var storyboard = new Storyboard();
            
            // Animate BorderThickness: 1 -> 3 -> 1
            var thicknessAnim = new ThicknessAnimation
            {
                From = new Thickness(1),
                To = new Thickness(3),
                Duration = TimeSpan.FromMilliseconds(200),
                AutoReverse = true
            };
            // The border grows from 1 to 3 and back, 200 ms each way; with the default
            // FillBehavior it stays at 1 afterwards.
            Storyboard.SetTarget(thicknessAnim, groupBox);
            Storyboard.SetTargetProperty(thicknessAnim, new PropertyPath(GroupBox.BorderThicknessProperty));
            storyboard.Children.Add(thicknessAnim);
            
            // Animate BorderBrush color: highlight color -> original color
            var originalColor = (groupBox.BorderBrush as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;
            // The colour fade starts at 200 ms and lasts 500 ms, ending at 700 ms on the original
            // colour; a border brush that is not a SolidColorBrush counts as gray.
            var colorAnim = new ColorAnimation
            {
                From = highlightColor,
                To = originalColor,
                Duration = TimeSpan.FromMilliseconds(500),
                BeginTime = TimeSpan.FromMilliseconds(200)
            };
            // Use a new brush since the existing one may be shared or frozen
            var newBrush = new SolidColorBrush(originalColor);
            // A new brush is put on the group box on every call, and the colour animation targets
            // that brush.
            groupBox.BorderBrush = newBrush;
            
            Storyboard.SetTarget(colorAnim, newBrush);
            Storyboard.SetTargetProperty(colorAnim, new PropertyPath(SolidColorBrush.ColorProperty));
            storyboard.Children.Add(colorAnim);
            
            storyboard.Begin();
        }
        
        private void TriggerTableSelectionAnimation()
        {
            var tablesGroupBox = FindName("TablesGroupBox") as GroupBox;
            if (tablesGroupBox != null)
            {
                // Blue highlight for the tables panel.
                AnimateGroupBoxHighlight(tablesGroupBox, System.Windows.Media.Color.FromRgb(33, 150, 243)); // Blue
            }
        }
        
        private void TriggerRecordSelectionAnimation()
        {
            var recordsGroupBox = FindName("RecordsGroupBox") as GroupBox;
            if (recordsGroupBox != null)
            {
                AnimateGroupBoxHighlight(recordsGroupBox, System.Windows.Media.Color.FromRgb(76, 175, 80)); // Green
            }
        }

        /// <summary>
        /// Pulses the selected item: scale up to 1.08 and opacity down to 0.6, each returning after
        /// 150 ms. An item without a generated container is not animated.
        /// </summary>
        private void AnimateSelectedListBoxItem(ListBox listBox)
        {
            if (listBox?.SelectedItem == null) return;
            
            var container = listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) as ListBoxItem;
            if (container == null) return;

            var scaleOutAnim = new DoubleAnimation
            {
                From = 1.0,
                To = 1.08,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true
            };
            
            var scaleOutAnimY = new DoubleAnimation
            {
                From = 1.0,
                To = 1.08,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true
            };
            
            var storyboard = new Storyboard();
            Storyboard.SetTarget(scaleOutAnim, container);
            // These paths need the container's RenderTransform to be a ScaleTransform.
            Storyboard.SetTargetProperty(scaleOutAnim, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));
            Storyboard.SetTarget(scaleOutAnimY, container);
            Storyboard.SetTargetProperty(scaleOutAnimY, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(scaleOutAnim);
            storyboard.Children.Add(scaleOutAnimY);

            // Opacity pulse
            var opacityAnim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.6,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true
            };
            Storyboard.SetTarget(opacityAnim, container);
            Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnim);
            
            storyboard.Begin();
        }

        /// <summary>
        /// Pulses each list that has a selection, together with its group box border.
        /// </summary>
        private void TriggerCurrentSelectionReminder()
        {
            if (TablesListBox?.SelectedItem != null)
            {
                AnimateSelectedListBoxItem(TablesListBox);
                AnimateGroupBoxHighlight(TablesGroupBox, System.Windows.Media.Color.FromRgb(33, 150, 243)); // Blue
            }
            if (RecordsListBox?.SelectedItem != null)
            {
                AnimateSelectedListBoxItem(RecordsListBox);
                AnimateGroupBoxHighlight(RecordsGroupBox, System.Windows.Media.Color.FromRgb(76, 175, 80)); // Green
            }
        }

        private void PreviewGroupBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the group box itself or on a plain Border, ScrollViewer or Grid
            // count; clicks on controls inside pass without the pulse.
            if (e.OriginalSource == sender ||
                e.OriginalSource is Border ||
                e.OriginalSource is ScrollViewer ||
                e.OriginalSource is Grid)
            {
                TriggerCurrentSelectionReminder();
            }
        }
        
        #endregion

        /// <summary>
        /// Disable preview controls for trial expired users (view-only mode)
        /// </summary>
        private void DisablePreviewInteraction()
        {
            // Disables and dims the embedded previews and marks the preview header as view-only;
            // an exception is only logged.
            try
            {
                // Disable all preview controls
                if (DropTablePreviewControl != null)
                {
                    DropTablePreviewControl.IsEnabled = false;
                    DropTablePreviewControl.Opacity = 0.6;
                }

                if (NpcShopPreviewControl != null)
                {
                    NpcShopPreviewControl.IsEnabled = false;
                    NpcShopPreviewControl.Opacity = 0.6;
                }

                if (NpcShopTradeControl != null)
                {
                    NpcShopTradeControl.IsEnabled = false;
                    NpcShopTradeControl.Opacity = 0.6;
                }

                if (ItemTradeControl != null)
                {
                    ItemTradeControl.IsEnabled = false;
                    ItemTradeControl.Opacity = 0.6;
                }

                if (MonsterDropPreviewControl != null)
                {
                    MonsterDropPreviewControl.IsEnabled = false;
                    MonsterDropPreviewControl.Opacity = 0.6;
                }

                // Add warning text to preview group box
                if (PreviewGroupBox != null)
                {
                    PreviewGroupBox.Header = "Preview (🔒 Chỉ xem - Trial hết hạn)";
                }

                System.Diagnostics.Debug.WriteLine("[License] Preview controls disabled - trial expired");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[License] Error disabling preview: {ex.Message}");
            }
        }
    }
}
