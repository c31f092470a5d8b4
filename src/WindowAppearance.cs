/*
 * Restyles a window into a borderless frame with app resources, a 40-pixel caption bar holding the
 * title and a close button, and a 1-pixel outline. Apply must run after the window's Content and
 * Title are set, because it moves the existing content into row 1 and copies the title once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace FlowMonitor;

internal static class WindowAppearance
{
    public static void Apply(Window window)
    {
        window.Background=(Brush)Application.Current.FindResource("CanvasBrush");
        window.Foreground=(Brush)Application.Current.FindResource("TextBrush");
        window.FontFamily=(FontFamily)Application.Current.FindResource("UiFont");
        window.FontSize=12;
        window.WindowStyle=WindowStyle.None;
        // A NoResize window gets a zero resize border, so its edges cannot be dragged.
        WindowChrome.SetWindowChrome(window,new WindowChrome{
            CaptionHeight=40,
            ResizeBorderThickness=window.ResizeMode==ResizeMode.NoResize?new Thickness(0):new Thickness(5),
            GlassFrameThickness=new Thickness(0),
            UseAeroCaptionButtons=false});

        var root=window.Content as UIElement;
        // Content is cleared first because an element can have only one parent, and it is then
        // re-added inside the grid.
        window.Content=null;
        var shell=new Grid();
        shell.RowDefinitions.Add(new RowDefinition{Height=new GridLength(40)});
        shell.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        var caption=new DockPanel{Background=(Brush)Application.Current.FindResource("SidebarBrush")};
        var close=new Button{Content="×",ToolTip="Закрыть",Style=(Style)Application.Current.FindResource("ChromeButton")};
        // Without this, the caption area would swallow clicks on the button as window drags.
        WindowChrome.SetIsHitTestVisibleInChrome(close,true);
        // The close button is added first and docked right, so the title, as the last child, fills
        // the remaining width.
        DockPanel.SetDock(close,Dock.Right);
        close.Click+=(_,_)=>window.Close();
        caption.Children.Add(close);
        caption.Children.Add(new TextBlock{Text=window.Title,Margin=new Thickness(14,0,0,0),VerticalAlignment=VerticalAlignment.Center});
        shell.Children.Add(caption);
        if(root is not null){Grid.SetRow(root,1);shell.Children.Add(root);}
        window.Content=new Border{BorderBrush=(Brush)Application.Current.FindResource("LineBrush"),BorderThickness=new Thickness(1),
            Child=shell};
    }
}
