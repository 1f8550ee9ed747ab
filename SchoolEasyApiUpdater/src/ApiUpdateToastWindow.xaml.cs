/*
 * Shows a small notification window in the bottom-right corner of the screen's work area, with an
 * icon, title, version line and message set by the toast type. The constructor fills in the text
 * and either sets the button label or swaps the button for a progress bar. It then hooks Loaded,
 * where the window is placed, faded in over 250 ms and given an 8-second timer that closes it.
 * Either click handler closes it sooner, and Closed stops the timer.
 */
using System.Windows;
using System.Windows.Threading;

namespace SchoolEasyApiUpdater;

public enum ApiToastType
{
    Available,
    Updating,
    Success,
    Failed
}

public partial class ApiUpdateToastWindow : Window
{
    private readonly DispatcherTimer _timer = new DispatcherTimer();

    public ApiUpdateToastWindow(
        ApiToastType type,
        string currentVersion,
        string latestVersion,
        string message)
    {
        InitializeComponent();

        VersionText.Text =
            $"Current API: {currentVersion}   →   Latest API: {latestVersion}";

        MessageText.Text = message;

        switch (type)
        {
            case ApiToastType.Available:

                IconText.Text = "↓";
                TitleText.Text = "API Update Available";

                PrimaryButtonText.Text = "OK";

                break;

            case ApiToastType.Updating:

                IconText.Text = "⟳";
                TitleText.Text = "Updating SchoolEasy API";

                // The updating toast has no button, so it closes by the timer unless it is closed
                // by hand.
                PrimaryButton.Visibility = Visibility.Collapsed;
                ProgressBar.Visibility = Visibility.Visible;

                break;

            case ApiToastType.Success:

                IconText.Text = "✓";
                TitleText.Text = "API Updated Successfully";

                PrimaryButtonText.Text = "OK";

                break;

            case ApiToastType.Failed:

                IconText.Text = "!";
                TitleText.Text = "API Update Failed";

                PrimaryButtonText.Text = "Close";

                break;
        }

        Loaded += ApiUpdateToastWindow_Loaded;
        // Stopping the timer here keeps a pending tick from calling Close on a window that is
        // already closed.
        Closed += (_, _) => _timer.Stop();
    }

    private void ApiUpdateToastWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;

        // Width and Height must be fixed values in the markup, because an unset size reads as NaN
        // and would make Left and Top NaN.
        Left = workArea.Right - Width - 20;
        Top = workArea.Bottom - Height - 20;

        Opacity = 0;

        var animation = new System.Windows.Media.Animation.DoubleAnimation(
            0,
            1,
            TimeSpan.FromMilliseconds(250));

        BeginAnimation(OpacityProperty, animation);

        _timer.Interval = TimeSpan.FromSeconds(8);

        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Close();
        };

        _timer.Start();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrimaryButton_Click(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        Close();
    }
}
