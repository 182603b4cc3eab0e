// Stand-in for the desktop program's control library: its message box, printed to the console.
using System;

namespace ObdeNix.ALPR.UserControls.CustomControls.FormControls
{
    public static class CustomMessageBox
    {
        public static void Info(string message)
        {
            Console.WriteLine(message);
        }

        public static void Error(Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
        }
    }
}
