using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RedDead2UnofficialGuide.View
{
    public partial class MapsPopUpView : Window
    {

        private SQLiteConnection connection;
        /// <summary>
        /// Per map name: zoom factor, horizontal offset and vertical offset, so each map reopens
        /// where it was left.
        /// </summary>
        private Dictionary<string, (double, double, double)> mapZoomData;
        /// <summary>
        /// Decoded bitmaps are kept per map name, so switching back to a map doesn't read the
        /// database again.
        /// </summary>
        private Dictionary<string, BitmapImage> mapImagesCache;

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);

        public MapsPopUpView()
        {
            InitializeComponent();

            mapZoomData = new Dictionary<string, (double, double, double)>();
            mapImagesCache = new Dictionary<string, BitmapImage>();
            mapsImage.SizeChanged += MapsImage_SizeChanged;

            Task.Run(() =>
            {
                try
                {
                    // Created on a worker thread, so it may still be null if a handler runs before
                    // this task does.
                    connection = new SQLiteConnection("Data Source=|DataDirectory|/Database/ProjectRedDeadImages.db;Version=3;");
                    PopulateMapsComboBox();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error initializing the database connection: " + ex.Message);
                }
            });
        }

        private void pnlControlBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // 0xA1 with 0x2 sends the window a left-button press on its caption, which lets the
            // border-less window be dragged from this panel.
            SendMessage(helper.Handle, 0xA1, 0x2, 0);
        }

        private void pnlControlBar_MouseEnter(object sender, MouseEventArgs e)
        {
            // Caps the height at the primary screen's work area, so maximizing a border-less
            // window does not cover the taskbar.
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        }

        private void PopulateMapsComboBox()
        {
            try
            {
                connection.Open();

                // Create a DataTable with the desired column headers
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("Name");

                // Create a SQLiteDataAdapter to fetch the map names from the database
                SQLiteCommand command = new SQLiteCommand("SELECT Name FROM Maps", connection);
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                adapter.Fill(dataTable);

                // Runs on the worker thread, so the binding is handed to the UI thread.
                Dispatcher.Invoke(() =>
                {
                    mapsComboBox.DisplayMemberPath = "Name"; // Specify the column name to use as the display member
                    mapsComboBox.ItemsSource = dataTable.DefaultView; // Set the DataTable as the data source for the ComboBox
                });

                connection.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error populating the maps ComboBox: " + ex.Message);
            }
        }

        private void MapsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mapsComboBox.SelectedItem != null)
            {
                string selectedMap = ((DataRowView)mapsComboBox.SelectedItem)["Name"].ToString();

                BitmapImage mapImage;

                if (mapImagesCache.ContainsKey(selectedMap))
                {
                    mapImage = mapImagesCache[selectedMap];
                }
                else
                {
                    try
                    {
                        connection.Open();

                        // Create a SQLiteCommand to fetch the map image data based on the selected map
                        SQLiteCommand command = new SQLiteCommand("SELECT Data FROM Maps WHERE Name = @Name", connection);
                        command.Parameters.AddWithValue("@Name", selectedMap);
                        // A name with no row gives null, and the MemoryStream below then throws
                        // into the catch.
                        byte[] imageData = (byte[])command.ExecuteScalar();

                        mapImage = new BitmapImage();
                        using (MemoryStream stream = new MemoryStream(imageData))
                        {
                            stream.Position = 0; // Set the position to the beginning of the stream
                            mapImage.BeginInit();
                            // OnLoad reads all the data in EndInit, so disposing the stream
                            // afterwards is fine.
                            mapImage.CacheOption = BitmapCacheOption.OnLoad;
                            mapImage.StreamSource = stream;
                            mapImage.EndInit();
                        }

                        mapImagesCache[selectedMap] = mapImage;

                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        connection?.Close();
                        MessageBox.Show("Error fetching map data: " + ex.Message);
                        // Leaves the earlier image and zoom as they are when loading fails.
                        return;
                    }
                }

                mapsImage.Source = mapImage;


                // Retrieve the zoom level and scroll position for the selected map
                if (mapZoomData.ContainsKey(selectedMap))
                {
                    // A map seen for the first time has no entry; MapsImage_SizeChanged stores its
                    // fitted scale once layout gives it a size.
                    var (zoomLevel, scrollHorizontal, scrollVertical) = mapZoomData[selectedMap];

                    // Apply the saved zoom level and scroll position to the image
                    zoomGrid.LayoutTransform = new ScaleTransform(zoomLevel, zoomLevel);
                    mapsImage.ZoomScale = zoomLevel;
                    scrollViewer.ScrollToHorizontalOffset(scrollHorizontal);
                    scrollViewer.ScrollToVerticalOffset(scrollVertical);
                }
            }

        }

        /// <summary>
        /// Fit-to-view scale, e.g. an 800x600 viewport and a 1600x1600 image give min(0.5, 0.375) =
        /// 0.375.
        /// </summary>
        private void SetInitialImageScale()
        {
            if (mapsImage.Source != null)
            {
                double scaleX = scrollViewer.ViewportWidth / mapsImage.Source.Width;
                double scaleY = scrollViewer.ViewportHeight / mapsImage.Source.Height;

                // Select the smaller scale to fit the image within the ScrollViewer
                double scale = Math.Min(scaleX, scaleY);


                zoomGrid.LayoutTransform = new ScaleTransform(scale, scale);
                mapsImage.ZoomScale = scale;
            }
        }

        private void MapsImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (mapsComboBox.SelectedItem != null)
            {
                string selectedMap = ((DataRowView)mapsComboBox.SelectedItem)["Name"].ToString();

                // Fits the image only the first time a map gets a size, so later size changes
                // don't reset a zoom the user chose.
                if (!mapZoomData.ContainsKey(selectedMap))
                {
                    SetInitialImageScale();
                    // Save the initial zoom level and scroll position for the new map
                    mapZoomData[selectedMap] = (zoomGrid.LayoutTransform.Value.M11, scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {  
            // Marked as handled so that the wheel does not scroll an empty viewer.
            if (mapsImage.Source == null)
            {
                // No image loaded, do nothing
                e.Handled = true;
                return;
            }

            // Increase or decrease the zoom level based on the mouse wheel delta
            if (e.Delta > 0)
            {
                // M11 is the current uniform scale, since both axes always get the same factor.
                double scale = zoomGrid.LayoutTransform.Value.M11;
                // Each notch multiplies the scale, e.g. 1.0 becomes 1.1 and then 1.21.
                scale *= 1.1; // Adjust the zoom level as needed
                zoomGrid.LayoutTransform = new ScaleTransform(scale, scale);
            }
            else if (e.Delta < 0)
            {
                double scale = zoomGrid.LayoutTransform.Value.M11;
                // Zooming out is not the reverse of zooming in: 1.1 times 0.9 is 0.99.
                scale *= 0.9; // Adjust the zoom level as needed

                // Retrieve the minimum zoom level based on the ScrollViewer's dimensions
                double scaleX = scrollViewer.ViewportWidth / mapsImage.Source.Width;
                double scaleY = scrollViewer.ViewportHeight / mapsImage.Source.Height;
                // The same fit-to-view scale SetInitialImageScale uses, so zooming out stops once
                // the whole image is visible.
                double minScale = Math.Min(scaleX, scaleY);

                // Ensure that the zoom level doesn't go below the minimum scale
                scale = Math.Max(scale, minScale);

                zoomGrid.LayoutTransform = new ScaleTransform(scale, scale);
            }

            mapsImage.ZoomScale = zoomGrid.LayoutTransform.Value.M11;

            // Set the scroll position to the mouse pointer
            Point mousePosition = e.GetPosition(zoomGrid);
            scrollViewer.ScrollToHorizontalOffset(mousePosition.X);
            scrollViewer.ScrollToVerticalOffset(mousePosition.Y);

            if (mapsComboBox.SelectedItem != null)
            {
                string selectedMap = ((DataRowView)mapsComboBox.SelectedItem)["Name"].ToString();

                // Save the zoom level and scroll position for the current map
                mapZoomData[selectedMap] = (zoomGrid.LayoutTransform.Value.M11, mousePosition.X, mousePosition.Y);
            }

            // Stops the ScrollViewer's own wheel scrolling from acting on top of the zoom.
            e.Handled = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
