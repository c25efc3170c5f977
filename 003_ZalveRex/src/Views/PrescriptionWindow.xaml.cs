/*
 * Lists the medicines that need a prescription and asks who it is for and who wrote it. The
 * answers are returned in Prescription.
 */
using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

public partial class PrescriptionWindow : Window
{
    public PrescriptionWindow(IReadOnlyList<string> medicines)
    {
        InitializeComponent();
        ItemsText.Text = "Needs a prescription: " + string.Join(", ", medicines)
                         + ". Check the prescription, then enter who it is for and who wrote it.";
        // Focus is set on Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) => PatientBox.Focus();
    }

    public PrescriptionDto? Prescription { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var patient = PatientBox.Text.Trim();
        var prescriber = PrescriberBox.Text.Trim();
        // The patient is checked first, so with both boxes empty only the patient message shows.
        // The dialog stays open until both are filled.
        if (patient.Length == 0)
        {
            ErrorText.Text = "Enter the patient's name.";
            PatientBox.Focus();
            return;
        }
        if (prescriber.Length == 0)
        {
            ErrorText.Text = "Enter who prescribed it.";
            PrescriberBox.Focus();
            return;
        }
        // A blank reference or note is stored as null, not as an empty string.
        Prescription = new PrescriptionDto(
            patient, prescriber,
            string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim(),
            string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim());
        DialogResult = true;
    }
}
