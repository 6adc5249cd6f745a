/*
 * Runs the main window of a raw disk imager: it lists physical disks as DriveViewModel rows and
 * copies sectors between a \\.\PhysicalDriveN device and an image file. Loading runs
 * LoadDrivesInternal on a worker thread, which calls GetDriveGeometry, GetVolumeLabel and
 * GetFileSystem for each disk before the grid binds to the list. Creating and writing an image
 * follow one pattern: check the selection and the sizes, create _cts, disable the buttons, await
 * one of the two copy loops, then restore the UI in finally. The copy loops move 4 KB blocks
 * through a FileStream reader and a CreateFile/WriteFile writer, posting progress through the
 * Dispatcher. _cts is the only state shared with CancelButton_Click, and it is non-null only while
 * a copy runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;
using Microsoft.Win32;      // <-- для OpenFileDialog и SaveFileDialog
namespace easyDiskImage
{
    public partial class MainWindow : Window
    {
        // Для возможности отмены длительной операции
        private CancellationTokenSource _cts;

        // Мьютекс для запрета повторного запуска программы
        private static readonly Mutex AppMutex;

        // Флаги для CreateFile
        /// <summary>
        /// Access, share, creation-disposition and flag values are kept in one enum only for
        /// casting; they are the standard Win32 constants and go into different CreateFile
        /// parameters, so members are combined only within the same parameter (the two share
        /// flags).
        /// </summary>
        private enum FileAccessFlags : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            FileShareRead = 0x00000001,
            FileShareWrite = 0x00000002,
            OpenExisting = 3,
            CreateAlways = 2,
            FileFlagNoBuffering = 0x20000000
        }

        /// <summary>
        /// Runs once, before the first MainWindow is built. The mutex is created already owned and
        /// kept in a static field, so this process holds it until it exits. A second process sees
        /// createdNew false, shows the warning and asks the application to shut down.
        /// </summary>
        static MainWindow()
        {
            AppMutex = new Mutex(true, @"Global\EasyDriveImageMutex", out bool createdNew);

            // Проверка на повторный запуск программы
            if (!createdNew)
            {
                MessageBox.Show("Программа уже запущена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            
            // The version check starts only after the window is loaded, so the update window can
            // appear over an already visible main window. Because the handler is async void, the
            // check never delays startup.
            this.Loaded += async (s, e) => await CheckNewVersionAsync();            
        }

        /// <summary>
        /// Downloads a short version string and compares it with AboutButton.CurrentVersion. Any
        /// exception, including no network, is swallowed, so a failed check leaves the user with no
        /// message.
        /// </summary>
        private async Task CheckNewVersionAsync()
        {
            // проверка наличия новой версии
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string latestVersion = await client.GetStringAsync("https://updates.example/files/easydiskimage.ver");
                    latestVersion = latestVersion.Trim();
                                        
                    // Отбрасываем префиксы по шаблону регулярного выражения, оставляя только числа и точки
                    latestVersion = Regex.Replace(latestVersion, @"[^\d\.]", ""); // например "1.1.22"
                    // Both strings are reduced to digits and dots before they are compared as
                    // plain text. For example "v1.1.22\n" becomes "1.1.22". Any mismatch, not just
                    // a higher number, opens the update window.
                    string curVer = Regex.Replace(easyDiskImage.AboutButton.CurrentVersion, @"[^\d\.]", ""); // например "1.1.22"
                    // Сравниваем версии
                    if (latestVersion != curVer)
                    {
                        // Новая версия доступна
                        UpdateWindow.ShowUpdateWindow();
                    }
                }
            }
            catch (Exception)
            {
                // В случае ошибки просто ничего не предпринимаем
            }
        }
        /// <summary>
        /// Асинхронное копирование данных с пропуском нечитаемых блоков.
        /// </summary>
        private async Task CopyDataAsync(string sourcePath, string destinationPath, ulong totalSectors,
            CancellationToken cancellationToken, bool isWriteToDrive)
        {
            // Получаем реальный размер сектора
            if (!GetDriveGeometry(isWriteToDrive ? destinationPath : sourcePath, out ulong diskSize, out uint bytesPerSector))
            {
                // fallback если не удалось получить
                bytesPerSector = 512;
                // With no geometry, 512-byte sectors are assumed; this value then sets both the
                // block arithmetic and the sector counter below.
                diskSize = totalSectors * bytesPerSector;
            }

            // The source goes through FileStream whether it is a raw device path or an image file.
            // The destination is a raw handle opened without buffering. OpenExisting is used for a
            // drive, which must already exist; CreateAlways is used for an image file, which is
            // created or overwritten.
            using (var sourceStream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read))
            using (var destinationHandle = CreateFile(
                       destinationPath,
                       (uint)FileAccessFlags.GenericWrite,
                       (uint)(FileAccessFlags.FileShareRead | FileAccessFlags.FileShareWrite),
                       IntPtr.Zero,
                       isWriteToDrive ? (uint)FileAccessFlags.OpenExisting : (uint)FileAccessFlags.CreateAlways,
                       (uint)FileAccessFlags.FileFlagNoBuffering,
                       IntPtr.Zero))
            {
                // CreateFile reports failure through an invalid handle rather than an exception,
                // so this check is the only point where an unopenable destination stops the copy.
                if (destinationHandle.IsInvalid)
                    throw new IOException("Unable to open destination drive.");

                // Буфер 4 КБ
                byte[] buffer = new byte[4096];
                // sectorsProcessed is at once the loop bound, the progress numerator, the LBA
                // shown to the user and the value recorded for a bad block.
                ulong sectorsProcessed = 0;

                // Список секторов, которые не удалось считать
                var badSectors = new List<ulong>();

                while (sectorsProcessed < totalSectors)
                {
                    // Cancellation is checked once per 4 KB block. The token also goes to
                    // ReadAsync, so a read already in progress can end with
                    // OperationCanceledException too.
                    cancellationToken.ThrowIfCancellationRequested();

                    // сколько байт читать
                    int bytesToRead = (int)Math.Min(
                        buffer.Length,
                        (long)((totalSectors - sectorsProcessed) * bytesPerSector)
                    );

                    // For the last block the read is trimmed to the sectors that remain. Example
                    // with 512-byte sectors: when 4 sectors are left, bytesToRead is min(4096,
                    // 2048) = 2048.
                    int nRead = 0;
                    bool readSuccess = false;
                    // readSuccess tells a real end of stream (a successful read of 0 bytes) apart
                    // from a skipped block, where nRead is set by hand.
                    try
                    {
                        nRead = await sourceStream.ReadAsync(buffer, 0, bytesToRead, cancellationToken);
                        readSuccess = true;
                    }
                    catch (IOException)
                    {
                        // Не смогли считать этот блок:
                        // заполняем нулями, помечаем как "плохой" и переходим к следующему блоку.
                        badSectors.Add(sectorsProcessed);
                        // A block that fails to read becomes zeros of the same length, and the
                        // stream position is moved past it. This keeps every later block at the
                        // same offset in the image as on the disk. Example: a failure at sector 16
                        // with 512-byte sectors records 16, writes 4096 zero bytes, and the next
                        // read starts at byte 12288.
                        Array.Clear(buffer, 0, bytesToRead);
                        sourceStream.Position += bytesToRead;
                        nRead = bytesToRead;
                    }

                    // Leaving at end of stream lets an image shorter than totalSectors finish
                    // normally, with the success message.
                    if (nRead == 0 && readSuccess)
                        break; // конец файла, чтения больше нет

                    // Запись (даже при пропуске)
                    if (!WriteFile(destinationHandle, buffer, (uint)nRead, out uint written, IntPtr.Zero)
                        || nRead != written)
                    {
                        // A failed write or a short write ends the whole copy. The caller catches
                        // this IOException and shows its message, while the handle and stream are
                        // disposed by the using blocks.
                        throw new IOException("Error writing to destination drive.");
                    }

                    // Integer division counts whole sectors only. A 4096-byte block adds 8 sectors
                    // at 512 bytes per sector, or 1 at 4096.
                    sectorsProcessed += (ulong)(nRead / bytesPerSector);

                    // Обновляем прогресс
                    int progressPercentage = (int)((double)sectorsProcessed / totalSectors * 100);

                    // The lambda runs on the UI thread, where the controls live. It is awaited, so
                    // each update completes before the next block is read.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        CopyProgressBar.Value = progressPercentage;
                        // Invariant grouping followed by replacing commas gives dot-separated
                        // thousands, for example 1234567 → "1,234,567" → "1.234.567".
                        CurrentLBATextBlock.Text = "LBA: " + sectorsProcessed
                            .ToString("#,##0", CultureInfo.InvariantCulture)
                            .Replace(",", ".");
                    });
                }

                // По завершении операции
                if (badSectors.Count > 0)
                {
                    // Each entry is the first sector of a failed 4 KB block, not every sector in
                    // it. Only the first ten are listed, and the count in the message still covers
                    // them all.
                    string badList = string.Join(", ", badSectors.Take(10)); // покажем максимум 10
                    string message = $"Образ создан с пропуском {badSectors.Count} нечитаемых секторов: {badList}" +
                                     ( badSectors.Count > 10 ? " и др." : "" );
                    await Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show(message, "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show("Операция успешно завершена.", "Успех",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
            }
        }
        /// <summary>
        /// Same block loop as CopyDataAsync, but read errors are not caught: the first IOException
        /// leaves the loop and reaches the caller, which shows it as an error. Used when the user
        /// chooses to stop at unreadable sectors.
        /// </summary>
        private async Task CopyDataWithAbortAsync(string sourcePath, string destinationPath, ulong totalSectors, CancellationToken cancellationToken, bool isWriteToDrive)
        {
            // Получаем геометрию диска
            if (!GetDriveGeometry(isWriteToDrive ? destinationPath : sourcePath, out ulong diskSize, out uint bytesPerSector))
            {
                // fallback если не удалось получить
                bytesPerSector = 512; // Значение по умолчанию
                diskSize = totalSectors * bytesPerSector;
            }
            // Используем FileStream для безопасной работы с большими файлами
            using (var sourceStream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read))
            using (var destinationHandle = CreateFile(
                destinationPath,
                (uint)FileAccessFlags.GenericWrite,
                (uint)(FileAccessFlags.FileShareRead | FileAccessFlags.FileShareWrite),
                IntPtr.Zero,
                isWriteToDrive ? (uint)FileAccessFlags.OpenExisting : (uint)FileAccessFlags.CreateAlways,
                (uint)FileAccessFlags.FileFlagNoBuffering,
                IntPtr.Zero))
            {
                if (destinationHandle.IsInvalid)
                    throw new IOException("Unable to open destination drive.");

                byte[] buffer = new byte[4096]; // Буфер 4 КБ
                ulong sectorsProcessed = 0;

                while (sectorsProcessed < totalSectors)
                {
                    // Проверяем, не была ли отменена операция
                    cancellationToken.ThrowIfCancellationRequested();

                    // Определяем размер считываемых данных
                    int bytesToRead = (int)Math.Min((ulong)buffer.Length, (totalSectors - sectorsProcessed) * bytesPerSector);
                    // A failed read here throws straight out of the method, so the image file
                    // keeps only the blocks written so far.
                    int bytesRead = await sourceStream.ReadAsync(buffer, 0, bytesToRead, cancellationToken);

                    // Reaching the end of the source stream ends the copy early, and it is still
                    // reported as a success.
                    if (bytesRead == 0)
                        break; // Конец файла

                    // Запись данных в целевой диск
                    if (!WriteFile(destinationHandle, buffer, (uint)bytesRead, out uint bytesWritten, IntPtr.Zero) ||
                        bytesWritten != bytesRead)
                    {
                        throw new IOException("Error writing to destination drive.");
                    }

                    // Sectors are counted by whole-sector division of the bytes read, as in
                    // CopyDataAsync.
                    sectorsProcessed += (ulong)bytesRead / bytesPerSector;

                    // Обновление прогресса
                    int progressPercentage = (int)((double)sectorsProcessed / totalSectors * 100);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        CopyProgressBar.Value = progressPercentage;
                        CurrentLBATextBlock.Text = "LBA: " + sectorsProcessed.ToString("#,##0", CultureInfo.InvariantCulture).Replace(",", ".");
                    });
                }

                // Reached only when the loop finishes without an exception; cancellation and
                // errors are reported by the caller instead.
                await Dispatcher.InvokeAsync(() => MessageBox.Show("Операция успешно завершена.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information));
            }
        }

        // Pinvoke для работы с файлами/дисками
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The output is taken as a raw byte array, so GetDriveGeometry reads its fields by byte
        /// offset itself.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            [Out] byte[] lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Unlike DriveInfo, takes a network share root as well as a drive root; a share root must
        /// end with a backslash.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// lpOverlapped is zero, so each call is synchronous and returns only after the bytes are
        /// written or the write fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(
            SafeFileHandle hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten,
            IntPtr lpOverlapped);

        /// <summary>
        /// Builds the device path for the selected row, checks free space and that the image is not
        /// going onto the source disk, asks how to treat unreadable sectors, then runs the chosen
        /// copy loop under a new _cts.
        /// </summary>
        private async void CreateImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем выбран ли уже некоторый диск
            if (DriveListView.SelectedItem == null)
            {
                MessageBox.Show("Выберите диск", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (DriveListView.SelectedItem is DriveViewModel selectedDrive)
            {
                // Вызываем диалог "Сохранить как"
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Binary Image Files (*.bin)|*.bin",
                    Title = "Сохранить образ диска"
                };

                // Если пользователь нажал «Отмена»
                if (saveDialog.ShowDialog() != true)
                {
                    return;
                }

                // Получаем полный путь к выбранному файлу:
                string destinationFile = saveDialog.FileName;

                // "Drive 0" from DriveViewModel.Device becomes \\.\PhysicalDrive0, reversing the
                // prefix stripping in LoadDrivesInternal.
                string sourceDrive = $"\\\\.\\PhysicalDrive{selectedDrive.Device.Replace("Drive ", "")}";

                // Free space is read for the volume at the root of the chosen file path, for
                // example "D:\" for D:\images\disk.bin or "\\server\share\" for a network share.
                string freeSpaceRoot = Path.GetPathRoot(destinationFile).TrimEnd('\\') + "\\";
                string destinationRoot = Path.GetPathRoot(destinationFile).TrimEnd('\\').ToUpper();
                ulong diskSize;
                uint bytesPerSector;
                // Needed space is sectors × bytes per sector, for example 976,773,168 × 512 =
                // 500,107,862,016 bytes. When geometry or free space cannot be read, the same "not
                // enough space" message is shown.
                if (!GetDriveGeometry(sourceDrive, out diskSize, out bytesPerSector)
                    || !GetDiskFreeSpaceEx(freeSpaceRoot, out ulong freeBytesDest, out _, out _)
                    || freeBytesDest < selectedDrive.LBASectorsRaw * bytesPerSector)
                {
                    MessageBox.Show("Недостаточно свободного места на целевом диске.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else if (selectedDrive.VolumeLabel.ToUpper().Split(", ").Any(p => p.StartsWith(destinationRoot, StringComparison.Ordinal)))
                {
                    MessageBox.Show("Нельзя сохранять образ на тот же диск.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Используем кастомное окно для запроса
                var abortQuestionBox = new CustomMessageBox(
                    "Запрос",
                    "Создание образа",
                    "Прерывать создание образа при нечитаемых секторах?\nВыбор кнопки «Нет» приведёт к попыткам читать диск пропуская бэд-блоки с риском полной и безвозвратной потери данных!",
                    false)
                {
                    Owner = this
                };

                // Only an explicit "yes" (true) picks the aborting loop. "No" or closing the box
                // picks the skipping loop.
                bool abortOnUnreadable = abortQuestionBox.ShowDialog() == true;

                // _cts must be set before Cancel is enabled, since CancelButton_Click reads it.
                // ToggleButtons(false) keeps a second operation from starting while this one runs.
                _cts = new CancellationTokenSource();
                CancelButton.IsEnabled = true;
                ToggleButtons(false);

                try
                {
                    if (abortOnUnreadable)
                        await CopyDataWithAbortAsync(sourceDrive, destinationFile, selectedDrive.LBASectorsRaw, _cts.Token, false);
                    else
                        await CopyDataAsync(sourceDrive, destinationFile, selectedDrive.LBASectorsRaw, _cts.Token, false);
                }
                catch (OperationCanceledException)
                {
                    // Raised by ThrowIfCancellationRequested or by the cancelled ReadAsync inside
                    // either copy loop.
                    MessageBox.Show("Операция отменена пользователем.", "Отмена", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при выполнении операции: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on every outcome. It re-enables the buttons according to the current
                    // selection, clears progress and drops _cts, so a later Cancel click does
                    // nothing.
                    ToggleButtons(true);
                    CancelButton.IsEnabled = false;
                    CopyProgressBar.Value = 0;
                    CurrentLBATextBlock.Text = string.Empty;
                    _cts = null;
                }
            }
        }


        /// <summary>
        /// Overwrites the selected physical disk with an image file after a confirmation, a file
        /// choice and a size check, using the skipping copy loop with the drive as the destination.
        /// </summary>
        private async void WriteImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DriveListView.SelectedItem is DriveViewModel selectedDrive)
            {
                var warningBox = new CustomMessageBox(
                    "Предупреждение",
                    "ВНИМАНИЕ!!!",
                    "Все предыдущие данные на выбранном диске будут безвозвратно удалены полной посекторной перезаписью.\nВы уверены, что надо продолжить?",
                    true)
                {
                    Owner = this
                };
                // Only an explicit confirmation (true) continues; "Cancel" or closing the box
                // returns with nothing written.
                if (warningBox.ShowDialog() != true)
                {
                    return; // Закрытие окна или кнопка «Отмена»
                }

                // Диалог выбора файла
                var inputFileDialog = new OpenFileDialog
                {
                    Filter = "Binary Image Files (*.bin)|*.bin|All Files (*.*)|*.*",
                    Title = "Выберите файл образа"
                };

                if (inputFileDialog.ShowDialog() != true)
                {
                    return; // Отмена
                }
                string sourceImage = inputFileDialog.FileName;

                var destinationDrive = $"\\\\.\\PhysicalDrive{selectedDrive.Device.Replace("Drive ", "")}";

                var fileInfo = new FileInfo(sourceImage);
                ulong totalSectors;
                uint bytesPerSector;
                // The sector size of the target disk, not of the image, decides how the file
                // length is turned into sectors.
                if (!GetDriveGeometry(destinationDrive, out ulong actualDiskSize, out bytesPerSector))
                {
                    // Если не удалось получить информацию о физическом размере, используем вычисленное значение
                    bytesPerSector = 512;
                    actualDiskSize = selectedDrive.LBASectorsRaw * bytesPerSector;
                }
                // Integer division drops a trailing partial sector. For example a 1,000,000-byte
                // file at 512 bytes per sector gives 1953 sectors (999,936 bytes), and the copy
                // loop reads only those.
                totalSectors = (ulong)(fileInfo.Length / bytesPerSector);
                // The limit is the sector count from loading the list. A file with exactly as many
                // sectors as the disk is accepted.
                if (totalSectors > selectedDrive.LBASectorsRaw)
                {
                    MessageBox.Show("Размер файла превышает размер выбранного диска.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _cts = new CancellationTokenSource();
                CancelButton.IsEnabled = true;
                ToggleButtons(false);
                var volumeHandles = new List<SafeFileHandle>();

                try
                {
                    // Windows refuses writes into the sectors of a mounted volume, so each lettered
                    // volume of the disk ("D: (Label), E:") is locked (FSCTL_LOCK_VOLUME) and
                    // dismounted (FSCTL_DISMOUNT_VOLUME) first and stays so until finally. A
                    // volume in use stops the write before anything is written.
                    foreach (var volume in selectedDrive.VolumeLabel.Split(", ").Where(p => p.Length > 1 && p[1] == ':'))
                    {
                        var volumeHandle = CreateFile($"\\\\.\\{volume.Substring(0, 2)}",
                            (uint)(FileAccessFlags.GenericRead | FileAccessFlags.GenericWrite),
                            (uint)(FileAccessFlags.FileShareRead | FileAccessFlags.FileShareWrite),
                            IntPtr.Zero, (uint)FileAccessFlags.OpenExisting, 0, IntPtr.Zero);
                        volumeHandles.Add(volumeHandle);
                        if (volumeHandle.IsInvalid
                            || !DeviceIoControl(volumeHandle, 0x90018, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero)
                            || !DeviceIoControl(volumeHandle, 0x90020, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero))
                            throw new IOException($"Unable to lock volume {volume.Substring(0, 2)}.");
                    }

                    // Uses the skipping loop, so an unreadable part of the image file is written
                    // to the disk as zeros and listed in the warning.
                    await CopyDataAsync(sourceImage, destinationDrive, totalSectors, _cts.Token, true);
                }
                catch (OperationCanceledException)
                {
                    MessageBox.Show("Операция отменена пользователем.", "Отмена", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при выполнении операции: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Closing the handles releases the locks, so Windows mounts the volumes again.
                    volumeHandles.ForEach(h => h.Dispose());
                    ToggleButtons(true);
                    CancelButton.IsEnabled = false;
                    CopyProgressBar.Value = 0;
                    CurrentLBATextBlock.Text = string.Empty;
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// Creating and writing an image both need a selected row; this keeps the buttons in step
        /// with the selection between operations.
        /// </summary>
        private void DriveListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Проверяем, выбран ли элемент
            bool isDriveSelected = DriveListView.SelectedItem != null;
            
            // Включаем или отключаем кнопки
            CreateImageButton.IsEnabled = isDriveSelected;
            WriteImageButton.IsEnabled = isDriveSelected;
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // Вызов статического метода класса AboutButton
            easyDiskImage.AboutButton.ShowAboutWindow(this);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional makes a click with no operation running do nothing.
            _cts?.Cancel();
        }

        /// <summary>
        /// Hides the watermark and relabels the button after the first attempt, even if loading
        /// failed.
        /// </summary>
        private async void LoadDrivesButton_Click(object sender, RoutedEventArgs e)
        {
            LoadDrivesButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;

            try
            {
                // Выполняем загрузку списка дисков в фоне
                var drives = await Task.Run(() => LoadDrivesInternal());
                // ItemsSource is set after the await, back on the UI thread, since WPF controls
                // must not be touched from the worker thread.
                DriveListView.ItemsSource = drives;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке списка дисков: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadDrivesButton.IsEnabled = true;
                LoadDrivesButton.Content = "Обновить";
                ProgressBar.Visibility = Visibility.Collapsed;
                WatermarkText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs on a worker thread. It queries every Win32_DiskDrive and builds one row per disk,
        /// with sizes, sector count, volume letters and a file system.
        /// </summary>
        private List<DriveViewModel> LoadDrivesInternal()
        {
            var drives = new List<DriveViewModel>();
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject drive in searcher.Get())
            {
                string deviceId = drive["DeviceID"]?.ToString();
                string model = drive["Model"]?.ToString().Trim();
                // Convert.ToUInt64 turns a null Size into 0, so a disk WMI cannot size shows "0
                // GB".
                ulong size = Convert.ToUInt64(drive["Size"]);

                // Преобразуем байтовый размер в гигабайты:
                // size/1024/1024/1024 -> ГБ
                string sizeInGB = (size / 1024 / 1024 / 1024).ToString("N0") + " GB";

                // Получаем физический размер и размер сектора
                ulong diskSize;
                uint bytesPerSector;
                ulong lbaSectors = 0;
                
                // The sector count comes from the device geometry first, for example
                // 500,107,862,016 / 512 = 976,773,168. A zero sector size is excluded to avoid
                // dividing by zero. WMI TotalSectors comes next, then Size / 512.
                if (GetDriveGeometry(deviceId, out diskSize, out bytesPerSector) && bytesPerSector != 0)
                {
                    // Вычисляем количество секторов
                    lbaSectors = (diskSize / bytesPerSector);
                }
                else
                {
                    // Альтернативный способ - используем данные из WMI
                    if (!ulong.TryParse(drive["TotalSectors"]?.ToString(), out lbaSectors))
                    {
                        // Если не получилось, используем стандартный размер сектора 512 байт
                        lbaSectors = size / 512;
                    }
                }

                // Device keeps only the drive number after "Drive ", for example
                // "\\.\PHYSICALDRIVE2" → "Drive 2"; the click handlers rebuild the device path
                // from it.
                drives.Add(new DriveViewModel
                {
                    Device = "Drive " + deviceId?.Replace("\\\\.\\PHYSICALDRIVE", ""),
                    Model = model,
                    Size = sizeInGB,
                    LBASectorsRaw = lbaSectors,     // Вычисляем LBA
                    VolumeLabel = GetVolumeLabel(deviceId),
                    FileSystem = GetFileSystem(deviceId)
                });
            }
            return drives;
        }

        /// <summary>
        /// Follows the WMI associations disk → partitions → logical disks and lists each lettered
        /// volume as "D: (Label)" or just "D:". The ", " separator is what CreateImageButton_Click
        /// splits on when it checks for the same disk.
        /// </summary>
        private string GetVolumeLabel(string deviceId)
        {
            var partitions = new List<string>();

            var diskPartitionQuery =
                $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{deviceId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
            using var diskPartitionSearcher = new ManagementObjectSearcher(diskPartitionQuery);

            foreach (ManagementObject diskPartition in diskPartitionSearcher.Get())
            {
                var logicalDiskQuery =
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{diskPartition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
                using var logicalDiskSearcher = new ManagementObjectSearcher(logicalDiskQuery);

                foreach (ManagementObject logicalDisk in logicalDiskSearcher.Get())
                {
                    string volumeLabel = logicalDisk["VolumeName"]?.ToString();
                    string driveLetter = logicalDisk["DeviceID"]?.ToString(); // Например, "D:"

                    // Если метка тома пуста, используем только букву диска
                    string partitionInfo = string.IsNullOrEmpty(volumeLabel) ? (driveLetter ?? "-") : $"{driveLetter} ({volumeLabel})";
                    partitions.Add(partitionInfo);
                }
            }

            // "Не задано" is returned when no partition has a logical disk, for example an
            // unpartitioned disk or one whose volumes have no letters.
            return partitions.Count > 0 ? string.Join(", ", partitions) : "Не задано";
        }

        /// <summary>
        /// Walks the same associations as GetVolumeLabel but returns the file system of the first
        /// logical disk found, so a disk with several volumes shows only one of them.
        /// </summary>
        private string GetFileSystem(string deviceId)
        {
            var diskPartitionQuery = $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{deviceId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
            using var diskPartitionSearcher = new ManagementObjectSearcher(diskPartitionQuery);

            foreach (ManagementObject diskPartition in diskPartitionSearcher.Get())
            {
                var logicalDiskQuery =
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{diskPartition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
                using var logicalDiskSearcher = new ManagementObjectSearcher(logicalDiskQuery);

                foreach (ManagementObject logicalDisk in logicalDiskSearcher.Get())
                {
                    return logicalDisk["FileSystem"]?.ToString() ?? "Не определено";
                }
            }

            // Reached when the disk has no partition with a logical disk.
            return "Не определено";
        }

        // Получение физического размера диска и bytesPerSector:
        // IOCTL_DISK_GET_DRIVE_GEOMETRY_EX (0x700A0), затем IOCTL_DISK_GET_DRIVE_GEOMETRY (0x70000), затем WMI.
        private bool GetDriveGeometry(
            string physicalDrivePath, 
            out ulong diskSize,
            out uint bytesPerSector)
        {
            // Сначала попробуем через IOCTL_DISK_GET_DRIVE_GEOMETRY_EX (0x700A0)
            diskSize = 0;
            // The out values are set first, so every false return leaves them at zero.
            bytesPerSector = 0;

            // The handle is opened for reading only and is disposed when the method returns. A
            // device that cannot be opened returns false before the IOCTLs or the WMI fallback are
            // tried.
            using var handle = CreateFile(physicalDrivePath,
                (uint)FileAccessFlags.GenericRead,
                (uint)(FileAccessFlags.FileShareRead | FileAccessFlags.FileShareWrite),
                IntPtr.Zero,
                (uint)FileAccessFlags.OpenExisting,
                0,
                IntPtr.Zero);

            if (handle.IsInvalid)
                return false;

            // 1-я попытка: 0x700A0 — IOCTL_DISK_GET_DRIVE_GEOMETRY_EX
            {
                // 1024 bytes leave room for the variable-length tail of DISK_GEOMETRY_EX. Only the
                // first 32 bytes are read: the embedded 24-byte DISK_GEOMETRY, followed by the
                // 8-byte disk size.
                var geometryBuffer = new byte[1024];
                if (DeviceIoControl(
                        handle,
                        0x700A0,
                        IntPtr.Zero, 0,
                        geometryBuffer,
                        (uint)geometryBuffer.Length,
                        out uint bytesReturned,
                        IntPtr.Zero))
                {
                    // В структуре 0x700A0 (DISK_GEOMETRY_EX) bytesPerSector лежит по смещению 20,
                    // а диск получается: diskSize = структура [24..32)
                    bytesPerSector = BitConverter.ToUInt32(geometryBuffer, 20);
                    diskSize = BitConverter.ToUInt64(geometryBuffer, 24);
                    return true;
                }
            }

            // 2-я попытка: 0x70000 — IOCTL_DISK_GET_DRIVE_GEOMETRY
            // (старая структура, из которой можно вычислить diskSize, но не напрямую geometryEx)
            {
                var geometryBuffer = new byte[24];
                if (DeviceIoControl(
                        handle,
                        0x70000,
                        IntPtr.Zero, 0,
                        geometryBuffer,
                        (uint)geometryBuffer.Length,
                        out uint bytesReturned,
                        IntPtr.Zero))
                {
                    // The size is the product of cylinders, tracks, sectors per track and sector
                    // size, for example 1000 × 255 × 63 × 512 = 8,225,280,000 bytes. This is a
                    // geometry figure and can fall short of the real capacity.
                    bytesPerSector = BitConverter.ToUInt32(geometryBuffer, 20);

                    long Cylinders = BitConverter.ToInt64(geometryBuffer, 0);
                    uint TracksPerCylinder = BitConverter.ToUInt32(geometryBuffer, 12);
                    uint SectorsPerTrack = BitConverter.ToUInt32(geometryBuffer, 16);

                    // Получаем приблизительный геометрический размер:
                    diskSize = (ulong)(Cylinders * TracksPerCylinder * SectorsPerTrack * bytesPerSector);
                    return true;
                }
            }

            // 3-я попытка: WMI Win32_DiskDrive (только посл. resort, не всегда работает)
            {
                // Backslashes and quotes are escaped for the WQL string literal, so
                // "\\.\PHYSICALDRIVE0" goes into the query with every backslash doubled.
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_DiskDrive WHERE DeviceID = '{physicalDrivePath.Replace(@"\", @"\\").Replace("'", @"\'")}'");
                foreach (ManagementObject diskObj in searcher.Get())
                {
                    // 'Size' обычно в байтах, но WMI возвращает его иногда "округлённым"
                    diskSize = Convert.ToUInt64(diskObj["Size"]);

                    // Используем стандартный размер сектора 512 байт
                    bytesPerSector = 512;
                    return true;
                }
            }

            // Если все методы не сработали - вернуть false
            return false;
        }

        /// <summary>
        /// Create and write are re-enabled only when a row is still selected, matching
        /// DriveListView_SelectionChanged. Cancel is handled by the callers.
        /// </summary>
        private void ToggleButtons(bool enable)
        {
            LoadDrivesButton.IsEnabled = enable;
            CreateImageButton.IsEnabled = enable && DriveListView.SelectedItem != null;
            WriteImageButton.IsEnabled = enable && DriveListView.SelectedItem != null;
        }

        private void HexViewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DriveListView.SelectedItem is DriveViewModel selectedDrive)
            {
                // Passes the same rebuilt device path, the raw sector count and the model to
                // HexViewer.
                var devicePath = $"\\\\.\\PhysicalDrive{selectedDrive.Device.Replace("Drive ", "")}";
                var hexViewer = new HexViewer(devicePath, selectedDrive.LBASectorsRaw, selectedDrive.Model);
                hexViewer.ShowDialog();
            }
        }
    }    
    /// <summary>
    /// One row of the drive list. The string properties are bound to the GridView columns, while
    /// LBASectorsRaw is the number the handlers use for size checks and copy lengths. LBASectors
    /// only formats it with "N0" for display, and Size is already text.
    /// </summary>
    public class DriveViewModel
    {
        public string Device { get; set; }       
        public string Model { get; set; }        
        public string Size { get; set; } // В гигабайтах
        public ulong LBASectorsRaw { get; set; } // Исходное значение LBA
        public string LBASectors => LBASectorsRaw.ToString("N0"); // Форматированная строка
        public string VolumeLabel { get; set; }
        public string FileSystem { get; set; }
    }

}
