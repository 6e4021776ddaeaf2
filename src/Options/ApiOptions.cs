/*
 * Settings for the API base address and request timeout, under the section name "Api".
 */
namespace DrasaVex.Options;

public sealed class ApiOptions
{
    public const string SectionName = "Api";

    public string BaseUrl { get; set; } = "https://api1.tunnel-service.example/";

    public int TimeoutSeconds { get; set; } = 30;
}
