namespace AxisDemo
{
    /// <summary>
    /// The start-up settings that newer Windows Forms targets generate, written out for net48.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
