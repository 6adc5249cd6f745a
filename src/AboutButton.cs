/*
 * Builds and shows a modal "about" window entirely in code. ShowAboutWindow stacks text blocks, a
 * support hyperlink and a close button in a vertical StackPanel, so the order in which they are
 * added is the order on screen. The hyperlink's handler passes the address to the shell. The close
 * button's handler closes the same window that its lambda captures. The call blocks the caller
 * until the user closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace easyDiskImage
{
    public static class AboutButton
    {
        /// <summary>
        /// Read-only text for the green version line, set once when the type is initialized;
        /// because it is public, other code can read it without opening the window.
        /// </summary>
        public static string CurrentVersion { get; } = "Версия 1.2.4";

        /// <summary>
        /// The owner is the window that CenterOwner positions against, and the dialog belongs to
        /// it; ShowDialog returns only after the user closes the dialog with the button or the
        /// title bar.
        /// </summary>
        public static void ShowAboutWindow(Window owner)
        {
            // Создаём новое окно "О программе"
            var aboutWindow = new Window
            {
                Title = "О программе",
                Width = 300,
                Height = 320,
                ResizeMode = ResizeMode.NoResize, // Без возможности изменения размера
                WindowStartupLocation = WindowStartupLocation.CenterOwner, // По центру родительского окна
                Owner = owner // Указываем родительское окно
            };

            // Основная разметка окна
            var panel = new StackPanel { Margin = new Thickness(10) };

            // Заголовок
            panel.Children.Add(new TextBlock
            {
                Text = "Easy Disk Image",
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Краткое описание
            panel.Children.Add(new TextBlock
            {
                Text = "Лаборатория восстановления\nданных «Датаспектр»",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                FontWeight = FontWeights.Light
            });

            panel.Children.Add(new TextBlock
            {
                Text = CurrentVersion,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = Brushes.Green
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Утилита для чтения и записи\nполного образа физического диска",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Скачать последнюю версию,\nпосмотреть справочную информацию,\nсообщить об ошибке",
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Ссылка
            panel.Children.Add(CreateSupportLink("на странице поддержки программы"));

            // Кнопка "Закрыть"
            var closeButton = new Button
            {
                Content = "Закрыть",
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            closeButton.Click += (s, args) => aboutWindow.Close(); // Закрываем окно по клику
            panel.Children.Add(closeButton);

            // Устанавливаем содержимое окна и отображаем его
            aboutWindow.Content = panel;
            aboutWindow.ShowDialog(); // Показать как модальное окно
        }

        /// <summary>
        /// The support-page link that the About window and UpdateWindow show, already wrapped in
        /// its TextBlock.
        /// </summary>
        internal static TextBlock CreateSupportLink(string text)
        {
            var hyperlink = new Hyperlink
            {
                NavigateUri = new Uri("https://www.disk-lab.example/articles/10-02-2025.html?utm_source=soft&utm_medium=special&utm_campaign=software")
            };
            hyperlink.Inlines.Add(text);
            // A Hyperlink in a plain Window does not navigate on its own, so this handler opens
            // the address. UseShellExecute must be true because it defaults to false on .NET, and
            // Process.Start would then try to run the URL as an executable and fail.
            hyperlink.RequestNavigate += (s, args) =>
            {
                // Открываем ссылку в браузере
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri.ToString())
                {
                    UseShellExecute = true
                });
            };
            // A Hyperlink is an inline element, so it must sit inside a TextBlock before it can go
            // into the panel.
            return new TextBlock { Inlines = { hyperlink }, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        }
    }
}
