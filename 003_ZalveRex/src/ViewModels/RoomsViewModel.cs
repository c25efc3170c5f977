/*
 * Shows the rooms for hire and one day's bookings, fetched from the bar API, and keeps an editable
 * form of text fields for a single booking. Picking a booking copies it into the form through
 * Edit, and _editingId records which booking the form holds. Saving, checking in and cancelling
 * each go through RunAsync, which holds IsBusy for the duration. LoadAsync refuses to run while
 * IsBusy is set, so each action clears IsBusy itself before it reloads. After a save, the screen
 * moves to the day of the saved booking.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Takes bookings for the rooms for hire, and turns a booking into a tab when the guests
/// arrive.
/// </summary>
public sealed class RoomsViewModel : ViewModelBase
{
    private readonly BarApiClient _api;
    private readonly IDialogService _dialogs;

    private BookingDto? _selectedBooking;
    /// <summary>
    /// Id of the booking loaded into the form, or null when the form holds a new booking. It is
    /// passed to SaveBookingAsync and decides FormTitle.
    /// </summary>
    private Guid? _editingId;

    public RoomsViewModel(BarApiClient api, IDialogService dialogs)
    {
        _api = api;
        _dialogs = dialogs;

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        // Day is changed before the reload so that LoadAsync fetches the window for the new day.
        TodayCommand = new RelayCommand(async _ => { Day = DateTime.Today; await LoadAsync(); });
        PreviousDayCommand = new RelayCommand(async _ => { Day = Day.AddDays(-1); await LoadAsync(); });
        NextDayCommand = new RelayCommand(async _ => { Day = Day.AddDays(1); await LoadAsync(); });

        NewBookingCommand = new RelayCommand(_ => Edit(null));
        SaveBookingCommand = new RelayCommand(async _ => await SaveAsync());
        CheckInCommand = new RelayCommand(async _ => await CheckInAsync());
        CancelBookingCommand = new RelayCommand(async _ => await CancelAsync(false));
        NoShowCommand = new RelayCommand(async _ => await CancelAsync(true));
    }

    public ObservableCollection<RoomDto> Rooms { get; } = new();
    public ObservableCollection<BookingDto> Bookings { get; } = new();

    public IReadOnlyList<PaymentMethodOption> DepositMethods { get; } =
    [
        new("Cash", "Cash"),
        new("MobileMoney", "Mobile money"),
        new("Card", "Card"),
    ];

    public ICommand RefreshCommand { get; }
    public ICommand TodayCommand { get; }
    public ICommand PreviousDayCommand { get; }
    public ICommand NextDayCommand { get; }
    public ICommand NewBookingCommand { get; }
    public ICommand SaveBookingCommand { get; }
    public ICommand CheckInCommand { get; }
    public ICommand CancelBookingCommand { get; }
    public ICommand NoShowCommand { get; }

    public DateTime Day
    {
        get => _day;
        set { if (SetField(ref _day, value)) OnPropertyChanged(nameof(DayText)); }
    }

    /// <summary>
    /// Today's heading reads "Today," followed by the date. Other days lead with the weekday name.
    /// Every Day value set here is a midnight date, so the comparison with DateTime.Today holds.
    /// </summary>
    public string DayText => Day == DateTime.Today ? $"Today, {Day:d MMM yyyy}" : Day.ToString("dddd d MMM yyyy");

    public BookingDto? SelectedBooking
    {
        get => _selectedBooking;
        // Choosing a booking loads it into the form. Setting null leaves the form as it is.
        set { if (SetField(ref _selectedBooking, value) && value is not null) Edit(value); }
    }

    // --- The booking being taken or edited ---------------------------------

    public string FormTitle => _editingId.HasValue ? $"Booking {SelectedBooking?.Number}" : "New booking";

    public RoomDto? FormRoom { get => _formRoom; set => SetField(ref _formRoom, value); }

    public DateTime FormDate { get => _formDate; set => SetField(ref _formDate, value); }

    public string FormStart { get => _formStart; set => SetField(ref _formStart, value); }

    public string FormEnd { get => _formEnd; set => SetField(ref _formEnd, value); }

    public string FormName { get => _formName; set => SetField(ref _formName, value); }

    public string FormPhone { get => _formPhone; set => SetField(ref _formPhone, value); }

    public string FormGuests { get => _formGuests; set => SetField(ref _formGuests, value); }

    public string FormNote { get => _formNote; set => SetField(ref _formNote, value); }

    public string FormDeposit { get => _formDeposit; set => SetField(ref _formDeposit, value); }

    public string FormDepositMethod { get => _formDepositMethod; set => SetField(ref _formDepositMethod, value); }

    public string FormDepositReference { get => _formDepositReference; set => SetField(ref _formDepositReference, value); }

    /// <summary>
    /// These starting values give the same blank new-booking form that Edit(null) produces.
    /// </summary>
    private DateTime _day = DateTime.Today;
    private DateTime _formDate = DateTime.Today;
    private string _formStart = "18:00";
    private string _formEnd = "22:00";
    private string _formName = "";
    private string _formPhone = "";
    private string _formGuests = "";
    private string _formNote = "";
    private string _formDeposit = "";
    private string _formDepositMethod = "Cash";
    private string _formDepositReference = "";
    private RoomDto? _formRoom;

    // --- Loading -----------------------------------------------------------

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The id is kept because the lists are about to be cleared and refilled, so the same
            // booking can be found again afterwards.
            var selected = SelectedBooking?.Id;

            var rooms = await _api.GetRoomsAsync();
            Rooms.Clear();
            // Inactive rooms are left out. A booking for such a room gets a null FormRoom in Edit.
            foreach (var room in rooms.Where(r => r.IsActive)) Rooms.Add(room);

            // The window runs from local midnight of Day to the next midnight. Day has no time
            // zone kind, so DateTimeOffset takes the local offset.
            var from = new DateTimeOffset(Day.Date);
            var bookings = await _api.GetBookingsAsync(from, from.AddDays(1));
            Bookings.Clear();
            foreach (var booking in bookings) Bookings.Add(booking);

            // The field is set directly rather than through the property, so the setter does not
            // call Edit and overwrite what is being typed in the form.
            _selectedBooking = Bookings.FirstOrDefault(b => b.Id == selected);
            OnPropertyChanged(nameof(SelectedBooking));

            // With nothing selected or being edited, the form is ready for a new booking.
            if (_selectedBooking is null && _editingId is null) Edit(null);

            // The count covers only bookings still waiting for their guests.
            ShowStatus(Rooms.Count == 0
                ? "No rooms for hire yet. An administrator sets them up in Bar setup > Rooms for hire."
                : $"{Bookings.Count(b => b.IsBooked)} bookings waiting on {DayText}.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the rooms. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Edit(BookingDto? booking)
    {
        _editingId = booking?.Id;

        // A new booking defaults to the first room. An existing booking looks up its room by
        // TableId, and the result is null if that room is not loaded.
        FormRoom = booking is null
            ? Rooms.FirstOrDefault()
            : Rooms.FirstOrDefault(r => r.TableId == booking.TableId);

        FormDate = booking?.StartsAt.LocalDateTime.Date ?? Day;
        FormStart = booking?.StartsAt.ToLocalTime().ToString("HH:mm") ?? "18:00";
        FormEnd = booking?.EndsAt.ToLocalTime().ToString("HH:mm") ?? "22:00";
        FormName = booking?.CustomerName ?? "";
        FormPhone = booking?.Phone ?? "";
        FormGuests = booking?.Guests?.ToString(CultureInfo.InvariantCulture) ?? "";
        FormNote = booking?.Note ?? "";
        // A deposit is shown only when it is above zero, in invariant form with up to two
        // decimals, so 500.5 shows as "500.5" and parses back in SaveAsync.
        FormDeposit = booking is { Deposit: > 0 } b ? b.Deposit.ToString("0.##", CultureInfo.InvariantCulture) : "";
        FormDepositMethod = booking?.DepositMethod ?? "Cash";
        FormDepositReference = booking?.DepositReference ?? "";

        OnPropertyChanged(nameof(FormTitle));
    }

    // --- Saving ------------------------------------------------------------

    private async Task SaveAsync()
    {
        if (FormRoom is null)
        {
            ShowError("Choose the room.");
            return;
        }

        // "H:mm" accepts both "9:30" and "18:00". A time such as "18.00" is rejected.
        if (!TimeOnly.TryParseExact(FormStart.Trim(), "H:mm", out var start) ||
            !TimeOnly.TryParseExact(FormEnd.Trim(), "H:mm", out var end))
        {
            ShowError("Times like 18:00 and 22:30.");
            return;
        }

        var startsAt = FormDate.Date + start.ToTimeSpan();
        var endsAt = FormDate.Date + end.ToTimeSpan();

        // Staying past midnight is the usual reason a time is earlier than the start.
        if (endsAt <= startsAt) endsAt = endsAt.AddDays(1);

        var deposit = 0m;
        // A blank deposit stays at 0. Parsing is invariant with thousands separators allowed, so
        // "1,500" reads as 1500 and "500.50" as 500.5.
        if (FormDeposit.Trim().Length > 0 && !decimal.TryParse(FormDeposit, NumberStyles.Number, CultureInfo.InvariantCulture, out deposit))
        {
            ShowError("Deposit: a number like 500, or leave it empty.");
            return;
        }

        // A blank, zero, negative or non-numeric guest count is sent as null.
        var guests = int.TryParse(FormGuests, out var n) && n > 0 ? n : (int?)null;

        await RunAsync(async () =>
        {
            var saved = await _api.SaveBookingAsync(_editingId, new SaveBookingDto(
                FormRoom.TableId,
                FormName,
                Blank(FormPhone),
                guests,
                Blank(FormNote),
                new DateTimeOffset(startsAt),
                new DateTimeOffset(endsAt),
                deposit,
                deposit > 0 ? FormDepositMethod : null,
                Blank(FormDepositReference)));

            // Show the day of the booking, so the booking just saved is on screen.
            Day = saved.StartsAt.LocalDateTime.Date;
            // Clearing the edit and the selection lets the reload reset the form for a new booking.
            _editingId = null;
            _selectedBooking = null;
            IsBusy = false;   // so the reload below is not skipped
            await LoadAsync();

            return $"Booking {saved.Number} saved: {saved.RoomName}, {saved.TimeText}, {saved.CustomerName}."
                   + (saved.Deposit > 0 ? $" Deposit K {saved.Deposit:N2}." : "");
        });
    }

    private async Task CheckInAsync()
    {
        // The booking is captured before any await, because the reload replaces SelectedBooking
        // and the message still needs this booking.
        var booking = SelectedBooking;
        if (booking is null || !booking.IsBooked)
        {
            ShowError("Select a booking that is waiting for its guests.");
            return;
        }

        await RunAsync(async () =>
        {
            await _api.CheckInAsync(booking.Id);
            // IsBusy is cleared before the reload so that LoadAsync is not skipped, as in
            // SaveAsync.
            IsBusy = false;
            await LoadAsync();
            return $"{booking.CustomerName} checked in to {booking.RoomName}. Their tab is open: use Send to tab for their orders.";
        });
    }

    private async Task CancelAsync(bool noShow)
    {
        var booking = SelectedBooking;
        if (booking is null || !booking.IsBooked)
        {
            ShowError("Select a booking that is waiting for its guests.");
            return;
        }

        var reason = _dialogs.AskText(
            noShow ? "No-show" : "Cancel booking",
            $"{booking.CustomerName}, {booking.RoomName}, {booking.TimeText}. Reason (optional):",
            okText: noShow ? "Mark no-show" : "Cancel booking");
        // A null answer stops here. An empty answer goes on and is sent as no reason.
        if (reason is null) return;

        // An unused deposit is either kept and recorded as a sale, or refunded.
        var keepDeposit = booking.Deposit > 0 && !booking.DepositUsed &&
                          _dialogs.Confirm(
                              $"Keep the deposit of K {booking.Deposit:N2}? (Yes = it is recorded as a sale; No = it is refunded.)",
                              "Deposit");

        await RunAsync(async () =>
        {
            await _api.CancelBookingAsync(booking.Id, reason.Length == 0 ? null : reason, noShow, keepDeposit);
            IsBusy = false;
            await LoadAsync();
            // When the deposit is not kept, the message reminds the user to hand it back.
            return (noShow ? "Marked as no-show." : "Booking cancelled.")
                   + (booking.Deposit > 0
                       ? keepDeposit ? " The deposit was kept and recorded as a sale." : " Refund the deposit to the customer."
                       : "");
        });
    }

    /// <summary>
    /// Skips the action when busy. It shows the action's returned text as status, or any exception
    /// as an error, and always clears IsBusy at the end.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> action)
    {
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            ShowStatus(await action());
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null. Anything else is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
