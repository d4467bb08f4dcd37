// Stand-in for Silverlight's System.Windows.MessageBox: there is no dialog here, so Show writes its text to the console.
namespace System.Windows
{
    public static class MessageBox
    {
        /// <summary>
        /// Returns void here; Silverlight's Show returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageText)
        {
            Console.WriteLine(messageText);
        }
    }
}
