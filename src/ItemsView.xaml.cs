/*
 * Shows item images stored in a SQLite database as a vertical list. The user picks the list either
 * by category or by a name search. The constructor creates the connection on a worker thread and
 * fills the category ComboBox there, handing UI work back through Dispatcher.Invoke. Choosing a
 * category or clicking search opens the shared connection and loads Name and Data rows into a
 * DataTable. Each Data blob is decoded into a BitmapImage, and itemsImage gets a new StackPanel of
 * images before the connection is closed. The handlers rely on the background task having assigned
 * the connection field first.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RedDead2UnofficialGuide.View
{
    public partial class ItemsView : UserControl
    {
        /// <summary>
        /// The one connection shared by every handler. Each handler opens it on entry and closes it
        /// on its success path, and the selection and search handlers also close it in their catch
        /// blocks.
        /// </summary>
        private SQLiteConnection connection;

        public ItemsView()
        {
            InitializeComponent();

            // Setup runs off the UI thread, so the MessageBox.Show in this catch is also called
            // from the worker thread.
            Task.Run(() =>
            {
                try
                {
                    // Constructing the connection does not open it; each method opens it itself.
                    // The provider resolves |DataDirectory| to the application's data directory,
                    // so the file is looked up under a Database subfolder there.
                    connection = new SQLiteConnection("Data Source=|DataDirectory|/Database/ProjectRedDeadImages.db;Version=3;");
                    PopulateItemsComboBox();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error initializing the database connection: " + ex.Message);
                }
            });
        }
        private void PopulateItemsComboBox()
        {
            try
            {
                connection.Open();

                // Create a DataTable with the desired column headers
                DataTable dataTable = new DataTable();
                // This single Name column is what both DisplayMemberPath and
                // ItemsComboBox_SelectionChanged read back through DataRowView.
                dataTable.Columns.Add("Name");

                // Add "Provisions" and "Tonics" as items in the ComboBox
                DataRow row = dataTable.NewRow();
                // These two names double as table suffixes: the selection handler appends them to
                // "Items" to reach ItemsProvisions or ItemsTonics.
                row["Name"] = "Provisions";
                dataTable.Rows.Add(row);

                row = dataTable.NewRow();
                row["Name"] = "Tonics";
                dataTable.Rows.Add(row);

                // This method runs on the background task, and the ComboBox belongs to the UI
                // thread, so it is touched only inside Dispatcher.Invoke, which waits until the
                // assignment is done.
                Dispatcher.Invoke(() =>
                {
                    ItemsComboBox.DisplayMemberPath = "Name"; // Specify the column name to use as the display member
                    ItemsComboBox.ItemsSource = dataTable.DefaultView; // Set the DataTable as the data source for the ComboBox
                });

                connection.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error populating the items ComboBox: " + ex.Message);
            }
        }

        private void ItemsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ItemsComboBox.SelectedItem != null)
            {
                // Items are DataRowView objects because ItemsSource is a DataView; the Name column
                // yields "Provisions" or "Tonics".
                string selectedItem = ((DataRowView)ItemsComboBox.SelectedItem)["Name"].ToString();

                // The query below puts this string into the table name itself, so this check
                // limits it to the two known tables.
                if (selectedItem == "Provisions" || selectedItem == "Tonics")
                {
                    try
                    {
                        connection.Open();

                        // Create a DataTable to hold the items data
                        DataTable dataTable = new DataTable();

                        // Create a SQLiteDataAdapter to fetch the items data from the database
                        SQLiteCommand command = new SQLiteCommand($"SELECT Name, Data FROM Items{selectedItem} ORDER BY Name", connection);
                        SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                        // Fill reads every row of the chosen table into memory at once, already
                        // sorted by Name.
                        adapter.Fill(dataTable);

                        // This handler already runs on the UI thread, so Invoke executes the
                        // lambda directly.
                        Dispatcher.Invoke(() =>
                        {
                            StackPanel dataContainer = new StackPanel();

                            // Access the fetched data
                            foreach (DataRow row in dataTable.Rows)
                            {
                                // Each row becomes one Image in the StackPanel, keeping the Name
                                // order from the query.
                                byte[] imageData = (byte[])row["Data"];
                                BitmapImage itemImageSource = new BitmapImage();
                                using (MemoryStream stream = new MemoryStream(imageData))
                                {
                                    stream.Position = 0; // Set the position to the beginning of the stream
                                    itemImageSource.BeginInit();
                                    // With OnLoad, EndInit reads the whole stream immediately. The
                                    // bitmap therefore stays usable after the using block disposes
                                    // the MemoryStream.
                                    itemImageSource.CacheOption = BitmapCacheOption.OnLoad;
                                    itemImageSource.StreamSource = stream;
                                    itemImageSource.EndInit();
                                }

                                Image itemImage = new Image();
                                itemImage.Source = itemImageSource;
                                itemImage.Margin = new Thickness(5);
                                dataContainer.Children.Add(itemImage);
                            }

                            // Assigning Content replaces the previous list entirely rather than
                            // appending to it.
                            itemsImage.Content = dataContainer;
                        });

                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        // The null-conditional call covers a connection that was never created by
                        // the constructor's task.
                        connection?.Close();
                        MessageBox.Show("Error fetching items data: " + ex.Message);
                    }
                }
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            {
                string searchQuery = SearchBox.Text;
                // Empty text does nothing and leaves the current list on screen.
                if (!string.IsNullOrEmpty(searchQuery))
                {
                    try
                    {
                        connection.Open();

                        DataTable dataTable = new DataTable();

                        SQLiteCommand commandProv = new SQLiteCommand("SELECT Name, Data FROM ItemsProvisions WHERE LOWER(Name) LIKE LOWER(@searchQuery) ORDER BY Name", connection);
                        // The % wildcards on both ends make this a substring match, and LOWER on
                        // both sides ignores ASCII case. For example, "ap" matches names
                        // containing "AP", "Ap" or "ap".
                        commandProv.Parameters.AddWithValue("@searchQuery", "%" + searchQuery + "%");

                        SQLiteDataAdapter adapterProv = new SQLiteDataAdapter(commandProv);
                        adapterProv.Fill(dataTable);

                        SQLiteCommand commandTon = new SQLiteCommand("SELECT Name, Data FROM ItemsTonics WHERE LOWER(Name) LIKE LOWER(@searchQuery) ORDER BY Name", connection);
                        commandTon.Parameters.AddWithValue("@searchQuery", "%" + searchQuery + "%");

                        SQLiteDataAdapter adapterTon = new SQLiteDataAdapter(commandTon);
                        // Both adapters fill the same DataTable, so provisions matches come first
                        // and tonics matches follow. Each group is sorted by Name separately, not
                        // merged.
                        adapterTon.Fill(dataTable);

                        Dispatcher.Invoke(() =>
                        {
                            StackPanel dataContainer = new StackPanel();

                            // Access the fetched data
                            foreach (DataRow row in dataTable.Rows)
                            {
                                byte[] imageData = (byte[])row["Data"];
                                BitmapImage itemImageSource = new BitmapImage();
                                using (MemoryStream stream = new MemoryStream(imageData))
                                {
                                    stream.Position = 0; // Set the position to the beginning of the stream
                                    itemImageSource.BeginInit();
                                    itemImageSource.CacheOption = BitmapCacheOption.OnLoad;
                                    itemImageSource.StreamSource = stream;
                                    itemImageSource.EndInit();
                                }

                                Image itemImage = new Image();
                                itemImage.Source = itemImageSource;
                                itemImage.Margin = new Thickness(5);
                                dataContainer.Children.Add(itemImage);
                            }

                            // This replaces whatever the category view showed; if nothing matched,
                            // an empty panel is shown.
                            itemsImage.Content = dataContainer;


                        });

                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        connection?.Close();
                        MessageBox.Show("Error fetching items data: " + ex.Message);
                    }
                }

            }
        }
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is cleared only while it is still exactly "Search...", so text the
            // user typed survives later focus changes.
            if (SearchBox.Text == "Search...")
            {
                SearchBox.Text = "";
            }
        }
    }
}
