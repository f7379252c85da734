using System.Net;
using System.Net.Http.Headers;
using Jellyfin.Plugin.YandexMusic.Yandex;

namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// The image bytes behind a cover URL as the response Jellyfin asks the providers for.
/// </summary>
public static class ImageResponseFactory
{
    public static async Task<HttpResponseMessage> FromUrlAsync(YandexMusicClient client, string url, CancellationToken cancellationToken)
    {
        var data = await client.GetImageBytesAsync(url, cancellationToken).ConfigureAwait(false);
        if (data is null)
        {
            // A missing image is reported as 404 rather than thrown.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        var content = new ByteArrayContent(data);
        // The content type is always image/jpeg, whatever the bytes are.
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }
}
