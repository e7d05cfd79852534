namespace Belriro.Common.Managers.Configuration;

public abstract class ConfigSyncBase
{
    public abstract void InitializeConfigurationSettings();
}
