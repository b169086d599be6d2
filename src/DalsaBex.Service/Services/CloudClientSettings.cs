/*
 * Holds the API address and key that CloudClientSettingsService stores in cloud.json and
 * validates.
 */
namespace DalsaBex.Service;

public class CloudClientSettings
{
    public string ApiUrl { get; set; } = "https://cloud.vallaza.com.br/api";

    public string ApiKey { get; set; } = "";
}
