using System.Security.Cryptography;
using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// Embeds the launcher-release public key.
/// </summary>
internal static class LauncherReleaseKey
{
    /// <summary>
    /// A const, so the key is fixed at build time and no setting can replace it.
    /// </summary>
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElzrczo6GiTjiGmNZgxWxe46mOEfT0va/JEao6WQQkunmBvsGWLXZ4Oovs81ab24mAZvkzODAH4hEk5OJfVP21g==";
}
