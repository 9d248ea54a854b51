/*
 * Declares two immutable records: a settings-file location with an optional account-directory
 * flag, and a resolved candidate path with an optional account name.
 */
namespace Talvidor.App.Actions;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed record GameConfigLocation(string Directory, string RelativeFile, bool AccountDirectory = false);

internal sealed record GameConfigCandidate(string TrustedRoot, string RelativePath, string FullPath, string? AccountName = null);
