/*
 * Displays one 512-byte sector of a device or file at a time as an offset/hex/ASCII table, with
 * back, forward and jump-to-sector controls. The window is built in code, and later methods find
 * controls by their child index in the grids, so the layout order in InitializeComponent is a
 * contract for LoadSector and UpdateNavigationButtons. LoadSector reopens the path for every read
 * and checks the range. It then builds an empty table with CreateSectorView, fills it with
 * UpdateSectorView, and syncs the buttons and the input box. _currentSector is the shared position
 * that the navigation handlers change before they call LoadSector.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO;

namespace easyDiskImage
{
    public class HexViewer : Window
    {
        // Конструктор
        public HexViewer(string drivePath, ulong totalSectors, string model)
        {
            _drivePath = drivePath; // Сохраняем путь к устройству
            _totalSectors = totalSectors; // Сохраняем количество секторов
            InitializeComponent(model); // Инициализация элементов интерфейса
            LoadSector(_currentSector); // Загружаем первый сектор
        }

        // Поля
        private string _drivePath; // Путь к устройству, например, "\\\\.\\PhysicalDrive0"
        private ulong _totalSectors; // Общее количество секторов на диске
        private const int SectorSize = 512; // Размер одного сектора
        /// <summary>
        /// Navigation position, changed by the click handlers before they call LoadSector, which
        /// works only from its argument.
        /// </summary>
        private ulong _currentSector = 0; // Текущий сектор, который отображается
        /// <summary>
        /// Bytes per row: a full 512-byte sector fills 32 rows, and UpdateSectorView pads the hex
        /// column to 48 characters, three per byte.
        /// </summary>
        private const int BytesPerLine = 16;

        /// <summary>
        /// Builds a two-row grid. Row 0 holds the button panel, whose children come in the fixed
        /// order back, forward, sector box, go. Row 1 holds an empty StackPanel that LoadSector
        /// fills. The Children index lookups elsewhere rely on this order. The back button starts
        /// disabled because the viewer opens at sector 0.
        /// </summary>
        private void InitializeComponent(string model)
        {
            // Основная разметка окна
            this.Title = "Hex Viewer - " + model;// Заголовок
            this.Width = 800;
            this.Height = 640;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Контейнер для кнопок
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 5)
            };

            var backButton = new Button
            {
                Content = "Назад",
                Width = 80,
                Margin = new Thickness(5),
                IsEnabled = false
            };
            backButton.Click += BackButton_Click;

            var forwardButton = new Button
            {
                Content = "Вперёд",
                Width = 80,
                Margin = new Thickness(5)
            };
            forwardButton.Click += ForwardButton_Click;

            var sectorInput = new TextBox
            {
                Width = 100,
                Margin = new Thickness(5),
                Text = "0",
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14
            };

            var goButton = new Button
            {
                Content = "Перейти",
                Width = 80,
                Margin = new Thickness(5)
            };
            goButton.Click += (s, e) => GoToSector_Click(s, e, sectorInput);

            buttonPanel.Children.Add(backButton);
            buttonPanel.Children.Add(forwardButton);
            buttonPanel.Children.Add(sectorInput);
            buttonPanel.Children.Add(goButton);

            Grid.SetRow(buttonPanel, 0);

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.Children.Add(buttonPanel);

            // Вывод текущего сектора
            var sectorView = new StackPanel();
            Grid.SetRow(sectorView, 1);
            mainGrid.Children.Add(sectorView);

            this.Content = mainGrid;
        }

        private void LoadSector(ulong sectorNumber)
        {
            // Children[1] is the sector area added second in InitializeComponent; clearing it
            // first means an error or range message replaces the previous sector instead of being
            // appended to it.
            var sectorView = (this.Content as Grid).Children[1] as StackPanel;
            sectorView.Children.Clear();

            try
            {
                // FileShare.ReadWrite lets the open succeed while other handles hold the same
                // device or file open for writing.
                using (var stream = new FileStream(_drivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // An out-of-range sector shows a message and returns early, so the navigation
                    // buttons and the sector box keep their earlier state.
                    if (sectorNumber >= _totalSectors)
                    {
                        sectorView.Children.Add(new TextBlock { Text = "Сектор вне диапазона диска", Foreground = Brushes.Red });
                        return;
                    }

                    var sectorBlock = CreateSectorView(sectorNumber);
                    var buffer = new byte[SectorSize];
                    // The byte position is sector × 512, so sector 3 seeks to 1536. A short read
                    // shows only the bytes returned, and a read of zero bytes leaves a table with
                    // headers only.
                    stream.Seek((long)sectorNumber * SectorSize, SeekOrigin.Begin);
                    int bytesRead = stream.Read(buffer, 0, SectorSize);
                    if (bytesRead > 0)
                    {
                        UpdateSectorView(sectorBlock, sectorNumber, buffer, bytesRead);
                    } else
                    {
                        UpdateSectorView(sectorBlock, sectorNumber, Array.Empty<byte>(), 0);
                    }
                    sectorView.Children.Add(sectorBlock);

                    //Обновляем доступваемость кнопок
                    UpdateNavigationButtons(sectorNumber);

                    // Обновляем поле ввода номера текущего сектора
                    var sectorInput = ((this.Content as Grid).Children[0] as StackPanel).Children[2] as TextBox;
                    // The box is rewritten after every successful load, so it matches the sector
                    // on screen after back and forward too.
                    if (sectorInput != null)
                        sectorInput.Text = sectorNumber.ToString();

                }
            }
            catch (Exception ex)
            {
                // Any failure to open, seek or read ends up here, and its message replaces the
                // table; the buttons and the input box keep their earlier state.
                sectorView.Children.Add(new TextBlock { Text = $"Ошибка чтения диска: {ex.Message}", Foreground = Brushes.Red });
            }
        }

        private void UpdateNavigationButtons(ulong currentSector)
        {
            var buttonPanel = (this.Content as Grid).Children[0] as StackPanel;
            var backButton = buttonPanel.Children[0] as Button;
            var forwardButton = buttonPanel.Children[1] as Button;

            // On a 1000-sector disk, sector 0 disables back, and sector 999 disables forward
            // because 999 < 999 is false.
            backButton.IsEnabled = currentSector > 0;
            forwardButton.IsEnabled = currentSector < _totalSectors - 1;
        }

        /// <summary>
        /// Forward is disabled on the last sector after each load, so this increment stays within
        /// the range that LoadSector accepts.
        /// </summary>
        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            _currentSector++;
            LoadSector(_currentSector);
        }

        /// <summary>
        /// Back is disabled at sector 0 after each successful load, so this decrement normally
        /// starts from 1 or more.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _currentSector--;
            LoadSector(_currentSector);
        }

        private void GoToSector_Click(object sender, RoutedEventArgs e, TextBox sectorInput)
        {
            // Parsing as ulong rejects negative numbers, hex text and empty input with the second
            // message. A value at or above _totalSectors is refused before any read. In both cases
            // _currentSector stays unchanged.
            if (ulong.TryParse(sectorInput.Text, out ulong sector))
            {
                if (sector < _totalSectors)
                {
                    _currentSector = sector;
                    LoadSector(_currentSector);
                }
                else
                {
                    MessageBox.Show("Неверный адрес: введённое значение превышает максимальный LBA.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Пожалуйста, введите корректное число.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a bordered block with the "Sector N of total" header in row 0 and, in row 1, a
        /// table with three columns of 120, 480 and 160 px for offset, hex and ASCII. Only the
        /// header cells are added here; UpdateSectorView clears them and then adds the data rows.
        /// </summary>
        private Border CreateSectorView(ulong sectorNumber)
        {
            var sectorContainer = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            sectorContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Sector Header
            sectorContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Table Header and Rows

            // Sector Header
            var header = new TextBlock
            {
                Text = $"Sector {sectorNumber} of {_totalSectors}",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14,
                Margin = new Thickness(5, 0, 0, 5)
            };
            Grid.SetRow(header, 0);
            sectorContainer.Children.Add(header);

            // Table Header and Rows inside a Grid
            var dataTable = new Grid { Margin = new Thickness(5) };
            dataTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            dataTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(480) });
            dataTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

            var offsetHeader = new TextBlock
            {
                Text = "Offset",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center
            };

            var hexHeader = new TextBlock
            {
                Text = "Hex",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14
            };

            var asciiHeader = new TextBlock
            {
                Text = "ASCII",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14
            };

            Grid.SetRow(offsetHeader, 0);
            Grid.SetColumn(offsetHeader, 0);
            Grid.SetRow(hexHeader, 0);
            Grid.SetColumn(hexHeader, 1);
            Grid.SetRow(asciiHeader, 0);
            Grid.SetColumn(asciiHeader, 2);

            dataTable.Children.Add(offsetHeader);
            dataTable.Children.Add(hexHeader);
            dataTable.Children.Add(asciiHeader);

            Grid.SetRow(dataTable, 1);
            sectorContainer.Children.Add(dataTable);

            // Обернуть Sector Header и Table Header/Rows в общую рамку
            return new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 0, 1), // Линия снизу
                Child = sectorContainer
            };
        }

        private void UpdateSectorView(Border sectorView, ulong sectorNumber, byte[] buffer, int bytesRead)
        {
            var sectorContainer = sectorView.Child as Grid;
            if (sectorContainer == null) return;

            // Children[1] is the table because CreateSectorView adds the header text first; the
            // null checks turn the call into a no-op for any other layout.
            var dataTable = sectorContainer.Children[1] as Grid;
            if (dataTable == null) return;

            // Очистка существующих строк таблицы
            dataTable.Children.Clear();
            // Row definitions and header cells are recreated so the table is refilled from scratch
            // each time; row 0 is the header, and data starts at row 1.
            dataTable.RowDefinitions.Clear();
            dataTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Заголовок Offset/Hex/ASCII

            // Добавляем заголовки таблицы
            var offsetHeader = new TextBlock
            {
                Text = "Offset",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center
            };

            var hexHeader = new TextBlock
            {
                Text = "Hex",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14
            };

            var asciiHeader = new TextBlock
            {
                Text = "ASCII",
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14
            };

            Grid.SetRow(offsetHeader, 0);
            Grid.SetColumn(offsetHeader, 0);
            Grid.SetRow(hexHeader, 0);
            Grid.SetColumn(hexHeader, 1);
            Grid.SetRow(asciiHeader, 0);
            Grid.SetColumn(asciiHeader, 2);

            dataTable.Children.Add(offsetHeader);
            dataTable.Children.Add(hexHeader);
            dataTable.Children.Add(asciiHeader);

            // Отображаем данные сектора
            int row = 1;
            for (int i = 0; i < bytesRead; i += BytesPerLine)
            {
                dataTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Используем RowDefinitions для строк

                // The last row can be short: with 20 bytes read, rows start at i = 0 and i = 16,
                // and the second row holds 4 bytes.
                int lineLength = Math.Min(BytesPerLine, bytesRead - i);
                // The offset is absolute on the disk, in at least eight hex digits: sector 3 with
                // i = 16 gives 1536 + 16 = 1552, shown as 00000610.
                string offset = $"{(sectorNumber * SectorSize) + (ulong)i:X8}";
                string hex = "";
                string ascii = "";

                for (int j = 0; j < lineLength; j++)
                {
                    byte b = buffer[i + j];
                    hex += $"{b:X2} ";
                    // Only bytes 32 to 126 are shown as characters; all others, including every
                    // byte above 127, become a dot, so the ASCII column has exactly one character
                    // per byte.
                    ascii += (b < 32 || b > 126) ? '.' : (char)b; // Непечатные символы заменяются '.'
                }

                // Padding keeps short rows as wide as full ones: 16 bytes × 3 characters gives 48
                // hex characters, and the ASCII column gets 16.
                hex = hex.PadRight(48, ' ');
                ascii = ascii.PadRight(BytesPerLine, ' ');

                var offsetTextBox = new TextBox
                {
                    Text = offset + "  ",
                    FontFamily = new FontFamily("Courier New"),
                    FontSize = 14,
                    IsReadOnly = true, // Только чтение, текст можно выделять
                    BorderThickness = new Thickness(0), // Убрать границы
                    Background = Brushes.Transparent, // Сделать фон прозрачным
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 0, 5, 0)
                };

                var hexTextBox = new TextBox
                {
                    Text = hex,
                    FontFamily = new FontFamily("Courier New"),
                    FontSize = 14,
                    IsReadOnly = true, // Только чтение, текст можно выделять
                    BorderThickness = new Thickness(0), // Убрать границы
                    Background = Brushes.Transparent // Сделать фон прозрачным
                };

                var asciiTextBox = new TextBox
                {
                    Text = ascii,
                    FontFamily = new FontFamily("Courier New"),
                    FontSize = 14,
                    IsReadOnly = true, // Только чтение, текст можно выделять
                    BorderThickness = new Thickness(0), // Убрать границы
                    Background = Brushes.Transparent // Сделать фон прозрачным
                };

                Grid.SetRow(offsetTextBox, row);
                Grid.SetColumn(offsetTextBox, 0);

                Grid.SetRow(hexTextBox, row);
                Grid.SetColumn(hexTextBox, 1);

                Grid.SetRow(asciiTextBox, row);
                Grid.SetColumn(asciiTextBox, 2);

                dataTable.Children.Add(offsetTextBox);
                dataTable.Children.Add(hexTextBox);
                dataTable.Children.Add(asciiTextBox);

                row++;
            }
        }
    }
}
