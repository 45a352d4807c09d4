/*
 * Status bar whose subject button, or a SubjectMenuRequested event from MainWindowViewModel, opens
 * a context menu built fresh each time from the view model's subjects. The event subscription
 * follows DataContext changes, moving from the old view model to the new one.
 */
using System.Windows;
using System.Windows.Controls;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro StatusBarControl.xaml
/// </summary>
public partial class StatusBarControl : UserControl
{
    public StatusBarControl()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainWindowViewModel oldVm)
            {
                oldVm.SubjectMenuRequested -= OpenSubjectMenu;
            }
            if (e.NewValue is MainWindowViewModel vm)
            {
                vm.SubjectMenuRequested += OpenSubjectMenu;
            }
        };
    }

    private void SubjectButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenSubjectMenu();
    }

    private void OpenSubjectMenu()
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var menu = new ContextMenu();
        menu.PlacementTarget = subjectButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;

        foreach (var subject in vm.Subjects)
        {
            // Underscores are doubled so they show literally instead of marking an access key;
            // each item switches to its subject by Id.
            var menuItem = new MenuItem
            {
                Header = subject.Name.Replace("_", "__"),
                IsChecked = subject.IsActive,
                Command = vm.SwitchSubjectCommand,
                CommandParameter = subject.Id
            };
            // When switching is blocked, vm.SubjectToolTip is shown even on items that the command
            // has disabled.
            if (!vm.CanSwitchSubject)
            {
                menuItem.ToolTip = vm.SubjectToolTip;
                ToolTipService.SetShowOnDisabled(menuItem, true);
            }
            menu.Items.Add(menuItem);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = "Spravovat subjekty…",
            Command = vm.OpenSubjectsCommand
        });

        menu.IsOpen = true;
    }
}
