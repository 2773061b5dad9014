using System.Windows;
using System.Windows.Controls;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Die Rückfrage vor einem Schritt, der sich nicht zurücknehmen lässt: ein kleines Fenster mit
/// der Frage, dem genannten Bestätigungsknopf und „Abbrechen“.
/// </summary>
internal static class Bestaetigung
{
    /// <summary>
    /// Stellt die Frage als Dialog über <paramref name="besitzer"/>; <c>true</c> nur, wenn der
    /// Bestätigungsknopf gedrückt wurde. Schließen, Escape und Abbrechen ergeben <c>false</c>.
    /// </summary>
    internal static bool Fragen(Window? besitzer, string titel, string frage, string bestaetigenKnopf)
    {
        var fenster = new Window
        {
            Title = titel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // Only a shown window can own the dialog.
        if (besitzer is { IsVisible: true })
        {
            fenster.Owner = besitzer;
            fenster.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        fenster.SetResourceReference(Control.BackgroundProperty, "card");

        var inhalt = new StackPanel { Margin = new Thickness(20, 16, 20, 16), MaxWidth = 420 };
        var ueberschrift = new TextBlock { Text = titel, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        ueberschrift.SetResourceReference(TextBlock.ForegroundProperty, "primary");
        var text = new TextBlock { Text = frage, Margin = new Thickness(0, 8, 0, 0) };
        text.SetResourceReference(FrameworkElement.StyleProperty, "Hinweistext");

        // Cancel is the default and the Escape button, so Enter never confirms by accident.
        var abbrechen = new Button { Content = Texte.VerbrauchAbbrechen, IsCancel = true, IsDefault = true };
        abbrechen.SetResourceReference(FrameworkElement.StyleProperty, "KleinerKnopf");
        var bestaetigen = new Button { Content = bestaetigenKnopf, Margin = new Thickness(8, 0, 0, 0) };
        bestaetigen.SetResourceReference(FrameworkElement.StyleProperty, "KleinerKnopf");
        bestaetigen.SetResourceReference(Control.ForegroundProperty, "red");
        bestaetigen.Click += (_, _) => fenster.DialogResult = true;

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        knoepfe.Children.Add(abbrechen);
        knoepfe.Children.Add(bestaetigen);
        inhalt.Children.Add(ueberschrift);
        inhalt.Children.Add(text);
        inhalt.Children.Add(knoepfe);
        fenster.Content = inhalt;

        return fenster.ShowDialog() == true;
    }
}
