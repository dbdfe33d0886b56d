/*
 * Manages a vault folder and a list of executables kept in MainWindow.AllowedProcs. It lists the
 * folder's files with shell icons, copies user-picked files in and deletes selected ones. File
 * work runs on one BackgroundWorker, and BGArg.Action picks the branch in DoWork. The branch's
 * name comes back as e.Result, which tells the completion handler what to do next: a finished copy
 * starts a refresh, and anything else hides the busy indicators. Every refresh adds rows only, so
 * each caller clears the collection before starting one. The Loaded handler makes sure the folder
 * setting and the directory exist before the first refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace CryptoMonitor
{
    /// <summary>
    /// Interaction logic for Vault.xaml
    /// </summary>

    public partial class Vault : Window
    {
        private static string MainDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Rows shown by myListView. It must only be changed on the UI thread, which is why the
        /// worker adds rows through the Dispatcher.
        /// </summary>
        private ObservableCollection<LVConstructor> _LVConstructorCollection = new ObservableCollection<LVConstructor>();
        /// <summary>
        /// A single worker runs every action. RunWorkerAsync throws if a previous action is still
        /// running, so the buttons check VaultBusy first.
        /// </summary>
        private BackgroundWorker bgwChecker = new BackgroundWorker();

        public Vault()
        {
            this.InitializeComponent();

            bgwChecker.WorkerReportsProgress = true;
            bgwChecker.WorkerSupportsCancellation = true;

            bgwChecker.DoWork += new DoWorkEventHandler(bgwChecker_DoWork);
            bgwChecker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwChecker_RunWorkerCompleted);
            bgwChecker.ProgressChanged += new ProgressChangedEventHandler(bgwChecker_ProgressChanged);
        }

        //----------------
        private void bgwChecker_DoWork(object sender, DoWorkEventArgs e)
        {
            BGArg arg = (BGArg)e.Argument;

            if (arg.Action == "refresh")
            {
                var files = Directory.EnumerateFiles(Properties.Settings.Default.VaultFolder, "*.*");

                try
                {
                    // An exception while enumerating is caught below and written to the console,
                    // and the rows added up to that point stay in the list.
                    foreach (var file in files)
                    {
                        FileInfo info = new FileInfo(file);

                        // Invoke is synchronous, so each row, including its icon lookup, is added
                        // on the UI thread before the worker moves to the next file.
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            System.Drawing.Icon icon = Fetch_icon.geticon(info.FullName);
                            _LVConstructorCollection.Add(
                                new LVConstructor(
                                    Bitmap2BitmapImage(icon.ToBitmap()),
                                    info.Name,
                                    SizeSuffix(info.Length),
                                    info.CreationTime.ToString(),
                                    info.FullName
                                )
                            );
                            // The bitmap made from the icon is disposed by Bitmap2BitmapImage, and
                            // the icon itself is disposed here.
                            icon.Dispose();
                        }));
                    }
                }
                catch (Exception er)
                {
                    Console.Write(er.Message + Environment.NewLine);
                }

                e.Result = "refresh";
            }
            else if (arg.Action == "copy")
            {
                // BuyButton_Click joins the paths with '|', a character Windows paths cannot
                // contain, so splitting gives the original paths back. For example,
                // "C:\a.txt|C:\b.txt" gives two paths.
                string[] files = arg.Info.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                int cnt = 0;
                string failed = "";

                foreach (string file in files)
                {
                    try
                    {
                        // Overwrites a vault file with the same name. A file that fails to copy is
                        // skipped, counted below as handled, and named to the user at the end.
                        File.Copy(file, Properties.Settings.Default.VaultFolder + @"\" + System.IO.Path.GetFileName(file), true);
                    }
                    catch (Exception er)
                    {
                        failed += file + ": " + er.Message + Environment.NewLine;
                    }

                    cnt++;

                    // The count is sent in the percentage slot and the total in UserState, so
                    // after 3 of 10 files the label reads "Files: 3/10".
                    bgwChecker.ReportProgress(cnt, files.Length); // Positive number is progress
                }

                if (failed != "")
                    this.Dispatcher.Invoke((Action)(() => MessageBox.Show("These files were not copied to the vault:" + Environment.NewLine + failed, "CryptoMonitor - Secure Vault")));

                e.Result = "copy";
            }
            else if (arg.Action == "remove")
            {
                e.Result = "remove";
            }
        }

        //------------- 
        private void bgwChecker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // IsBusy is already false when this handler runs, so starting the follow-up refresh
            // here does not throw.
            if ((string)e.Result == "copy")
            {
                _LVConstructorCollection.Clear();

                progCircle.Visibility = System.Windows.Visibility.Visible;

                bgwChecker.RunWorkerAsync(new BGArg("refresh", ""));
            }
            else
            {
                // Reached after a refresh, including the one chained from a copy, so the file
                // counter shown during a copy stays visible until the refreshed list is complete.
                filelabel.Visibility = System.Windows.Visibility.Hidden;
                progCircle.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        //-------------
        private void bgwChecker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only the copy branch reports progress, and it always passes the total as an int, so
            // this cast holds.
            filelabel.Content = "Files: " + e.ProgressPercentage.ToString() + "/" + (int)e.UserState;
        }

        // Window Loaded
        //-------------
        private void VaultWin_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty setting becomes the CM_VAULT folder on the system drive root, for example
            // C:\CM_VAULT, and is saved so later runs use the same folder.
            if (Properties.Settings.Default.VaultFolder == "")
            {
                Properties.Settings.Default.VaultFolder = MainDrive + "CM_VAULT";
                Properties.Settings.Default.Save();
            }
                        
            if (!Directory.Exists(Properties.Settings.Default.VaultFolder))
            {
                Directory.CreateDirectory(Properties.Settings.Default.VaultFolder);
            }

            // The list shows only file names while AllowedProcs keeps full paths, and
            // RemoveButton_Click matches the two back up by file name.
            foreach (string theitem in MainWindow.AllowedProcs)
            {
                Filelist.Items.Add( System.IO.Path.GetFileName(theitem) );
            }
             

            _LVConstructorCollection.Clear();                                    
            // The collection is bound before the refresh starts, so rows appear as the worker adds
            // them.
            this.myListView.ItemsSource = _LVConstructorCollection;

            progCircle.Visibility = System.Windows.Visibility.Visible;

            bgwChecker.RunWorkerAsync(new BGArg("refresh", ""));
        }
                
        //---------------
        [DllImport("gdi32")]
        private static extern bool DeleteObject(IntPtr hObject);

        // The bitmap and its GDI copy are released once WPF has copied the pixels.
        private BitmapSource Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            // A zero palette and an empty rectangle convert the whole bitmap. The result holds its
            // own pixels, which is why the GDI handle can be deleted below.
            var output = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                             hBitmap,
                             IntPtr.Zero,
                             System.Windows.Int32Rect.Empty,
                             BitmapSizeOptions.FromEmptyOptions());

            DeleteObject(hBitmap);
            bitmap.Dispose();
            return output;
        }
                
        //---------------
        public static String SizeSuffix(Int64 value)
        {
            int i = 0;
            decimal dValue = (decimal)value;
            // Divides while the next quotient rounds to at least 1, so a value moves up a unit
            // from just over half of it. 600 bytes gives 0.586, which rounds to 1 and becomes "0.6
            // KB". 512 gives 0.5, which banker's rounding takes to 0, so it stays "512.0 bytes".
            // Zero and negative values stay in bytes. An Int64 reaches at most about 8 EB, so i
            // never passes the end of SizeSuffixes.
            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue = dValue / 1024;
                i++;
            }

            return string.Format("{0:n1} {1}", dValue, SizeSuffixes[i]);
        }
                
        //---------------
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for a application file 
            dlg.DefaultExt = ".exe";
            dlg.Filter = "Application Files (.exe)|*.exe";

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                string filename = dlg.FileName;
                Filelist.Items.Add(System.IO.Path.GetFileName(filename));

                // No duplicate check is made: an executable picked twice is listed and stored
                // twice.
                MainWindow.AllowedProcs.Add(filename);
            }
        }

        //---------------
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (Filelist.SelectedItems.Count == 0)
            {
                MessageBox.Show("No Process selected in 'Processes Allowed in Vault' List.","TortaTia CryptoMonitor");
                return;
            }

            string selected = Filelist.SelectedValue.ToString();

            // Removes only the first stored path whose file name matches. The break leaves the
            // loop right after Remove, before the enumerator moves on over the changed collection.
            foreach (string proc in MainWindow.AllowedProcs)
            {
                if (System.IO.Path.GetFileName(proc) == selected)
                {
                    MainWindow.AllowedProcs.Remove(proc);
                    break;
                }
            }

            Filelist.Items.Remove(Filelist.SelectedItem);
        }
                
        //---------------
        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Multiselect = true ;
            dlg.Title = "Please select the files you want to copy to the Secure Vault";
            dlg.Filter = "All files (*.*)|*.*";

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {               
                // Paths are joined with '|' into the single string that BGArg carries, and the
                // trailing separator is trimmed. For example, two files give "C:\a.txt|C:\b.txt".
                string _files = "";

                foreach (string filename in dlg.FileNames)
                    _files += filename + "|";

                if (_files != "")
                {
                    _files = _files.TrimEnd(new Char[] { '|' });
                    // The busy check comes after the dialog, so a copy picked while a refresh runs
                    // is dropped, not queued.
                    if (VaultBusy())
                        return;
                    filelabel.Visibility = System.Windows.Visibility.Visible;
                    bgwChecker.RunWorkerAsync(new BGArg("copy", _files));
                }
            }
        }
                
        // The worker runs one action at a time: while it is busy the user is told, and nothing is
        // copied or deleted.
        private bool VaultBusy()
        {
            if (bgwChecker.IsBusy)
                MessageBox.Show("The vault is still busy. Please try again when the list is shown.", "CryptoMonitor - Secure Vault");
            return bgwChecker.IsBusy;
        }

        //---------------
        private void RemFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (myListView.SelectedItems.Count == 0)
                return;

            var result = MessageBox.Show("Are you sure you want to delete this file from the vault?", "CryptoMonitor - Secure Vault", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                LVConstructor gvc = (LVConstructor)myListView.SelectedItem;

                // Checked before the delete, so no file leaves the folder while the worker is
                // still building or changing the list.
                if (VaultBusy())
                    return;
                // The delete runs on the UI thread, and the refresh that follows rebuilds the list
                // from the folder.
                File.Delete(gvc.Fullname);                

                _LVConstructorCollection.Clear();

                progCircle.Visibility = System.Windows.Visibility.Visible;

                bgwChecker.RunWorkerAsync(new BGArg("refresh", ""));
            }
        }
    }

    //---------------
    public class LVConstructor
    {
        private System.Windows.Media.Imaging.BitmapSource image;
        private string name;
        private string size;
        private string mdate;
        private string fullname;

        public LVConstructor(System.Windows.Media.Imaging.BitmapSource imagetemp, string nametemp, string sizetemp, string datetemp, string Fullnametemp)
        {
            Image = imagetemp;
            Name = nametemp;
            Size = sizetemp;
            MDate = datetemp;
            Fullname = Fullnametemp;
        }

        public System.Windows.Media.Imaging.BitmapSource Image
        {
            get { return image; }
            set { image = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Size
        {
            get { return size; }
            set { size = value; }
        }
        public string MDate
        {
            get { return mdate; }
            set { mdate = value; }
        }
        public string Fullname
        {
            get { return fullname; }
            set { fullname = value; }
        }
    }

    // BackGroundWorker Arg
    //---------------
    public class BGArg
    {
        private string action;
        private string info;

        public BGArg(string ActionTemp, string InfoTemp)
        {
            Action = ActionTemp;
            Info = InfoTemp;
        }
        public string Action
        {
            get { return action; }
            set { action = value; }
        }
        public string Info
        {
            get { return info; }
            set { info = value; }
        }
    }

    //---------------
    public class Fetch_icon
    {
        [DllImport("user32")]
        public static extern int DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,    int dwFileAttributes,
            ref SHFILEINFO psfi,   int cbFileInfo,
            int uFlags);

        /// <summary>
        /// Mirrors the Win32 SHFILEINFO layout, with a 260-character display name and an
        /// 80-character type name, so SHGetFileInfo can fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        public static System.Drawing.Icon geticon(string fName)
        {
            System.Drawing.Icon ext = null;

            SHFILEINFO shinfo = new SHFILEINFO();
            try
            {
                // 0x100 is SHGFI_ICON, which asks the shell to put an icon handle in hIcon. If the
                // call fails or throws, hIcon stays zero and the fallback below is used.
                SHGetFileInfo(fName, 0, ref shinfo, Marshal.SizeOf(shinfo), 0x100);
            }
            catch (Exception)
            {

            }

            // With no icon from the shell, the file gets the plain application icon.
            if (shinfo.hIcon == IntPtr.Zero)
                return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();

            // The clone holds its own copy of the icon, so the shell's handle can be destroyed
            // right after it is made.
            ext = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();
            DestroyIcon(shinfo.hIcon);

            return ext;
        }
    }
}
