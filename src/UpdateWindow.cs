/*
 * Builds and shows a modal "new version" window in code, the same way AboutButton.ShowAboutWindow
 * does. MainWindow.CheckNewVersionAsync calls ShowUpdateWindow when the downloaded version differs
 * from AboutButton.CurrentVersion. The window is owned by the application's main window and blocks
 * until the user closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace easyDiskImage
{
    public static class UpdateWindow
    {
        public static void ShowUpdateWindow()
        {
            // Создаём окно "Доступна новая версия"
            var updateWindow = new Window
            {
                Title = "Обновление",
                Width = 300,
                Height = 200,
                ResizeMode = ResizeMode.NoResize, // Без возможности изменения размера
                WindowStartupLocation = WindowStartupLocation.CenterOwner, // По центру главного окна
                Owner = Application.Current.MainWindow // Главное окно программы
            };

            var panel = new StackPanel { Margin = new Thickness(10) };

            panel.Children.Add(new TextBlock
            {
                Text = "Доступна новая версия программы",
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Установленная версия
            panel.Children.Add(new TextBlock
            {
                Text = "Установленная " + AboutButton.CurrentVersion.ToLower(),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Ссылка на ту же страницу поддержки, что и в окне "О программе"
            var hyperlink = new Hyperlink
            {
                NavigateUri = new Uri("https://www.disk-lab.example/articles/10-02-2025.html?utm_source=soft&utm_medium=special&utm_campaign=software")
            };
            hyperlink.Inlines.Add("Скачать на странице поддержки");
            // Открываем ссылку в браузере через оболочку, как в окне "О программе"
            hyperlink.RequestNavigate += (s, args) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri.ToString())
                {
                    UseShellExecute = true
                });
            panel.Children.Add(new TextBlock { Inlines = { hyperlink }, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });

            // Кнопка "Закрыть"
            var closeButton = new Button
            {
                Content = "Закрыть",
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            closeButton.Click += (s, args) => updateWindow.Close(); // Закрываем окно по клику
            panel.Children.Add(closeButton);

            updateWindow.Content = panel;
            updateWindow.ShowDialog(); // Показать как модальное окно
        }
    }
}
