namespace Prirorio.Services.Settings;

public class SecurityService
{
    private readonly ConfigurationService _configurationService;

    public SecurityService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    public void UpdateSettingsUlockPassword(string newPassword)
    {
        using IConfigurationWriter writer = _configurationService.Edit();
        writer.SetValue("SettingsUnlockPassword", newPassword);
    }

    public bool SettingsUnlockPasswordSet()
    {
        string current = _configurationService.GetValue<string>("SettingsUnlockPassword");
        return !string.IsNullOrEmpty(current);
    }

    public bool ValidateSettingsUnlockPassword(string password)
    {
        string current = _configurationService.GetValue<string>("SettingsUnlockPassword");
        return current == password;
    }
}
