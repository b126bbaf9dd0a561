/*
 * Lets the user browse and pick an icon from the entries IconAtlasService.Instance returns. On
 * load every entry becomes an IconItem in _allIcons; the category combo box copies a
 * keyword-matched subset into _filteredIcons, and LoadPage shows one slice of that subset, sized
 * to the window. Typing in the search box bypasses paging and lists up to 200 matches from
 * _filteredIcons. Clicking an icon stores its id and name, and the Select button raises both
 * selection events without closing the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DalsaLix.Services;

namespace DalsaLix
{
    public partial class PathIconPreviewWindow : Window
    {
        public event EventHandler<int>? IconSelected;
        public event EventHandler<IconSelectionEventArgs>? IconSelectedWithDetails;

        /// <summary>
        /// Set only by clicking an icon, so it stays null until the first click; later clicks
        /// overwrite it.
        /// </summary>
        public int? SelectedIconId => _selectedIconId;
        public string? SelectedFileName { get; private set; }

        private List<IconItem> _allIcons = new();
        private List<IconItem> _filteredIcons = new();
        private int? _selectedIconId = null;
        private int _currentPage = 0;
        private int _iconsPerPage = 48;

        /// <summary>
        /// A category matches an icon when its file name contains any keyword. The first category
        /// shows everything, and the last ("Khác") the icons that no other category matches.
        /// </summary>
        private Dictionary<string, List<string>> _categories = new()
        {
            { "Tất cả", new List<string>() },
            { "Vũ khí (武器, 剑, 刀, 斧, 弓)", new List<string> { "武器", "剑", "刀", "斧", "弓", "锤", "枪", "戟", "棍", "鞭" } },
            { "Trang bị (装, 衣, 帽, 鞋, 护)", new List<string> { "装", "衣", "帽", "鞋", "护", "腰", "袍", "甲", "盔" } },
            { "Ngọc trang sức (石, 玉, 珠, 佩)", new List<string> { "石", "玉", "珠", "佩", "环", "镯", "链", "戒" } },
            { "Thuốc (丹, 药, 露, 水, 散)", new List<string> { "丹", "药", "露", "水", "散", "膏", "汤" } },
            { "Nguyên liệu (木, 铁, 线, 布, 皮, 砂)", new List<string> { "木", "铁", "线", "布", "皮", "砂", "岩", "丝", "锦", "绫" } },
            { "Kỹ năng (技能, 秘笈, 符)", new List<string> { "技能", "秘笈", "符", "诀", "法", "术" } },
            { "Thú cưỡi (坐骑, 飞行, 骑)", new List<string> { "坐骑", "飞行", "骑", "飞剑", "飞骑" } },
            { "Thú nuôi (宠物, 召唤)", new List<string> { "宠物", "召唤", "灵兽" } },
            { "Nhiệm vụ (任务, 信)", new List<string> { "任务", "信", "令", "券" } },
            { "Khác", new List<string>() }
        };

        public PathIconPreviewWindow()
        {
            InitializeComponent();
            Loaded += PathIconPreviewWindow_Loaded;
            SizeChanged += PathIconPreviewWindow_SizeChanged;
        }

        private void PathIconPreviewWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Tính số icon theo cột và hàng vừa với kích thước window
            double columnsWidth = IconItemsControl.ActualWidth;
            double rowsHeight = e.NewSize.Height - 150; 
            
            // Each icon cell is taken as 40 by 40 units; width comes from the grid's current
            // ActualWidth, height from the new window height less a fixed 150. A 400-wide grid in
            // a 550-high window gives 10 columns by 10 rows, so 100 icons per page. Math.Max keeps
            // both counts at least 1, so later divisions by _iconsPerPage never divide by zero.
            int columns = Math.Max(1, (int)(columnsWidth / 40)); 
            int rowsCount = Math.Max(1, (int)(rowsHeight / 40));
            int currentIconsPerPage = columns * rowsCount;

            // Resizes before icons exist are ignored and leave _iconsPerPage unchanged, so the
            // first page after loading uses whatever size was held then.
            if (currentIconsPerPage != _iconsPerPage && _allIcons.Count > 0)
            {
                // With 250 filtered icons, growing to 100 per page moves page 5 to (250 - 1) / 100
                // = 2, the last page.
                _iconsPerPage = currentIconsPerPage;
                // The current page number is kept, or the last page where the larger page size
                // leaves fewer pages. Search results stay as they are.
                if (string.IsNullOrEmpty(SearchTextBox.Text?.Trim()))
                    LoadPage(Math.Min(_currentPage, Math.Max(0, (_filteredIcons.Count - 1) / _iconsPerPage)));
            }
        }

        private void PathIconPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CategoryComboBox.ItemsSource = _categories.Keys;
            // If this raises SelectionChanged, the handler skips it because _allIcons is still
            // empty; LoadIcons applies the filter itself afterwards.
            CategoryComboBox.SelectedIndex = 0;

            LoadIcons();
        }

        private void LoadIcons()
        {
            try
            {
                // Each entry is a tuple of id, name and atlas bitmap, read as Item1 to Item3
                // below.
                var entries = IconAtlasService.Instance.GetAllIconEntries();

                // With no entries both lists stay empty, which also keeps the category and resize
                // handlers inactive.
                if (entries.Count == 0)
                {
                    MessageBox.Show("Không tìm thấy icon nào. Hãy kiểm tra thư mục icon/ có chứa path_data.csv, iconlist.txt và iconlist.dds.", 
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _allIcons.Clear();
                foreach (var entry in entries)
                {
                    _allIcons.Add(new IconItem
                    {
                        IconId = entry.Item1,
                        DdsName = entry.Item2,
                        AtlasBitmap = entry.Item3
                    });
                }

                _filteredIcons = new List<IconItem>(_allIcons);
                Title = $"Path Icon Preview - {_allIcons.Count} icons total";
                ApplyCategoryFilter();
            }
            catch (Exception ex)
            {
                // Any failure in loading or filtering ends here with a message; icons already
                // added stay in _allIcons.
                MessageBox.Show($"Error loading icons: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyCategoryFilter()
        {
            // No selection is treated as the show-everything category.
            string selectedCategory = CategoryComboBox.SelectedItem?.ToString() ?? "Tất cả";
            if (selectedCategory == "Tất cả")
            {
                _filteredIcons = new List<IconItem>(_allIcons);
            }
            else if (selectedCategory == "Khác")
            {
                // The empty first and last lists add nothing, so this is the union of the real
                // keywords; Contains here is ordinal and case-sensitive.
                var allKeywords = _categories.Values.SelectMany(k => k).ToList();
                _filteredIcons = _allIcons
                    .Where(icon => !allKeywords.Any(keyword => icon.DdsName.Contains(keyword)))
                    .ToList();
            }
            else if (_categories.ContainsKey(selectedCategory))
            {
                var keywords = _categories[selectedCategory];
                _filteredIcons = _allIcons
                    .Where(icon => keywords.Any(keyword => icon.DdsName.Contains(keyword)))
                    .ToList();
            }

            Title = $"Path Icon Preview - {_filteredIcons.Count} / {_allIcons.Count} icons";
            LoadPage(0);
        }

        private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_allIcons.Count > 0)
            {
                // Clearing the search first makes the new category show as pages; if the box held
                // text, its TextChanged handler runs LoadPage(0) on the old subset before the
                // filter below replaces it.
                SearchTextBox.Text = "";
                ApplyCategoryFilter();
            }
        }

        private void LoadPage(int pageIndex)
        {
            _currentPage = pageIndex;
            var sourceList = _filteredIcons;

            int startIndex = pageIndex * _iconsPerPage;
            // With 100 icons at 48 per page, page 2 starts at 96 and holds min(48, 4) = 4 icons; a
            // start past the end gives count <= 0.
            int count = Math.Min(_iconsPerPage, sourceList.Count - startIndex);

            if (count <= 0)
            {
                // An empty page clears the grid, the page label and both buttons.
                IconItemsControl.ItemsSource = null;
                PageInfoTextBlock.Text = "Page 0 / 0";
                PrevPageButton.IsEnabled = false;
                NextPageButton.IsEnabled = false;
                return;
            }

            var pageIcons = sourceList.Skip(startIndex).Take(count).ToList();

            IconItemsControl.ItemsSource = pageIcons;

            // Update page info
            int totalPages = (sourceList.Count + _iconsPerPage - 1) / _iconsPerPage;
            PageInfoTextBlock.Text = $"Page {_currentPage + 1} / {totalPages}";
            PrevPageButton.IsEnabled = _currentPage > 0;
            NextPageButton.IsEnabled = (startIndex + count) < sourceList.Count;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = SearchTextBox.Text?.Trim() ?? "";
            
            // An emptied search returns to the first page of the current category, not the page
            // shown before searching.
            if (string.IsNullOrEmpty(searchText))
            {
                LoadPage(0);
                return;
            }

            // Text that parses as an int searches ids by substring of their decimal form, so "12"
            // matches 12, 120 and 312; other text matches names case-insensitively.
            bool isIdSearch = int.TryParse(searchText, out int searchId);
            
            var searchResults = isIdSearch 
                ? _filteredIcons.Where(icon => icon.IconId.ToString().Contains(searchText)).Take(200).ToList()
                : _filteredIcons.Where(icon => icon.DdsName.Contains(searchText, StringComparison.OrdinalIgnoreCase)).Take(200).ToList();

            // Results replace the grid without paging: both buttons are disabled and _currentPage
            // keeps its old value until the text is cleared.
            IconItemsControl.ItemsSource = searchResults;
            string searchType = isIdSearch ? "ID" : "filename";
            PageInfoTextBlock.Text = $"Found {searchResults.Count} results (by {searchType})";
            PrevPageButton.IsEnabled = false;
            NextPageButton.IsEnabled = false;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 0)
            {
                LoadPage(_currentPage - 1);
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (_filteredIcons.Count + _iconsPerPage - 1) / _iconsPerPage;
            if (_currentPage < totalPages - 1)
            {
                LoadPage(_currentPage + 1);
            }
        }

        private void IconBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Works only on a Border whose DataContext is an IconItem; the click records the
            // selection and enables Select but raises no event.
            if (sender is Border border && border.DataContext is IconItem icon)
            {
                _selectedIconId = icon.IconId;
                SelectedFileName = icon.DdsName;
                SelectedIdTextBlock.Text = $"Icon_Path_ID: {icon.IconId} | {icon.DdsName}";
                SelectButton.IsEnabled = true;
            }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the id and a non-empty name are needed; an icon click sets them together.
            if (_selectedIconId.HasValue && !string.IsNullOrEmpty(SelectedFileName))
            {
                var eventArgs = new IconSelectionEventArgs
                {
                    IconId = _selectedIconId.Value,
                    IconFileName = SelectedFileName,
                    IconFilePath = ""
                };

                // IconFilePath is always empty from this window, and the detailed event is raised
                // before the id-only one.
                IconSelectedWithDetails?.Invoke(this, eventArgs);
                IconSelected?.Invoke(this, _selectedIconId.Value);
            }
        }

        public class IconItem
        {
            public int IconId { get; set; }
            public string DdsName { get; set; } = string.Empty;
            public string ImagePath { get; set; } = string.Empty;
            public BitmapSource? AtlasBitmap { get; set; }
            public string FileName => DdsName;
        }

    }

    /// <summary>
    /// Carries the chosen icon's id and name to IconSelectedWithDetails handlers.
    /// </summary>
    public class IconSelectionEventArgs : EventArgs
    {
        public int IconId { get; set; }
        public string IconFileName { get; set; } = string.Empty;
        public string IconFilePath { get; set; } = string.Empty;
    }
}
