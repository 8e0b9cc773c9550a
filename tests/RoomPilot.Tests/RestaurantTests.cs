/*
 * Tests the restaurant part of HotelDataService: menu categories and their sort order, renaming
 * and deleting categories with their items, menu items, and orders for tables or room service with
 * their prices, numbers, destinations, room charges and status changes. Bookings for room charges
 * come from the TestDatabase helper, and each test runs on its own database.
 */
using RoomPilot.Models;
using RoomPilot.Services;
using Xunit;

namespace RoomPilot.Tests;

public sealed class RestaurantTests
{
    private readonly TestDatabase _database = new();

    private HotelDataService Service => _database.Service;

    [Fact]
    public async Task SeededCategoriesComeInSortOrder()
    {
        var categories = await Service.GetRestaurantMenuCategoriesAsync();

        // A new database already holds these categories, listed by sort order and not by name.
        Assert.Equal(["Vorspeise", "Hauptgericht", "Dessert", "Getränke", "Bar"], categories.Select(category => category.Name));
    }

    [Fact]
    public async Task RenamedCategoryTakesItsItemsAlongAndDeletedOneHandsThemToTheFirstCategory()
    {
        // A new category with only a name; the save assigns its Id and sort order.
        var category = new RestaurantMenuCategoryRecord { Name = "Snacks" };
        await Service.SaveRestaurantMenuCategoryAsync(category);
        var item = new RestaurantMenuItem { Name = "Nüsse", Category = "Snacks", Price = 3m };
        await Service.SaveRestaurantMenuItemAsync(item);

        category.Name = "Kleinigkeiten";
        await Service.SaveRestaurantMenuCategoryAsync(category);
        // The new category gets sort order 60, and the rename keeps it.
        Assert.Equal(60, category.SortOrder);
        // Items name their category by its text, and renaming the category renames it on its items
        // too.
        Assert.Equal("Kleinigkeiten", (await Service.GetRestaurantMenuItemsAsync(false)).Single().Category);

        await Service.DeleteRestaurantMenuCategoryAsync(category.Id);
        Assert.DoesNotContain(await Service.GetRestaurantMenuCategoriesAsync(), record => record.Id == category.Id);
        // After the delete, the item moves to the category with the lowest sort order.
        Assert.Equal("Vorspeise", (await Service.GetRestaurantMenuItemsAsync(false)).Single().Category);
    }

    [Fact]
    public async Task CategoryNameTakenInOtherCaseIsRefused()
    {
        // A name that differs from the seeded Bar only in case is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SaveRestaurantMenuCategoryAsync(new RestaurantMenuCategoryRecord { Name = "bar" }));
    }

    [Fact]
    public async Task ActiveOnlyListLeavesInactiveItemsOut()
    {
        var soup = new RestaurantMenuItem { Name = "Suppe", Category = "Vorspeise", Price = 6.5m, TaxRate = 7m };
        await Service.SaveRestaurantMenuItemAsync(soup);
        await Service.SaveRestaurantMenuItemAsync(new RestaurantMenuItem { Name = "Alte Suppe", Category = "Vorspeise", IsActive = false });

        // Saving fills in the new item's Id.
        Assert.True(soup.Id > 0);
        Assert.Equal(2, (await Service.GetRestaurantMenuItemsAsync(false)).Count);
        // With true only active items are listed, so the inactive soup is left out.
        var active = Assert.Single(await Service.GetRestaurantMenuItemsAsync(true));
        Assert.Equal(("Suppe", 6.5m, 7m), (active.Name, active.Price, active.TaxRate));
    }

    [Fact]
    public async Task TableOrderTakesMenuPricesKeepsFreeLinesAndIsListedForItsType()
    {
        var schnitzel = new RestaurantMenuItem { Name = "Schnitzel", Category = "Hauptgericht", Price = 18.5m, TaxRate = 19m };
        await Service.SaveRestaurantMenuItemAsync(schnitzel);

        var saved = await Service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "12",
            Items =
            [
                new RestaurantOrderItem { MenuItemId = schnitzel.Id, Quantity = 2, UnitPrice = 1m },
                new RestaurantOrderItem { Name = "Extra Soße", Quantity = 1, UnitPrice = 2.5m, TaxRate = 19m }
            ]
        });

        // The order number is the letter O, eight digits and a three-digit running number, first
        // order 001.
        Assert.Matches(@"^O\d{8}-001$", saved.OrderNumber);
        var listed = Assert.Single(await Service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, false));
        // 2 × 18.5 from the menu plus 1 × 2.5 for the free line gives 39.5; a table order's
        // destination is the table.
        Assert.Equal((saved.Id, "Tisch 12", RestaurantOrderStatus.New, 39.5m), (listed.Id, listed.Destination, listed.Status, listed.TotalAmount));
        // The line without a menu item keeps the name it was given, and lines stay in the order
        // they were sent.
        Assert.Equal(["Schnitzel", "Extra Soße"], listed.Items.Select(item => item.Name));
        // Listing room-service orders, even with true, leaves this restaurant order out.
        Assert.Empty(await Service.GetRestaurantOrdersAsync(RestaurantOrderType.RoomService, true));
    }

    [Fact]
    public async Task UnknownMenuItemIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "3",
            Items = [new RestaurantOrderItem { MenuItemId = 999, Quantity = 1 }]
        }));
    }

    [Fact]
    public async Task RoomChargeWithoutBookingIsRefused()
    {
        // A room charge needs a booking to charge, and this order names none.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            SettlementType = RestaurantSettlementType.RoomCharge,
            TableNumber = "5",
            Items = [new RestaurantOrderItem { Name = "Wasser", Quantity = 1, UnitPrice = 3m }]
        }));
    }

    [Fact]
    public async Task RoomChargeRaisesTheBookingsBalanceUntilTheOrderIsCancelled()
    {
        var booking = await _database.BookAsync("101", DateTime.Today, 2, 90m);
        var balance = (await Service.GetBookingAsync(booking.Id))!.Balance;

        var order = await Service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.RoomService,
            SettlementType = RestaurantSettlementType.RoomCharge,
            BookingId = booking.Id,
            Items = [new RestaurantOrderItem { Name = "Frühstück", Quantity = 2, UnitPrice = 15m, TaxRate = 7m }]
        });

        // A room-service order's destination is the booked room, and the guest name comes from the
        // booking.
        Assert.Equal(("Zimmer 101", "Erika Muster"), (order.Destination, order.GuestName));
        // The room charge adds 2 × 15 = 30 to the booking's balance.
        Assert.Equal(balance + 30m, (await Service.GetBookingAsync(booking.Id))!.Balance);

        await Service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Cancelled);
        // Cancelling the order takes the 30 off the balance again.
        Assert.Equal(balance, (await Service.GetBookingAsync(booking.Id))!.Balance);
        // A cancelled order cannot move on to Delivered.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Delivered));
    }

    [Fact]
    public async Task DeliveredOrderLeavesTheOpenList()
    {
        var order = await Service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "7",
            Items = [new RestaurantOrderItem { Name = "Espresso", Quantity = 1, UnitPrice = 2.8m, TaxRate = 19m }]
        });

        await Service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Delivered);

        // Delivered orders are left out when false is passed and listed when true is passed.
        Assert.Empty(await Service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, false));
        Assert.Equal(RestaurantOrderStatus.Delivered, Assert.Single(await Service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, true)).Status);
    }
}
