/*
 * Gives every view model property change events, a busy flag, and a status line with an error
 * flag. Properties go through SetField, which raises PropertyChanged only when the value really
 * changes. ShowStatus and ShowError both set HasError before the message text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>Common pieces shared by every screen: change notifications, busy and status messages.</summary>
public abstract class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Protected, so only the screen itself marks work as started or finished; bindings see
        // each change through SetField.
        protected set => SetField(ref _isBusy, value);
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private bool _hasError;
    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    protected void ShowStatus(string message)
    {
        // HasError is set first, so anything reacting to the new message already sees that it is
        // not an error.
        HasError = false;
        StatusMessage = message;
    }

    protected void ShowError(string message)
    {
        // Set before the text, for the same reason as in ShowStatus.
        HasError = true;
        StatusMessage = message;
    }

    /// <summary>Turns any exception into a short, readable sentence.</summary>
    protected static string Describe(Exception ex) => ex switch
    {
        ApiRequestException api => api.Message,
        System.Net.Http.HttpRequestException => "The server could not be reached.",
        TaskCanceledException => "The server took too long to respond.",
        _ => ex.Message
    };

    /// <summary>
    /// Equals here is object.Equals, so two nulls count as equal and no event fires. The
    /// CallerMemberName default fills in the calling property's name. It returns true only when the
    /// field changed, which lets callers raise dependent properties.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
