using System.Windows;
using System.Windows.Controls;
using GARNODOR.App.ViewModels;

namespace GARNODOR.App.Views;

/// <summary>
/// 설정 화면의 뷰. 관리자는 모든 설정 섹션을, 일반 사용자는 사용자 전용 설정만 불러온다.
/// 상단 콤보박스로 원하는 섹션으로 바로 스크롤할 수 있다.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 뷰가 로드됐을 때 현재 역할을 갱신하고 역할에 맞는 설정 값을 불러온다.
    /// 관리자가 아니면 시작 동작, 앱 메시지, 테마 설정만 불러온다.
    /// 마지막으로 시작 동작 라디오 버튼의 체크 상태를 설정 값에 맞춘다.
    /// </summary>
    private async void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as SettingsViewModel;
        if (vm != null)
        {
            // The role is refreshed first so that the IsAdmin branch reflects the current user.
            vm.RefreshRole();

            if (!vm.IsAdmin)
            {
                // 사용자 전용 설정 로드
                await vm.LoadStartupSettingAsync();
                // Loads run one after another. If one throws, the loads after it and the radio
                // sync are skipped.
                await vm.LoadAppMessagesSettingAsync();
                await vm.LoadThemeSettingAsync();
                // The radios are set after LoadStartupSettingAsync because their state comes from
                // it. Their Checked handlers write the same value back.
                ResumeLastWorkspaceRadio.IsChecked = vm.ResumeLastWorkspaceOnStartup;
                AlwaysDashboardRadio.IsChecked = !vm.ResumeLastWorkspaceOnStartup;
                return;
            }

            await vm.LoadLicenseStatusAsync();
            await vm.LoadSmtpSettingsAsync();
            await vm.LoadTimeZoneSettingAsync();
            await vm.LoadStartupSettingAsync();
            await vm.LoadAppMessagesSettingAsync();
            await vm.LoadImportSettingAsync();
            await vm.LoadSearchResultsSettingAsync();
            await vm.LoadSmartListResultsSettingAsync();
            await vm.LoadSegmentationResultsSettingAsync();
            await vm.LoadDirectMailResultsSettingAsync();
            await vm.LoadCompanyLogoAsync();
            await vm.LoadCustomFieldLabelsAsync();
            await vm.LoadStageLabelsAsync();
            await vm.LoadThemeSettingAsync();
            await vm.LoadExportFolderSettingAsync();
            await vm.LoadReportRecipientsAsync();
            await vm.LoadBackupSettingsAsync();
            ResumeLastWorkspaceRadio.IsChecked = vm.ResumeLastWorkspaceOnStartup;
            AlwaysDashboardRadio.IsChecked = !vm.ResumeLastWorkspaceOnStartup;
        }
    }

    /// <summary>
    /// PasswordBox는 바인딩을 지원하지 않으므로 입력된 SMTP 비밀번호를 ViewModel에 직접 전달한다.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        vm.SmtpPassword = SmtpPasswordBox.Password;
    }

    /// <summary>
    /// 시작 시 마지막 작업 공간을 이어서 열도록 SettingsViewModel의
    /// ResumeLastWorkspaceOnStartup 속성을 설정한다.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ResumeLastWorkspaceRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.ResumeLastWorkspaceOnStartup = true;
    }

    private void AlwaysDashboardRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.ResumeLastWorkspaceOnStartup = false;
    }

    /// <summary>
    /// Delete Old Backups 체크박스를 해제하면 확인을 받고,
    /// 취소되면 설정을 다시 켠다.
    /// </summary>
    private async void DeleteOldBackupsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // Only unchecking needs confirmation. Checking, or an indeterminate (null) state, passes
        // through unchanged.
        if (DeleteOldBackupsCheckBox.IsChecked != false) return;

        // Clicking a checked CheckBox toggles it off first; confirm before applying.
        if (!await vm.ConfirmTurnOffDeleteOldBackupsAsync())
            vm.AutoBackupDeleteOldEnabled = true;
    }

    private void JumpToSectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (JumpToSectionCombo.SelectedItem is not ComboBoxItem item)
            return;
        if (item.Content is not string label)
            return;

        // The labels must match the ComboBoxItem contents exactly. An unmatched label leaves the
        // scroll position unchanged. Choosing the already selected item does not raise
        // SelectionChanged.
        var section = label switch
        {
            "Application Settings" => ApplicationSettingsSection,
            "License" => LicenseSection,
            "Outgoing Email (SMTP)" => SmtpSection,
            "Time Zone" => TimeZoneSection,
            "Startup Behavior" => StartupSection,
            "App Messages" => AppMessagesSection,
            "CSV Import Size Limit" => ImportLimitSection,
            "New Records" => NewRecordsSection,
            "Dashboard" => DashboardSection,
            "Business Explorer Search Results Limit" => SearchResultsLimitSection,
            "Smart List Results Limit" => SmartListResultsLimitSection,
            "Segmentation Results Limit" => SegmentationResultsLimitSection,
            "Direct Mail Recipients Limit" => DirectMailResultsLimitSection,
            "Appearance" => AppearanceSection,
            "Company Logo" => CompanyLogoSection,
            "Custom Field Names" => CustomFieldNamesSection,
            "Sales Pipeline Stages" => PipelineStagesSection,
            "Export Location" => ExportLocationSection,
            "Report Email Recipients" => ReportRecipientsSection,
            "Backup & Restore" => BackupRestoreSection,
            "Diagnostics" => DiagnosticsSection,
            _ => null
        };

        if (section is null)
            return;

        // TranslatePoint gives the section's position relative to the visible area, so the current
        // offset is added to get an absolute position.
        var sectionPoint = section.TranslatePoint(new Point(0, 0), SettingsScrollViewer);
        // Leaves a 12px gap above the section. Example: offset 400 and section at 150 gives 538.
        var targetOffset = SettingsScrollViewer.VerticalOffset + sectionPoint.Y - 12;
        SettingsScrollViewer.ScrollToVerticalOffset(Math.Max(0, targetOffset));
    }
}
