/*
 * Builds and shows the store and inventory sections. Each view is created once and given the
 * locale, a token provider and a portal URL provider, then reports back through events. A purchase
 * refreshes the balance and inventory, and a change in the number of available items updates the
 * tab count and profile. ShowStore turns the rail key into a server filter, and
 * RefreshInventoryAsync refreshes inventory together with any store that already exists.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Hub.Wpf.Resources;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// AllGamesKey matches every server; any other filter matches only the events server of the
    /// project it names, and a project without an events server matches nothing.
    /// </summary>
    private bool ServerInFilter(string filter, string server) => filter == AllGamesKey
        || Array.Exists(ProjectDisplayInfos, p => p.Key == filter && p.EventsServer is { } s && s == server);

    private StoreView EnsureStoreView()
    {
        if (_storeView is not null) return _storeView;
        _storeView = new StoreView();
        _storeView.SetLocale(_currentLocale);
        _storeView.SetTokenProvider(() => GetChibiNinjaTokenAsync());
        _storeView.SetPortalUrlProvider(() => PortalUrl);
        _storeView.SetOverlayHost(OverlayHost);
        // Покупка меняет баланс портала и содержимое инвентаря.
        _storeView.PurchaseCompleted += () =>
        {
            RefreshPortalBalanceAsync();
            RefreshInventoryAsync();
        };
        // Inventory opened from the store keeps the store's current filter.
        _storeView.OpenInventoryRequested += () => ShowInventory(_eventsFilter);
        return _storeView;
    }

    private void ShowStore(string? railKey)
    {
        // A null rail key means all games, and the result is also kept as the filter that other
        // section tabs reuse.
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Store;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);

        var index = Array.FindIndex(ProjectDisplayInfos, p => p.Key == filter);
        BackgroundImage.Source = (index >= 0 ? ProjectDisplayInfos[index].BackgroundArt : null)
            ?? ResourceImages.TryLoad(HubBackgroundPath);

        var view = EnsureStoreView();
        // Store pages are ordered from StorePageOrderBase upward; the filter is set in the apply
        // step, which runs even when the store is already shown.
        SwitchPage(view, StorePageOrderBase + PageOrder(filter),
            () => view.SetFilter(p => filter == AllGamesKey
                || p.Servers.Any(s => ServerInFilter(filter, s.Code))));
        // The store reloads on every show, without being awaited.
        view.RefreshAsync();
    }

    private InventoryView EnsureInventoryView()
    {
        if (_inventoryView is not null) return _inventoryView;
        _inventoryView = new InventoryView();
        _inventoryView.SetLocale(_currentLocale);
        _inventoryView.SetTokenProvider(() => GetChibiNinjaTokenAsync());
        _inventoryView.SetPortalUrlProvider(() => PortalUrl);
        _inventoryView.SetProjectResolver(r =>
        {
            var index = Array.FindIndex(KnownProjects, p => p.OwnsReward(r));
            // A reward owned by no known project falls back to its event's project name and no
            // icon.
            return index >= 0
                ? (KnownProjects[index].Title, KnownProjects[index].IconImage)
                : (r.Event.Project, (ImageSource?)null);
        });
        _inventoryView.AvailableChanged += count =>
        {
            _inventoryAvailable = count;
            UpdateSectionTabs();
            RefreshProfile();
        };
        return _inventoryView;
    }

    /// <summary>
    /// Обновление инвентаря и уже открытого магазина одним проходом: покупка меняет
    /// и баланс в магазине, и содержимое инвентаря.
    /// </summary>
    private Task RefreshInventoryAsync()
        => Task.WhenAll(EnsureInventoryView().RefreshAsync(), _storeView?.RefreshAsync() ?? Task.CompletedTask);
}
