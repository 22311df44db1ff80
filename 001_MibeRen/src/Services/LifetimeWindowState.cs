using MibeRen.Models;
using System.Net.Http;
using System.IO.Compression;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Sockets;
using System.Diagnostics.Eventing.Reader;
using System.Numerics;

namespace MibeRen.Services;
/// <summary>
/// Unknown is kept apart from Absent, so "could not tell" is never read as absent.
/// </summary>
internal enum LifetimeWindowState
{
    Present,
    Absent,
    Unknown
}
