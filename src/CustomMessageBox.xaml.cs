/*
 * A modal yes/no confirmation window that beeps when it is created and fills its header and body
 * from the constructor arguments; it can also make the header blink between black and red. The
 * caller reads the answer from the bool? that ShowDialog returns, which the two button handlers
 * set.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace easyDiskImage
{
    public partial class CustomMessageBox : Window
    {
        // Константы WinAPI
        private const uint MB_ICONEXCLAMATION = 0x00000030; // Восклицательный знак

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool MessageBeep(uint uType);

        public CustomMessageBox(string title, string headerText, string mainText, bool animateTitle = true)
        {
            InitializeComponent();

            MessageBeep(MB_ICONEXCLAMATION); // Воспроизведение системного звука "Exclamation"

            // Настраиваем заголовок и текст
            this.Title = title;
            WarningTextBlock.Text = headerText;
            MainMessageTextBlock.Text = mainText;

            // Создаём анимацию
            if (animateTitle)
            {
                Storyboard storyboard = new Storyboard
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                ColorAnimation blinkAnimation = new ColorAnimation
                {
                    To = Colors.Red,
                    Duration = TimeSpan.FromSeconds(0.5),
                    AutoReverse = true
                };
                // The property path animates the Color of the Foreground brush, so Foreground must
                // hold a modifiable SolidColorBrush. That brush is assigned below, before Loaded
                // starts the storyboard. With no From value, each cycle runs from black to red in
                // 0.5 s and back again.
                Storyboard.SetTarget(blinkAnimation, WarningTextBlock);
                Storyboard.SetTargetProperty(blinkAnimation, new PropertyPath("(TextBlock.Foreground).(SolidColorBrush.Color)"));

                storyboard.Children.Add(blinkAnimation);

                WarningTextBlock.Loaded += (s, e) => storyboard.Begin();
                WarningTextBlock.Foreground = new SolidColorBrush(Colors.Black);

            }
            else
            {
                WarningTextBlock.Foreground = new SolidColorBrush(Colors.Black);

            }

        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can be set only when the window was opened with ShowDialog, so callers
            // must not open it with Show.
            this.DialogResult = true;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
