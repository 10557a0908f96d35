/*
 * Lets the user open a PDF or an image, draw labelled boxes on it with the mouse and save the
 * boxes as JSON. Opening loads a bitmap into bmi and fits it to the canvas through scale.
 * Pressing, dragging and releasing the mouse creates and sizes a Rectangle, then hands it to a
 * label popup. Confirming the popup adds the box to the rectangles, tags and lvListData lists,
 * which the list view, delete and save all read. Moving over the image also shows an enlarged crop
 * around the cursor, and the box handlers do nothing until an image is loaded.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LVTN.MVVM.View
{
    /// <summary>
    /// Interaction logic for ViewOne.xaml
    /// </summary>
    public partial class ViewOne : UserControl
    {
        public ViewOne()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Row shown in the list view for one confirmed box. The label is read from the rectangle's
        /// Tag, so the Tag must be set before construction. Positions are left,top,right,bottom in
        /// canvas units, cut to whole numbers; for example, a box at (10.7, 20) sized 30 by 40
        /// gives "10,20,40,60".
        /// </summary>
        public class LVData
        {
            public string label { get; set; }
            public string positions { get; set; }
            public Rectangle rectangle { get; set; }

            public LVData(Rectangle rect)
            {
                label = rect.Tag.ToString();
                positions = String.Format("{0},{1},{2},{3}", (int)Canvas.GetLeft(rect), (int)Canvas.GetTop(rect), (int)(Canvas.GetLeft(rect) + rect.Width), (int)(Canvas.GetTop(rect) + rect.Height));
                rectangle = rect;
            }
        }

        /// <summary>
        /// Null until the first image is opened; the mouse handlers test it before acting.
        /// </summary>
        private BitmapImage bmi;
        /// <summary>
        /// Bitmap size divided by displayed size, taken as the larger of the two axis ratios.
        /// </summary>
        private double scale;
        private Point startPoint;
        /// <summary>
        /// The box being drawn: set on mouse down, and cleared once it is confirmed, cancelled or
        /// dropped on mouse leave.
        /// </summary>
        private Rectangle rect;

        /// <summary>
        /// These lists are kept in step: a confirmed box is in all three, and delete and open
        /// remove it from all three.
        /// </summary>
        private List<LVData> lvListData = new List<LVData>();
        private List<string> tags = new List<string>();
        private List<Rectangle> rectangles = new List<Rectangle>();

        private void BtnSaveBorder(object sender, RoutedEventArgs e)
        {
            // Labels become keys; tags already rejects duplicates, so Add never meets an existing
            // key.
            Dictionary<string, float[]> positions = new Dictionary<string, float[]>();
            foreach (Rectangle rect in rectangles)
            {
                string label = rect.Tag.ToString();
                // Each edge is a fraction of the canvas size; for example, a left of 200 on an
                // 800-wide canvas is 0.25.
                float[] pos = new float[]
                {
                    (float)(Canvas.GetLeft(rect) / ImageCanvas.Width),
                    (float)(Canvas.GetTop(rect) / ImageCanvas.Height),
                    (float)((Canvas.GetLeft(rect) + rect.Width) / ImageCanvas.Width),
                    (float)((Canvas.GetTop(rect) + rect.Height) / ImageCanvas.Height),
                };
                positions.Add(label, pos);
            }

            string json = JsonConvert.SerializeObject(positions, Formatting.Indented);

            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Save the label file",
                Filter = "JSON file (*.json)|*.json",
                InitialDirectory = Directory.GetCurrentDirectory(),
            };

            if (dialog.ShowDialog() == true)
            {
                // SaveFileDialog gives a full path, and Path.Combine returns its second argument
                // when that is rooted, so the file is written where the user chose.
                string filePath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), dialog.FileName);
                File.WriteAllText(filePath, json);
            }
        }

        private void BtnDeleteLabel(object sender, RoutedEventArgs e)
        {
            object? item = lvData.SelectedItem;
            if (item is null)
            {
                return;
            }
            var data = (LVData)item;
            tags.Remove(data.label);
            rectangles.Remove(data.rectangle);

            ImageCanvas.Children.Remove(data.rectangle);
            // The index is taken before ItemsSource is reset, and it matches lvListData because
            // that list is the source.
            lvListData.RemoveAt(lvData.Items.IndexOf(lvData.SelectedItem));
            // A plain List raises no change notifications, so setting ItemsSource to null and back
            // makes the list view read it again.
            lvData.ItemsSource = null;
            lvData.ItemsSource = lvListData;
        }

        private void BtnOpen(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select a pdf file or an image file",
                Filter = "PDF files (*.pdf)|*.pdf|Image files (*.png;*.jpeg;*.bmp;*.jpg)|*.png;*.jpeg;*.bmp;*.jpg",
                InitialDirectory = Directory.GetCurrentDirectory(),
            };

            if (dialog.ShowDialog() == true)
            {
                // The comparison is exact, so only a lower-case .pdf extension takes the
                // conversion path.
                if (System.IO.Path.GetExtension(dialog.FileName) == ".pdf")
                {
                    // The converted page is expected as selector_preview.png in the working
                    // directory, which is the file loaded next.
                    ConvertPDFToImage(dialog.FileName, "selector_preview.png");

                    string fullPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "selector_preview.png");
                    bmi = BitmapFromUri(new Uri(fullPath));

                    ImagePanel.Source = bmi;

                    // The larger ratio fits the whole image inside the canvas with its shape kept;
                    // for example, a 2000 by 1000 image on an 800 by 600 canvas gives ratios 2.5
                    // and 1.67, so scale is 2.5 and the image is shown at 800 by 400.
                    scale = Math.Max(bmi.Width / ImageCanvas.Width, bmi.Height / ImageCanvas.Height);

                    ImagePanel.Width = bmi.Width / scale;
                    ImagePanel.Height = bmi.Height / scale;
                }
                else
                {
                    bmi = BitmapFromUri(new Uri(dialog.FileName));

                    ImagePanel.Source = bmi;

                    scale = Math.Max(bmi.Width / ImageCanvas.Width, bmi.Height / ImageCanvas.Height);

                    ImagePanel.Width = bmi.Width / scale;
                    ImagePanel.Height = bmi.Height / scale;
                }

                // A new image starts a fresh set of boxes: the previous ones are taken off the
                // canvas and out of rectangles, tags and the list view.
                if (rectangles is not null && rectangles.Any())
                {
                    foreach (Rectangle rectangle in rectangles)
                    {
                        ImageCanvas.Children.Remove(rectangle);
                    }
                }
                rectangles.Clear();
                tags.Clear();
                lvListData.Clear();
                lvData.ItemsSource = null;
                lvData.ItemsSource = lvListData;
            }
        }

        /// <summary>
        /// Runs python convert.py in the working directory with both names quoted, and blocks until
        /// the process exits, so the preview file exists before it is loaded.
        /// </summary>
        private void ConvertPDFToImage(string fileName, string name)
        {
            using var cmdProcess = new Process
            {
                StartInfo =
                    {
                    FileName = "python",
                    Arguments = "convert.py --file \"" + fileName + "\" --name \"" + name + "\"",
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Directory.GetCurrentDirectory(),
                    }
            };
            cmdProcess.Start();

            cmdProcess.WaitForExit();
        }

        private BitmapImage BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            // OnLoad reads the pixels during EndInit, and IgnoreImageCache stops WPF from reusing
            // an earlier decode of the same path, so a new selector_preview.png is not shown as
            // the old one.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            return bitmap;
        }

        private void PDF_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (bmi is null)
            {
                return;
            }

            // The press point is kept as the fixed corner for the drag that follows.
            startPoint = e.GetPosition(ImageCanvas);

            rect = new Rectangle()
            {
                Stroke = Brushes.LightBlue,
                StrokeThickness = 2,
            };

            Canvas.SetLeft(rect, startPoint.X);
            Canvas.SetTop(rect, startPoint.Y);
            ImageCanvas.Children.Add(rect);
        }

        private void PDF_OnMouseMove(object sender, MouseEventArgs e)
        {
            Point endPoint = e.GetPosition(ImageCanvas);

            if (bmi is not null)
            {
                // The zoom view follows the cursor over a loaded image whether or not a button is
                // held.
                GetZoomImage(endPoint);
            }

            if (bmi is null)
            {
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed || rect is null)
            {
                return;
            }

            // Min and max make dragging up or left work as well; for example, a start of (100,50)
            // and an end of (40,80) give x 40, y 50, w 60, h 30.
            double x = Math.Min(endPoint.X, startPoint.X);
            double y = Math.Min(endPoint.Y, startPoint.Y);
            double w = Math.Max(endPoint.X, startPoint.X) - x;
            double h = Math.Max(endPoint.Y, startPoint.Y) - y;
            rect.Width = w;
            rect.Height = h;
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
        }

        private void PDF_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ZoomCanvas.Visibility = Visibility.Hidden;

            if (bmi is null)
            {
                return;
            }

            // An open popup means the box is waiting for its label, so it is kept.
            if (popup.IsOpen)
                return;

            ImageCanvas.Children.Remove(rect);
            rect = null;
        }

        private void PDF_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (bmi is null)
            {
                return;
            }

            if (rect is null)
            {
                return;
            }

            // Focus moves to the label box so that typing, Enter and Escape go there right away.
            popup.IsOpen = true;
            txtBox.Focus();
            Keyboard.Focus(txtBox);
            txtBox.Text = "";
        }

        private void OnClickBtnPopupConfirm(object sender, RoutedEventArgs e) => PopupConfirm();

        private void OnClickBtnPopupCancel(object sender, RoutedEventArgs e) => PopupCancel();

        private void PopupConfirm()
        {
            string tag = txtBox.Text;
            if (string.IsNullOrEmpty(tag))
            {
                popupErrorText.Text = "Label cannot be empty";
                return;
            }
            if (tags.Contains(tag))
            {
                popupErrorText.Text = "Label has already been defined";
                return;
            }
            // The Tag is set before LVData is built, because its constructor reads the label from
            // it.
            rect.Tag = tag;
            tags.Add(tag);
            rectangles.Add(rect);
            lvListData.Add(new LVData(rect));
            lvData.ItemsSource = null;
            lvData.ItemsSource = lvListData;
            // Clearing rect hands ownership of the box to the lists, so a later leave or cancel
            // cannot remove it.
            rect = null;
            popup.IsOpen = false;
        }

        private void PopupCancel()
        {
            ImageCanvas.Children.Remove(rect);
            rect = null;
            popup.IsOpen = false;
        }

        private void OnPopupKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PopupConfirm();
                return;
            }

            if (e.Key == Key.Escape)
            {
                PopupCancel();
                return;
            }
        }

        private void GetZoomImage(Point m)
        {
            ZoomCanvas.Visibility = Visibility.Visible;

            // The crop is the Zoom control's size divided by this ratio; for example, a Zoom 300
            // wide gives a 200-pixel-wide crop.
            double ratio = 1.5;
            int width = (int)(Zoom.Width / ratio);
            int height = (int)(Zoom.Height / ratio);
            // A centre at or below these limits keeps centre plus half the crop within the
            // bitmap's width and height.
            int upperLimitX = bmi.PixelWidth - width / 2;
            int upperLimitY = bmi.PixelHeight - height / 2;
            // Converts the canvas position into bitmap pixels: the scale used to fit the image
            // gives device-independent units, and PixelWidth / Width turns those into pixels, so
            // an image marked with a dpi other than 96 is cropped where the cursor is.
            int pixelX = (int)(m.X * scale * bmi.PixelWidth / bmi.Width);
            int pixelY = (int)(m.Y * scale * bmi.PixelHeight / bmi.Height);
            // The centre is clamped to half the crop, 100 by 50, from each edge, so the crop reaches
            // every edge and stays inside the bitmap; CroppedBitmap throws for a rectangle outside
            // the source.
            int centerX = (pixelX <= 100) ? 100 : (pixelX >= upperLimitX) ? upperLimitX : pixelX;
            int centerY = (pixelY <= 50) ? 50 : (pixelY >= upperLimitY) ? upperLimitY : pixelY;
            // The crop's top-left corner is half its size up and left of the clamped centre.
            int cropX = centerX - width / 2;
            int cropY = centerY - height / 2;
            Zoom.Source = new CroppedBitmap(bmi, new Int32Rect(cropX, cropY, width, height));
        }
    }
}
