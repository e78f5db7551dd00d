namespace Zenvivia.Core.Customization;

/// <summary>Finds the email of the Yandex account an OAuth token belongs to.</summary>
public interface IYandexAccountResolver
{
    Task<string> EmailAsync(string token, CancellationToken cancellation = default);
}
