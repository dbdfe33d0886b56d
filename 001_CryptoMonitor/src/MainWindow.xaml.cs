using System.Collections.Generic;
using System.Windows;

namespace CryptoMonitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full paths of the processes allowed in the Secure Vault.
        /// </summary>
        public static List<string> AllowedProcs = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void VaultButton_Click(object sender, RoutedEventArgs e)
        {
            new Vault().ShowDialog();
        }

        private void UACButton_Click(object sender, RoutedEventArgs e)
        {
            new UACprompt().ShowDialog();
        }
    }
}
