using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

/// <summary>
/// ViewModel für die Speisekarte und ihre Kategorien.
/// </summary>
public sealed class RestaurantMenuViewModel : ModuleViewModelBase
{
    private RestaurantMenuItem? _selectedItem;
    private RestaurantMenuCategoryRecord? _selectedCategory;
    private string _categoryName = string.Empty;

    /// <summary>
    /// Bindbare Liste aller angezeigten Speisekarten-Einträge.
    /// </summary>
    public ObservableCollection<RestaurantMenuItem> MenuItems { get; } = new();

    /// <summary>
    /// Bindbare Liste der verfügbaren Speisekarten-Kategorien.
    /// </summary>
    public ObservableCollection<RestaurantMenuCategoryRecord> Categories { get; } = new();

    /// <summary>
    /// Legt die ViewModel-Abhängigkeiten an und registriert die Menükommandos.
    /// </summary>
    public RestaurantMenuViewModel(HotelDataService dataService) : base(dataService)
    {
        NewCommand = new RelayCommand(CreateNewMenuItem);
        // An empty or blank category is replaced with the first category's name, or "Hauptgericht"
        // when no categories exist, before saving.
        SaveCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            if (SelectedItem is not null)
            {
                SelectedItem.Category = !string.IsNullOrWhiteSpace(SelectedItem.Category)
                    ? SelectedItem.Category
                    : Categories.FirstOrDefault()?.Name ?? "Hauptgericht";
                await DataService.SaveRestaurantMenuItemAsync(SelectedItem);
                await LoadAsync();
            }
        }, "Eintrag der Speisekarte gespeichert."));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        NewCategoryCommand = new RelayCommand(() => { SelectedCategory = new RestaurantMenuCategoryRecord(); CategoryName = string.Empty; });
        SaveCategoryCommand = new AsyncRelayCommand(async () => await RunAsync(SaveCategoryAsync, "Kategorie gespeichert."));
        DeleteCategoryCommand = new AsyncRelayCommand(async () => await RunAsync(DeleteCategoryAsync));
    }

    /// <summary>
    /// Command zum Anlegen eines neuen Speisekarten-Eintrags.
    /// </summary>
    public ICommand NewCommand { get; }

    /// <summary>
    /// Command zum Speichern des aktuell gewählten Speisekarten-Eintrags.
    /// </summary>
    public ICommand SaveCommand { get; }

    /// <summary>
    /// Command zum erneuten Laden aller Menü-Daten.
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Command zum Anlegen einer neuen, noch nicht gespeicherten Kategorie.
    /// </summary>
    public ICommand NewCategoryCommand { get; }

    /// <summary>
    /// Command zum Speichern der aktuellen Kategorie-Bearbeitung.
    /// </summary>
    public ICommand SaveCategoryCommand { get; }

    /// <summary>
    /// Command zum Löschen der ausgewählten Kategorie.
    /// </summary>
    public ICommand DeleteCategoryCommand { get; }

    /// <summary>
    /// Aktuell im Formular angezeigter oder neu angelegter Speisekarten-Eintrag.
    /// </summary>
    public RestaurantMenuItem? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    /// <summary>
    /// Aktuell ausgewählte Kategorie im Kategorie-Verwaltungsbereich.
    /// </summary>
    public RestaurantMenuCategoryRecord? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                CategoryName = value?.Name ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Editierbarer Name der ausgewählten Kategorie.
    /// </summary>
    public string CategoryName
    {
        get => _categoryName;
        set => SetProperty(ref _categoryName, value);
    }

    /// <summary>
    /// Categories load before items so the category fallback in CreateNewMenuItem sees the current
    /// list.
    /// </summary>
    public override async Task LoadAsync()
    {
        // Ids are taken before the collections are replaced; selection then finds the fresh object
        // with the same id, or falls back to the first entry.
        var selectedId = SelectedItem?.Id;
        var selectedCategoryId = SelectedCategory?.Id;
        Replace(Categories, await DataService.GetRestaurantMenuCategoriesAsync());
        Replace(MenuItems, await DataService.GetRestaurantMenuItemsAsync(false));
        SelectedCategory = selectedCategoryId is > 0 ? Categories.FirstOrDefault(category => category.Id == selectedCategoryId.Value) ?? Categories.FirstOrDefault() : Categories.FirstOrDefault();
        SelectedItem = selectedId is > 0 ? MenuItems.FirstOrDefault(item => item.Id == selectedId.Value) ?? MenuItems.FirstOrDefault() : MenuItems.FirstOrDefault();
        // An empty menu leaves the form on a new unsaved item instead of nothing.
        if (SelectedItem is null)
        {
            CreateNewMenuItem();
        }
    }

    /// <summary>
    /// Erstellt einen neuen Speisekarten-Eintrag mit 19-%-Standard und dem ersten Kategorienamen.
    /// </summary>
    private void CreateNewMenuItem()
    {
        SelectedItem = new RestaurantMenuItem
        {
            Category = Categories.FirstOrDefault()?.Name ?? "Hauptgericht",
            TaxRate = 19m,
            IsActive = true
        };
    }

    private async Task SaveCategoryAsync()
    {
        // A category without a positive id counts as new, so a fresh record is saved instead of
        // the placeholder from NewCategoryCommand.
        var category = SelectedCategory is { Id: > 0 } ? SelectedCategory : new RestaurantMenuCategoryRecord();
        category.Name = CategoryName;
        await DataService.SaveRestaurantMenuCategoryAsync(category);
        SelectedCategory = category;
        await LoadAsync();
    }

    private async Task DeleteCategoryAsync()
    {
        // Unsaved categories, with no positive id, are never deleted, and no prompt is shown.
        if (SelectedCategory is null || SelectedCategory.Id <= 0)
        {
            return;
        }

        // Declining the prompt returns without error and without a success text.
        if (MessageBox.Show($"Kategorie \"{SelectedCategory.Name}\" wirklich löschen? Betroffene Speisekarten-Einträge werden der ersten verbleibenden Kategorie zugeordnet.", "Kategorie löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await DataService.DeleteRestaurantMenuCategoryAsync(SelectedCategory.Id);
        // Selection is cleared before the reload so LoadAsync does not try to restore the deleted
        // id and picks the first category instead.
        SelectedCategory = null;
        CategoryName = string.Empty;
        await LoadAsync();
        StatusMessage = "Kategorie gelöscht.";
    }
}
