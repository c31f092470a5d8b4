/*
 * Runs the checker's main window. It creates the view model as data context and shows the
 * indicators column only for result tabs 1 to 3. A matching first command-line argument starts a
 * deep scan or the browser VSS step once the window loads, and the model is disposed when the
 * window closes. Row mouse handlers build a plain-text report for a finding or folder artifact and
 * show it in a read-only modal window. Title-bar buttons, fade-in sections and button hover
 * effects are also wired up here.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FlowMonitor;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Hover handlers are attached after load, by walking the logical tree of the window, so
        // buttons declared in XAML are reached.
        Loaded += (_, _) => ConnectHoverAnimations(this);
        var model = new MonitorViewModel();
        DataContext = model;
        // Reacts only to changes of ResultTab; until the first change the column keeps the
        // visibility set in XAML.
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MonitorViewModel.ResultTab))
                IndicatorsColumn.Visibility = model.ResultTab is 1 or 2 or 3
                    ? Visibility.Visible : Visibility.Collapsed;
        };
        Loaded += async (_, _) =>
        {
            // Only the first argument after the executable path is read; any other value, or no
            // argument, starts nothing.
            var mode = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
            if (mode == "--deep") await model.ScanWindows(true);
            if (mode == "--browser-vss") await model.RunBrowserVssOnStartup();
        };
        Closed += (_, _) => model.Dispose();
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void ToggleMaximize(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void CloseWindow(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    private void AnimateSection(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Animates only when the element has become visible and the system allows client-area
        // animation, so hiding a section does not replay the effect.
        if (sender is not FrameworkElement element || !element.IsVisible || !SystemParameters.ClientAreaAnimation) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        // A new transform replaces any earlier RenderTransform, so the section slides up 7 px
        // while fading from 0 to 1 over 180 ms.
        var transform = new TranslateTransform();
        element.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
    }

    private void AnimateHover(object sender, MouseEventArgs e)
    {
        // Buttons whose template has no Border named "Hover" are ignored; the overlay animates
        // from its current opacity to .09 on enter and to 0 on leave.
        if (!SystemParameters.ClientAreaAnimation || sender is not Button button || button.Template.FindName("Hover", button) is not Border hover) return;
        hover.BeginAnimation(OpacityProperty, new DoubleAnimation(button.IsMouseOver ? .09 : 0, TimeSpan.FromMilliseconds(140)));
    }

    private void ConnectHoverAnimations(DependencyObject parent)
    {
        if (parent is Button button)
        {
            // Removing before adding keeps one handler per event even if the same tree is walked
            // again, because removing a handler that was never added does nothing.
            button.MouseEnter -= AnimateHover;
            button.MouseLeave -= AnimateHover;
            button.MouseEnter += AnimateHover;
            button.MouseLeave += AnimateHover;
        }
        // Logical children that are not DependencyObjects, such as plain text content, are
        // skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>()) ConnectHoverAnimations(child);
    }

    private void ReturnToCheck(object sender, RoutedEventArgs e)
    {
        if (DataContext is MonitorViewModel model) model.GoCheck.Execute(null);
    }

    private void OpenTimingTest(object sender, RoutedEventArgs e)
    {
        var window = new MouseTimingWindow { Owner = this };
        WindowAppearance.Apply(window);
        window.ShowDialog();
    }

    private void ShowFinding(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow { Item: Finding finding }) return;
        var matches = RustIndicators.MatchedTerms(finding);
        // The Rust indicator line is appended only when at least one term matched.
        var indicators = matches.Length == 0 ? "" : "\n\nИндикаторы Rust: " + string.Join(", ", matches);
        ShowRecordText("Детали записи", $"{finding.Label} · {finding.Source}\n\n{finding.Name}\n\n{finding.Detail}{indicators}");
        // Marking the event handled stops it from bubbling to parent elements.
        e.Handled = true;
    }

    private void ShowFolderArtifact(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow { Item: FolderArtifact artifact }) return;
        ShowRecordText("След папки", $"{artifact.Path}\n\n{artifact.State}\nСоздана: {artifact.Created}\nИзменена: {artifact.Modified}\n" +
            $"Доступ: {artifact.Accessed}\nКлюч изменён: {artifact.RegistryUpdated}\n\n{artifact.RegistryPath}");
        e.Handled = true;
    }

    private void ShowRecordText(string title, string content)
    {
        var text = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = (FontFamily)FindResource("MonoFont"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(16), Text = content };
        var window = new Window { Title = title, Owner = this, Content = text, Width = 660, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("CanvasBrush") };
        // The dialog is a bare Window, so Theme.xaml is merged in to give its contents the app's
        // styles.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Theme.xaml", UriKind.Relative) });
        WindowAppearance.Apply(window);
        window.ShowDialog();
    }
}
