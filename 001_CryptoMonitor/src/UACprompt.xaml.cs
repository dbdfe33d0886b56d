/*
 * Collects a local user name and admin password, passes them to CMlauncher.exe in the application
 * folder with /SetScheduler, and shows the user a result based on the launcher's console output.
 * The password comes from whichever of the two password boxes the ShowPwd checkbox makes visible.
 * The checked and unchecked handlers copy the text across, so the box being read always holds the
 * latest value. Each value is quoted for the Windows command line before it is joined into the
 * arguments.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace CryptoMonitor
{
    /// <summary>
    /// Interaction logic for UACprompt.xaml
    /// </summary>

    public partial class UACprompt : Window
    {
        private static string MainDrive = Path.GetPathRoot(Environment.SystemDirectory);

        public UACprompt()
        {
            InitializeComponent();
        }

        private void InstalledAppsPromptWin_Loaded(object sender, RoutedEventArgs e)
        {
        }
                
        private void submitButton_Click(object sender, RoutedEventArgs e)
        {
            string _user = UserBox.Text;
            string _pass = "";

            if (ShowPwd.IsChecked.Value)
                _pass = PasswordTextBox.Text;
            else                 
                _pass = PasswordBoxBox.Password;

            if (_user == "" || _pass == "")
            {
                MessageBox.Show("Please enter a valid Local User and Admin Password.");
                return;
            }

            Process proc = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = AppDomain.CurrentDomain.BaseDirectory + @"\CMlauncher.exe",
                    Arguments = QuoteArgument("/LocalUser=" + _user) + " " + QuoteArgument("/AdminPassword=" + _pass) + " /SetScheduler",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            proc.Start();

            string txt = "";

            // All output is read before WaitForExit, so the launcher cannot stall on a full output
            // pipe while this thread waits for it to exit.
            while (!proc.StandardOutput.EndOfStream)
            {
                var line = proc.StandardOutput.ReadLine() + Environment.NewLine;
                txt += line;
            }

            proc.WaitForExit();
            proc.Dispose();

            // Success is judged only by whether the output contains ERROR, and the exit code is
            // not read. On failure the window stays open so the user can correct the fields and
            // retry.
            if (txt.Contains("ERROR"))
            {
                MessageBox.Show("There was a error during the process. Please check your settings and try again." + Environment.NewLine + Environment.NewLine + txt, "TortaTia CryptoMonitor");
            }
            else
            {
                MessageBox.Show("The process seems to have completed successfully! Please log into your restricted account now or log off and back in to test.", "TortaTia CryptoMonitor");
                this.Close();
            }
        }

        /// <summary>
        /// Applies Windows argument quoting: backslashes before a quote are doubled and the quote
        /// is escaped, so 5"x becomes "5\"x". Trailing backslashes are doubled so they cannot
        /// escape the closing quote, so C:\x\ becomes "C:\x\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private void ShowPwd_Checked(object sender, RoutedEventArgs e)
        {
            PasswordTextBox.Text = PasswordBoxBox.Password;
            PasswordTextBox.Visibility = System.Windows.Visibility.Visible;
            PasswordBoxBox.Visibility = System.Windows.Visibility.Hidden;
        }

        private void ShowPwd_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordBoxBox.Password = PasswordTextBox.Text;
            PasswordBoxBox.Visibility = System.Windows.Visibility.Visible;
            PasswordTextBox.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
