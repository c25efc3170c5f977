using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The owner's people screen. Each person has a position — what they may do — and may be given
/// extra permissions for a while (a manager covering the till).
/// </summary>
public sealed class UsersViewModel : ViewModelBase
{
    /// <summary>The option that makes someone the owner rather than a picked position.</summary>
    private const string AdminChoice = "admin";

    private readonly UsersApiClient _usersApi;
    private readonly PositionsApiClient _positionsApi;
    private readonly ShopSession _shopSession;
    private readonly IDialogService _dialogs;

    private UserDto? _selectedUser;
    private UserDto? _editingUser;

    public ObservableCollection<UserDto> Users { get; } = new();
    public ObservableCollection<ShopAccessOption> ShopAccess { get; } = new();

    /// <summary>The positions on offer for the selected person (and, separately, the owner).</summary>
    public ObservableCollection<RoleOption> RoleOptions { get; } = new();

    /// <summary>Permissions someone is right now running instead of their position, each with a way to end any time.</summary>
    public ObservableCollection<GrantDto> Extras { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand NewUserCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ResetPasswordCommand { get; }
    public ICommand GiveExtraCommand { get; }
    public ICommand RemoveExtraCommand { get; }

    /// <summary>Fires when the password box should be cleared (a new person, or a save).</summary>
    public event Action? PasswordConsumed;

    public UsersViewModel(UsersApiClient usersApi, PositionsApiClient positionsApi, ShopSession shopSession, IDialogService dialogs)
    {
        _usersApi = usersApi;
        _positionsApi = positionsApi;
        _shopSession = shopSession;
        _dialogs = dialogs;
        Positions = new PositionsViewModel(positionsApi, dialogs);
        // Any change on the positions screen reloads here, since names and permissions in the
        // dropdown may be stale.
        Positions.Changed += () => _ = LoadAsync();

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewUserCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        ResetPasswordCommand = new RelayCommand(_ => ResetPassword());
        LinkPhoneCommand = new RelayCommand(async _ => await LinkPhoneAsync());
        GiveExtraCommand = new RelayCommand(async _ => await GiveExtraAsync());
        // The command parameter is the grant row; anything else is ignored.
        RemoveExtraCommand = new RelayCommand(async p =>
        {
            if (p is GrantDto grant)
            {
                await RemoveExtraAsync(grant);
            }
        });
    }

    /// <summary>
    /// The positions screen, reached from here. Users are reloaded whenever it changes anything.
    /// </summary>
    public PositionsViewModel Positions { get; }

    /// <summary>Which shop(s) the selected person works in. Only shown where there is more than one shop.</summary>
    public bool ShowsShopAccess => _shopSession.IsMultiShop && !IsAdminForm;

    /// <summary>Extra permissions only make sense for someone who works a position.</summary>
    public bool ShowsExtras => IsEditing && !IsAdminForm;

    /// <summary>The text above the list of extra permissions.</summary>
    public string ExtrasText => Extras.Count == 0
        ? "None now. Give some for a while, e.g. a manager covering the till (their own position is paused meanwhile)."
        : "Running now, instead of their position (they end by themselves):";

    public UserDto? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // Re-selecting the same person, or clearing the selection, leaves the form as it is.
            if (!SetField(ref _selectedUser, value) || value is null)
            {
                return;
            }

            // Editing is set first so the role change below sees the right ShowsExtras state.
            SetEditing(value);
            FormUsername = value.Username;
            FormDisplayName = value.DisplayName;
            // A worker with no position gets an empty choice, which Save rejects.
            FormRole = value.IsAdmin ? AdminChoice : value.PositionId?.ToString() ?? "";
            FormIsActive = value.IsActive;
            FillShopAccess(value.ShopIds);
            FillExtras(value.ExtraPermissions ?? Array.Empty<GrantDto>());
        }
    }

    public bool IsEditing => _editingUser is not null;
    public bool IsNew => !IsEditing;

    public string FormTitle => IsEditing ? "Edit user" : "Add user";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add user";

    public string FormUsername
    {
        get => _formUsername;
        set => SetField(ref _formUsername, value);
    }

    public string FormDisplayName
    {
        get => _formDisplayName;
        set => SetField(ref _formDisplayName, value);
    }

    public bool FormIsActive
    {
        get => _formIsActive;
        set => SetField(ref _formIsActive, value);
    }

    public string FormRole
    {
        get => _formRole;
        set
        {
            // Null is stored as empty so Save's length check and the admin compare never meet
            // null.
            if (SetField(ref _formRole, value ?? ""))
            {
                OnPropertyChanged(nameof(IsAdminForm));
                OnPropertyChanged(nameof(ShowsShopAccess));
                OnPropertyChanged(nameof(ShowsExtras));
                OnPropertyChanged(nameof(RoleHint));
            }
        }
    }

    private string _formUsername = "";
    private string _formDisplayName = "";
    private string _formRole = "";
    private bool _formIsActive = true;
    private List<PositionDto> _positions = new();

    public string NewPassword { get; set; } = "";

    /// <summary>True when the owner (not a worker) is being edited or added.</summary>
    public bool IsAdminForm => FormRole == AdminChoice;

    /// <summary>A plain-language reminder of what the chosen position may do.</summary>
    public string RoleHint
    {
        get
        {
            if (IsAdminForm)
            {
                return "Everything, including users, positions and settings.";
            }

            // FormRole holds the position id as text, so ids are compared as strings.
            var position = _positions.FirstOrDefault(p => p.Id.ToString() == FormRole);
            if (position is null)
            {
                return "Choose a position (Positions screen to add or change them).";
            }

            // Unknown keys show as the raw key; e.g. ["sell","x"] with only "sell" named "Sell"
            // gives "Sell, x.".
            return string.Join(", ", position.Permissions.Select(k =>
                Positions.Catalogue.FirstOrDefault(c => c.Key == k)?.Name ?? k)) + ".";
        }
    }

    public async Task LoadAsync()
    {
        // A second load while one runs is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Taken before anything is cleared, so the same person can be picked again after the
            // reload.
            var keepSelectionId = SelectedUser?.Id;
            var users = await _usersApi.GetUsersAsync();
            var positions = await _positionsApi.GetPositionsAsync();

            _positions = positions;
            // The catalogue is loaded once, only when still empty, for RoleHint's names.
            if (Positions.Catalogue.Count == 0)
            {
                await Positions.LoadAsync();
            }

            // Remember what the dropdown showed (usually the person being edited), so that refilling
            // its options does not lose the selection.
            var keepRole = FormRole;

            // Options are rebuilt, which can make the dropdown drop its selection; keepRole
            // restores it.
            RoleOptions.Clear();
            foreach (var position in _positions)
            {
                RoleOptions.Add(new RoleOption(position.Id.ToString(), position.Name));
            }

            RoleOptions.Add(new RoleOption(AdminChoice, "Administrator (everything)"));

            // Re-setting the same value still fires the change notification, which re-checks the chosen
            // position's permissions.
            _formRole = "";
            FormRole = keepRole;

            Users.Clear();
            foreach (var user in users)
            {
                Users.Add(user);
            }

            OnPropertyChanged(nameof(ShowsShopAccess));

            // After a save or add, put the form back onto the person whose changes were just saved.
            if (keepSelectionId.HasValue)
            {
                // Clearing the field first makes the setter refill the form even when the same
                // person is picked.
                _selectedUser = null;
                SelectedUser = Users.FirstOrDefault(u => u.Id == keepSelectionId.Value);
            }
            else if (!IsEditing)
            {
                // A new, unsaved form gets fresh unticked shop boxes for any shop list that
                // changed.
                FillShopAccess(Array.Empty<Guid>());
            }

            ShowStatus($"{users.Count(u => u.IsActive)} active users. Each has a position (what they may do); " +
                "the Positions screen sets what each position may do.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load users. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void FillShopAccess(IReadOnlyList<Guid> allowed)
    {
        ShopAccess.Clear();
        foreach (var choice in _shopSession.Choices)
        {
            // A shop choice with no id is kept as Guid.Empty so it still gets a tick box.
            var id = choice.Id ?? Guid.Empty;
            ShopAccess.Add(new ShopAccessOption(id, choice.Text) { IsChecked = allowed.Contains(id) });
        }
    }

    private void FillExtras(IEnumerable<GrantDto> grants)
    {
        Extras.Clear();
        // Only running grants are listed; ended or not yet started ones are left out.
        foreach (var grant in grants.Where(g => g.IsRunning))
        {
            Extras.Add(grant);
        }

        OnPropertyChanged(nameof(ExtrasText));
        OnPropertyChanged(nameof(ShowsExtras));
    }

    private void StartNew()
    {
        // Editing is cleared before the selection so the form reads as "Add user".
        SetEditing(null);
        SelectedUser = null;
        FormUsername = "";
        FormDisplayName = "";
        // A new person starts on the first position, or none when there are no positions.
        FormRole = _positions.FirstOrDefault()?.Id.ToString() ?? "";
        FormIsActive = true;
        NewPassword = "";
        PasswordConsumed?.Invoke();
        FillShopAccess(Array.Empty<Guid>());
        FillExtras(Array.Empty<GrantDto>());
    }

    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Read once so the request is built from one consistent view of the form.
        var isAdmin = IsAdminForm;
        if (FormRole.Length == 0)
        {
            ShowError("Choose the person's position, or Administrator.");
            return;
        }

        // The owner is sent no shops; shop access is only kept for workers.
        var chosen = isAdmin
            ? new List<Guid>()
            : ShopAccess.Where(s => s.IsChecked).Select(s => s.Id).ToList();

        var request = new SaveUserDto(
            FormUsername,
            FormDisplayName,
            isAdmin ? "Admin" : "Staff",
            FormIsActive,
            chosen,
            IsEditing ? null : NewPassword,
            isAdmin ? null : Guid.Parse(FormRole));

        IsBusy = true;
        ShowStatus("Saving user...");
        try
        {
            var saved = _editingUser is null
                ? await _usersApi.CreateUserAsync(request)
                : await _usersApi.UpdateUserAsync(_editingUser.Id, request);

            // Clear the password box the moment the save has gone through — anywhere else would keep
            // the typed password and resend it on the next save.
            NewPassword = "";
            PasswordConsumed?.Invoke();
            // Busy is dropped before LoadAsync, which would otherwise return at once without
            // reloading.
            IsBusy = false;

            // The saved person is set as the selection so the reload re-picks them, new ones
            // included.
            _selectedUser = saved;
            await LoadAsync();
            ShowStatus($"Saved \"{saved.DisplayName}\" ({saved.RoleText}).");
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
    /// The owner picks other permissions for this person, and for how long. They work with those
    /// instead of their position until then, and are signed out so the change holds from their
    /// next login.
    /// </summary>
    private async Task GiveExtraAsync()
    {
        var user = _editingUser;
        if (user is null || IsBusy)
        {
            return;
        }

        // Their own position is left out of the choices.
        var choices = _positions.Where(p => p.Id != user.PositionId).ToList();
        var request = _dialogs.AskExtraPermissions(
            new GrantViewModel(user.DisplayName, Positions.Catalogue, choices, user.Permissions?.ToHashSet() ?? new()));
        if (request is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var grant = await _positionsApi.GrantAsync(user.Id, request);
            // Cleared before reloading for the same reason as in SaveAsync.
            IsBusy = false;
            await LoadAsync();
            ShowStatus($"{user.DisplayName} works with these permissions {grant.UntilText} (their own position is paused). They were signed out and sign in again now.");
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

    private async Task RemoveExtraAsync(GrantDto grant)
    {
        var user = _editingUser;
        if (user is null || IsBusy)
        {
            return;
        }

        if (!_dialogs.Confirm($"End these permissions for {user.DisplayName} now? They are signed out and go back to their own position.", "Extra permissions"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _positionsApi.RemoveGrantAsync(user.Id, grant.Id);
            // Cleared before reloading, or LoadAsync would skip the reload.
            IsBusy = false;
            await LoadAsync();
            ShowStatus($"Ended. {user.DisplayName} was signed out and is back on their own position.");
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
    /// Shows a one-time QR code that signs the selected staff member in on their own phone, as
    /// themselves: their tabs, the table orders they take and the money they collect.
    /// </summary>
    public ICommand LinkPhoneCommand { get; }

    private async Task LinkPhoneAsync()
    {
        var user = _editingUser;
        // This does not check or set IsBusy, so it can run during a load.
        if (user is null)
        {
            return;
        }

        try
        {
            var link = await _usersApi.CreateStaffPhoneLinkAsync(user.Id);
            _dialogs.ShowQr(
                $"{user.DisplayName}'s phone",
                $"On {user.DisplayName}'s phone: open the ZalveRex app, choose \"My workplace has a Daltano computer\", then Scan the QR code. " +
                $"Their phone stays signed in as them: their tabs, the table orders they take, the money they collect.",
                link.QrText,
                $"Works once, for 10 minutes (until {link.ExpiresAt.ToLocalTime():HH:mm}).");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    private void ResetPassword()
    {
        var user = _editingUser;
        if (user is null)
        {
            return;
        }

        // The dialog runs the reset itself and returns true only once it has gone through.
        if (_dialogs.AskPassword(
                $"New password for {user.DisplayName}",
                $"Set a new password for {user.DisplayName} ({user.Username}). They will be signed out and use it next time.",
                false,
                (_, newPassword) => _usersApi.ResetPasswordAsync(user.Id, newPassword)))
        {
            ShowStatus($"Password changed for {user.DisplayName}.");
        }
    }

    private void SetEditing(UserDto? user)
    {
        // Every property that depends on the edited person is notified so the form redraws.
        _editingUser = user;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(ShowsExtras));
    }
}

/// <summary>A choice in the role list on the user form.</summary>
public sealed record RoleOption(string Value, string Text);

/// <summary>One shop in the access list, with a tick box. Raises a simple change notification for binding.</summary>
public sealed class ShopAccessOption : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isChecked;

    public ShopAccessOption(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
