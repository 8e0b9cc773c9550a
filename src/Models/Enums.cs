/*
 * Enumerations for rooms, guests, bookings, payments, invoices, restaurant orders and the calendar
 * view. Each member's number is its position counted from 0, so inserting or reordering members
 * changes the numbers that stored or compared values rely on.
 */
namespace RoomPilot.Models;

public enum RoomStatus { CleanAvailable, DirtyAvailable, Cleaning, Occupied, OccupiedDirty, OccupiedCleaning, Reserved, ArrivalToday, Blocked, Defective, OutOfOrder, OutOfService, Maintenance }

public enum RoomType { Single, Double, Twin, Suite, Apartment }

public enum GuestType { Private, Business, Group }

public enum BookingStatus { Reserved, CheckedIn, CheckedOut, Cancelled, NoShow }

public enum PaymentStatus { Open, PartiallyPaid, Paid, Overpaid, RefundOpen }

public enum PaymentMethod { Cash, DebitCard, CreditCard, BankTransfer, Voucher, Other }

public enum InvoiceStatus { Open, PartiallyPaid, Paid, Cancelled }

public enum RestaurantOrderStatus { New, InPreparation, Ready, Delivered, Cancelled }

public enum RestaurantOrderType { Restaurant, RoomService }

public enum RestaurantSettlementType { DirectPayment, RoomCharge }

public enum CalendarViewMode { Week, Month, Year }
