// Stand-in for System.Windows.MessageBox (WPF, which does not run here): Show writes its text to standard error.
using System;

namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
        }
    }
}
