/*
 * Confirmation dialog that counts down once per second and closes with DialogResult false at zero
 * unless the user confirms. Keep is set to true only by the Keep button; timeout, Revert, or
 * closing the window any other way leaves it false.
 */
using System.Windows;
using System.Windows.Threading;
using PriveLix.Services;

namespace PriveLix;

public partial class ConfirmKeepWindow : Window
{
    private readonly DispatcherTimer _timer;
    private int _remaining;
    public bool Keep { get; private set; }

    public ConfirmKeepWindow(string appliedDescription, int seconds = 15)
    {
        InitializeComponent();
        // With seconds = 15, the first tick shows 14 and the fifteenth tick reaches 0 and closes;
        // a value of 0 or less closes on the first tick.
        _remaining = seconds;
        DetailText.Text = $"Applied {appliedDescription}. Reverting to your native resolution automatically if you don't confirm.";
        CountdownText.Text = _remaining.ToString();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
        // Stops the timer on every close path; a second Stop call after a button click is
        // harmless.
        Closed += (_, _) => Stop();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _remaining--;
        CountdownText.Text = _remaining.ToString();
        if (_remaining <= 0)
        {
            Keep = false;
            Stop();
            // Setting DialogResult closes the modal window.
            DialogResult = false;
        }
    }

    private void KeepButton_Click(object sender, RoutedEventArgs e)
    {
        Keep = true;
        Stop();
        DialogResult = true;
    }

    private void RevertButton_Click(object sender, RoutedEventArgs e)
    {
        Keep = false;
        Stop();
        DialogResult = false;
    }

    private void Stop()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
