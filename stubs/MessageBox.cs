// Stand-in for WPF's System.Windows.MessageBox, which does not run under Mono:
// it writes the caption and the text to the console.
namespace System.Windows
{
    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Information }

    public static class MessageBox
    {
        /// <summary>
        /// Unlike WPF, this shows no dialog and returns no MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine(caption + ": " + messageBoxText);
        }
    }
}
