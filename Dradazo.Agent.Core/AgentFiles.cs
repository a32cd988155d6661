using System.Text.Json;

namespace Dradazo.Agent.Core;

public static class AgentFiles
{
    /// <summary>
    /// The agent's data folder under the user's local application data (XDG_DATA_HOME on Linux).
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRADAZO", "Agente");
    private static string ConfigurationPath => Path.Combine(Root, "agent-configuration.json");

    public static async Task<AgentConfiguration> ReadAsync()
    {
        // The first read creates the configuration with a new installation id and saves it, so
        // the id stays the same on every later start.
        if (!File.Exists(ConfigurationPath))
        {
            var created = new AgentConfiguration { InstallationId = Guid.NewGuid().ToString() };
            await SaveAsync(created);
            return created;
        }
        return JsonSerializer.Deserialize<AgentConfiguration>(await File.ReadAllTextAsync(ConfigurationPath)) ?? throw new InvalidDataException("Arquivo de configuração inválido.");
    }

    /// <summary>
    /// Writes a .tmp sibling and moves it over the file, so a reader never sees half of it.
    /// </summary>
    public static async Task SaveAsync(AgentConfiguration configuration)
    {
        Directory.CreateDirectory(Root);
        await File.WriteAllTextAsync(ConfigurationPath + ".tmp", JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(ConfigurationPath + ".tmp", ConfigurationPath, true);
    }
}
