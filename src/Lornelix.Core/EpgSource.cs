namespace Lornelix.Core;

/// <summary>
/// Fonte XMLTV do Guia, habilitável individualmente.
/// </summary>
/// <param name="Name">Nome exibido da fonte.</param>
/// <param name="Url">Endereço XMLTV; pode ser um caminho local.</param>
/// <param name="Enabled">Indica se a fonte participa da mesclagem.</param>
public sealed record EpgSource(string Name, string Url, bool Enabled = true);

/// <summary>
/// Preferências do Guia Eletrônico.
/// </summary>
/// <param name="Enabled">Ativa o uso do EPG.</param>
/// <param name="Countries">IDs de países iptv-org.</param>
/// <param name="OffsetMinutes">Ajuste local, em minutos.</param>
/// <param name="Sources">Fontes configuradas.</param>
/// <param name="Mappings">channelId do M3U para xmltvId selecionado.</param>
public sealed record EpgPreferences(
    bool Enabled = true,
    string Countries = "BR",
    int OffsetMinutes = 0,
    EpgSource[]? Sources = null,
    Dictionary<string, string>? Mappings = null);
