/*
 * An abstraction for promo HTTP requests, returning the status code and body text.
 */
namespace MibeRen.Services;
internal interface IPromoBackend
{
    Task<(int StatusCode, string Body)> GetAsync(string query, CancellationToken token);
    Task<(int StatusCode, string Body)> PostFormAsync(string query, string form, CancellationToken token);
}
