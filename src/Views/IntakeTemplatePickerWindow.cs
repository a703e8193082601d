/*
 * Builds the dialog in code and returns one of two outcomes: a double-clicked template in
 * SelectedTemplate, or UseFreeIntake from the bottom button. Both paths set DialogResult to true,
 * which closes a window opened with ShowDialog.
 */
using System.Linq; using System.Windows; using System.Windows.Controls; using ValvoVio.Models; using ValvoVio.Services;
namespace ValvoVio.Views;
public sealed class IntakeTemplatePickerWindow : Window{public IntakeTemplate? SelectedTemplate{get;private set;}public bool UseFreeIntake{get;private set;}public IntakeTemplatePickerWindow(AppStore store){Title="Nieuwe intake";Width=430;Height=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;var p=new DockPanel{Margin=new Thickness(16)};
// The docked button and title are added before the list, because DockPanel lets its last child
// fill the remaining space.
var b=new Button{Content="Vrije intake",Height=34,Margin=new Thickness(0,10,0,0)};b.Click+=(_,_)=>{UseFreeIntake=true;DialogResult=true;};DockPanel.SetDock(b,Dock.Bottom);p.Children.Add(b);
var title=new TextBlock{Text="Kies een intakesjabloon",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(title,Dock.Top);p.Children.Add(title);
// Sorting descending on IsDefault puts true first. A double-click with nothing selected is
// ignored.
var list=new ListBox{DisplayMemberPath="DisplayName",ItemsSource=store.IntakeTemplates.OrderByDescending(t=>t.IsDefault).ThenBy(t=>t.Name)};list.MouseDoubleClick+=(_,_)=>{if(list.SelectedItem is IntakeTemplate t){SelectedTemplate=t;DialogResult=true;}};p.Children.Add(list);Content=p;}}
