/*
 * A modal dialog for editing many selected businesses at once: each field has a check box that
 * marks whether it applies and an input that holds the new value. The constructor uses the
 * selection count only for the summary line. Apply checks the opportunity value, builds a
 * BusinessBulkEditRequest and, only when that request's HasChanges is true, stores it in Result
 * and closes with DialogResult true. Cancel and Escape close with false and leave Result null, so
 * callers read Result only after ShowDialog returns true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.Core.Businesses;

namespace GARNODOR.App.Views.Businesses;

public partial class BusinessBulkEditWindow : Window
{
    public BusinessBulkEditWindow(int selectedCount)
    {
        InitializeComponent();
        // The count is formatted with N0 in the current culture, and the plural changes with it: 1
        // gives "1 selected business", while 1234 gives "1,234 selected businesses" where commas
        // group digits.
        SelectionSummaryText.Text = $"{selectedCount:N0} selected business{(selectedCount == 1 ? "" : "es")} will be updated.";
        // Both status combos start on their first entry, so a status is selected even if the user
        // never opens them.
        CrmStatusCombo.SelectedIndex = 0;
        BusinessStatusCombo.SelectedIndex = 0;
    }

    public BusinessBulkEditRequest? Result { get; private set; }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = "";
        decimal opportunity = 0;
        // The opportunity value is parsed only when its box is checked, in the current culture,
        // with a currency symbol and thousands separators allowed; an unparsable or negative value
        // stops Apply and focuses the box, and an unchecked box leaves opportunity at 0.
        if (OpportunityCheck.IsChecked == true && (!decimal.TryParse(OpportunityText.Text, NumberStyles.AllowCurrencySymbol | NumberStyles.Number, CultureInfo.CurrentCulture, out opportunity) || opportunity < 0))
        {
            ValidationText.Text = "Opportunity Value must be a valid non-negative number.";
            OpportunityText.Focus();
            return;
        }

        // Every value is copied whether or not its box is checked; the Update flags decide which
        // values apply.
        var request = new BusinessBulkEditRequest
        {
            UpdateCategory = CategoryCheck.IsChecked == true, Category = CategoryText.Text,
            UpdateIndustry = IndustryCheck.IsChecked == true, Industry = IndustryText.Text,
            UpdateSource = SourceCheck.IsChecked == true, Source = SourceText.Text,
            UpdateCity = CityCheck.IsChecked == true, City = CityText.Text,
            UpdateProvince = ProvinceCheck.IsChecked == true, Province = ReadComboText(ProvinceCombo),
            UpdatePhone = PhoneCheck.IsChecked == true, Phone = PhoneText.Text,
            UpdateEmail = EmailCheck.IsChecked == true, Email = EmailText.Text,
            UpdateWebsite = WebsiteCheck.IsChecked == true, Website = WebsiteText.Text,
            UpdateCrmStatus = CrmStatusCheck.IsChecked == true, CrmStatus = ReadComboText(CrmStatusCombo),
            UpdateBusinessStatus = BusinessStatusCheck.IsChecked == true, BusinessStatus = ReadComboText(BusinessStatusCombo),
            UpdateEstimatedOpportunityValue = OpportunityCheck.IsChecked == true, EstimatedOpportunityValue = opportunity,
            UpdateCountry = CountryCheck.IsChecked == true, Country = CountryText.Text,
            UpdateContactPerson = ContactPersonCheck.IsChecked == true, ContactPerson = ContactPersonText.Text,
            UpdateMobileNo = MobileNoCheck.IsChecked == true, MobileNo = MobileNoText.Text,
            UpdateFaxNo = FaxNoCheck.IsChecked == true, FaxNo = FaxNoText.Text,
            UpdateOther1 = Other1Check.IsChecked == true, Other1 = Other1Text.Text,
            UpdateOther2 = Other2Check.IsChecked == true, Other2 = Other2Text.Text,
            UpdateOther3 = Other3Check.IsChecked == true, Other3 = Other3Text.Text,
        };
        // With no change selected, nothing is stored and the dialog stays open showing the
        // message.
        if (!request.HasChanges)
        {
            ValidationText.Text = "Select at least one field to update.";
            return;
        }
        // Result is set before DialogResult because setting DialogResult closes the modal window.
        Result = request;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// The preview event catches Escape before the focused control does, and marks it handled so
    /// the dialog closes as cancelled.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        DialogResult = false;
    }

    /// <summary>
    /// Uses the selected ComboBoxItem's content when there is one, otherwise the combo's typed
    /// Text; a null from either becomes "".
    /// </summary>
    private static string ReadComboText(ComboBox comboBox) =>
        comboBox.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? "" : comboBox.Text ?? "";
}
