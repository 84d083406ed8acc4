using System;
using System.Windows.Forms;

static class Program
{
    // The Backend keeps the pairing beside the program, so it lasts as long as the installation.
    public static readonly string Installed = AppDomain.CurrentDomain.BaseDirectory;

    [STAThread]
    static void Main() { Application.EnableVisualStyles(); Application.Run(new CompanionForm()); }
}
