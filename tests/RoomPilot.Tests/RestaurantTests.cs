using RoomPilot.Models;
using RoomPilot.Services;
using Xunit;

namespace RoomPilot.Tests;

public sealed class RestaurantTests
{
    private readonly HotelDataService _service = new TestDatabase().Service;

    [Fact]
    public async Task SeededCategoriesComeInSortOrder()
    {
        var categories = await _service.GetRestaurantMenuCategoriesAsync();

        Assert.Equal(["Vorspeise", "Hauptgericht", "Dessert", "Getränke", "Bar"], categories.Select(category => category.Name));
    }

    [Fact]
    public async Task RenamedCategoryTakesItsItemsAlongAndDeletedOneHandsThemToTheFirstCategory()
    {
        var category = new RestaurantMenuCategoryRecord { Name = "Snacks" };
        await _service.SaveRestaurantMenuCategoryAsync(category);
        var item = new RestaurantMenuItem { Name = "Nüsse", Category = "Snacks", Price = 3m };
        await _service.SaveRestaurantMenuItemAsync(item);

        category.Name = "Kleinigkeiten";
        await _service.SaveRestaurantMenuCategoryAsync(category);
        Assert.Equal(60, category.SortOrder);
        Assert.Equal("Kleinigkeiten", (await _service.GetRestaurantMenuItemsAsync(false)).Single().Category);

        await _service.DeleteRestaurantMenuCategoryAsync(category.Id);
        Assert.DoesNotContain(await _service.GetRestaurantMenuCategoriesAsync(), record => record.Id == category.Id);
        Assert.Equal("Vorspeise", (await _service.GetRestaurantMenuItemsAsync(false)).Single().Category);
    }

    [Fact]
    public async Task CategoryNameTakenInOtherCaseIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SaveRestaurantMenuCategoryAsync(new RestaurantMenuCategoryRecord { Name = "bar" }));
    }

    [Fact]
    public async Task ActiveOnlyListLeavesInactiveItemsOut()
    {
        var soup = new RestaurantMenuItem { Name = "Suppe", Category = "Vorspeise", Price = 6.5m, TaxRate = 7m };
        await _service.SaveRestaurantMenuItemAsync(soup);
        await _service.SaveRestaurantMenuItemAsync(new RestaurantMenuItem { Name = "Alte Suppe", Category = "Vorspeise", IsActive = false });

        Assert.True(soup.Id > 0);
        Assert.Equal(2, (await _service.GetRestaurantMenuItemsAsync(false)).Count);
        var active = Assert.Single(await _service.GetRestaurantMenuItemsAsync(true));
        Assert.Equal(("Suppe", 6.5m, 7m), (active.Name, active.Price, active.TaxRate));
    }

    [Fact]
    public async Task TableOrderTakesMenuPricesKeepsFreeLinesAndIsListedForItsType()
    {
        var schnitzel = new RestaurantMenuItem { Name = "Schnitzel", Category = "Hauptgericht", Price = 18.5m, TaxRate = 19m };
        await _service.SaveRestaurantMenuItemAsync(schnitzel);

        var saved = await _service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "12",
            Items =
            [
                new RestaurantOrderItem { MenuItemId = schnitzel.Id, Quantity = 2, UnitPrice = 1m },
                new RestaurantOrderItem { Name = "Extra Soße", Quantity = 1, UnitPrice = 2.5m, TaxRate = 19m }
            ]
        });

        Assert.Matches(@"^O\d{8}-001$", saved.OrderNumber);
        var listed = Assert.Single(await _service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, false));
        Assert.Equal((saved.Id, "Tisch 12", RestaurantOrderStatus.New, 39.5m), (listed.Id, listed.Destination, listed.Status, listed.TotalAmount));
        Assert.Equal(["Schnitzel", "Extra Soße"], listed.Items.Select(item => item.Name));
        Assert.Empty(await _service.GetRestaurantOrdersAsync(RestaurantOrderType.RoomService, true));
    }

    [Fact]
    public async Task UnknownMenuItemIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "3",
            Items = [new RestaurantOrderItem { MenuItemId = 999, Quantity = 1 }]
        }));
    }

    [Fact]
    public async Task RoomChargeWithoutBookingIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateRestaurantOrderAsync(new RestaurantOrder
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
        var booking = await CreateBookingAsync();
        var balance = (await _service.GetBookingAsync(booking.Id))!.Balance;

        var order = await _service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.RoomService,
            SettlementType = RestaurantSettlementType.RoomCharge,
            BookingId = booking.Id,
            Items = [new RestaurantOrderItem { Name = "Frühstück", Quantity = 2, UnitPrice = 15m, TaxRate = 7m }]
        });

        Assert.Equal(("Zimmer 101", "Erika Muster"), (order.Destination, order.GuestName));
        Assert.Equal(balance + 30m, (await _service.GetBookingAsync(booking.Id))!.Balance);

        await _service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Cancelled);
        Assert.Equal(balance, (await _service.GetBookingAsync(booking.Id))!.Balance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Delivered));
    }

    [Fact]
    public async Task DeliveredOrderLeavesTheOpenList()
    {
        var order = await _service.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant,
            TableNumber = "7",
            Items = [new RestaurantOrderItem { Name = "Espresso", Quantity = 1, UnitPrice = 2.8m, TaxRate = 19m }]
        });

        await _service.SetRestaurantOrderStatusAsync(order.Id, RestaurantOrderStatus.Delivered);

        Assert.Empty(await _service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, false));
        Assert.Equal(RestaurantOrderStatus.Delivered, Assert.Single(await _service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, true)).Status);
    }

    private async Task<Booking> CreateBookingAsync()
    {
        var room = new Room { RoomNumber = "101", BasePrice = 90m };
        await _service.SaveRoomAsync(room);
        var guest = new Guest { FirstName = "Erika", LastName = "Muster" };
        await _service.SaveGuestAsync(guest);
        var booking = new Booking { GuestId = guest.Id, RoomId = room.Id, CheckinDate = DateTime.Today, CheckoutDate = DateTime.Today.AddDays(2), NightlyPrice = 90m };
        await _service.SaveBookingAsync(booking);
        return booking;
    }
}
