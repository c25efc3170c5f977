/*
 * Four dependency properties let markup bind a command, grid size and button height onto the
 * control, and the CLR wrappers only read and write those values.
 */
using System.Windows;
using System.Windows.Input;

namespace ZalveRex.Views;

/// <summary>
/// Cash notes as buttons that run Command. The buttons are laid out in a grid
/// of Rows by Columns, each NoteHeight tall.
/// </summary>
public partial class CashNotesBar : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Registered with no metadata, so Command reads as null until something binds or sets it.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(CashNotesBar));

    /// <summary>
    /// Rows defaults to 2 and Columns to 3, giving six cells when neither is set.
    /// </summary>
    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(nameof(Rows), typeof(int), typeof(CashNotesBar),
            new PropertyMetadata(2));

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(CashNotesBar),
            new PropertyMetadata(3));

    /// <summary>
    /// Unless set, each note button is 66.0 tall.
    /// </summary>
    public static readonly DependencyProperty NoteHeightProperty =
        DependencyProperty.Register(nameof(NoteHeight), typeof(double), typeof(CashNotesBar),
            new PropertyMetadata(66.0));

    public CashNotesBar()
    {
        InitializeComponent();
    }

    public ICommand Command
    {
        // GetValue returns object, so the cast is needed; an unset Command comes back as null.
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public int Rows
    {
        get => (int)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double NoteHeight
    {
        get => (double)GetValue(NoteHeightProperty);
        set => SetValue(NoteHeightProperty, value);
    }
}
