/*
 * Computes the SHA-256 of a file's contents and returns it as uppercase hexadecimal text, 64
 * characters long.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PixiWarsLauncher.Utilities;

internal class HashUtility
{
    public static string GetFileHash(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
