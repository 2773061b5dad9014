using System.CodeDom.Compiler;
using System.Diagnostics;
using AICockpit.Oberflaeche.Infobereich;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche;

public partial class Programm
{
    private bool _contentLoaded;

    [GeneratedCode("PresentationBuildTasks", "10.0.11.0"), DebuggerNonUserCode]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;

        Uri xamlUri = new("/AI-Cockpit;component/app.xaml", UriKind.Relative);
        System.Windows.Application.LoadComponent(this, xamlUri);
    }

    [STAThread, GeneratedCode("PresentationBuildTasks", "10.0.11.0"), DebuggerNonUserCode]
    public static void Main()
    {
        Programm app = new();
        app.InitializeComponent();
        app.Run();
    }
}
