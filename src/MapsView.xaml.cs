using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RedDead2UnofficialGuide.View
{
    public partial class MapsView : UserControl
    {
        /// <summary>
        /// Created on a worker thread in the constructor, so it can still be null while the control
        /// is loading.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Per map name: zoom factor, horizontal offset and vertical offset.
        /// </summary>
        private Dictionary<string, (double, double, double)> mapZoomData;
        /// <summary>
        /// Decoded bitmaps by map name, so reselecting a map skips the database read.
        /// </summary>
        private Dictionary<string, BitmapImage> mapImagesCache;

        public MapsView()
        {
            InitializeComponent();

            mapZoomData = new Dictionary<string, (double, double, double)>();
            mapImagesCache = new Dictionary<string, BitmapImage>();
            mapsImage.SizeChanged += MapsImage_SizeChanged;

            Task.Run(() =>
            {
                try
                {
                    connection = new SQLiteConnection("Data Source=|DataDirectory|/Database/ProjectRedDeadImages.db;Version=3;");
                    PopulateMapsComboBox();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error initializing the database connection: " + ex.Message);
                }
            });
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

                // The combo box was created on the UI thread, so it must be bound there.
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
                        // Null when no row matches; the stream constructor then throws into the
                        // catch.
                        byte[] imageData = (byte[])command.ExecuteScalar();

                        mapImage = new BitmapImage();
                        using (MemoryStream stream = new MemoryStream(imageData))
                        {
                            stream.Position = 0; // Set the position to the beginning of the stream
                            mapImage.BeginInit();
                            // OnLoad decodes right away, so the bitmap does not depend on the
                            // disposed stream.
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
                        // The previous image and zoom stay on screen when loading fails.
                        return;
                    }
                }

                mapsImage.Source = mapImage;


                // Retrieve the zoom level and scroll position for the selected map
                if (mapZoomData.ContainsKey(selectedMap))
                {
                    // Nothing is saved yet for a new map; MapsImage_SizeChanged stores its fitted
                    // scale.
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
        /// Fit-to-view scale, e.g. an 800x600 viewport and a 1600x1600 image give 0.375.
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

                // Only the first size change for a map sets the fit, so later ones keep the user's
                // zoom.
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
            if (mapsImage.Source == null)
            {
                // No image loaded, do nothing
                e.Handled = true;
                return;
            }

            // Increase or decrease the zoom level based on the mouse wheel delta
            if (e.Delta > 0)
            {
                double scale = zoomGrid.LayoutTransform.Value.M11;
                // Each notch multiplies the scale, e.g. 1.0 becomes 1.1 and then 1.21.
                scale *= 1.1; // Adjust the zoom level as needed
                zoomGrid.LayoutTransform = new ScaleTransform(scale, scale);
            }
            else if (e.Delta < 0)
            {
                double scale = zoomGrid.LayoutTransform.Value.M11;
                // Zooming in then out does not land back on the same value: 1.1 times 0.9 is 0.99.
                scale *= 0.9; // Adjust the zoom level as needed

                // Retrieve the minimum zoom level based on the ScrollViewer's dimensions
                double scaleX = scrollViewer.ViewportWidth / mapsImage.Source.Width;
                double scaleY = scrollViewer.ViewportHeight / mapsImage.Source.Height;
                // The zoom-out limit is the fit-to-view scale, so the image never gets smaller
                // than the viewport.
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

            // Keeps the ScrollViewer from also scrolling on the same wheel event.
            e.Handled = true;
        }        
    }
}
