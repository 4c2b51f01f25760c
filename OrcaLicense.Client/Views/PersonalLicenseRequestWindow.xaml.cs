using System.Windows;
using GarraVel.Client.Models;
using GarraVel.Client.Services;

namespace GarraVel.Client.Views;

/// <summary>
/// Anfrage einer persönlichen Lizenz: die Angaben des Kunden, ergänzt um Computername, Hardware-Hash,
/// Clientversion und Kundenreferenz.
/// </summary>
public partial class PersonalLicenseRequestWindow : Window
{
    private readonly LicenseApiClient _apiClient;
    private readonly ClientSettings _settings;
    private readonly string _hardwareHash;
    private readonly string _clientVersion;
    private readonly CancellationToken _cancellationToken;

    public PersonalLicenseRequestWindow(
        LicenseApiClient apiClient,
        ClientSettings settings,
        string hardwareHash,
        string clientVersion,
        CancellationToken cancellationToken)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _settings = settings;
        _hardwareHash = hardwareHash;
        _clientVersion = clientVersion;
        _cancellationToken = cancellationToken;

        LicenseKeyTextBox.Text = settings.LicenseKey;
        // Only the first eight characters of the hash are shown, and a shorter hash is shown
        // whole; the full value is still sent with the request.
        DeviceTextBlock.Text = $"Computer: {Environment.MachineName} | Clientversion: {clientVersion} | Gerät: {hardwareHash[..Math.Min(8, hardwareHash.Length)]}...";
    }

    /// <summary>
    /// This handler is async void, so every exception is caught here; one that escaped would not
    /// reach any caller.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Die Lizenz wird per E-Mail zugestellt: ohne Adresse wird nichts gesendet.
        if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
        {
            MessageBox.Show(this, "Bitte eine E-Mail-Adresse eingeben. Die persönliche Lizenz wird per E-Mail zugesendet.", "Persönliche Lizenz", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every text field is trimmed and sent, empty ones as empty strings; only the e-mail
        // address is required.
        var request = new PersonalLicenseRequest
        {
            Name = NameTextBox.Text.Trim(),
            Email = EmailTextBox.Text.Trim(),
            Company = CompanyTextBox.Text.Trim(),
            OrderNumber = OrderNumberTextBox.Text.Trim(),
            Message = MessageTextBox.Text.Trim(),
            Printer = PrinterTextBox.Text.Trim(),
            BedLengthMm = BedLengthTextBox.Text.Trim(),
            BedWidthMm = BedWidthTextBox.Text.Trim(),
            PartsPerPrint = PartsPerPrintTextBox.Text.Trim(),
            Phone = PhoneTextBox.Text.Trim(),
            ComputerName = Environment.MachineName,
            HardwareHash = _hardwareHash,
            ClientVersion = _clientVersion,
            ClientReference = _settings.ClientReference,
            LicenseKey = LicenseKeyTextBox.Text.Trim()
        };

        try
        {
            // Disabling the window while the request runs blocks a second submit; the finally
            // block enables it again on every path.
            IsEnabled = false;
            StatusTextBlock.Text = "Anfrage wird gesendet...";
            await _apiClient.SendPersonalLicenseRequestAsync(_settings.ServerUrl, request, _cancellationToken);
            StatusTextBlock.Text = "Anfrage übertragen.";
            MessageBox.Show(this, "Ihre Anfrage wurde übertragen. Die persönliche Lizenz wird nach der Bearbeitung per E-Mail zugesendet.", "Persönliche Lizenz", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            Close();
        }
        catch (Exception exception)
        {
            StatusTextBlock.Text = "Anfrage fehlgeschlagen: " + exception.Message;
            MessageBox.Show(this, exception.Message, "Persönliche Lizenz", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
