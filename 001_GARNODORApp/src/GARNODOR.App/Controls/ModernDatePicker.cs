using System.Windows.Controls;

namespace GARNODOR.App.Controls;

/// <summary>
/// The date picker the editor windows use; it is the standard WPF <see cref="DatePicker"/>
/// (<see cref="DatePicker.SelectedDate"/> holds the chosen date).
/// </summary>
public class ModernDatePicker : DatePicker
{
}
