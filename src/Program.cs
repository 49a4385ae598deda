/*
 * Starts the app on an STA thread with Form1 as its main window.
 */
namespace AxisDemo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
