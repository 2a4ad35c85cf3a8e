/*
 * Lets the user pick services from a grid that is loaded on a background thread once the window
 * appears. The grid reads a collection view whose Filter re-reads the search box and the "only
 * selected" checkbox on every refresh, and those controls trigger that refresh when they change.
 * Rows are ticked by buttons, Space or double-click. Done collects every ticked item from the full
 * list, including rows the filter hides, into Result and closes with DialogResult true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace LorreMex;

public sealed partial class ServicePickerWindow : Window
{
    private readonly HashSet<string> _registered;
    private readonly DataGrid _grid;
    private readonly TextBox _search;
    private readonly CheckBox _onlySelected;
    private readonly TextBlock _loading;
    private readonly TextBlock _status;
    private ICollectionView? _view;

    /// <summary>
    /// Stays null unless Done runs after a non-empty load, so callers should check it alongside the
    /// dialog result.
    /// </summary>
    public List<ServiceInfo>? Result { get; private set; }

    /// <param name="registeredNames">이미 등록된 서비스(체크·비활성)</param>
    public ServicePickerWindow(IEnumerable<string> registeredNames)
    {
        // Names compare case-insensitively, so "Spooler" and "spooler" count as one entry; the set
        // is passed to the loader.
        _registered = new HashSet<string>(registeredNames, StringComparer.OrdinalIgnoreCase);

        Title = "추가 선택 화면 - 서비스 선택";
        Width = 1100; Height = 700; MinWidth = 700; MinHeight = 400;
        FontFamily = new FontFamily("Malgun Gothic");
        FontSize = 13; Background = Brushes2.Make("#FAFAFA");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        AppIcon.Apply(this);
        var root = XamlLoader.LoadElement("ServicePicker.xaml");
        Content = root;

        _grid = XamlLoader.Find<DataGrid>(root, "grid");
        _search = XamlLoader.Find<TextBox>(root, "txtSearch");
        _onlySelected = XamlLoader.Find<CheckBox>(root, "chkOnlySelected");
        _loading = XamlLoader.Find<TextBlock>(root, "txtLoading");
        _status = XamlLoader.Find<TextBlock>(root, "txtStatus");

        XamlLoader.Find<Button>(root, "btnAll").Click += (_, __) => SetVisibleSelected(true);
        XamlLoader.Find<Button>(root, "btnNone").Click += (_, __) => SetVisibleSelected(false);
        XamlLoader.Find<Button>(root, "btnDone").Click += (_, __) => Done();
        XamlLoader.Find<Button>(root, "btnCancel").Click += (_, __) => Close();
        // Refresh re-runs Filter over every item, so each keystroke re-filters the whole list.
        _search.TextChanged += (_, __) => _view?.Refresh();
        _onlySelected.Checked += (_, __) => _view?.Refresh();
        _onlySelected.Unchecked += (_, __) => _view?.Refresh();

        // 체크박스(Space) / 더블클릭으로 토글
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Space)
            {
                var hits = _grid.SelectedItems.Cast<ServiceInfo>().ToList();
                if (hits.Count > 0)
                {
                    // If every selected row is ticked, all are unticked; otherwise all become
                    // ticked. Example: two of three ticked gives three ticked.
                    bool target = !hits.All(x => x.IsSelected);
                    foreach (var s in hits) s.IsSelected = target;
                    // Handled only when rows are selected, so Space reaches the grid normally
                    // otherwise.
                    e.Handled = true;
                }
            }
        };
        _grid.MouseDoubleClick += (_, e) =>
        {
            // 셀의 체크박스 CheckBox 영역을 직접 더블클릭하면 이중 토글 방지
            if (e.OriginalSource is DependencyObject d
                && FindAncestor<CheckBox>(d) is not null)
                return;

            // Double-clicks outside a row, such as on a header, find no DataGridRow and change
            // nothing.
            var item = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as ServiceInfo;
            if (item is not null) item.IsSelected = !item.IsSelected;
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Loading waits for Loaded so the window is shown, with its loading text, before the work
        // starts.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading.Visibility = Visibility.Visible;
        var registered = _registered;
        // The await resumes on the UI thread, so the controls below can be touched directly.
        var list = await Task.Run(() => ServiceInfo.LoadAll(registered));

        _all = list;
        _view = CollectionViewSource.GetDefaultView(_all);
        _view.Filter = Filter;
        _view.SortDescriptions.Add(new SortDescription(nameof(ServiceInfo.DisplayName), ListSortDirection.Ascending));
        _grid.ItemsSource = _view;
        // Sorting the view does not draw the column's sort arrow, so the "이름" column is marked by
        // hand.
        foreach (var c in _grid.Columns)
            if ((string?)c.Header == "이름")
                c.SortDirection = ListSortDirection.Ascending;

        _loading.Visibility = Visibility.Collapsed;
        // An empty list is reported as a failed load.
        if (_all.Count == 0) _status.Text = "서비스 목록을 불러오지 못했습니다.";
    }

    private List<ServiceInfo> _all = new();

    private bool Filter(object o)
    {
        var s = (ServiceInfo)o;
        if (_onlySelected.IsChecked == true && !s.IsSelected) return false;
        // A query of only spaces trims to empty and lets every row through.
        var q = _search.Text?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        return Contains(s.DisplayName, q) || Contains(s.Description, q) || Contains(s.ServiceName, q);
    }

    /// <summary>
    /// Null or empty fields never match; the match ignores case.
    /// </summary>
    private static bool Contains(string text, string q)
        => !string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

    private void SetVisibleSelected(bool value)
    {
        if (_view is null) return;
        // Enumerating the view yields only rows that pass the filter, so All and None touch
        // visible rows only.
        foreach (ServiceInfo s in _view) s.IsSelected = value;
    }

    private void Done()
    {
        // Before loading ends, or with nothing loaded, the window closes as cancelled and Result
        // stays null.
        if (_view is null || _all.Count == 0) { Close(); return; }
        Result = _all.Where(s => s.IsSelected).OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        DialogResult = true;  // Close() 대신 — 모달 윈도우에서 Close()는 취소(false)로 닫힘
    }
}
