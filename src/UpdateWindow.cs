/*
 * Builds and shows a modal "new version" window in code, the same way AboutButton.ShowAboutWindow
 * does. MainWindow.CheckNewVersionAsync calls ShowUpdateWindow when the downloaded version differs
 * from AboutButton.CurrentVersion. The window is owned by the application's main window and blocks
 * until the user closes it.
 */
using System.Windows;
using System.Windows.Controls;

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
            panel.Children.Add(AboutButton.CreateSupportLink("Скачать на странице поддержки"));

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
