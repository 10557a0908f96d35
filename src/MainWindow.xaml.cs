/*
 * Sets up the main window so that the images folder under the working directory exists and starts
 * empty. Before closing, the close button deletes the preview images, src.txt and the files in the
 * images folder. The window can also be minimised and moved by dragging with the left button.
 */
using LVTN.MVVM.View;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Microsoft.Win32;

namespace LVTN
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // An existing folder has its files deleted, and subfolders are left in place; a
            // missing folder is created.
            string imageDir = Path.Combine(Directory.GetCurrentDirectory(), "images");
            if (Directory.Exists(imageDir))
            {
                DirectoryInfo di = new DirectoryInfo(imageDir);
                foreach (FileInfo file in di.EnumerateFiles())
                {
                    file.Delete();
                }
            }
            else
            {
                Directory.CreateDirectory(imageDir);
            }
        }

        private void BtnClose(object sender, RoutedEventArgs e)
        {
            // Each file is checked first, so closing also works when no preview or src.txt was
            // ever written.
            string wd = Directory.GetCurrentDirectory();
            string prevFile = Path.Combine(wd, "selector_preview.png");
            if (File.Exists(prevFile))
            {
                File.Delete(prevFile);
            }

            prevFile = Path.Combine(wd, "executor_preview.png");
            if (File.Exists(prevFile))
            {
                File.Delete(prevFile);
            }

            string temp = Path.Combine(wd, "src.txt");
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            string imageDir = Path.Combine(wd, "images");
            if (Directory.Exists(imageDir))
            {
                DirectoryInfo di = new DirectoryInfo(imageDir);
                foreach (FileInfo image in di.EnumerateFiles())
                {
                    image.Delete();
                }
            }

            this.Close();
        }

        private void BtnMinimize(object sender, RoutedEventArgs e) => this.WindowState = WindowState.Minimized;

        private void BtnMove(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored here.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
                e.Handled = true;
            }
        }
    }
}
