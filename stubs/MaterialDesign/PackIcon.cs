// Stand-in for the MaterialDesignThemes.Wpf icon control, not the real library: the icon kinds that
// MainWindow.xaml uses, each drawn as a plain path so the window shows something in its place.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

/// <summary>The icons the XAML names.</summary>
public enum PackIconKind
{
    Close,
    WindowMinimize,
    Account
}

/// <summary>A control showing the geometry of its <see cref="Kind"/>, in the foreground colour.</summary>
public sealed class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.Close, (d, _) => ((PackIcon)d).Ridisegna()));

    private readonly Path _tracciato = new() { Stretch = Stretch.Uniform, StrokeThickness = 1.5 };

    public PackIcon()
    {
        Width = 16;
        Height = 16;
        _tracciato.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        AddVisualChild(_tracciato);
        Ridisegna();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _tracciato;

    protected override Size ArrangeOverride(Size finalSize)
    {
        _tracciato.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private void Ridisegna()
    {
        _tracciato.Data = Geometry.Parse(Kind switch
        {
            PackIconKind.Close => "M 0,0 L 10,10 M 10,0 L 0,10",
            PackIconKind.WindowMinimize => "M 0,9 H 10",
            _ => "M 5,0 A 2.5,2.5 0 1 1 5,5 A 2.5,2.5 0 1 1 5,0 M 0,10 Q 5,4 10,10"
        });
    }
}
